/*
 * Converts profession experience into skill points and area unlocks. Cost gives the rounded
 * quadratic XP price of a point total, and Earned binary-searches its inverse, which Issue then
 * clamps against capacity and past issuance. Area thresholds are eased by tier at construction and
 * held in the shared CraftProgressionCatalog.Areas dictionary, which UseAreas replaces wholesale.
 * Stage, StageFraction, Ready and the reveal checks all read that dictionary and skip reserved
 * areas. Completed tasks buy area openings through TaskCost and Openings, and CanReveal compares
 * those openings against distinct opened ids, where an id may appear with or without the "area."
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree {
    /// <summary>
    /// Pure profession math.
    /// </summary>
    public static class CraftProgressionModel {
        /// <summary>
        /// Coefficients of Cost: the XP for n points is Linear·n plus Quadratic·n², rounded.
        /// </summary>
        public const double Linear = 243.42413633374196;
        public const double Quadratic = 0.9751;
        /// <summary>
        /// Upper bound of the Earned search, so no XP total yields more points than this.
        /// </summary>
        public const int MaxPoints = 1062;
        /// <summary>
        /// Headroom that Issue allows above capacity.
        /// </summary>
        public const int SparePoints = 10;
        public const int FinalXP = 24000;
        public const int LevelPointCap = 250;
        public const int QuestPointCap = 150;
        /// <summary>
        /// Multiplier applied to every tier factor in Ease.
        /// </summary>
        public const double AreaEase = 0.7;
        public const double TaskRewardScale = 1.8;

        public sealed class Area {
            public readonly string Id;
            public readonly string Profession;
            public readonly int Number;
            public readonly int Tier;
            public readonly int XP;
            public readonly bool Reserved;

            public Area(string id, string profession, int number, int tier, int xp, bool reserved) {
                Id = id;
                Profession = profession;
                Number = number;
                Tier = tier;
                // The stored threshold is the raw XP scaled by Ease(tier); for example, 1000 at
                // tier 3 becomes round(1000·0.42) = 420.
                XP = (int)Math.Round(xp * Ease(tier));
                Reserved = reserved;
            }
        }

        public sealed class Quest {
            public readonly string Id;
            public readonly string Profession;
            public readonly string Family;
            public readonly int Reward;
            public readonly int Boss;
            public readonly double Weight;

            public Quest(string id, string profession, string family, int reward, int boss, double weight) {
                Id = id;
                Profession = profession;
                Family = family;
                Reward = reward;
                Boss = boss;
                Weight = weight;
            }
        }

        /// <summary>
        /// Rejects NaN, infinities and negatives, so Earned and StageFraction treat such XP as zero
        /// progress.
        /// </summary>
        public static bool Valid(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0;
        }
        /// <summary>
        /// Negative counts are clamped to zero; for example, Cost(1) = 244 and Cost(10) =
        /// round(2434.24 + 97.51) = 2532.
        /// </summary>
        public static double Cost(int points) {
            return Math.Round(Linear * Math.Max(0, points) + Quadratic * Math.Max(0, points) * Math.Max(0, points), MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Binary search for the largest point count in [0, MaxPoints] whose Cost fits within xp,
        /// relying on Cost rising with points. For example, xp 2531 gives 9, because Cost(9) = 2270
        /// and Cost(10) = 2532.
        /// </summary>
        public static int Earned(double xp) {
            if (!Valid(xp)) return 0;
            int low = 0, high = MaxPoints;
            while (low < high) {
                // Rounding mid up means setting low = mid always shrinks the range, so the loop
                // ends.
                int mid = (low + high + 1) / 2;
                if (Cost(mid) <= xp) low = mid; else high = mid - 1;
            }
            return low;
        }
        /// <summary>
        /// pointsFor maps raw point counts (identity by default) before clamping, and the result
        /// never drops below alreadyIssued or spent. For example, 50 earned with capacity 30 gives
        /// min(50, 1062, 40) = 40, but with 45 already issued the method returns 45.
        /// </summary>
        public static int Issue(double xp, int capacity, int alreadyIssued, int spent, Func<int, int> pointsFor = null) {
            if (pointsFor == null) pointsFor = n => n;
            int earned = pointsFor(Earned(xp));
            int target = Math.Max(alreadyIssued, spent);
            int used = Math.Min(earned, Math.Min(pointsFor(MaxPoints), Math.Max(0, capacity) + SparePoints));
            return Math.Max(target, used);
        }

        /// <summary>
        /// Tiers 1–2 give 0.35, tiers 3–4 give 0.42 and higher tiers give 0.455.
        /// </summary>
        public static double Ease(int tier) { return (tier <= 2 ? 0.5 : tier <= 4 ? 0.6 : 0.65) * AreaEase; }
        /// <summary>
        /// Price in completed tasks of the nth opening: 1 for openings 1–3, 2 for openings 4–6, and
        /// 3 after that.
        /// </summary>
        public static int TaskCost(int opening) { return opening <= 3 ? 1 : opening <= 6 ? 2 : 3; }
        public static int TasksFor(int openings) {
            int total = 0;
            for (int i = 1; i <= openings; i++) total += TaskCost(i);
            return total;
        }
        /// <summary>
        /// Inverse of TasksFor: the most openings whose summed cost fits within completed, stopping
        /// at 200. For example, 5 tasks give 4 openings, while 4 tasks give only 3.
        /// </summary>
        public static int Openings(int completed) {
            int o = 0, used = 0;
            while (o < 200 && used + TaskCost(o + 1) <= completed) { used += TaskCost(o + 1); o++; }
            return o;
        }
        public static int LegacyTasksPerArea(string profession) {
            int areas = 0;
            foreach (Area a in CraftProgressionCatalog.Areas.Values)
                if (a.Profession == profession && !a.Reserved) areas++;
            // Spreads 27 tasks over the profession's non-reserved areas, clamped to 2–4. For
            // example, 9 areas give 3, 5 areas give round(5.4) = 5 clamped to 4, and a profession
            // with no areas gets 3.
            return areas > 0 ? Math.Max(2, Math.Min(4, (int)Math.Round(27.0 / areas))) : 3;
        }
        /// <summary>
        /// Highest tier among the profession's non-reserved areas whose threshold xp has reached,
        /// or 0 if none has been reached.
        /// </summary>
        public static int Stage(string profession, double xp) {
            return CraftProgressionCatalog.Areas.Values
                .Where(a => a.Profession == profession && !a.Reserved && a.XP <= xp)
                .Select(a => a.Tier).DefaultIfEmpty(0).Max();
        }
        /// <summary>
        /// Position of xp between the highest reached threshold (or 0) and the lowest unreached
        /// one; for example, thresholds 100 and 300 with xp 200 give 0.5. Returns 1 once every
        /// threshold is reached and 0 when the profession has no areas.
        /// </summary>
        public static double StageFraction(string profession, double xp) {
            if (!Valid(xp)) return 0.0;
            double low = 0.0, high = double.PositiveInfinity;
            bool any = false;
            foreach (Area a in CraftProgressionCatalog.Areas.Values) {
                if (a.Reserved || a.Profession != profession) continue;
                any = true;
                if (a.XP <= xp) low = Math.Max(low, a.XP);
                else high = Math.Min(high, a.XP);
            }
            if (!any) return 0.0;
            if (double.IsPositiveInfinity(high)) return 1.0;
            return Math.Max(0.0, Math.Min(1.0, (xp - low) / (high - low)));
        }

        public static void UseAreas(IEnumerable<Area> areas) {
            // Building the dictionary first means duplicate ids throw before the shared catalog is
            // cleared, leaving the catalog unchanged.
            Dictionary<string, Area> use = areas.ToDictionary(a => a.Id, a => a);
            CraftProgressionCatalog.Areas.Clear();
            foreach (KeyValuePair<string, Area> pair in use) CraftProgressionCatalog.Areas.Add(pair.Key, pair.Value);
        }

        // An opened id may or may not carry the area prefix.
        public static int OpenedCount(string profession, IEnumerable<string> opened) {
            // Ids that don't resolve to a non-reserved area of this profession are ignored, and
            // stripping the prefix before Distinct makes "x" and "area.x" count once.
            return opened.Where(id => {
                Area area;
                return TryArea(id, out area) && !area.Reserved && area.Profession == profession;
            }).Select(id => id.StartsWith("area.", StringComparison.Ordinal)
                    ? id.Substring("area.".Length)
                    : id).Distinct().Count();
        }
        public static bool CanReveal(string id, int completed, IEnumerable<string> opened) {
            Area area;
            // Another area may open only while earned openings exceed the number of areas already
            // opened in the same profession.
            return TryArea(id, out area) && !area.Reserved && Openings(completed) > OpenedCount(area.Profession, opened);
        }

        public static bool TryArea(string id, out Area area) {
            area = null;
            if (string.IsNullOrEmpty(id)) return false;
            // An exact key match wins; otherwise a leading "area." is stripped and the id is
            // looked up again.
            if (CraftProgressionCatalog.Areas.TryGetValue(id, out area)) return true;
            return id.StartsWith("area.", StringComparison.Ordinal)
                && CraftProgressionCatalog.Areas.TryGetValue(id.Substring("area.".Length), out area);
        }

        public static bool AnyRevealableArea(Func<string, double> xp, Func<string, bool> opened) {
            foreach (Area a in CraftProgressionCatalog.Areas.Values) {
                if (a.Reserved || xp(a.Profession) < a.XP) continue;
                // Both id forms are checked, since opened ids may carry the prefix.
                if (!opened(a.Id) && !opened("area." + a.Id)) return true;
            }
            return false;
        }

        public static bool Ready(string area, Func<string, double> xp) {
            Area a;
            // Unknown and reserved areas are never ready.
            return TryArea(area, out a) && !a.Reserved && xp(a.Profession) >= a.XP;
        }
    }
}
