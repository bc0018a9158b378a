/*
 * Turns an affix's scaling source into the current number its card multiplies by, and supplies
 * that source's label and display format. `Read` first handles sources that need neither player
 * nor owner and returns at once. Any other source falls through to a second switch that fetches
 * the local player and reads its pools, food, resources, equipment and recent events. Where there
 * is no player or owner, those cases guard and give 0. `Lack` turns a current and maximum pair
 * into percent missing, `Name` gives the text printed after the amount, and `Choices` lists the
 * sources a card can offer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
namespace PassiveTree {
    // One affix's strength, read where it is computed, and the globals the
    // card shows under the stock and derived totals.
    public static class AffixSources {
        // The target of a hit from the local player, recorded here for the
        // duration of the hit.
        [ThreadStatic] public static int HitTargetImpales;
        /// <summary>
        /// Being thread-static, each thread sees its own copy, and a thread that never stored a
        /// value reads 0; outside a hit the field keeps the last value stored on that thread.
        /// </summary>
        [ThreadStatic] public static int HitTargetElementalAilments;

        // One source's strength for one owner, 0 when there is none. The UI
        // applies the number and the stat's display conversion.
        public static float Read(AffixSource source, Stat stat, StatSet owner)
        {
            // Sources answered without the local player or the owner; each returns here, so the
            // player lookup below is skipped for them.
            switch (source)
            {
                // A constant 1, so the card's amount is applied exactly once.
                case AffixSource.AdditionalProjectilesFromNode: return 1;
                // Distinct ammunition types, unlike `BoltsFiredRecently` just below, which counts
                // every bolt.
                case AffixSource.DistinctAmmunitionFiredRecently: return AmmoVariety.Count;
                // Bolts fired, not distinct ones.
                case AffixSource.BoltsFiredRecently: return AmmoVariety.BoltCount;
                // Reads the thread-static value set for the current hit, 0 on a thread that never
                // set it.
                case AffixSource.TargetImpaleStacks: return HitTargetImpales;
                // Same rule as the impale count above, for elemental ailments on the hit target.
                case AffixSource.TargetElementalAilments: return HitTargetElementalAilments;
                // Both focus sources share one case and read as a constant 1.
                case AffixSource.CriticalChanceFocus:
                case AffixSource.CriticalMultiplierFocus:
                    return 1;
                // Any source not named above leaves this switch and is looked up in the
                // player-based one.
                default: break;
            }
            // Everything character-based needs one; a default rather than a
            // switch copy per source keeps the list in one place.
            Player p = Player.m_localPlayer;
            // `p` may be null here, so each case that touches the player checks it, while the
            // static pools are read regardless.
            switch (source)
            {
                // The owner's own value for the given stat, 0 without an owner.
                case AffixSource.Stat: return owner == null ? 0 : owner.Get(stat);
                // `FoodMasteries.Total` is called afresh for each food case; only the owner is
                // checked here, and `p` is passed on as it is.
                case AffixSource.FoodHealth: return owner == null ? 0 : FoodMasteries.Total(p, owner).Health;
                case AffixSource.FoodStamina: return owner == null ? 0 : FoodMasteries.Total(p, owner).Stamina;
                case AffixSource.FoodEitr: return owner == null ? 0 : FoodMasteries.Total(p, owner).Eitr;
                // Global values kept elsewhere, read with no player check.
                case AffixSource.Comfort: return Effects.Comfort;
                case AffixSource.RestedStacks: return Rested.Points;
                case AffixSource.MissingHealthPct:
                    // 0 when there is no player; a fully healthy one is reported
                    // as nothing missing.
                    if (p == null) return 0;
                    // Max health is floored at 1 so the division below can never be by zero.
                    float maxH = Mathf.Max(1f, p.GetMaxHealth());
                    // Example: 50 of 200 health gives 1 - 0.25 = 0.75, reported as 75; health
                    // above max clamps to 0 and health below zero clamps to 100.
                    return Mathf.Clamp01(1f - p.GetHealth() / maxH) * 100f;
                // Absolute missing health, floored at 0 so health above max does not read as
                // negative.
                case AffixSource.MissingHealth: return p != null ? Mathf.Max(0f, p.GetMaxHealth() - p.GetHealth()) : 0f;
                case AffixSource.Health: return p != null ? p.GetHealth() : 0f;
                case AffixSource.Stamina: return p != null ? p.GetStamina() : 0f;
                case AffixSource.Eitr: return p != null ? p.GetEitr() : 0f;
                case AffixSource.StreakLinks: return Series.Stacks;
                // The pool ceilings come straight from the player, 0 without one.
                case AffixSource.MaxHealth: return p != null ? p.GetMaxHealth() : 0f;
                case AffixSource.MaxStamina: return p != null ? p.GetMaxStamina() : 0f;
                case AffixSource.MaxEitr: return p != null ? p.GetMaxEitr() : 0f;
                // The rune shield is read from `EnergyShield`, not the player, so it needs no
                // player check.
                case AffixSource.Shield: return EnergyShield.Current;
                case AffixSource.MaxShield: return EnergyShield.Max;
                case AffixSource.Armour: return p != null ? p.GetBodyArmor() : 0f;
                // Needs an owner even though it reads the player's progress; no progress record
                // gives level 0.
                case AffixSource.Level: return owner == null ? 0 : (Progress.Peek(p)?.Level ?? 0);
                // How much of the pool is missing, clamped so a stat below zero cannot
                // invert it, and 0 with no pool at all, the same when there is no player.
                case AffixSource.MissingStaminaPct:
                    // Example: 30 of 120 stamina gives 75. With no player both arguments are 0,
                    // and `Lack` returns 0 for a pool of 0.
                    return Lack(p == null ? 0f : p.GetStamina(), p == null ? 0f : p.GetMaxStamina());
                case AffixSource.MissingEitrPct:
                    return Lack(p == null ? 0f : p.GetEitr(), p == null ? 0f : p.GetMaxEitr());
                case AffixSource.MissingShieldPct:
                    // Same percent rule applied to the rune shield's current and max.
                    return Lack(EnergyShield.Current, EnergyShield.Max);
                case AffixSource.Rage:
                    return Rage.Current;
                case AffixSource.MaxRage:
                    return Rage.Max;
                case AffixSource.MissingRagePct:
                    // Rage uses the same missing-percent rule; a max of 0 or less reads 0.
                    return Lack(Rage.Current, Rage.Max);
                // The fortification pool and its ceiling.
                case AffixSource.Fortification:
                    return NewResources.Fortification;
                case AffixSource.MaxFortification:
                    return NewResources.FortMax;
                case AffixSource.MissingFortificationPct:
                    // Fortification missing percent follows the same rule as the other pools.
                    return Lack(NewResources.Fortification, NewResources.FortMax);
                case AffixSource.Adrenaline:
                    // Adrenaline and its max come from the player, 0 without one.
                    return p != null ? p.GetAdrenaline() : 0;
                case AffixSource.MaxAdrenaline:
                    return p != null ? p.GetMaxAdrenaline() : 0;
                // How far above the ground the player is.
                case AffixSource.FallHeight:
                    // The stored fall height, read with no player.
                    return Heights.Fall;
                case AffixSource.GroundDistance:
                    // Unlike fall height, this passes the player on, possibly null.
                    return Heights.AboveGround(p);
                case AffixSource.MaxCarryCapacity:
                    return p != null ? p.GetMaxCarryWeight() : 0f;
                case AffixSource.PreventedPhysicalDamage:
                    // The last physical damage prevented, as recorded by `DefenceLedger`.
                    return DefenceLedger.LastPreventedPhysical;
                case AffixSource.ItemArmourHelmet:
                    // Per-slot defences from `EquipmentDefences`; the player is passed on
                    // unchecked.
                    return EquipmentDefences.Slot(p, EquipSlot.Helmet).Armour;
                case AffixSource.ItemRuneHelmet:
                    return EquipmentDefences.Slot(p, EquipSlot.Helmet).RuneShield;
                case AffixSource.ItemArmourBody:
                    return EquipmentDefences.Slot(p, EquipSlot.Body).Armour;
                case AffixSource.CorruptedEquipped:
                    // The count of worn corrupted items, returned as a float.
                    return CorruptedWorn(p);
                case AffixSource.AdrenalineOverflowPct:
                    return Berserker.OverflowPct;
                case AffixSource.ReservedEitr:
                    return MinionReserve.Total;
                case AffixSource.BlocksRecently:
                    // The count uses the same "blocks.recent-window" tunable that `Name` prints,
                    // so the label and the count agree on the window length.
                    return Events.Count(Trigger.Block,
                        Tunables.Of("blocks.recent-window"), Tunables.Of("blocks.recent-icd"));
                case AffixSource.ActiveMeads:
                    // Counted by `Meads.ActiveCount`, which is given the player as it is.
                    return Meads.ActiveCount(p);
                case AffixSource.ItemDurabilityBody:
                    // No player or no chest item reads 0, and durability below zero is floored at
                    // 0.
                    return p != null && p.m_chestItem != null
                        ? Mathf.Max(0f, p.m_chestItem.m_durability) : 0f;
                case AffixSource.OwnShock:
                    // Scaled by 100 so the value reads as a percent, matching the "% of shock on
                    // you" label.
                    return p != null ? ShockAilment.Current(p) * 100f : 0f;
                // Any source neither switch names reads 0.
                default: return 0;
            }
        }

        // The percent missing from a pool; 0 for a pool with nothing in it.
        static float Lack(float now, float max)
            => max <= 0 ? 0f : Mathf.Clamp01(1f - now / max) * 100f;

        // Whether a source is read this build. Every kind is, so no gate remains.
        public static bool Ready(AffixSource source) => true;

        // Whole digits on display for a whole-count source: hits, links,
        // charges; every read of one is a small whole number. The others
        // show up to two decimals instead.
        public static bool Whole(AffixSource source)
            => source != AffixSource.RestedStacks
            && source != AffixSource.MissingHealth
            // A ratio, fractional every hit.
            && source != AffixSource.AdrenalineOverflowPct
            && source != AffixSource.ReservedEitr;

        // How many of the worn items are corrupted.
        public static int CorruptedWorn(Player p)
        {
            // Casting a null player gives null, so `?.` yields no inventory and the method returns
            // 0.
            Inventory inv = ((Humanoid)p)?.GetInventory();
            if (inv == null) return 0;
            int n = 0;
            // Each worn item from `GearEvaluator.Worn` is tested with `ItemCorruption.Is`, and
            // every corrupted one adds one.
            foreach (ItemDrop.ItemData w in PassiveTree.Loot.GearEvaluator.Worn(inv))
                if (ItemCorruption.Is(w)) n++;
            return n;
        }

        // The text the card prints after its amount, which is what the mod
        // multiplies by, so it can read "per 100 ..." and the rule stays
        // readable. Localised, with an English fallback.
        public static string Name(AffixSource source) => source switch
        {
            AffixSource.FoodHealth => L.Id("ui.source.health-from-food", "health from food"),
            AffixSource.FoodStamina => L.Id("ui.source.stamina-from-food", "stamina from food"),
            AffixSource.FoodEitr => L.Id("ui.source.eitr-from-food", "eitr from food"),
            AffixSource.Comfort => L.Id("ui.source.comfort", "comfort"),
            AffixSource.RestedStacks => L.Id("ui.source.rested-charge", "rested charge"),
            AffixSource.MissingHealth => L.Id("ui.source.missing-health", "missing health"),
            AffixSource.MissingHealthPct => L.Id("ui.source.of-missing-health", "% of missing health"),
            AffixSource.Health => L.Id("ui.source.current-health", "current health"),
            AffixSource.Stamina => L.Id("ui.source.current-stamina", "current stamina"),
            AffixSource.Eitr => L.Id("ui.source.current-eitr", "current eitr"),
            AffixSource.StreakLinks => L.Id("ui.source.combo-hit", "Combo hit"),
            AffixSource.MaxHealth => L.Id("ui.source.maximum-health", "maximum health"),
            AffixSource.MaxStamina => L.Id("ui.source.maximum-stamina", "maximum stamina"),
            AffixSource.MaxEitr => L.Id("ui.source.maximum-eitr", "maximum eitr"),
            AffixSource.Shield => L.Id("ui.source.current-rune-shield", "current rune shield"),
            AffixSource.MaxShield => L.Id("ui.source.maximum-rune-shield", "maximum rune shield"),
            AffixSource.Armour => L.Id("ui.source.current-armour", "current armour"),
            AffixSource.Level => L.Id("ui.source.character-level", "character level"),
            AffixSource.MissingStaminaPct => L.Id("ui.source.of-missing-stamina", "% of missing stamina"),
            AffixSource.MissingEitrPct => L.Id("ui.source.of-missing-eitr", "% of missing eitr"),
            AffixSource.MissingShieldPct => L.Id("ui.source.of-missing-rune-shield", "% of missing rune shield"),
            AffixSource.Adrenaline => L.Id("ui.source.current-adrenaline", "current adrenaline"),
            AffixSource.MaxAdrenaline => L.Id("ui.source.maximum-adrenaline", "maximum adrenaline"),
            AffixSource.Rage => L.Id("ui.source.current-rage", "current rage"),
            AffixSource.MaxRage => L.Id("ui.source.maximum-rage", "maximum rage"),
            AffixSource.MissingRagePct => L.Id("ui.source.of-missing-rage", "% of missing rage"),
            AffixSource.Fortification => L.Id("ui.source.current-fortification", "current fortification"),
            AffixSource.MaxFortification => L.Id("ui.source.maximum-fortification", "maximum fortification"),
            AffixSource.MissingFortificationPct => L.Id("ui.source.of-missing-fortification", "% of missing fortification"),
            AffixSource.FallHeight => L.Id("ui.source.fall-height", "m of fall height"),
            AffixSource.GroundDistance => L.Id("ui.source.height-above-ground", "m of height above ground"),
            AffixSource.MaxCarryCapacity => L.Id("ui.source.maximum-carry-capacity", "maximum carry capacity"),
            AffixSource.PreventedPhysicalDamage => L.Id("ui.source.prevented-physical-damage", "physical damage prevented by your defence"),
            AffixSource.ItemArmourHelmet => L.Id("ui.source.helmet-armour", "armour from your equipped helmet"),
            AffixSource.ItemRuneHelmet => L.Id("ui.source.helmet-rune-shield", "rune shield from your equipped helmet"),
            AffixSource.ItemArmourBody => L.Id("ui.source.body-armour", "armour from your equipped body armour"),
            AffixSource.AdditionalProjectilesFromNode => L.Id("ui.source.projectile-from-this-node", "additional projectile from this node"),
            AffixSource.DistinctAmmunitionFiredRecently => L.Id("ui.source.bolt-type-fired-10s", "type of bolt fired in the last 10 seconds"),
            AffixSource.CriticalChanceFocus => L.Id("ui.source.critical-chance-focus", "critical chance focus"),
            AffixSource.CriticalMultiplierFocus => L.Id("ui.source.critical-multiplier-focus", "critical multiplier focus"),
            AffixSource.TargetImpaleStacks => L.Id("ui.source.impale-on-target", "impale on the target"),
            AffixSource.BoltsFiredRecently => L.Id("ui.source.bolts-fired-recently", "bolt fired recently"),
            AffixSource.TargetElementalAilments => L.Id("ui.source.elemental-ailment-on-target", "elemental ailment on the target"),
            AffixSource.AdrenalineOverflowPct => L.Id("ui.source.adrenaline-overflow", "% of adrenaline past full"),
            AffixSource.ReservedEitr => L.Id("ui.source.reserved-eitr", "reserved eitr"),
            AffixSource.BlocksRecently => string.Format(L.Id("ui.source.block-in-window", "block in the last {0} s"),
                Tunables.Of("blocks.recent-window").ToString("0.##", CultureInfo.InvariantCulture)),
            AffixSource.ActiveMeads => L.Id("ui.source.active-mead", "active mead effect"),
            AffixSource.ItemDurabilityBody => L.Id("ui.source.body-durability", "current durability of the body armour"),
            AffixSource.OwnShock => L.Id("ui.source.own-shock", "% of shock on you"),
            AffixSource.CorruptedEquipped => L.Id("ui.source.corrupted-equipped", "corrupted item equipped"),
            _ => "",
        };

        // The sources a point's card can offer.
        public static IEnumerable<AffixSource> Choices
        {
            // An iterator, so the list is rebuilt each time it is enumerated. It is not every
            // source `Read` handles: `Stat`, `FallHeight`, `CorruptedEquipped` and the item-slot
            // sources, among others, are never offered.
            get { yield return AffixSource.FoodHealth; yield return AffixSource.FoodStamina; yield return AffixSource.FoodEitr;
                  yield return AffixSource.Comfort; yield return AffixSource.RestedStacks;
                  yield return AffixSource.MissingHealthPct; yield return AffixSource.MissingHealth;
                  yield return AffixSource.Health; yield return AffixSource.Stamina; yield return AffixSource.Eitr;
                  // `BoltsFiredRecently` is offered, but the distinct-ammunition count is not.
                  yield return AffixSource.StreakLinks; yield return AffixSource.BoltsFiredRecently;
                  yield return AffixSource.MaxHealth; yield return AffixSource.MaxStamina; yield return AffixSource.MaxEitr;
                  yield return AffixSource.Shield; yield return AffixSource.MaxShield; yield return AffixSource.Armour;
                  // Level reads 0 on any card without an owner.
                  yield return AffixSource.Level;
                  // A missing pool reads higher as the pool runs down, so a mod can grade a
                  // power by how close it is to giving out, without tracking the numbers itself.
                  yield return AffixSource.MissingStaminaPct;
                  yield return AffixSource.MissingEitrPct;
                  yield return AffixSource.MissingShieldPct;
                  // The adrenaline pair; adrenaline has no missing-percent choice, unlike the
                  // other pools.
                  yield return AffixSource.Adrenaline;
                  yield return AffixSource.MaxAdrenaline;
                  // Rage is listed with its max and its missing percent, the same as the other
                  // pools.
                  yield return AffixSource.Rage;
                  yield return AffixSource.MaxRage;
                  yield return AffixSource.MissingRagePct;
                  yield return AffixSource.Fortification;
                  yield return AffixSource.MaxFortification;
                  yield return AffixSource.MissingFortificationPct;
                  // Reserved eitr shows with decimals, because `Whole` excludes it.
                  yield return AffixSource.ReservedEitr;
                  // Its label carries the current window length from the tunable.
                  yield return AffixSource.BlocksRecently;
                  yield return AffixSource.ActiveMeads;
                  yield return AffixSource.ItemDurabilityBody;
                  yield return AffixSource.OwnShock;
                  // The overflow percent comes last; it is fractional on every read, so `Whole`
                  // keeps it decimal.
                  yield return AffixSource.AdrenalineOverflowPct; }
        }
    }
}
