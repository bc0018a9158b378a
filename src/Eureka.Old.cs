using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static class Eureka
    {
        public const int FloorAt = 7;
        /// <summary>How much work one ordinary crafting action counts as.</summary>
        public const double ActionXp = 6;

        public static float Start { get { return Plugin.EurekaStartChance == null ? 0 : Mathf.Clamp01(Plugin.EurekaStartChance.Value); } }
        public static float Min { get { return Plugin.EurekaChance == null ? 0 : Mathf.Clamp01(Plugin.EurekaChance.Value); } }
        /// <summary>How many discovery points one profession can hold.</summary>
        public static int Cap { get { return Plugin.EurekaPoints == null ? 0 : Mathf.Max(0, Plugin.EurekaPoints.Value); } }
        /// <summary>How many disciplines one character holds. Reserved areas are not counted.</summary>
        public static int Professions
        {
            get
            {
                return CraftProgressionCatalog.Areas.Values
                    .Where(a => !a.Reserved)
                    .Select(a => a.Profession).Distinct().Count();
            }
        }
        /// <summary>Every discovery point all disciplines together can hold.</summary>
        public static int TotalCap { get { return Cap * Professions; } }

        /// <summary>
        /// The chance of the next roll after <paramref name="found"/> discoveries: declining
        /// geometrically from <see cref="Start"/> to <see cref="Min"/> over six discoveries.
        /// </summary>
        public static float ChanceAfter(int found)
        {
            float start = Mathf.Max(Start, Min), floor = Min;
            // A start at or below the floor, or a floor of zero, means there is no decline to
            // apply. After six discoveries the chance is always the floor.
            if (found >= 6 || start <= floor || floor <= 0f) return found < 6 ? start : floor;
            // The chance falls geometrically. With a start of 0.2 and a floor of 0.05, after 3
            // discoveries it is 0.2 × 0.25^0.5 = 0.1.
            return start * Mathf.Pow(floor / start, found / 6f);
        }

        /// <summary>
        /// One roll for a crafting action. <paramref name="work"/> is measured in <see cref="ActionXp"/>
        /// units: the chance is compounded as if that many ordinary actions had been rolled.
        /// </summary>
        internal static bool Roll(CraftProgress cp, string profession, double work = ActionXp)
        {
            if (cp == null || string.IsNullOrEmpty(profession) || work <= 0) return false;
            int found = cp.EurekaOf(profession);
            // A profession stops rolling once it holds Cap discoveries. A Cap of 0 turns
            // discoveries off entirely.
            if (found >= Cap) return false;
            // The per-action chance is compounded over work/ActionXp actions. With p 0.1 and work
            // 12 the result is 1 − 0.9² = 0.19.
            double chance = 1d - System.Math.Pow(1f - ChanceAfter(found), work / ActionXp);
            if (Random.value >= chance) return false;
            // A point may not raise the available count. In that case the other message is shown,
            // saying it covers nodes taken earlier.
            int before = cp.Available;
            cp.AddEurekaPoint(profession);
            Link.Count("eureka." + profession, 1);
            var player = Player.m_localPlayer;
            string quiet = cp.Available > before
                ? L.Id("ui.craft.eureka-prof", "Eureka! A discovery in {0}: +1 craft point ({1}/{2})")
                : L.Id("ui.craft.eureka-covers", "Eureka! A discovery in {0} ({1}/{2}): the point covers nodes taken before the level cap");
            if (player != null && player == cp.Owner)
                PassiveTree.UI.RewardNotification.Show(player,
                    string.Format(quiet,
                        L.Id("craft.prof." + profession, PassiveTree.UI.TreeWindow.ProfessionName(profession)), found + 1, Cap),
                    PassiveTree.UI.RewardKind.Bonus, 0, false);
            return true;
        }
    }
}
