/*
 * Computes gem levels. ChipsOf and LimitScope map a gem's tag flags to chip subjects through the
 * tagChips table, Bonus reads the GemLevel stat for those subjects, and Working adds that bonus to
 * the clamped rank. Granted turns character level into a rank by biome progress. Grow, OfRow and
 * Knob scale values by the rank of a board node, with GemCatalog.Rank doing the growth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    // Gem levels: an instance's rank plus the levels its chips grant, the
    // rank the world grants by progress, and how a gem's rank grows its
    // values.
    public static class GemLevels
    {
        // The chip subjects a gem answers to: those of its tags, Elemental
        // for any elemental tag, and Attack for techniques and attack gems.
        public static Subjects ChipsOf(GemDef d)
        {
            Subjects r;
            r = new Subjects { };
            if (d == null) return r;
            // Tags is a flag set, so a gem tagged Fire and Area gets Fire and Area here, and
            // Elemental from the next line.
            foreach (var p in tagChips) if ((d.Tags & p.Key) != 0) r.Add(p.Value);
            if ((d.Tags & (Tag.Lightning | Tag.Fire | Tag.Cold)) != 0) r.Add(Subject.Elemental);
            // A technique and every attack gem answer to the Attack subject.
            if (d.Role == Role.Technique || (d.Tags & Tag.Attack) != 0) r.Add(Subject.Attack);
            return r;
        }

        // Adds to a scope the subjects of the gem's element and damage tags.
        internal static Subjects LimitScope(GemDef d, Subjects scope)
        {
            if (d == null) return scope;
            foreach (var p in tagChips)
                if ((p.Key & (Tag.Lightning | Tag.Fire | Tag.Cold | Tag.Physical | Tag.Poison | Tag.Spirit)) != 0
                    && (d.Tags & p.Key) != 0) scope.Add(p.Value);
            return scope;
        }

        // A skill gem's bonus levels: the whole gem levels its chips grant,
        // read live from the stats.
        public static int Bonus(GemDef d, StatSet s)
        {
            if (d == null || s == null || !d.IsSkill || d.Rankless) return 0;
            // Only whole levels count, so 2.9 grants 2. The .001 lets a stat summing to 1.9999
            // still grant 2, and a negative total grants 0.
            return Mathf.Max(0, Mathf.FloorToInt(s.Get(Stat.GemLevel, ChipsOf(d)) + .001f));
        }

        // An instance's working level: its rank plus the bonus; rankless
        // gems are 1.
        public static int Working(GemInstance g, StatSet s)
        {
            if (g?.Def == null) return 1;
            if (g.Def.Rankless) return 1;
            // The bonus is added after the clamp, so a gem at its TopRank with chips works above
            // its top rank.
            return Mathf.Clamp(g.Rank, 1, g.Def.TopRank) + Bonus(g.Def, s);
        }

        // The rank the world grants at a character level: one step for each
        // biome reached and one more halfway to the next, spread over the
        // gem's range.
        public static int Granted(GemDef d, int level)
        {
            if (d == null || d.Rankless) return 1;
            var biomes = new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
            int step = 1; // first step: Meadows
            for (int i = 0; i < biomes.Length; i++)
            {
                // Biomes are walked in order and the loop stops at the first one whose level is
                // not reached, so the step comes from the last biome reached.
                int L = BiomeLevels.Of(biomes[i]);
                if (level < L) break;
                // The last biome has no midpoint to a next one, so reaching it gives step 2*7+1 =
                // 15, the top.
                if (i == biomes.Length - 1) { step = 2 * i + 1; break; }
                int next = BiomeLevels.Of(biomes[i + 1]);
                // Reaching biome i gives 2i+1, plus one from the midpoint to the next biome's
                // level. Reaching the third biome (i = 2) gives 5, or 6 past the midpoint.
                step = 2 * i + 1 + (level >= (L + next) / 2 ? 1 : 0);
            }
            // Steps 1..15 spread over ranks 1..TopRank. With TopRank 20, step 6 gives
            // round(5*19/14 = 6.79) + 1 = 8; step 1 gives 1, and step 15 gives 20.
            return Mathf.Clamp(Mathf.RoundToInt((step - 1) * (d.TopRank - 1) / 14f) + 1, 1, d.TopRank);
        }
        /// <summary>
        /// Without current progress, the character counts as level 1.
        /// </summary>
        public static int GrantedNow(GemDef d) { return Granted(d, Progress.Current?.Level ?? 1); }

        public static float Grow(Node n)
        {
            // A node without a gem, or with a rankless one, grows nothing: the factor is 1.
            return (n?.Gem != null && !n.Def.Rankless) ? GemCatalog.Rank(n.Def, 1f, n.Rank) : 1f;
        }
        public static float OfRow(Stat row, ItemDrop.ItemData weapon = null)
        { return Grow(GemTechniques.NodeOfRow(row, weapon)); }
        public static float Knob(string knob)
        {
            float v = Tunables.Of(knob);
            var sch = GemPlayer.Scheme;
            if (sch == null) return v;
            Node best = null;
            foreach (var n in sch.Nodes.Values)
                if (n.Works && n.Def.GrowKnobs.Contains(knob) && (best == null || n.Rank > best.Rank)) best = n;
            return v * Grow(best);
        }

        /// <summary>
        /// With no current progress the stats are null, so Bonus returns 0.
        /// </summary>
        public static int Working(GemInstance g) { return Working(g, Progress.Current?.Stats); }
        // Gem tags and the chip subjects they answer to.
        static readonly KeyValuePair<Tag, Subject>[] tagChips =
        {
            new KeyValuePair<Tag, Subject>(Tag.Fire, Subject.Fire),
            new KeyValuePair<Tag, Subject>(Tag.Cold, Subject.Frost),
            new KeyValuePair<Tag, Subject>(Tag.Lightning, Subject.Lightning),
            new KeyValuePair<Tag, Subject>(Tag.Poison, Subject.Poison),
            new KeyValuePair<Tag, Subject>(Tag.Physical, Subject.Physical),
            new KeyValuePair<Tag, Subject>(Tag.Spirit, Subject.Spirit),
            new KeyValuePair<Tag, Subject>(Tag.Area, Subject.Area),
            new KeyValuePair<Tag, Subject>(Tag.Projectile, Subject.Projectile),
            new KeyValuePair<Tag, Subject>(Tag.Minion, Subject.Minion),
            new KeyValuePair<Tag, Subject>(Tag.Channeling, Subject.Channeling),
            new KeyValuePair<Tag, Subject>(Tag.Spell, Subject.Spell),
            new KeyValuePair<Tag, Subject>(Tag.Aura, Subject.Aura),
            new KeyValuePair<Tag, Subject>(Tag.Curse, Subject.Curse),
            new KeyValuePair<Tag, Subject>(Tag.Ailment, Subject.Ailment),
            new KeyValuePair<Tag, Subject>(Tag.Strike, Subject.Strike),
            new KeyValuePair<Tag, Subject>(Tag.Slam, Subject.Slam),
            new KeyValuePair<Tag, Subject>(Tag.Wave, Subject.Wave),
            new KeyValuePair<Tag, Subject>(Tag.Construct, Subject.Construct),
            new KeyValuePair<Tag, Subject>(Tag.Movement, Subject.Movement),
            new KeyValuePair<Tag, Subject>(Tag.Raven, Subject.Raven),
        };
    }
}
