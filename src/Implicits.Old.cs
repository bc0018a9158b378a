using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using PassiveTree.Encounters.HallMaps;

namespace PassiveTree
{
    /// <summary>
    /// Bases that always carry a stat on top of their random mods. Rolled values live in the
    /// item's customData.
    /// </summary>
    public static class Implicits
    {
        /// <summary>
        /// Custom data key holding the rolled values, stored as "id:value" pairs joined by commas,
        /// e.g. "food:2,carry:15".
        /// </summary>
        public const string Key = "pt.implicit";
        /// <summary>
        /// Counts how many stacks had their stored rolls cleared by Settle.
        /// </summary>
        internal static int Settled;
        public const string QaMuteKey = "pt.qa.noimplicit";
        internal static bool QaMuteOn;

        /// <summary>
        /// Carry weight comes from the base's equip status effect, rounded, so it is read off the
        /// item rather than rolled; 0 when there is no such effect.
        /// </summary>
        public static int EquipCarryWeight(ItemDrop.ItemData item)
        {
            if ((item?.m_shared?.m_equipStatusEffect) is not SE_Stats se) return 0;
            return Mathf.RoundToInt(se.m_addMaxCarryWeight);
        }

        public sealed class Def
        {
            public string Id;
            public int Min;
            public int Max;
            /// <summary>The line the player reads. {0} is the value.</summary>
            public string Text;
            /// <summary>Read from the item and shown instead of a rolled value.</summary>
            public Func<ItemDrop.ItemData, int> Shown;
            /// <summary>The mod a value grants.</summary>
            public Func<int, Mod> Grants;
            /// <summary>For grants that are more than one single-value mod, like resistances.</summary>
            public Func<int, Mod[]> GrantsMany;
        }

        public static readonly Def Food = new() { Id = "food", Text = "+{0} food slots" };
        public static readonly Def Potion = new() { Id = "potion", Text = "+{0} potion slots" };

        public static readonly Def CarryWeight = new() { Id = "carry", Text = "+{0} carry weight",
            Shown = EquipCarryWeight };

        /// <summary>
        /// Per prefab name, each implicit with its raw span; Register keeps at most one entry per
        /// Def.Id.
        /// </summary>
        private static readonly Dictionary<string, List<(Def def, int min, int max)>> bases =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Cache from shared data to prefab name, filled by KeyOf; entries are never removed.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, string> bySharedData = new();

        /// <summary>
        /// Shown implicits take their value from the item, so the span is left at 0-0.
        /// </summary>
        public static void RegisterShown(string prefab, Def def) => Register(prefab, def, 0, 0);

        /// <summary>Copies the donor base's implicits onto another prefab.</summary>
        public static void Inherit(string prefab, string donor)
        {
            // The Touch calls make each group register its bases before the table is read; every
            // public reader repeats them for the same reason.
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            // A donor with no implicits leaves the prefab unchanged.
            if (donor == null || !bases.TryGetValue(donor, out var have)) return;
            foreach (var (def, min, max) in have) Register(prefab, def, min, max);
        }

        public static void Register(string prefab, Def def, int min, int max)
        {
            if (!bases.TryGetValue(prefab, out var items))
                bases[prefab] = items = new List<(Def, int, int)>();
            // Registering the same Id again replaces the earlier span instead of adding a second
            // row.
            items.RemoveAll(x => x.def.Id == def.Id);
            items.Add((def, min, max));
        }

        /// <summary>A stackable base uses the middle of its span as its single value.</summary>
        public static (int lo, int hi) Span(ItemDrop.ItemData item, int min, int max)
        {
            // Stacks merge items, so every item in one must share a value; a span like 3-6 gives
            // (3+6+1)/2 = 5, rounding the middle up.
            if (max <= min || !StackRules.Stackable(item)) return (min, max);
            int mid = (min + max + 1) / 2;
            return (mid, mid);
        }

        /// <summary>
        /// Clears the stored rolls of a stackable base, which always uses the middle of its span.
        /// Returns whether anything was removed.
        /// </summary>
        public static bool Settle(ItemDrop.ItemData item)
        {
            // Only a real stack with stored rolls has anything to clear.
            if (!StackRules.Stackable(item) || item.m_dropPrefab == null
                || item.m_customData == null || !item.m_customData.ContainsKey(Key)) return false;
            if (IsTemplate(item)) return false;
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            // Corrupted items keep their data, and a prefab with no implicits is left alone.
            if (ItemCorruption.Overwrites(item) || !bases.ContainsKey(item.m_dropPrefab.name)) return false;
            item.m_customData.Remove(Key);
            Settled++;
            return true;
        }

        /// <summary>True when the item's base has implicits registered.</summary>
        public static bool Has(ItemDrop.ItemData item)
        {
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            return KeyOf(item) is { } k && bases.ContainsKey(k);
        }

        /// <summary>
        /// Returns null when the base cannot be found, which every caller treats as having no
        /// implicits.
        /// </summary>
        private static string KeyOf(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            // The prefab a dropped stack still points at.
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            if (item.m_shared == null) return null;
            // Otherwise the base is found by matching shared data against the registered
            // prefabs, and cached once found.
            if (bySharedData.TryGetValue(item.m_shared, out var cached)) return cached;
            string found = null;
            var db = ObjectDB.instance;
            // Without an ObjectDB nothing can be matched and nothing is cached, so a later call
            // tries again.
            if (db != null)
                foreach (var prefab in bases.Keys)
                    if (db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() is { } d
                        && ReferenceEquals(d.m_itemData.m_shared, item.m_shared)) { found = prefab; break; }
            if (found != null) bySharedData[item.m_shared] = found;
            return found;
        }

        private static bool Muted(ItemDrop.ItemData item) =>
            QaMuteOn && item?.m_customData != null && item.m_customData.ContainsKey(QaMuteKey);

        /// <summary>Items shown as previews, treated as templates.</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, object> previews = new();

        /// <summary>Marks an item as a preview, so it is treated as a template.</summary>
        public static void MarkPreview(ItemDrop.ItemData item)
        {
            if (item == null) return;
            // Removed first because ConditionalWeakTable.Add throws on a key already present.
            previews.Remove(item);
            previews.Add(item, previews);
        }

        /// <summary>
        /// The implicits the item has, with their values. A non-stackable real item rolls and
        /// stores any value it is still missing.
        /// </summary>
        public static List<(Def def, int value)> Of(ItemDrop.ItemData item)
        {
            var o = new List<(Def, int)>();
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            // Corrupted or muted items report no implicits.
            if (ItemCorruption.Overwrites(item) || Muted(item)) return o;
            string key = KeyOf(item);
            if (key == null || !bases.TryGetValue(key, out var have)) return o;
            var d = Read(item);
            bool template = IsTemplate(item);
            bool changed = false;
            foreach (var (def, min, max) in have)
            {
                if (def.Shown != null)
                {
                    int shown = def.Shown(item);
                    if (shown != 0) o.Add((def, shown));
                    continue;
                }
                var (lo, hi) = Span(item, min, max);
                if (!d.TryGetValue(def.Id, out int v))
                {
                    // Templates and stacks show the low end of the span and never write a roll;
                    // for a stack the span is already the single middle value.
                    if (template || StackRules.Stackable(item)) v = lo;
                    else
                    {
                        // Range's upper bound is exclusive for ints, hence hi + 1.
                        v = lo >= hi ? lo : UnityEngine.Random.Range(lo, hi + 1);
                        d[def.Id] = v;
                        changed = true;
                    }
                }
                // Clamped so a value stored under an older span stays inside the current one.
                o.Add((def, Mathf.Clamp(v, lo, hi)));
            }
            // Written only when a value was rolled, so reading an item that is already rolled
            // leaves its customData alone.
            if (changed) Write(item, d);
            return o;
        }

        /// <summary>The text line for an implicit at a given value.</summary>
        public static string Line(Def def, int value)
            => Line(def, value.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// The catalog entry for "implicit.&lt;id&gt;" overrides the default text and must keep the
        /// {0} placeholder.
        /// </summary>
        public static string Line(Def def, string shown)
            => string.Format(L.Id("implicit." + def.Id, def.Text), shown);

        public static List<(Def def, int min, int max, int value, bool ranged)> Rows(ItemDrop.ItemData item)
        {
            var loaded = new List<(Def, int, int, int, bool)>();
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            // Corrupted or muted items show no implicits, matching Of.
            if (ItemCorruption.Overwrites(item) || Muted(item)) return loaded;
            string key = KeyOf(item);
            if (key == null || !bases.TryGetValue(key, out var have)) return loaded;
            // Template rows show the span; a real item shows what it rolled.
            bool template = IsTemplate(item);
            // Reading a real item here runs Of, which may roll and store its missing values.
            var ranges = template ? null : Of(item);
            foreach (var (def, min, max) in have)
            {
                if (def.Shown != null)
                {
                    int shown = def.Shown(item);
                    // Shown values go out as a one-value span marked ranged.
                    if (shown != 0) loaded.Add((def, shown, shown, shown, true));
                    continue;
                }
                var (lo, hi) = Span(item, min, max);
                int v = lo;
                if (ranges != null)
                    foreach (var (d, x) in ranges)
                        if (d.Id == def.Id) v = x;
                loaded.Add((def, lo, hi, v, !template));
            }
            return loaded;
        }

        /// <summary>The span shown for a ranged value, empty where there is only one value.</summary>
        public static string Range(int min, int max) =>
            min < max ? "(" + min.ToString(CultureInfo.InvariantCulture) + "-" + max.ToString(CultureInfo.InvariantCulture) + ")" : "";

        /// <summary>True when a stat on the base has a real range to reroll over, or a room implicit is rerollable.</summary>
        public static bool Rerollable(ItemDrop.ItemData item)
        {
            // Room implicits are checked first and may be rerollable even when the base has none.
            if (RoomImplicit.Rerollable(item)) return true;
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            if (item?.m_dropPrefab == null || ItemCorruption.Overwrites(item)
                || !bases.TryGetValue(item.m_dropPrefab.name, out var have)) return false;
            foreach (var (def, min, max) in have)
            {
                if (def.Shown != null) continue;
                var (lo, hi) = Span(item, min, max);
                // Stacks always collapse to one value, so they never count as rerollable.
                if (hi > lo) return true;
            }
            return false;
        }

        /// <summary>Rolls a fresh value for each implicit, whether or not it had one.</summary>
        public static void Reroll(ItemDrop.ItemData item, System.Random rng)
        {
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            // Stacks are skipped so every item in one keeps the same middle value.
            if (item?.m_dropPrefab == null || StackRules.Stackable(item)
                || !bases.TryGetValue(item.m_dropPrefab.name, out var have)) return;
            var d = Read(item);
            bool changed = false;
            foreach (var (def, min, max) in have)
            {
                var (lo, hi) = Span(item, min, max);
                if (def.Shown != null) continue;
                // Next's upper bound is exclusive, hence hi + 1.
                d[def.Id] = lo >= hi ? lo : rng.Next(lo, hi + 1);
                changed = true;
            }
            if (changed) Write(item, d);
        }

        /// <summary>Rolls the values a non-stackable base does not have yet.</summary>
        public static void Roll(ItemDrop.ItemData item, System.Random rng)
        {
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            if (item?.m_dropPrefab == null || StackRules.Stackable(item)
                || !bases.TryGetValue(item.m_dropPrefab.name, out var have)) return;
            var d = Read(item);
            bool changed = false;
            foreach (var (def, min, max) in have)
            {
                var (lo, hi) = Span(item, min, max);
                // Values already stored are kept; only missing Ids are rolled.
                if (def.Shown == null && !d.ContainsKey(def.Id))
                {
                    d[def.Id] = lo >= hi ? lo : rng.Next(lo, hi + 1);
                    changed = true;
                }
            }
            if (changed) Write(item, d);
        }

        /// <summary>Each implicit's span, taken for the item itself.</summary>
        public static Dictionary<string, (int lo, int hi)> Ranges(ItemDrop.ItemData item)
        {
            var o = new Dictionary<string, (int, int)>();
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            // Unlike Of, corruption and muting are ignored here, so the spans are still returned.
            string key = KeyOf(item);
            if (key != null && bases.TryGetValue(key, out var have))
                foreach (var (def, min, max) in have)
                    o[def.Id] = Span(item, min, max);
            return o;
        }

        /// <summary>What an implicit's value grants, as mods: one number, or every resistance it stands in for.</summary>
        public static List<Mod> Mods(ItemDrop.ItemData item)
        {
            var res = new List<Mod>();
            foreach (var (def, v) in Of(item))
            {
                // A zero value grants nothing.
                if (v == 0) continue;
                if (def.Grants != null) res.Add(def.Grants(v));
                if (def.GrantsMany != null) res.AddRange(def.GrantsMany(v));
            }
            return res;
        }

        /// <summary>
        /// The mods granted by the stored values, clamped to the current span; a value not
        /// stored counts as the low end. Nothing is rolled here.
        /// </summary>
        public static List<Mod> StoredMods(ItemDrop.ItemData item)
        {
            var res = new List<Mod>();
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            if (ItemCorruption.Overwrites(item) || Muted(item)) return res;
            string key = KeyOf(item);
            if (key == null || !bases.TryGetValue(key, out var have)) return res;
            var d = Read(item);
            foreach (var (def, min, max) in have)
            {
                if (def.Grants == null && def.GrantsMany == null) continue;
                if (def.Shown != null) continue;
                var (lo, hi) = Span(item, min, max);
                // A stored value outside the current span is clamped to it; an Id with nothing
                // stored counts as lo.
                int v = d.TryGetValue(def.Id, out int x) ? Mathf.Clamp(x, lo, hi) : lo;
                if (v != 0) Add(res, def, v);
            }
            return res;
        }

        /// <summary>What an implicit gives, either one mod or several (one per resistance).</summary>
        private static void Add(List<Mod> res, Def def, int v)
        {
            if (def.Grants != null) res.Add(def.Grants(v));
            if (def.GrantsMany != null) res.AddRange(def.GrantsMany(v));
        }

        /// <summary>The value of one implicit on the item, 0 where it has none.</summary>
        public static int Value(ItemDrop.ItemData item, Def def)
        {
            foreach (var (d, v) in Of(item)) if (d.Id == def.Id) return v;
            return 0;
        }

        /// <summary>True for a preview, an item without a prefab, or the prefab's own item.</summary>
        private static bool IsTemplate(ItemDrop.ItemData item)
        {
            if (previews.TryGetValue(item, out _)) return true;
            // An item without a drop prefab is treated as a template, so it shows spans and never
            // has values written.
            if (item.m_dropPrefab == null) return true;
            var prefab = item.m_dropPrefab?.GetComponent<ItemDrop>();
            // The prefab's own ItemData is the template every real item is copied from.
            return prefab != null && ReferenceEquals(prefab.m_itemData, item);
        }

        private static Dictionary<string, int> Read(ItemDrop.ItemData item)
        {
            var d = new Dictionary<string, int>(StringComparer.Ordinal);
            if (item.m_customData == null || !item.m_customData.TryGetValue(Key, out string v)
                || string.IsNullOrEmpty(v)) return d;
            foreach (string part in v.Split(','))
            {
                int c = part.IndexOf(':');
                // Pairs with no name or a value that is not an integer are dropped; a repeated
                // name keeps the last value.
                if (c > 0 && int.TryParse(part.Substring(c + 1), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int x))
                    d[part.Substring(0, c)] = x;
            }
            return d;
        }

        private static void Write(ItemDrop.ItemData item, Dictionary<string, int> d)
        {
            // Rewrites the whole key from the dictionary, which replaces any pairs Read dropped.
            item.m_customData ??= new();
            var parts = new List<string>();
            foreach (var kv in d) parts.Add(kv.Key + ":" + kv.Value.ToString(CultureInfo.InvariantCulture));
            item.m_customData[Key] = string.Join(",", parts);
        }
    }
}
