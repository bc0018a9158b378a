/*
 * Builds the catalogue of map affixes once and passes each definition to ContentRules.Put. Each
 * call to A creates one affix family from a list of rows. Each row names a module, a form (added,
 * increased, more or set) and one value per tier. Tier values are written strongest first and
 * reversed in place, so the stored arrays run from the weakest tier to the strongest. Ids, names,
 * weights and space-separated tags pass through unchanged, except that the id gains a prefix.
 */
using System.Collections.Generic;

namespace PassiveTree
{
    internal static class ContentPool
    {
        /// <summary>
        /// Set on the first Ensure call, so the catalogue is built at most once.
        /// </summary>
        static bool made;
        /// <summary>
        /// Shared tier-level array used by every multi-tier affix; single-tier affixes get null
        /// instead.
        /// </summary>
        static readonly int[] Levels = { 0, 19, 43, 97, 181 };

        static ContentRules.AffixRow R(string module, ContentRules.Form form, float[] tiers, bool whole = false, string reward = null)
        {
            return new ContentRules.AffixRow { Module = module, Form = form, Tiers = tiers, Whole = whole, Reward = reward };
        }

        private static void A(string id, string name, float weight, string tags, params ContentRules.AffixRow[] rows)
        {
            // The Id gains a "pov." prefix while Family keeps the bare id. Only the first row's
            // tier count decides whether TierLevels is set.
            var d = new ContentRules.AffixDef { Id = "pov." + id, Name = name, Family = id, Weight = weight, TierLevels = rows[0].Tiers.Length > 1 ? Levels : null };
            // Tags are split on single spaces, and each word becomes one tag.
            foreach (var t in tags.Split(' ')) d.Tags.Add(t);
            // Array.Reverse works in place, so the arrays passed in are changed: P(60, 50, 40, 30,
            // 20) gives 0.6, 0.5, 0.4, 0.3, 0.2 and is stored as 0.2, 0.3, 0.4, 0.5, 0.6.
            foreach (var x in rows) System.Array.Reverse(x.Tiers);
            d.Rows.AddRange(rows);
            ContentRules.Put(d);
        }

        /// <summary>
        /// Turns percentages into fractions, so 150 becomes 1.5.
        /// </summary>
        static float[] P(params float[] percents)
        {
            var r = new float[percents.Length];
            for (int i = 0; i < r.Length; i++) r[i] = percents[i] / 100f;
            return r;
        }
        /// <summary>
        /// Leaves values as written, for whole counts and for the Set rows of beyond-mercy.
        /// </summary>
        static float[] V(params float[] v) { return v; }
        /// <summary>
        /// An Added row in the extra module, with Reward naming the kind and percentages converted
        /// by P.
        /// </summary>
        static ContentRules.AffixRow Extra(string type, params float[] percents)
            => R("extra", ContentRules.Form.Added, P(percents), false, type);

        internal static void Ensure()
        {
            if (made) return;
            made = true;
            // Short local aliases for the four forms used in the rows below.
            const ContentRules.Form Add = ContentRules.Form.Added, Inc = ContentRules.Form.Increased, More = ContentRules.Form.More, Set = ContentRules.Form.Set;

            A("heavy-coffers", "Heavy Coffers", 100f, "area creature reward danger", R("quantity", Inc, P(60, 50, 40, 30, 20)), R("enemy-life", More, P(50, 42, 35, 27, 20)));
            A("gilded-peril", "Gilded Peril", 100f, "area creature reward danger", R("rarity", Inc, P(50, 42, 35, 27, 20)), R("enemy-damage", More, P(40, 34, 28, 22, 16)));
            A("grave-spoils", "Grave Spoils", 100f, "area creature reward danger", Extra("gear", 15, 12, 10, 8, 6), R("enemy-life", More, P(50, 42, 35, 27, 20)));
            A("runed-hoard", "Runed Hoard", 100f, "area creature reward", Extra("coins", 80, 65, 50, 40, 30));
            // Rows marked whole carry counts written with V, not percentages.
            A("rising-host", "Rising Host", 100f, "area creature danger", R("stars", Add, V(2, 2, 1, 1, 1), true));
            A("crowned-guardian", "Crowned Guardian", 80f, "area boss danger", R("boss-stars", Add, V(3, 2, 2, 1, 1), true));
            A("spoils-of-the-fallen", "Spoils of the Fallen", 100f, "area creature reward", R("quantity", Inc, P(40, 30, 22, 16, 10)), R("rarity", Inc, P(50, 40, 30, 22, 15)));
            A("twin-thrones", "Twin Thrones", 40f, "area boss danger", R("bosses", Add, V(2, 1, 1, 1, 1), true));
            // A single value of 100 gives one tier of 1.0, so this affix gets no TierLevels.
            A("fated-treasure", "Fated Treasure", 3f, "boss reward", Extra("unique", 100));

            A("teeming", "Teeming", 100f, "area danger reward", R("monsters", Inc, P(40, 32, 25, 18, 12)), R("quantity", Inc, P(20, 16, 12, 9, 6)));
            A("fortified", "Fortified", 100f, "area creature danger reward", R("enemy-life", More, P(80, 65, 50, 35, 25)), R("quantity", Inc, P(30, 24, 18, 13, 9)));
            A("savage", "Savage", 100f, "area creature danger reward", R("enemy-damage", More, P(50, 40, 30, 22, 15)), R("rarity", Inc, P(40, 32, 25, 18, 12)));
            A("empowered", "Empowered", 80f, "area creature danger reward", R("modifiers", Add, V(3, 2, 2, 1, 1), true), R("rarity", Inc, P(45, 36, 28, 20, 14)));
            A("starfall", "Starfall", 80f, "area danger reward", R("star-chance", Inc, P(150, 120, 90, 60, 40)), R("quantity", Inc, P(15, 12, 9, 7, 5)));
            A("unbound", "Unbound", 50f, "area danger", R("max-stars", Add, V(4, 3, 2, 2, 1), true), R("star-chance", Inc, P(60, 50, 40, 30, 20)));
            A("deepening", "Deepening", 60f, "area creature danger reward", R("levels", Add, V(12, 9, 6, 4, 2), true), R("quantity", Inc, P(25, 20, 15, 11, 8)));
            // The Set rows keep raw values (3.0 down to 1.6 and 3.5 down to 2.1) rather than
            // fractions, next to quantity and rarity rows converted from percentages.
            A("beyond-mercy", "Beyond Mercy", 30f, "area danger reward", R("difficulty-life", Set, V(3.0f, 2.6f, 2.2f, 1.9f, 1.6f)), R("difficulty-damage", Set, V(3.5f, 3.0f, 2.6f, 2.3f, 2.1f)), R("quantity", Inc, P(60, 50, 40, 30, 20)), R("rarity", Inc, P(60, 50, 40, 30, 20)));
            A("hulking", "Hulking", 100f, "area creature danger", R("enemy-life", Inc, P(120, 100, 80, 60, 40)));
            A("vicious", "Vicious", 100f, "area creature danger", R("enemy-damage", Inc, P(60, 50, 40, 30, 20)));

            // Each remaining affix has one extra row for a named reward kind; for example, Minted
            // is stored as 0.03, 0.04, 0.05, 0.065, 0.08 after conversion and reversal.
            A("runic", "Runic", 80f, "area creature reward", Extra("runes", 10, 8, 6, 4, 3));
            A("minted", "Minted", 80f, "area creature reward", Extra("currency", 8, 6.5f, 5, 4, 3));
            A("alloyed", "Alloyed", 60f, "area creature reward", Extra("alloys", 6, 5, 4, 3, 2));
            A("gemmed", "Gemmed", 50f, "area creature reward", Extra("gems", 4, 3.2f, 2.5f, 2, 1.5f));
            A("jewelled", "Jewelled", 50f, "area creature reward", Extra("jewels", 5, 4, 3, 2.5f, 2));
            A("charted", "Charted", 40f, "area creature reward", Extra("maps", 4, 3.2f, 2.5f, 2, 1.5f));
            A("armed", "Armed", 60f, "area creature reward", Extra("weapons", 12, 10, 8, 6, 4));
            A("plated", "Plated", 60f, "area creature reward", Extra("armour", 12, 10, 8, 6, 4));
            A("adorned", "Adorned", 50f, "area creature reward", Extra("jewellery", 8, 6.5f, 5, 4, 3));
        }
    }
}
