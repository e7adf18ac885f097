using UnityEngine;

namespace Mmo.Game
{
    /// <summary>
    /// Declares no members yet, so attaching it adds no behaviour beyond the base MonoBehaviour.
    /// </summary>
    public class CombatEffects : MonoBehaviour
    {
    }
}
