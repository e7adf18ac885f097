using Unity.Entities;

namespace Mmo.Game
{
    /// <summary>
    /// Screens the character flow moves through, from login to being in the world or reconnecting.
    /// </summary>
    internal enum CharacterScreen { Login, Characters, Create, ConfirmDelete, Connecting, World, Reconnecting }

    /// <summary>
    /// Links an entity to its identifier in the native game core.
    /// </summary>
    public struct NetCharacter : IComponentData { public uint EntityId; }

    /// <summary>
    /// Holds the zone a portal leads to.
    /// </summary>
    public struct WorldPortal : IComponentData { public int To; }

    /// <summary>
    /// Marks the entity of the local player.
    /// </summary>
    public struct LocalPlayer : IComponentData { }

    /// <summary>
    /// Marks a drawn static obstacle.
    /// </summary>
    public struct WorldObstacle : IComponentData { }
}
