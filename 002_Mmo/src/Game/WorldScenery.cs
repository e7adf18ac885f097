using UnityEngine;

namespace Mmo.Game
{
    public partial class WorldScenery : MonoBehaviour
    {
    }
}
