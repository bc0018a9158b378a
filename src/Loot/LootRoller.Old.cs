using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Loot
{
    // Rolls and re-rolls the random properties of gear: rarity, affix choice, tier and value.
    public static class LootRoller
    {
        // Crafting knobs: RareBias pulls every affix weight toward the heaviest one (0..1); MaxRoll is
        // the chance that an affix rolls the top of its range.
        public static float RareBias, MaxRoll;
        // Lucky: each value is sampled twice and the larger one kept.
        public static bool Lucky;

        // Optional per-affix weight multiplier for the current roll (null = unused).
        public static Func<LootCatalog.AffixDef, float> WeightMult;
        public static void ResetCraft()
        {
            // Clears every crafting knob, including BestTierMult, so one craft's settings never
            // leak into the next roll.
            RareBias = 0; MaxRoll = 0; WeightMult = null; BestTierMult = 1f; Lucky = false;
        }

        // Rarity -> unit value for the "better tier" curve. Squashed, and monotonic.
        public static float Curve(float rarity)
        {
            float r = Mathf.Max(0, rarity);
            // Maps 0..infinity onto 0..1. Example: rarity 1 gives 0.5, rarity 3 gives 0.75. A
            // negative rarity counts as 0.
            return r / (1 + r);
        }

        // Pulls a weight toward the top weight by k (0..1): at k=1 every weight equals top.
        // weight*(top/weight)^k is always >= weight.
        public static float Biased(float weight, float top, float k)
        {
            // Weights at or above the top, zero or negative weights, and a k of zero or below are
            // returned unchanged.
            if (k <= 0 || weight <= 0 || top <= weight) return weight;
            // The exponent is capped at 1, so the result never passes top. Example: weight 10, top
            // 40, k 0.5 gives 10 * 4^0.5 = 20.
            return weight * Mathf.Pow(top / weight, Mathf.Min(1f, k));
        }

        // The tiers on the upgrade ladder: reserved tier names only when endgame is set, Special rows
        // never. Ordered worst -> best.
        private static List<LootCatalog.TierDef> Ladder(LootCatalog.AffixDef def, bool endgame)
        {
            List<LootCatalog.TierDef> ladder = def.Tiers.FindAll(t =>
                t != null && !t.Special && (endgame || !TierNames.Reserved(t.Id)));
            // The sort is by the absolute value of Max, so a ladder of negative tiers also runs
            // from weakest to strongest.
            ladder.Sort((a, b) => Mathf.Abs(a.Max).CompareTo(Mathf.Abs(b.Max)));
            return ladder;
        }

        // The NEXT ladder rank above tierId, or null at the top / off-ladder.
        public static LootCatalog.TierDef Better(LootCatalog.AffixDef def, string tierId, bool endgame = false)
        {
            if (def?.Tiers == null) return null;
            List<LootCatalog.TierDef> ladder = Ladder(def, endgame);
            int at = ladder.FindIndex(t => t.Id == tierId);
            // A tierId that is not on the ladder, for example a Special or reserved tier, yields
            // null as well as the top rank does.
            return at < 0 || at + 1 >= ladder.Count ? null : ladder[at + 1];
        }

        // The rank BELOW tierId, or null at the bottom / off-ladder.
        public static LootCatalog.TierDef Worse(LootCatalog.AffixDef def, string tierId)
        {
            if (def?.Tiers == null) return null;
            // Stepping down always uses the full ladder, reserved tiers included, so an endgame
            // tier can still step down.
            List<LootCatalog.TierDef> ladder = Ladder(def, endgame: true);
            int at = ladder.FindIndex(t => t.Id == tierId);
            // An index of zero or below covers both the bottom rank and an id that is not on the
            // ladder.
            return at <= 0 ? null : ladder[at - 1];
        }

        // Re-sample an affix's numbers within the given tier.
        public static GearEnvelope.Affix Rematerialize(LootCatalog.AffixDef def, LootCatalog.TierDef tier, ItemTags tags, System.Random rng)
        {
            return Materialize(def, tier, rng, MultFor(def, tags));
        }

        // Whether a roll should land on the top of its range.
        public static bool RollMax(System.Random rng)
        {
            return MaxRoll > 0 && rng.NextDouble() < MaxRoll;
        }

        // Weighted rarity draw from the level table, then nudged toward rarer. "white" forces the
        // Common odds as a multiple of the Magic odds (0 = never Common).
        public static ItemRarity RollRarity(System.Random rng, int level, float rarity, float white = -1)
        {
            LootCatalog.RarityAt(level, out float w, out float m, out float r);
            float c = Curve(rarity);
            m *= 1 + c;
            // At curve 0.5, Magic odds grow by 1.5 times and Rare odds by 2 times, while Common
            // odds stay put.
            r *= 1 + 2 * c; // strongest pull: a rarity-heavy item genuinely trends to Rare
            // Common is set relative to the already boosted Magic odds. With white = 0, Common is
            // never drawn.
            if (white >= 0) w = white * m;
            float total = w + m + r;
            // An empty table falls back to Magic, not Common.
            if (total <= 0) return ItemRarity.Magic;
            double d = rng.NextDouble() * total;
            if (d < w) return ItemRarity.Common;
            if (d < w + m) return ItemRarity.Magic;
            return ItemRarity.Rare;
        }

        // Magic or Rare's share of the draw at this level/rarity.
        public static float MagicPlusShare(int level, float rarity)
        {
            LootCatalog.RarityAt(level, out float w, out float m, out float r);
            float c = Curve(rarity);
            m *= 1 + c;
            r *= 1 + 2 * c;
            float total = w + m + r;
            // This mirrors the weighting in RollRarity. Change one and the other must change too.
            return total <= 0 ? 0 : (m + r) / total;
        }

        // How much the given rarity raises the Magic+ share at this level, as a ratio to no rarity.
        public static float MagicPlusBoost(int level, float rarity)
        {
            float off = MagicPlusShare(level, 0);
            // With no Magic+ share at zero rarity the ratio is undefined, so it reports 1.
            return off <= 0 ? 1f : MagicPlusShare(level, rarity) / off;
        }

        // A rarity draw that never yields Common.
        public static ItemRarity RollMagicPlus(System.Random rng, int level, float rarity) =>
            RollRarity(rng, level, rarity, 0);

        // Weighted pick of an affix count from a count/weight table.
        static int RollCount(System.Random rng, List<LootCatalog.CountWeight> table)
        {
            float total = 0;
            foreach (LootCatalog.CountWeight w in table) total += w.Weight;
            // A draw that falls through, such as one lost to float rounding, lands on the last
            // entry below. An empty table would throw on that index.
            double pick = rng.NextDouble() * total;
            foreach (LootCatalog.CountWeight w in table)
            {
                pick -= w.Weight;
                if (pick < 0) return w.Count;
            }
            return table[table.Count - 1].Count;
        }

        // Per-slot multiplier for the scaled affix families.
        public static float SlotMult(ItemTags t)
        {
            if (t == null) return 1f;
            // Order matters. The first matching tag wins, so a tag checked earlier takes
            // precedence over later ones.
            if (t.Has("ring")) return 0.5f;
            if (t.Has("belt")) return 0.7f;
            if (t.Has("slot.chest")) return 1.5f;
            if (t.Has("slot.legs")) return 0.7f;
            if (t.Has("shield.tower")) return 1.5f;
            if (t.Has("shield.buckler")) return 0.8f;
            if (t.Has("weapon"))
            {
                // Paired is checked before two_handed, so a paired weapon carrying both tags gets
                // 1.
                if (t.Has("paired")) return 1f;
                if (t.Has("two_handed")) return 1.5f;
                if (t.Has("one_handed")) return 0.7f;
            }
            return 1f;
        }

        // The slot multiplier an affix's roll goes through: only scaled, non-Self affixes use it.
        public static float MultFor(LootCatalog.AffixDef d, ItemTags t)
        {
            // Self-targeted and unscaled affixes never scale by slot.
            if (d == null || !d.Scaled || d.Target == LootCatalog.AffixTarget.Self) return 1f;
            return SlotMult(t);
        }

        // Scale a rolled value by its slot multiplier, then land it on the value's step. A non-zero
        // value never rounds to zero: it keeps at least one step.
        public static float Final(float rolled, float mult, float step)
        {
            // An unscaled value is returned as rolled, without rounding to the step.
            if (Mathf.Approximately(mult, 1f)) return rolled;
            float raw = rolled * mult;
            float q = step > 0 ? step : 1f;
            // Example: rolled 7, mult 1.5, step 2 gives raw 10.5, which is 5.25 steps and rounds
            // to 5 steps, so 10.
            float r = Mathf.Round(raw / q) * q;
            // Rounding can land a small non-zero value on zero. Example: rolled 1, mult 0.5, step
            // 1 gives raw 0.5, which rounds to 0 and is then forced back up to one step, 1.
            return Mathf.Abs(r) < q && Mathf.Abs(raw) > 0f ? Mathf.Sign(raw) * q : r;
        }

        // Per-place affix limits by rarity: Magic 1, Rare the catalog's maxima, otherwise none.
        public static int Capacity(ItemRarity r, LootCatalog.Place p) =>
            r == ItemRarity.Rare ? (p == LootCatalog.Place.Prefix ? LootCatalog.MaxPrefixes : LootCatalog.MaxSuffixes)
            : r == ItemRarity.Magic ? 1 : 0;

        // Roll a brand-new item at a given rarity. rarityBonus pulls the tier picks toward the better
        // tiers.
        public static bool Generate(ItemDrop.ItemData item, int itemLevel, ItemRarity rarity, float rarityBonus, System.Random rng, string origin, out string why)
        {
            why = null;
            LootCatalog.Ensure();
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) { why = "not equipment"; return false; }
            // Never overwrite an existing item's stats.
            if (GearEnvelope.Has(item)) { why = "already generated"; return false; }
            // Rarity is capped before the affix count is rolled, so the count follows the capped
            // rarity.
            rarity = Rarity.Capped(item, rarity);

            GearEnvelope env = new GearEnvelope
            {
                Guid = Guid.NewGuid().ToString("N"),
                Origin = origin ?? "",
                ItemLevel = Mathf.Max(0, itemLevel),
            };
            ItemTags tags = ItemTags.Of(item);

            // Add affixes until the target count is reached or nothing more fits.
            int target = rarity == ItemRarity.Rare ? RollCount(rng, LootCatalog.RareCount) : rarity == ItemRarity.Magic ? RollCount(rng, LootCatalog.MagicCount) : 0;
            for (int i = 0; i < target; i++)
            {
                // A failed add ends the loop early. Target is an upper bound, not a promise.
                if (!AddOne(env, tags, rarity, null, null, rarityBonus, rng, out _)) break;
            }
            // A Rare with fewer than 3 affixes is not a Rare.
            if (rarity == ItemRarity.Rare && env.Affixes.Count < 3)
            {
                rarity = env.Affixes.Count > 0 ? ItemRarity.Magic : ItemRarity.Common;
                while (env.Affixes.Count > 2) env.Affixes.RemoveAt(env.Affixes.Count - 1);
                if (rarity == ItemRarity.Magic && env.Count(LootCatalog.Place.Prefix) > 1)
                    env.Affixes.RemoveAll(a => a.Place == LootCatalog.Place.Prefix && a != env.Affixes.Find(x => x.Place == LootCatalog.Place.Prefix));
                if (rarity == ItemRarity.Magic && env.Count(LootCatalog.Place.Suffix) > 1)
                    env.Affixes.RemoveAll(a => a.Place == LootCatalog.Place.Suffix && a != env.Affixes.Find(x => x.Place == LootCatalog.Place.Suffix));
            }
            // A Magic item with no affixes is Common.
            if (rarity == ItemRarity.Magic && env.Affixes.Count == 0) rarity = ItemRarity.Common;

            Rarity.Set(item, rarity);
            env.Write(item);
            // The base rolls are stamped only after the envelope is written.
            ItemBaseRolls.Stamp(item, advantage: true);
            ItemAffixes.Invalidate(item);
            return true;
        }

        // Add ONE random affix, optionally limited to a family and a place. A Common item rolls as
        // Magic for capacity.
        public static bool AddAffix(ItemDrop.ItemData item, string family, LootCatalog.Place? place, float rarityBonus, System.Random rng, out string why)
        {
            why = null;
            LootCatalog.Ensure();
            if (LootSystem.Disabled) { why = L.Id("loot.why.disabled", "The loot system is disabled on this server"); return false; }
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) { why = L.Id("loot.why.not-gear", "This item cannot have properties"); return false; }
            if (ItemCorruption.Is(item)) { why = L.Id("loot.why.corrupted", "Corrupted items cannot be modified"); return false; }

            GearEnvelope env = GearEnvelope.Of(item);
            // Work on a round-tripped copy, so the cached envelope is never changed if the add
            // fails.
            env = env != null ? GearEnvelope.Decode(env.Encode()) : new GearEnvelope
            {
                Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = LegacyLevel(item),
            };
            // This must run before the add, because the item-level gate in AddOne reads
            // env.ItemLevel.
            RaiseCraftLevel(env, item);
            ItemRarity r = Rarity.Of(item);
            // A Common item uses Magic capacity here, but its stored rarity is left as it is.
            if (!AddOne(env, ItemTags.Of(item), r == ItemRarity.Common ? ItemRarity.Magic : r, family, place, rarityBonus, rng, out why)) return false;
            env.Write(item);
            ItemAffixes.Invalidate(item);
            // The level is bucketed into steps of 25. Example: level 63 counts as 50.
            Link.Count("craft.affix.lvl" + (env.ItemLevel / 25 * 25).ToString(), 1L);
            return true;
        }

        // Add ONE affix of the given family at a tier numbered at least `cap`. Affixes without a weight
        // still count (as 100); the tier is picked uniformly. A Common item becomes Magic.
        public static bool AddEssence(ItemDrop.ItemData item, string family, int cap, System.Random rng, out string why)
        {
            why = null;
            LootCatalog.Ensure();
            if (LootSystem.Disabled) { why = L.Id("loot.why.disabled", "The loot system is disabled on this server"); return false; }
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) { why = L.Id("loot.why.not-gear", "This item cannot have properties"); return false; }
            if (ItemCorruption.Is(item)) { why = L.Id("loot.why.corrupted", "Corrupted items cannot be modified"); return false; }

            GearEnvelope env = GearEnvelope.Of(item);
            env = env != null ? GearEnvelope.Decode(env.Encode()) : new GearEnvelope
            {
                Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = LegacyLevel(item),
            };
            RaiseCraftLevel(env, item);
            ItemRarity was = Rarity.Of(item);
            ItemRarity r = was == ItemRarity.Common ? ItemRarity.Magic : was;
            int cap1 = Capacity(r, LootCatalog.Place.Prefix) - env.Count(LootCatalog.Place.Prefix);
            int cas = Capacity(r, LootCatalog.Place.Suffix) - env.Count(LootCatalog.Place.Suffix);
            if (cap1 <= 0 && cas <= 0) { why = L.Id("loot.why.full", "No free place for another property"); return false; }

            ItemTags tags = ItemTags.Of(item);
            HashSet<string> usedGroups = new HashSet<string>();
            HashSet<string> usedDefs = new HashSet<string>();
            foreach (GearEnvelope.Affix x in env.Affixes) { usedDefs.Add(x.Def); LootCatalog.AffixDef xd = x.Definition; if (xd != null && !string.IsNullOrEmpty(xd.Group)) usedGroups.Add(xd.Group); }

            List<(LootCatalog.AffixDef def, List<LootCatalog.TierDef> tiers)> cand = new List<(LootCatalog.AffixDef def, List<LootCatalog.TierDef> tiers)>();
            float totalW = 0f;
            foreach (LootCatalog.AffixDef d in LootCatalog.Affixes)
            {
                // Generation is the filter here, not Weight, so affixes with no weight can still
                // appear as essences.
                if (!d.Generation || Array.IndexOf(d.Families, family) < 0 || usedDefs.Contains(d.Id) || usedGroups.Contains(d.Group)) continue;
                if (d.Place == LootCatalog.Place.Prefix ? cap1 <= 0 : cas <= 0) continue;
                bool ok = d.SummonOk(tags) && d.UsableOn(tags);
                foreach (string a in d.AllowAll) { if (!tags.Has(a)) { ok = false; break; } }
                if (d.AllowAny.Length > 0) { bool any = false; foreach (string a in d.AllowAny) if (tags.Has(a)) { any = true; break; } ok &= any; }
                foreach (string d2 in d.DenyAny) if (tags.Has(d2)) ok = false;
                if (!ok) continue;
                // The tier floor is a tier-name number, cap. It is not a ladder rank or a value
                // range.
                List<LootCatalog.TierDef> tiers = d.Tiers.FindAll(t => t.Allows(env.ItemLevel) && TierNames.Number(t.Id) >= cap);
                if (tiers.Count == 0) continue;
                cand.Add((d, tiers));
                // Weight zero or below counts as 100 here. The pick loop below must use the same
                // rule to stay in step.
                totalW += d.Weight > 0 ? d.Weight : 100f;
            }
            if (cand.Count == 0) { why = L.Id("loot.why.empty", "No property fits this item"); return false; }

            double pick = rng.NextDouble() * totalW;
            (LootCatalog.AffixDef def, List<LootCatalog.TierDef> tiers) chosen = cand[cand.Count - 1];
            foreach (var c in cand) { pick -= c.def.Weight > 0 ? c.def.Weight : 100f; if (pick < 0) { chosen = c; break; } }

            LootCatalog.TierDef tier = chosen.tiers[rng.Next(chosen.tiers.Count)];
            env.Affixes.Add(Materialize(chosen.def, tier, rng, MultFor(chosen.def, tags)));
            env.Write(item);
            ItemAffixes.Invalidate(item);
            // The rarity switch happens only after the write succeeds.
            if (was == ItemRarity.Common) Rarity.Set(item, ItemRarity.Magic);
            return true;
        }

        // The item level a crafted envelope carries.
        static int LegacyLevel(ItemDrop.ItemData item) => CraftLevel.Of(item);

        // A craft-made envelope's level follows the item's current craft level; other origins keep the
        // level the item was made at.
        static void RaiseCraftLevel(GearEnvelope env, ItemDrop.ItemData item)
        {
            if (env != null && env.Origin == "craft") env.ItemLevel = LegacyLevel(item);
        }

        // Reforge: replace every affix with 1-2 fresh Magic-class affixes.
        public static bool ReforgeMagic(ItemDrop.ItemData item, float rarityBonus, System.Random rng, out string why)
        {
            LootCatalog.Ensure();
            why = null;
            if (LootSystem.Disabled) { why = L.Id("loot.why.disabled", "The loot system is disabled on this server"); return false; }
            if (!RuneActions.CanTarget("PT_RuneOfChange", item))
            { why = L.Id("rune.why.target", "This rune cannot be used on that item"); return false; }
            // Work on a fresh decode so a shared cached instance is never mutated.
            GearEnvelope env = GearEnvelope.Decode(GearEnvelope.Of(item).Encode());
            RaiseCraftLevel(env, item);
            env.Affixes.Clear();
            ItemTags tags = ItemTags.Of(item);
            // Clamped to 1..2 whatever the count table says.
            int want = UnityEngine.Mathf.Clamp(RollCount(rng, LootCatalog.MagicCount), 1, 2);
            for (int i = 0; i < want; i++)
            {
                if (!AddOne(env, tags, ItemRarity.Magic, null, null, rarityBonus, rng, out why)) break;
            }
            // why keeps AddOne's reason when nothing was added.
            if (env.Affixes.Count == 0) return false;
            why = null;
            env.Write(item);
            ItemAffixes.Invalidate(item);
            return true;
        }

        // Forge: keep the given affixes and fill up to exactly the requested prefix and suffix counts
        // at Rare capacity. Returns the new envelope without writing it.
        public static GearEnvelope Forge(ItemDrop.ItemData item, int prefixes, int suffixes, List<GearEnvelope.Affix> keep,
            float rarityBonus, System.Random rng, out string why)
        {
            LootCatalog.Ensure();
            why = null;
            if (LootSystem.Disabled) { why = L.Id("loot.why.disabled", "The loot system is disabled on this server"); return null; }
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) { why = L.Id("loot.why.not-gear", "This item cannot have properties"); return null; }

            GearEnvelope genv = GearEnvelope.Of(item);
            GearEnvelope env = genv != null ? GearEnvelope.Decode(genv.Encode()) : new GearEnvelope
            {
                Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = LegacyLevel(item),
            };
            RaiseCraftLevel(env, item);
            env.Affixes.Clear();
            if (keep != null) foreach (GearEnvelope.Affix k in keep) env.Affixes.Add(k);

            ItemTags tags = ItemTags.Of(item);
            // Counts already above the request are left alone. Only missing places are filled.
            while (env.Count(LootCatalog.Place.Prefix) < prefixes || env.Count(LootCatalog.Place.Suffix) < suffixes)
            {
                bool wantP = env.Count(LootCatalog.Place.Prefix) < prefixes;
                bool wantS = env.Count(LootCatalog.Place.Suffix) < suffixes;
                // When both places are short, each step picks one at random, so prefixes and
                // suffixes interleave.
                LootCatalog.Place only = wantP && wantS ? (rng.NextDouble() < 0.5 ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix) : (wantP ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix);
                if (!AddOne(env, tags, ItemRarity.Rare, null, only, rarityBonus, rng, out why))
                { why = L.Id("runic.why.pool", "Not enough properties fit this item for a full forging"); return null; }
            }
            return env;
        }

        // Forge preview: the affixes that could be rolled on this item at its envelope's level.
        public static List<LootCatalog.AffixDef> ForgePool(ItemDrop.ItemData item)
        {
            LootCatalog.Ensure();
            List<LootCatalog.AffixDef> pool = new List<LootCatalog.AffixDef>();
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) return pool;
            GearEnvelope env = GearEnvelope.Of(item);
            // This has to match the level that RaiseCraftLevel would set, or the preview would
            // differ from the real roll.
            int level = env == null || env.Origin == "craft" ? LegacyLevel(item) : env.ItemLevel;
            ItemTags tags = ItemTags.Of(item);
            foreach (LootCatalog.AffixDef d in LootCatalog.Affixes)
                if (d.Weight > 0 && d.Fits(tags, level)) pool.Add(d);
            return pool;
        }

        // Apply ONE chosen affix at its chosen tier. Respects per-place capacity and the group rule.
        public static GearEnvelope Enchant(ItemDrop.ItemData item, LootCatalog.AffixDef def, LootCatalog.TierDef tier, System.Random rng, out string why)
        {
            LootCatalog.Ensure();
            why = null;
            if (item == null || def == null || tier == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) { why = L.Id("loot.why.not-gear", "This item cannot have properties"); return null; }

            GearEnvelope env = GearEnvelope.Of(item);
            env = env != null ? GearEnvelope.Decode(env.Encode()) : new GearEnvelope
            {
                Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = LegacyLevel(item),
            };
            RaiseCraftLevel(env, item);
            ItemRarity r = Rarity.Of(item);
            // Upgrading the rarity here changes capacity only. It does not write the item's
            // rarity.
            if (r < ItemRarity.Magic) r = ItemRarity.Magic; // a naked base becomes a crafted one
            if (env.Count(def.Place) >= Capacity(r, def.Place))
            { why = def.Place == LootCatalog.Place.Prefix ? L.Id("enchant.why.no-prefix", "No free prefix place on this item") : L.Id("enchant.why.no-suffix", "No free suffix place on this item"); return null; }
            // No two affixes with the same id or from the same group.
            foreach (GearEnvelope.Affix e in env.Affixes)
            {
                LootCatalog.AffixDef ex = e.Definition;
                // The group clash is skipped when the new affix has no group. AddOne has no such
                // check, so ungrouped affixes that share an empty group exclude each other there.
                if (e.Def == def.Id || ex != null && !string.IsNullOrEmpty(def.Group) && ex.Group == def.Group)
                { why = L.Id("enchant.why.group", "The item already has a property of this kind"); return null; }
            }

            env.Affixes.Add(Materialize(def, tier, rng, MultFor(def, ItemTags.Of(item))));
            return env;
        }

        // Upgrade one affix to the next tier above its own and re-roll it there. A non-negative level
        // must fall inside the new tier's level span.
        public static bool TierUpAt(GearEnvelope env, int at, ItemTags tags, int level, System.Random rng, bool endgame = false)
        {
            GearEnvelope.Affix a = env.Affixes[at];
            LootCatalog.AffixDef def = a.Definition;
            LootCatalog.TierDef next = Better(def, a.Tier, endgame);
            if (def == null || next == null) return false;
            // A negative level turns off the level check.
            if (level >= 0 && (level < next.MinLevel || level > next.MaxLevel)) return false;
            env.Affixes[at] = Materialize(def, next, rng, MultFor(def, tags));
            return true;
        }

        // Will TierUpAt succeed? Same condition, side-effect free.
        public static bool CanTierUp(GearEnvelope.Affix a, int level, bool endgame = false)
        {
            LootCatalog.AffixDef def = a?.Definition;
            // A null affix leads to Better(null, ...), which returns null.
            LootCatalog.TierDef next = Better(def, a != null ? a.Tier : null, endgame);
            return def != null && next != null && (level < 0 || (level >= next.MinLevel && level <= next.MaxLevel));
        }

        // Add affixes until the item is full at Rare capacity (at most 12), never displacing existing
        // ones. Returns the number added.
        public static int FillToRare(ItemDrop.ItemData item, System.Random rng)
        {
            LootCatalog.Ensure();
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item) || Rarity.Of(item) >= ItemRarity.Unique) return 0;
            // Fresh decode so a cached instance is never mutated in place.
            GearEnvelope env0 = GearEnvelope.Of(item);
            GearEnvelope env = env0 != null ? GearEnvelope.Decode(env0.Encode()) : new GearEnvelope
            {
                Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = LegacyLevel(item),
            };
            RaiseCraftLevel(env, item);
            ItemTags tags = ItemTags.Of(item);
            int added = 0;
            ItemRarity targetRarity = Rarity.Capped(item, ItemRarity.Rare);
            // The capped rarity is never below the item's own rarity.
            if (Rarity.Of(item) > targetRarity) targetRarity = Rarity.Of(item);
            while (added < 12 && AddOne(env, tags, targetRarity, null, null, 0f, rng, out _)) added++;
            Rarity.Set(item, targetRarity);
            env.Write(item);
            ItemAffixes.Invalidate(item);
            return added;
        }

        // Strip all the item's rolled stats and roll a fresh set at its current rarity (at least
        // Magic), keeping its level and origin.
        public static bool Regenerate(ItemDrop.ItemData item, System.Random rng)
        {
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) return false;
            ItemRarity r = Rarity.Of(item);
            if (r >= ItemRarity.Unique) return false;
            GearEnvelope old = GearEnvelope.Of(item);
            int level = old != null ? old.ItemLevel : LegacyLevel(item);
            string origin = old != null ? old.Origin : "craft";

            // A Common item is regenerated as Magic.
            if (r < ItemRarity.Magic) r = ItemRarity.Magic;              // a normal gets one
            ItemBaseRolls.PreserveEvasion(item);
            // The envelope has to be removed first, because Generate refuses any item that already
            // has one.
            item.m_customData?.Remove("pt.gear");
            string why;
            return Generate(item, level, r, 0f, rng, origin, out why);
        }

        // Shared affix-adder: a weighted roll within per-place caps, the optional family, the group
        // rule and the item-level gate. Returns false if nothing fits.
        private static bool AddOne(GearEnvelope env, ItemTags tags, ItemRarity rarity, string family, LootCatalog.Place? only, float rarityBonus, System.Random rng, out string why)
        {
            why = null;
            int cap = Capacity(rarity, LootCatalog.Place.Prefix) - env.Count(LootCatalog.Place.Prefix);
            int cas = Capacity(rarity, LootCatalog.Place.Suffix) - env.Count(LootCatalog.Place.Suffix);
            // A forced place zeroes the other place's room, so only that place can be filled.
            if (only == LootCatalog.Place.Prefix) cas = 0;
            else if (only == LootCatalog.Place.Suffix) cap = 0;
            if (cap <= 0 && cas <= 0) { why = L.Id("loot.why.full", "No free place for another property"); return false; }

            HashSet<string> usedGroups = new HashSet<string>();
            HashSet<string> usedDefs = new HashSet<string>();
            foreach (GearEnvelope.Affix x in env.Affixes) { usedDefs.Add(x.Def); LootCatalog.AffixDef xd = x.Definition; if (xd != null && !string.IsNullOrEmpty(xd.Group)) usedGroups.Add(xd.Group); }

            List<LootCatalog.AffixDef> cand = new List<LootCatalog.AffixDef>();
            float totalW = 0f;
            float maxW = 0f;
            foreach (LootCatalog.AffixDef d in LootCatalog.Affixes)
            {
                if (d.Weight <= 0 || usedDefs.Contains(d.Id) || usedGroups.Contains(d.Group)) continue;
                if (d.Place == LootCatalog.Place.Prefix ? cap <= 0 : cas <= 0) continue;
                if (family != null && Array.IndexOf(d.Families, family) < 0) continue;
                if (!d.Fits(tags, env.ItemLevel)) continue; // shape + item-level gate
                cand.Add(d);
                // maxW is taken from raw weights, before bias, so all candidates pull toward the
                // heaviest one.
                float bw = WeightOf(d);
                if (bw > maxW) maxW = bw;
            }
            if (cand.Count == 0) { why = L.Id("loot.why.empty", "No property fits this item"); return false; }
            // The total is computed only after maxW is final, and the pick loop must apply the
            // same bias.
            foreach (LootCatalog.AffixDef d in cand) totalW += Biased(WeightOf(d), maxW, RareBias);

            double pick = rng.NextDouble() * totalW;
            LootCatalog.AffixDef chosen = cand[cand.Count - 1];
            foreach (LootCatalog.AffixDef d in cand) { pick -= Biased(WeightOf(d), maxW, RareBias); if (pick < 0) { chosen = d; break; } }

            LootCatalog.TierDef tier = PickTier(chosen, env.ItemLevel, rarityBonus, rng);
            if (tier == null) { why = L.Id("loot.why.empty", "No property fits this item"); return false; }
            env.Affixes.Add(Materialize(chosen, tier, rng, MultFor(chosen, tags)));
            return true;
        }

        // The weight a roll sees: the affix's weight times the optional per-roll multiplier.
        static float WeightOf(LootCatalog.AffixDef d)
        {
            // A negative multiplier counts as 0. A candidate with zero weight can still be the
            // fallback last entry.
            float f = WeightMult != null ? Mathf.Max(0, WeightMult(d)) : 1f;
            return d.Weight * f;
        }

        private static LootCatalog.TierDef PickTier(LootCatalog.AffixDef def, int level, float rarityBonus, System.Random rng)
        {
            List<LootCatalog.TierDef> tiers = def.Tiers.FindAll(t => t.Allows(level) && t.Weight > 0);
            if (tiers.Count == 0) return null;
            tiers.Sort((a, b) => Mathf.Abs(a.Max).CompareTo(Mathf.Abs(b.Max))); // weakest first

            float c = Curve(rarityBonus);
            float total = 0;
            float[] wts = new float[tiers.Count];
            for (int i = 0; i < tiers.Count; i++)
            {
                float pos = tiers.Count > 1 ? (float)i / (tiers.Count - 1) : 0f;
                // Tiers are weighted by position on a 0..1 scale. Example: with 3 tiers and curve
                // 0.5, the multipliers are 1, 1.5 and 2.
                wts[i] = tiers[i].Weight * (1 + 2 * c * pos);
                // This applies to the strongest allowed tier only. A value of 0 removes it unless
                // it is the only tier and the total is zero, in which case the fallback still
                // returns it.
                if (i == tiers.Count - 1) wts[i] *= Mathf.Max(0f, BestTierMult); // the top tier only
                total += wts[i];
            }
            double pick = rng.NextDouble() * total;
            for (int i = 0; i < tiers.Count; i++) { pick -= wts[i]; if (pick < 0) return tiers[i]; }
            return tiers[tiers.Count - 1];
        }

        /// <summary>
        /// ResetCraft restores this to 1.
        /// </summary>
        public static float BestTierMult = 1f; // weight multiplier of the best allowed tier; 1 = unchanged

        // Does a stored affix no longer match the catalog's current definition?
        public static bool Stale(GearEnvelope.Affix a)
        {
            LootCatalog.AffixDef d = a == null ? null : LootCatalog.Find(a.Def);
            if (d == null) return true; // the current build owns no such affix at all
            // Any change in revision, a tier that is gone, or a different mod count makes the
            // affix stale.
            if (a.Rev != d.Rev || d.Tier(a.Tier) == null || a.Mods.Count != d.Mods.Count) return true;
            // The row shape, not just its count.
            for (int i = 0; i < d.Mods.Count; i++)
            {
                LootCatalog.ModTemplate m = d.Mods[i];
                GearEnvelope.RawMod r = a.Mods[i];
                // Mods are compared by position, so reordering mods in the catalog makes the affix
                // stale too.
                if (r.Stat != (int)m.Stat || r.Form != (int)m.Form) return true;
                int ot = m.Overs != null ? m.Overs.Length : 0;
                if (r.Overs.Length != ot) return true;
                for (int o = 0; o < ot; o++)
                    if (r.Overs[o] != (int)m.Overs[o]) return true;
            }
            return false;
        }

        // Re-roll ONE affix: the same affix at its own tier (a missing or weightless tier is re-picked
        // at the item's level); if the affix is gone from the catalog, a new one in the same place.
        public static void Renew(GearEnvelope env, ItemTags tags, ItemRarity rarity, int at, System.Random rng)
        {
            GearEnvelope.Affix old = env.Affixes[at];
            LootCatalog.AffixDef def = LootCatalog.Find(old.Def);
            LootCatalog.TierDef tier = def?.Tier(old.Tier);
            if (def != null && (tier == null || tier.Weight <= 0))
                tier = PickTier(def, env.ItemLevel, 0f, rng) ?? tier;
            if (def != null && tier != null)
            {
                env.Affixes[at] = Materialize(def, tier, rng, MultFor(def, tags));
                return;
            }
            // The replacement may fail to fit. In that case the item simply loses the affix.
            env.Affixes.RemoveAt(at);
            AddOne(env, tags, rarity == ItemRarity.Common ? ItemRarity.Magic : rarity, null, old.Place, 0f, rng, out string why);
        }

        private static GearEnvelope.Affix Materialize(LootCatalog.AffixDef def, LootCatalog.TierDef tier, System.Random rng, float mult)
        {
            GearEnvelope.Affix a = new GearEnvelope.Affix { Def = def.Id, Rev = def.Rev, Tier = tier.Id, Place = def.Place, Target = def.Target };
            // The number of steps in the tier's range, so indices run 0..n inclusive. Example: Min
            // 5, Max 10, Step 1 gives n = 5, and six possible values 5,6,7,8,9,10.
            int n = Mathf.RoundToInt((tier.Max - tier.Min) / tier.Step);
            // One top-of-range decision per affix, not per mod, so a max roll puts every mod of
            // the affix at its top together.
            bool max = MaxRoll > 0 && rng.NextDouble() < MaxRoll; // one top-of-range decision per affix

            foreach (LootCatalog.ModTemplate m in def.Mods)
            {
                // Every mod of the affix draws from the same tier range; only the index differs
                // per mod unless max is set.
                int idx = max ? n : rng.Next(0, n + 1);
                if (Lucky && !max)
                {
                    int again = rng.Next(0, n + 1);
                    // Lucky compares by magnitude, so for a negative range the more negative value
                    // counts as the larger one and is kept.
                    if (Mathf.Abs(tier.Min + tier.Step * again) > Mathf.Abs(tier.Min + tier.Step * idx)) idx = again;
                }
                // The value goes through Final, so a slot multiplier still lands it on the tier's
                // step.
                float raw = Final(tier.Min + tier.Step * idx, mult, tier.Step);
                // Rolled keeps the stepped value before the template scale; Value is what the mod
                // actually applies.
                GearEnvelope.RawMod mod = new GearEnvelope.RawMod { Stat = (int)m.Stat, Form = (int)m.Form, Rolled = raw, Value = raw * m.Scale };
                if (m.Overs != null) { mod.Overs = new int[m.Overs.Length]; for (int i = 0; i < m.Overs.Length; i++) mod.Overs[i] = (int)m.Overs[i]; }
                a.Mods.Add(mod);
            }
            return a;
        }
    }
}
