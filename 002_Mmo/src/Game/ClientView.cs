/*
 * Immutable view-side snapshots built from native records. VisibleEntity takes one retained entity
 * and converts its coordinates to a world position. CastEffect takes a cast event and turns a zero
 * target id into no target.
 */
using Mmo.Native;
using Unity.Mathematics;

namespace Mmo.Game
{
    // One retained entity. The client only displays state.
    public readonly struct VisibleEntity
    {
        public readonly uint Id;
        public readonly EntityKind Kind;
        public readonly byte Content;
        public readonly float3 Position;
        public readonly ushort Health;
        public ushort MaxHealth { get; }
        /// <summary>
        /// Only players and NPCs with health above zero count; every other kind is never living.
        /// </summary>
        public bool IsLivingCreature => (Kind == EntityKind.Player || Kind == EntityKind.Npc) && Health > 0;

        internal VisibleEntity(in RemoteEntity entity, ushort maxHealth)
        {
            Id = entity.entity_id;
            Kind = (EntityKind)entity.kind;
            Content = entity.content;
            // Raw x and y are converted to a world-space float3 through Coordinates.
            Position = Coordinates.ToWorld(entity.x, entity.y);
            Health = entity.health;
            MaxHealth = maxHealth;
        }
    }

    // An ability cast to be staged by the view layer.
    public readonly struct CastEffect
    {
        public readonly Ability Ability;
        public readonly uint CasterId;
        public readonly uint? TargetId;
        public readonly float ZoneYaw;

        internal CastEffect(in MmoEvent cast)
        {
            Ability = (Ability)cast.ability;
            CasterId = cast.caster;
            // A target of 0 is stored as null, meaning the cast has no target.
            TargetId = cast.target == 0 ? null : cast.target;
            ZoneYaw = cast.yaw_radians;
        }
    }
}
