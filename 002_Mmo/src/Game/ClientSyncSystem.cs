/*
 * Runs a network client inside Unity's entity system, stepping a native session once per frame and
 * mirroring what it reports into rendered entities. Connect opens the session, and Close tears it
 * down along with every entity spawned from it. While the client is in the world, OnUpdate feeds
 * keyboard or override movement into the session, then updates the zone scenery, the local
 * character, the remote entities and this frame's cast events, in that order. SetPresentation
 * should run first: it builds the render prototype, and entities spawned without it carry no mesh
 * or material. Targeting, the facing yaw and the map from entity id to spawned entity are shared
 * by the casting, input and sync paths.
 */
using System.Collections.Generic;
using System;
using Mmo.Native;
using Mmo.Net;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Mmo.Game;

// Reads the native session before transforms are computed so this frame's poses are rendered.
[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateBefore(typeof(TransformSystemGroup))]
public class ClientSyncSystem : SystemBase
{
    // Creatures render at a larger scale than characters.
    public const float NpcScale = 1.3f;
    /// <summary>
    /// Asks the session for the maximum health of a player (content 0). Returns 0 while
    /// disconnected.
    /// </summary>
    public ushort MaxHealth => session?.MaxHealth((byte)EntityKind.Player, 0) ?? 0;
    // Cast ranges come from the content bundle, never hard-coded in the client.
    public float BoltRange => AbilityRange("bolt");
    public float LanceRange => AbilityRange("lance");
    /// <summary>
    /// Looks the ability up by id in the loaded content. Both a missing session and an unknown id
    /// give -1, so the range is 0, and Abilities is indexed only when the lookup succeeded.
    /// </summary>
    float AbilityRange(string id)
    {
        int index = session?.FindAbility(id) ?? -1;
        return index >= 0 ? session.Abilities[index].Range : 0;
    }
    internal NativeSession Session => session;
    // Lets a text field capture the keyboard without movement keys firing mid-typing.
    internal bool SuppressKeyboardInput { get; set; }
    // Keyboard movement is ignored while this returns true.
    internal Func<bool> KeyboardInputBlocked { get; set; }
    public ConnectionState State { get; private set; }
    /// <summary>
    /// -1 while disconnected; SetPresentation and Close fall back to drawing zone 0 in that case.
    /// </summary>
    public int Zone => session?.Zone ?? -1;
    public string ZoneName { get; private set; }
    public int VisibleCount => remotes.Count;
    public IReadOnlyList<VisibleEntity> VisibleEntities => visibleEntities;
    /// <summary>
    /// Nonzero only once the client is in the world and the local character has been spawned.
    /// </summary>
    public uint LocalId => State == ConnectionState.InWorld && localEntity != Entity.Null
        ? local.entity_id
        : 0;
    public IReadOnlyList<CastEffect> CastEffects => castEffects;
    public ulong Snapshots { get; private set; }
    public ulong Corrections { get; private set; }
    public ushort LocalHealth => localEntity == Entity.Null ? (ushort)0 : local.health;
    /// <summary>
    /// Entity id of the selected creature. SyncRemotes clears it when that id stops being visible,
    /// and Close clears it too.
    /// </summary>
    public uint? Target { get; private set; }
    /// <summary>
    /// When set, replaces the keyboard direction in ReadInput, even while keyboard movement is
    /// suppressed.
    /// </summary>
    public float2? MoveOverride { get; set; }

    public bool TryGetLocalPosition(out float3 position)
    {
        // Built from the last local snapshot even when nothing is spawned, so the position is
        // meaningful only when this returns true.
        position = Coordinates.ToWorld(local.x, local.y);
        return localEntity != Entity.Null;
    }

    // The selected creature, if it is still visible.
    public bool TryGetTarget(out VisibleEntity target)
    {
        // A null Target never matches, because comparing a uint with a null uint? is false.
        foreach (VisibleEntity entity in visibleEntities)
            if (entity.Id == Target) { target = entity; return true; }
        target = default;
        return false;
    }
    // Selects the given entity if it is a visible living creature, otherwise nobody.
    public void SelectTarget(uint? id)
    {
        // Cleared first, so a null id, an invisible id, or a dead or non-creature entity leaves
        // nothing selected.
        Target = null;
        foreach (VisibleEntity entity in visibleEntities)
            if (entity.Id == id && entity.IsLivingCreature)
            { Target = id; return; }
    }

    // Cycles through living creatures in reach in ascending distance, wrapping around.
    public void CycleTarget()
    {
        // Without a local character the current selection is left unchanged.
        if (!TryGetLocalPosition(out float3 origin))
            return;
        candidates.Clear();
        // Reach is the longest range among the player's abilities. With no abilities, reach stays
        // 0 and only a creature exactly at the origin qualifies.
        float reach = 0f;
        foreach (int index in PlayerAbilities)
            reach = math.max(reach, Abilities[index].Range);
        foreach (VisibleEntity entity in visibleEntities)
            if (entity.IsLivingCreature && math.distance(entity.Position, origin) <= reach)
                candidates.Add(entity);
        if (candidates.Count == 0)
        {
            Target = null;
            return;
        }
        // Squared distance sorts in the same order as distance without taking square roots.
        candidates.Sort((a, b) => math.distancesq(a.Position, origin).CompareTo(math.distancesq(b.Position, origin)));
        // FindIndex gives -1 when the current target is not a candidate, so the next line picks
        // index 0, the nearest. With 3 candidates and the target at index 2, (2 + 1) % 3 = 0 wraps
        // back to the nearest.
        int current = candidates.FindIndex(entity => entity.Id == Target);
        Target = candidates[(current + 1) % candidates.Count].Id;
    }

    public CastResult CastBolt()
    {
        if (session == null)
            return CastResult.NotInWorld;
        if (!Target.HasValue)
            return CastResult.NoTarget;
        return session.CastBolt(Target.Value);
    }

    public CastResult CastOrb(float2 direction)
    {
        if (session == null)
            return CastResult.NotInWorld;
        // Facing changes only when the cast succeeds, so a rejected cast does not turn the
        // character.
        float yaw = Coordinates.ZoneYaw(direction);
        CastResult result = session.CastOrb(yaw);
        if (result == CastResult.Ok)
            facing = yaw;
        return result;
    }

    public CastResult CastLance(float2 direction)
    {
        if (session == null)
            return CastResult.NotInWorld;
        float yaw = Coordinates.ZoneYaw(direction);
        CastResult result = session.CastLance(yaw);
        if (result == CastResult.Ok)
            facing = yaw;
        return result;
    }

    // Ability metadata for layouts; empty while disconnected.
    internal AbilityInfo[] Abilities => session?.Abilities ?? Array.Empty<AbilityInfo>();
    /// <summary>
    /// Indices into Abilities, not ability records.
    /// </summary>
    internal int[] PlayerAbilities => session?.PlayerAbilities ?? Array.Empty<int>();

    // Casts any ability: targeted abilities take the target, directed ones take the facing.
    public CastResult Cast(int ability, float2 direction)
    {
        if (session == null)
            return CastResult.NotInWorld;
        // The ability must be a valid index into the session's ability table.
        AbilityKind kind = session.Abilities[ability].Kind;
        bool directed = kind is AbilityKind.Projectile or AbilityKind.Line or AbilityKind.Cone;
        // Only directed kinds send a heading; every other kind sends 0.
        float yaw = directed ? Coordinates.ZoneYaw(direction) : 0f;
        // Melee, targeted and heal abilities send the selected id, or 0 when nothing is selected;
        // other kinds always send 0.
        uint target = kind is AbilityKind.Melee or AbilityKind.Targeted or AbilityKind.Heal ? Target ?? 0 : 0;
        CastResult result = session.Cast(ability, target, yaw);
        if (result == CastResult.Ok && directed)
            facing = yaw;
        return result;
    }

    // Local cooldown remaining for an ability; zero while disconnected.
    public float Cooldown(Ability ability) => session?.Cooldown(ability) ?? 0f;

    /// <summary>
    /// Replaces the render prototype and redraws the scenery. Entities already spawned keep the
    /// components they were instantiated with. A null npcMesh falls back to the character mesh in
    /// the NPC slot.
    /// </summary>
    public void SetPresentation(Mesh characterMesh,
                                Mesh orbMesh,
                                Material remote,
                                Material local,
                                Material dead,
                                Material target,
                                Material orb,
                                Material npc,
                                Mesh obstacleMesh,
                                Material obstacleMaterial,
                                Material portalMaterial,
                                Mesh npcMesh = null)
    {
        if (prototype != Entity.Null)
            EntityManager.DestroyEntity(prototype);
        prototype = EntityManager.CreateEntity();
        // Material/mesh slot order must match the Material* and *Mesh constants below.
        RenderMeshArray meshes = new(
            new[] { remote, local, dead, target, orb, npc },
            new[] { characterMesh, orbMesh, npcMesh != null ? npcMesh : characterMesh });
        RenderMeshUtility.AddComponents(
            prototype,
            EntityManager,
            new RenderMeshDescription(shadowCastingMode: UnityEngine.Rendering.ShadowCastingMode.On),
            meshes,
            MaterialMeshInfo.FromRenderMeshArrayIndices(RemoteMaterial, CharacterMesh));
        EntityManager.AddComponentData(prototype, LocalTransform.Identity);
        EntityManager.AddComponent<LocalToWorld>(prototype);
        EntityManager.AddComponent<NetCharacter>(prototype);
        // The Prefab tag keeps the prototype itself out of normal queries and rendering, and
        // Instantiate strips the tag from copies.
        EntityManager.AddComponent<Prefab>(prototype);
        staticMesh = obstacleMesh;
        this.obstacleMaterial = obstacleMaterial;
        this.portalMaterial = portalMaterial;
        // Forces SetWorld to rebuild even when the zone is unchanged, because the mesh and
        // materials may have changed.
        drawnZone = -1;
        SetWorld(Zone >= 0 ? Zone : 0);
    }

    // Obstacles and portals are rebuilt on zone change only.
    void SetWorld(int zone)
    {
        // OnUpdate calls this every in-world frame, so this check is what limits rebuilds to
        // actual zone changes.
        if (drawnZone == zone)
            return;
        try
        {
            SetObstacles(zone);
            SetPortals(zone);
            ZoneName = NativeSession.ReadZoneName(zone);
            // Recorded only after all three steps succeed; if the native library is missing,
            // drawnZone stays as it was and a later call tries again.
            drawnZone = zone;
        }
        catch (DllNotFoundException)
        {
            // The native library is unavailable; the world stays undrawn.
        }
    }

    void SetObstacles(int zone)
    {
        ClearObstacles();
        // Without a mesh or material the old obstacles are still removed, but no new ones are
        // drawn.
        if (staticMesh == null || obstacleMaterial == null)
            return;
        Bounds[] boxes = WorldObstacles.Read(zone);
        // A temporary prefab used only for instancing and destroyed once every box has been
        // placed.
        Entity blueprint = EntityManager.CreateEntity();
        RenderMeshUtility.AddComponents(
            blueprint,
            EntityManager,
            new RenderMeshDescription(shadowCastingMode: UnityEngine.Rendering.ShadowCastingMode.On),
            new RenderMeshArray(new[] { obstacleMaterial }, new[] { staticMesh }),
            MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
        EntityManager.AddComponent<LocalToWorld>(blueprint);
        EntityManager.AddComponent<WorldObstacle>(blueprint);
        EntityManager.AddComponent<Prefab>(blueprint);
        foreach (Bounds box in boxes)
        {
            Entity entity = EntityManager.Instantiate(blueprint);
            // LocalToWorld is written directly because the blueprint has no LocalTransform. The
            // box center becomes the translation and its size the scale, so a box of size (4, 2,
            // 1) stretches the mesh to 4 × 2 × 1.
            EntityManager.SetComponentData(entity, new LocalToWorld
            {
                Value = float4x4.TRS(box.center, quaternion.identity, box.size)
            });
            obstacles.Add(entity);
        }
        EntityManager.DestroyEntity(blueprint);
    }

    void SetPortals(int zone)
    {
        ClearPortals();
        if (staticMesh == null || portalMaterial == null)
            return;
        Entity blueprint = EntityManager.CreateEntity();
        RenderMeshUtility.AddComponents(
            blueprint,
            EntityManager,
            new RenderMeshDescription(
                shadowCastingMode: UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows: false),
            new RenderMeshArray(new[] { portalMaterial }, new[] { staticMesh }),
            MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
        EntityManager.AddComponent<LocalToWorld>(blueprint);
        EntityManager.AddComponent<WorldPortal>(blueprint);
        EntityManager.AddComponent<Prefab>(blueprint);
        // Each portal is a flat slab centered on its rectangle, 0.05 tall with its center at 0.025
        // so it rests on y = 0. For example, min_x 2 and max_x 6 give center x 4 and width 4.
        foreach (MmoPortal authored in WorldPortals.Read(zone))
        {
            Entity entity = EntityManager.Instantiate(blueprint);
            EntityManager.SetComponentData(entity, new WorldPortal { To = authored.to });
            EntityManager.SetComponentData(entity, new LocalToWorld
            {
                Value = float4x4.TRS(
                    new float3((authored.min_x + authored.max_x) / 2f,
                               0.025f,
                               (authored.min_y + authored.max_y) / 2f),
                    quaternion.identity,
                    new float3(authored.max_x - authored.min_x, 0.05f, authored.max_y - authored.min_y))
            });
            portals.Add(entity);
        }
        EntityManager.DestroyEntity(blueprint);
    }

    void ClearPortals()
    {
        foreach (Entity entity in portals)
            EntityManager.DestroyEntity(entity);
        portals.Clear();
    }

    void ClearObstacles()
    {
        foreach (Entity entity in obstacles)
            EntityManager.DestroyEntity(entity);
        obstacles.Clear();
    }

    /// <summary>
    /// Closes any previous session first, which also redraws zone 0. If the native connect returns
    /// null, this throws, leaving session null and State Offline.
    /// </summary>
    public void Connect(LoginBundle login)
    {
        Close(ConnectionState.Offline);
        Error = null;
        session = NativeSession.Connect(login)
            ?? throw new ArgumentException("Invalid connect token or game data bundle.");
        State = ConnectionState.Connecting;
    }

    public string Error { get; private set; }

    public void Disconnect() => Close(ConnectionState.Offline);

    /// <summary>
    /// Cast effects are cleared before anything else, so they last a single frame and are emptied
    /// even with no session.
    /// </summary>
    protected override void OnUpdate()
    {
        castEffects.Clear();
        if (session == null)
            return;
        // The session is stepped with unscaled time, which ignores Time.timeScale.
        ConnectionState state = session.Update(Time.unscaledDeltaTime, ReadInput());
        MmoStats stats = session.Stats;
        Snapshots = stats.snapshots;
        Corrections = stats.corrections;
        if (state == ConnectionState.Disconnected)
        {
            // The error is read before Close disposes the session.
            Error = session.Error;
            Close(ConnectionState.Disconnected);
            return;
        }
        State = state;
        if (state == ConnectionState.InWorld)
        {
            // Scenery is updated first, then the local character, then remotes; SyncRemotes relies
            // on the fresh local id to skip the local entity.
            SetWorld(Zone);
            SyncLocal();
            SyncRemotes();
            foreach (ref readonly MmoEvent mmoEvent in session.Events)
                castEffects.Add(new CastEffect(mmoEvent));
        }
    }

    protected override void OnDestroy()
    {
        // resetWorld is false so no zone-0 scenery is built during teardown; the scenery is
        // removed explicitly afterwards.
        Close(ConnectionState.Offline, false);
        ClearObstacles();
        ClearPortals();
    }

    MmoInput ReadInput()
    {
        // Keyboard movement stops while a text field or UI owns the keyboard and on the frame Enter is pressed.
        Keyboard keyboard = Keyboard.current;
        bool suppressed = SuppressKeyboardInput
            || (KeyboardInputBlocked?.Invoke() ?? false)
            || keyboard != null && (keyboard.enterKey.wasPressedThisFrame
                || keyboard.numpadEnterKey.wasPressedThisFrame);
        float2 move = MoveOverride ?? (suppressed ? float2.zero : KeyboardDirection());
        // Below this threshold the input counts as idle: movement stays zero and the last facing
        // is sent.
        if (math.lengthsq(move) < 1e-6f)
            return new MmoInput { yaw_radians = facing };
        // Only vectors longer than 1 are normalized, so analog magnitudes below 1 are kept. Each
        // axis is then quantized to a signed byte, so 1 becomes 127 and -0.707 becomes -90.
        if (math.lengthsq(move) > 1f)
            move = math.normalize(move);
        // Remembered so idle frames and casts keep this heading.
        facing = Coordinates.ZoneYaw(move);
        hasFacing = true;
        return new MmoInput
        {
            move_x = (sbyte)math.round(move.x * 127f),
            move_y = (sbyte)math.round(move.y * 127f),
            yaw_radians = facing
        };
    }

    // Screen-relative keys mapped onto the stable top-down camera plane.
    static float2 KeyboardDirection()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
            return float2.zero;
        float2 screen = float2.zero;
        if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) screen.y++;
        if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) screen.y--;
        if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) screen.x++;
        if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) screen.x--;
        // Opposite keys cancel out, and no key pressed gives zero.
        if (math.lengthsq(screen) == 0)
            return float2.zero;
        Camera camera = Camera.main;
        // forward is the camera's heading on the ground plane and right is that heading turned 90°
        // clockwise. At yaw 0, forward is (0, 1) and right is (1, 0), so W maps to +y and W+D
        // normalizes to about (0.707, 0.707).
        float cameraYaw = camera != null ? math.radians(camera.transform.eulerAngles.y) : 0;
        float2 forward = new float2(math.sin(cameraYaw), math.cos(cameraYaw));
        float2 right = new float2(forward.y, -forward.x);
        return math.normalize(screen.x * right + screen.y * forward);
    }

    void SyncLocal()
    {
        // When the session has no local snapshot, the previous entity and snapshot are kept.
        if (!session.TryGetLocal(out local))
            return;
        // A changed local id replaces the spawned entity, so the LocalPlayer tag and identity
        // follow the new id.
        if (localEntity != Entity.Null &&
            EntityManager.GetComponentData<NetCharacter>(localEntity).EntityId != local.entity_id)
        {
            EntityManager.DestroyEntity(localEntity);
            localEntity = Entity.Null;
        }
        if (localEntity == Entity.Null)
            localEntity = Spawn(local, isLocal: true);
        // Adopt the server heading until the player first steers.
        if (!hasFacing)
        {
            facing = local.yaw_radians;
            hasFacing = true;
        }
        EntityManager.SetComponentData(localEntity, Pose(local));
        // Uses the dead material at 0 health.
        SetLook(localEntity, local.health > 0 ? LocalMaterial : DeadMaterial, CharacterMesh);
    }

    void SyncRemotes()
    {
        // The visible lists are rebuilt from scratch each frame. Ids seen for the first time are
        // spawned, every visible id is posed and styled, and ids no longer visible are destroyed
        // below.
        visible.Clear();
        visibleEntities.Clear();
        foreach (ref readonly RemoteEntity source in session.Entities)
        {
            // The session's entity list can include the local character, which already has its own
            // entity.
            if (localEntity != Entity.Null && source.entity_id == local.entity_id)
                continue;
            visible.Add(source.entity_id);
            visibleEntities.Add(new VisibleEntity(source, session.MaxHealth(source.kind, source.content)));
            if (!remotes.TryGetValue(source.entity_id, out Entity entity))
            {
                entity = Spawn(source, isLocal: false);
                remotes.Add(source.entity_id, entity);
            }
            EntityManager.SetComponentData(entity, Pose(source));
            if (source.kind == (byte)EntityKind.Orb)
            {
                SetLook(entity, OrbMaterial, OrbMesh);
                continue;
            }
            // Material priority is dead, then target, then NPC, then remote player.
            int material = source.health == 0
                ? DeadMaterial
                : source.entity_id == Target
                ? TargetMaterial
                : source.kind == (byte)EntityKind.Npc
                ? NpcMaterial
                : RemoteMaterial;
            SetLook(entity, material, source.kind == (byte)EntityKind.Npc ? NpcMesh : CharacterMesh);
        }
        if (Target is { } selected && !visible.Contains(selected))
            Target = null;
        // Stale ids are gathered first because removing from the dictionary while enumerating its
        // keys would throw.
        stale.Clear();
        foreach (uint id in remotes.Keys)
            if (!visible.Contains(id))
                stale.Add(id);
        foreach (uint id in stale)
        {
            EntityManager.DestroyEntity(remotes[id]);
            remotes.Remove(id);
        }
    }

    Entity Spawn(in RemoteEntity source, bool isLocal)
    {
        // Without a prototype the entity carries only transform and identity components.
        Entity entity = prototype == Entity.Null
            ? EntityManager.CreateEntity(
                typeof(LocalTransform),
                typeof(LocalToWorld),
                typeof(NetCharacter))
            : EntityManager.Instantiate(prototype);
        // Both paths start with a NetCharacter component, so this only sets the id.
        EntityManager.SetComponentData(entity, new NetCharacter { EntityId = source.entity_id });
        if (isLocal)
            EntityManager.AddComponent<LocalPlayer>(entity);
        return entity;
    }

    // No-op until presentation has been set up, while no prototype exists yet.
    void SetLook(Entity entity, int material, int mesh)
    {
        // Material and mesh indices refer to the prototype's RenderMeshArray slot order.
        if (prototype != Entity.Null)
            EntityManager.SetComponentData(entity, MaterialMeshInfo.FromRenderMeshArrayIndices(material, mesh));
    }

    // One scale per creature kind; Wraith Lord shows larger.
    public float CreatureScale(byte content) => NpcScale * (session?.NpcName(content) == "Wraith Lord" ? 2.5f : 1f);

    /// <summary>
    /// NPC scale comes from CreatureScale: 1.3 normally, or 1.3 × 2.5 = 3.25 for the enlarged
    /// creature. Orbs are raised by OrbHeight.
    /// </summary>
    LocalTransform Pose(in RemoteEntity entity)
    {
        float3 position = Coordinates.ToWorld(entity.x, entity.y);
        if (entity.kind == (byte)EntityKind.Orb)
            position.y += OrbHeight;
        float scale = entity.kind == (byte)EntityKind.Npc ? CreatureScale(entity.content) : 1f;
        return LocalTransform.FromPositionRotationScale(position,
            Coordinates.ToRotation(entity.yaw_radians), scale);
    }

    /// <summary>
    /// Disposes the session, then removes every entity and list mirrored from it. Resetting facing
    /// lets the next session adopt the server heading again.
    /// </summary>
    void Close(ConnectionState state, bool resetWorld = true)
    {
        session?.Dispose();
        session = null;
        State = state;
        if (localEntity != Entity.Null)
        {
            EntityManager.DestroyEntity(localEntity);
            localEntity = Entity.Null;
        }
        foreach (Entity entity in remotes.Values)
            EntityManager.DestroyEntity(entity);
        remotes.Clear();
        visibleEntities.Clear();
        castEffects.Clear();
        Target = null;
        // A typed field that owned the keyboard must not survive into the next session.
        SuppressKeyboardInput = false;
        hasFacing = false;
        if (resetWorld)
            SetWorld(0);
    }

    /// <summary>
    /// Owned here; disposed and nulled only by Close.
    /// </summary>
    NativeSession session;
    Entity prototype;
    Entity localEntity;
    /// <summary>
    /// The last local snapshot; it is not cleared by Close, so it holds values from an earlier
    /// session until the next update.
    /// </summary>
    RemoteEntity local;
    Mesh staticMesh;
    Material obstacleMaterial;
    Material portalMaterial;
    /// <summary>
    /// Yaw in radians, sent with every input.
    /// </summary>
    float facing;
    /// <summary>
    /// False until the server heading is adopted or the player steers; reset on Close.
    /// </summary>
    bool hasFacing;
    /// <summary>
    /// Maps server entity ids to spawned entities for every visible non-local entity.
    /// </summary>
    readonly Dictionary<uint, Entity> remotes = new();
    readonly List<VisibleEntity> visibleEntities = new();
    readonly List<CastEffect> castEffects = new();
    /// <summary>
    /// Scratch collections reused each frame or call, cleared before use.
    /// </summary>
    readonly HashSet<uint> visible = new();
    readonly List<uint> stale = new();
    readonly List<VisibleEntity> candidates = new();
    readonly List<Entity> obstacles = new();
    readonly List<Entity> portals = new();
    // Material/mesh slot order for every runtime RenderMeshArray (prototype and late rebuilds).
    const int RemoteMaterial = 0, LocalMaterial = 1, DeadMaterial = 2, TargetMaterial = 3, OrbMaterial = 4,
              NpcMaterial = 5, CharacterMesh = 0, OrbMesh = 1, NpcMesh = 2;
    /// <summary>
    /// -1 means no zone's scenery has been drawn.
    /// </summary>
    int drawnZone = -1;
    // Projectile height above the ground.
    const float OrbHeight = 1f;
}
