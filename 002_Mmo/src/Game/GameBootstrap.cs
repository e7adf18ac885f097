using UnityEngine;

namespace Mmo.Game
{
    public partial class GameBootstrap : MonoBehaviour
    {
    }
}
