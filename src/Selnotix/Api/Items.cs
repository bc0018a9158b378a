/*
 * Answers other mods' questions about gear by reading an item's custom data through the loot
 * system's helpers and turning it into the public Selnotix.Api types: rarity, kind, affixes,
 * implicits, sockets and influences. The queries keep no state. Each builds a fresh result and
 * falls back to an empty list, 0, "other" or null for a null item. Register works in two stages:
 * Check validates the whole base and builds its implicit definitions, and only when every step
 * passes does Register write into the shared registries (weapon kinds, gem options, craft levels,
 * the no-drop set and implicit tables).
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Selnotix.Api;
using PassiveTree;
using PassiveTree.Encounters;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;
using static PassiveTree.Plugin;

namespace Selnotix.Api
{
    /// <summary>Queries about gear.</summary>
    public static class Items
    {
        /// <summary>An item's rarity tier. Anything but Path of Selnotix gear reads as Common.</summary>
        public static Rarity RarityOf(ItemDrop.ItemData item) => item != null
            ? (Rarity)PassiveTree.Rarity.Of(item) : Rarity.Common;

        /// <summary>The display name of a tier.</summary>
        public static string RarityTitle(Rarity r) => PassiveTree.Rarity.Of((PassiveTree.ItemRarity)r).Shown;

        /// <summary>The name colour of a tier.</summary>
        public static Color RarityNameColor(Rarity r) => PassiveTree.Rarity.Of((PassiveTree.ItemRarity)r).Name;

        /// <summary>The panel FRAME colour of a tier.</summary>
        public static Color RarityFrameColor(Rarity r) => PassiveTree.Rarity.Of((PassiveTree.ItemRarity)r).Rail;

        /// <summary>Host the item rarity frames. <paramref name="owner"/> is your mod's GUID.</summary>
        public static void HostRarityFrames(string owner) => Pov.SetHost("rarity", owner);

        /// <summary>The GUID hosting the item frames this session.</summary>
        public static string RarityFramesHostedBy => Pov.HostOf("rarity");

        /// <summary>A hash of the item's Path of Selnotix custom data (0 when it has none). Only
        /// keys with the mod's own prefixes are hashed, in ordinal key order. Not stable across
        /// runtimes because it hashes the key strings.</summary>
        public static int Signature(ItemDrop.ItemData item)
        {
            // No custom data at all gives 0. An item whose custom data holds none of the prefixed
            // keys still returns the seed 17.
            if (item?.m_customData == null) return 0;
            int h = 17;
            // Sorting by ordinal key makes the result independent of dictionary enumeration order,
            // so two items with the same prefixed entries hash alike.
            foreach (var kv in item.m_customData.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                // Keys under other prefixes are skipped, so another mod's data never changes the
                // signature.
                if (!(kv.Key.StartsWith("pt.", StringComparison.Ordinal) ||
                      kv.Key.StartsWith("PathOfSelnotix.", StringComparison.Ordinal) ||
                      kv.Key.StartsWith("selnotix.", StringComparison.Ordinal))) continue;
                // Each step multiplies the running hash by 31 and adds the key hash times 7 plus
                // the value hash. A null value adds 0. C# arithmetic is unchecked unless the build
                // says otherwise, so overflow wraps instead of throwing.
                h = h * 31 + kv.Key.GetHashCode() * 7 + (kv.Value?.GetHashCode() ?? 0);
            }
            return h;
        }

        /// <summary>What kind of item this is: treasure-map, hall-room, hall-map, gem, uncut-gem,
        /// jewel, rune, gear or other.</summary>
        public static string Kind(ItemDrop.ItemData item)
        {
            if (item == null) return "other";
            // The tests run in a fixed order and the first match wins, so an item passing several
            // tests gets the earlier kind.
            if (TreasureMaps.IsMap(item)) return "treasure-map";
            if (PassiveTree.Encounters.HallMaps.HallMapItems.IsRoom(item)) return "hall-room";
            if (PassiveTree.Encounters.HallMaps.HallMapItems.IsMapLook(item)) return "hall-map";
            if (GemItems.IsGem(item)) return "gem";
            if (GemItems.IsUncut(item)) return "uncut-gem";
            if (Jewels.IsSpecial(item)) return "jewel";
            if (PassiveTree.Runes.Of(item) != null) return "rune";
            // An item that matched nothing above counts as gear only when it can carry a rarity.
            return PassiveTree.Rarity.CanHave(item) ? "gear" : "other";
        }

        /// <summary>What a treasure map leads to -- <see cref="TreasureMapInfo"/>. Null for
        /// anything but a map.</summary>
        public static TreasureMapInfo TreasureMap(ItemDrop.ItemData item)
        {
            // Anything that is not a map gets null, not an empty info object.
            if (!TreasureMaps.IsMap(item)) return null;
            // A missing kind becomes an empty string, and the biome is given by its enum name.
            return new TreasureMapInfo
            {
                Kind = TreasureMaps.KindOf(item) ?? "",
                Biome = TreasureMaps.BiomeOf(item).ToString(),
                Level = TreasureMaps.LevelOf(item),
                Read = TreasureMaps.IsRead(item),
            };
        }

        /// <summary>How many explicit affixes a tier holds in an affix place (0 for Unique).</summary>
        public static int AffixLimit(Rarity rarity, AffixPlace place)
        {
            // Unique short-circuits to 0. Any place other than Prefix, Reflected included, is
            // sized as a Suffix, because the ternary maps only Prefix to Prefix.
            LootCatalog.Ensure();
            return place == AffixPlace.Unique
                ? 0
                : LootRoller.Capacity((PassiveTree.ItemRarity)rarity,
                    place == AffixPlace.Prefix ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix);
        }

        /// <summary>Whether the item is corrupted.</summary>
        public static bool IsCorrupted(ItemDrop.ItemData item) => item != null && ItemCorruption.Is(item);

        /// <summary>Whether the item has been identified. <see cref="Affixes"/> comes back empty
        /// until it is.</summary>
        public static bool IsIdentified(ItemDrop.ItemData item) =>
            item != null && !Identify.Unidentified(item);

        /// <summary>The item level an item rolled with; 0 when unknown.</summary>
        public static int ItemLevel(ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            return GearEnvelope.Of(item)?.ItemLevel ?? 0;
        }

        /// <summary>Is this a Path of Selnotix jewel?</summary>
        public static bool IsJewel(ItemDrop.ItemData item) => item != null && Jewels.Is(item);

        /// <summary>Readout numbers: a whole integer when it is one, else 2 places.</summary>
        private static string Num(float v) => Mathf.Abs(v - Mathf.Round(v)) < 0.001f
            ? Mathf.RoundToInt(v).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts a mod into the public stat shape: enum values become their names and a null
        /// subject array becomes an empty list.
        /// </summary>
        private static AffixStat StatOf(Mod m) => new AffixStat
        {
            Stat = m.Key.ToString(), Form = m.Form.ToString(), Value = m.Value,
            Subjects = m.Overs != null ? m.Overs.Select(s => s.ToString()).ToList() : new List<string>(),
        };

        /// <summary>An item's rolled affixes: the gear envelope's prefixes, suffixes and reflected
        /// affixes, then its unique affixes. Empty when it has not been identified.</summary>
        public static IReadOnlyList<AffixInfo> Affixes(ItemDrop.ItemData item)
        {
            // An unidentified item returns the empty list before any gear data is read.
            var r = new List<AffixInfo>();
            if (item == null || Identify.Unidentified(item)) return r;

            // An item without a gear envelope skips straight to its unique affixes.
            var env = GearEnvelope.Of(item);
            if (env != null)
            {
                var tags = ItemTags.Of(item);
                // This corruption multiplier scales every shown mod, the rolled value and both
                // range bounds below, but not the unique affixes.
                float effect = ItemCorruption.ExplicitEffect(item);
                // Looping over places outside the affix loop lists all prefixes first, then
                // suffixes, then reflected affixes, each in envelope order. Affixes in any other
                // place are skipped.
                var pick = new[] { LootCatalog.Place.Prefix, LootCatalog.Place.Suffix, LootCatalog.Place.Reflected };
                foreach (var place in pick)
                {
                    foreach (var a in env.Affixes)
                    {
                        if (a.Place != place) continue;
                        var def = a.Definition;
                        // def can be null. Then td is null too, and the text falls back to the raw
                        // affix id.
                        var td = def?.Tier(a.Tier);
                        // This multiplier, taken from the item's tags and the affix target, turns
                        // the tier's base Min and Max into final bounds through LootRoller.Final.
                        float mult = LootRoller.MultFor(def, tags, a.Target);
                        var shown = new List<Mod>();
                        for (int m = 0; m < a.Mods.Count; m++)
                        {
                            // Unknown mods are left out of Stats and of the auto text. The first
                            // mod still sets Value even when it is unknown.
                            if (!a.Mods[m].Known) continue;
                            var shownMod = a.ModAt(m);
                            // Shown values carry the corruption effect: for example, 20 with an
                            // effect of 1.5 shows as 30.
                            shownMod.Value *= effect;
                            shown.Add(shownMod);
                        }
                        // An affix with no mods reports 0.
                        float rolled = a.Mods.Count > 0 ? a.Mods[0].Rolled * effect : 0f;
                        // AutoText definitions join each shown mod's description with commas.
                        // Others put the rolled value into the definition's text through Num, so
                        // 12.0004 prints as "12" and 7.25 as "7.25".
                        string text = def == null
                            ? a.Def
                            : (def.AutoText
                                ? string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(shown, StatText.DescribeMod)))
                                : string.Format(def.Shown, Num(rolled)));
                        // Without tier data Min and Max both collapse to the rolled value. Local
                        // is true for every target except the character.
                        r.Add(new AffixInfo
                        {
                            Id = a.Def,
                            Place = place == LootCatalog.Place.Reflected ? AffixPlace.Reflected
                                  : place == LootCatalog.Place.Prefix ? AffixPlace.Prefix : AffixPlace.Suffix,
                            Tier = a.Tier ?? "",
                            // Multi-mod affixes report their primary mod; the per-mod detail rides in Stats.
                            Value = rolled,
                            Min = td != null ? LootRoller.Final(td.Min, mult, td.Step) * effect : rolled,
                            Max = td != null ? LootRoller.Final(td.Max, mult, td.Step) * effect : rolled,
                            Text = text,
                            Local = a.Target != LootCatalog.Target.Character,
                            Stats = shown.Select(StatOf).ToList(),
                        });
                    }
                }
            }

            // Unique affixes come after the envelope ones and are listed even when the item has no
            // envelope.
            foreach (var extra in PassiveTree.LootAffixes.Of(item))
            {
                var xdef = extra.Def;
                // Entries whose definition cannot be found are dropped.
                if (xdef == null) continue;
                // Only the first tier supplies the range. When it is absent or fixed (Max not
                // above Min), Min and Max equal the stored value.
                var first = xdef.Tiers != null && xdef.Tiers.Length != 0 ? xdef.Tiers[0] : null;
                bool ranged = first != null && first.Max > first.Min;
                var stats = new List<AffixStat>();
                // Only ModRef definitions get a stat entry; the others report an empty Stats list.
                if (xdef.ModRef) stats.Add(StatOf(PassiveTree.LootAffixes.ModOf(extra)));
                r.Add(new AffixInfo
                {
                    Id = xdef.Id,
                    Place = AffixPlace.Unique,
                    Tier = "",
                    Value = extra.Value,
                    Min = ranged ? first.Min : extra.Value,
                    Max = ranged ? first.Max : extra.Value,
                    Text = xdef.Line(extra, false),
                    Local = false,
                    Stats = stats,
                });
            }

            return r;
        }

        /// <summary>An item's implicits, each at its true value with its roll range. Empty for
        /// gear with none.</summary>
        public static IReadOnlyList<ImplicitInfo> Implicits(ItemDrop.ItemData item)
        {
            var r = new List<ImplicitInfo>();
            // Items without implicits return before any range lookup.
            if (item == null || !PassiveTree.Implicits.Has(item)) return r;
            var ranges = PassiveTree.Implicits.Ranges(item);
            foreach (var imp in PassiveTree.Implicits.Of(item))
            {
                // The lookup's result is not checked: an id missing from ranges leaves rg at its
                // default.
                ranges.TryGetValue(imp.Item1.Id, out var rg);
                r.Add(new ImplicitInfo
                {
                    Id = imp.Item1.Id,
                    Value = imp.Item2,
                    Min = rg.Item1,
                    Max = rg.Item2,
                    Text = PassiveTree.Implicits.Line(imp.Item1, imp.Item2),
                });
            }
            return r;
        }

        /// <summary>Socket rows, in order: the kind ("corrupted", "divine" or "runic") and the
        /// sigil in it, if any.</summary>
        public static IReadOnlyList<SocketInfo> Sockets(ItemDrop.ItemData item)
        {
            var r = new List<SocketInfo>();
            if (item == null) return r;
            // kinds has one character per socket: 'c' means corrupted, 'd' divine, and any other
            // character reads as runic.
            string kinds = ItemSockets.Kinds(item);
            // stages may be shorter than kinds. Sockets past its end, or with an empty stage, have
            // no sigil.
            var stages = ItemSockets.Contents(item);
            for (int i = 0; i < kinds.Length; i++)
            {
                r.Add(new SocketInfo
                {
                    Kind = kinds[i] == 'c' ? "corrupted" : kinds[i] == 'd' ? "divine" : "runic",
                    Sigil = i < stages.Length && !string.IsNullOrEmpty(stages[i])
                        ? SigilStages.ItemOf(stages[i])
                        : null,
                });
            }
            return r;
        }

        /// <summary>The ids of the item's influences.</summary>
        public static IReadOnlyList<string> Influences(ItemDrop.ItemData item)
        {
            // The cast gives both branches one type. A null item gets a fresh empty list.
            return item == null
                ? (IReadOnlyList<string>)new List<string>()
                : PassiveTree.Influences.Of(item).Select(d => d.Id).ToList();
        }

        /// <summary>Register items with Path of Selnotix. Returns false (logged) when
        /// the args are bad.</summary>
        public static bool Register(ItemBase b)
        {
            // Check runs first. Each Parse runs only if the step before it returned null, because
            // ?? stops at the first error text. A skipped Parse leaves its gem option null.
            PassiveTree.Gems.ImportedWeaponSkills.Options primaryGem = null, alternateGem = null;
            string bad = Check(b, out int level, out var rows)
                ?? PassiveTree.Gems.ImportedWeaponSkills.Options.Parse(b.PrimarySkillGem, out primaryGem)
                ?? PassiveTree.Gems.ImportedWeaponSkills.Options.Parse(b.AlternateSkillGem, out alternateGem);
            // Nothing has been written yet, so a rejected base leaves every registry as it was. b
            // may be null here, hence b?.Item.
            if (bad != null) { Log?.LogWarning("[API] Items " + b?.Item + ": " + bad); return false; }
            if (!string.IsNullOrEmpty(b.WeaponType))
            {
                // If binding fails, false is returned before gem options, level, drops or
                // implicits are set.
                bad = CustomKinds.Bind(b.Item, b.WeaponType);
                if (bad != null) { Log?.LogWarning("[API] Items " + b.Item + ": " + bad); return false; }
            }

            PassiveTree.Gems.ImportedWeaponSkills.SetOptions(b.Item, primaryGem, alternateGem);

            // A base with neither Level nor a valid Biome has level 0, and no craft level is
            // declared.
            if (level > 0) CraftLevel.Declare(b.Item, level);
            // Drops moves the item in or out of the no-drop set, so re-registering with Drops true
            // undoes an earlier false.
            if (b.Drops) LootExt.NoDrop.Remove(b.Item); else LootExt.NoDrop.Add(b.Item);
            // Implicit tables are cleared only when new ones are given. A re-register with no
            // ImplicitsFrom and no rows keeps the earlier implicits.
            if (!string.IsNullOrEmpty(b.ImplicitsFrom) || rows.Count > 0)
            {
                PassiveTree.Implicits.Clear(b.Item); // a re-register replaces the earlier rows
                // Inherited implicits go in before this base's own rows.
                if (!string.IsNullOrEmpty(b.ImplicitsFrom)) PassiveTree.Implicits.Inherit(b.Item, b.ImplicitsFrom);
                foreach (var row in rows)
                    PassiveTree.Implicits.Register(b.Item, row.Item1, row.Item2, row.Item3);
            }
            // Automatic implicits only when asked for and nothing is inherited.
            PassiveTree.Implicits.SetAutomatic(b.Item, b.AutomaticImplicits && string.IsNullOrEmpty(b.ImplicitsFrom));
            Pov.Mark("items");
            return true;
        }

        /// <summary>The level of a Path of Selnotix base by prefab, 0 when unknown.</summary>
        public static int BaseLevel(string prefab) => CraftLevel.OfPrefab(prefab);

        /// <summary>
        /// Returns the first error text, or null when the base is acceptable. level and rows are
        /// assigned before any return, so callers can read them either way.
        /// </summary>
        private static string Check(ItemBase b, out int level, out List<(Implicits.Def, int, int)> rows)
        {
            level = 0;
            rows = new List<(Implicits.Def, int, int)>();
            if (b == null || string.IsNullOrEmpty(b.Item)) return "no item";
            // The weapon type must already be known to CustomKinds when the base is registered.
            if (!string.IsNullOrEmpty(b.WeaponType) && CustomKinds.Find(b.WeaponType) == null)
                return "unknown weapon type " + b.WeaponType + " (register it first)";
            // An explicit Level wins over Biome. The biome name is parsed ignoring case and must
            // map to a positive level.
            if (b.Level > 0) level = b.Level;
            else if (!string.IsNullOrEmpty(b.Biome))
            {
                if (!Enum.TryParse<Heightmap.Biome>(b.Biome, true, out var bio) || BiomeLevels.Of(bio) <= 0)
                    return "unknown biome " + b.Biome;
                level = BiomeLevels.Of(bio);
            }
            // Each implicit's stat row is checked through Attributes.Parse.
            int n = 0;
            // A null list or null entry is skipped. n counts accepted implicits and gives ids like
            // ext.<item>.0, then ext.<item>.1.
            foreach (var im in b.Implicits ?? new List<ItemImplicit>())
            {
                if (im == null) continue;
                // Equal Min and Max is allowed and gives a fixed implicit.
                if (im.Max < im.Min) return "an implicit's Max is below its Min";
                // The row is parsed at value 1 only to learn its key, form, subjects and gates;
                // the real value comes from the roll through Grants. A missing form defaults to
                // "native".
                if (!Attributes.Parse(new AttributeRow
                {
                    Attribute = im.Attribute, Value = 1f, Form = im.Form ?? "native",
                    Chips = im.Chips ?? new List<string>(),
                }, out Mod template, out string bad)) return bad;
                // Inc and More forms, and stats whose FormatInfo second item is true, roll in
                // whole numbers that are divided by 100: a roll of 15 grants 0.15. Other stats
                // keep the roll as is.
                bool flat = template.Form == PassiveTree.Form.Inc || template.Form == PassiveTree.Form.More
                    || StatText.FormatInfo(template.Key).Item2;
                float scale = flat ? 0.01f : 1f;
                var key = template.Key; var form = template.Form; var overs = template.Overs; var gates = template.Gates;
                // Grants builds the mod for a rolled value v: v times scale, with the template's
                // form, subjects and gates.
                var imp = new Implicits.Def
                {
                    Id = "ext." + b.Item + "." + (n++),
                    Text = "{0}",   // TextNow renders the line
                    Grants = v => new Mod(key, v * scale) { Form = form, Overs = overs, Gates = gates },
                };
                // TextNow describes the line each time it is asked, using the same key, form,
                // subjects and scale as Grants.
                imp.TextNow = () => ImplicitText(key, form, overs, scale);
                // Each row pairs the definition with its integer Min and Max roll range.
                rows.Add((imp, im.Min, im.Max));
            }
            return null;
        }

        // Renders the implicit's line with a {0} placeholder where the value goes.
        private static string ImplicitText(Stat key, PassiveTree.Form form, Subject[] overs, float scale)
        {
            // The mod is described at 913 times scale, and the text "913" is then searched for as
            // a marker for where the value sits.
            string line = StatText.DescribeMod(new Mod(key, 913f * scale) { Form = form, Overs = overs });
            // Braces already in the line are doubled so that a later string.Format treats them as
            // literal text and only the inserted {0} is a placeholder.
            line = line.Replace("{", "{{").Replace("}", "}}");
            int at = line.IndexOf(((913).ToString(System.Globalization.CultureInfo.InvariantCulture)), System.StringComparison.Ordinal);
            // The three characters of the marker are swapped for {0}, so a line "+913 X" becomes
            // "+{0} X". If the marker is not found, " ({0})" is appended instead.
            return at >= 0 ? line.Substring(0, at) + "{0}" + line.Substring(at + 3) : line + " ({0})";
        }
    }
}
