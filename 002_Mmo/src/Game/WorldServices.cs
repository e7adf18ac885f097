using UnityEngine;

namespace Mmo.Game
{
    internal sealed partial class WorldServices : MonoBehaviour
    {
    }
}
