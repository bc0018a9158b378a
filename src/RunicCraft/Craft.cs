/*
 * Plans, checks and carries out one runic anvil action on one item. Me turns the player's
 * passive-tree stats into a Crafter. Prepare turns a list of alloy and glyph ids into a Plan: it
 * totals the dust costs, sorts the ids into alloys and glyphs, and runs Validate, which records
 * the first broken rule in Why and fills the preview lists. Commit is the entry point: it checks
 * the anvil, pays from stock, runs Apply on a clone of the item, and writes the stock and the
 * clone back together, or refunds. Apply hands off to DoForge when there is no main glyph and to
 * DoGlyph when there is one. It sets LootRoller's static knobs before the roll and always calls
 * ResetCraft afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    public static class Craft
    {
        /// <summary>
        /// The share of the forge pool that an alloy's properties are pushed towards. Only
        /// AlloyMultiplier reads it.
        /// </summary>
        const float Target = 0.35f;

        /// <summary>What the wearer's passive tree contributes to runic work. Without the tree only the base crit chance remains.</summary>
        public struct Crafter
        {
            /// <summary>
            /// Added to the 5% base in Me and passed to PotentialCost.Of.
            /// </summary>
            public float Crit;
            /// <summary>
            /// Fraction taken off the potential cost, from 0 to 0.9.
            /// </summary>
            public float Cut;
            /// <summary>
            /// Chance from 0 to 1 that DoForge raises one newly rolled property by a tier.
            /// </summary>
            public float TierUp;
            /// <summary>
            /// Passed unchanged to LootRoller.Forge.
            /// </summary>
            public float TierPct;
            /// <summary>
            /// Copied into LootRoller.RareBias for the length of one Apply.
            /// </summary>
            public float Rare;
            /// <summary>
            /// Copied into LootRoller.MaxRoll for the length of one Apply.
            /// </summary>
            public float MaxRoll;
            /// <summary>
            /// Either 0 or 1. Commit adds it to the anvil's own slot count.
            /// </summary>
            public int ExtraSlots;
            /// <summary>
            /// Passed to PotentialCost.Of.
            /// </summary>
            public bool Overdraft;
        }

        // What the wearer's tree contributes, through the ordinary stats pipeline.
        // Without the tree: baseline 5% crit and nothing else.
        public static Crafter Me()
        {
            // When there is no progress or no stats, the Crafter keeps only the baseline crit.
            var s = Progress.Current?.Stats;
            var w = new Crafter { Crit = 0.05f };
            if (s == null) return w;
            // These tags scope most lookups to rune crafting. TierUp and MaxRoll are read without
            // tags.
            var tags = Subjects.Of(Subject.RuneCraft).Slotted();
            w.Crit += Mathf.Max(0, s.Get(Stat.CritChance, tags));
            // A discount arrives as a negative CostPct, so a CostPct of -0.2 gives a Cut of 0.2. A
            // positive CostPct clamps to 0, and discounts stop at 90%.
            w.Cut = Mathf.Clamp(-s.Get(Stat.CostPct, tags), 0f, 0.9f);
            // The value is rounded first and then capped, so 1.6 becomes 2 and then 1. No tree can
            // grant more than one extra slot.
            w.ExtraSlots = Mathf.Clamp(Mathf.RoundToInt(s.Get(Stat.CapacityFlat, tags)), 0, 1);
            w.Overdraft = s.Has(Stat.PotentialOverdraft);
            w.TierUp = Mathf.Clamp01(s.Get(Stat.AffixTierUpChance));
            w.TierPct = s.Get(Stat.AffixTierPct, tags);
            w.Rare = s.Get(Stat.RarityPct, tags);
            w.MaxRoll = Mathf.Clamp01(s.Get(Stat.AffixMaxRollChance));
            return w;
        }

        static string T(string key, string en) => L.Id(key, en);

        /// <summary>
        /// Builds a Plan from the ids without changing the item. Null ids are dropped. An
        /// incompatible combination sets Incompatible as well as Why, so callers can tell a bad
        /// choice of mods from a bad item.
        /// </summary>
        public static Plan Prepare(ItemDrop.ItemData item, IList<string> mods, int slots, Crafter me)
        {
            var p = new Plan { Item = item };
            foreach (var id in mods) if (id != null) p.Mods.Add(id);
            // A retired alloy stops the plan before any cost is worked out.
            if (p.Mods.Any(Defs.RetiredMaterial))
            {
                p.Why = L.Id("runic.why.retired-alloy", "This alloy can no longer be used");
                p.Incompatible = true;
                return p;
            }

            // Cost. Bare azurite dust is the floor for every action.
            int bump = 0;
            // 30 dust is charged even with no mods. Each id's dust and divine dust are added on
            // top of it.
            p.Dust = 30;
            foreach (var id in p.Mods)
            {
                // Each id supplies a potential bump, dust and divine dust. The bumps are summed
                // into the potential cost further down.
                Defs.CostOf(id, out var add, out var dust, out var pdust);
                bump += add;
                p.Dust += dust;
                p.Divine += pdust;
            }

            foreach (var id in p.Mods)
            {
                // An id that is neither an alloy nor a glyph is skipped here. It still counted
                // towards cost above, and it still counts towards slots and duplicates in
                // Validate.
                if (Defs.Alloy(id) is {} al) { p.Alloys.Add(al); continue; }
                if (Defs.Glyph(id) is not { } g) continue;
                if (g.Main)
                {
                    // With two main glyphs the first one is kept. Setting Why here means Validate
                    // never runs for this plan.
                    if (p.Main != null) { p.Why = L.Id("runic.why.two-main", "Only one main glyph per action"); p.Incompatible = true; }
                    else p.Main = g;
                }
                if (g.Support == GlyphSupport.Tempering || g.Support == GlyphSupport.LastHeat)
                {
                    // With two tier glyphs the last one wins, but Why is already set, so the plan
                    // is rejected anyway.
                    if (p.TierGlyph != null) { p.Incompatible = true; p.Why = L.Id("runic.why.one-tier-glyph", "Choose one tier glyph"); }
                    p.TierGlyph = g;
                }
                switch (g.Support)
                {
                    case GlyphSupport.ThreeKnots: p.ThreeKnots = true; break;
                    case GlyphSupport.Norns: p.Norns = true; break;
                    case GlyphSupport.Depths: p.Depths = true; break;
                    case GlyphSupport.Memory: p.Memory = true; break;
                    case GlyphSupport.Echo: p.Echo = true; break;
                    case GlyphSupport.Delay: p.Delay = true; break;
                }
            }
            // A plan without a main glyph is a forging, which rerolls the item as rare.
            p.Forge = p.Main == null;
            // The Glyph of Delay passes 0.3 into the cost. The tree supplies the cut, the crit and
            // the overdraft.
            p.Cost = PotentialCost.Of(bump, me.Cut, me.Crit, p.Delay ? 0.3f : 0f, me.Overdraft);
            Potential.Of(item, out p.Current, out p.Max);

            // What the forge will roll.
            var tags = ItemTags.Of(item);
            // The title counts rare prefix plus suffix capacity. With Three Knots it shows two
            // fewer, matching the one prefix and one suffix slot that DoForge holds back. For
            // example, 3 + 3 is shown as 4.
            int cap = LootRoller.Capacity(ItemRarity.Rare, LootCatalog.Place.Prefix, tags)
                    + LootRoller.Capacity(ItemRarity.Rare, LootCatalog.Place.Suffix, tags);
            p.Title = p.Forge
                ? string.Format(L.Id("runic.action.forge-n", "Forge: a rare item with {0} new properties"), p.ThreeKnots ? cap - 2 : cap)
                : Effect(p.Main);
            // An error already found keeps its own message. Validate runs only on a plan that has
            // not yet been refused.
            if (p.Why != null) return p;
            p.Why = Validate(p, slots);
            return p;
        }

        /// <summary>
        /// The chance the void adds a socket, and how it erodes.
        /// Each phantom socket already present divides the chance by the falloff.
        /// </summary>
        public static float VoidChance(ItemDrop.ItemData it) => VoidChance(ItemSockets.Phantoms(it));

        /// <summary>Same curve for the Wiki, which knows the socket count and not the item.</summary>
        public static float VoidChance(int phantoms)
        {
            // The falloff is at least 1, so phantoms never raise the chance. With a chance of 0.5,
            // a falloff of 2 and two phantoms, the result is 0.5 / 2² = 0.125. A negative count is
            // treated as 0.
            float falloff = Mathf.Max(1f, Tunables.Of("runic.void.falloff"));
            return Mathf.Clamp01(Tunables.Of("runic.void.chance")) / Mathf.Pow(falloff, Mathf.Max(0, phantoms));
        }

        /// <summary>The chance as the player reads it: always a percentage, never a raw fraction.</summary>
        public static string VoidChanceText(ItemDrop.ItemData it)
        {
            float pct = VoidChance(it) * 100f;
            // Under 10% one decimal is kept, so 0.045 reads "4.5%". Otherwise the value is whole,
            // so 0.35 reads "35%". The invariant culture fixes the decimal point.
            return pct.ToString(VoidChance(it) < 0.1f ? "0.#" : "0",
                System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>A glyph's effect text after tunables and the locale.</summary>
        public static string Effect(GlyphDef g) => g == null ? "" : Wiki.Live(L.Id("item." + g.Id + ".effect", g.Effect));

        /// <summary>
        /// The weight multiplier an alloy earns on one forging: enough to bring its share of the
        /// item's catalogue up towards <see cref="Target"/>, at least 1.25, and never past a
        /// ceiling of one plus the groups on offer, eight at most.
        /// </summary>
        internal static float AlloyMultiplier(float share, int groups)
        {
            // For example, a share of 0.1 with 3 groups gives 0.35 × 0.9 / 0.065 ≈ 4.85, clamped
            // to min(8, 4) = 4. A share of 0.5 gives about 0.54, raised to 1.25. The 0.0001 floor
            // keeps a share of 0 from dividing by zero.
            float wanted = Target * (1f - share) / Mathf.Max(0.0001f, share * 0.65f);
            return Mathf.Clamp(wanted, 1.25f, Mathf.Min(8, 1 + groups));
        }

        /// <summary>
        /// Returns null when the plan may go ahead, and otherwise a message. The checks run in
        /// order: the item itself, the shape of the mod list, forge or glyph compatibility,
        /// potential, then the rules for each operation. As it goes it fills Touches, Shares,
        /// AlloyMult and Risk for the preview.
        /// </summary>
        static string Validate(Plan p, int slots)
        {
            var it = p.Item;
            if (it == null) return L.Id("runic.why.no-item", "Place an item to craft");
            if (it.m_dropPrefab != null && LootAffixes.HasUnique(it.m_dropPrefab.name))
                return L.Id("runic.why.unique", "Unique items cannot be crafted with runes");
            if (ItemLock.Legendary(it)) return ItemLock.Why(it);
            if (!Potential.Eligible(it))
                return L.Id("runic.why.not-eligible", "This item cannot be crafted with runes");
            if (Identify.Unidentified(it))
                return L.Id("ui.identify.needed", "This item must be identified before it can be used");
            if (ItemLock.Is(it)) return ItemLock.Why(it);
            // An item with locked properties accepts only Brokkr and the void.
            if (ItemLock.Properties(it) && (p.Main == null
                || (p.Main.Op != GlyphOp.Brokkr && p.Main.Op != GlyphOp.Void)))
                return ItemLock.Why(it);
            if (LootSystem.Disabled) return L.Id("loot.why.disabled", "The loot system is disabled on this server");

            // Any id listed twice fails, whether it is an alloy or a glyph.
            if (p.Mods.Count != p.Mods.Distinct().Count())
                return L.Id("runic.why.duplicate", "Each alloy and glyph can be used once per action");
            // Slots already includes the tree's extra slot, which Commit adds.
            if (p.Mods.Count > slots) return L.Id("runic.why.slots", "Not enough open slots on this anvil");

            // A tier glyph needs forging and at least one alloy to favour.
            if (p.TierGlyph != null && !p.Forge)
                return Compat(p, L.Id("runic.why.forge-only", "This glyph only works with forging"));
            if (p.TierGlyph != null && p.Alloys.Count == 0)
                return L.Id("runic.why.tier-alloy", "Add an alloy for the tier glyph");

            if (!p.Forge)
            {
                if (p.Alloys.Count > 0) return Compat(p, L.Id("runic.why.alloy-main", "Alloys only change forging; remove them or the main glyph"));
                if (p.ThreeKnots || p.Depths || p.Memory) return Compat(p, L.Id("runic.why.forge-only", "This glyph only works with forging"));
                if (p.Norns) return Compat(p, L.Id("runic.why.norns", "The Glyph of the Norns needs an action that rolls property values"));
            }
            else if (p.Alloys.Count > 0)
            {
                // Each alloy's weight multiplier follows from its share of the item's pool
                // and the number of property groups it covers.
                var pool = LootRoller.ForgePool(p.Item, out int ilvl);
                float WeightSum(Func<LootCatalog.AffixDef, float> m)
                {
                    float sum = 0f;
                    foreach (var d in pool) sum += d.Weight * m(d);
                    return sum;
                }
                // The plain weight of the whole pool, which is the denominator of each alloy's
                // share.
                float total = WeightSum(m => 1f);
                foreach (var al in p.Alloys)
                {
                    var groups = new HashSet<string>();
                    float mine = 0f;
                    foreach (var d in pool)
                        if (al.ForgeMatches(d)) { mine += d.Weight; groups.Add(string.IsNullOrEmpty(d.Group) ? d.Id : d.Group); }
                    // An alloy that matches nothing on this item makes the whole combination
                    // incompatible.
                    if (mine <= 0f)
                        return Compat(p, string.Format(L.Id("runic.why.alloy-none", "{0} has no properties to favour on this item"), Anvil.NameOf(al.Id)));
                    // For example, 40 matched weight out of 400 gives a share of 0.1.
                    p.AlloyMult[al] = AlloyMultiplier(mine / total, groups.Count);
                }
                if (p.TierGlyph != null)
                {
                    // At least one property favoured by an alloy must allow two or more tiers with
                    // positive weight at this item level. Otherwise the tier glyph would have
                    // nothing to choose between.
                    if (!pool.Any(d => p.Alloys.Any(a => a.ForgeMatches(d))
                        && d.Tiers.Count(t => t.Allows(ilvl) && t.Weight > 0f) > 1))
                        return L.Id("runic.why.tier-single", "No alloy property has two available tiers at this item level");
                    p.Touches.Add(Effect(p.TierGlyph));
                }

                // How the forging comes out: odds instead of slogans.
                float pooled = WeightSum(m => Mult(p, m));
                foreach (var al in p.Alloys)
                {
                    float mine = 0f, boosted = 0f;
                    foreach (var d in pool) if (al.ForgeMatches(d)) { mine += d.Weight; boosted += d.Weight * Mult(p, d); }
                    p.Shares.Add((al, total > 0f ? mine / total : 0f, pooled > 0f ? boosted / pooled : 0f));
                }
            }
            // The Glyph of Echo counts itself, so it needs at least one other id beside it.
            if (p.Echo && p.Mods.Count < 2)
                return L.Id("runic.why.echo", "The Glyph of Echo needs another alloy or glyph to keep");

            // Potential. An item with none left accepts no craft at all.
            if (p.Current <= 0)
                return L.Id("runic.why.no-potential", "This item has no potential left");
            // The message shows Cost.Normal and the potential left, not any overdraft figure.
            if (!p.Cost.Affordable(p.Current))
                return string.Format(L.Id("runic.why.potential", "Not enough potential: {0} needed, {1} left"), p.Cost.Normal, p.Current);

            // An item without an envelope is treated as having no properties.
            var affixes = GearEnvelope.Of(it)?.Affixes ?? new List<GearEnvelope.Affix>();
            // True when any existing property is sealed. Forging keeps such a property, and
            // Cleansing refuses to run.
            bool sealed_ = affixes.Exists(a => ItemSeal.Is(it, a));
            if (p.Forge)
            {
                // Rarities are compared through their enum values.
                if ((int)Rarity.MaxFor(it) < (int)ItemRarity.Rare)
                    return L.Id("runic.why.no-rare", "This item cannot become rare");
                // What the rare roll can actually give this item, less the Three Knots reroll room.
                var itemPool = LootRoller.ForgePool(it);
                // Counts the pool definitions available for each place. A full rare roll needs the
                // capacity, minus the one slot Three Knots holds back.
                int preCap0 = itemPool.Count(d => d.Place == LootCatalog.Place.Prefix);
                int sufCap0 = itemPool.Count(d => d.Place == LootCatalog.Place.Suffix);
                if (preCap0 < LootRoller.Capacity(ItemRarity.Rare, LootCatalog.Place.Prefix, ItemTags.Of(it)) - (p.ThreeKnots ? 1 : 0)
                    || sufCap0 < LootRoller.Capacity(ItemRarity.Rare, LootCatalog.Place.Suffix, ItemTags.Of(it)) - (p.ThreeKnots ? 1 : 0))
                    return L.Id("runic.why.pool", "Not enough properties fit this item for a full forging");
                p.Touches.Add(L.Id("runic.touch.affixes", "all prefixes and suffixes are replaced"));
                if (p.Memory) p.Touches.Add(L.Id("runic.touch.memory", "one random property survives"));
                if (sealed_) p.Touches.Add(L.Id("runic.touch.sealed", "the sealed property stays"));
                p.Touches.Add(L.Id("runic.touch.rare", "the item becomes rare"));
                // Memory needs at least one unsealed property, since sealed ones are kept anyway.
                if (p.Memory && affixes.FindAll(a => !ItemSeal.Is(it, a)).Count == 0)
                    return L.Id("runic.why.memory", "The Glyph of Memory needs a property to keep");
                return null;
            }

            // Main is never null here, because every plan without a main glyph returned in the
            // forge branch.
            switch (p.Main.Op)
            {
                case GlyphOp.Brokkr:
                    if (Jewels.Is(it)) return Compat(p, L.Id("runic.why.jewel-quality", "Jewels have no quality"));
                    if (!ItemQuality.Applies(it))
                        return Compat(p, L.Id("runic.why.utility-quality", "Quality does nothing on utility items"));
                    p.Touches.Add(L.Id("runic.touch.quality", "+1 quality"));
                    return null;
                case GlyphOp.Void:
                    if (!ItemSockets.CanHave(it)) return L.Id("runic.why.sockets", "This item cannot have sockets");
                    // Risk marks an outcome that depends on a roll. The void can fail and still
                    // cost potential.
                    p.Risk = true;
                    p.Touches.Add(string.Format(L.Id("runic.touch.phantom", "{0}: one more phantom socket"), VoidChanceText(it)));
                    return null;
                case GlyphOp.RemovePrefix:
                case GlyphOp.RemoveSuffix:
                {
                    var place = p.Main.Op == GlyphOp.RemovePrefix ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix;
                    // Only unsealed properties of the matching place count.
                    if (!affixes.Exists(a => a.Place == place && !ItemSeal.Is(it, a)))
                        return place == LootCatalog.Place.Prefix
                            ? L.Id("runic.why.no-prefix", "No prefix to remove")
                            : L.Id("runic.why.no-suffix", "No suffix to remove");
                    p.Touches.Add(place == LootCatalog.Place.Prefix
                        ? L.Id("runic.touch.prefix", "one random prefix is removed")
                        : L.Id("runic.touch.suffix", "one random suffix is removed"));
                    return null;
                }
                case GlyphOp.Cleansing:
                    if (affixes.Count == 0) return L.Id("runic.why.no-affixes", "The item has no properties to remove");
                    // Cleansing removes everything, so a single sealed property blocks it.
                    // Sifting, by contrast, only skips sealed properties.
                    if (sealed_) return L.Id("runic.why.sealed-all", "A sealed property cannot be removed");
                    p.Touches.Add(L.Id("runic.touch.cleanse", "every prefix and suffix is removed; nothing new is added"));
                    return null;
                case GlyphOp.Sifting:
                    if (!affixes.Exists(a => !ItemSeal.Is(it, a)))
                        return L.Id("runic.why.no-affixes", "The item has no properties to remove");
                    p.Touches.Add(L.Id("runic.touch.sift", "one property of the weakest tier is removed"));
                    return null;
                case GlyphOp.Ascension:
                {
                    int level = CurrentLevel(it);
                    if (level >= ItemMarks.LevelCap) return L.Id("runic.why.max-level", "The item is already at the highest item level");
                    // The gain is 5 levels up to the cap. For example, level 48 with a cap of 50
                    // shows "48 → 50".
                    p.Touches.Add(string.Format(L.Id("runic.touch.level", "item level {0} → {1}"), level, Mathf.Min(ItemMarks.LevelCap, level + 5)));
                    return null;
                }
                case GlyphOp.Reinforcement:
                    if (it.m_shared == null || !it.m_shared.m_useDurability)
                        return L.Id("runic.why.durability", "This item has no durability");
                    p.Touches.Add(L.Id("runic.touch.durability", "maximum durability ×1.25"));
                    return null;
            }
            // Any operation not handled above is refused as unsuitable for the item.
            return L.Id("rune.why.target", "This rune cannot be used on that item");
        }

        /// <summary>
        /// Marks the plan incompatible and passes the message through, so a check can do both in
        /// one return.
        /// </summary>
        static string Compat(Plan p, string why) { p.Incompatible = true; return why; }

        /// <summary>Weight multiplier: each matching alloy's own multiplier, and the Glyph of Depths.</summary>
        static float Mult(Plan p, LootCatalog.AffixDef d)
        {
            // Alloy bonuses add rather than multiply. Matching alloys at ×4 and ×2 give 1 + 3 + 1
            // = 5, not 8. The Glyph of Depths then triples properties with a weight of 300 or
            // less, giving 15. An alloy with no entry in AlloyMult adds nothing.
            float m = 1f;
            foreach (var a in p.Alloys)
                if (a.ForgeMatches(d))
                    m += (p.AlloyMult.TryGetValue(a, out float f) ? f : 1f) - 1f;
            if (p.Depths && d.Weight <= 300f) m *= 3f;   // Less common properties are three times as likely
            return m;
        }

        static int CurrentLevel(ItemDrop.ItemData it)
        {
            var env = GearEnvelope.Of(it);
            // A dropped item's level comes from its envelope. A crafted item, or one without an
            // envelope, takes its level from CraftLevel.
            return env != null && env.Origin != "craft" ? env.ItemLevel : CraftLevel.Of(it);
        }

        public sealed class Outcome
        {
            /// <summary>
            /// True only once Apply has finished and potential has been charged.
            /// </summary>
            public bool Done;
            public string Why;
            /// <summary>
            /// Potential charged by the cost roll.
            /// </summary>
            public int Spent;
            /// <summary>
            /// Set by the cost roll together with Kept.
            /// </summary>
            public bool Crit;
            public bool Kept;
            public bool Burned;
            /// <summary>
            /// True when the tree's tier-up landed on a property.
            /// </summary>
            public bool TierUp;
            public string Line;
            /// <summary>
            /// Stays true except when the void roll fails. A failed void still counts as Done.
            /// </summary>
            public bool Success = true;
            /// <summary>
            /// Ids the Glyph of Echo keeps. Commit does not take these from stock.
            /// </summary>
            public List<string> Saved = new List<string>();
        }

        /// <summary>Crafts on the given item. A failure puts the item back untouched.</summary>
        public static Outcome Apply(Plan p, ItemDrop.ItemData it, Crafter me, System.Random rng)
        {
            // Apply checks Ok again, so a plan that was refused never touches the item.
            var o = new Outcome();
            if (!p.Ok) { o.Why = p.Why; return o; }
            // The writes below run against a backup and are put back if anything fails midway.
            var before = it.Clone();
            // These static knobs stay in force only until the finally below calls ResetCraft.
            LootRoller.RareBias = me.Rare;
            LootRoller.MaxRoll = me.MaxRoll;
            try
            {
                if (p.Forge)
                {
                    if (!DoForge(p, it, me, rng, o)) { Restore(it, before); return o; }
                }
                else if (!DoGlyph(p, it, rng, o)) { Restore(it, before); return o; }
            }
            catch (Exception e)
            {
                Restore(it, before);
                o.Why = L.Id("runic.why.failed", "The action failed; nothing was spent");
                Plugin.Log?.LogWarning("[Runic craft] action cancelled: " + e);
                return o;
            }
            finally { LootRoller.ResetCraft(); }

            // Potential is charged only after a successful action. Every failure path returned
            // above with the potential unchanged.
            o.Spent = p.Cost.Roll(rng, out o.Kept, out o.Crit);
            // Potential left never drops below zero.
            int left = o.Burned ? 0 : Mathf.Max(0, p.Current - o.Spent);
            Potential.Set(it, left, p.Max);
            // Echo keeps each glyph and alloy on the anvil with a 35% chance,
            // and the Glyph of Echo never returns itself.
            if (p.Echo)
                foreach (var id in p.Mods)
                {
                    var glyph = Defs.Glyph(id);
                    // Each id is saved on its own 35% roll. The Echo glyph itself is never saved.
                    if ((glyph == null || glyph.Support != GlyphSupport.Echo) && rng.NextDouble() < 0.35) o.Saved.Add(id);
                }
            // Cached affix data is cleared so readers see the new envelope.
            ItemAffixes.Invalidate(it);
            o.Done = true;
            return o;
        }

        /// <summary>Puts the item back the way it was before a failed action wrote to it.</summary>
        static void Restore(ItemDrop.ItemData it, ItemDrop.ItemData from)
        {
            // The backup's data is copied into a new dictionary, so the item does not share it
            // with the backup. A null dictionary becomes an empty one.
            it.m_customData = new Dictionary<string, string>(from.m_customData ?? new Dictionary<string, string>());
            it.m_durability = from.m_durability;
            it.m_quality = from.m_quality;
            ItemAffixes.Invalidate(it);
        }

        /// <summary>
        /// Rerolls the item as rare. It keeps sealed properties, plus one Memory pick, and rolls
        /// the rest under the plan's weights and tier weights. It returns false when
        /// LootRoller.Forge gives no envelope, with o.Why already set.
        /// </summary>
        static bool DoForge(Plan p, ItemDrop.ItemData it, Crafter me, System.Random rng, Outcome o)
        {
            var env = GearEnvelope.Of(it);
            // Sealed properties are never rerolled: they are kept verbatim, and the forge rolls the rest over them.
            var keep = new List<GearEnvelope.Affix>();
            if (env != null) foreach (var a in env.Affixes) if (ItemSeal.Is(it, a)) keep.Add(a);

            int pre = LootRoller.Capacity(ItemRarity.Rare, LootCatalog.Place.Prefix, ItemTags.Of(it));
            int suf = LootRoller.Capacity(ItemRarity.Rare, LootCatalog.Place.Suffix, ItemTags.Of(it));
            // Three Knots leaves one prefix slot and one suffix slot out of the main roll.
            if (p.ThreeKnots) { pre--; suf--; }              // one slot left for the reroll to take

            if (p.Memory && env != null)
            {
                var mem = env.Affixes.FindAll(a => !ItemSeal.Is(it, a));
                // The Memory pick comes only from places that still have room after the sealed
                // properties. One of these is chosen at random.
                mem = mem.FindAll(a => Count(keep, a.Place) < (a.Place == LootCatalog.Place.Prefix ? pre : suf));
                if (mem.Count > 0) keep.Add(mem[rng.Next(mem.Count)]);
            }
            // The keep budget must not force a roll over capacity: sealed properties are kept whole.
            if (Count(keep, LootCatalog.Place.Prefix) > pre) { pre++; suf--; }
            if (Count(keep, LootCatalog.Place.Suffix) > suf) { suf++; pre--; }

            // Every pool definition is weighted by Mult, so alloys and Depths shape the roll.
            LootRoller.WeightMult = d => Mult(p, d);
            // With Three Knots the best tier is weighted double.
            if (p.ThreeKnots) LootRoller.BestTierMult = 2f;
            // The Glyph of the Norns turns on LootRoller's lucky rolls.
            LootRoller.Lucky = p.Norns;
            // With a tier glyph, properties an alloy favours get 2, or 3 with Last Heat; all others 1.
            var env2 = LootRoller.Forge(it, pre, suf, keep, me.TierPct, rng, out o.Why, p.TierGlyph == null ? null
                : (Func<LootCatalog.AffixDef, int>)(d => p.Alloys.Any(a => a.ForgeMatches(d)) ? (p.TierGlyph.Support == GlyphSupport.LastHeat ? 3 : 2) : 1));
            if (env2 == null) return false;

            // Tier-up: one rolled property one tier higher, drawn here so the outcome can show it.
            if (me.TierUp > 0f && rng.NextDouble() < me.TierUp)
            {
                // Kept properties are skipped, so only newly rolled properties that LootRoller can
                // raise are eligible. One of them is drawn at random.
                var ups = new List<int>();
                for (int i = 0; i < env2.Affixes.Count; i++)
                    if (!keep.Contains(env2.Affixes[i]) && LootRoller.CanTierUp(env2.Affixes[i], env2.ItemLevel, false)) ups.Add(i);
                if (ups.Count > 0)
                    o.TierUp = LootRoller.TierUpAt(env2, ups[rng.Next(ups.Count)], ItemTags.Of(it), env2.ItemLevel, rng, false);
            }

            // The rarity is set before the envelope is written.
            Rarity.Set(it, ItemRarity.Rare);
            env2.Write(it);
            o.Line = L.Id("runic.done.forged", "Forged anew");
            return true;
        }

        static int Count(List<GearEnvelope.Affix> l, LootCatalog.Place place)
        {
            int n = 0;
            foreach (var a in l) if (a.Place == place) n++;
            return n;
        }

        static bool DoGlyph(Plan p, ItemDrop.ItemData it, System.Random rng, Outcome o)
        {
            var env = GearEnvelope.Of(it);
            // The envelope is encoded and decoded to get a working copy. The edits go into this
            // copy, and only Write puts them on the item.
            var work = env != null ? GearEnvelope.Decode(env.Encode()) : null;  // safe copy for the affix edits
            var tags = ItemTags.Of(it);

            switch (p.Main.Op)
            {
                case GlyphOp.Brokkr:
                    ItemMarks.AddQuality(it);
                    o.Line = L.Id("runic.done.quality", "+1 quality");
                    return true;

                case GlyphOp.Void:
                    // A failed void roll still returns true, so potential is charged. Only a
                    // socket that cannot be added counts as a failure.
                    o.Success = rng.NextDouble() < VoidChance(it);
                    if (o.Success && !ItemSockets.AddPhantom(it)) { o.Why = L.Id("runic.why.sockets", "This item cannot have sockets"); return false; }
                    o.Line = o.Success ? L.Id("runic.done.phantom", "A phantom socket opened") : L.Id("runic.done.phantom-fail", "The void stayed closed");
                    return true;

                case GlyphOp.RemovePrefix:
                case GlyphOp.RemoveSuffix:
                {
                    var place = p.Main.Op == GlyphOp.RemovePrefix ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix;
                    // Unsealed properties of the chosen place are collected, and one is removed at
                    // random.
                    var victims = work.Affixes.FindAll(a => a.Place == place && !ItemSeal.Is(it, a));
                    if (victims.Count == 0) { o.Why = L.Id("runic.why.no-affixes", "The item has no properties to remove"); return false; }
                    work.Affixes.Remove(victims[rng.Next(victims.Count)]);
                    work.Write(it);
                    o.Line = L.Id("runic.done.removed", "A property was removed");
                    return true;
                }

                case GlyphOp.Cleansing:
                    if (work == null || work.Affixes.Count == 0 || work.Affixes.Exists(a => ItemSeal.Is(it, a)))
                    { o.Why = L.Id("runic.why.no-affixes", "The item has no properties to remove"); return false; }
                    work.Affixes.Clear();
                    work.Write(it);
                    o.Line = L.Id("runic.done.cleansed", "Every property burned away");
                    return true;

                case GlyphOp.Sifting:
                {
                    var all = work != null ? work.Affixes.FindAll(a => !ItemSeal.Is(it, a)) : new List<GearEnvelope.Affix>();
                    if (all.Count == 0) { o.Why = L.Id("runic.why.no-affixes", "The item has no properties to remove"); return false; }
                    // The lowest TierRank counts as the weakest. With ranks 1, 1 and 3, one of the
                    // two rank-1 properties is removed at random.
                    int worst = all.Min(a => TierRank(a));
                    var lows = all.FindAll(a => TierRank(a) == worst);
                    work.Affixes.Remove(lows[rng.Next(lows.Count)]);
                    work.Write(it);
                    o.Line = L.Id("runic.done.removed", "A property was removed");
                    return true;
                }

                case GlyphOp.Ascension:
                {
                    // A crafted item's level lives in its marks; a dropped item's in its envelope.
                    int level = CurrentLevel(it);
                    // The level rises by 5, capped. At the cap the target equals the current level
                    // and the action fails.
                    int target = Mathf.Min(ItemMarks.LevelCap, level + 5);
                    if (target <= level) { o.Why = L.Id("runic.why.max-level", "The item is already at the highest item level"); return false; }
                    // For a crafted item, levels are added through the marks. The envelope is then
                    // synced to the level CraftLevel reports.
                    if (work == null || work.Origin == "craft")
                    {
                        ItemMarks.AddLevel(it, target - level);
                        if (work != null) { work.ItemLevel = CraftLevel.Of(it); work.Write(it); }
                    }
                    else { work.ItemLevel = target; work.Write(it); }
                    o.Line = string.Format(L.Id("runic.done.level", "Item level {0}"), target);
                    return true;
                }

                case GlyphOp.Reinforcement:
                    // Changes only the item's marks and does not touch the envelope.
                    ItemMarks.Reinforce(it);
                    o.Line = L.Id("runic.done.reinforced", "Durability reinforced");
                    return true;
            }
            o.Why = L.Id("rune.why.target", "This rune cannot be used on that item");
            return false;
        }

        internal static int TierRank(GearEnvelope.Affix a)
        {
            // A rank of 0 or less means the tier is unranked. It gets int.MaxValue, so Sifting
            // picks it last.
            int r = TierNames.Rank(a.Tier);
            return r > 0 ? r : int.MaxValue;   // Unranked tiers sort last
        }

        // Commit ----------------------------------------------------------------

        /// <summary>
        /// Applies the crafting list against the anvil's stock. Everything runs under the
        /// anvil's busy flag: pay, craft, and write the item back through the container's
        /// own save, or commit nothing at all.
        /// </summary>
        public static Outcome Commit(Container c, IList<string> mods)
        {
            // The steps run in order: check the anvil, plan, pay, craft on a clone, record the
            // stock payment, commit the stock against a snapshot, then save the item. Any failure
            // before the final writes leaves the anvil's stored stock and the item as they were.
            var o = new Outcome();
            if (!Anvil.Open(c)) { o.Why = L.Id("runic.why.closed", "The anvil is not open"); return o; }
            var store = c.GetComponent<Anvil.Store>();
            if (store.Busy) { o.Why = L.Id("runic.why.busy", "The anvil is busy"); return o; }
            if (store.Damaged) { o.Why = L.Id("runic.why.damaged", "The anvil's stock could not be read"); return o; }
            var item = Anvil.Target(c);
            var me = Me();
            // The anvil's slots plus the tree's extra slot set the limit on how many mods a plan
            // may use.
            var p = Prepare(item, mods, Anvil.SlotsOf(c) + me.ExtraSlots, me);
            if (!p.Ok) { o.Why = p.Why; return o; }

            store.Busy = true;
            var inv = Player.m_localPlayer.GetInventory();
            // Records the player's inventory so it can be restored on an exception raised before
            // any stock receipt exists.
            var chest = new RuneChest.InventoryState(inv);
            StationStock.Receipt stockReceipt = null;
            bool wasLoading = c.m_loading;
            // m_loading stays raised until the finally, so the container does not save halfway
            // through.
            c.m_loading = true;                        // no saves mid-transaction
            try
            {
                // The raw stock at the start. store.Commit checks against it to find stock that
                // changed during the action.
                string snapshot = store.Raw;
                var free = store.Copy();
                var spent = new List<(string id, int amount)>();
                // Counts from before payment, which are used for the stats at the end.
                var had = new Dictionary<string, long>(free);
                // A free anvil skips stock and dust and uses its remaining-free counter instead.
                bool gratis = Anvil.Free(c);
                if (gratis && Anvil.FreeLeft(c) <= 0)
                { o.Why = L.Id("runic.why.free-spent", "This anvil's free work is done"); return o; }
                if (!gratis) foreach (var id in p.Mods)
                {
                    // Each listed id needs at least one unit in the anvil's stock.
                    if (!free.TryGetValue(id, out var avail) || avail < 1)
                    { o.Why = string.Format(L.Id("runic.why.missing", "Missing: {0}"), Anvil.NameOf(id)); return o; }
                }
                // Pay draws from the working stock and the inventory, and records what it took in
                // spent.
                if (!gratis && !Anvil.Pay(store, free, inv, "PT_AzuriteDust", p.Dust, spent))
                { o.Why = string.Format(L.Id("runic.why.dust", "Not enough azurite dust: {0} needed"), p.Dust); return o; }
                if (!gratis && !Anvil.Pay(store, free, inv, "PT_DivineAzuriteDust", p.Divine, spent))
                { o.Why = string.Format(L.Id("runic.why.divine", "Not enough divine dust: {0} needed"), p.Divine); return o; }

                var work = item.Clone();
                // The seed mixes the tick count with Unity's random generator.
                var rng = new System.Random(System.Environment.TickCount ^ UnityEngine.Random.Range(int.MinValue, int.MaxValue));
                o = Apply(p, work, me, rng);
                // When the action refuses, store.Commit is never reached, so the anvil's stored
                // stock stays as it was.
                if (!o.Done) return o;                  // the action itself refused; nothing was spent

                if (!gratis) foreach (var id in p.Mods) if (!o.Saved.Contains(id)) free[id]--;
                // A null receipt means the payment could not be recorded, and the action is
                // cancelled.
                stockReceipt = StationStock.Pay(Player.m_localPlayer, spent, StationStock.Near.None, null);
                if (stockReceipt == null)
                {
                    o.Done = false;
                    o.Why = L.Id("runic.why.failed", "The action failed; nothing was spent");
                    return o;
                }
                // Stock and the item land together: if the stock moved since the snapshot,
                // the whole transaction falls back.
                if (!store.Commit(free, snapshot))
                {
                    stockReceipt.Refund();
                    o.Done = false;
                    o.Why = L.Id("runic.why.failed", "The action failed; nothing was spent");
                    Plugin.Log?.LogWarning("[Runic craft] stock changed during the action - cancelled");
                    return o;
                }
                if (gratis)
                {
                    // A free action uses up one of the anvil's free uses on its ZDO.
                    c.m_nview.GetZDO().Set("pt.anvil.freeleft", Anvil.FreeLeft(c) - 1);
                }
                // Only the clone's custom data and durability are copied onto the real item.
                item.m_customData = work.m_customData;
                item.m_durability = work.m_durability;
                ItemAffixes.Invalidate(item);
                c.GetInventory().Changed(false, false);

                // The container inventory is serialised into its ZDO and the revision is noted, so
                // the change does not come back as a remote update.
                var package = new ZPackage();
                c.GetInventory().Save(package);
                c.m_nview.GetZDO().Set(ZDOVars.s_items, package.GetArray());
                c.m_lastRevision = c.m_nview.GetZDO().DataRevision;
                if (!gratis)
                    RuneStats.AnvilAction(p.Mods, id => (had.TryGetValue(id, out var n) ? n : 0L) + Anvil.InBag(id));
                return o;
            }
            catch (Exception e)
            {
                // With a receipt the refund undoes the payment. Without one the inventory snapshot
                // is restored.
                if (stockReceipt != null) stockReceipt.Refund();
                else chest.Restore();
                o.Done = false;
                o.Why = L.Id("runic.why.failed", "The action failed; nothing was spent");
                Plugin.Log?.LogWarning("[Runic craft] transaction cancelled: " + e);
                return o;
            }
            finally { c.m_loading = wasLoading; store.Busy = false; }
        }

        /// <summary>What an action will do and cost, weighed against the item.</summary>
        public sealed class Plan
        {
            /// <summary>
            /// Item and ids of one planned action, what it costs, and the preview that Validate
            /// writes.
            /// </summary>
            public ItemDrop.ItemData Item;
            /// <summary>
            /// TierGlyph is Tempering or Last Heat. Main is the single main glyph, and is null for
            /// a forging.
            /// </summary>
            public GlyphDef TierGlyph, Main;
            /// <summary>
            /// Forge is true when Main is null. The other flags come from the support glyphs
            /// present.
            /// </summary>
            public bool Forge, ThreeKnots, Norns, Depths, Memory, Echo, Delay;
            public PotentialCost Cost;
            /// <summary>
            /// Dust starts at 30. Both dust amounts are paid only when the anvil is not free.
            /// </summary>
            public int Dust, Divine;
            /// <summary>
            /// The item's potential when the plan was made. Apply derives what is left from
            /// Current.
            /// </summary>
            public int Current, Max;
            public string Why;                 // set = validation failed
            public string Title;
            public bool Risk;
            /// <summary>
            /// Set when the choice of mods clashes, as opposed to the item refusing.
            /// </summary>
            public bool Incompatible;
            public bool Ok => Why == null;
            /// <summary>
            /// Ids in the order given, with nulls dropped. Duplicates are kept so Validate can
            /// reject them.
            /// </summary>
            public List<string> Mods = new List<string>();
            public List<AlloyDef> Alloys = new List<AlloyDef>();
            /// <summary>
            /// Lines for the preview describing what the action will change.
            /// </summary>
            public List<string> Touches = new List<string>();
            /// <summary>
            /// For each alloy: its raw share of the pool and its chance after all multipliers.
            /// </summary>
            public List<(AlloyDef alloy, float share, float chance)> Shares = new List<(AlloyDef, float, float)>();
            /// <summary>
            /// Each alloy's multiplier from AlloyMultiplier, read by Mult during the roll.
            /// </summary>
            public Dictionary<AlloyDef, float> AlloyMult = new Dictionary<AlloyDef, float>();
        }
    }
}
