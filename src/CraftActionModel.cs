/*
 * Prices one CraftWork record as profession experience. Xp first checks that the action maps to
 * the record's profession and that the amount is positive. It then picks a per-unit rate, scales
 * crafted work by station level, and lets the equipment and salvage rules override that rate.
 * Hunts are further weighted by a difficulty fact, and the final rate is multiplied by Amount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PassiveTree
{
    // The pricing model for profession work.
    public static class CraftActionModel
    {
        // Salvage pays a quarter of what a fresh piece would earn, scaled by
        // the same station check as its source recipe.
        public const double SalvageShare = 0.25;

        public const double PointsScale = 0.75;

        /// <summary>
        /// Each action pays only the one profession listed here; an action missing from this table
        /// earns nothing.
        /// </summary>
        static readonly Dictionary<string, string> Professions = new Dictionary<string, string>
        {
            { "mine", "miner" }, { "fell", "woodcutter" },
            { "craft-gear", "smith" }, { "upgrade-gear", "smith" }, { "repair-broken", "smith" }, { "smelt", "smith" },
            { "craft-armor", "armorer" }, { "upgrade-armor", "armorer" }, { "thread", "armorer" },
            { "craft-woodgear", "builder" }, { "upgrade-woodgear", "builder" },
            { "craft-runic", "runecarver" }, { "craft-rune", "runecarver" }, { "salvage-gear", "smith" }, { "salvage-armor", "armorer" },
            { "salvage-woodgear", "builder" }, { "salvage-runic", "runecarver" }, { "upgrade-runic", "runecarver" },
            { "mature-building", "builder" },
            { "repair-world", "builder" }, { "ruin-dismantle", "builder" },
            { "sail", "shipwright" }, { "ship-built", "shipwright" },
            { "hunt", "hunter" }, { "tame", "herder" }, { "adult", "herder" }, { "feed", "herder" },
            { "crop", "farmer" }, { "seed-crop", "farmer" }, { "cook", "cook" },
            { "fish", "fisher" }, { "forage", "forager" }, { "honey", "beekeeper" }, { "brew", "brewer" }, { "oil", "brewer" },
            { "walk", "pathfinder" }, { "chest", "delver" }, { "dungeon-resource", "delver" },
        };

        public static double Xp(CraftWork e)
        {
            string required;
            // Zero is returned for a null record, a non-positive Amount, an unknown action, or a
            // profession other than the mapped one.
            if (e == null || e.Amount <= 0 || !Professions.TryGetValue(e.Action, out required) || required != e.Profession)
                return 0;

            // Each station level above the first adds a quarter, up to four levels.
            double shop = 1 + SalvageShare * Math.Max(0, Math.Min(4, e.Station - 1));
            // The shop factor grows with Station: Station 3 gives 1 + 0.25 × 2 = 1.5, Station 0 or
            // 1 gives 1, and Station 9 is capped at 2.
            double one;
            switch (e.Action)
            {
                case "mine": one = 3; break;
                case "fell": one = 6; break;
                case "craft-gear": one = 24 * shop; break;
                case "upgrade-gear": one = 16 * shop; break;
                case "repair-broken": one = 6; break;
                case "smelt": one = 2; break;
                case "craft-armor": one = 30 * shop; break;
                case "upgrade-armor": one = 20 * shop; break;
                case "thread": one = 1.5; break;
                case "mature-building": one = 2; break;
                case "repair-world": one = 0.02; break;
                case "ruin-dismantle": one = 1.5; break;
                case "sail": one = 0.05; break;
                case "ship-built": one = 10; break;
                // Wolves pay 18, lox and asksvin 24, and any other subject 12, before difficulty
                // weighting.
                case "hunt": one = e.Subject == "wolf" ? 18 : e.Subject == "lox" || e.Subject == "asksvin" ? 24 : 12; break;
                case "tame": one = 40; break;
                case "adult": one = 12; break;
                case "feed": one = 2; break;
                case "crop":
                case "seed-crop": one = 1; break;
                case "cook": one = 4 * shop; break;
                case "fish":
                    one = e.Subject == "trollfish"
                        ? 15
                        : e.Subject == "perch" || e.Subject == "pike" ? 10 : 20;
                    break;
                case "forage": one = 3; break;
                case "honey": one = 0.5; break;
                case "brew":
                case "oil": one = 12 * shop; break;
                case "craft-rune": one = 4 * shop; break;
                case "walk": one = 0.04; break;
                case "chest": one = 30; break;
                case "dungeon-resource": one = 10; break;
                // Actions that are mapped to a profession but not priced here, such as
                // craft-woodgear or the salvage actions, start at zero and get their rate from the
                // blocks below.
                default: one = 0; break;
            }

            if (e.Action == "craft-gear" || e.Action == "upgrade-gear" || e.Action == "craft-armor" || e.Action == "upgrade-armor"
                || e.Action == "craft-woodgear" || e.Action == "upgrade-woodgear" || e.Action == "craft-runic" || e.Action == "upgrade-runic")
            {
                // Shared equipment splits the pay, from one to four ways.
                int shares = 1;
                bool asked = false;
                // Each equipment-shares fact is clamped to 1–4 and a later one wins; a value that
                // fails to parse leaves the previous count.
                foreach (string fact in e.Facts)
                    if (fact.StartsWith("equipment-shares:")
                        && int.TryParse(fact.Substring(17), out int n)) { shares = Math.Max(1, Math.Min(4, n)); asked = true; }
                // Armor pays at the armor rate, weapons and tools at the gear rate.
                bool upgrade = e.Action.StartsWith("upgrade-");
                // The gear rate applies when there is no equipment-armor fact and either a shares
                // fact was read or the action is not an armor action. For example, craft-armor at
                // Station 3 with equipment-shares:2 pays 24 × 1.5 / 2 = 18, while with no facts it
                // pays 30 × 1.5 = 45.
                double q = ((!e.Facts.Contains("equipment-armor")
                            && (asked || (e.Action != "craft-armor" && e.Action != "upgrade-armor")))
                    ? (upgrade ? 16 : 24)
                    : (upgrade ? 20 : 30)) * shop / shares;
                one = q;
            }

            if (e.Action.StartsWith("salvage-"))
            {
                // salvage family: a quarter of a fresh piece.
                bool armor = e.Action == "salvage-armor" || e.Facts.Contains("equipment-armor");
                // For example, salvage-gear at Station 1 pays 0.25 × 24 = 6 per piece, and
                // salvage-armor pays 7.5.
                one = SalvageShare * (armor ? 30 : 24) * shop;
            }
            // Hunts are weighted by the prey's difficulty.
            if (e.Action == "hunt")
            {
                foreach (string fact in e.Facts)
                {
                    // Each difficulty fact is clamped to 1–4 and multiplies the rate, so several
                    // facts compound; a lox at difficulty 2.5 pays 24 × 2.5 = 60 per kill.
                    if (fact.StartsWith("difficulty:") && double.TryParse(fact.Substring("difficulty:".Length),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double tier))
                        one *= Math.Max(1, Math.Min(HuntDifficultyCap, tier));
                }
            }

            // Small rates such as walk's 0.04 add up over many units; 100 units give 4.
            return one * e.Amount;
        }
        // Ceiling on the hunt difficulty weighting.
        public const float HuntDifficultyCap = 4f;
    }
}
