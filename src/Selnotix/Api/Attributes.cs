/*
 * Lets other add-ons give the progression tree new numbers and new affixes that roll them.
 * Register checks a CustomAttribute and stores it in CustomStats, refusing ids that clash with a
 * built-in Stat or an earlier registration. AddAffix keeps checked CustomAffix entries in a
 * private list, and InjectAffixes turns each one the LootCatalog lacks into a catalog definition
 * under an "ext." key. RemoveAffix drops the entry but only switches off generation for its
 * catalog definition. Attribute names resolve against custom stats first, then built-in ones, and
 * the row parser turns an AttributeRow into a Mod.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;

namespace Selnotix.Api
{
    /// <summary>A number only this tree knows, with a line for it to say.</summary>
    public sealed class CustomAttribute
    {
        public string Id;
        public string Text;
        public bool Percent;
        public bool Flag;
    }

    /// <summary>One line an item carries, named by its attribute and with chips on the end of it, wherever it came from.</summary>
    public sealed class AttributeRow
    {
        /// <summary>A stat, a chip or one of your own.</summary>
        public string Attribute;
        public float Value;
        /// <summary>flat, increased, more or native.</summary>
        public string Form = "native";
        public System.Collections.Generic.List<string> Chips = new System.Collections.Generic.List<string>();
    }

    /// <summary>An affix of your own that items can roll.</summary>
    public sealed class CustomAffix
    {
        public string Id;
        public string Attribute;
        public int MinLevel;
        public bool Prefix = true;
        public float Min = 1f;
        public float Max = 1f;
        public float Step = 1f;
        public float Weight = 100f;
        public System.Collections.Generic.List<string> ItemTags = new System.Collections.Generic.List<string>();
        public int MaxLevel = int.MaxValue;
    }

    /// <summary>
    /// Numbers of your own for the tree to carry.
    /// </summary>
    public static class Attributes
    {
        public static bool Register(CustomAttribute a)
        {
            // A null attribute, an empty id or an empty text is refused before any lookup; Warn
            // copes with the null through a?.Id.
            if (a == null || string.IsNullOrEmpty(a.Id) || string.IsNullOrEmpty(a.Text))
            {
                Warn(a?.Id, "an id and a text are needed");
                return false;
            }
            // A built-in Stat name always wins, and a false result from CustomStats.Add is
            // reported the same way, as a taken id.
            if (Enum.IsDefined(typeof(Stat), a.Id) || !CustomStats.Add(a.Id, a.Text, a.Percent, a.Flag))
            {
                Warn(a.Id, "the id is taken");
                return false;
            }
            Pov.Mark("attributes");
            return true;
        }

        /// <summary>
        /// The ids are copied into a new list on every read, so a collection a caller keeps does
        /// not follow later registrations.
        /// </summary>
        public static IReadOnlyCollection<string> Registered => CustomStats.Ids.ToList();

        public static bool IsRegistered(string id) => CustomStats.Find(id, out _);

        /// <summary>The sentence a line would be given.</summary>
        public static string Describe(AttributeRow row)
        {
            // An unknown attribute or chip gives an empty string rather than an error.
            return Parse(row, out Mod m, out _) ? Trees.Plain(StatText.DescribeMod(m)) : "";
        }

        /// <summary>An affix of your own the generators may roll.</summary>
        public static bool AddAffix(CustomAffix a)
        {
            // The checks run in order and only the first failure is reported: a null affix says
            // "no id", and Min 5 with Max 3 fails on the numbers. Duplicates are checked only
            // against this list.
            string bad = a == null || string.IsNullOrEmpty(a.Id) ? "no id"
                : affixes.Exists(x => x.Id == a.Id) ? "the id is taken"
                : !Parse(a.Attribute, out _) ? "unknown attribute " + a.Attribute
                : a.Max < a.Min || a.Step <= 0f || a.Weight <= 0f ? "the numbers do not hold" : null;
            if (bad != null) { Warn(a?.Id, bad); return false; }
            affixes.Add(a);
            // The whole list is walked again, but entries already in the catalog are passed over,
            // so in practice only the new affix is added.
            InjectAffixes();
            return true;
        }

        public static void RemoveAffix(string id)
        {
            // The catalog definition is not deleted, only kept from rolling; an id that was never
            // added finds nothing and changes nothing.
            affixes.RemoveAll(x => x.Id == id);
            LootCatalog.AffixDef def = LootCatalog.Find(Key(id));
            if (def != null) def.Generation = false;
        }

        private static readonly List<CustomAffix> affixes = new List<CustomAffix>();

        /// <summary>
        /// "frost" becomes "ext.frost", keeping outside affixes apart from the tree's own ids in
        /// the catalog.
        /// </summary>
        private static string Key(string id) => "ext." + id;

        /// <summary>
        /// Can run any number of times: affixes already in the catalog (unless RemoveAffix switched
        /// them off), or whose attribute no longer parses, are skipped.
        /// </summary>
        internal static void InjectAffixes()
        {
            foreach (CustomAffix a in affixes)
            {
                LootCatalog.AffixDef old = LootCatalog.Find(Key(a.Id));
                if ((old != null && old.Generation) || !Parse(a.Attribute, out Stat stat)) continue;
                // The 0.01 scale applies only to custom stats whose format info says so, turning a
                // rolled 25 into 0.25; built-in stats always keep a scale of 1.
                bool pct = CustomStats.Has((int)stat) && StatText.FormatInfo(stat).Item2;
                // Group and Families reuse the key, so each affix is its own group; null ItemTags
                // become an empty AllowAny array.
                LootCatalog.AffixDef d = new LootCatalog.AffixDef
                {
                    Id = Key(a.Id), Place = a.Prefix ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix,
                    Group = Key(a.Id), Families = new[] { Key(a.Id) }, AllowAny = a.ItemTags != null ? a.ItemTags.ToArray() : new string[0],
                    MinLevel = a.MinLevel, MaxLevel = a.MaxLevel, Weight = a.Weight,
                    Target = LootCatalog.Target.Character, AutoText = true, Scaled = false,
                    Generation = true
                };
                d.Mods.Add(new LootCatalog.ModTemplate { Stat = stat, Form = Form.Native, Scale = pct ? 0.01f : 1f });
                // A single tier carries the affix's whole range, while the affix's own Weight sets
                // how often it rolls.
                d.Tiers.Add(new LootCatalog.TierDef { Id = "T4", Min = a.Min, Max = a.Max, Step = a.Step, MinLevel = a.MinLevel, MaxLevel = a.MaxLevel, Weight = 100f });
                if (old == null) { LootCatalog.AddAffix(d); continue; }
                // An affix added again after RemoveAffix takes over its switched-off entry in place.
                old.Place = d.Place; old.AllowAny = d.AllowAny;
                old.MinLevel = d.MinLevel; old.MaxLevel = d.MaxLevel; old.Weight = d.Weight;
                old.Mods.Clear(); old.Mods.AddRange(d.Mods);
                old.Tiers.Clear(); old.Tiers.AddRange(d.Tiers);
                old.Generation = true;
            }
        }

        /// <summary>
        /// Custom names are tried first, so a custom stat shadows nothing built in, since Register
        /// already refused such clashes.
        /// </summary>
        internal static bool Parse(string name, out Stat stat) => CustomStats.Find(name, out stat) || Stats.Parse(name, out stat);

        internal static bool Parse(AttributeRow r, out Mod m, out string why)
        {
            m = new Mod();
            why = null;
            if (r == null || !Parse(r.Attribute, out Stat stat)) { why = "unknown attribute " + (r != null ? r.Attribute : null); return false; }
            // Any other form string, including null or "Flat" in another case, falls back to
            // Native.
            Form form = r.Form == "flat" ? Form.Flat : r.Form == "increased" ? Form.Inc : r.Form == "more" ? Form.More : Form.Native;
            List<Subject> chips = new List<Subject>();
            // A null chip list counts as empty; the first unknown chip aborts the row, leaving m
            // as an empty Mod.
            foreach (string c in r.Chips ?? new List<string>())
            {
                if (!CustomKinds.TryChip(c, out Subject s)) { why = "unknown chip " + c; return false; }
                chips.Add(s);
            }
            // Overs stays null, not an empty array, when the row has no chips.
            m = new Mod(stat, r.Value, false) { Form = form, Overs = chips.Count > 0 ? chips.ToArray() : null };
            return true;
        }

        private static void Warn(string id, string why) => Plugin.Log?.LogWarning("[API] Attributes " + id + ": " + why);
    }
}
