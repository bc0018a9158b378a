/*
 * Summoned creatures carry a Tameable component. Three Harmony patches on Tameable first check
 * TamingHunting.IsSummoned. For a summon, they replace the hover text and make Interact and
 * UseItem return false without running the game's code. Any creature that is not summoned passes
 * through unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Клику по миньону не место быть приручением: Tameable висит на призыве
    /// и на hover предлагает покормить. Подсказка заменяется своей, а
    /// взаимодействие и кормление через UseItem запрещены.
    /// </summary>
    public static class MinionNotPet
    {
        /// <summary>
        /// Resolves the Character on the same GameObject. A null component, or a GameObject without
        /// a Character, counts as not summoned.
        /// </summary>
        private static bool Summoned(Component t)
        {
            Character c = t != null ? t.GetComponent<Character>() : null;
            return c != null && TamingHunting.IsSummoned(c);
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class Hover
        {
            /// <summary>
            /// Last priority runs this postfix after other postfixes, so its text is what ends up
            /// shown.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Tameable __instance, ref string __result)
            {
                if (!Summoned(__instance)) return;
                Character c = __instance.GetComponent<Character>();
                MinionLife life = __instance.GetComponent<MinionLife>();
                // m_name holds a localization token, so it is localized before formatting.
                string name = Localization.instance.Localize(c.m_name);
                // The remaining time is Life minus Elapsed, rounded up and clamped at zero; for
                // example, Life 30 and Elapsed 12.4 show 18. Without an active MinionLife, only
                // the name is shown.
                __result = life != null && life.Active
                    ? string.Format(L.Id("ui.summon.hover-life", "{0} (minion, {1} s)"),
                        name, Mathf.Max(0, Mathf.CeilToInt(life.Life - life.Elapsed)))
                    : string.Format(L.Id("ui.summon.hover", "{0} (minion)"), name);
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private static class NoPet
        {
            private static bool Prefix(Tameable __instance, ref bool __result)
            {
                // Returning false from a Harmony prefix skips the original Interact, and setting
                // __result to false reports that nothing happened.
                if (!Summoned(__instance)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
        private static class NoFeed
        {
            private static bool Prefix(Tameable __instance, ref bool __result)
            {
                // Same rule for feeding: the original UseItem is skipped and reports false for
                // summons.
                if (!Summoned(__instance)) return true;
                __result = false;
                return false;
            }
        }
    }
}
