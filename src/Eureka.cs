/*
 * Gives profession actions a small chance to find a bonus point. Roll is handed the action's
 * amount of work, stops once the profession has found Cap points, and otherwise turns the
 * per-action chance into a chance for that much work and rolls against it. A find adds the point,
 * counts it, and shows a popup only to the player who owns that progress. ChanceAfter lowers the
 * chance geometrically from Start to Min over the first six finds, then holds it at Min.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    // The craft that rewards discovery.
    //
    // A profession action rolls a small chance of a found point in that profession. The chance starts at the
    // configured start and falls towards the configured floor with each point already found, and a
    // profession stops rolling once it has found its cap.
    public static class Eureka
    {
        public const int FloorAt = 7;

        // The work of one ordinary action; more work rolls as several.
        public const double ActionXp = 6;

        // The chance at the first point and the floor it falls to, from the config.
        public static float Start => Plugin.EurekaStartChance == null ? 0f : Mathf.Clamp01(Plugin.EurekaStartChance.Value);
        public static float Min => Plugin.EurekaChance == null ? 0f : Mathf.Clamp01(Plugin.EurekaChance.Value);

        // How many points a profession can find. Zero removes the lottery from the profession.
        public static int Cap => Plugin.EurekaPoints == null ? 0 : Mathf.Max(0, Plugin.EurekaPoints.Value);

        /// <summary>
        /// Counts distinct professions among areas that are not reserved; TotalCap is Cap points
        /// for each of them.
        /// </summary>
        public static int Professions =>
            CraftProgressionCatalog.Areas.Values.Where(a => !a.Reserved).Select(a => a.Profession).Distinct().Count();

        public static int TotalCap => Cap * Professions;

        // The chance after 'found' points already made: from the start down to the floor.
        public static float ChanceAfter(int found)
        {
            var a = Mathf.Max(Start, Min);
            var b = Min;
            // When Start is not above Min, or Min is 0 or below, the chance stays flat until the
            // sixth find. Example: Start 0.1, Min 0.01 gives 0.1 at 0 finds, about 0.032 at 3, and
            // 0.01 from 6 on.
            return found >= 6 || a <= b || b <= 0f ? (found >= 6 ? b : a)
                : a * Mathf.Pow(b / a, found / 6f);
        }

        internal static bool Roll(CraftProgress cp, string profession, double work = ActionXp)
        {
            if (cp == null || string.IsNullOrEmpty(profession) || !(work > 0))
                return false;
            var found = cp.EurekaOf(profession);
            if (found >= Cap)
                return false;

            // Work counts as several independent ordinary actions. With a chance of 0.1, work 12
            // gives 1 − 0.9² = 0.19, and work 3 gives about 0.051.
            var chance = 1d - Math.Pow(1f - ChanceAfter(found), work / ActionXp);
            if (UnityEngine.Random.value >= chance)
                return false;

            // Points available before the award decide which message is shown: a new spendable
            // point, or one that covers nodes already taken.
            var available = cp.Available;
            cp.AddEurekaPoint(profession);
            Link.Count("eureka." + profession, 1);

            // A popup, and only ever to the player whose work it was.
            var player = Player.m_localPlayer;
            var text = cp.Available > available
                ? L.Id("ui.craft.eureka-prof", "Eureka! A discovery in {0}: +1 craft point ({1}/{2})")
                : L.Id("ui.craft.eureka-covers", "Eureka! A discovery in {0} ({1}/{2}): the point covers nodes taken before the level cap");
            if (player != null && player == cp.Owner)
                PassiveTree.UI.RewardNotification.Show(player,
                    string.Format(text,
                        L.Id("craft.prof." + profession, PassiveTree.UI.TreeWindow.ProfessionName(profession)), found + 1, Cap),
                    PassiveTree.UI.RewardKind.Bonus, 0, false);
            return true;
        }
    }
}
