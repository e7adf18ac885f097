using UnityEngine;

namespace Mmo.Game
{
    /// <summary>
    /// Has no Unity message methods such as Awake or Start, so Unity calls nothing on it.
    /// </summary>
    public class GameBootstrap : MonoBehaviour
    {
    }
}
