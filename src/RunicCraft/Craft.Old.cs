/*
 * Runic crafting on an anvil item, split into a read-only planning step and an acting step. Me
 * gathers the skill-tree bonuses into a Crafter once. Prepare turns the chosen alloy and glyph ids
 * into a Plan: it sums costs, sorts the ids into alloys, a main glyph and support flags, and runs
 * Validate, which also fills the descriptive lines, the alloy multipliers and the shares. Apply
 * runs either the forge or a single glyph on an item, restoring it from a clone if the step fails,
 * and spends potential only after success. Commit wraps all of this as a transaction: it pays from
 * a copy of the anvil stock, applies the plan to a clone of the item, and copies the result back
 * only once the stock commit succeeds, restoring the player's inventory snapshot otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.RunicCraft {

    /// <summary>
    /// Крафт руной. Всё, что зависит от дерева навыков, собирается здесь один раз, отдельно
    /// от самого действия.
    /// </summary>
    public static class Craft {
        /// <summary>Целевое значение для расчёта множителя веса альлоя</summary>
        private const float Target = 0.35f;

        // ───────────────────────────────────────────── персонаж

        public struct Crafter {
            /// <summary>
            /// Crit chance passed to PotentialCost.Of; Me starts it at 0.05 and only ever adds a
            /// non-negative bonus.
            /// </summary>
            public float Crit;
            /// <summary>
            /// Potential cost reduction as a fraction, kept within 0 to 0.9.
            /// </summary>
            public float Cut;
            /// <summary>
            /// Chance from 0 to 1 that one freshly forged affix rises a tier after DoForge.
            /// </summary>
            public float TierUp;
            /// <summary>
            /// Passed unchanged to LootRoller.Forge.
            /// </summary>
            public float TierPct;
            /// <summary>
            /// Copied into LootRoller.RareBias for the duration of Apply.
            /// </summary>
            public float Rare;
            /// <summary>
            /// Copied into LootRoller.MaxRoll for the duration of Apply.
            /// </summary>
            public float MaxRoll;
            /// <summary>
            /// Either 0 or 1; Commit adds it to the anvil's own slot count.
            /// </summary>
            public int ExtraSlots;
            /// <summary>
            /// Passed to PotentialCost.Of together with the other cost inputs.
            /// </summary>
            public bool Overdraft;
        }

        /// <summary>
        /// Returns base values (crit 0.05, everything else zero or false) when there is no current
        /// progress or stats. Most stats are read for the slotted rune-craft subject, but TierUp
        /// and MaxRoll are read without that subject filter.
        /// </summary>
        public static Crafter Me() {
            StatSet stats = Progress.Current?.Stats;
            Crafter c = new Crafter { Crit = 0.05f };
            if (stats == null) return c;
            Subjects me = Subjects.Of(Subject.RuneCraft).Slotted();
            c.Crit += Mathf.Max(0f, stats.Get(Stat.CritChance, me));
            // CostPct is negated so that a reduction becomes a positive cut: -0.2 gives 0.2, any
            // positive value gives 0, and -1.5 is held at 0.9.
            c.Cut = Mathf.Clamp(-stats.Get(Stat.CostPct, me), 0f, 0.9f);
            // The flat capacity is rounded and capped: 0.6 gives 1, and 3 also gives 1.
            c.ExtraSlots = Mathf.Clamp(Mathf.RoundToInt(stats.Get(Stat.CapacityFlat, me)), 0, 1);
            c.Overdraft = stats.Has(Stat.PotentialOverdraft);
            // These two are clamped to a probability range because Apply and DoForge compare them
            // directly against rng.NextDouble().
            c.TierUp = Mathf.Clamp01(stats.Get(Stat.AffixTierUpChance));
            c.TierPct = stats.Get(Stat.AffixTierPct, me);
            c.Rare = stats.Get(Stat.RarityPct, me);
            c.MaxRoll = Mathf.Clamp01(stats.Get(Stat.AffixMaxRollChance));
            return c;
        }

        /// <summary>Перевод с английским текстом по умолчанию</summary>
        private static string T(string key, string en) => L.Id(key, en);

        // ───────────────────────────────────────────── план

        public sealed class Plan {
            /// <summary>
            /// The item being planned for; Validate refuses a null item first of all.
            /// </summary>
            public ItemDrop.ItemData Item;
            public GlyphDef Main;
            public List<string> Mods = new List<string>();
            /// <summary>Альлои в порядке выбора</summary>
            public List<AlloyDef> Alloys = new List<AlloyDef>();
            /// <summary>
            /// True whenever no main glyph was chosen; the six flags after it come from the Support
            /// value of each glyph.
            /// </summary>
            public bool Forge;
            public bool ThreeKnots;
            public bool Norns;
            public bool Depths;
            public bool Memory;
            public bool Echo;
            public bool Delay;
            /// <summary>
            /// Built in Prepare from the summed level of all mods, with the crafter's cut and crit
            /// and the Delay surcharge.
            /// </summary>
            public PotentialCost Cost;
            /// <summary>
            /// Dust is 30 plus each mod's dust; Divine is the sum of each mod's divine cost.
            /// </summary>
            public int Dust;
            public int Divine;
            /// <summary>
            /// Current and Max potential, read from the item in Prepare and used both for the
            /// affordability check and for the new value written in Apply.
            /// </summary>
            public int Current;
            public int Max;
            // Доли по альлоям в порядке Alloys: простая и взвешенная.
            public List<(AlloyDef A, float Share, float WeightedShare)> Shares = new List<(AlloyDef, float, float)>();
            /// <summary>Посчитанный множитель веса по каждому альлою</summary>
            public Dictionary<AlloyDef, float> AlloyMult = new Dictionary<AlloyDef, float>();
            /// <summary>
            /// The first refusal message found; null means the plan may run, which is what Ok
            /// reports.
            /// </summary>
            public string Why;
            /// <summary>Что именно будет сделано, например «Forge: a rare item with 6 new properties»</summary>
            public string Title;
            /// <summary>
            /// Lines describing what the action changes, added by Validate only on paths that pass
            /// every check up to that point.
            /// </summary>
            public List<string> Touches = new List<string>();
            /// <summary>
            /// Set only for Void and LastHeat, whose results depend on a random roll.
            /// </summary>
            public bool Risk;
            /// <summary>
            /// Set when the refusal comes from the combination of runes (through Compat or a second
            /// main glyph) rather than from the item or its potential.
            /// </summary>
            public bool Incompatible;
            public bool Ok => Why == null;
        }

        /// <summary>Чем закончилось действие.</summary>
        public sealed class Outcome {
            /// <summary>
            /// True only when Apply finishes its whole path; Commit sets it back to false if paying
            /// or storing fails afterwards.
            /// </summary>
            public bool Done;
            public string Why;
            /// <summary>
            /// Potential rolled from Plan.Cost after a successful action; Kept and Crit are filled
            /// by the same roll.
            /// </summary>
            public int Spent;
            public bool Crit;
            public bool Kept;
            /// <summary>
            /// Set when LastHeat fails; Apply then writes zero potential regardless of Spent.
            /// </summary>
            public bool Burned;
            public bool TierUp;
            /// <summary>Что именно произошло, уже по-человечески</summary>
            public string Line;
            /// <summary>
            /// Defaults to true; only Void and LastHeat ever set it from a roll.
            /// </summary>
            public bool Success = true;
            /// <summary>
            /// Mod ids kept by Echo; Commit does not deduct these from the stock.
            /// </summary>
            public List<string> Saved = new List<string>();
        }

        /// <summary>
        /// Из чего складывается план и можно ли его выполнить; сам предмет не меняется.
        /// </summary>
        public static Plan Prepare(ItemDrop.ItemData item, IList<string> mods, int slots, Crafter me) {
            Plan p = new Plan { Item = item };
            // Null ids are dropped here, but duplicates are kept so that Validate can refuse them
            // by comparing Count with Distinct.
            foreach (string i in mods) if (i != null) p.Mods.Add(i);
            int level = 0;
            // Base dust of 30: two mods costing 10 and 20 dust make a total of 60.
            p.Dust = 30;
            foreach (string id in p.Mods) {
                Defs.CostOf(id, out int l, out int d, out int v);
                level += l; p.Dust += d; p.Divine += v;
            }
            // An id is looked up as an alloy first and as a glyph only if that fails; an id that
            // is neither is skipped here but has still counted toward cost and slots.
            foreach (string id in p.Mods) {
                AlloyDef a = Defs.Alloy(id);
                if (a != null) { p.Alloys.Add(a); continue; }
                GlyphDef g = Defs.Glyph(id);
                if (g == null) continue;
                // A second main glyph sets the refusal but does not stop the loop, so the first
                // one stays as Main and later support flags are still collected.
                if (g.Main) {
                    if (p.Main != null) { p.Why = L.Id("runic.why.two-main", "Only one main glyph per action"); p.Incompatible = true; }
                    else p.Main = g;
                }
                switch (g.Support) {
                    case GlyphSupport.ThreeKnots: p.ThreeKnots = true; break;
                    case GlyphSupport.Norns: p.Norns = true; break;
                    case GlyphSupport.Depths: p.Depths = true; break;
                    case GlyphSupport.Memory: p.Memory = true; break;
                    case GlyphSupport.Echo: p.Echo = true; break;
                    case GlyphSupport.Delay: p.Delay = true; break;
                }
            }
            p.Forge = p.Main == null;
            // The Delay support passes a 0.30 surcharge into the cost; otherwise the surcharge is
            // zero.
            p.Cost = PotentialCost.Of(level, me.Cut, me.Crit, p.Delay ? 0.30f : 0f, me.Overdraft);
            Potential.Of(item, out p.Current, out p.Max);
            // With three prefixes and three suffixes allowed, cap is 6, and ThreeKnots shows 4 new
            // properties.
            int cap = LootCatalog.MaxPrefixes + LootCatalog.MaxSuffixes;
            p.Title = p.Forge
                ? string.Format(L.Id("runic.action.forge-n", "Forge: a rare item with {0} new properties"), p.ThreeKnots ? cap - 2 : cap)
                : Effect(p.Main);
            // A plan with two main glyphs returns before Validate, so its Touches, AlloyMult and
            // Shares stay empty.
            if (p.Why != null) return p;

            p.Why = Validate(p, slots);
            return p;
        }

        /// <summary>Что сделает основная руна, по-человечески</summary>
        public static string Effect(GlyphDef g) {
            // An empty string for a null glyph; otherwise the localized effect text, with the
            // glyph's own Effect as the default.
            return g == null ? "" : L.Id("item." + g.Id + ".effect", g.Effect);
        }

        // ───────────────────────────────────────────── проверки

        /// <summary>
        /// Проверки для всех действий в одном месте.
        /// </summary>
        private static string Validate(Plan p, int slots) {
            // Checks run in a fixed order and the first failure wins: item state, then rune
            // combination, then potential, then the checks for the specific action.
            ItemDrop.ItemData it = p.Item;
            if (it == null) return L.Id("runic.why.no-item", "Place an item to craft");
            if (it.m_dropPrefab != null && LootAffixes.HasUnique(it.m_dropPrefab.name))
                return L.Id("runic.why.unique", "Unique items cannot be crafted with runes");
            if (!Potential.Eligible(it)) return L.Id("runic.why.not-eligible", "This item cannot be crafted with runes");
            if (Identify.Unidentified(it)) return L.Id("ui.identify.needed", "This item must be identified before it can be used");
            if (ItemCorruption.Is(it)) return L.Id("loot.why.corrupted", "Corrupted items cannot be modified");
            if (LootSystem.Disabled) return L.Id("loot.why.disabled", "The loot system is disabled on this server");
            // Ids are compared as strings, so the same alloy or glyph chosen twice is refused
            // here.
            if (p.Mods.Count != p.Mods.Distinct().Count()) return L.Id("runic.why.duplicate", "Each alloy and glyph can be used once per action");
            // Commit passes the anvil slots plus the crafter's ExtraSlots as the limit.
            if (p.Mods.Count > slots) return L.Id("runic.why.slots", "Not enough open slots on this anvil");

            // A main-glyph action cannot use alloys or the forge-only supports, and Norns is
            // allowed only with Tempering or LastHeat.
            if (!p.Forge) {
                if (p.Alloys.Count > 0) return Compat(p, L.Id("runic.why.alloy-main", "Alloys only change forging; remove them or the main glyph"));
                if (p.ThreeKnots || p.Depths || p.Memory)
                    return Compat(p, L.Id("runic.why.forge-only", "This glyph only works with forging"));
                bool positional = p.Main.Op == GlyphOp.Tempering || p.Main.Op == GlyphOp.LastHeat;
                if (p.Norns && !positional)
                    return Compat(p, L.Id("runic.why.norns", "The Glyph of the Norns needs an action that rolls property values"));
            } else if (p.Alloys.Count > 0) {
                List<LootCatalog.AffixDef> pool = LootRoller.ForgePool(it);
                // Sums affix weight times a per-affix factor over the whole forge pool of this
                // item.
                float Total(Func<LootCatalog.AffixDef, float> z) {
                    float s = 0f;
                    foreach (LootCatalog.AffixDef d in pool) s += d.Weight * z(d);
                    return s;
                }
                // With a factor of 1 this is the plain total weight, the denominator for every
                // share below.
                float baseline = Total(d => 1f);
                foreach (AlloyDef a in p.Alloys) {
                    float voted = 0f;
                    foreach (LootCatalog.AffixDef d in pool) if (a.Matches(d)) voted += d.Weight;
                    // An alloy whose matching weight is zero would have nothing to favour, so the
                    // plan is refused as incompatible.
                    if (voted <= 0f) return Compat(p, string.Format(L.Id("runic.why.alloy-none", "{0} has no properties to favour on this item"), Anvil.NameOf(a.Id)));
                    // If the pool has no weight at all, the share is taken as 1, which sends the
                    // multiplier to its lower bound.
                    float baseShare = baseline > 0f ? voted / baseline : 1f;
                    // Multiplier = Target × (1 − share) / (0.65 × share), clamped to 5..25. A
                    // share of 0.05 gives 0.3325 / 0.0325 ≈ 10.2; a share of 0.1 gives about 4.8,
                    // which becomes 5; a share of 0.02 gives about 26.4, which becomes 25.
                    p.AlloyMult[a] = Mathf.Clamp(Target * (1f - baseShare) / Mathf.Max(0.0001f, baseShare * 0.65f),
                        5f, 25f);
                }
                // Weighted shares of the same mixture, with the alloy and Depths weighting applied.
                float weightedBaseline = Total(d => Mult(p, d));
                // This loop must come after AlloyMult is filled, because Mult reads it. Share is
                // the plain fraction of the weight; WeightedShare applies every alloy's multiplier
                // and Depths, so an affix matched by two alloys counts with both bonuses.
                foreach (AlloyDef a in p.Alloys) {
                    float voted = 0f, votedW = 0f;
                    foreach (LootCatalog.AffixDef d in pool)
                        if (a.Matches(d)) { voted += d.Weight; votedW += d.Weight * Mult(p, d); }
                    p.Shares.Add((a, baseline > 0f ? voted / baseline : 0f,
                        weightedBaseline > 0f ? votedW / weightedBaseline : 0f));
                }
            }
            // The Echo glyph counts as one of the mods, so at least one other alloy or glyph is
            // required.
            if (p.Echo && p.Mods.Count < 2) return L.Id("runic.why.echo", "The Glyph of Echo needs another alloy or glyph to keep");

            if (p.Current <= 0) return L.Id("runic.why.no-potential", "This item has no potential left");
            // Affordability is decided by the cost object against the current potential; the
            // message shows the cost's Normal value.
            if (!p.Cost.Affordable(p.Current))
                return string.Format(L.Id("runic.why.potential", "Not enough potential: {0} needed, {1} left"), p.Cost.Normal, p.Current);

            // An item without an envelope is treated as having no affixes, and its level then
            // comes from CraftLevel.
            GearEnvelope g = GearEnvelope.Of(it);
            List<GearEnvelope.Affix> affixes = g?.Affixes ?? new List<GearEnvelope.Affix>();
            // True if any affix on the item is sealed; the forge keeps such affixes and Cleansing
            // refuses them.
            bool sealed1 = affixes.Exists(a => ItemSeal.Is(it, a));
            int level = g != null ? g.ItemLevel : CraftLevel.Of(it);

            // Forging needs an item that can become rare and a pool with enough prefixes and
            // suffixes; ThreeKnots lowers each requirement by one.
            if (p.Forge) {
                if (Rarity.MaxFor(it) < ItemRarity.Rare) return L.Id("runic.why.no-rare", "This item cannot become rare");
                List<LootCatalog.AffixDef> pool = LootRoller.ForgePool(it);
                int pre = pool.Count(d => d.Place == LootCatalog.Place.Prefix);
                int suf = pool.Count(d => d.Place == LootCatalog.Place.Suffix);
                if (pre < LootCatalog.MaxPrefixes - (p.ThreeKnots ? 1 : 0)
                    || suf < LootCatalog.MaxSuffixes - (p.ThreeKnots ? 1 : 0))
                    return L.Id("runic.why.pool", "Not enough properties fit this item for a full forging");

                p.Touches.Add(L.Id("runic.touch.affixes", "all prefixes and suffixes are replaced"));
                if (p.Memory) p.Touches.Add(L.Id("runic.touch.memory", "one random property survives"));
                if (sealed1) p.Touches.Add(L.Id("runic.touch.sealed", "the sealed property stays"));
                p.Touches.Add(L.Id("runic.touch.rare", "the item becomes rare"));

                // Memory needs at least one unsealed affix to carry over.
                if (p.Memory) {
                    int keepable = affixes.FindAll(a => !ItemSeal.Is(it, a)).Count;
                    if (keepable == 0) return L.Id("runic.why.memory", "The Glyph of Memory needs a property to keep");
                }
                return null;
            }

            // For a main glyph, each case either refuses or adds its descriptive line and returns
            // null; an operation with no case reaches the generic refusal at the end.
            switch (p.Main.Op) {
                case GlyphOp.Brokkr:
                    // Jewels and items where quality has no effect are refused as incompatible
                    // combinations, not as item failures.
                    if (Jewels.Is(it)) return Compat(p, L.Id("runic.why.jewel-quality", "Jewels have no quality"));
                    if (!ItemQuality.Applies(it)) return Compat(p, L.Id("runic.why.utility-quality", "Quality does nothing on utility items"));
                    p.Touches.Add(L.Id("runic.touch.quality", "+1 quality")); return null;

                case GlyphOp.Void:
                    if (!ItemSockets.CanHave(it)) return L.Id("runic.why.sockets", "This item cannot have sockets");
                    // Only the socket capability is checked here; the 25% roll itself happens in
                    // DoGlyph.
                    p.Risk = true; p.Touches.Add(L.Id("runic.touch.phantom", "25%: one more phantom socket")); return null;

                case GlyphOp.RemovePrefix:
                case GlyphOp.RemoveSuffix: {
                    LootCatalog.Place place = p.Main.Op == GlyphOp.RemovePrefix ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix;
                    // Needs an unsealed affix in the matching place, because sealed affixes are
                    // never removed.
                    if (!affixes.Exists(a => a.Place == place && !ItemSeal.Is(it, a)))
                        return place == LootCatalog.Place.Prefix ? L.Id("runic.why.no-prefix", "No prefix to remove") : L.Id("runic.why.no-suffix", "No suffix to remove");
                    p.Touches.Add(place == LootCatalog.Place.Prefix ? L.Id("runic.touch.prefix", "one random prefix is removed") : L.Id("runic.touch.suffix", "one random suffix is removed"));
                    return null;
                }

                case GlyphOp.Cleansing:
                    if (affixes.Count == 0) return L.Id("runic.why.no-affixes", "The item has no properties to remove");
                    // Cleansing removes everything, so a single sealed affix blocks it entirely.
                    if (sealed1) return L.Id("runic.why.sealed-all", "A sealed property cannot be removed");
                    p.Touches.Add(L.Id("runic.touch.cleanse", "every prefix and suffix is removed; nothing new is added")); return null;

                case GlyphOp.Sifting: {
                    List<GearEnvelope.Affix> r = affixes.FindAll(a => !ItemSeal.Is(it, a));
                    if (r.Count == 0) return L.Id("runic.why.no-affixes", "The item has no properties to remove");
                    p.Touches.Add(L.Id("runic.touch.sift", "one property of the weakest tier is removed")); return null;
                }

                case GlyphOp.Tempering:
                    // Uses the envelope's item level, or CraftLevel when there is no envelope.
                    if (!affixes.Exists(a => !ItemSeal.Is(it, a) && LootRoller.CanTierUp(a, level, true)))
                        return L.Id("runic.why.no-tier", "No property can rise a tier at this item level");
                    p.Touches.Add(L.Id("runic.touch.temper", "one random property rises one tier")); return null;

                case GlyphOp.LastHeat:
                    if (!affixes.Exists(a => !ItemSeal.Is(it, a) && LootRoller.CanTierUp(a, level, true)))
                        return L.Id("runic.why.no-tier", "No property can rise a tier at this item level");
                    // The same tier check as Tempering; failing the 50% roll later burns all
                    // potential instead of refusing.
                    p.Risk = true; p.Touches.Add(L.Id("runic.touch.lastheat", "50%: every property rises one tier; otherwise all potential burns out")); return null;

                case GlyphOp.Ascension:
                    // CurrentLevel reads CraftLevel for crafted items. The shown target is five
                    // levels up, cut at LevelCap: an item three levels below the cap shows a gain
                    // of 3.
                    if (CurrentLevel(it) >= ItemMarks.LevelCap)
                        return L.Id("runic.why.max-level", "The item is already at the highest item level");
                    p.Touches.Add(string.Format(L.Id("runic.touch.level", "item level {0} → {1}"), CurrentLevel(it), Mathf.Min(ItemMarks.LevelCap, CurrentLevel(it) + 5)));
                    return null;

                case GlyphOp.Reinforcement:
                    // Refused when shared data is missing or the item does not use durability.
                    if (it.m_shared == null || !it.m_shared.m_useDurability) return L.Id("runic.why.durability", "This item has no durability");
                    p.Touches.Add(L.Id("runic.touch.durability", "maximum durability ×1.25")); return null;
            }
            return L.Id("rune.why.target", "This rune cannot be used on that item");
        }

        /// <summary>
        /// Отказ из-за несовместимого сочетания рун.
        /// </summary>
        private static string Compat(Plan p, string why) { p.Incompatible = true; return why; }

        // ───────────────────────────────────────────── множитель

        private static float Mult(Plan p, LootCatalog.AffixDef d) {
            // Starts at 1 and adds (multiplier − 1) for each matching alloy: alloys of 5 and 10
            // that both match give 1 + 4 + 9 = 14. Depths then triples any affix with weight at
            // most 300, which turns 14 into 42. An alloy missing from AlloyMult counts as 5.
            float m = 1f;
            foreach (AlloyDef a in p.Alloys) if (a.Matches(d)) m += (p.AlloyMult.TryGetValue(a, out float k) ? k : 5f) - 1f;
            if (p.Depths && d.Weight <= 300f) m *= 3f;
            return m;
        }

        // ───────────────────────────────────────────── действие

        private static int CurrentLevel(ItemDrop.ItemData it) {
            // Items whose envelope origin is "craft", and items with no envelope, take their level
            // from CraftLevel rather than from the envelope.
            GearEnvelope g = GearEnvelope.Of(it);
            return g != null && g.Origin != "craft" ? g.ItemLevel : CraftLevel.Of(it);
        }

        /// <summary>
        /// The item must be one that Prepare has already planned; Apply does not re-validate it.
        /// </summary>
        public static Outcome Apply(Plan p, ItemDrop.ItemData it, Crafter me, System.Random rng) {
            Outcome o = new Outcome();
            // A clone is taken first so that any failure can restore custom data, durability and
            // quality.
            ItemDrop.ItemData before = it.Clone();
            // These LootRoller settings are static, and the finally block clears them with
            // ResetCraft even on failure or exception.
            LootRoller.RareBias = me.Rare;
            LootRoller.MaxRoll = me.MaxRoll;
            try {
                if (p.Forge) {
                    // On refusal the item is restored and no potential is spent; Done stays false
                    // and Why comes from the step that failed.
                    if (!DoForge(p, it, me, rng, o)) { Restore(it, before); return o; }
                } else if (!DoGlyph(p, it, rng, o)) { Restore(it, before); return o; }
            } catch (Exception e) {
                Restore(it, before);
                o.Why = L.Id("runic.why.failed", "The action failed; nothing was spent");
                Plugin.Log?.LogWarning("[Рунный крафт] действие отменено: " + e);
                return o;
            } finally { LootRoller.ResetCraft(); }

            // Potential is rolled only after success, so a failed Void roll or a burned LastHeat
            // still counts as done and still spends potential.
            o.Spent = p.Cost.Roll(rng, out o.Kept, out o.Crit);
            // Burned forces zero; otherwise the result is floored at zero: current 10 with 14
            // spent gives 0.
            int after = o.Burned ? 0 : Mathf.Max(0, p.Current - o.Spent);
            Potential.Set(it, after, p.Max);
            // Every mod except an Echo glyph, alloys included, has a 35% chance of being saved.
            if (p.Echo) foreach (string id in p.Mods) {
                GlyphDef g = Defs.Glyph(id);
                if (g == null || g.Support != GlyphSupport.Echo) if (rng.NextDouble() < 0.35) o.Saved.Add(id);
            }
            ItemAffixes.Invalidate(it);
            o.Done = true;
            return o;
        }

        /// <summary>
        /// Replaces custom data with a new dictionary copied from the snapshot, then durability and
        /// quality; no other fields of the item are touched.
        /// </summary>
        private static void Restore(ItemDrop.ItemData it, ItemDrop.ItemData from) {
            it.m_customData = new Dictionary<string, string>(from.m_customData ?? new Dictionary<string, string>());
            it.m_durability = from.m_durability;
            it.m_quality = from.m_quality;
            ItemAffixes.Invalidate(it);
        }

        private static bool DoForge(Plan p, ItemDrop.ItemData it, Crafter me, System.Random rng, Outcome o) {
            // Sealed affixes are always carried over into the new roll.
            GearEnvelope g = GearEnvelope.Of(it);
            List<GearEnvelope.Affix> keep = new List<GearEnvelope.Affix>();
            if (g != null) foreach (GearEnvelope.Affix a in g.Affixes) if (ItemSeal.Is(it, a)) keep.Add(a);

            // ThreeKnots lowers both counts by one before any kept affixes are placed.
            int pre = LootCatalog.MaxPrefixes, suf = LootCatalog.MaxSuffixes;
            if (p.ThreeKnots) { pre--; suf--; }
            // Memory keeps one random unsealed affix whose place still has room after the sealed
            // ones.
            if (p.Memory && g != null) {
                List<GearEnvelope.Affix> r = g.Affixes.FindAll(a => !ItemSeal.Is(it, a));
                r = r.FindAll(a => Count(keep, a.Place) < (a.Place == LootCatalog.Place.Prefix ? pre : suf));
                if (r.Count > 0) keep.Add(r[rng.Next(r.Count)]);
            }
            // If more prefixes are kept than fit, one slot moves over from the suffixes (and the
            // reverse on the next line). With ThreeKnots at 2 and 2 and three kept prefixes, the
            // counts become 3 and 1.
            if (Count(keep, LootCatalog.Place.Prefix) > pre) { pre++; suf--; }
            if (Count(keep, LootCatalog.Place.Suffix) > suf) { suf++; pre--; }

            // The alloy and Depths weighting, the ThreeKnots best-tier bonus and the Norns luck
            // reach the roller only through these static settings.
            LootRoller.WeightMult = d => Mult(p, d);
            if (p.ThreeKnots) LootRoller.BestTierMult = 2f;
            LootRoller.Lucky = p.Norns;
            // A null result means the forge failed; Why is already filled, and Apply restores the
            // item.
            GearEnvelope created = LootRoller.Forge(it, pre, suf, keep, me.TierPct, rng, out o.Why);
            if (created == null) return false;

            // The crafter's tier-up applies only to affixes that are not among the kept ones, with
            // one chosen at random.
            if (me.TierUp > 0f && rng.NextDouble() < me.TierUp) {
                List<int> fresh = new List<int>();
                for (int i = 0; i < created.Affixes.Count; i++) if (!keep.Contains(created.Affixes[i])) fresh.Add(i);
                if (fresh.Count > 0) o.TierUp = LootRoller.TierUpAt(created, fresh[rng.Next(fresh.Count)],
                    ItemTags.Of(it), -1, rng, false);
            }
            // Rarity is set before the new envelope is written onto the item.
            Rarity.Set(it, ItemRarity.Rare);
            created.Write(it);
            o.Line = L.Id("runic.done.forged", "Forged anew");
            return true;
        }

        private static int Count(List<GearEnvelope.Affix> l, LootCatalog.Place place) {
            int n = 0; foreach (GearEnvelope.Affix a in l) if (a.Place == place) n++; return n;
        }

        /// <summary>
        /// A tier name with no number maps to -1, so Sifting, which takes the highest number as the
        /// weakest, chooses such an affix only when every candidate maps to -1.
        /// </summary>
        internal static int TierOf(GearEnvelope.Affix a) {
            int n = TierNames.Number(a.Tier);
            return n != 0 ? n : -1;
        }

        private static bool DoGlyph(Plan p, ItemDrop.ItemData it, System.Random rng, Outcome o) {
            // Edits go to a decoded copy of the envelope and reach the item only through Write on
            // success paths.
            GearEnvelope g = GearEnvelope.Of(it);
            GearEnvelope work = g != null ? GearEnvelope.Decode(g.Encode()) : null;
            ItemTags tags = ItemTags.Of(it);

            switch (p.Main.Op) {
                case GlyphOp.Brokkr:
                    ItemMarks.AddQuality(it);
                    o.Line = L.Id("runic.done.quality", "+1 quality");
                    return true;

                case GlyphOp.Void:
                    // The 25% roll decides success; a failure still returns true, so the action
                    // counts as done.
                    o.Success = rng.NextDouble() < 0.25;
                    if (o.Success && !ItemSockets.AddPhantom(it)) { o.Why = L.Id("runic.why.sockets", "This item cannot have sockets"); return false; }
                    o.Line = o.Success ? L.Id("runic.done.phantom", "A phantom socket opened") : L.Id("runic.done.phantom-fail", "The void stayed closed");
                    return true;

                case GlyphOp.RemovePrefix:
                case GlyphOp.RemoveSuffix: {
                    LootCatalog.Place place = p.Main.Op == GlyphOp.RemovePrefix ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix;
                    List<GearEnvelope.Affix> pool = work.Affixes.FindAll(a => a.Place == place && !ItemSeal.Is(it, a));
                    if (pool.Count == 0) { o.Why = L.Id("runic.why.no-affixes", "The item has no properties to remove"); return false; }
                    // One random unsealed affix from the chosen place is removed.
                    work.Affixes.Remove(pool[rng.Next(pool.Count)]);
                    work.Write(it);
                    o.Line = L.Id("runic.done.removed", "A property was removed");
                    return true;
                }

                case GlyphOp.Cleansing:
                    // The checks from Validate are repeated on the working copy before everything
                    // is cleared.
                    if (work == null || work.Affixes.Count == 0 || work.Affixes.Exists(a => ItemSeal.Is(it, a)))
                        { o.Why = L.Id("runic.why.no-affixes", "The item has no properties to remove"); return false; }
                    work.Affixes.Clear();
                    work.Write(it);
                    o.Line = L.Id("runic.done.cleansed", "Every property burned away");
                    return true;

                case GlyphOp.Sifting: {
                    List<GearEnvelope.Affix> pool = work != null ? work.Affixes.FindAll(a => !ItemSeal.Is(it, a)) : new List<GearEnvelope.Affix>();
                    if (pool.Count == 0) { o.Why = L.Id("runic.why.no-affixes", "The item has no properties to remove"); return false; }
                    // Finds the highest TierOf value among the unsealed affixes, then removes one
                    // random affix at that value.
                    int worst = pool.Max(TierOf);
                    List<GearEnvelope.Affix> r = pool.FindAll(a => TierOf(a) == worst);
                    work.Affixes.Remove(r[rng.Next(r.Count)]);
                    work.Write(it);
                    o.Line = L.Id("runic.done.removed", "A property was removed");
                    return true;
                }

                case GlyphOp.Tempering: {
                    // Only unsealed affixes that can rise at the envelope's own item level are
                    // candidates.
                    int ilvl = work.ItemLevel;
                    List<int> pool = new List<int>();
                    for (int i = 0; i < work.Affixes.Count; i++) if (!ItemSeal.Is(it, work.Affixes[i]) && LootRoller.CanTierUp(work.Affixes[i], ilvl, true)) pool.Add(i);
                    if (pool.Count == 0) { o.Why = L.Id("runic.why.no-tier", "No property can rise a tier at this item level"); return false; }
                    LootRoller.Lucky = p.Norns;
                    LootRoller.TierUpAt(work, pool[rng.Next(pool.Count)], tags, ilvl, rng, true);
                    work.Write(it);
                    o.Line = L.Id("runic.done.tempered", "A property rose one tier");
                    return true;
                }

                case GlyphOp.LastHeat: {
                    int ilvl = work.ItemLevel;
                    List<int> pool = new List<int>();
                    for (int i = 0; i < work.Affixes.Count; i++) if (!ItemSeal.Is(it, work.Affixes[i]) && LootRoller.CanTierUp(work.Affixes[i], ilvl, true)) pool.Add(i);
                    if (pool.Count == 0) { o.Why = L.Id("runic.why.no-tier", "No property can rise a tier at this item level"); return false; }
                    // On failure it still returns true, with Burned set so that Apply writes zero
                    // potential.
                    o.Success = rng.NextDouble() < 0.5;
                    if (o.Success) {
                        LootRoller.Lucky = p.Norns;
                        // Every candidate rises, each through its own TierUpAt call sharing one
                        // rng.
                        foreach (int i in pool) LootRoller.TierUpAt(work, i, tags, ilvl, rng, true);
                        work.Write(it);
                        o.Line = L.Id("runic.done.lastheat", "Every property rose one tier");
                    } else { o.Burned = true; o.Line = L.Id("runic.done.burned", "The last heat burned the potential away"); }
                    return true;
                }

                case GlyphOp.Ascension: {
                    int current = CurrentLevel(it);
                    int next = Mathf.Min(ItemMarks.LevelCap, current + 5);
                    if (next <= current) { o.Why = L.Id("runic.why.max-level", "The item is already at the highest item level"); return false; }
                    // Crafted or envelope-less items gain level through item marks, and an
                    // existing envelope is then synced to CraftLevel; other items have their
                    // envelope level set directly.
                    if (work == null || work.Origin == "craft") {
                        ItemMarks.AddLevel(it, next - current);
                        if (work != null) { work.ItemLevel = CraftLevel.Of(it); work.Write(it); }
                    } else { work.ItemLevel = next; work.Write(it); }
                    o.Line = string.Format(L.Id("runic.done.level", "Item level {0}"), next);
                    return true;
                }

                case GlyphOp.Reinforcement:
                    ItemMarks.Reinforce(it);
                    o.Line = L.Id("runic.done.reinforced", "Durability reinforced");
                    return true;
            }
            o.Why = L.Id("rune.why.target", "This rune cannot be used on that item");
            return false;
        }

        // ───────────────────────────────────────────── транзакция

        /// <summary>
        /// Выполняет план над предметом на наковальне: списывает руны и пыль и откатывает всё,
        /// если запас изменился во время действия.
        /// </summary>
        public static Outcome Commit(Container c, IList<string> mods) {
            // Each early return happens before anything is paid; the finally block below clears
            // Busy and the loading flag on every path after they are set.
            Outcome o = new Outcome();
            if (!Anvil.Open(c)) { o.Why = L.Id("runic.why.closed", "The anvil is not open"); return o; }
            Anvil.Store store = c.GetComponent<Anvil.Store>();
            if (store.Busy) { o.Why = L.Id("runic.why.busy", "The anvil is busy"); return o; }
            if (store.Damaged) { o.Why = L.Id("runic.why.damaged", "The anvil's stock could not be read"); return o; }

            ItemDrop.ItemData it = Anvil.Target(c);
            Crafter me = Me();
            // The slot limit includes the crafter's extra slot.
            Plan p = Prepare(it, mods, Anvil.SlotsOf(c) + me.ExtraSlots, me);
            if (!p.Ok) { o.Why = p.Why; return o; }

            // Busy blocks a second Commit on the same anvil, and m_loading is forced to true for
            // the duration and then set back to its previous value.
            store.Busy = true;
            Inventory inv = Player.m_localPlayer.GetInventory();
            // An inventory snapshot, restored on any failure after payment has started.
            var snap = new RuneChest.InventoryState(inv);
            bool loading = c.m_loading;
            c.m_loading = true;
            try {
                // The raw stock is kept so that store.Commit can detect whether the stock changed
                // during the action.
                string raw = store.Raw;
                Dictionary<string, long> stock = store.Copy();
                List<(string, int)> paid = new List<(string, int)>();

                // Each mod needs at least one unit in the copied stock.
                foreach (string id in p.Mods) if (!stock.TryGetValue(id, out long n) || n < 1) { o.Why = string.Format(L.Id("runic.why.missing", "Missing: {0}"), Anvil.NameOf(id)); return o; }
                // Dust is paid through the copied stock and the inventory, and each payment is
                // recorded in paid for TakeAll.
                if (!Anvil.Pay(store, stock, inv, "PT_AzuriteDust", p.Dust, paid)) { o.Why = string.Format(L.Id("runic.why.dust", "Not enough azurite dust: {0} needed"), p.Dust); return o; }
                if (!Anvil.Pay(store, stock, inv, "PT_DivineAzuriteDust", p.Divine, paid)) { o.Why = string.Format(L.Id("runic.why.divine", "Not enough divine dust: {0} needed"), p.Divine); return o; }

                // The plan is applied to a clone, so the real item changes only after the stock
                // has been committed.
                ItemDrop.ItemData edit = it.Clone();
                System.Random rng = new System.Random(Environment.TickCount ^ UnityEngine.Random.Range(int.MinValue, int.MaxValue));
                o = Apply(p, edit, me, rng);
                // A refused or failed action returns before any runes are deducted or the stock is
                // committed.
                if (!o.Done) return o;

                // Runes saved by Echo are left in the stock.
                foreach (string id in p.Mods) if (!o.Saved.Contains(id)) stock[id] = stock[id] - 1;
                if (!Anvil.TakeAll(inv, paid)) { snap.Restore(); o.Done = false; o.Why = L.Id("runic.why.failed", "The action failed; nothing was spent"); return o; }
                // A false result means the stock changed since raw was read, so the inventory is
                // rolled back and nothing is written.
                if (!store.Commit(stock, raw)) {
                    snap.Restore();
                    o.Done = false; o.Why = L.Id("runic.why.failed", "The action failed; nothing was spent");
                    Plugin.Log?.LogWarning("[Рунный крафт] запас изменился во время действия - отмена");
                    return o;
                }
                // Only custom data and durability are copied from the clone onto the anvil item.
                it.m_customData = edit.m_customData;
                it.m_durability = edit.m_durability;
                ItemAffixes.Invalidate(it);
                // The container inventory is re-saved into its ZDO, and the new data revision is
                // recorded as the last one seen.
                c.GetInventory().Changed(false, false);
                ZPackage pkg = new ZPackage();
                c.GetInventory().Save(pkg);
                c.m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
                c.m_lastRevision = c.m_nview.GetZDO().DataRevision;
                return o;
            } catch (Exception e) {
                snap.Restore();
                o.Done = false; o.Why = L.Id("runic.why.failed", "The action failed; nothing was spent");
                Plugin.Log?.LogWarning("[Рунный крафт] транзакция отменена: " + e);
                return o;
            } finally {
                c.m_loading = loading;
                store.Busy = false;
            }
        }
    }
}
