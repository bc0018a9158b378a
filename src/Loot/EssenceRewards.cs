/*
 * Picks one elemental essence or one elemental sigil for a creature, rolls its stage from the
 * creature's level through ElementalEssences.RollStage, and recognizes both kinds of id.
 */
using System;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// One essence or sigil for a monster or a patrol, staged by the creature's level.
    /// </summary>
    public static class EssenceRewards
    {
        /// <summary>
        /// A shared generator for callers that pass no Random.
        /// </summary>
        private static readonly System.Random fallback = new System.Random();

        public static string Essence(int level, System.Random rng)
        {
            rng = rng ?? fallback;
            var all = ElementalEssences.All;
            // The element is drawn uniformly over ElementalEssences.All, whatever the stage
            // weights are.
            var e = all[rng.Next(all.Length)];
            return ElementalEssences.IdOf(e, ElementalEssences.RollStage(level, rng));
        }

        /// <summary>A sigil whose essence is one of ours, staged by the creature's level; null where there is none.</summary>
        public static string Sigil(int level, System.Random rng)
        {
            rng = rng ?? fallback;
            // Only sigils whose essence is an elemental root count. The ordinal sort makes the
            // pick depend on the rng alone, not on the order Roots yields.
            var roots = SigilStages.Roots.Where(s => ElementalEssences.All.Any(e => e.Root == SigilStages.EssenceOf(s)))
                .OrderBy(s => s, System.StringComparer.Ordinal).ToList();
            if (roots.Count == 0)
            {
                return null;
            }
            return SigilStages.IdOf(roots[rng.Next(roots.Count)], ElementalEssences.RollStage(level, rng));
        }

        public static bool IsEssence(string id)
        {
            return ElementalEssences.Is(id);
        }

        public static bool IsSigil(string id)
        {
            // An id counts only when it parses as a sigil and its root's essence is one of the
            // five elemental roots.
            return SigilStages.Parse(id, out var root, out _, out _)
                && ElementalEssences.All.Any(e => e.Root == SigilStages.EssenceOf(root));
        }
    }
}
