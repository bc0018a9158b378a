/*
 * Collects the modifiers that the local player's worn items contribute and feeds them into a stat
 * set. It also answers per-item queries for item-targeted values. AddStats is the main path. It
 * first reads the crossbow and shield affix effects from the target set into static fields. It
 * then walks WornGear, scaling each item's implicit and character-targeted mods by Effect,
 * corruption, ring placement and trinket doubling. Capped affixes wait in the shared strongest
 * dictionary until every item has been seen. Effect, and everything built on it, reads those
 * static fields, so results follow the last AddStats call. Equip and unequip patches trigger
 * recomputes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>Folds equipped item affixes into the local player's stat set.</summary>
    public static class GearEvaluator
    {
        /// <summary>Defence increases; their flat pairs count as defence too.</summary>
        private static readonly Stat[] defenceIncreases = { Stat.ArmorPct, Stat.EvasionRatingPct, Stat.ShieldPct, Stat.DefencesPct };
        private static readonly Subjects ItemScope = Subjects.Of(Subject.Item).Slotted();
        /// <summary>
        /// Per-thread values: Worn yields WornAdd as an extra item unless it is already equipped,
        /// and skips every item in WornRemove.
        /// </summary>
        [ThreadStatic] internal static ItemDrop.ItemData WornAdd;
        [ThreadStatic] internal static List<ItemDrop.ItemData> WornRemove;
        /// <summary>
        /// When set, CritItem returns this item ahead of the player's striking weapon.
        /// </summary>
        [ThreadStatic] public static ItemDrop.ItemData TooltipItem;
        /// <summary>
        /// Written only by AddStats and read by Effect; both start at 0, so Effect returns 1 until
        /// AddStats has run, and both are clamped to at least -1 so 1 plus either never goes below
        /// 0.
        /// </summary>
        private static float crossbowEffect, shieldEffect;
        /// <summary>
        /// Per affix Def, the copy with the largest strength seen in one AddStats pass, with its
        /// multiplier and source item; AddStats adds the winners and then clears it.
        /// </summary>
        private static readonly Dictionary<string, (GearEnvelope.Affix aff, float mult, float strength, ItemDrop.ItemData item)> strongest = new Dictionary<string, (GearEnvelope.Affix, float, float, ItemDrop.ItemData)>();

        /// <summary>Whether `s` is a defence increase or the flat stat paired with one.</summary>
        public static bool IsDefence(Stat s)
        {
            // Matches the increase itself or its paired flat stat, so both ArmorPct and whatever
            // PairFlat(ArmorPct) returns count as defence.
            foreach (var d in defenceIncreases)
                if (s == d || Attrs.PairFlat(d) == s) return true;
            return false;
        }

        /// <summary>Item-targeted mods of `item`, scaled by its explicit effect. Empty when it has no envelope.</summary>
        public static IEnumerable<Mod> LocalMods(ItemDrop.ItemData item)
        {
            var e = GearEnvelope.Of(item);
            if (e == null) yield break;
            // The iterator runs lazily, so this factor is taken when enumeration starts and
            // reflects the crossbow and shield effects at that moment.
            float eff = ExplicitEffect(item);
            foreach (var a in e.Affixes)
                if (a.Target == LootCatalog.Target.Local)
                    for (int i = 0; i < a.Mods.Count; i++)
                        if (a.Mods[i].Known) { var m = a.ModAt(i); m.Value *= eff; yield return m; }
        }

        /// <summary>The rows of `item` that count toward the character: implicit lines scaled by Effect, and character-targeted affix lines scaled by Effect and the item's corruption effect.</summary>
        public static List<Mod> CharacterRows(ItemDrop.ItemData item)
        {
            var rows = new List<Mod>();
            float eff = Effect(item);
            // Implicit lines get Effect only; corruption is multiplied in afterwards, so only
            // affix lines carry it. Example: Effect 1.5 and corruption 1.2 give implicits ×1.5 and
            // affixes ×1.8.
            foreach (var m in Implicits.Mods(item)) { var x = m; x.Value *= eff; rows.Add(x); }
            eff *= ItemCorruption.ExplicitEffect(item);
            var e = GearEnvelope.Of(item);
            if (e != null)
                foreach (var a in e.Affixes)
                    if (a.Target == LootCatalog.Target.Character)
                        for (int i = 0; i < a.Mods.Count; i++)
                            if (a.Mods[i].Known) { var m = a.ModAt(i); m.Value *= eff; rows.Add(m); }
            return rows;
        }

        /// <summary>The item-affix multiplier for `item` (a crossbow or a shield); 1 elsewhere.</summary>
        public static float Effect(ItemDrop.ItemData item)
        {
            // The crossbow test comes first, so an item matching both tests takes the crossbow
            // factor; with crossbowEffect 0.25 this returns 1.25.
            if (crossbowEffect != 0 && Ballista.IsCrossbow(item)) return 1 + crossbowEffect;
            if (shieldEffect != 0 && item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return 1 + shieldEffect;
            return 1;
        }

        /// <summary>The magnitude the explicit mods of `item` apply with: Effect times the corruption effect.</summary>
        internal static float ExplicitEffect(ItemDrop.ItemData item) => Effect(item) * ItemCorruption.ExplicitEffect(item);

        /// <summary>The item's own affix values for `stats`, ramp forms left out, scaled by ExplicitEffect.</summary>
        public static float OwnRows(ItemDrop.ItemData item, params Stat[] stats)
        {
            var e = GearEnvelope.Of(item);
            if (e == null) return 0;
            float n = 0;
            foreach (var a in e.Affixes)
                foreach (var m in a.Mods)
                    if (m.Known && m.Form != (int)Form.Ramp && Array.IndexOf(stats, (Stat)m.Stat) >= 0) n += m.Value;
            return n * ExplicitEffect(item);
        }

        /// <summary>Sum of a stat over the item-targeted affixes of `item`, ramp forms left out, scaled by ExplicitEffect.</summary>
        public static float Local(ItemDrop.ItemData item, Stat stat)
        {
            var e = GearEnvelope.Of(item);
            if (e == null) return 0;
            float n = 0;
            foreach (var a in e.Affixes)
                if (a.Target == LootCatalog.Target.Local)
                    foreach (var m in a.Mods)
                        if (m.Known && m.Stat == (int)stat && m.Form != (int)Form.Ramp) n += m.Value;

            return n * ExplicitEffect(item);
        }

        /// <summary>Sum of one form of a stat over the item-targeted affixes of `item`. A mod with no form recorded counts in the stat's native form.</summary>
        public static float Local(ItemDrop.ItemData item, Stat stat, Form form)
        {
            var e = GearEnvelope.Of(item);
            if (e == null) return 0;
            float n = 0;
            // A mod's Form of 0 stands for no recorded form and is compared as this native form;
            // ramp forms are not excluded here.
            var native = Attrs.NativeForm(stat);
            foreach (var a in e.Affixes)
                if (a.Target == LootCatalog.Target.Local)
                    foreach (var m in a.Mods)
                        if (m.Known && m.Stat == (int)stat && ((Form)(m.Form == 0 ? (int)native : m.Form)) == form) n += m.Value;

            return n * ExplicitEffect(item);
        }

        /// <summary>Adds the local player's worn gear mods to `target`, each stamped with its item.</summary>
        public static void AddStats(StatSet target, Player player)
        {
            // Only the local player's stats receive gear; any other player or a null argument
            // leaves target untouched.
            if (target == null || player == null || player != Player.m_localPlayer) return;
            var inv = player.GetInventory(); if (inv == null) return;
            // The crossbow effect is read from subjects that require Crossbows and clamped at -1.
            crossbowEffect = Mathf.Max(-1, target.Get(Stat.EquipmentAffixEffectPct, Subjects.Of(Subject.Crossbows).Require(Subject.Crossbows)));
            var shield = Subjects.Of(Subject.ItemShield).Require(Subject.ItemShield);
            // The additive and multiplicative parts combine as (1 + add) × mul − 1. Example: add
            // 0.2 and MulOf 1.5 give 0.8, so Effect returns 1.8 for shields.
            shieldEffect = Mathf.Max(-1, (1 + Mathf.Max(-1, target.Get(Stat.EquipmentAffixEffectPct, shield))) * target.MulOf(Stat.EquipmentAffixEffectPct, shield) - 1);
            // The lists are created only when the first mod arrives, so gear with no mods
            // allocates nothing.
            List<(Mod, ItemDrop.ItemData)> placed = null;
            List<Mod> character = null;
            ItemDrop.ItemData quiver = null;
            foreach (var item in WornGear(player))
            {
                // Quiver implicits and character affixes go unscaled into their own list, handed
                // to Quivers.AddStats instead of being placed; with several quivers, the last one
                // seen becomes the stamp.
                if (Quivers.Is(item))
                {
                    quiver = item;
                    foreach (var m in Implicits.Mods(item)) (character ??= new List<Mod>()).Add(m);
                    var env = GearEnvelope.Of(item);
                    if (env != null)
                        foreach (var a in env.Affixes)
                            if (a.Target == LootCatalog.Target.Character)
                                for (int i = 0; i < a.Mods.Count; i++) if (a.Mods[i].Known) (character ??= new List<Mod>()).Add(a.ModAt(i));
                    continue;
                }
                float eff = Effect(item);
                // Implicits are scaled by Effect alone and placed even when the item has no
                // envelope.
                foreach (var m in Implicits.Mods(item)) { var x = m; x.Value *= eff; (placed ??= new List<(Mod, ItemDrop.ItemData)>()).Add((x, item)); }
                var g = GearEnvelope.Of(item);
                if (g == null) continue;
                float all = eff * ItemCorruption.ExplicitEffect(item);
                // An active trinket doubles its own affixes that allow it.
                bool doubled = (Trinkets.Is(item) && TrinketEffects.IsActive(item));
                bool ring = Rings.Is(item);
                // Ring bonuses are read only for rings; other items use 0 for both positions.
                float rePrefix = ring ? RingAffixEffect(target, Subject.Prefixes) : 0, reSuffix = ring ? RingAffixEffect(target, Subject.Suffixes) : 0;
                // Only an Origin starting with "unique:" (ordinal compare) marks the item unique
                // for the once-per-family rule.
                bool unique = g.Origin != null && g.Origin.StartsWith("unique:", StringComparison.Ordinal);
                foreach (var a in g.Affixes)
                    if (a.Target == LootCatalog.Target.Character)
                    {
                        // A Place of value 0 takes the prefix bonus, Suffix takes the suffix
                        // bonus, and any other place takes none. Example: all 1.0 and rePrefix 0.3
                        // give 1.3.
                        float m = all * (1 + ((int)a.Place == 0 ? rePrefix : a.Place == LootCatalog.Place.Suffix ? reSuffix : 0));
                        if (doubled) {
                            // An affix with no Definition is never doubled.
                            if (a.Definition?.DoublesOnTrinket ?? false) m *= 2;
                        }
                        // Endgame trinket affixes and once-per-family affixes of unique items count only in their strongest copy.
                        if ((a.Definition?.EndgameTrinket ?? false) || (unique && OncePerFamily(a)))
                        {
                            // Strength is the largest |Rolled| times m over all of the affix's
                            // mods, known or not; rolls of -4 and 3 with m 1.5 give 6.
                            float strength = 0; foreach (var rm in a.Mods) strength = Mathf.Max(strength, Mathf.Abs(rm.Rolled) * m);
                            // Copies compete by Def across all worn items; the comparison is
                            // strict, so on a tie the first copy seen is kept.
                            if (!strongest.TryGetValue(a.Def, out var best) || strength > best.strength) strongest[a.Def] = (a, m, strength, item);
                            continue;
                        }
                        // Every other character-targeted affix is placed at once with its combined
                        // multiplier.
                        for (int i = 0; i < a.Mods.Count; i++) if (a.Mods[i].Known) { var x = a.ModAt(i); x.Value *= m; (placed ??= new List<(Mod, ItemDrop.ItemData)>()).Add((x, item)); }
                    }
            }
            // Winners are placed only after all items are seen, stamped with the item they came
            // from.
            foreach (var b in strongest.Values)
                for (int i = 0; i < b.aff.Mods.Count; i++) if (b.aff.Mods[i].Known) { var x = b.aff.ModAt(i); x.Value *= b.mult; (placed ??= new List<(Mod, ItemDrop.ItemData)>()).Add((x, b.item)); }
            // Emptied here so the next AddStats call starts without entries from this one.
            strongest.Clear();
            // The finally block resets StampItem so later adds are not attributed to a worn item,
            // even when an add throws.
            try
            {
                // One AddAll per item, stamped with that item.
                if (placed != null) foreach (var grp in placed.GroupBy(x => x.Item2)) { target.StampItem = grp.Key; target.AddAll(grp.Select(x => x.Item1)); }
                // quiver and character may both be null when no quiver is worn.
                target.StampItem = quiver;
                Quivers.AddStats(target, character);
            }
            finally { target.StampItem = null; }
        }

        /// <summary>
        /// True when any mod has the ramp form, when any definition mod has a shape with a positive
        /// cooldown, or when the rolled tier has matching Min and Max; with no Definition, only the
        /// ramp test applies.
        /// </summary>
        public static bool OncePerFamily(GearEnvelope.Affix a)
        {
            foreach (var m in a.Mods) if (m.Form == (int)Form.Ramp) return true;
            var on = a.Definition?.Mods;
            if (on != null) foreach (var mt in on) if (mt.HasShape && mt.Shape.Cooldown > 0) return true;
            var t = a.Definition?.Tier(a.Tier); return t != null && Mathf.Approximately(t.Min, t.Max);
        }

        /// <summary>The inventory's worn items plus the utility-slot rings, without duplicates.</summary>
        public static List<ItemDrop.ItemData> AllWorn(Player p)
        {
            var inv = p != null ? p.GetInventory() : null;
            if (inv == null) return new List<ItemDrop.ItemData>();
            // Equipped items come first; Distinct drops a ring that appears both as equipped and
            // in a utility slot.
            return Worn(inv).Concat(Gear.UtilitySlots.Rings(p)).Distinct().ToList();
        }

        /// <summary>`item` carries a character-targeted affix.</summary>
        private static bool HasCharacter(ItemDrop.ItemData item)
        {
            var e = GearEnvelope.Of(item);
            if (e == null) return false;
            foreach (var a in e.Affixes) if (a.Target == LootCatalog.Target.Character) return true;
            return false;
        }

        /// <summary>The ring affix effect for the given affix position; 0 without a stat set.</summary>
        public static float RingAffixEffect(StatSet s, Subject place) => s != null ? Mathf.Max(-1, s.Get(Stat.EquipmentAffixEffectPct, Subjects.Of(Subject.Ring, place).Require(Subject.Ring))) : 0f;

        /// <summary>Recomputes the local player's stats when gear that can move them is equipped or removed.</summary>
        private static void Recompute(Humanoid h, ItemDrop.ItemData item)
        {
            // Skips other characters and items with no character affix, boss sigil, rolled affix
            // or implicit, since those cannot change the stats.
            if (h == null || h != Player.m_localPlayer || (!HasCharacter(item) && !BossSigils.Has(item) && !LootAffixes.Rolled_(item) && !Implicits.Has(item))) return;
            // Stats are recomputed before effects are refreshed, so the refresh sees the new
            // values.
            Progress.Current?.RecomputeStats();
            Effects.Refresh(Player.m_localPlayer);
        }

        /// <summary>The crit basis multiplier of the weapon CritItem names.</summary>
        public static float CritBasis(StatSet s) => CritBasisOf(CritItem(s));

        /// <summary>1 plus the weapon's non-flat item-targeted crit chance (at least -1); 1 with no weapon.</summary>
        public static float CritBasisOf(ItemDrop.ItemData w)
        {
            // Example: a non-flat crit sum of 0.3 gives 1.3; a sum of -2 is clamped to -1 and
            // gives 0.
            return w != null ? 1 + Mathf.Max(-1, LocalForm(w, Stat.CritChance, false)) : 1;
        }

        /// <summary>The flat item-targeted crit chance of the weapon CritItem names; 0 with no item named.</summary>
        public static float CritFlat(StatSet s) => CritFlatOf(CritItem(s));

        /// <summary>
        /// The flat counterpart of CritBasisOf; 0 with no weapon.
        /// </summary>
        public static float CritFlatOf(ItemDrop.ItemData w) => w != null ? LocalForm(w, Stat.CritChance, true) : 0f;

        /// <summary>The item whose crit values are read: the tooltip item, or the local player's striking weapon.</summary>
        public static ItemDrop.ItemData CritWeapon(StatSet s) => CritItem(s);

        private static ItemDrop.ItemData CritItem(StatSet s)
        {
            if (TooltipItem != null) return TooltipItem;
            var p = Player.m_localPlayer;
            // Without a tooltip item, a weapon is named only for the current Progress stat set and
            // a local player; any other set gets null.
            if (p == null || s == null || s != Progress.Current?.Stats) return null;
            return WeaponAffixes.BlowItem(p);
        }

        /// <summary>Sum of a stat over the item-targeted affixes of `item`, flat forms or non-flat forms only, ramp forms left out, scaled by ExplicitEffect.</summary>
        public static float LocalForm(ItemDrop.ItemData item, Stat stat, bool flat)
        {
            var e = GearEnvelope.Of(item);
            if (e == null) return 0;
            float n = 0;
            foreach (var a in e.Affixes)
                if (a.Target == LootCatalog.Target.Local)
                    foreach (var m in a.Mods)
                        if (m.Known && m.Stat == (int)stat && m.Form != (int)Form.Ramp && (m.Form == (int)Form.Flat) == flat) n += m.Value;
            return n * ExplicitEffect(item);
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class OnEquip
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                // Only a successful equip triggers a recompute.
                if (__result) Recompute(__instance, item);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static class OnUnequip
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Every unequip call goes to Recompute, which applies the same item filter.
                Recompute(__instance, item);
            }
        }

        /// <summary>The inventory's equipped items, minus WornRemove, plus WornAdd when it is not equipped yet.</summary>
        internal static IEnumerable<ItemDrop.ItemData> Worn(Inventory inv)
        {
            foreach (var item in inv.GetEquippedItems())
            {
                if (WornRemove != null && WornRemove.Contains(item)) continue;
                yield return item;
            }
            // The m_equipped check keeps an already-equipped WornAdd from being yielded twice.
            if (WornAdd != null && !WornAdd.m_equipped) yield return WornAdd;
        }

        /// <summary>All worn items of `p` except the ones silenced by a sole unique.</summary>
        public static IEnumerable<ItemDrop.ItemData> WornGear(Player p)
        {
            var all = AllWorn(p);
            if (all.Count == 0) yield break;
            // silenced may be null, in which case every worn item is yielded.
            var silenced = SoleUnique.Silenced(p, all);
            foreach (var item in all)
            {
                if (silenced != null && silenced.Contains(item)) continue;
                yield return item;
            }
        }
    }
}
