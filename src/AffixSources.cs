/*
 * Turns an affix source into the number a bonus scales by. The value can come from thread-local
 * hit context, from the local player's live resources and gear, or from progression data. Name
 * gives each source a localized label for display. Choices lists the sources offered for
 * selection. Counted and Whole report per-source flags to callers. Every path returns 0 instead of
 * failing when the player, owner or progress is absent.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PassiveTree;

public static class AffixSources
{
    /// <summary>
    /// Hit-context values read by Read for the target-based sources and energy consumed. They are
    /// thread-static, so each thread sees only what it stored. Nothing in this class sets or resets
    /// them.
    /// </summary>
    [System.ThreadStatic] public static int HitTargetImpales;
    [System.ThreadStatic] public static int HitTargetElementalAilments;
    [System.ThreadStatic] public static int HitTargetPecked;
    [System.ThreadStatic] public static float EnergyConsumedNow;

    /// <summary>
    /// The first switch handles sources that need no player: fixed counts, recent ammunition
    /// counters and the hit-context fields. Each returns before the local player is fetched. The
    /// second switch reads the local player or other trackers. Any source neither switch handles
    /// returns 0.
    /// </summary>
    public static float Read(AffixSource source, Stat stat, StatSet owner)
    {
        switch (source)
        {
            // Projectile and focus sources always read 1, so their bonus applies once per
            // instance.
            case AffixSource.AdditionalProjectilesFromNode: return 1f;
            case AffixSource.DistinctAmmunitionFiredRecently: return AmmoVariety.Count;
            case AffixSource.BoltsFiredRecently: return AmmoVariety.BoltCount;
            case AffixSource.CriticalChanceFocus:
            case AffixSource.CriticalMultiplierFocus: return 1f;
            case AffixSource.TargetImpaleStacks: return HitTargetImpales;
            case AffixSource.TargetElementalAilments: return HitTargetElementalAilments;
            case AffixSource.TargetPeckedCharges: return HitTargetPecked;
            case AffixSource.EnergyConsumed: return EnergyConsumedNow;
        }
        Player p = Player.m_localPlayer;
        switch (source)
        {
            // Sources that depend on owner return 0 when owner is null, even where the value
            // itself comes from the player.
            case AffixSource.Stat: return owner == null ? 0f : owner.Get(stat);
            case AffixSource.IncreasesOf: return owner == null ? 0f : owner.Get(stat);
            case AffixSource.FoodHealth: return owner == null ? 0f : FoodMasteries.Total(p, owner).Health;
            case AffixSource.FoodStamina: return owner == null ? 0f : FoodMasteries.Total(p, owner).Stamina;
            case AffixSource.FoodEitr: return owner == null ? 0f : FoodMasteries.Total(p, owner).Eitr;
            case AffixSource.Comfort: return Effects.Comfort;
            case AffixSource.RestedStacks: return Rested.Points;
            case AffixSource.MissingHealthPct:
            {
                if (p == null) return 0f;
                // Max health is floored at 1 so the division cannot blow up. For example, 90 of
                // 150 health gives 1 − 0.6 = 0.4, reported as 40. Overhealing clamps to 0.
                float mx = Mathf.Max(1f, p.GetMaxHealth());
                return Mathf.Clamp01(1f - p.GetHealth() / mx) * 100f;
            }
            case AffixSource.MissingHealth: return p == null ? 0f : Mathf.Max(0f, p.GetMaxHealth() - p.GetHealth());
            case AffixSource.Health: return p == null ? 0f : p.GetHealth();
            case AffixSource.Stamina: return p == null ? 0f : p.GetStamina();
            case AffixSource.Eitr: return p == null ? 0f : p.GetEitr();
            case AffixSource.StreakLinks: return Series.Stacks;
            case AffixSource.MaxHealth: return p == null ? 0f : p.GetMaxHealth();
            case AffixSource.MaxStamina: return p == null ? 0f : p.GetMaxStamina();
            case AffixSource.MaxEitr: return p == null ? 0f : p.GetMaxEitr();
            case AffixSource.Shield: return EnergyShield.Current;
            case AffixSource.MaxShield: return EnergyShield.Max;
            case AffixSource.Armour: return p == null ? 0f : p.GetBodyArmor();
            case AffixSource.Level:
            {
                // Progress.Peek may yield null, and so may its Level. Either case reads as 0.
                if (owner == null) return 0f;
                int? lvl = Progress.Peek(p)?.Level;
                return lvl == null ? 0f : lvl.Value;
            }
            // A null player passes a max of 0, which Lack turns into 0.
            case AffixSource.MissingStaminaPct: return Lack(p == null ? 0f : p.GetStamina(), p == null ? 0f : p.GetMaxStamina());
            case AffixSource.MissingEitrPct: return Lack(p == null ? 0f : p.GetEitr(), p == null ? 0f : p.GetMaxEitr());
            case AffixSource.MissingShieldPct: return Lack(EnergyShield.Current, EnergyShield.Max);
            case AffixSource.Rage: return Rage.Current;
            case AffixSource.MaxRage: return Rage.Max;
            case AffixSource.MissingRagePct: return Lack(Rage.Current, Rage.Max);
            case AffixSource.Fortification: return NewResources.Fortification;
            case AffixSource.MaxFortification: return NewResources.FortMax;
            case AffixSource.MissingFortificationPct: return Lack(NewResources.Fortification, NewResources.FortMax);
            case AffixSource.Adrenaline: return p == null ? 0f : p.GetAdrenaline();
            case AffixSource.MaxAdrenaline: return p == null ? 0f : p.GetMaxAdrenaline();
            case AffixSource.FallHeight: return Heights.Fall;
            case AffixSource.GroundDistance: return Heights.AboveGround(p);
            case AffixSource.MaxCarryCapacity: return p == null ? 0f : p.GetMaxCarryWeight();
            case AffixSource.PreventedPhysicalDamage: return DefenceLedger.LastPreventedPhysical;
            case AffixSource.ItemArmourHelmet: return EquipmentDefences.Slot(p, EquipSlot.Helmet).Armour;
            case AffixSource.ItemRuneHelmet: return EquipmentDefences.Slot(p, EquipSlot.Helmet).RuneShield;
            case AffixSource.ItemArmourBody: return EquipmentDefences.Slot(p, EquipSlot.Body).Armour;
            case AffixSource.CorruptedEquipped: return CorruptedWorn(p);
            case AffixSource.CorruptedMagicJewels:
            {
                Progress prog = owner == null ? null : Progress.Peek(p);
                return prog == null ? 0f : GemEffects.CorruptMagicCount(prog);
            }
            case AffixSource.DistinctMasteries:
            {
                Progress prog = owner == null ? null : Progress.Peek(p);
                return prog == null ? 0f : prog.DifferentMasteriesTaken;
            }
            case AffixSource.AdrenalineOverflowPct: return Berserker.OverflowPct;
            case AffixSource.ReservedEitr: return MinionReserve.Total;
            case AffixSource.BlocksRecently:
                // Counts block events inside the tunable recent window, using a second tunable as
                // the internal cooldown between counted blocks.
                return Events.Count(Trigger.Block, Tunables.Of("blocks.recent-window"), Tunables.Of("blocks.recent-icd"));
            case AffixSource.ActiveMeads: return Meads.ActiveCount(p);
            case AffixSource.ItemDurabilityBody:
                // Durability is clamped at 0 so a negative value cannot invert the bonus.
                return p?.m_chestItem == null ? 0f : Mathf.Max(0f, p.m_chestItem.m_durability);
            // Scaled by 100 so the shock fraction reads as a percentage, matching the "% of shock
            // on you" label.
            case AffixSource.OwnShock: return p == null ? 0f : ShockAilment.Current(p) * 100f;
        }
        return 0f;
    }

    /// <summary>
    /// Returns true only for the five sources listed. Every other source, including unknown ones,
    /// gives false.
    /// </summary>
    public static bool Counted(AffixSource s) => s == AffixSource.BlocksRecently || s == AffixSource.ActiveMeads
        || s == AffixSource.CorruptedEquipped || s == AffixSource.DistinctMasteries || s == AffixSource.CorruptedMagicJewels;

    /// <summary>
    /// Returns the missing share of max as a percentage from 0 to 100, or 0 when max is not
    /// positive. For example, 30 of 120 gives 1 − 0.25 = 0.75, reported as 75. A value above max
    /// clamps to 0.
    /// </summary>
    private static float Lack(float now, float max) => max <= 0f ? 0f : Mathf.Clamp01(1f - now / max) * 100f;

    public static bool Ready(AffixSource source) => true;

    /// <summary>
    /// Every source not listed here, including any unknown source, gives true.
    /// </summary>
    public static bool Whole(AffixSource source)
        => source != AffixSource.RestedStacks && source != AffixSource.IncreasesOf
        && source != AffixSource.MissingHealth && source != AffixSource.AdrenalineOverflowPct
        && source != AffixSource.ReservedEitr;

    /// <summary>
    /// Counts worn items that ItemCorruption.Is flags. A player that is null or has no inventory
    /// counts 0.
    /// </summary>
    public static int CorruptedWorn(Player p)
    {
        if (p?.GetInventory() == null) return 0;
        int n = 0;
        foreach (ItemDrop.ItemData i in Loot.GearEvaluator.WornGear(p)) if (ItemCorruption.Is(i)) n++;
        return n;
    }

    /// <summary>
    /// Each label goes through L.Id with a localization key and an English fallback. Unknown
    /// sources get an empty string, so callers can detect a missing label.
    /// </summary>
    public static string Name(AffixSource source)
    {
        switch (source)
        {
            case AffixSource.FoodHealth: return L.Id("ui.source.health-from-food", "health from food");
            case AffixSource.FoodStamina: return L.Id("ui.source.stamina-from-food", "stamina from food");
            case AffixSource.FoodEitr: return L.Id("ui.source.eitr-from-food", "eitr from food");
            case AffixSource.Comfort: return L.Id("ui.source.comfort", "comfort");
            case AffixSource.RestedStacks: return L.Id("ui.source.rested-charge", "rested charge");
            case AffixSource.MissingHealth: return L.Id("ui.source.missing-health", "missing health");
            case AffixSource.MissingHealthPct: return L.Id("ui.source.of-missing-health", "% of missing health");
            case AffixSource.Health: return L.Id("ui.source.current-health", "current health");
            case AffixSource.Stamina: return L.Id("ui.source.current-stamina", "current stamina");
            case AffixSource.Eitr: return L.Id("ui.source.current-eitr", "current eitr");
            case AffixSource.StreakLinks: return L.Id("ui.source.combo-hit", "Combo hit");
            case AffixSource.MaxHealth: return L.Id("ui.source.maximum-health", "maximum health");
            case AffixSource.MaxStamina: return L.Id("ui.source.maximum-stamina", "maximum stamina");
            case AffixSource.MaxEitr: return L.Id("ui.source.maximum-eitr", "maximum eitr");
            case AffixSource.Shield: return L.Id("ui.source.current-rune-shield", "current rune shield");
            case AffixSource.MaxShield: return L.Id("ui.source.maximum-rune-shield", "maximum rune shield");
            case AffixSource.Armour: return L.Id("ui.source.current-armour", "current armour");
            case AffixSource.Level: return L.Id("ui.source.character-level", "character level");
            case AffixSource.MissingStaminaPct: return L.Id("ui.source.of-missing-stamina", "% of missing stamina");
            case AffixSource.MissingEitrPct: return L.Id("ui.source.of-missing-eitr", "% of missing eitr");
            case AffixSource.MissingShieldPct: return L.Id("ui.source.of-missing-rune-shield", "% of missing rune shield");
            case AffixSource.Adrenaline: return L.Id("ui.source.current-adrenaline", "current adrenaline");
            case AffixSource.MaxAdrenaline: return L.Id("ui.source.maximum-adrenaline", "maximum adrenaline");
            case AffixSource.Rage: return L.Id("ui.source.current-rage", "current rage");
            case AffixSource.MaxRage: return L.Id("ui.source.maximum-rage", "maximum rage");
            case AffixSource.MissingRagePct: return L.Id("ui.source.of-missing-rage", "% of missing rage");
            case AffixSource.Fortification: return L.Id("ui.source.current-fortification", "current fortification");
            case AffixSource.MaxFortification: return L.Id("ui.source.maximum-fortification", "maximum fortification");
            case AffixSource.MissingFortificationPct: return L.Id("ui.source.of-missing-fortification", "% of missing fortification");
            case AffixSource.FallHeight: return L.Id("ui.source.fall-height", "m of fall height");
            case AffixSource.GroundDistance: return L.Id("ui.source.height-above-ground", "m of height above ground");
            case AffixSource.MaxCarryCapacity: return L.Id("ui.source.maximum-carry-capacity", "maximum carry capacity");
            case AffixSource.PreventedPhysicalDamage: return L.Id("ui.source.prevented-physical-damage", "physical damage prevented by your defence");
            case AffixSource.ItemArmourHelmet: return L.Id("ui.source.helmet-armour", "armour from your equipped helmet");
            case AffixSource.ItemRuneHelmet: return L.Id("ui.source.helmet-rune-shield", "rune shield from your equipped helmet");
            case AffixSource.ItemArmourBody: return L.Id("ui.source.body-armour", "armour from your equipped body armour");
            case AffixSource.AdditionalProjectilesFromNode: return L.Id("ui.source.projectile-from-this-node", "additional projectile from this node");
            case AffixSource.DistinctAmmunitionFiredRecently: return L.Id("ui.source.bolt-type-fired-10s", "type of bolt fired in the last 10 seconds");
            case AffixSource.CriticalChanceFocus: return L.Id("ui.source.critical-chance-focus", "critical chance focus");
            case AffixSource.CriticalMultiplierFocus: return L.Id("ui.source.critical-multiplier-focus", "critical multiplier focus");
            case AffixSource.TargetImpaleStacks: return L.Id("ui.source.impale-on-target", "impale on the target");
            case AffixSource.BoltsFiredRecently: return L.Id("ui.source.bolts-fired-recently", "bolt fired recently");
            case AffixSource.TargetElementalAilments: return L.Id("ui.source.elemental-ailment-on-target", "elemental ailment on the target");
            case AffixSource.AdrenalineOverflowPct: return L.Id("ui.source.adrenaline-overflow", "% of adrenaline past full");
            case AffixSource.ReservedEitr: return L.Id("ui.source.reserved-eitr", "reserved eitr");
            // The window length is formatted with invariant culture and at most two decimals, so 5
            // shows as "5" and 2.5 as "2.5" whatever the client locale. The label therefore
            // follows the same tunable that Read uses.
            case AffixSource.BlocksRecently: return string.Format(L.Id("ui.source.block-in-window", "block in the last {0} s"), Tunables.Of("blocks.recent-window").ToString("0.##", CultureInfo.InvariantCulture));
            case AffixSource.ActiveMeads: return L.Id("ui.source.active-mead", "active mead effect");
            case AffixSource.ItemDurabilityBody: return L.Id("ui.source.body-durability", "current durability of the body armour");
            case AffixSource.OwnShock: return L.Id("ui.source.own-shock", "% of shock on you");
            case AffixSource.CorruptedEquipped: return L.Id("ui.source.corrupted-equipped", "corrupted item equipped");
            case AffixSource.CorruptedMagicJewels: return L.Id("ui.source.corrupted-magic-jewel", "socketed corrupted magic jewel");
            case AffixSource.DistinctMasteries: return L.Id("ui.source.distinct-masteries", "different type of mastery allocated");
            case AffixSource.EnergyConsumed: return L.Id("ui.source.energy-consumed", "energy consumed");
            case AffixSource.IncreasesOf: return L.Id("ui.source.increases-of", "increases of another stat");
            // The label keeps its link markup, so it must reach a text component that renders
            // links.
            case AffixSource.TargetPeckedCharges: return L.Id("ui.source.pecked-on-target", "<link=\"pecked\">Pecked</link> charge on the target");
            default: return "";
        }
    }

    /// <summary>
    /// Enumerated afresh on each use, always in this fixed order. The list leaves out several
    /// sources that Read and Name still handle, such as Stat, IncreasesOf, the critical focus
    /// sources and the equipment-slot sources. Those can be read and named but are not offered
    /// here.
    /// </summary>
    public static IEnumerable<AffixSource> Choices
    {
        get
        {
            yield return AffixSource.FoodHealth; yield return AffixSource.FoodStamina; yield return AffixSource.FoodEitr; yield return AffixSource.Comfort;
            yield return AffixSource.RestedStacks; yield return AffixSource.MissingHealthPct; yield return AffixSource.MissingHealth;
            yield return AffixSource.Health; yield return AffixSource.Stamina; yield return AffixSource.Eitr; yield return AffixSource.StreakLinks;
            yield return AffixSource.BoltsFiredRecently;
            yield return AffixSource.MaxHealth; yield return AffixSource.MaxStamina; yield return AffixSource.MaxEitr;
            yield return AffixSource.Shield; yield return AffixSource.MaxShield; yield return AffixSource.Armour; yield return AffixSource.Level;
            yield return AffixSource.MissingStaminaPct; yield return AffixSource.MissingEitrPct; yield return AffixSource.MissingShieldPct;
            yield return AffixSource.Adrenaline; yield return AffixSource.MaxAdrenaline;
            yield return AffixSource.Rage; yield return AffixSource.MaxRage; yield return AffixSource.MissingRagePct;
            yield return AffixSource.Fortification; yield return AffixSource.MaxFortification; yield return AffixSource.MissingFortificationPct;
            yield return AffixSource.ReservedEitr;
            yield return AffixSource.BlocksRecently;
            yield return AffixSource.ActiveMeads;
            yield return AffixSource.ItemDurabilityBody;
            yield return AffixSource.OwnShock;
            yield return AffixSource.DistinctMasteries;
            yield return AffixSource.EnergyConsumed;
            yield return AffixSource.CorruptedMagicJewels;
            yield return AffixSource.TargetPeckedCharges;
            yield return AffixSource.AdrenalineOverflowPct;
        }
    }
}
