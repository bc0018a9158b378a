using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // The tier an item wears, its look, and the custom-data key it is stored under.

    public static class Rarity
    {
        public const string Key = "pt.rarity";

        public sealed class Style
        {
            public ItemRarity Kind;
            public string Id, Title;
            public Color Name, Label;
            public Color Wash, Rail, RailLow;
            public string Corner, Endcap, Motif, Watermark, Crown, Glow;
            public bool Double, Embers;
            /// <summary>
            /// Localised name, falling back to Title.
            /// </summary>
            public string Shown => L.Id("rarity." + Id, Title);
        }

        /// <summary>
        /// Kept in enum order: Of(ItemRarity) indexes this array by the enum value.
        /// </summary>
        public static readonly Style[] All = {
            new Style { Kind = ItemRarity.Common, Id = "common", Title = "Common",
                Name = Hex("#E9DDAE"), Label = Hex("#9A9179"),
                Wash = Wash("#2A2318", 0.03f), Rail = Hex("#8F8064"), Motif = "common-diamond" },
            new Style { Kind = ItemRarity.Magic, Id = "magic", Title = "Magic",
                Name = Hex("#78C7F4"), Label = Hex("#78C7F4"),
                Wash = Wash("#102B40", 0.1f), Rail = Hex("#6BA9D0"), Endcap = "magic-endcap" },
            new Style { Kind = ItemRarity.Rare, Id = "rare", Title = "Rare",
                Name = Hex("#E7BE55"), Label = Hex("#E7BE55"),
                Wash = Wash("#34260D", 0.1f), Rail = Hex("#E5C36A"), RailLow = Hex("#C99A3B"),
                Double = true, Corner = "rare-corner", Motif = "rare-diamond" },
            new Style { Kind = ItemRarity.Unique, Id = "unique", Title = "Unique",
                Name = Hex("#FF762B"), Label = Hex("#F06B27"),
                Wash = Wash("#3B1508", 0.12f), Rail = Hex("#B84A1B"),
                Corner = "unique-corner", Watermark = "unique-watermark" },
            new Style { Kind = ItemRarity.Legendary, Id = "legendary", Title = "Legendary",
                Name = Hex("#FF2A23"), Label = Hex("#D8191E"),
                Wash = Wash("#0E0202", 0.55f), Rail = Hex("#C3121A"), RailLow = Hex("#140303"),
                Double = true, Embers = true, Endcap = "legendary-endcap",
                Motif = "legendary-crown", Crown = "legendary-crown", Glow = "legendary-diamond-glow" }
        };

        private static UnityEngine.Color Hex(string h)
        {
            // The local function reads h when called, so it sees the trimmed value set on the next
            // line.
            float B(int i) => Convert.ToInt32(h.Substring(i, 2), 16) / 255f;
            h = (h ?? "").TrimStart('#');
            // Any length but 6 or 8 digits gives a fully clear colour instead of throwing.
            if (h.Length != 6 && h.Length != 8) return Color.clear;
            return new Color(B(0), B(2), B(4), h.Length == 8 ? B(6) : 1f);
        }

        private static UnityEngine.Color Wash(string h, float a)
        {
            var c = Hex(h); c.a = a; return c;
        }

        public static Style Of(ItemRarity r) => All[(int)r];

        // A prefab recorded here always drops at its recorded tier, whatever is stamped on the item.

        private static readonly Dictionary<string, ItemRarity> fixedByPrefab = new Dictionary<string, ItemRarity>();
        public static void Fix(string prefab, ItemRarity r) { fixedByPrefab[prefab] = r; }

        public static bool Fixed(ItemDrop.ItemData item, out ItemRarity r)
        {
            r = ItemRarity.Common;
            return item?.m_dropPrefab != null && fixedByPrefab.TryGetValue(item.m_dropPrefab.name, out r);
        }

        // Only unstackable gear can have a tier: jewels always, currency never, weapons only when they deal damage or use a magic skill.

        public static bool CanHave(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            if (item.m_shared.m_maxStackSize > 1) return false;
            if (Jewels.Is(item)) return true;
            if (Runes.IsCurrency(item)) return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    var sk = item.m_shared.m_skillType;
                    // A weapon without a skill, or a fishing rod, never takes a tier.
                    if (sk == Skills.SkillType.Fishing || (int)sk == 0) return false;
                    return item.m_shared.m_damages.GetTotalDamage() > 0 || sk == Skills.SkillType.BloodMagic || sk == Skills.SkillType.ElementalMagic;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        // Trinkets and utility items top out at Magic, everything else at Rare; the higher tiers are only given, never capped to.

        public static ItemRarity MaxFor(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket
                && !Loot.ItemTags.IsUtility(item)) return ItemRarity.Rare;
            return ItemRarity.Magic;
        }

        public static ItemRarity Capped(ItemDrop.ItemData item, ItemRarity r) =>
            (int)r > (int)MaxFor(item) && (int)r < 3 ? MaxFor(item) : r;

        /// <summary>
        /// A fixed tier wins over any stored key; an unknown or missing key reads as Common.
        /// </summary>
        public static ItemRarity Of(ItemDrop.ItemData item)
        {
            if (Fixed(item, out var r)) return r;
            if (!CanHave(item)) return ItemRarity.Common;
            string id = null; item?.m_customData?.TryGetValue(Key, out id);
            if (string.IsNullOrEmpty(id)) return ItemRarity.Common;
            foreach (var s in All) if (s.Id == id) return s.Kind;
            return ItemRarity.Common;
        }

        public static void Set(ItemDrop.ItemData item, ItemRarity r)
        {
            // Fixed prefabs and items that cannot hold a tier are left as they are.
            if (item == null || Fixed(item, out _) || !CanHave(item)) return;
            item.m_customData = item.m_customData ?? new Dictionary<string, string>();
            if (r == ItemRarity.Common) item.m_customData.Remove(Key);  // Common is stored as no key at all
            else item.m_customData[Key] = Of(r).Id;
        }

        // The tier words a chat command lists, and what a word parses to. Matching is also on the stem, so a shortened word still lands the same tier.

        public static string Words()
        {
            var sb = new StringBuilder();
            foreach (var s in All) { if (sb.Length > 0) sb.Append(", "); sb.Append(s.Shown.ToLowerInvariant()); }
            return sb.ToString();
        }
        public static bool Parse(string word, out ItemRarity rarity)
        {
            rarity = ItemRarity.Common;
            if (string.IsNullOrEmpty(word)) return false;
            var w = word.Trim().ToLowerInvariant();
            foreach (var s in All)
            {
                var shown = s.Shown.ToLowerInvariant();
                // Names over five letters drop two letters for the stem: with "legendary" the stem
                // is "legenda", so "legend" matches through the id and "legendar" through the
                // stem.
                var stem = shown.Length > 5 ? shown.Substring(0, shown.Length - 2) : shown;
                // The first tier in array order that matches wins.
                if (w == s.Id || w == shown || w.StartsWith(s.Id) || (stem.Length >= 4 && w.StartsWith(stem))) { rarity = s.Kind; return true; }
            }
            return false;
        }
    }
}
