using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree.Loot
{
    // The player's gear as mods: the item's own local rows, the
    // character rows it adds to the player's stats, and the recompute
    // that equipping and unequipping trigger.
    public static class GearEvaluator
    {
        static float crossbowEffect;

        // The item Inventory.GetEquippedItems is about to return when it
        // says the item is not equipped, and the items it does not.
        // Nothing else may write those fields, so these are how the two
        // read the item as it will be when its change is settled.
        [ThreadStatic] internal static ItemDrop.ItemData WornAdd;
        [ThreadStatic] internal static List<ItemDrop.ItemData> WornRemove;

        // The item being tooltipped, where the tooltip is of one.
        [ThreadStatic] public static ItemDrop.ItemData TooltipItem;

        static readonly Subjects ItemScope = PassiveTree.Subjects.Of(Subject.Item).Slotted();

        // The strongest roll of each once-per-family affix on a unique.
        static readonly Dictionary<string, (GearEnvelope.Affix affix, float effect, float size, ItemDrop.ItemData item)> strongest =
            new Dictionary<string, (GearEnvelope.Affix affix, float effect, float size, ItemDrop.ItemData item)>();

        public static bool IsDefence(Stat s) =>
            s == Stat.ArmorPct || s == Stat.EvasionRatingPct ||
            s == Stat.ShieldPct || s == Stat.DefencesPct;

        // The item's own local rows, each carrying the item's own
        // effectiveness on top of its own value.
        public static IEnumerable<Mod> LocalMods(ItemDrop.ItemData item)
        {
            var env = GearEnvelope.Of(item);
            if (env == null) yield break;
            // Only the item's own effectiveness applies to local rows; ring side effects are never
            // added here.
            var item_effect = Effect(item);
            foreach (var affix in env.Affixes)
            {
                if (affix.Target != LootCatalog.Target.Local) continue;
                for (int i = 0; i < affix.Mods.Count; i++)
                    if (affix.Mods[i].Known)
                    {
                        var known = affix.ModAt(i);
                        known.Value *= item_effect;
                        yield return known;
                    }
            }
        }

        /// <summary>
        /// Rows the item would add to the player, implicits first, each scaled by the item's
        /// effectiveness alone. The ring side, once-per-family and quiver rules that AddStats
        /// applies are not applied here.
        /// </summary>
        public static List<Mod> CharacterRows(ItemDrop.ItemData item)
        {
            var rows = new List<Mod>();
            var item_effect = Effect(item);
            foreach (var row in Implicits.Mods(item))
            {
                var implicit_row = row;
                implicit_row.Value *= item_effect;
                rows.Add(implicit_row);
            }
            var env = GearEnvelope.Of(item);
            if (env != null)
                foreach (var affix in env.Affixes)
                {
                    if (affix.Target != LootCatalog.Target.Character) continue;
                    for (int i = 0; i < affix.Mods.Count; i++)
                        if (affix.Mods[i].Known)
                        {
                            var known = affix.ModAt(i);
                            known.Value *= item_effect;
                            rows.Add(known);
                        }
                }
            return rows;
        }

        // A crossbow's mods are scaled by the player's crossbow affix
        // effect; every other item stands at its own value.
        public static float Effect(ItemDrop.ItemData item) =>
            crossbowEffect != 0f && Ballista.IsCrossbow(item) ? 1 + crossbowEffect : 1;

        // The player's worn gear and the one about to be put on, which
        // the engine returns before it switches the flag.
        internal static IEnumerable<ItemDrop.ItemData> Worn(Inventory inv)
        {
            // Items about to be removed are skipped even though the engine still reports them as
            // equipped.
            foreach (var equipped in inv.GetEquippedItems())
                if (WornRemove == null || !WornRemove.Contains(equipped))
                    yield return equipped;
            // The flag check keeps an item already marked equipped from being yielded a second
            // time alongside GetEquippedItems.
            if (WornAdd != null && !WornAdd.m_equipped)
                yield return WornAdd;
        }

        // The item's own rows of the named selectors.
        public static float OwnRows(ItemDrop.ItemData item, params Stat[] stats)
        {
            var env = GearEnvelope.Of(item);
            if (env == null) return 0;
            float v = 0;
            foreach (var affix in env.Affixes)
                foreach (var row in affix.Mods)
                    if (row.Known && row.Form != (int)Form.OnceForce &&
                        Array.IndexOf(stats, (Stat)row.Stat) >= 0)
                        v += row.Value;
            // Once-only rows are left out, and the stats are matched against the whole list, so a
            // row counts once even if its stat is listed twice.
            return v * Effect(item);
        }

        // The item's own local rows of the stat in the form: a row with
        // no form of its own reads as the stat's native form.
        public static float Local(ItemDrop.ItemData item, Stat stat, Form form)
        {
            var env = GearEnvelope.Of(item);
            if (env == null) return 0;
            float v = 0;
            var native = Attrs.NativeForm(stat);
            foreach (var affix in env.Affixes)
            {
                if (affix.Target != LootCatalog.Target.Local) continue;
                foreach (var row in affix.Mods)
                    if (row.Known && row.Stat == (int)stat &&
                        (row.Form == (int)Form.Native ? (int)native : row.Form) == (int)form)
                        v += row.Value;
            }
            return v * Effect(item);
        }

        // The item's own local rows of the stat in every form but the
        // once-only one.
        public static float Local(ItemDrop.ItemData item, Stat stat)
        {
            var env = GearEnvelope.Of(item);
            if (env == null) return 0;
            float v = 0;
            foreach (var affix in env.Affixes)
            {
                if (affix.Target != LootCatalog.Target.Local) continue;
                foreach (var row in affix.Mods)
                    if (row.Known && row.Stat == (int)stat && row.Form != (int)Form.OnceForce)
                        v += row.Value;
            }
            return v * Effect(item);
        }

        #region The player's worn gear, as the stats read it

        // The player's gear's own rows, added alongside the player's own
        // parts of the same stats.
        public static void AddStats(StatSet target, Player player)
        {
            // Only the local player's stats are built from gear; any other player gets no rows
            // here.
            if (target == null || player == null || player != Player.m_localPlayer) return;
            var inv = player.GetInventory();
            if (inv == null) return;
            // The player's own crossbow affix effect, which scales the
            // crossbows' rows below.
            crossbowEffect = Mathf.Max(-1f, target.Get(Stat.EquipmentAffixEffectPct,
                PassiveTree.Subjects.Of(PassiveTree.Subject.Crossbows).Require(Subject.Crossbows, Subject.None)));
            var rows = new List<(Mod row, ItemDrop.ItemData item)>();
            List<Mod> quivered = null;
            ItemDrop.ItemData quiver = null;
            // Distinct keeps a ring that is also among the worn items from being counted twice.
            var gear = Worn(inv).Concat(UtilitySlots.Rings(player)).Distinct();
            foreach (var item in gear)
            {
                // A quiver's rows skip the item and ring effects and go whole to the quiver's
                // stats; its local affixes are not read here.
                if (Quivers.Is(item))
                {
                    // The quiver's rows are handed to the quiver's own
                    // stats, unscaled.
                    quiver = item;
                    foreach (var row in Implicits.Mods(item))
                        (quivered ?? (quivered = new List<Mod>())).Add(row);
                    var env2 = GearEnvelope.Of(item);
                    if (env2 != null)
                        foreach (var affix in env2.Affixes)
                        {
                            if (affix.Target != LootCatalog.Target.Character) continue;
                            for (int i = 0; i < affix.Mods.Count; i++)
                                if (affix.Mods[i].Known)
                                    (quivered ?? (quivered = new List<Mod>())).Add(affix.ModAt(i));
                        }
                    continue;
                }
                var item_effect = Effect(item);
                foreach (var row in Implicits.Mods(item))
                {
                    var implicit_row = row;
                    implicit_row.Value *= item_effect;
                    rows.Add((implicit_row, item));
                }
                var env = GearEnvelope.Of(item);
                if (env == null) continue;
                bool ring = Rings.Is(item);
                float prefix_effect = ring ? RingAffixEffect(target, PassiveTree.Subject.Prefixes) : 0;
                float suffix_effect = ring ? RingAffixEffect(target, PassiveTree.Subject.Suffixes) : 0;
                bool unique = env.Origin != null && env.Origin.StartsWith("unique:", StringComparison.Ordinal);
                foreach (var affix in env.Affixes)
                {
                    if (affix.Target != LootCatalog.Target.Character) continue;
                    // Prefix and suffix effects are zero off rings, so this is the item effect
                    // alone there. For example, on a ring with prefix effect 0.25 and item effect
                    // 1, a prefix's rows stand at 1.25 times their value.
                    float affix_effect = item_effect *
                        (1 + (affix.Place == LootCatalog.Place.Prefix ? prefix_effect :
                            affix.Place == LootCatalog.Place.Suffix ? suffix_effect : 0));
                    // On a unique, only the biggest roll of an affix that
                    // counts once per family applies
                    if (unique && GearEvaluator.OncePerFamily(affix))
                    {
                        // Size is the largest absolute rolled value times the affix's full effect,
                        // so a negative roll competes by its magnitude. For example, a roll of -8
                        // at effect 1.5 has size 12 and beats a roll of 10 at effect 1.
                        float size = 0;
                        foreach (var row in affix.Mods) size = Mathf.Max(size, Mathf.Abs(row.Rolled) * affix_effect);
                        // A tie keeps the roll seen first, because only a strictly bigger size
                        // replaces the held one.
                        if (!strongest.TryGetValue(affix.Def, out var held) ||
                            size > held.size) strongest[affix.Def] = (affix, affix_effect, size, item);
                        continue;
                    }
                    for (int i = 0; i < affix.Mods.Count; i++)
                    {
                        if (!affix.Mods[i].Known) continue;
                        var known = affix.ModAt(i);
                        known.Value *= affix_effect;
                        rows.Add((known, item));
                    }
                }
            }
            // Runs after every item has been seen, so each family's winner is known; its rows
            // carry the effect it won with, rings' prefix or suffix term included, and are stamped
            // with the item it came from.
            foreach (var (winner, affix_effect, _, item) in strongest.Values)
                for (int i = 0; i < winner.Mods.Count; i++)
                    if (winner.Mods[i].Known)
                    {
                        var known = winner.ModAt(i);
                        known.Value *= affix_effect;
                        rows.Add((known, item));
                    }
            // The table is static and shared between calls; clearing it here keeps one
            // evaluation's winners from competing in the next.
            strongest.Clear();
            try
            {
                // Each item's rows are added stamped with that item
                if (rows != null)
                    foreach (var group in rows.GroupBy(x => x.item))
                    {
                        target.StampItem = group.Key;
                        target.AddAll(group.Select(x => x.row));
                    }
                // The quiver's rows are stamped with the quiver, or with null when none is worn.
                target.StampItem = quiver;
                Quivers.AddStats(target, quivered);
            }
            finally
            {
                // The stamp is reset even if adding throws, so later additions are never stamped
                // with a worn item.
                target.StampItem = null;
            }
        }

        // An affix counts once per family when it has a once-only row, a
        // shaped row with a cooldown, or a tier that rolls a fixed value.
        public static bool OncePerFamily(GearEnvelope.Affix a)
        {
            // A once-only row alone decides it, before the definition is looked at.
            foreach (var row in a.Mods)
                if (row.Form == (int)Form.OnceForce) return true;
            if (a.Definition != null)
                foreach (var template in a.Definition.Mods)
                    if (template.HasShape && template.Shape.Cooldown > 0) return true;
            var tier = a.Definition?.Tier(a.Tier);
            // A tier whose minimum and maximum are equal rolls a fixed value. A missing definition
            // or tier counts as not once per family.
            return tier != null && Mathf.Approximately(tier.Min, tier.Max);
        }

        // All of the player's gear: the worn items and the rings.
        public static IEnumerable<ItemDrop.ItemData> WornGear(Player p)
        {
            var inv = p ? p.GetInventory() : null;
            if (inv == null) yield break;
            foreach (var item in Worn(inv).Concat(UtilitySlots.Rings(p)).Distinct())
                yield return item;
        }

        #endregion

        #region Effectiveness

        // A ring's affix mods stand at the size the player's effect for
        // the side the affix is attached to gives them; this is that
        // per-ring term, and the caller carries the ring's own
        // percentage on top of it.
        public static float RingAffixEffect(StatSet s, Subject place) =>
            s == null ? 0 : Mathf.Max(-1f, s.Get(Stat.EquipmentAffixEffectPct,
                PassiveTree.Subjects.Of(Subject.Ring, place).Require(Subject.Ring, Subject.None)));

        #endregion

        #region The package

        static bool HasCharacter(ItemDrop.ItemData item)
        {
            var env = GearEnvelope.Of(item);
            if (env == null) return false;
            foreach (var affix in env.Affixes)
                if (affix.Target == LootCatalog.Target.Character) return true;
            return false;
        }

        static void Recompute(Humanoid h, ItemDrop.ItemData item)
        {
            if (h == null || h != Player.m_localPlayer) return;
            // Items with nothing that feeds character stats skip the recompute; an item counts
            // when it has character affixes, a sigil, rolled affixes or implicits.
            if (!HasCharacter(item) && !BossSigils.Has(item) &&
                !LootAffixes.Rolled_(item) && !Implicits.Has(item)) return;
            Progress.Current?.RecomputeStats();
            Effects.Refresh(Player.m_localPlayer);
        }

        #region The critical strike

        // The item behind an attack: the tooltipped item where there is
        // one, otherwise the weapon the player's current attack used, or
        // the held one.
        static ItemDrop.ItemData CritItem(StatSet s)
        {
            if (TooltipItem != null)
                return TooltipItem;
            var p = Player.m_localPlayer;
            // Outside a tooltip, an item is found only for the local player's current stat set;
            // any other set has no item and reads as multiplier 1 and flat 0.
            if (p == null || s == null || s != Progress.Current?.Stats)
                return null;
            // The weapon of an attack in progress wins over the one in hand, so a swap mid-attack
            // still reads the weapon that struck.
            return p.m_currentAttack?.m_weapon ?? p.GetCurrentWeapon();
        }

        // What multiplies the weapon's critical chance: one plus the
        // item's own non-flat rows of it; one where there is no item.
        public static float CritBasis(StatSet s)
        {
            var item = CritItem(s);
            // The item's non-flat sum is clamped at -1 so the multiplier never goes below zero.
            // For example, rows of 0.3 give 1.3, and rows of -1.5 give 0.
            return item == null ? 1 : 1 + Mathf.Max(-1f, LocalForm(item, Stat.CritChance, false));
        }

        // What is added to the weapon's critical chance before the
        // multiplying; none where there is no item.
        public static float CritFlat(StatSet s)
        {
            var item = CritItem(s);
            return item == null ? 0 : LocalForm(item, Stat.CritChance, true);
        }

        // The item whose rows the multiplier is over, for a tooltip's
        // own report.
        public static ItemDrop.ItemData CritWeapon(StatSet s) => CritItem(s);

        // The item's own local rows of the stat read in the named form:
        // the flat rows or the rest, scaled by the item's effectiveness.
        public static float LocalForm(ItemDrop.ItemData item, Stat stat, bool flat)
        {
            var env = GearEnvelope.Of(item);
            if (env == null) return 0;
            float v = 0;
            foreach (var affix in env.Affixes)
            {
                if (affix.Target != LootCatalog.Target.Local) continue;
                foreach (var row in affix.Mods)
                    if (row.Known && row.Stat == (int)stat && row.Form != (int)Form.OnceForce && row.Form == (int)Form.Flat == flat)
                        v += row.Value;
            }
            return v * Effect(item);
        }

        #endregion

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        static class OnEquip
        {
            static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                // Recomputes only when the equip succeeded.
                if (__result) Recompute(__instance, item);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        static class OnUnequip
        {
            /// <summary>
            /// Unequip has no result to check here, so every call reaches the filter in Recompute.
            /// </summary>
            static void Postfix(Humanoid __instance, ItemDrop.ItemData item) => Recompute(__instance, item);
        }

        #endregion
    }
}
