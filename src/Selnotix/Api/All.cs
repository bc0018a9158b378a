/*
 * Presents a read-only public surface over internal game systems: the affix and alloy catalog,
 * character progression, stats, energy shield, trinkets and extra rows. AffixCatalog keeps a
 * snapshot built from the loot catalog. Each public member calls Ensure, which rebuilds the
 * snapshot only when the catalog's load count or affix count has changed, and then serves lookups
 * from cached lists and a dictionary. The other classes pass calls straight through to live game
 * state, returning zero, false or an empty list when there is no current progress or player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selnotix.Api
{
    /// <summary>
    /// Public snapshot of one loot affix, created by AffixCatalog.Ensure, which fills every
    /// property from the internal definition.
    /// </summary>
    public sealed class AffixDefinition
    {
        /// <summary>
        /// Raw definition kept so Text, CanRollOn and RollableOn can delegate to the loot code
        /// instead of re-deriving rules from the copied properties.
        /// </summary>
        internal PassiveTree.Loot.LootCatalog.AffixDef def;

        public string Id { get; internal set; }
        public AffixPlace Place { get; internal set; }
        public string Group { get; internal set; }

        public IReadOnlyList<string> Families { get; internal set; }
        public IReadOnlyList<string> Alloys { get; internal set; }
        public string Theme { get; internal set; }

        /// <summary>
        /// True whenever the definition's target is anything other than the character itself.
        /// </summary>
        public bool Local { get; internal set; }
        public float Weight { get; internal set; }
        public bool Rolls { get; internal set; }
        public bool Enchantment { get; internal set; }
        public int MinLevel { get; internal set; }
        public int MaxLevel { get; internal set; }

        public IReadOnlyList<string> ItemsAll { get; internal set; }
        public IReadOnlyList<string> ItemsAny { get; internal set; }
        public IReadOnlyList<string> ItemsNone { get; internal set; }

        public string Template { get; internal set; }
        public IReadOnlyList<AffixTierInfo> Tiers { get; internal set; }
        public IReadOnlyList<AffixStatTemplate> Stats { get; internal set; }

        /// <summary>
        /// Renders the affix with a concrete value through AffixCatalog.Line, which falls back to
        /// the raw shown text or the id if rendering throws.
        /// </summary>
        public string Text(float value) { return AffixCatalog.Line(def, value); }
    }

    /// <summary>
    /// Alloy summary; Name and OreName are localized item names when the prefab can be found,
    /// otherwise the alloy's own names, and Affixes holds the ids of affixes the alloy matched
    /// during the build.
    /// </summary>
    public sealed class AlloyInfo
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string Theme { get; internal set; }
        public string ThemeName { get; internal set; }
        public string Ore { get; internal set; }
        public string OreName { get; internal set; }
        /// <summary>
        /// Copied from the alloy's Cost.
        /// </summary>
        public int Potential { get; internal set; }
        public int Dust { get; internal set; }
        public IReadOnlyList<string> Affixes { get; internal set; }
    }

    public static class AffixCatalog
    {
        /// <summary>
        /// Key of the last completed build, -1 before any build has run.
        /// </summary>
        static int builtFor = -1;
        static List<AffixDefinition> all = new List<AffixDefinition>();
        static Dictionary<string, AffixDefinition> byId = new Dictionary<string, AffixDefinition>();
        static List<AlloyInfo> alloys = new List<AlloyInfo>();

        static void Ensure()
        {
            PassiveTree.Loot.LootCatalog.Ensure();

            // Combines the reload counter and the affix count, so either one changing forces a
            // rebuild; for example, Loads 3 with 250 affixes gives 300250.
            int key = PassiveTree.Loot.LootCatalog.Loads * 100000 + PassiveTree.Loot.LootCatalog.Affixes.Count;
            if (key == builtFor) return;
            builtFor = key;

            var defs = new List<AffixDefinition>();
            var byIdNow = new Dictionary<string, AffixDefinition>();
            // One id list per alloy object, filled by the matching loop below and later handed to
            // AlloyInfo.Affixes.
            var members = PassiveTree.RunicCraft.Defs.Alloys.ToDictionary(a => a, _ => new List<string>());

            foreach (var d in PassiveTree.Loot.LootCatalog.Affixes)
            {
                if (d == null) continue;
                // When ids repeat, the first definition wins and later ones are dropped entirely.
                if (byIdNow.ContainsKey(d.Id)) continue;

                var alloyIds = new List<string>();
                foreach (var alloy in PassiveTree.RunicCraft.Defs.Alloys)
                {
                    bool hit;
                    // An alloy whose Matches throws is treated as not matching, so one bad alloy
                    // cannot abort the whole build.
                    try { hit = alloy.Matches(d); } catch { hit = false; }
                    if (hit) { alloyIds.Add(alloy.Id); members[alloy].Add(d.Id); }
                }

                // Group falls back to the id, any place other than Craftable maps to Rolled, and a
                // missing theme becomes an empty string.
                var def = new AffixDefinition
                {
                    def = d,
                    Id = d.Id,
                    Group = d.Group ?? d.Id,
                    Place = d.Place == PassiveTree.Loot.LootCatalog.Place.Craftable ? AffixPlace.Craftable : AffixPlace.Rolled,
                    Families = d.Families.ToList(),
                    Alloys = alloyIds,
                    Theme = PassiveTree.RunicCraft.Enchants.ThemeOf(d)?.Id ?? "",
                    Local = d.Target != PassiveTree.Loot.LootCatalog.Target.Character,
                    Weight = d.Weight,
                    Rolls = d.Generation,
                    Enchantment = d.Enchant,
                    MinLevel = d.MinLevel,
                    MaxLevel = d.MaxLevel,
                    ItemsAll = d.AllowAll.ToList(),
                    ItemsAny = d.AllowAny.ToList(),
                    ItemsNone = d.DenyAny.ToList(),
                    Tiers = d.Tiers.Select(t => new AffixTierInfo
                    {
                        Id = t.Id, Min = t.Min, Max = t.Max, Step = t.Step,
                        MinLevel = t.MinLevel, MaxLevel = t.MaxLevel, Weight = t.Weight, Special = t.Special,
                        Endgame = PassiveTree.Loot.TierNames.Reserved(t.Id),
                    }).ToList(),
                    Stats = d.Mods.Select(m => new AffixStatTemplate
                    {
                        Stat = m.Stat.ToString(), Form = m.Form.ToString(), Scale = m.Scale,
                        Subjects = OversOf(m).Select(s => s.ToString()).ToList(),
                    }).ToList(),
                };
                // Set after construction because TemplateOf renders from the raw definition
                // through Line.
                def.Template = TemplateOf(d);

                defs.Add(def);
                byIdNow[d.Id] = def;
            }

            // The build goes into locals and is swapped in at the end, so readers see either the
            // old set or the complete new one.
            all = defs;
            byId = byIdNow;

            alloys = PassiveTree.RunicCraft.Defs.Alloys.Select(a =>
            {
                // Uses the first theme tied to this alloy; with none, Theme and ThemeName are both
                // empty.
                var theme = PassiveTree.RunicCraft.Enchants.Themes.Find(th => th.Alloy == a);
                return new AlloyInfo
                {
                    Id = a.Id, Name = ItemName(a.Id, a.Name), Ore = a.Ore, OreName = ItemName(a.Ore, a.OreName),
                    Potential = a.Cost, Dust = a.Dust,
                    Theme = theme?.Id ?? "",
                    ThemeName = theme == null ? "" : PassiveTree.RunicCraft.Enchants.ThemeName(theme),
                    Affixes = members[a],
                };
            }).ToList();
        }

        /// <summary>
        /// Shape subjects take precedence when a shape exists and lists at least one; otherwise the
        /// template's own subjects are used, or an empty array.
        /// </summary>
        static PassiveTree.Subject[] OversOf(PassiveTree.Loot.LootCatalog.ModTemplate m)
        {
            if (m.HasShape && m.Shape.Overs != null && m.Shape.Overs.Length != 0) return m.Shape.Overs;
            return m.Overs ?? new PassiveTree.Subject[0];
        }

        /// <summary>
        /// Returns the localized display name when ObjectDB is loaded and the prefab carries an
        /// ItemDrop, and the fallback whenever that lookup gives null or an empty name.
        /// </summary>
        static string ItemName(string prefab, string fallback)
        {
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            string name = item != null ? Localization.instance?.Localize(item.m_itemData.m_shared.m_name) : null;
            return string.IsNullOrEmpty(name) ? fallback : name;
        }

        /// <summary>
        /// Values within 0.001 of a whole number print as integers, for example 4.9996 gives "5";
        /// others keep up to two decimals, so 12.3456 gives "12.35".
        /// </summary>
        static string Num(float v)
        {
            return Mathf.Abs(v - Mathf.Round(v)) < 1e-3f
                ? Mathf.RoundToInt(v).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds display text for a value. Definitions without AutoText format their Shown pattern
        /// with the number. Otherwise a temporary envelope affix gets one raw mod per template,
        /// each is described by StatText, and the lines are joined with ", ". Any exception returns
        /// Shown, or the id when Shown is null.
        /// </summary>
        internal static string Line(PassiveTree.Loot.LootCatalog.AffixDef d, float value)
        {
            if (d == null) return "";
            try
            {
                if (!d.AutoText) return string.Format(d.Shown, Num(value));

                var shape = new PassiveTree.Loot.GearEnvelope.Affix { Def = d.Id, Rev = d.Rev, Place = d.Place, Target = d.Target };
                foreach (var m in d.Mods)
                {
                    var raw = new PassiveTree.Loot.GearEnvelope.RawMod
                    { Stat = (int)m.Stat, Form = (int)m.Form, Rolled = value, Value = value * m.Scale };
                    // Only the template's own subjects are copied here, not the shape subjects
                    // that OversOf prefers.
                    if (m.Overs != null) raw.Overs = m.Overs.Select(o => (int)o).ToArray();
                    shape.Mods.Add(raw);
                }
                var lines = new List<string>();
                for (int i = 0; i < shape.Mods.Count; i++) lines.Add(PassiveTree.StatText.DescribeMod(shape.ModAt(i)));
                return string.Join(", ", lines.ToArray());
            }
            catch (Exception) { return d.Shown ?? d.Id; }
        }

        /// <summary>
        /// Renders the affix with the sentinel 7919, strips markup tags, then replaces each form
        /// the number may take with "#".
        /// </summary>
        static string TemplateOf(PassiveTree.Loot.LootCatalog.AffixDef d)
        {
            string s = System.Text.RegularExpressions.Regex.Replace(Line(d, 7919f), "<[^>]+>", "");
            // "791900" is replaced before "7919" so a value scaled by 100 collapses to a single
            // "#" instead of leaving "#00"; the dotted and comma forms cover scaled decimals and
            // grouped digits.
            foreach (var marker in new[] { "791900", "79.19", "7919", "7,919", "79,19" }) s = s.Replace(marker, "#");
            return s;
        }

        /// <summary>
        /// Returns the current list object; a rebuild replaces it rather than changing it, so a
        /// list held by a caller does not update.
        /// </summary>
        public static IReadOnlyList<AffixDefinition> All { get { Ensure(); return all; } }

        /// <summary>
        /// A null id or an unknown id gives null.
        /// </summary>
        public static AffixDefinition Get(string id) { Ensure(); AffixDefinition a; return id != null && byId.TryGetValue(id, out a) ? a : null; }

        public static IReadOnlyList<string> Families
        {
            // Distinct family names in ordinal order, recomputed on every call.
            get { Ensure(); return all.SelectMany(d => d.Families).Distinct().OrderBy(f => f, StringComparer.Ordinal).ToList(); }
        }

        public static IReadOnlyList<AffixDefinition> InFamily(string family)
        {
            // Exact, case-sensitive match; a new list is returned each time.
            Ensure(); return all.Where(d => d.Families.Contains(family)).ToList();
        }

        public static IReadOnlyList<AlloyInfo> Alloys { get { Ensure(); return alloys; } }

        /// <summary>
        /// Linear search returning the first alloy with this id, or null.
        /// </summary>
        public static AlloyInfo Alloy(string id) { Ensure(); return alloys.Find(a => a.Id == id); }

        public static IReadOnlyDictionary<string, string> Themes
        {
            // Reads the live theme list without calling Ensure; two themes with the same id would
            // make ToDictionary throw.
            get { return PassiveTree.RunicCraft.Enchants.Themes.ToDictionary(t => t.Id, t => PassiveTree.RunicCraft.Enchants.ThemeName(t)); }
        }

        public static IReadOnlyList<string> ItemTags
        {
            get
            {
                Ensure();
                // Every tag named by any affix's all, any or none lists, deduplicated and sorted
                // ordinally.
                return all.SelectMany(d => d.ItemsAll.Concat(d.ItemsAny).Concat(d.ItemsNone)).Distinct().OrderBy(t => t, StringComparer.Ordinal).ToList();
            }
        }

        public static IReadOnlyList<string> TagsOf(ItemDrop.ItemData item)
        {
            if (item == null) return new List<string>();
            // Tags the loot code derives for this item, sorted; a null item gives an empty list.
            return PassiveTree.Loot.ItemTags.Of(item).All.OrderBy(t => t, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Rejects unknown ids, null items, items Rarity.CanHave refuses and special jewels; a
        /// negative itemLevel means the level is taken from the item via LevelOf.
        /// </summary>
        public static bool CanRollOn(string id, ItemDrop.ItemData item, int itemLevel = -1)
        {
            var def = Get(id)?.def;
            if (def == null || item == null) return false;
            if (!PassiveTree.Rarity.CanHave(item) || PassiveTree.Jewels.IsSpecial(item)) return false;
            return def.Fits(PassiveTree.Loot.ItemTags.Of(item), itemLevel >= 0 ? itemLevel : LevelOf(item));
        }

        public static IReadOnlyList<AffixDefinition> RollableOn(ItemDrop.ItemData item, int itemLevel = -1)
        {
            Ensure();
            var list = new List<AffixDefinition>();
            if (item == null || !PassiveTree.Rarity.CanHave(item) || PassiveTree.Jewels.IsSpecial(item)) return list;
            var tags = PassiveTree.Loot.ItemTags.Of(item);
            int level = itemLevel >= 0 ? itemLevel : LevelOf(item);
            // Applies the same item and level checks as CanRollOn to every cataloged affix,
            // keeping catalog order.
            foreach (var d in all) if (d.def.Fits(tags, level)) list.Add(d);
            return list;
        }

        static int LevelOf(ItemDrop.ItemData item)
        {
            var env = PassiveTree.Loot.GearEnvelope.Of(item);
            // Uses the envelope's item level unless there is no envelope or its origin is "craft",
            // in which case the crafting level is used.
            return env != null && env.Origin != "craft" ? env.ItemLevel : PassiveTree.Loot.CraftLevel.Of(item);
        }
    }

    /// <summary>
    /// Each property reads the current progress afresh and returns zero or empty when there is
    /// none.
    /// </summary>
    public static class Progression
    {
        static PassiveTree.Progress P { get { return PassiveTree.Progress.Current; } }

        public static int Level { get { return P != null ? P.Level : 0; } }
        public static float Xp { get { return P != null ? P.Xp : 0f; } }
        public static float XpToNextLevel { get { return P != null ? P.XpToNext : 0f; } }
        public static int FreePoints { get { return P != null ? P.AvailablePoints : 0; } }
        public static int SpentPoints { get { return P != null ? P.SpentPoints : 0; } }

        public static bool HasNode(string nodeId) { return P != null && nodeId != null && P.IsAllocated(nodeId); }

        public static IReadOnlyCollection<string> Nodes
        {
            // Leaves out the "root" node and returns a copy, so later allocations do not change
            // it.
            get { return P == null ? (IReadOnlyCollection<string>)new List<string>() : P.Allocated.Where(id => id != "root").ToList(); }
        }

        public static bool TreeOpen { get { return PassiveTree.UI.TreeWindow.IsOpen; } }
    }

    public static class Stats
    {
        /// <summary>
        /// Case-insensitive cache of parse results; failures are stored as null so a bad name is
        /// only parsed once.
        /// </summary>
        static readonly Dictionary<string, PassiveTree.Stat?> names = new Dictionary<string, PassiveTree.Stat?>(StringComparer.OrdinalIgnoreCase);
        static List<string> names0;

        public static float Get(string stat)
        {
            PassiveTree.Stat s;
            if (!Attributes.Parse(stat, out s)) return 0f;
            // A missing progress or stats object gives 0.
            return PassiveTree.Progress.Current?.Stats?.Get(s) ?? 0f;
        }

        /// <summary>
        /// Only strictly positive values count, so a negative stat reads as absent.
        /// </summary>
        public static bool Has(string stat) { return Get(stat) > 0f; }

        public static IReadOnlyList<string> Names
        {
            // Built on first use and reused afterward.
            get { return names0 ?? (names0 = System.Enum.GetNames(typeof(PassiveTree.Stat)).ToList()); }
        }

        internal static bool Parse(string name, out PassiveTree.Stat stat)
        {
            // On failure the out value is still MaxHealthFlat, so callers must check the return
            // value before using it.
            stat = PassiveTree.Stat.MaxHealthFlat;
            if (String.IsNullOrEmpty(name)) return false;

            PassiveTree.Stat? cached;
            if (!names.TryGetValue(name, out cached))
            {
                PassiveTree.Stat parsed;
                cached = System.Enum.TryParse(name, true, out parsed) ? (PassiveTree.Stat?)parsed : null;
                names[name] = cached;
            }
            if (!cached.HasValue) return false;
            stat = cached.Value;
            return true;
        }
    }

    public static class Shield
    {
        /// <summary>
        /// False when the config entry has not been created.
        /// </summary>
        public static bool Enabled { get { return PassiveTree.Plugin.ShieldEnabled?.Value ?? false; } }
        public static float Current { get { return PassiveTree.EnergyShield.Current; } }
        public static float Max { get { return PassiveTree.EnergyShield.Max; } }
        public static bool Regenerating { get { return PassiveTree.EnergyShield.Regenerating; } }
    }

    public static class Trinkets
    {
        public static int Seats { get { return PassiveTree.Trinkets.Slots; } }
        public static int OrdinarySeats { get { return PassiveTree.Trinkets.OrdinarySlots; } }

        public static IReadOnlyList<ItemDrop.ItemData> Worn(Player player)
        {
            // A null player gives an empty list rather than passing null on.
            if (player == null) return new List<ItemDrop.ItemData>();
            return PassiveTree.Trinkets.Worn(player);
        }
    }

    public static class Rows
    {
        /// <summary>
        /// Passes the current stats, which may be null when there is no progress.
        /// </summary>
        public static int Extra { get { return PassiveTree.TradeMechanics.Rows(PassiveTree.Progress.Current?.Stats); } }

        /// <summary>
        /// Records the owner under the "rows" key; HostedBy reads back the same key.
        /// </summary>
        public static void Host(string owner) { Pov.SetHost("rows", owner); }
        public static string HostedBy { get { return Pov.HostOf("rows"); } }
    }
}
