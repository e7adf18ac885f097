using UnityEngine;

namespace Mmo.Game
{
    public partial class CombatEffects : MonoBehaviour
    {
    }
}
