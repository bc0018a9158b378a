/*
 * Maps the drop, currency and gem rate config entries onto four named presets plus a Custom state.
 * Names and Tips build parallel arrays indexed like Values, with Custom in the last slot. Current
 * reads the three entries to pick the matching index, and Select writes one preset's value into
 * all three through the admin setter. CanEdit gates who may change them.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree.Loot;

// A plain-language front for the raw drop-rate config: the management card names the
// four rates of the opening the way the player reads them, with a tooltip each, and a
// Custom state when one was typed into the config file.
public static class DropRatePreset
{
    /// <summary>
    /// Custom equals Count, so arrays of Count + 1 entries hold the four presets at 0 to 3 and
    /// Custom at 4.
    /// </summary>
    public const int Count = 4;
    public const int Custom = Count;

    public static string Name(int i)
    {
        switch (i)
        {
            case 3: return L.Id("loot.rate.powercreep", "Powercreep");
            case 2: return L.Id("loot.rate.very-frequent", "Very frequent");
            case 1: return L.Id("loot.rate.frequent", "Frequent");
            case 0: return L.Id("loot.rate.standard", "Standard");
        }
        // Any index outside 0 to 3 is named Custom.
        return L.Id("loot.rate.custom", "Custom");
    }

    public static string Tip(int i)
    {
        switch (i)
        {
            case 3: return L.Id("loot.rate.powercreep.tip", "400%, as many items as before 5.0.2, but all of them magic or better, and four times the runes and gems. Loot pours in, gear outgrows the world fast and crafting becomes optional.");
            case 2: return L.Id("loot.rate.very-frequent.tip", "300%. Drops keep pace with crafting: much of your gear comes from kills, runes refine it.");
            case 1: return L.Id("loot.rate.frequent.tip", "200%. Crafting is still the main road, but kills give more bases to craft on, more runes and gems, and an upgrade now and then.");
            case 0: return L.Id("loot.rate.standard.tip", "100%, recommended. Items drop, but rarely: about one magic or better item per 75 kills and in every fifth chest. Crafting is your main source of gear - plain items at the workbench, good ones with runes.");
            // The Custom tip shows the drop rate alone, so 2.5 reads as 250%.
            default: return string.Format(L.Id("loot.rate.custom.tip", "Equipment {0}, set group by group on the Loot and drops page."), Percent());
        }
    }

    public static string[] Names()
    {
        var names = new string[Count + 1];
        for (var i = 0; i <= Count; i++) names[i] = Name(i);
        return names;
    }

    public static string[] NamesMarked()
    {
        var names = Names();
        // Only the first entry, Standard, gets the recommended mark.
        names[0] = names[0] + " " + L.Id("loot.rate.recommended", "(recommended)");
        return names;
    }

    public static string[] Tips()
    {
        var tips = new string[Count + 1];
        for (var i = 0; i <= Count; i++) tips[i] = Tip(i);
        return tips;
    }

    public static int Current
    {
        get
        {
            // A missing drop entry counts as 1, the Standard value.
            var drop = LootSystem.DropRateEntry?.Value ?? 1f;
            // 5.8.0: Custom as well when the currency or gem rate differs from the drop rate.
            if (LootSystem.CurrencyRateEntry != null && Mathf.Abs(LootSystem.CurrencyRateEntry.Value - drop) >= 0.005f
                || LootSystem.GemRateEntry != null && Mathf.Abs(LootSystem.GemRateEntry.Value - drop) >= 0.005f)
                return Custom;
            // All three rates must agree within 0.005 and hit a preset value. Drop, currency and
            // gem at 2 give Frequent, while drop 2 with currency 2.5, or drop 2.5 alone, gives
            // Custom.
            for (var i = 0; i < Count; i++)
                if (Mathf.Abs(drop - Values[i]) < 0.005f) return i;
            return Custom;
        }
    }

    public static string Percent()
        => Mathf.RoundToInt((LootSystem.DropRateEntry?.Value ?? 1f) * 100f) + "%";

    // The sentence shown in the management card.
    public static string About() => Tip(Current);

    public static bool Select(int i)
    {
        // Custom, out-of-range indices and a missing drop entry are refused.
        if (i < 0 || i >= Count || LootSystem.DropRateEntry == null) return false;
        // 5.8.0: the preset sets the drop, currency and gem rates together.
        var ok = DifficultyAdmin.Set(LootSystem.DropRateEntry, Values[i]);
        // &= does not short-circuit, so every present entry is set even after a failure, and the
        // result is false if any set failed.
        if (LootSystem.CurrencyRateEntry != null) ok &= DifficultyAdmin.Set(LootSystem.CurrencyRateEntry, Values[i]);
        if (LootSystem.GemRateEntry != null) ok &= DifficultyAdmin.Set(LootSystem.GemRateEntry, Values[i]);
        return ok;
    }

    /// <summary>
    /// Indexed like Name, from 1 for Standard up to 4 for Powercreep.
    /// </summary>
    public static readonly float[] Values = { 1f, 2f, 3f, 4f };

    // 5.0.3: game-shaping knobs sit behind the admin gate.
    public static bool CanEdit => DifficultyAdmin.CanEdit && !LootSystem.Disabled && (!DifficultyAdmin.IsClient || DifficultyAdmin.Ready);
}
