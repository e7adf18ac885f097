using UnityEngine;

namespace Mmo.Game
{
    public sealed partial class CameraRig : MonoBehaviour
    {
    }
}
