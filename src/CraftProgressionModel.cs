/*
 * Turns craft experience into craft points through a quadratic cost curve, inverts that curve with
 * a binary search and caps how many points may be issued. Also defines craft areas whose XP
 * thresholds are eased by tier, how many completed tasks each area opening costs, and how far a
 * profession has moved through its areas. The area lookups all read the shared area catalog, which
 * UseAreas replaces as a whole. Party-size presets bundle an XP multiplier with caps for levels,
 * eureka points and runestones, and read or write them through the plugin's config entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree
{
    public static class CraftProgressionModel
    {
        public const double Linear = 243.42413633374196;
        public const double OldQuadratic = 0.9751;
        public const int MaxPoints = 1062;
        public const int SparePoints = 10;
        public const int FinalXP = 24000;
        public const int LevelPointCap = 250;
        public const int QuestPointCap = 150;
        // Scales the craft-area XP requirements.
        public const double AreaEase = 0.70;
        public const double TaskRewardScale = 1.8;

        public static double Quadratic
        {
            // A tuned coefficient that is NaN, infinite or negative falls back to OldQuadratic.
            get { var value = Tunables.Of("craft.curve.quadratic"); return Valid(value) ? value : OldQuadratic; }
        }
        public static bool Valid(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0; }
        public static double Cost(int points) { return Cost(points, Quadratic); }
        public static double Cost(int points, double quadratic)
        {
            // Negative counts are clamped to zero and the result is rounded away from zero.
            // Example: Cost(10, 0.9751) = 2434.24 + 97.51 = 2531.75, which rounds to 2532.
            return Math.Round(Linear * Math.Max(0, points) + quadratic * Math.Max(0, points) * Math.Max(0, points),
                MidpointRounding.AwayFromZero);
        }

        // The largest whole point count whose curve cost the XP covers.
        public static int Earned(double xp)
        {
            // NaN, infinite or negative XP earns nothing.
            if (!Valid(xp)) return 0;
            var lo = 0; var hi = MaxPoints;
            // Binary search avoids an O(level) floating iteration on every tick.
            while (lo < hi)
            {
                // The midpoint is rounded up so that lo = mid always moves forward and the loop
                // ends. Cost only grows with points, so the search is exact. Example: with the
                // default coefficient, 2532 XP yields 10 and 2531 yields 9.
                var mid = (lo + hi + 1) / 2;
                if (Cost(mid) <= xp) lo = mid;
                else hi = mid - 1;
            }
            return lo;
        }
        // Issue never drops below what was already issued or spent, and is
        // capped by the capacity plus SparePoints of headroom.
        public static int Issue(double xp, int capacity, int alreadyIssued, int spent, Func<int, int> pointsFor = null)
        {
            pointsFor ??= n => n;
            // pointsFor is applied to both the earned count and MaxPoints; a negative capacity
            // counts as zero. Example: 12 points earned with capacity 0 gives min(12, 10) = 10,
            // but 11 already issued raises the result to 11.
            return Math.Max(Math.Max(alreadyIssued, spent),
                Math.Min(pointsFor(Earned(xp)), Math.Min(pointsFor(MaxPoints), Math.Max(0, capacity) + SparePoints)));
        }

        public sealed class Area
        {
            public readonly string Id, Profession;
            public readonly int Number, Tier, XP;
            public readonly bool Reserved;
            public Area(string id, string profession, int number, int tier, int xp, bool reserved)
            {
                Id = id; Profession = profession; Number = number; Tier = tier;
                // Example: tier 3 has ease 0.6 × 0.7 = 0.42, so 1000 XP becomes 420 (Math.Round on
                // a double rounds ties to even).
                XP = (int)Math.Round(xp * Ease(tier));
                Reserved = reserved;
            }
        }
        public sealed class Quest
        {
            public readonly string Id, Profession, Family;
            public readonly int Reward, Boss;
            public readonly double Weight;
            public Quest(string id, string profession, string family, int reward, int boss, double weight)
            { Id = id; Profession = profession; Family = family; Reward = reward; Boss = boss; Weight = weight; }
        }

        /// <summary>
        /// Tiers 1 to 2 give 0.35, tiers 3 to 4 give 0.42, and higher tiers give 0.455 after
        /// AreaEase.
        /// </summary>
        public static double Ease(int tier) { return (tier <= 2 ? 0.5 : tier <= 4 ? 0.6 : 0.65) * AreaEase; }
        // Completed tasks needed for each further area opening: one for the
        // first three, two for the next three, three after that.
        public static int TaskCost(int opening) { return opening <= 3 ? 1 : opening <= 6 ? 2 : 3; }
        /// <summary>
        /// Example: TasksFor(7) = 1 + 1 + 1 + 2 + 2 + 2 + 3 = 12.
        /// </summary>
        public static int TasksFor(int openings) { var n = 0; for (var i = 1; i <= openings; i++) n += TaskCost(i); return n; }
        /// <summary>
        /// The inverse of TasksFor. Example: 5 completed tasks pay for openings 1 to 4 (total 5),
        /// and opening 5 would need 7, so the result is 4. The 200 cap bounds the loop for huge
        /// counts.
        /// </summary>
        public static int Openings(int completed)
        {
            var openings = 0; var spent = 0;
            while (openings < 200)
            {
                var cost = TaskCost(openings + 1);
                if (spent + cost > completed) break;
                spent += cost; openings++;
            }
            return openings;
        }

        // About 27 tasks per profession spread over its areas, between two
        // and four per area; three when the profession has no areas.
        public static int LegacyTasksPerArea(string profession)
        {
            var n = 0; foreach (var a in CraftProgressionCatalog.Areas.Values) if (a.Profession == profession && !a.Reserved) n++;
            // Example: 10 areas gives round(2.7) = 3; 5 areas gives 5, clamped to 4; 20 areas
            // gives 1, raised to 2.
            return n > 0 ? Math.Max(2, Math.Min(4, (int)Math.Round(27.0 / n))) : 3;
        }

        // Stage is the highest tier among the profession's areas the XP has
        // already reached.
        public static int Stage(string profession, double xp)
        {
            // Gives 0 when the XP has reached none of the profession's areas.
            return CraftProgressionCatalog.Areas.Values.Where(a => a.Profession == profession && !a.Reserved && a.XP <= xp).Select(a => a.Tier).DefaultIfEmpty(0).Max();
        }

        // Smooth progress toward the next profession area, in [0, 1]. Zero when
        // the profession has no areas; 1 past the final area, so the continuous
        // choices saturate exactly where the staircase does.
        public static double StageFraction(string profession, double xp)
        {
            if (!Valid(xp)) return 0.0;
            var lo = 0.0; var hi = double.PositiveInfinity; var any = false;
            foreach (var a in CraftProgressionCatalog.Areas.Values)
            {
                if (a.Reserved || a.Profession != profession) continue;
                any = true;
                // lo becomes the highest threshold already reached, or 0 before the first; hi
                // becomes the lowest threshold not yet reached.
                if (a.XP <= xp) lo = Math.Max(lo, a.XP); else hi = Math.Min(hi, a.XP);
            }
            if (!any) return 0.0;
            if (double.IsPositiveInfinity(hi)) return 1.0;
            // Example: thresholds 350 and 840 with 595 XP give (595 − 350) / 490 = 0.5.
            return Math.Max(0.0, Math.Min(1.0, (xp - lo) / (hi - lo)));
        }

        public static void UseAreas(IEnumerable<Area> areas)
        {
            // The dictionary is built before the catalog is cleared, so duplicate IDs throw and
            // leave the old catalog in place.
            var a = areas.ToDictionary(x => x.Id); CraftProgressionCatalog.Areas.Clear();
            foreach (var k in a) CraftProgressionCatalog.Areas.Add(k.Key, k.Value);
        }
        public static int OpenedCount(string profession, IEnumerable<string> opened)
        { return opened.Where(id => TryArea(id, out var a) && !a.Reserved && a.Profession == profession).Select(id => id.StartsWith("area.", StringComparison.Ordinal) ? id.Substring(5) : id).Distinct().Count(); }
        public static bool CanReveal(string id, int completed, IEnumerable<string> opened)
        { return TryArea(id, out var a) && !a.Reserved && Openings(completed) > OpenedCount(a.Profession, opened); }
        public static bool TryArea(string id, out Area area)
        {
            area = null; if (string.IsNullOrEmpty(id)) return false;
            if (CraftProgressionCatalog.Areas.TryGetValue(id, out area)) return true;
            // Accepts both the bare ID and the "area."-prefixed form.
            return id.StartsWith("area.", StringComparison.Ordinal) && CraftProgressionCatalog.Areas.TryGetValue(id.Substring(5), out area);
        }
        public static bool AnyRevealableArea(Func<string, double> xp, Func<string, bool> opened)
        {
            foreach (var a in CraftProgressionCatalog.Areas.Values)
                if (!a.Reserved && xp(a.Profession) >= a.XP && !opened(a.Id) && !opened("area." + a.Id)) return true;
            return false;
        }
        public static bool Ready(string area, Func<string, double> xp)
        {
            return TryArea(area, out var a) && !a.Reserved && xp(a.Profession) >= a.XP;
        }
    }

    // Party-size experience presets: craft XP multiplier, craft level cap,
    // eureka points and counted runestones for solo, group and large play.
    public static class CraftProgressionPreset
    {
        /// <summary>
        /// Custom equals Count and lies outside the preset arrays, so Name and Tip treat it as a
        /// separate case.
        /// </summary>
        public const int Solo = 0, Group = 1, Large = 2, Count = 3, Custom = 3;
        public const float SoloCraftXp = 0.75f;
        public static readonly float[] Xp = { 1.0f, 0.8f, 0.65f };
        public static readonly int[] Levels = { 250, 200, 160 };
        public static readonly int[] Eureka = { 10, 8, 6 };
        public static readonly int[] Runestones = { 80, 60, 40 };
        public static string Name(int i) => i == Large ? L.Id("craft.pace.large", "4+ players") : i == Group ? L.Id("craft.pace.group", "2-3 players") : i == Solo ? L.Id("craft.pace.solo", "Solo") : L.Id("craft.pace.custom", "Custom");
        /// <summary>
        /// Formats invariantly with up to two decimals. Example: 0.65 gives "×0.65" and 1.0 gives
        /// "×1".
        /// </summary>
        static string X(float v) { return "×" + v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
        // Craft points the preset grants from levels, runestones and eureka alone.
        public static int TotalPoints(int i)
        {
            // A non-positive eureka value falls back to 17 points per eureka.
            var eurekaValue = PassiveTree.Eureka.Professions; if (eurekaValue <= 0) eurekaValue = 17;
            var perRune = PassiveTree.Runestones.CraftPerRune;
            // The sum is rounded to the nearest ten, with ties to even.
            return (int)Math.Round((Plugin.CraftPointsForLevels(Levels[i]) + Runestones[i] * perRune + Eureka[i] * eurekaValue) / 10.0) * 10;
        }
        public static string Tip(int i)
        {
            return i >= 0 && i < Count
                ? string.Format(L.Id("craft.pace.tip", "Craft XP {0}, craft levels up to {1}, about {2} craft points in all."), X(Xp[i]), Levels[i], TotalPoints(i))
                : string.Format(L.Id("craft.pace.custom.tip", "Craft XP {0}, craft levels up to {1} - set number by number on the World admin page."), X(CraftXp / SoloCraftXp), CraftProgress.LevelCap);
        }
        // The group presets answer "why should grouping up slow my leveling":
        // bigger groups progress slower.
        public static string Caption()
        {
            return string.Format(L.Id("craft.pace.caption", "More players - slower craft progression: craft XP {0} / {1} and lower caps of craft level and points ({2} / {3} levels instead of {4}). Each player still progresses on their own."),
                X(Xp[1]), X(Xp[2]), Levels[1], Levels[2], Levels[0]);
        }
        /// <summary>
        /// Produces Count + 1 entries, so the last one describes Custom.
        /// </summary>
        public static string[] Names() { var n = new string[Count + 1]; for (var i = 0; i <= Count; i++) n[i] = Name(i); return n; }
        public static string[] Tips() { var n = new string[Count + 1]; for (var i = 0; i <= Count; i++) n[i] = Tip(i); return n; }
        static float CraftXp => Plugin.CraftXpMultiplier == null ? SoloCraftXp : Plugin.CraftXpMultiplier.Value;
        public static int Current
        {
            get
            {
                // Reads as Solo when any of the four config entries is missing.
                if (Plugin.CraftXpMultiplier == null || Plugin.CraftLevelPoints == null || Plugin.EurekaPoints == null || Plugin.MaxRunesCounted == null) return Solo;
                for (var i = 0; i < Count; i++)
                    if (UnityEngine.Mathf.Abs(Plugin.CraftXpMultiplier.Value - (SoloCraftXp * Xp[i])) < 0.005f
                        && Plugin.CraftLevelPoints.Value == Levels[i]
                        && Plugin.EurekaPoints.Value == Eureka[i]
                        && Plugin.MaxRunesCounted.Value == Runestones[i])
                        return i;
                return Custom;
            }
        }
        public static string About() { return Tip(Current); }
        public static bool Select(int i)
        {
            if (i < 0 || i >= Count || Plugin.CraftXpMultiplier == null) return false;
            // The non-short-circuit & tries all four settings even if one fails, and reports true
            // only when every Set succeeds.
            return DifficultyAdmin.Set(Plugin.CraftXpMultiplier, SoloCraftXp * Xp[i])
                & DifficultyAdmin.Set(Plugin.CraftLevelPoints, Levels[i])
                & DifficultyAdmin.Set(Plugin.EurekaPoints, Eureka[i])
                & DifficultyAdmin.Set(Plugin.MaxRunesCounted, Runestones[i]);
        }
        /// <summary>
        /// Clients may edit only once DifficultyAdmin reports Ready; non-clients need only CanEdit.
        /// </summary>
        public static bool CanEdit { get { return DifficultyAdmin.CanEdit && (!DifficultyAdmin.IsClient || DifficultyAdmin.Ready); } }
    }
}
