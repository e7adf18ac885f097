using UnityEngine;

namespace Mmo.Game
{
    /// <summary>
    /// Holds no fields, so nothing on it appears in the Inspector or is serialized.
    /// </summary>
    public class WorldScenery : MonoBehaviour
    {
    }
}
