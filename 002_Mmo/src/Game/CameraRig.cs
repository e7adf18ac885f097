using UnityEngine;

namespace Mmo.Game
{
    /// <summary>
    /// Sealed, so no component can derive from it; it declares no members, so it adds nothing to
    /// its GameObject.
    /// </summary>
    public sealed class CameraRig : MonoBehaviour
    {
    }
}
