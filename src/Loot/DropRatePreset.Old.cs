/*
 * Ties the three loot-rate config entries (equipment, currency and gems) to one preset index and
 * back. Current reads the entries and returns the matching preset index or Custom. Select writes
 * one preset value to all three entries through DifficultyAdmin. Name, Tip and the array builders
 * turn indices into localized labels and tips, with the Custom slot placed after the last real
 * preset.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// The loot rates as one pick: equipment, currency and gems set together to
    /// x1, x2, x3 or x4. Any rate set apart from the others, or a value that
    /// matches no preset, shows as Custom.
    /// </summary>
    public static class DropRatePreset
    {
        /// <summary>
        /// Custom equals Count, so indices 0 to Count - 1 are presets taken from Values and the
        /// extra index Count is Custom; that is why the label and tip arrays hold Count + 1
        /// entries.
        /// </summary>
        public const int Count = 4, Custom = 4;

        public static string Name(int i)
        {
            switch (i)
            {
                case 3: return L.Id("loot.rate.powercreep", "Powercreep");
                case 2: return L.Id("loot.rate.very-frequent", "Very frequent");
                case 1: return L.Id("loot.rate.frequent", "Frequent");
                case 0: return L.Id("loot.rate.standard", "Standard");
                default: return L.Id("loot.rate.custom", "Custom");
            }
        }

        public static string Tip(int i)
        {
            switch (i)
            {
                case 3: return L.Id("loot.rate.powercreep.tip", "400%, as many items as before 5.0.2, but all of them magic or better, and four times the runes and gems. Loot pours in, gear outgrows the world fast and crafting becomes optional.");
                case 2: return L.Id("loot.rate.very-frequent.tip", "300%. Drops keep pace with crafting: much of your gear comes from kills, runes refine it.");
                case 1: return L.Id("loot.rate.frequent.tip", "200%. Crafting is still the main road, but kills give more bases to craft on, more runes and gems, and an upgrade now and then.");
                case 0: return L.Id("loot.rate.standard.tip", "100%, recommended. Items drop, but rarely: about one magic or better item per 75 kills and in every fifth chest. Crafting is your main source of gear - plain items at the workbench, good ones with runes.");
                // The custom tip reports only the equipment rate, through Percent, even when
                // currency or gems differ.
                default: return string.Format(L.Id("loot.rate.custom.tip", "Equipment {0}, set group by group on the Loot and drops page."), Percent());
            }
        }

        public static string[] Names()
        {
            var n = new string[Count + 1];
            for (int i = 0; i <= Count; i++) n[i] = Name(i);
            return n;
        }

        public static string[] NamesMarked()
        {
            var n = Names();
            // Only index 0, Standard, carries the recommended mark.
            n[0] += " " + L.Id("loot.rate.recommended", "(recommended)");
            return n;
        }

        public static string[] Tips()
        {
            var t = new string[Count + 1];
            for (int i = 0; i <= Count; i++) t[i] = Tip(i);
            return t;
        }

        public static int Current
        {
            get
            {
                // A missing equipment entry reads as x1. Currency and gems must each be within
                // 0.005 of it before any preset can match: 2, 2, 2 gives index 1, while 2, 2, 3,
                // or 2.5 for all three, gives Custom.
                float drop = LootSystem.DropRateEntry?.Value ?? 1f;
                if (LootSystem.CurrencyRateEntry != null
                    && Mathf.Abs(LootSystem.CurrencyRateEntry.Value - drop) >= 0.005f) return Custom;
                if (LootSystem.GemRateEntry != null
                    && Mathf.Abs(LootSystem.GemRateEntry.Value - drop) >= 0.005f) return Custom;
                for (int i = 0; i < Count; i++)
                    if (Mathf.Abs(drop - Values[i]) < 0.005f) return i;
                return Custom;
            }
        }

        /// <summary>The equipment rate, rounded to a whole percent.</summary>
        public static string Percent()
        {
            return Mathf.RoundToInt((LootSystem.DropRateEntry?.Value ?? 1f) * 100f) + "%";
        }

        public static string About() { return Tip(Current); }

        /// <summary>Sets the drop, currency and gem rates together to one preset.</summary>
        public static bool Select(int i)
        {
            // Custom and out-of-range indices are rejected, so Select only ever writes one of the
            // preset values.
            if (i < 0 || i >= Count || LootSystem.DropRateEntry == null) return false;
            bool ok = DifficultyAdmin.Set(LootSystem.DropRateEntry, Values[i]);
            // The &= still runs every later Set after a failed one, so every present entry is
            // written and the result is false if any single write failed.
            if (LootSystem.CurrencyRateEntry != null)
                ok &= DifficultyAdmin.Set(LootSystem.CurrencyRateEntry, Values[i]);
            if (LootSystem.GemRateEntry != null)
                ok &= DifficultyAdmin.Set(LootSystem.GemRateEntry, Values[i]);
            return ok;
        }

        /// <summary>
        /// On a client, edits also wait until DifficultyAdmin reports Ready.
        /// </summary>
        public static bool CanEdit => DifficultyAdmin.CanEdit && !LootSystem.Disabled
            && (!DifficultyAdmin.IsClient || DifficultyAdmin.Ready);

        /// <summary>
        /// Indexed by preset, from Standard at x1 up to Powercreep at x4.
        /// </summary>
        public static readonly float[] Values = { 1f, 2f, 3f, 4f };
    }
}
