using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace PassiveTree
{
    /// <summary>
    /// Lets the local player keep melee weapons and shields in hand while swimming, once the
    /// WaterMelee passive is unlocked. Every gate falls back to the game's own swimming rule when
    /// the passive is missing.
    /// </summary>
    public static partial class WaterCombat
    {

        [HarmonyPatch(typeof(Attack), "Start")]
        static partial class OnlyMeleeAttack
        {
        }
    }
}
