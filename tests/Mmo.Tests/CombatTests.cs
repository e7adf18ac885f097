using System.Linq;
using Mmo.Game;
using Mmo.Native;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Mmo.Tests
{
    public class CombatTests
    {
        static uint? Tab(TestGame game)
        {
            game.Do("key tab");
            return game.Sync.Target;
        }

        static void PointAt(TestGame game, Vector3 point)
        {
            Vector3 screen = Camera.main.WorldToScreenPoint(point);
            game.Do($"mouse {screen.x} {screen.y}");
        }

        // Presses the key, then lets the HUD draw.
        static string[] Cast(TestGame game, string key)
        {
            game.Do("key " + key);
            game.Frames(1);
            return WorldTests.Lines(game);
        }

        // Job 7: Tab goes through the town's players nearest first; a click picks the marker under the pointer.
        [Fact]
        public void TabCyclesPlayersNearestFirstAndAClickPicksTheMarker()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            uint?[] order = Enumerable.Range(0, 5).Select(_ => Tab(game)).ToArray();
            Assert.Equal(new uint?[] { 2, 5, 6 }, new[] { order[0], order[3], order[4] });
            Assert.Equal(new uint?[] { 3, 4 }, order[1..3].OrderBy(id => id));
            PointAt(game, (Vector3)game.Sync.VisibleEntities.First(e => e.Id == 2).Position + Vector3.up);
            game.Do("mouse-click left");
            Assert.Equal(2u, game.Sync.Target);
            game.Do("mouse 960 1000");
            game.Do("mouse-click left");
            Assert.Equal(2u, game.Sync.Target);
        }

        [Fact]
        public void TabSkipsCreaturesOutOfReachAndWrapsAndATargetLeftBehindIsDropped()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            Assert.Equal(2u, Tab(game));
            WorldTests.EnterAshenWilds(game);
            Assert.Null(game.Sync.Target);
            // Wolves 23, 30 and 33 away; the archer (42) and the Wraith Lord lie beyond the longest range, 40.
            Assert.Equal(new uint?[] { 10, 12, 11, 10 }, Enumerable.Range(0, 4).Select(_ => Tab(game)));
            game.Frames(1);
            Assert.Contains("Target: Wolf · Level 2 · 60 / 60", WorldTests.Lines(game));
        }

        // Job 8: the number keys cast the bar; the Orb (2) and Flame Fan (8, a cone) go toward the cursor's ground point.
        [Fact]
        public void NumberKeysCastShowEachRefusalAndAimAtTheCursor()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            Assert.Contains("No target. Press Tab or click someone.", Cast(game, "1"));
            Tab(game);
            Assert.Contains("You can’t attack players in a safe zone or in your party.", Cast(game, "1"));
            Assert.Contains("Unlocks at level 8.", Cast(game, "3"));
            PointAt(game, new Vector3(500f, 0f, 524f));
            Assert.DoesNotContain("Unlocks at level 8.", Cast(game, "2"));
            RemoteEntity orb = game.Session.Entities.ToArray().Single(e => e.kind == (byte)EntityKind.Orb);
            Assert.Equal(3f * Mathf.PI / 4f, orb.yaw_radians, 0.01f);
            Assert.Contains("Not ready yet.", Cast(game, "2"));

            Cast(game, "8");
            game.Session.TryGetLocal(out RemoteEntity me);
            Assert.Equal(3f * Mathf.PI / 4f, me.yaw_radians, 0.01f);
        }

        [Fact]
        public void AnAimedCastAtThePlayerIsDroppedButALockedOneStillSaysWhenItUnlocks()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            PointAt(game, (Vector3)WorldTests.Me(game));
            Cast(game, "8");
            Assert.Null(game.Bootstrap.CastMessage);
            Assert.Equal(0f, game.Sync.Cooldown((Ability)game.Sync.PlayerAbilities[7]));   // Flame Fan was not cast
            Assert.Contains("Unlocks at level 8.", Cast(game, "3"));
            Player.AdvanceClock(1.6f);
            game.Frames(1);
            Assert.DoesNotContain("Unlocks at level 8.", WorldTests.Lines(game));
        }

        // Job 8: Nova shows a ring that fades; the Wraith Lord warns before its Soul Slam.
        [Fact]
        public void NovaShowsAFadingRingAndTheWraithLordWarnsOfItsSlam()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            game.Do("key 7");
            // The first cast effect made, so the first line under the game object.
            LineRenderer ring = game.Bootstrap.gameObject.GetComponentInChildren<LineRenderer>();
            Assert.True(ring.enabled);
            Assert.Equal("Nova", ring.sharedMaterial.name);
            Player.AdvanceClock(1f);
            game.Frames(1);
            Assert.False(ring.enabled);

            WorldTests.EnterAshenWilds(game);
            game.WalkTo(488f, 560f);
            game.WalkTo(528f, 575f);
            game.Until(() => game.Bootstrap.GetComponent<CombatEffects>().TelegraphActive);
        }
    }
}
