using System;
using PassiveTree.Loot;

namespace PassiveTree.RunicCraft
{
    /// <summary>Runestones drop from foes, and which ones: a stone only turns up once the place of the
    /// drop has reached the biome it first belongs to.
    /// Chances are set in loot.txt like every other drop: `glyph-chance &lt;source&gt; &lt;number&gt;`.
    /// Sources: boss, elite (elite-1 / elite-2 by star), chest (any chest),
    /// dungeon-chest. A source left out falls back to the old ways.</summary>
    public static class GlyphLoot
    {
        /// <summary>The runestone chance for one drop - what loot.txt says, or the old ways when it says nothing.</summary>
        public static float Chance(LootDrops.Context ctx)
        {
            // Loads loot.txt on first use, so the chance table is filled before it is read.
            LootCatalog.Ensure();
            // An elite with no stars gets no key and so always falls through to the built-in
            // chances.
            var key = ctx.Source == "elite" ? (ctx.Stars >= 2 ? "elite-2" : ctx.Stars >= 1 ? "elite-1" : null) : ctx.Source;
            // A chance set in loot.txt wins even when it is zero, which turns that source off.
            if (key != null && LootCatalog.GlyphChances.TryGetValue(key, out var c)) return c;
            return Default(ctx);
        }
        /// <summary>
        /// The built-in chances, used for any source loot.txt does not name; an unknown source
        /// gives 0.
        /// </summary>
        public static float Default(LootDrops.Context ctx)
        {
            switch (ctx.Source)
            {
                case "boss":         return 0.5f;
                case "elite":        return ctx.Stars >= 2 ? 0.12f : ctx.Stars >= 1 ? 0.06f : 0f;
                case "dungeon-chest":return 0.10f;
                case "chest":        return 0.03f;
                default:             return 0f;
            }
        }

        /// <summary>The stage of where the drop happened.</summary>
        public static int Stage(LootDrops.Context ctx)
        {
            // A known drop level wins; the ocean's own level is counted as the swamp's stage.
            if (ctx.Level > 0) return Defs.Stage(ctx.Biome == "Ocean" && ctx.Level == BiomeLevels.Of(Heightmap.Biome.Ocean)
                ? Heightmap.Biome.Swamp : BiomeLevels.BiomeAt(ctx.Level));
            // With no level, a boss is placed by the biome listed for it in the boss table,
            // matched without regard to case.
            if (ctx.Boss && ctx.Creature != null)
                foreach (var b in CreatureLevels.Bosses)
                    if (string.Equals(b.Item1, ctx.Creature, StringComparison.OrdinalIgnoreCase)) return Defs.Stage(b.Item3);
            // Last resort is the biome name; an empty or unknown name gives stage 0, the earliest.
            if (Enum.TryParse((ctx.Biome ?? ""), out Heightmap.Biome bio))
                return bio != Heightmap.Biome.Ocean ? Defs.Stage(bio) : Defs.Stage(Heightmap.Biome.Swamp);
            return 0;
        }

        /// <summary>The glyph to drop, or null. <paramref name="rng"/> is a plain Unity-free generator
        /// so this can be tested without the game.</summary>
        public static string Roll(LootDrops.Context ctx, Random rng)
        {
            float chance = Chance(ctx);
            // Drawing the chance first means the weights are only added up when something actually
            // drops.
            if (chance <= 0f || rng.NextDouble() >= chance) return null;
            return Pick(ctx, rng);
        }

        /// <summary>The weighted pick alone, for a drop already decided elsewhere: null when no
        /// glyph is open at this stage.</summary>
        public static string Pick(LootDrops.Context ctx, Random rng)
        {
            int stage = Stage(ctx);
            float total = 0f;
            // Only glyphs open at this stage count toward the total, so the odds are spread among
            // them alone.
            foreach (var g in Defs.Glyphs) if (Open(g, stage, out var w)) total += w;
            if (total <= 0f) return null;
            // A weighted pick: with weights 3 and 1, r lands in [0,4) and the first glyph comes up
            // three times in four.
            double r = rng.NextDouble() * total;
            foreach (var g in Defs.Glyphs)
            {
                if (!Open(g, stage, out var w)) continue;
                r -= w;
                if (r < 0) return g.Id;
            }
            // Reached only through rounding at the very top of the range.
            return null;
        }

        /// <summary>What loot.txt says this glyph weighs and where it first turns up, when it says it, else what the code says;
        /// weight 0 takes it out of the drops.</summary>
        static bool Open(GlyphDef g, int stage, out float weight)
        {
            // A loot.txt entry replaces both the weight and the first biome together.
            var (w, b) = LootCatalog.Glyphs.TryGetValue(g.Id, out var o) ? o : (g.Weight, g.FirstBiome);
            weight = w;
            return w > 0f && Defs.Stage(b) <= stage;
        }
    }
}
