/*
 * Maps the five elemental essences to item ids, either the bare root or root_Stage, reads such ids
 * back, and picks a stage for each drop. Only the stages the creature's level opens take part,
 * weighted by the essence.element knobs, and both Staged and EssenceRewards go through RollStage
 * for this. Parse is the one reader of ids: it accepts exactly what IdOf writes, and Is, Staged
 * and ActionText all rely on it.
 */
using System;
using System.Linq;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// The five elemental essences. Each becomes an item of its own; a stage is chosen
    /// where the essence is cut, by the creature's level.
    /// </summary>
    public static class ElementalEssences
    {
        /// <summary>
        /// The item id of an element at a stage; the Faded stage is the bare root.
        /// </summary>
        public static string IdOf(Element e, BossEssences.Stage s)
        {
            // For example, fire at Raging gives "PT_EssenceOfFire_Raging" and fire at Faded gives
            // "PT_EssenceOfFire".
            return s == BossEssences.Stage.Faded ? e.Root : e.Root + "_" + s.ToString();
        }

        /// <summary>
        /// The element and its stage; <c>element</c> is null where the id is not one of ours.
        /// </summary>
        public static bool Parse(string id, out Element element, out BossEssences.Stage stage)
        {
            element = null;
            stage = BossEssences.Stage.None;
            // The shared prefix check turns away foreign ids before any element is tried.
            if (id == null || !id.StartsWith("PT_EssenceOf", StringComparison.Ordinal))
            {
                return false;
            }
            foreach (var e in All)
            {
                if (id == e.Root)
                {
                    element = e;
                    stage = BossEssences.Stage.Faded;
                    return true;
                }
                // Needs at least one character after the underscore, then reads it as a stage name
                // that must be above Faded. So "PT_EssenceOfFire_Faded" is not ours, and every
                // stage has exactly one id. "PT_EssenceOfFire_Raging" yields fire and Raging.
                if (id.Length > e.Root.Length + 1 && id.StartsWith(e.Root + '_', StringComparison.Ordinal)
                    && Enum.TryParse(id.Substring(e.Root.Length + 1), out BossEssences.Stage st) && st > BossEssences.Stage.Faded)
                {
                    element = e;
                    stage = st;
                    return true;
                }
            }
            // The id has the prefix, but no root or stage suffix matched.
            return false;
        }

        /// <summary>
        /// One of ours, at any stage.
        /// </summary>
        public static bool Is(string id)
        {
            return Parse(id, out _, out _);
        }

        public static string NameOf(Element e, BossEssences.Stage s)
        {
            // Only the first letter of Word is capitalized, so Smouldering and fire give
            // "Smouldering Essence of Fire". Word must not be empty.
            return s + " Essence of " + char.ToUpperInvariant(e.Word[0]) + e.Word.Substring(1);
        }

        /// <summary>
        /// The element whose rarity mod the creature carries, or null.
        /// </summary>
        public static Element Of(Character c)
        {
            if (c == null)
            {
                return null;
            }
            // The mods form a bit set. The first element in All order whose bit is present wins,
            // so a creature with two elemental mods yields the earlier one.
            var mods = RarityMods.On(c);
            foreach (var e in All)
            {
                // An element whose mod is zero never matches.
                if (e.Mod != 0 && (mods & e.Mod) != 0)
                {
                    return e;
                }
            }
            return null;
        }

        public static Element ByFamily(string family)
        {
            // Null where no element has that family.
            return All.FirstOrDefault(e => e.Family == family);
        }

        public sealed class Element
        {
            public string Root;
            public string Family;
            public string Word;
            public RarityMods.Mod Mod;
        }

        /// <summary>
        /// The order matters: Of tests elements in this order, and EssenceRewards picks among them
        /// by index.
        /// </summary>
        public static readonly Element[] All =
        {
            new Element { Root = "PT_EssenceOfFire", Family = "fire", Word = "fire", Mod = RarityMods.Mod.Burning },
            new Element { Root = "PT_EssenceOfFrost", Family = "frost", Word = "frost", Mod = RarityMods.Mod.Chilling },
            new Element { Root = "PT_EssenceOfLightning", Family = "lightning", Word = "lightning", Mod = RarityMods.Mod.Shocking },
            new Element { Root = "PT_EssenceOfPoison", Family = "poison", Word = "poison", Mod = RarityMods.Mod.Venomous },
            new Element { Root = "PT_EssenceOfSpirit", Family = "spirit", Word = "spirit", Mod = ModNamed("Spectral") },
        };

        private static RarityMods.Mod ModNamed(string name)
        {
            // Where the enum has no member of that name, the element gets Mod.None instead.
            return Enum.TryParse(name, out RarityMods.Mod m) ? m : RarityMods.Mod.None;
        }

        /// <summary>
        /// The four essence.element weights are relative to each other, not percentages. With Faded
        /// and Smouldering open, 100 and 35 give Smouldering 35 chances in 135. EssenceUpgrade
        /// reads the essence.upgrade knobs for the recipe size and its level gates.
        /// </summary>
        public static readonly Tunables.Knob[] Knobs =
        {
            new Tunables.Knob("essence.element.faded", Stat.ItemQuantityPct, "Elemental essence drop: weight of the Faded stage among the stages the creature's level opens", 100, false, ""),
            new Tunables.Knob("essence.element.smouldering", Stat.ItemQuantityPct, "Elemental essence drop: weight of the Smouldering stage (open from level 43)", 35, false, ""),
            new Tunables.Knob("essence.element.raging", Stat.ItemQuantityPct, "Elemental essence drop: weight of the Raging stage (open from level 130)", 12, false, ""),
            new Tunables.Knob("essence.element.undying", Stat.ItemQuantityPct, "Elemental essence drop: weight of the Undying stage (open from level 246)", 4, false, ""),
            new Tunables.Knob("essence.upgrade.count", Stat.Limit, "Reforging elemental essences at the runecarver table: essences of a stage for one of the next", 5, false, null),
            new Tunables.Knob("essence.upgrade.smouldering", Stat.Limit, "Reforging elemental essences: player level that opens the Smouldering recipe", 43, false, null),
            new Tunables.Knob("essence.upgrade.raging", Stat.Limit, "Reforging elemental essences: player level that opens the Raging recipe", 130, false, null),
            new Tunables.Knob("essence.upgrade.undying", Stat.Limit, "Reforging elemental essences: player level that opens the Undying recipe", 170, false, null),
        };

        public const string ItemKey = "pt.ess.el";

        private static float Weight(BossEssences.Stage s)
        {
            // The knob name follows the stage name in lower case, so Raging reads
            // essence.element.raging. A negative value counts as zero.
            return Math.Max(0f, Tunables.Of("essence.element." + s.ToString().ToLowerInvariant()));
        }

        /// <summary>
        /// The stage for one cutting, by the creature's level; Faded where no stage is open.
        /// </summary>
        public static BossEssences.Stage RollStage(int level, System.Random rng)
        {
            // A stage is open where the level reaches BossEssences.From for it. The order of
            // BossEssences.All is kept, and the walk below depends on it.
            var open = BossEssences.All.Where(s => level >= BossEssences.From(s)).ToList();
            if (open.Count == 0)
            {
                return BossEssences.Stage.Faded;
            }
            float total = open.Sum(Weight);
            // Where every open weight is zero, nothing can be drawn, and Faded is returned.
            if (total <= 0f)
            {
                return BossEssences.Stage.Faded;
            }
            // This is a cumulative draw. With weights 100 and 35 and a draw of 0.8, r is 108.
            // Subtracting 100 leaves 8, and subtracting 35 goes below zero, so Smouldering is
            // chosen.
            double r = rng.NextDouble() * total;
            foreach (var s in open)
            {
                r -= Weight(s);
                if (r < 0)
                {
                    return s;
                }
            }
            // Reached only when rounding leaves r at or just above zero after the last
            // subtraction; the last open stage takes it.
            return open[open.Count - 1];
        }

        /// The cut item, or the root it was read off.
        public static GameObject Staged(GameObject root, int level, System.Random rng)
        {
            // Anything that is not one of our essences, null included, passes through unchanged.
            if (root == null || !Parse(root.name, out var e, out _))
            {
                return root;
            }
            // Only the element is kept from the root's name; a new stage is rolled for it.
            string id = IdOf(e, RollStage(level, rng));
            // Falls back to the root where the object database is not up or the staged prefab is
            // not registered.
            return ObjectDB.instance?.GetItemPrefab(id) ?? root;
        }

        /// <summary>
        /// The text behind the runecarver panel's question mark, or null.
        /// </summary>
        public static string ActionText(string id)
        {
            if (!Parse(id, out var e, out var s))
            {
                return null;
            }
            // The localized text is keyed by family, and the stage's range from BossEssences is
            // added in parentheses.
            return L.Id("rune.action.element-essence." + e.Family,
                    "Adds a random " + e.Word + " property to a normal, magic or rare item. It replaces a property an elemental essence added before. The item's level does not limit it.")
                + " (" + BossEssences.Range(s) + ")";
        }
    }
}
