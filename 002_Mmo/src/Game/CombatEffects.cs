/*
 * Turns the casts that ClientSyncSystem reports into short-lived visuals: beams for targeted,
 * melee and line attacks; pulsing or growing rings for heals, shields and player bursts; and a red
 * ground warning for NPC bursts that have a warning time. Each LateUpdate first expires old beams,
 * then redraws live rings and warnings, then adds visuals for every entry in sync.CastEffects.
 * Beams, rings and warnings are pooled child GameObjects. A slot is reused once it is hidden or
 * timed out, and a new one is created only when none is free. Everything is hidden when the client
 * leaves the world or changes zone.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Mmo.Native;
using Unity.Mathematics;
using Unity.Entities;
using float2 = Unity.Mathematics.float2;
using float3 = Unity.Mathematics.float3;

namespace Mmo.Game
{
    public sealed class CombatEffects : MonoBehaviour
    {
        /// <summary>
        /// Beam lifetime in unscaled seconds; it also decides when a beam slot becomes free for
        /// reuse.
        /// </summary>
        public const float BeamSeconds = 0.2f;
        /// <summary>
        /// TryGetPosition adds this height to entity positions so beams run at chest level. Ring
        /// and telegraph placement subtract it again to reach the ground.
        /// </summary>
        const float BeamHeight = 1.2f;
        [SerializeField]
        Material boltMaterial, lanceMaterial, strikeMaterial;
        /// <summary>
        /// DrawRing normalises a ring's age against this lifetime, so 0 means just shown and 1
        /// means expired.
        /// </summary>
        const float RingSeconds = 0.65f;
        const int RingSegments = 48;
        readonly List<Ring> rings = new();
        /// <summary>
        /// Scratch buffer shared by DrawRing and DrawTelegraph; each fills all RingSegments points
        /// before passing it to SetPositions.
        /// </summary>
        readonly Vector3[] ringPoints = new Vector3[RingSegments];
        /// <summary>
        /// One property block is shared by every ring and telegraph. It is cleared before each use
        /// so one renderer's colour never carries over to the next.
        /// </summary>
        MaterialPropertyBlock ringProperties;
        Material healMaterial, shieldMaterial, burstMaterial;
        Material warningMaterial, arrowMaterial;
        ClientSyncSystem sync;
        readonly List<Beam> beams = new();
        /// <summary>
        /// Zone of the last drawn frame; -1 means none yet, so the first in-world frame also
        /// clears.
        /// </summary>
        int zone = -1;
        Mesh warningDisc;
        readonly List<Telegraph> telegraphs = new();
        /// <summary>
        /// A class rather than a struct, so pooled entries can be changed in place. Started and
        /// Seconds are unscaled seconds, and Radius is in world units.
        /// </summary>
        sealed class Telegraph
        {
            public GameObject Root;
            public LineRenderer Edge;
            public MeshRenderer Fill;
            public float Started, Seconds, Radius;
        }

        /// <summary>
        /// Beams and rings are structs held in lists, so every change must be written back into the
        /// list, as ShowBeam, ShowRing and HideAll do.
        /// </summary>
        struct Beam { public LineRenderer Renderer; public float Until; }
        struct Ring
        {
            public LineRenderer Renderer;
            public Vector3 Centre;
            /// <summary>
            /// Id of the entity the ring follows each frame; 0 keeps it fixed at Centre.
            /// </summary>
            public uint Follow;
            public float Started;
            public float Radius;
            public AbilityKind Kind;
        }

        void Awake()
        {
            sync = World.DefaultGameObjectInjectionWorld
                .GetExistingSystemManaged<ClientSyncSystem>();
            ringProperties = new();
            // These tinted materials are copies made here and destroyed in OnDestroy. The
            // serialized bolt, lance and strike materials are shared and left alone.
            healMaterial = RingMaterial("Mend", new(.25f, 1, .45f));
            shieldMaterial = RingMaterial("Ward", new(.4f, .8f, 1));
            burstMaterial = RingMaterial("Nova", new(1, .65f, .25f));
            warningMaterial = RingMaterial("Soul Slam warning", new(1, .035f, .02f));
            arrowMaterial = RingMaterial("Arrow", new(.95f, .84f, .55f));
        }

        Material RingMaterial(string name, Color colour)
        {
            // Copies lanceMaterial so the rings share its shader. The copy is then switched to
            // alpha-blended transparency in the transparent queue with depth writes off, so
            // overlapping effects blend instead of hiding each other.
            Material material = new(lanceMaterial) { name = name };
            material.SetColor("_BaseColor", colour);
            material.SetColor("_EmissionColor", colour * 2);
            material.SetFloat("_Surface", 1);
            material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            material.SetFloat("_ZWrite", 0);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.SetOverrideTag("RenderType", "Transparent");
            material.renderQueue = 3000;
            return material;
        }

        void LateUpdate()
        {
            // Outside the world nothing is drawn and no new effects are read.
            if (sync.State != ConnectionState.InWorld)
            {
                HideAll();
                return;
            }
            // A zone change drops visuals left over from the previous zone before anything new is
            // shown.
            if (zone != sync.Zone)
            {
                HideAll();
                zone = sync.Zone;
            }
            // Beams expire purely by time. The loop works on struct copies, but disabling the
            // renderer acts on the shared component.
            foreach (Beam beam in beams)
            {
                if (Time.unscaledTime >= beam.Until)
                    beam.Renderer.enabled = false;
            }
            UpdateRings();
            UpdateTelegraphs();
            foreach (CastEffect effect in sync.CastEffects)
            {
                // The local player's own line casts are skipped here; GameBootstrap draws them
                // through ShowLanceBeam as soon as the cast succeeds.
                if (sync.Abilities[(int)effect.Ability].Kind == AbilityKind.Line &&
                    effect.CasterId == sync.LocalId)
                    continue;
                // An effect whose caster is neither the local player nor a visible entity is
                // dropped.
                if (!TryGetPosition(effect.CasterId, out Vector3 caster)) continue;
                AbilityInfo ability = sync.Abilities[(int)effect.Ability];
                Vector3 target = Vector3.zero;
                // hasTarget is true only when the effect names a target and that entity's position
                // can be resolved.
                bool hasTarget = effect.TargetId is { } targetId &&
                    TryGetPosition(targetId, out target);
                if (ability.Kind == AbilityKind.Targeted ||
                    ability.Kind == AbilityKind.Melee)
                {
                    // Beam material depends on the ability: melee uses the strike material, the
                    // ability with id "arrow" uses the arrow material, and all others use the bolt
                    // material. With no resolvable target nothing is drawn.
                    if (hasTarget)
                        ShowBeam(caster, target,
                            ability.Kind == AbilityKind.Melee ? strikeMaterial :
                            ability.Id == "arrow" ? arrowMaterial :
                            boltMaterial);
                    continue;
                }
                if (ability.Kind == AbilityKind.Heal ||
                    ability.Kind == AbilityKind.Shield)
                {
                    // The ring follows the target id, so it moves with the healed or shielded
                    // entity for its whole lifetime, at radius 1.4.
                    if (hasTarget)
                        ShowRing(target, effect.TargetId.Value, 1.4f, ability.Kind);
                    continue;
                }
                if (ability.Kind == AbilityKind.Burst)
                {
                    // enemy becomes true only when the caster appears among the visible entities
                    // as an NPC.
                    bool enemy = false;
                    foreach (VisibleEntity entity in sync.VisibleEntities)
                    {
                        if (entity.Id == effect.CasterId)
                        {
                            enemy = entity.Kind == EntityKind.Npc;
                            break;
                        }
                    }
                    // NPC bursts get a ground warning only when they carry a warning time; the
                    // ground point is the caster position minus BeamHeight. Any other burst gets
                    // an expanding ring of the ability's range only if it is a player ability with
                    // no warning time, and that ring stays at the caster's position (Follow 0).
                    if (enemy)
                    {
                        if (ability.WarnSeconds > 0)
                            ShowTelegraph(caster - Vector3.up * BeamHeight, ability.Range,
                                ability.WarnSeconds);
                    }
                    else if (ability.Player && ability.WarnSeconds == 0)
                        ShowRing(caster, 0, ability.Range, ability.Kind);
                    continue;
                }
                if (ability.Kind != AbilityKind.Line) continue;
                // A line attack ends on its target when there is one. Otherwise it runs Range
                // along ZoneYaw in the xz plane, so yaw 0 with range 10 points 10 units along +x.
                Vector3 end = hasTarget ? target :
                    caster + new Vector3(math.cos(effect.ZoneYaw), 0, math.sin(effect.ZoneYaw))
                        * ability.Range;
                // Only the untargeted end is clipped against obstacles.
                if (!hasTarget)
                    end = LanceEnd(caster, end);
                ShowBeam(caster, end, lanceMaterial);
            }
        }

        /// <summary>
        /// Hiding on disable keeps stale visuals from reappearing when the component is enabled
        /// again.
        /// </summary>
        void OnDisable() => HideAll();

        void OnDestroy()
        {
            // Only the materials and mesh created by this component are destroyed here.
            Destroy(healMaterial);
            Destroy(shieldMaterial);
            Destroy(burstMaterial);
            Destroy(warningMaterial);
            Destroy(arrowMaterial);
            Destroy(warningDisc);
        }

        void ShowRing(Vector3 centre, uint follow, float radius, AbilityKind kind)
        {
            // Reuses the first hidden ring; a new child LineRenderer is added only when every ring
            // is in use.
            int index = rings.FindIndex(ring => !ring.Renderer.enabled);
            if (index < 0)
            {
                LineRenderer renderer = new GameObject("Cast ring").AddComponent<LineRenderer>();
                renderer.transform.SetParent(transform, false);
                renderer.useWorldSpace = true;
                renderer.loop = true;
                renderer.positionCount = RingSegments;
                renderer.numCornerVertices = 2;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                index = rings.Count;
                rings.Add(new Ring { Renderer = renderer });
            }
            Ring ring = rings[index];
            ring.Centre = centre;
            ring.Follow = follow;
            ring.Radius = radius;
            ring.Kind = kind;
            ring.Started = Time.unscaledTime;
            // Shield rings get the blue material and a thicker 0.2 line; heal rings get green;
            // everything else uses the burst colour at 0.12.
            ring.Renderer.sharedMaterial = kind == AbilityKind.Shield ? shieldMaterial :
                kind == AbilityKind.Heal ? healMaterial : burstMaterial;
            ring.Renderer.widthMultiplier = kind == AbilityKind.Shield ? .2f : .12f;
            ring.Renderer.enabled = true;
            // Writes the modified struct copy back into the pool.
            rings[index] = ring;
            // Drawing at age 0 right away makes the ring visible in the same frame it is
            // requested.
            DrawRing(ring, 0);
        }

        void UpdateRings()
        {
            foreach (Ring ring in rings)
            {
                if (!ring.Renderer.enabled)
                    continue;
                // For example, a ring shown 0.325 s ago has age 0.5.
                float age = (Time.unscaledTime - ring.Started) / RingSeconds;
                if (age >= 1)
                    ring.Renderer.enabled = false;
                else
                    DrawRing(ring, age);
            }
        }

        void DrawRing(Ring ring, float age)
        {
            Vector3 centre = ring.Centre;
            if (ring.Follow != 0 && TryGetPosition(ring.Follow, out Vector3 followed))
                centre = followed;
            // Because TryGetPosition adds BeamHeight, heal and burst rings end up 0.15 above the
            // ground. Shield rings sit at 0.9 (1.2 − 0.3), around the body.
            centre.y += ring.Kind == AbilityKind.Shield ? -.3f : .15f - BeamHeight;
            // Burst rings grow linearly from 0 to full radius, so a range-8 burst at age 0.5 has
            // radius 4. Other rings pulse between 0.8 and 1.0 of their radius: a 1.4 ring starts
            // at 1.12 and peaks at 1.4 at age 0.5.
            float radius = ring.Kind == AbilityKind.Burst ? ring.Radius * age :
                ring.Radius * (.8f + .2f * Mathf.Sin(age * Mathf.PI));
            for (int i = 0; i < RingSegments; i++)
            {
                // 48 segments give a 7.5-degree step, and the renderer's loop flag closes the
                // circle.
                float angle = 2 * Mathf.PI * i / RingSegments;
                ringPoints[i] = centre + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * radius;
            }
            ring.Renderer.SetPositions(ringPoints);
            Color color = ring.Renderer.sharedMaterial.GetColor("_BaseColor");
            // Opacity fades linearly from 0.8 to 0 over the ring's lifetime. The colour goes
            // through the property block, so the shared material is never changed.
            color.a = (1 - age) * .8f;
            ringProperties.Clear();
            ringProperties.SetColor("_BaseColor", color);
            ring.Renderer.SetPropertyBlock(ringProperties);
        }

        void HideAll()
        {
            foreach (Telegraph telegraph in telegraphs)
                telegraph.Root.SetActive(false);
            foreach (Ring ring in rings)
                ring.Renderer.enabled = false;
            // Setting Until to 0 makes each beam slot free at once for ShowBeam's reuse test.
            for (int i = 0; i < beams.Count; i++)
            {
                Beam beam = beams[i];
                beam.Renderer.enabled = false;
                beam.Until = 0;
                beams[i] = beam;
            }
        }

        /// <summary>
        /// direction is an xz unit vector, and a negative range means sync.LanceRange. The beam
        /// starts at chest height above the local player and is clipped at the first obstacle.
        /// Without a local position nothing is drawn.
        /// </summary>
        public void ShowLanceBeam(float2 direction, float range = -1)
        {
            if (sync.TryGetLocalPosition(out float3 position))
            {
                Vector3 start = (Vector3)position + Vector3.up * BeamHeight;
                ShowBeam(
                    start,
                    LanceEnd(
                        start,
                        start + new Vector3(direction.x, 0, direction.y)
                            * (range < 0 ? sync.LanceRange : range)),
                    lanceMaterial);
            }
        }

        Vector3 LanceEnd(Vector3 start, Vector3 end)
        {
            // The returned value is used as the clear fraction of the start-to-end segment in the
            // xz plane. A result of 0.25 on a 20-unit lance stops the beam 5 units out.
            float fraction = WorldObstacles.Ray(sync.Zone, new(start.x, start.z), new(end.x, end.z));
            return Vector3.Lerp(start, end, fraction);
        }

        bool TryGetPosition(uint id, out Vector3 position)
        {
            // The local player is resolved from its own position first, since it is looked up
            // separately from the visible entities.
            if (id == sync.LocalId && sync.TryGetLocalPosition(out float3 localPosition))
            {
                position = (Vector3)localPosition + Vector3.up * BeamHeight;
                return true;
            }
            foreach (VisibleEntity entity in sync.VisibleEntities)
            {
                if (entity.Id == id)
                {
                    position = (Vector3)entity.Position + Vector3.up * BeamHeight;
                    return true;
                }
            }
            position = default;
            return false;
        }

        void ShowBeam(Vector3 start, Vector3 end, Material material)
        {
            // A beam slot is free once its time has passed. This covers slots hidden by HideAll,
            // whose Until is 0.
            int index = beams.FindIndex(beam => Time.unscaledTime >= beam.Until);
            if (index < 0)
            {
                LineRenderer renderer = new GameObject("Cast beam").AddComponent<LineRenderer>();
                renderer.transform.SetParent(transform, false);
                renderer.useWorldSpace = true;
                renderer.widthMultiplier = .22f;
                renderer.numCapVertices = 3;
                renderer.numCornerVertices = 2;
                // Width tapers along the beam to 35% at the far end.
                renderer.widthCurve = AnimationCurve.Linear(0, 1, 1, .35f);
                renderer.positionCount = 2;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                index = beams.Count;
                beams.Add(new Beam { Renderer = renderer });
            }
            Beam beam = beams[index];
            beam.Renderer.sharedMaterial = material;
            // Width is chosen by material identity: lance 0.34, strike 0.18, arrow 0.065, others
            // 0.22.
            beam.Renderer.widthMultiplier =
                material == lanceMaterial ? .34f :
                material == strikeMaterial ? .18f :
                material == arrowMaterial ? .065f : .22f;
            beam.Renderer.SetPosition(0, start);
            beam.Renderer.SetPosition(1, end);
            beam.Renderer.enabled = true;
            beam.Until = Time.unscaledTime + BeamSeconds;
            beams[index] = beam;
        }
        /// <summary>
        /// True only while a shown warning is still inside its warning time; the 0.3 s detonation
        /// flash afterwards does not count. GameBootstrap waits on this for the boss screenshot.
        /// </summary>
        internal bool TelegraphActive =>
            telegraphs.Exists(t => t.Root.activeSelf &&
                Time.unscaledTime - t.Started < t.Seconds);
        internal void ShowTelegraph(Vector3 centre, float radius, float seconds)
        {
            // Reuses an inactive telegraph before building a new one.
            Telegraph t = telegraphs.Find(t => !t.Root.activeSelf);
            if (t == null)
            {
                // The disc mesh is built once and shared by every telegraph. Vertex 0 is the
                // centre at the origin, and vertices 1–48 lie on a unit circle. The modulo closes
                // the fan: for i = 47, the middle index is (47 + 1) % 48 + 1 = 1.
                if (warningDisc == null)
                {
                    Vector3[] vertices = new Vector3[RingSegments + 1];
                    int[] triangles = new int[RingSegments * 3];
                    for (int i = 0; i < RingSegments; i++)
                    {
                        float angle = i * Mathf.PI * 2f / RingSegments;
                        vertices[i + 1] = new(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                        triangles[i * 3] = 0;
                        triangles[i * 3 + 1] = (i + 1) % RingSegments + 1;
                        triangles[i * 3 + 2] = i + 1;
                    }
                    warningDisc = new Mesh { name = "Warning disc" };
                    warningDisc.vertices = vertices;
                    warningDisc.triangles = triangles;
                    warningDisc.RecalculateNormals();
                    warningDisc.RecalculateBounds();
                }
                t = new Telegraph { Root = new GameObject("Soul Slam telegraph") };
                t.Root.transform.SetParent(transform, false);
                t.Edge = t.Root.AddComponent<LineRenderer>();
                // The edge uses local space, so moving Root moves the ring. Its points only need
                // the radius around the origin.
                t.Edge.useWorldSpace = false;
                t.Edge.loop = true;
                t.Edge.positionCount = RingSegments;
                t.Edge.sharedMaterial = warningMaterial;
                t.Edge.shadowCastingMode = ShadowCastingMode.Off;
                GameObject fill = new("Warning fill");
                fill.transform.SetParent(t.Root.transform, false);
                fill.AddComponent<MeshFilter>().sharedMesh = warningDisc;
                t.Fill = fill.AddComponent<MeshRenderer>();
                t.Fill.sharedMaterial = warningMaterial;
                t.Fill.shadowCastingMode = ShadowCastingMode.Off;
                t.Fill.receiveShadows = false;
                telegraphs.Add(t);
            }
            // The warning is lifted 0.18 above the ground point so it sits just over the terrain.
            t.Root.transform.position = centre + Vector3.up * .18f;
            t.Started = Time.unscaledTime;
            t.Seconds = seconds;
            t.Radius = radius;
            t.Root.SetActive(true);
            // Drawing at age 0 right away shows the warning in the same frame.
            DrawTelegraph(t, 0);
        }

        void UpdateTelegraphs()
        {
            foreach (Telegraph t in telegraphs)
            {
                if (!t.Root.activeSelf) continue;
                float age = Time.unscaledTime - t.Started;
                // Each telegraph lives for its warning time plus a 0.3 s detonation flash, then is
                // hidden for reuse.
                if (age >= t.Seconds + .3f) t.Root.SetActive(false);
                else DrawTelegraph(t, age);
            }
        }

        void DrawTelegraph(Telegraph current, float age)
        {
            // For example, with Seconds 2 and age 1, fraction is 0.5 and the fill is scaled to
            // 0.55 of the radius. At age 2 or later the warning is detonating.
            bool detonating = age >= current.Seconds;
            float fraction = Mathf.Clamp01(age / current.Seconds);
            for (int i = 0; i < RingSegments; i++)
            {
                float angle = i * Mathf.PI * 2 / RingSegments;
                ringPoints[i] = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle))
                    * current.Radius;
            }
            current.Edge.SetPositions(ringPoints);
            // During the warning the rim width flickers between 0.13 and 0.37; on detonation it
            // jumps to 0.7.
            current.Edge.widthMultiplier = detonating ? .7f : .25f + .12f * Mathf.Sin(age * 16);
            current.Fill.transform.localScale = Vector3.one * current.Radius *
                (detonating ? 1 : Mathf.Lerp(.1f, 1, fraction));
            // While warning, alpha rises from 0.2 to 0.45 with a ±0.08 flicker. On detonation it
            // falls from 0.8 to 0 over 0.3 s, so 0.15 s past the warning it is 0.4.
            float alpha = detonating
                ? .8f * (1 - (age - current.Seconds) / .3f)
                : .2f + fraction * .25f + Mathf.Sin(age * 12) * .08f;
            Color colour = detonating
                ? new Color(1, .4f, .2f, alpha)
                : new Color(1, .025f, .01f, alpha);
            ringProperties.Clear();
            ringProperties.SetColor("_BaseColor", colour);
            ringProperties.SetColor("_EmissionColor",
                new Color(1, .015f, 0, 1) * (detonating ? 2.5f : .8f));
            // The fill takes the translucent colour. The same block is then reused for the rim
            // with alpha forced to 1 during the warning, so the edge stays solid while the disc
            // stays faint.
            current.Fill.SetPropertyBlock(ringProperties);
            colour.a = detonating ? alpha : 1;
            ringProperties.SetColor("_BaseColor", colour);
            current.Edge.SetPropertyBlock(ringProperties);
        }
    }
}
