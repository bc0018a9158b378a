/*
 * Turns one reported activity into an XP amount. The action must appear in a table that maps
 * actions to professions, and the event's profession has to match that table. A base rate per unit
 * is then picked, and some rates are scaled by the station tier. Equipment, salvage and hunt
 * actions then replace or adjust that rate using tagged facts. The final rate is multiplied by the
 * amount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PassiveTree
{
    /// <summary>
    /// Reward arithmetic for anthropogenic activities.
    /// It grants XP only; upgrades still require levels and the vanilla requirements.
    /// Values are deliberately modest units: roughly 1 for small labour, 10-30 for major
    /// crafting.
    /// </summary>
    public static class CraftActionModel
    {
        // a salvaged tool returns a quarter of its crafting work
        public const double SalvageShare = 0.25;
        /// <summary>
        /// Upper bound on the hunt multiplier read from a "difficulty:" fact; values below 1 are
        /// raised to 1.
        /// </summary>
        public const float HuntDifficultyCap = 4f;

        /// <summary>
        /// Each action maps to exactly one profession. An event that names a different profession
        /// for its action earns nothing.
        /// </summary>
        static readonly Dictionary<string, string> Professions = new Dictionary<string, string>
        {
            {"mine", "miner"}, {"fell", "woodcutter"},
            {"craft-gear", "smith"}, {"upgrade-gear", "smith"}, {"repair-broken", "smith"}, {"smelt", "smith"},
            {"craft-armor", "armorer"}, {"upgrade-armor", "armorer"}, {"thread", "armorer"},
            {"craft-woodgear", "builder"}, {"upgrade-woodgear", "builder"},
            {"craft-runic", "runecarver"}, {"craft-rune", "runecarver"},
            {"salvage-gear", "smith"}, {"salvage-armor", "armorer"}, {"salvage-woodgear", "builder"}, {"salvage-runic", "runecarver"},
            {"upgrade-runic", "runecarver"},
            {"mature-building", "builder"}, {"repair-world", "builder"}, {"ruin-dismantle", "builder"},
            {"sail", "shipwright"}, {"ship-built", "shipwright"},
            {"hunt", "hunter"}, {"tame", "herder"}, {"adult", "herder"}, {"feed", "herder"},
            {"crop", "farmer"}, {"seed-crop", "farmer"},
            {"cook", "cook"}, {"fish", "fisher"}, {"forage", "forager"}, {"honey", "beekeeper"},
            {"brew", "brewer"}, {"oil", "brewer"},
            {"walk", "pathfinder"}, {"chest", "delver"}, {"dungeon-resource", "delver"}
        };

        public static double Xp(CraftWork e)
        {
            // Returns zero for a null event, a zero or negative amount, an unknown action, or a
            // profession that does not match the table.
            if (e == null || e.Amount <= 0 || !Professions.TryGetValue(e.Action, out var profession) || profession != e.Profession)
                return 0;
            // Station tier bonus, clamped to 1..2. Each tier above the first adds a quarter, so
            // Station 3 gives 1 + 0.25*2 = 1.5, and Station 9 stops at 2.
            double station = 1 + SalvageShare * Math.Max(0, Math.Min(4, e.Station - 1));
            double unit;
            switch (e.Action)
            {
                case "mine": unit = 3; break;
                case "fell": unit = 6; break;
                // The equipment and salvage rates set in this switch are replaced by the blocks
                // below. The woodgear and runic craft actions fall to the default here and only
                // get their rate from the equipment block.
                case "craft-gear": unit = 24 * station; break;
                case "upgrade-gear": unit = 16 * station; break;
                case "craft-armor": unit = 30 * station; break;
                case "upgrade-armor": unit = 20 * station; break;
                case "repair-broken": unit = 6; break;
                case "smelt": unit = 2; break;
                case "thread": unit = 1.5; break;
                case "mature-building": unit = 2; break;
                case "repair-world": unit = 0.02; break;
                case "ruin-dismantle": unit = 1.5; break;
                case "sail": unit = 0.05; break;
                case "ship-built": unit = 10; break;
                case "hunt": unit = e.Subject == "wolf" ? 18 : e.Subject == "lox" || e.Subject == "asksvin" ? 24 : 12; break;
                case "tame": unit = 40; break;
                case "adult": unit = 12; break;
                case "feed": unit = 2; break;
                case "crop": case "seed-crop": unit = 1; break;
                case "cook": unit = 4 * station; break;
                // Any fish other than trollfish, perch or pike pays the top rate of 20.
                case "fish": unit = e.Subject == "trollfish" ? 15 : e.Subject == "perch" || e.Subject == "pike" ? 10 : 20; break;
                case "forage": unit = 3; break;
                case "honey": unit = 0.5; break;
                case "brew": case "oil": unit = 12 * station; break;
                case "craft-rune": unit = 4 * station; break;
                case "walk": unit = 0.04; break;
                case "chest": unit = 30; break;
                case "dungeon-resource": unit = 10; break;
                default: unit = 0; break;
            }
            // equipment work: armour pays the armorer's rate, everything else the smith's,
            // split over the equipment's shares
            if (e.Action == "craft-gear" || e.Action == "upgrade-gear" || e.Action == "craft-armor" || e.Action == "upgrade-armor"
                || e.Action == "craft-woodgear" || e.Action == "upgrade-woodgear"
                || e.Action == "craft-runic" || e.Action == "upgrade-runic")
            {
                int shares = 1; bool journeyman = false;
                // The number after the 17-character "equipment-shares:" prefix is clamped to 1..4.
                // Finding it also stops the action name from implying armour.
                foreach (var fact in e.Facts)
                    if (fact.StartsWith("equipment-shares:") && int.TryParse(fact.Substring(17), out var parsed))
                    { shares = Math.Max(1, Math.Min(4, parsed)); journeyman = true; }
                bool upgrade = e.Action.StartsWith("upgrade-");
                // Once a shares fact is present, only an explicit "equipment-armor" fact gives the
                // armour rate, even for craft-armor.
                bool armored = e.Facts.Contains("equipment-armor") || !journeyman && (e.Action == "craft-armor" || e.Action == "upgrade-armor");
                int units = armored ? (upgrade ? 20 : 30) : upgrade ? 16 : 24;
                // For example, craft-gear at Station 3 split over 2 shares, with no armour fact,
                // gives 24*1.5/2 = 18.
                unit = units * station / shares;
            }
            // no profession of its own - the salvage rate is a quarter of the trade's work
            if (e.Action.StartsWith("salvage-"))
            {
                bool armored = e.Action == "salvage-armor" || e.Facts.Contains("equipment-armor");
                // A quarter of the craft rate, so salvage-gear at Station 1 gives 0.25*24 = 6.
                unit = SalvageShare * (armored ? 30 : 24) * station;
            }
            if (e.Action == "hunt")
                foreach (var fact in e.Facts)
                    if (fact.StartsWith("difficulty:") && double.TryParse(fact.Substring(11), NumberStyles.Float, CultureInfo.InvariantCulture, out var difficulty))
                        unit *= Math.Max(1, Math.Min(HuntDifficultyCap, difficulty));
            return unit * e.Amount;
        }
    }
}
