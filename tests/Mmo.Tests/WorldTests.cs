/*
 * Tests drive the game client through TestGame by sending text commands to Do and moving the clock
 * forward with Player.AdvanceClock. They then read the local position from Sync, the main camera's
 * transform, ECS entities and the screen text. Step relies on this order: it pushes the clock
 * forward before the key command, so the frame that handles the key covers 0.2 s. Orbits and Near
 * check the camera geometry, and With counts entities that carry a component.
 */
using System.Collections.Generic;
using System.Linq;
using Mmo.Game;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Mmo.Tests
{
    public class WorldTests
    {
        internal static float3 Me(TestGame game)
        {
            game.Sync.TryGetLocalPosition(out float3 at);
            return at;
        }

        /// <summary>
        /// Each line is trimmed so tests can match whole HUD lines exactly.
        /// </summary>
        internal static string[] Lines(TestGame game) => game.Screen.Split('\n').Select(line => line.Trim()).ToArray();

        /// <summary>Walks east from the town's spawn into the portal.</summary>
        internal static void EnterAshenWilds(TestGame game)
        {
            // The override walks east (+x) until Zone reads 1; clearing it stops the walk before
            // two more frames run.
            game.Sync.MoveOverride = new float2(1, 0);
            game.Until(() => game.Sync.Zone == 1);
            game.Sync.MoveOverride = null;
            game.Frames(2);
        }

        // One frame of 0.2 s with the key pressed; returns how far the character went.
        static float3 Step(TestGame game, string key)
        {
            float3 from = Me(game);
            // The W test asserts more than 1 unit in this 0.2 s step, so walking speed must exceed
            // 5 units per second.
            Player.AdvanceClock(0.2f);
            game.Do("key " + key);
            return Me(game) - from;
        }

        /// <summary>
        /// Unity reports euler angles in degrees from 0 to 360.
        /// </summary>
        static float Yaw => Camera.main.transform.eulerAngles.y;

        // The camera looks at the pivot from the distance.
        static void Orbits(Vector3 pivot, float distance)
        {
            Transform camera = Camera.main.transform;
            // Moving forward from the camera by the distance lands on the pivot only if the camera
            // both faces it and sits exactly that far away.
            Near(pivot, camera.position + camera.rotation * Vector3.forward * distance);
        }

        /// <summary>
        /// This compares Euclidean distance against 0.01 and prints the actual point on failure.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((actual - expected).magnitude < 0.01f, $"at {actual.x} {actual.y} {actual.z}");

        static IEnumerable<Entity> With<T>(TestGame game)
        {
            EntityManager entities = game.Sync.EntityManager;
            // GetAllEntities also returns prefab templates, so they are excluded and only
            // instantiated entities are counted.
            return entities.GetAllEntities().Where(e => entities.HasComponent<T>(e) && !entities.HasComponent<Prefab>(e));
        }

        // Job 6: W walks where the camera looks; E turns the camera a quarter in 0.75 s and the up arrow follows it.
        [Fact]
        public void WalkingKeysGoWhereTheCameraLooksAfterETurnsIt()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            float3 north = Step(game, "w");
            Assert.True(north.z > 1f && Mathf.Abs(north.x) < 0.01f, $"W went {north.x} {north.z}");
            // The full 0.75 s turn time passes, so E completes its quarter turn and yaw lands near
            // 90 degrees.
            Player.AdvanceClock(0.75f);
            game.Do("key e");
            Assert.InRange(Yaw, 89f, 93f);
            float3 east = Step(game, "up");
            Assert.True(east.x > 1f && Mathf.Abs(east.z) < 0.1f, $"Up went {east.x} {east.z}");
            // The pivot sits 1.5 units above the character at the default distance of 14.
            Orbits((Vector3)Me(game) + Vector3.up * 1.5f, 14f);
        }

        // Job 6: with no character the camera orbits the idle point; a right-drag turns it and scrolling zooms in by a tenth.
        [Fact]
        public void CameraOrbitsTheIdlePointWithRightDragAndScroll()
        {
            using var game = new TestGame("alice");
            Vector3 idle = new(512f, 1.5f, 512f);
            Orbits(idle, 14f);
            // The right button is held and the mouse moves from x 960 to 1060; yaw must end
            // between 5 and 45 degrees while the pivot and distance stay unchanged.
            game.Do("mouse-hold right 10");
            game.Do("mouse 1060 540");
            Assert.InRange(Yaw, 5f, 45f);
            Orbits(idle, 14f);
            game.Do("scroll 1");
            // One scroll step in gives 14 × 0.9 = 12.6.
            Orbits(idle, 12.6f);
        }

        [Fact]
        public void CameraPitchAndDistanceStayWithinTheirLimits()
        {
            using var game = new TestGame("alice");
            game.Do("mouse-hold right 20");
            // Huge drags either way check that pitch clamps at 85 and at 5 degrees.
            game.Do("mouse 960 -9000");
            Assert.Equal(85f, Camera.main.transform.eulerAngles.x, 2);
            game.Do("mouse 960 9000");
            Assert.Equal(5f, Camera.main.transform.eulerAngles.x, 2);
            // Fifteen steps of 0.9 would reach about 2.88, so the expected 4 means the minimum
            // distance holds; thirty-five steps out likewise stop at 80.
            for (int i = 0; i < 15; i++) game.Do("scroll 1");
            Orbits(new Vector3(512f, 1.5f, 512f), 4f);
            for (int i = 0; i < 35; i++) game.Do("scroll -1");
            Orbits(new Vector3(512f, 1.5f, 512f), 80f);
        }

        [Fact]
        public void KeysPressedWhileTheChatLineIsOpenNeitherWalkNorTurnTheCamera()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            game.Do("key enter");
            // Enter opens the chat line, so W must produce no movement at all and Q must leave yaw
            // at exactly 0.
            Assert.Equal(float3.zero, Step(game, "w"));
            Player.AdvanceClock(0.5f);
            game.Do("key q");
            Assert.Equal(0f, Yaw);
        }

        // Job 9: the town's obstacles, portal, players and stalls; the portal leads to the Ashen Wilds, drawn with its own.
        [Fact]
        public void WalkingIntoThePortalBringsTheAshenWildsWithItsCreaturesObstaclesAndPortal()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            EntityManager entities = game.Sync.EntityManager;
            // The town has two obstacles, a portal to zone 1, service kinds 0 and 1, and six
            // network characters.
            Assert.Equal(2, With<WorldObstacle>(game).Count());
            Assert.Equal(1, entities.GetComponentData<WorldPortal>(With<WorldPortal>(game).Single()).To);
            Assert.Equal(new[] { 0, 1 }, game.Bootstrap.Services.Services.Select(s => s.kind));
            Assert.Equal(6, With<NetCharacter>(game).Count());
            // The first pillar of WorldScenery's arch over the zone's portal.
            Near(new Vector3(534f, 2.5f, 505.4f), game.Bootstrap.gameObject.GetComponentInChildren<MeshFilter>().transform.position);

            EnterAshenWilds(game);
            Assert.Contains("Ashen Wilds", Lines(game));
            // After crossing, the wilds have three obstacles, a portal back to zone 0 and no
            // services.
            Assert.Equal(3, With<WorldObstacle>(game).Count());
            Assert.Equal(0, entities.GetComponentData<WorldPortal>(With<WorldPortal>(game).Single()).To);
            Assert.Empty(game.Bootstrap.Services.Services);
            // The local player is excluded, and scales are sorted so the comparison does not
            // depend on query order: four at 1.3 and one at 3.25.
            Assert.Equal(new[] { 1.3f, 1.3f, 1.3f, 1.3f, 3.25f }, With<NetCharacter>(game).Where(e => !entities.HasComponent<LocalPlayer>(e))
                .Select(e => entities.GetComponentData<LocalTransform>(e).Scale).OrderBy(scale => scale));
            Near(new Vector3(490f, 2.5f, 505.4f), game.Bootstrap.gameObject.GetComponentInChildren<MeshFilter>().transform.position);
        }

        // Job 15: what the HUD shows after Tab, an orb (on cooldown) and the locked Lance.
        [Fact]
        public void HudShowsZoneHealthTargetAbilityCooldownsCastMessageAndFps()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            // Tab picks a target, 2 casts the orb and 3 tries the locked Lance; one frame then
            // renders the HUD.
            game.Do("key tab");
            game.Do("key 2");
            game.Do("key 3");
            game.Frames(1);
            string[] lines = Lines(game);
            foreach (string shown in new[] { "Town", "Health 200 / 200", "Target: player 2 · 200 / 200", "1 Bolt",
                "3 Lance · unlocks at level 8", "Unlocks at level 8." })
                Assert.Contains(shown, lines);
            // The orb's remaining cooldown must show as 2.x or 3.x seconds.
            Assert.Contains(lines, line => System.Text.RegularExpressions.Regex.IsMatch(line, @"^2 Orb · [23]\.\d s$"));
            Assert.Contains(lines, line => System.Text.RegularExpressions.Regex.IsMatch(line, @"^FPS \d+$"));
        }
    }
}
