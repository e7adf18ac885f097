/*
 * Maps 2D zone positions and headings onto Unity's world space, where zone y becomes world z and
 * headings become Y-axis rotations.
 */
using Unity.Mathematics;
using float3 = Unity.Mathematics.float3;
using float2 = Unity.Mathematics.float2;

namespace Mmo.Game
{
    public static class Coordinates
    {
        public static float3 ToWorld(float x, float y) => new(x, 0, y);

        /// <summary>
        /// Zone yaw is an atan2 angle measured from +x, so subtracting it from HALFPI makes yaw 0
        /// face world +x and yaw HALFPI face +z.
        /// </summary>
        public static quaternion ToRotation(float zoneYaw) =>
            quaternion.RotateY(math.HALFPI - zoneYaw);

        public static float ZoneYaw(float2 direction) => math.atan2(direction.y, direction.x);
    }
}
