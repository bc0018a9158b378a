/*
 * Stands a player in as if holding another weapon, for one player at a time. Enter records the
 * player, the item, the hands built around it, a freshly resolved scheme and the stats as if worn.
 * While these are set, two Harmony postfixes make GetCurrentWeapon and GetCurrentBlocker report
 * those hands for that player only. Leave clears everything and rereads the real hands.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace PassiveTree.Gems {
    static class SkillLens {
        static Player who;
        static ItemDrop.ItemData item;
        static SkillButtons.Hands hands;
        static Scheme scheme;
        static StatSet stats;

        /// <summary>
        /// Counts successful Enter calls and is never reset here.
        /// </summary>
        public static int Entered;

        public static bool On => who != null;
        public static Player Who => who;
        public static ItemDrop.ItemData Item => item;
        public static ItemDrop.ItemData Weapon => hands.Main;
        public static SkillButtons.Hands HandsOf => hands;
        public static Scheme Scheme => scheme;

        /// <summary>
        /// Returns the previewed stats only for the player being previewed, and null for anyone
        /// else or when no preview is active.
        /// </summary>
        public static StatSet StatsFor(Player p)
            => stats != null && p != null && p == who ? stats : null;

        public static bool Enter(Player p, ItemDrop.ItemData w) {
            // Refuses when a preview is already active, so previews never nest.
            if (p == null || w?.m_shared == null || who != null) return false;
            if (p.GetCurrentWeapon() == w) return false;
            int set = SkillButtons.SetOf(p, w);
            if (set >= 0 && set == SkillButtons.ActiveSet(p)) return false;
            var prog = Progress.Current;
            if (prog == null) return false;
            var h = SkillButtons.HandsWith(p, w);
            // The fields are set before ReadHandsNow, ResolveNow and StatsAsIfWorn run, so any
            // GetCurrentWeapon call they make for this player already sees the previewed hands.
            who = p;
            item = w;
            hands = h;
            Entered++;
            ItemGrants.ReadHandsNow(p);
            scheme = GemPlayer.ResolveNow(GemPlayer.State);
            stats = prog.StatsAsIfWorn(w, UI.ItemTooltip.TakesOff(p, w));
            return true;
        }

        public static void Leave() {
            // State is cleared before ReadHandsNow so the reread sees the real hands, and calling
            // Leave with no preview active does nothing.
            var p = who;
            who = null;
            item = null;
            hands = default;
            scheme = null;
            stats = null;
            if (p != null) ItemGrants.ReadHandsNow(p);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentWeapon))]
        static class InHand {
            /// <summary>
            /// Priority.Last runs this postfix after other postfixes, so its replacement result
            /// stands.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result) {
                if (who != null && __instance == who && hands.Main != null)
                    __result = hands.Main;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentBlocker))]
        static class Blocker {
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result) {
                if (who == null || __instance != who) return;
                // A shield in Off wins, then one in Off2, then the main hand, and the game's own
                // result is kept only when Main is null.
                __result = ShieldOps.IsShield(hands.Off) ? hands.Off
                         : ShieldOps.IsShield(hands.Off2) ? hands.Off2
                         : hands.Main ?? __result;
            }
        }

        /// <summary>
        /// Ignores p and yields the previewed hands that are set, main first, so it is empty when
        /// no preview is active.
        /// </summary>
        internal static IEnumerable<ItemDrop.ItemData> Hands(Player p) {
            if (hands.Main != null) yield return hands.Main;
            if (hands.Off != null) yield return hands.Off;
            if (hands.Off2 != null) yield return hands.Off2;
        }
    }
}
