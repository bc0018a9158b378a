using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using PassiveTree;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gems;
using PassiveTree.Loot;

namespace Selnotix.Api
{
    /// <summary>What Path of Selnotix hangs above an item: its rarity, the affixes it
    /// carries, what kind of thing it is, and whether the plain tooltip may be trusted.
    ///
    /// <para>Everything here is a fact about an item that already exists. Reading it
    /// changes nothing, takes nothing, and costs nothing — so a mod that never calls
    /// this class is exactly as it was.</para></summary>
    public static class Items
    {
        /// <summary>The rarity an item is made of (what the box is coloured by), or
        /// Common for an item that cannot carry one.</summary>
        public static Rarity RarityOf(ItemDrop.ItemData item) =>
            item == null ? Rarity.Common : (Rarity)PassiveTree.Rarity.Of(item);

        /// <summary>"Rare" and so on, ready to show. Goes through the same translation
        /// file the tooltip uses, so it reads in the player's language too.</summary>
        public static string RarityTitle(Rarity r) => PassiveTree.Rarity.Of((ItemRarity)r).Shown;

        /// <summary>The name colour for a rarity.</summary>
        public static Color RarityNameColor(Rarity r) => PassiveTree.Rarity.Of((ItemRarity)r).Name;

        /// <summary>The border colour for a rarity.</summary>
        public static Color RarityFrameColor(Rarity r) => PassiveTree.Rarity.Of((ItemRarity)r).Rail;

        /// <summary>Only one mod may colour rarity frames at a time.</summary>
        public static void HostRarityFrames(System.String owner) => Pov.SetHost("rarity", owner);

        /// <summary>Who colours rarity frames, or null when nobody claims them.</summary>
        public static string RarityFramesHostedBy => Pov.HostOf("rarity");

        /// <summary>A number that changes exactly when this item's visible affixes change.
        /// A cache keyed on it notices a reroll; one keyed on the object does not, because
        /// the object does not change.</summary>
        public static int Signature(ItemDrop.ItemData item)
        {
            // A null item or one with no custom data has signature 0, the same as an item whose
            // data holds none of the three prefixes.
            if (item?.m_customData == null) return 0;
            var h = 17;
            // Keys are walked in ordinal order so the result does not depend on the dictionary's
            // enumeration order; only the three prefixes count, so other mods' keys never change
            // it.
            foreach (var kv in item.m_customData.OrderBy(k => k.Key, StringComparer.Ordinal))
                if (kv.Key.StartsWith("pt.", StringComparison.Ordinal)
                    || kv.Key.StartsWith("PathOfSelnotix.", StringComparison.Ordinal)
                    || kv.Key.StartsWith("selnotix.", StringComparison.Ordinal))
                    h = h * 31 + kv.Key.GetHashCode() * 7 + (kv.Value?.GetHashCode() ?? 0);
            // The arithmetic is unchecked int, so it wraps on overflow instead of throwing; equal
            // signatures are likely for equal affixes but not a proof of them.
            return h;
        }

        /// <summary>What sort of thing this is, as a fixed word.</summary>
        public static string Kind(ItemDrop.ItemData item)
        {
            if (item == null) return "other";
            // Order matters: the first test that matches wins, so a map or gem is never reported
            // as "gear" even when a rarity could apply to it.
            if (TreasureMaps.IsMap(item))          return "treasure-map";
            if (HallMapItems.IsRoom(item))         return "hall-room";
            if (HallMapItems.IsMapLook(item))      return "hall-map";
            if (GemItems.IsGem(item))              return "gem";
            if (GemItems.IsUncut(item))            return "uncut-gem";
            if (Jewels.IsSpecial(item))            return "jewel";
            if (PassiveTree.Runes.Of(item) != null) return "rune";
            if (PassiveTree.Rarity.CanHave(item))  return "gear";
            return "other";
        }

        /// <summary>What a map says it is, or null for something that is not a map.</summary>
        public static TreasureMapInfo TreasureMap(ItemDrop.ItemData item)
        {
            if (!TreasureMaps.IsMap(item)) return null;
            return new TreasureMapInfo {
                Kind  = TreasureMaps.KindOf(item) ?? "",
                Biome = TreasureMaps.BiomeOf(item).ToString(),
                Level = TreasureMaps.LevelOf(item),
                Read  = TreasureMaps.IsRead(item)
            };
        }

        /// <summary>How many affixes of a kind this rarity may carry — the number a
        /// crafting mod needs to know before it offers one more.</summary>
        public static int AffixLimit(Rarity rarity, AffixPlace place)
        {
            // Ensure runs before Capacity, so a call made before the catalog has loaded still gets
            // a real number.
            LootCatalog.Ensure();
            return place == AffixPlace.Unique
                ? 0   // uniques carry no generated affixes
                : LootRoller.Capacity((ItemRarity)rarity,
                    place == AffixPlace.Prefix ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix);
        }

        /// <summary>True when the item has been Corrupted — permanent, nothing undoes it.</summary>
        public static bool IsCorrupted(ItemDrop.ItemData item) => item != null && ItemCorruption.Is(item);

        /// <summary>True once a Scroll of Wisdom has rewritten the item.</summary>
        public static bool IsIdentified(ItemDrop.ItemData item) => item != null && !Identify.Unidentified(item);

        /// <summary>The item level, or 0 when no envelope is recorded.</summary>
        public static int ItemLevel(ItemDrop.ItemData item) =>
            item == null ? 0 : GearEnvelope.Of(item)?.ItemLevel ?? 0;

        /// <summary>True when this is a Path of Selnotix jewel.</summary>
        public static bool IsJewel(ItemDrop.ItemData item) => item != null && Jewels.Is(item);

        // Numbers the way the tooltip writes them. Invariant on purpose: "12,5" on a
        // Swedish or German client would read to another mod as the wrong value entirely,
        // and a value is a thing two mods must agree on to the character.
        private static string Num(float v)
        {
            // Values within 0.001 of a whole number print without decimals, so 12.0004 shows as
            // "12" while 12.5 shows as "12.5".
            if (Mathf.Abs(v - Mathf.Round(v)) < 0.001f) return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // One drawn modifier as a stat record.
        private static AffixStat StatOf(Mod m) => new AffixStat {
            Stat     = m.Key.ToString(),
            Form     = m.Form.ToString(),
            Value    = m.Value,
            Subjects = m.Overs != null ? m.Overs.Select(s => s.ToString()).ToList() : new List<string>()
        };

        /// <summary>The affixes an item carries — what was actually drawn, described
        /// the same way the tooltip draws them.
        ///
        /// <para>A Scroll of Wisdom rewrites the recorded value, so the numbers here are
        /// what the item does, not what its definition says a new one would roll. That
        /// is what a buyer wants, and it is what the tooltip shows.</para></summary>
        public static IReadOnlyList<AffixInfo> Affixes(ItemDrop.ItemData item)
        {
            var list = new List<AffixInfo>();
            // An unidentified item reports no affixes at all, not even uniques, so nothing leaks
            // before the Scroll of Wisdom.
            if (item == null || Identify.Unidentified(item)) return list;
            var env = GearEnvelope.Of(item);
            if (env != null)
            {
                var tags = ItemTags.Of(item);
                // Prefixes are all listed before suffixes, whatever order the envelope stores them
                // in.
                foreach (LootCatalog.Place place in new[] { LootCatalog.Place.Prefix, LootCatalog.Place.Suffix })
                    foreach (var a in env.Affixes)
                    {
                        if (a.Place != place) continue;
                        var def  = a.Definition;
                        var tier = def?.Tier(a.Tier);
                        var mult = LootRoller.MultFor(def, tags);
                        var mods = new List<Mod>();
                        for (int i = 0; i < a.Mods.Count; i++)
                            if (a.Mods[i].Known) mods.Add(a.ModAt(i));
                        // The first mod's roll stands for the whole affix; an affix with no mods
                        // reports 0.
                        float rolled = a.Mods.Count > 0 ? a.Mods[0].Rolled : 0f;
                        // Without a definition the raw id is shown; AutoText joins each mod's own
                        // wording; otherwise the single rolled value fills the definition's
                        // format.
                        var text = def == null ? a.Def
                            : def.AutoText ? string.Join(", ", mods.Select(StatText.DescribeMod).ToArray())
                            : string.Format(def.Shown, Num(rolled));
                        list.Add(new AffixInfo
                        {
                            Id     = a.Def,
                            Place  = place == LootCatalog.Place.Prefix ? AffixPlace.Prefix : AffixPlace.Suffix,
                            Tier   = a.Tier ?? "",
                            Value  = rolled,
                            Min    = tier != null ? LootRoller.Final(tier.Min, mult, tier.Step) : rolled,
                            Max    = tier != null ? LootRoller.Final(tier.Max, mult, tier.Step) : rolled,
                            Text   = text,
                            Local  = a.Target != LootCatalog.Target.Character,
                            Stats  = mods.Select(StatOf).ToList()
                        });
                    }
            }
            // Unique rolls come after the generated affixes, carry an empty tier and always count
            // as character-wide.
            foreach (var roll in LootAffixes.Of(item))
            {
                var def = roll.Def;
                if (def == null) continue;
                // Only the first tier gives the range, and a tier with Max not above Min is
                // treated as fixed, reporting the roll as both ends.
                var tier = def.Tiers != null && def.Tiers.Length > 0 ? def.Tiers[0] : null;
                var stats = new List<AffixStat>();
                if (def.ModRef) stats.Add(StatOf(LootAffixes.ModOf(roll)));
                list.Add(new AffixInfo
                {
                    Id = def.Id, Place = AffixPlace.Unique, Tier = "",
                    Value = roll.Value,
                    Min = tier != null && tier.Max > tier.Min ? tier.Min : roll.Value,
                    Max = tier != null && tier.Max > tier.Min ? tier.Max : roll.Value,
                    Text = def.Line(roll, false), Local = false, Stats = stats
                });
            }
            return list;
        }

        /// <summary>The implicits an item carries — the values that were drawn onto it,
        /// not what its base line says a fresh one would roll.</summary>
        public static IReadOnlyList<ImplicitInfo> Implicits(ItemDrop.ItemData item)
        {
            var list = new List<ImplicitInfo>();
            if (item == null || !PassiveTree.Implicits.Has(item)) return list;
            var ranges = PassiveTree.Implicits.Ranges(item);
            foreach (var (def, value) in PassiveTree.Implicits.Of(item))
            {
                // An implicit with no recorded range keeps the default span, so Min and Max read
                // 0.
                ranges.TryGetValue(def.Id, out var span);
                list.Add(new ImplicitInfo {
                    Id = def.Id, Value = value, Min = span.Item1, Max = span.Item2,
                    Text = PassiveTree.Implicits.Line(def, value)
                });
            }
            return list;
        }

        /// <summary>The sockets an item was rolled with, in order.</summary>
        public static IReadOnlyList<SocketInfo> Sockets(ItemDrop.ItemData item)
        {
            var list = new List<SocketInfo>();
            if (item == null) return list;
            string kinds   = ItemSockets.Kinds(item);
            var    contents = ItemSockets.Contents(item);
            for (int i = 0; i < kinds.Length; i++)
            {
                list.Add(new SocketInfo {
                    Kind  = kinds[i] == 'c' ? "corrupted" : kinds[i] == 'd' ? "divine" : "runic",
                    Sigil = i < contents.Length && !string.IsNullOrEmpty(contents[i]) ? contents[i] : null
                });
            }
            return list;
        }

        /// <summary>The influences stamped on an item, by their stable ids.</summary>
        public static IReadOnlyList<string> Influences(ItemDrop.ItemData item)
        {
            if (item == null) return new List<string>();
            return PassiveTree.Influences.Of(item).Select(d => d.Id).ToList();
        }
    }

    /// <summary>How one affix ended up shown, with its parts kept apart — what the
    /// tooltip itself needs, and what <see cref="Tooltip.Describe"/> does not.</summary>
    public sealed class AffixRow
    {
        public string Name { get; }
        public string Effect { get; }
        public Color Tint { get; }
        public Sprite Socket { get; }
        public bool EmptySocket { get; }
        public bool Warning { get; }

        internal AffixRow(string name, string effect, Color tint, Sprite socket, bool empty, bool warn)
        {
            Name = name; Effect = effect; Tint = tint; Socket = socket; EmptySocket = empty; Warning = warn;
        }
    }

    /// <summary>The tooltip Path of Selnotix draws, for a mod that wants the same box.</summary>
    public static class Tooltip
    {
        /// <summary>The same text the tooltip draws, plus how each rolled affix ended
        /// up described — kept apart, because gluing them together makes the tooltip
        /// unreadable to the mod that parses it.</summary>
        public static string Describe(ItemDrop.ItemData item,
            out IReadOnlyList<AffixRow> affixes)
        {
            var rows = new List<AffixRow>();
            // The out list is assigned before any early return, so callers always get a list,
            // empty on null or failure.
            affixes = rows;
            if (item == null) return "";
            // A throw while building the tooltip yields empty text, and rows added before the
            // throw stay in the list.
            try { return PassiveTree.UI.ItemTooltip.ApiDescribe(item, rows); }
            catch { return ""; }
        }

        /// <summary>The implicits a tooltip draws, each already shaped into the box's own
        /// row wording. Empty when the item has none or they cannot be read.</summary>
        public static IReadOnlyList<AffixRow> Implicits(ItemDrop.ItemData item)
        {
            var rows = new List<AffixRow>();
            if (item == null) return rows;
            // Rows added before a throw are kept; the call itself never throws.
            try { PassiveTree.UI.ItemTooltip.ApiImplicits(item, rows); }
            catch { }
            return rows;
        }
    }

    /// <summary>What a treasure map says about itself.</summary>
    public sealed class TreasureMapInfo
    {
        public string Kind { get; internal set; }
        public string Biome { get; internal set; }
        public int Level { get; internal set; }
        public bool Read { get; internal set; }
    }
}
