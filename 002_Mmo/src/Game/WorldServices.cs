using UnityEngine;

namespace Mmo.Game
{
    /// <summary>
    /// Declares no members, so anything looking up this component gets an empty MonoBehaviour.
    /// </summary>
    public class WorldServices : MonoBehaviour
    {
    }
}
