/*
 * Rolls rarity and bonus properties (affixes) for equipment and stores them as a GearEnvelope
 * written into the item's custom data. Each entry point first checks the item. It then works on a
 * fresh envelope or on a decoded copy of the stored one. Affix choice goes through AddOne or a
 * local weighted pick, tier choice through PickTier, and the value roll through Materialize. Those
 * helpers read the static craft modifiers (RareBias, MaxRoll, WeightMult, Lucky, BestTierMult), so
 * a caller sets them before rolling and restores the defaults with ResetCraft afterwards. Values
 * are scaled per equipment slot by MultFor and snapped to whole tier steps by Final.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Loot
{
    public static class LootRoller
    {
        /// <summary>
        /// Craft modifiers shared by every roll in this class. RareBias flattens affix weights
        /// toward the heaviest (see Biased). MaxRoll is the chance per affix to take the top value
        /// of its tier. WeightMult multiplies each affix's weight. Lucky keeps the larger of two
        /// value rolls. BestTierMult scales the top tier's weight in PickTier. Because they are
        /// static, they stay in force until ResetCraft runs.
        /// </summary>
        public static float RareBias;
        public static float MaxRoll;
        public static Func<LootCatalog.AffixDef, float> WeightMult;
        public static bool Lucky;
        public static float BestTierMult = 1f;

        /// <summary>
        /// Maps a rarity bonus onto 0..1 with diminishing returns: 0 gives 0, 1 gives 0.5, 3 gives
        /// 0.75, and large values approach 1. Negative input is clamped to 0.
        /// </summary>
        public static float Curve(float rarity)
        {
            float r = Mathf.Max(0, rarity);
            return r / (1f + r);
        }

        /// <summary>
        /// Puts every craft modifier back to its neutral value: no bias, no max or lucky rolls, no
        /// weight multiplier, and a top-tier factor of 1.
        /// </summary>
        public static void ResetCraft()
        {
            RareBias = 0f;
            MaxRoll = 0f;
            WeightMult = null;
            BestTierMult = 1f;
            Lucky = false;
        }

        /// <summary>
        /// Raises a weight toward `top` by the power k, with k capped at 1: weight *
        /// (top/weight)^k. For weight 10, top 100 and k 0.5 the result is 10 * 10^0.5 ≈ 31.6. At k
        /// = 1 every weight becomes `top`, so the pick is uniform. A non-positive k or weight, or a
        /// weight already at the top, is returned unchanged.
        /// </summary>
        public static float Biased(float weight, float top, float k)
        {
            if (k <= 0f || weight <= 0f || top <= weight) return weight;
            return weight * Mathf.Pow(top / weight, Mathf.Min(1f, k));
        }

        /// <summary>
        /// Builds the strength ladder of an affix's tiers. Null and Special tiers are dropped, and
        /// reserved tier ids are kept only when `endgame` is set. The rest are sorted by the
        /// absolute Max, so list position matches strength even for negative-valued tiers.
        /// </summary>
        static List<LootCatalog.TierDef> Ladder(LootCatalog.AffixDef def, bool endgame)
        {
            List<LootCatalog.TierDef> tiers = def.Tiers.FindAll(t => t != null && !t.Special && (endgame || !TierNames.Reserved(t.Id)));
            tiers.Sort((a, b) => Mathf.Abs(a.Max).CompareTo(Mathf.Abs(b.Max)));
            return tiers;
        }

        /// <summary>
        /// Returns the next stronger tier on the ladder. It returns null when the affix or its
        /// tiers are missing, when tierId is not on the ladder (for example a reserved tier with
        /// endgame false), or when tierId is already the top.
        /// </summary>
        public static LootCatalog.TierDef Better(LootCatalog.AffixDef def, string tierId, bool endgame = false)
        {
            if (def?.Tiers == null) return null;
            List<LootCatalog.TierDef> tiers = Ladder(def, endgame);
            int i = tiers.FindIndex(t => t.Id == tierId);
            return i >= 0 && i + 1 < tiers.Count ? tiers[i + 1] : null;
        }

        /// <summary>
        /// Returns the next weaker tier. The ladder always includes reserved tiers here, so
        /// stepping down from a reserved tier works. The result is null at the bottom or when
        /// tierId is not found.
        /// </summary>
        public static LootCatalog.TierDef Worse(LootCatalog.AffixDef def, string tierId)
        {
            if (def?.Tiers == null) return null;
            List<LootCatalog.TierDef> tiers = Ladder(def, true);
            int i = tiers.FindIndex(t => t.Id == tierId);
            return i > 0 ? tiers[i - 1] : null;
        }

        // A fresh random value of the SAME tier, scaled by the destination slot.
        public static GearEnvelope.Affix Rematerialize(LootCatalog.AffixDef def, LootCatalog.TierDef tier,
            ItemTags tags, System.Random rng)
        {
            // Rerolls within the given tier's Min..Max range. It is subject to the current MaxRoll
            // and Lucky settings like any other Materialize call.
            return Materialize(def, tier, rng, MultFor(def, tags));
        }

        /// <summary>
        /// Reports the same MaxRoll chance that Materialize applies inline. It draws from rng only
        /// when MaxRoll is positive.
        /// </summary>
        public static bool RollMax(System.Random rng)
        {
            return MaxRoll > 0f && rng.NextDouble() < MaxRoll;
        }

        public static ItemRarity RollRarity(System.Random rng, int level, float rarity, float white = -1f)
        {
            // RarityAt fills the base Common, Magic and Rare weights for this level. Magic gains
            // up to 2x and Rare up to 3x as Curve approaches 1. For example, base weights 70/25/5
            // at rarity 1 (f = 0.5) become 70/37.5/10, so the Rare chance rises from 5% to about
            // 8.5%.
            LootCatalog.RarityAt(level, out float cw, out float mw, out float rw);
            // Rarity scales magic/rare with diminishing returns; a non-negative
            // `white` sets common to that multiple of magic.
            float f = Curve(rarity);
            mw *= 1f + f;
            rw *= 1f + 2f * f;
            // white = 0 removes Common entirely, which is how RollMagicPlus works. white = 2 makes
            // Common twice the scaled Magic weight. The default of -1 keeps the level's Common
            // weight.
            if (white >= 0f) cw = white * mw;
            float total = cw + mw + rw;
            // With no weight at all, the roll falls back to Magic.
            if (total <= 0f) return ItemRarity.Magic;
            double d = rng.NextDouble() * total;
            if (d < cw) return ItemRarity.Common;
            if (d < cw + mw) return ItemRarity.Magic;
            return ItemRarity.Rare;
        }

        // How much of a drop of this level is Magic-or-better, and how far Rarity
        // changes that. share(0) in the first, share(r)/share(0) in the second: a
        // composition fact (independent of how the Magic/Rare pools divide the rest).
        public static float MagicPlusShare(int level, float rarity)
        {
            // Uses the same scaling as RollRarity but returns a share instead of rolling. With
            // base weights 70/25/5, the share is 0.30 at rarity 0 and 47.5/117.5 ≈ 0.40 at rarity
            // 1.
            LootCatalog.RarityAt(level, out float cw, out float mw, out float rw);
            float f = Curve(rarity);
            mw *= 1f + f;
            rw *= 1f + 2f * f;
            float total = cw + mw + rw;
            return total > 0f ? (mw + rw) / total : 0f;
        }

        /// <summary>
        /// Gives the ratio of the Magic-or-better share at this rarity to the share at rarity 0. In
        /// the 70/25/5 example it is about 0.40/0.30 ≈ 1.35. It returns 1 when the level has no
        /// Magic or Rare weight.
        /// </summary>
        public static float MagicPlusBoost(int level, float rarity)
        {
            float at0 = MagicPlusShare(level, 0f);
            return at0 > 0f ? MagicPlusShare(level, rarity) / at0 : 1f;
        }

        // Never Common: the level-tuned Magic:Rare odds.
        public static ItemRarity RollMagicPlus(System.Random rng, int level, float rarity)
        {
            return RollRarity(rng, level, rarity, white: 0f);
        }

        /// <summary>
        /// Makes a weighted pick of an affix count. The random point is walked down the table until
        /// it goes negative. The final return covers floating leftovers that keep the point at or
        /// above zero after the last entry.
        /// </summary>
        static int RollCount(System.Random rng, List<LootCatalog.CountWeight> table)
        {
            float total = 0f;
            foreach (LootCatalog.CountWeight w in table) total += w.Weight;
            double d = rng.NextDouble() * total;
            foreach (LootCatalog.CountWeight w in table)
            {
                d -= w.Weight;
                if (d < 0) return w.Count;
            }
            return table[table.Count - 1].Count;
        }

        /// <summary>
        /// Chooses a value scale for the equipment slot. The first matching tag wins, so ring,
        /// belt, chest, legs and shield tags are checked before the weapon tags. A weapon tagged
        /// "paired" stays at 1 even when it is also two-handed.
        /// </summary>
        public static float SlotMult(ItemTags t)
        {
            if (t == null) return 1f;
            if (t.Has("ring")) return 0.5f;
            if (t.Has("belt")) return 0.7f;
            if (t.Has("slot.chest")) return 1.5f;
            if (t.Has("slot.legs")) return 0.7f;
            if (t.Has("shield.tower")) return 1.5f;
            if (t.Has("shield.buckler")) return 0.8f;
            if (t.Has("weapon"))
                return t.Has("paired") ? 1f : (t.Has("two_handed") ? 1.5f : (t.Has("one_handed") ? 0.7f : 1f));
            return 1f;
        }

        public static float MultFor(LootCatalog.AffixDef d, ItemTags t)
        {
            // A null definition gives scale 1. Otherwise the affix's own Target decides whether
            // slot scaling applies.
            return d == null ? 1f : MultFor(d, t, d.Target);
        }

        public static float MultFor(LootCatalog.AffixDef d, ItemTags t, LootCatalog.Target rolledAs)
        {
            // Trinket potential: always a light roll on a trinket
            if (d != null && d.Id == "gear.potential" && t != null && t.Has("trinket")) return 0.4f;
            // An affix that is not Scaled, or one rolled as a Fixed target, keeps scale 1.
            // Everything else takes SlotMult. The trinket check above runs first, so it applies
            // even to unscaled affixes.
            return d == null || !d.Scaled || rolledAs == LootCatalog.Target.Fixed ? 1f : SlotMult(t);
        }

        // Affix ranges are designed in whole units. A modest slot scale must not
        // strand small values on an identical displayed number (for example +1).
        // Preserve the normal roll when the scale is too small to change it, and
        // floor any positive result to at least one displayed unit otherwise.
        public static float Final(float rolled, float mult, float step)
        {
            // A multiplier of about 1 returns the roll untouched, without rounding it to the step.
            if (Mathf.Approximately(mult, 1f)) return rolled;
            float scaled = rolled * mult;
            float unit = step > 0f ? step : 1f;
            // Rounds to the nearest step with Mathf.Round, which sends halves to the even number.
            // Examples with step 1: rolled 3 at mult 0.7 gives 2.1, then 2. Rolled 1 at mult 0.5
            // gives 0.5, which rounds to 0 and is then lifted to 1. Rolled -1 at mult 0.5 ends at
            // -1. A zero roll stays zero.
            float rounded = Mathf.Round(scaled / unit) * unit;
            return Mathf.Abs(rounded) < unit && Mathf.Abs(scaled) > 0f ? Mathf.Sign(scaled) * unit : rounded;
        }

        /// <summary>
        /// Gives the places per side for a rarity. Rare uses the catalogue maximum for prefixes or
        /// suffixes, Magic allows one of each, and Common and any other rarity allow none.
        /// </summary>
        public static int Capacity(ItemRarity r, LootCatalog.Place p)
        {
            switch (r)
            {
                case ItemRarity.Rare: return p == LootCatalog.Place.Prefix ? LootCatalog.MaxPrefixes : LootCatalog.MaxSuffixes;
                case ItemRarity.Magic: return 1;
                default: return 0;
            }
        }

        // Rare trinkets and jewels hold at most 2 affixes per place; Magic rolls
        // stay 1 per place regardless.
        public static int Capacity(ItemRarity rarity, LootCatalog.Place place, ItemTags tags)
        {
            // The trinket and jewel limit narrows only Rare. Magic already allows one per place
            // and Common none.
            int cap = Capacity(rarity, place);
            if (rarity != ItemRarity.Rare || !FourAffixBase(tags)) return cap;
            return Mathf.Min(2, cap);
        }

        // Trinkets and jewels are full at four affixes.
        public static bool FourAffixesFull(GearEnvelope env, ItemTags tags)
        {
            // A null envelope counts as zero affixes. Together with the per-place cap of 2, this
            // lets a trinket hold two prefixes and two suffixes but never more than four in total.
            return FourAffixBase(tags)
                && (env != null ? env.Affixes.Count : 0) >= 4;
        }

        static int RollAffixCount(ItemRarity rarity, ItemTags tags, System.Random rng)
        {
            // Magic and plain Rare items draw from the catalogue count tables. Common and any
            // other rarity roll no affixes.
            if (rarity == ItemRarity.Magic) return RollCount(rng, LootCatalog.MagicCount);
            if (rarity != ItemRarity.Rare) return 0;
            if (!FourAffixBase(tags)) return RollCount(rng, LootCatalog.RareCount);
            // Rare trinkets and jewels roll three or four affixes.
            return rng.Next(3, 5);
        }

        static bool FourAffixBase(ItemTags tags)
        {
            // Calls Has directly, so tags must not be null here. Every caller passes
            // ItemTags.Of(item).
            return tags.Has("trinket") || tags.Has("jewel");
        }

        // A fresh item of the prefab with properties rolled at the level and rarity; null when no
        // such item exists.
        public static ItemDrop.ItemData RollItem(string prefab, int itemLevel, ItemRarity rarity, System.Random rng)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_customData = new Dictionary<string, string>();
            Generate(item, itemLevel, rarity, 0f, rng, "drop", out _);
            return item;
        }

        // Roll properties onto a gear item that has none yet; rarity is capped
        // by what the item may be.
        public static bool Generate(ItemDrop.ItemData item, int itemLevel, ItemRarity rarity,
            float rarityBonus, System.Random rng, string origin, out string why)
        {
            why = null;
            LootCatalog.Ensure();
            // The refusals happen before anything is created, so a refused item is left untouched.
            // Rarity is then lowered to what the item may carry rather than refused, unlike
            // GenerateWith.
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item))
            {
                why = "not equipment";
                return false;
            }
            if (GearEnvelope.Has(item))
            {
                why = "already generated";
                return false;
            }
            rarity = Rarity.Capped(item, rarity);

            // A new envelope gets a fresh Guid in "N" form (32 hex digits, no dashes) and a level
            // of at least 0.
            var env = new GearEnvelope
            {
                Guid = Guid.NewGuid().ToString("N"),
                Origin = origin ?? "",
                ItemLevel = Mathf.Max(0, itemLevel),
            };
            ItemTags tags = ItemTags.Of(item);
            int affixes = RollAffixCount(rarity, tags, rng);
            for (int i = 0; i < affixes; i++)
            {
                // AddOne fails once no place or affix fits. The loop stops there and keeps the
                // affixes already added rather than failing the drop.
                if (!AddOne(env, tags, rarity, null, null, rarityBonus, rng, out _)) break;
            }
            // A pool too small for a Rare leaves it Magic (one affix per place) or Common.
            if (rarity == ItemRarity.Rare && env.Affixes.Count < 3)
            {
                // The Magic case keeps only the first prefix and the first suffix that were
                // rolled. Find returns the earliest match, so a Rare roll of two prefixes and no
                // suffix ends as Magic with the first prefix alone.
                rarity = env.Affixes.Count > 0 ? ItemRarity.Magic : ItemRarity.Common;
                while (env.Affixes.Count > 2) env.Affixes.RemoveAt(env.Affixes.Count - 1);
                if (rarity == ItemRarity.Magic && env.Count(LootCatalog.Place.Prefix) > 1)
                    env.Affixes.RemoveAll(a => a.Place == LootCatalog.Place.Prefix
                        && a != env.Affixes.Find(x => x.Place == LootCatalog.Place.Prefix));
                if (rarity == ItemRarity.Magic && env.Count(LootCatalog.Place.Suffix) > 1)
                    env.Affixes.RemoveAll(a => a.Place == LootCatalog.Place.Suffix
                        && a != env.Affixes.Find(x => x.Place == LootCatalog.Place.Suffix));
            }
            // A Magic item without affixes is Common.
            if (rarity == ItemRarity.Magic && env.Affixes.Count == 0) rarity = ItemRarity.Common;

            // Rarity is set and the envelope written first. The base rolls are stamped and cached
            // affix data invalidated afterwards, so later reads see the new properties.
            Rarity.Set(item, rarity);
            env.Write(item);
            ItemBaseRolls.Stamp(item, newEquipment: true);
            ItemAffixes.Invalidate(item);
            return true;
        }

        // Generation with forced affixes at a given or rolled tier. A forced
        // endgame trinket pick must still fit the base and the item level; places,
        // boss essences and groups are checked as usual. Remaining places are
        // filled from the normal random pool when fill is requested.
        internal static bool GenerateWith(ItemDrop.ItemData item, int itemLevel, ItemRarity rarity,
            List<KeyValuePair<LootCatalog.AffixDef, LootCatalog.TierDef>> forced, bool fill,
            float rarityBonus, System.Random rng, string origin, out string why)
        {
            why = null;
            LootCatalog.Ensure();
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) { why = "not equipment"; return false; }
            if (GearEnvelope.Has(item)) { why = "already generated"; return false; }
            // A rarity the item cannot have is refused here, while Generate would quietly lower
            // it.
            if (Rarity.Capped(item, rarity) != rarity)
            {
                why = "this kind of item cannot be " + rarity; return false;
            }
            var env = new GearEnvelope
            {
                Guid = Guid.NewGuid().ToString("N"),
                Origin = origin ?? "",
                ItemLevel = Mathf.Max(0, itemLevel),
            };
            ItemTags tags = ItemTags.Of(item);
            // Forced picks are checked and added one by one in list order. A failing pick returns
            // before anything is written, so earlier picks in this call are discarded with it.
            foreach (KeyValuePair<LootCatalog.AffixDef, LootCatalog.TierDef> pick in forced)
            {
                LootCatalog.AffixDef def = pick.Key;
                // Endgame trinket affixes must fit the base and level. A given tier must also open
                // at the item level, but a null tier is picked by level below anyway.
                if (def.EndgameTrinket && (!def.Fits(tags, env.ItemLevel) || (pick.Value != null && !pick.Value.Allows(env.ItemLevel))))
                { why = "trinket property unavailable on this base or at this item level"; return false; }
                if (BossEssences.Conflicts(env, def)) { why = BossEssences.Occupied; return false; }
                if (env.Count(def.Place) >= Capacity(rarity, def.Place, tags))
                { why = "no free " + def.Place.ToString().ToLowerInvariant() + " place for " + def.Id + " on a " + rarity.ToString().ToLowerInvariant() + " item"; return false; }
                foreach (GearEnvelope.Affix existing in env.Affixes)
                {
                    LootCatalog.AffixDef d = existing.Definition;
                    // Rejects a second copy of the same affix and any affix sharing a non-empty
                    // group with one already placed.
                    if (existing.Def == def.Id || (d != null && !string.IsNullOrEmpty(def.Group) && d.Group == def.Group))
                    { why = def.Id + " cannot share an item with " + existing.Def; return false; }
                }
                // A null tier in the pick means a level-weighted random tier using rarityBonus.
                LootCatalog.TierDef tier = pick.Value ?? PickTier(def, itemLevel, rarityBonus, rng);
                if (tier == null) { why = "no tier of " + def.Id + " opens at level " + itemLevel; return false; }
                env.Affixes.Add(Materialize(def, tier, rng, MultFor(def, tags)));
            }
            if (fill)
            {
                // The loop starts at the current count, so forced affixes count toward the rolled
                // total. If they already meet it, nothing is added.
                int affixes = RollAffixCount(rarity, tags, rng);
                for (int i = env.Affixes.Count; i < affixes; i++)
                {
                    if (!AddOne(env, tags, rarity, null, null, rarityBonus, rng, out _)) break;
                }
            }
            // Unlike Generate, a Rare with only one or two affixes stays Rare here. Only a
            // Magic-or-better item with no affixes at all becomes Common.
            if (rarity >= ItemRarity.Magic && env.Affixes.Count == 0) rarity = ItemRarity.Common;
            Rarity.Set(item, rarity);
            env.Write(item);
            ItemBaseRolls.Stamp(item, newEquipment: true);
            ItemAffixes.Invalidate(item);
            return true;
        }

        // One more affix on an item that keeps what it has; `family` and `place`
        // narrow the pick. A Common item becomes Magic.
        public static bool AddAffix(ItemDrop.ItemData item, string family,
            LootCatalog.Place? place, float rarityBonus, System.Random rng, out string why)
        {
            why = null;
            LootCatalog.Ensure();
            if (LootSystem.Disabled) { why = L.Id("loot.why.disabled", "The loot system is disabled on this server"); return false; }
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) { why = L.Id("loot.why.not-gear", "This item cannot have properties"); return false; }
            if (ItemLock.Properties(item)) { why = ItemLock.Why(item); return false; }
            // A stored envelope is round-tripped through Encode and Decode. If AddOne fails, the
            // item's envelope is left exactly as it was.
            GearEnvelope env = GearEnvelope.Of(item);
            if (env == null)
                env = new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = LegacyLevel(item) };
            else
                env = GearEnvelope.Decode(env.Encode());   // work on a copy: AddOne may still fail; never mutate original reference
            RaiseCraftLevel(env, item);

            // Common is treated as Magic for the place check, so a Common item can take its first
            // affix. Only the envelope is written below; the item's rarity value is not set in
            // this method.
            ItemRarity rarity = Rarity.Of(item); if (rarity == ItemRarity.Common) rarity = ItemRarity.Magic;
            if (!AddOne(env, ItemTags.Of(item), rarity, family, place, rarityBonus, rng, out why))
                return false;
            env.Write(item);
            ItemAffixes.Invalidate(item);
            // Counts crafts by item-level bucket of 25 using integer division: level 37 counts
            // under "lvl25", level 50 under "lvl50".
            Link.Count("craft.affix.lvl" + ((env.ItemLevel / 25) * 25), 1);
            return true;
        }

        // The affix an item's essence mark (pt.ess.el) points at.
        public static GearEnvelope.Affix EssenceAffix(ItemDrop.ItemData item)
        {
            string def;
            // The mark holds the affix id. The result is null when there is no mark or when the
            // marked affix is no longer in the stored envelope.
            if (item?.m_customData == null || !item.m_customData.TryGetValue("pt.ess.el", out def) || string.IsNullOrEmpty(def))
                return null;
            GearEnvelope env = GearEnvelope.Of(item);
            return env?.Affixes.Find(a => a.Def == def);
        }

        // A generated affix of this family that may roll on these tags.
        internal static bool ElementRow(LootCatalog.AffixDef d, string family, ItemTags tags)
        {
            // Unlike AddOne, this does not check the affix weight or the item level, only
            // generation, family and the random-roll tag fit.
            return d != null && d.Generation && Array.IndexOf(d.Families, family) >= 0 && d.FitsRandomTags(tags);
        }

        internal static List<LootCatalog.TierDef> ElementTiers(LootCatalog.AffixDef d, string[] tiers)
        {
            // Keeps the affix's non-special tiers whose id is in the stage's band. There is no
            // item-level check, so a band tier may exceed the item's level.
            return d.Tiers.FindAll(t => !t.Special && Array.IndexOf(tiers, t.Id) >= 0);
        }

        // Boss essence: roll one affix of the family into the item, its tier from
        // the stage's band (see BossEssences). One per item: the affix is marked
        // (pt.ess.el) and a newer essence replaces it.
        public static bool AddEssence(ItemDrop.ItemData item, string family, BossEssences.Stage stage,
            System.Random rng, out string why)
        {
            string[] tiers = BossEssences.Tiers(stage);
            why = null;
            LootCatalog.Ensure();
            if (LootSystem.Disabled) { why = L.Id("loot.why.disabled", "The loot system is disabled on this server"); return false; }
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) { why = L.Id("loot.why.not-gear", "This item cannot have properties"); return false; }
            if (ItemLock.Properties(item)) { why = ItemLock.Why(item); return false; }

            GearEnvelope env = GearEnvelope.Of(item);
            if (env != null)
                env = GearEnvelope.Decode(env.Encode());   // copy before mutating places/affixes
            if (env == null)
                env = new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = LegacyLevel(item) };
            RaiseCraftLevel(env, item);

            // The previous essence affix leaves first, so its place counts as free.
            GearEnvelope.Affix former = EssenceAffix(item);
            if (former != null) env.Affixes.RemoveAll(a => a.Def == former.Def);
            ItemTags tags0 = ItemTags.Of(item);
            ItemRarity rarity0 = Rarity.Of(item);
            // Common is counted as Magic so a plain item offers one prefix and one suffix place.
            ItemRarity rankRarity = rarity0 == ItemRarity.Common ? ItemRarity.Magic : rarity0;
            int freePlaceP = Capacity(rankRarity, LootCatalog.Place.Prefix, tags0) - env.Count(LootCatalog.Place.Prefix);
            int freePlaceS = Capacity(rankRarity, LootCatalog.Place.Suffix, tags0) - env.Count(LootCatalog.Place.Suffix);
            if (FourAffixesFull(env, tags0) || (freePlaceP <= 0 && freePlaceS <= 0))
            {
                why = L.Id("loot.why.full", "No free place for another property");
                return false;
            }

            var used = new HashSet<string>();
            var usedDef = new HashSet<string>();
            // Collects the ids and groups already present, so the same affix or the same group is
            // never rolled twice.
            foreach (GearEnvelope.Affix a in env.Affixes) { usedDef.Add(a.Def); LootCatalog.AffixDef d = a.Definition; if (d != null && !string.IsNullOrEmpty(d.Group)) used.Add(d.Group); }

            var eligible = new List<(LootCatalog.AffixDef def, List<LootCatalog.TierDef> tiers)>();
            float sum = 0f;
            foreach (LootCatalog.AffixDef d in LootCatalog.Affixes)
            {
                if (!ElementRow(d, family, tags0)
                    || usedDef.Contains(d.Id) || used.Contains(d.Group)
                    || (d.Place == LootCatalog.Place.Prefix ? freePlaceP <= 0 : freePlaceS <= 0)) continue;
                List<LootCatalog.TierDef> ok = ElementTiers(d, tiers);
                if (ok.Count == 0) continue;
                eligible.Add((d, ok));
                // An affix with no positive weight counts as 100 here. Zero-weight affixes can
                // still come from an essence, while AddOne skips them.
                sum += d.Weight > 0 ? d.Weight : 100f;
            }
            if (eligible.Count == 0) { why = L.Id("loot.why.empty", "No property fits this item"); return false; }

            // Always picks a property (then a tier inside the band); the item becomes Magic if needed.
            double r = rng.NextDouble() * sum;
            // The last eligible entry is the fallback when rounding leaves the random point
            // unspent after the walk.
            var pick = eligible[eligible.Count - 1];
            foreach ((LootCatalog.AffixDef def, List<LootCatalog.TierDef> ok) e in eligible)
            {
                r -= e.def.Weight > 0 ? e.def.Weight : 100f;
                if (r < 0) { pick = e; break; }
            }
            LootCatalog.TierDef tier = BossEssences.PickTier(pick.tiers, t => t.Id, stage, rng);

            env.Affixes.Add(Materialize(pick.def, tier, rng, MultFor(pick.def, tags0)));
            env.Write(item);
            ItemAffixes.Invalidate(item);
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // The mark is written after the envelope so EssenceAffix can find this affix next time
            // and swap it out.
            item.m_customData["pt.ess.el"] = pick.def.Id;
            if (rarity0 == ItemRarity.Common) Rarity.Set(item, ItemRarity.Magic);
            return true;
        }

        // Essence with a rank cap: one affix of the family, weighted like the
        // random pool, its tier any open, unreserved tier of rank 1..cap at the
        // item's level. A Common item becomes Magic.
        public static bool AddEssence(ItemDrop.ItemData item, string family, int cap, System.Random rng, out string why)
        {
            why = null;
            LootCatalog.Ensure();
            if (LootSystem.Disabled) { why = L.Id("loot.why.disabled", "The loot system is disabled on this server"); return false; }
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) { why = L.Id("loot.why.not-gear", "This item cannot have properties"); return false; }
            if (ItemLock.Properties(item)) { why = ItemLock.Why(item); return false; }

            GearEnvelope env = GearEnvelope.Of(item);
            if (env != null)
                env = GearEnvelope.Decode(env.Encode());
            if (env == null)
                env = new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = LegacyLevel(item) };
            RaiseCraftLevel(env, item);

            ItemTags tags = ItemTags.Of(item);
            ItemRarity rarity0 = Rarity.Of(item);
            ItemRarity rarity = rarity0 == ItemRarity.Common ? ItemRarity.Magic : rarity0;
            int freePlaceP = Capacity(rarity, LootCatalog.Place.Prefix, tags) - env.Count(LootCatalog.Place.Prefix);
            int freePlaceS = Capacity(rarity, LootCatalog.Place.Suffix, tags) - env.Count(LootCatalog.Place.Suffix);
            if (FourAffixesFull(env, tags) || (freePlaceP <= 0 && freePlaceS <= 0))
            {
                why = L.Id("loot.why.full", "No free place for another property");
                return false;
            }

            var used = new HashSet<string>();
            var usedDef = new HashSet<string>();
            foreach (GearEnvelope.Affix a in env.Affixes) { usedDef.Add(a.Def); LootCatalog.AffixDef d = a.Definition; if (d != null && !string.IsNullOrEmpty(d.Group)) used.Add(d.Group); }

            var eligible = new List<(LootCatalog.AffixDef def, List<LootCatalog.TierDef> tiers)>();
            float sum = 0f;
            foreach (LootCatalog.AffixDef d in LootCatalog.Affixes)
            {
                // Checks the same eligibility as ElementRow plus the used ids and groups and free
                // places. Previous essence affixes are not removed in this overload.
                if (!d.Generation || Array.IndexOf(d.Families, family) < 0
                    || usedDef.Contains(d.Id) || used.Contains(d.Group)
                    || (d.Place == LootCatalog.Place.Prefix ? freePlaceP <= 0 : freePlaceS <= 0)
                    || !d.FitsRandomTags(tags)) continue;
                // Allowed tiers must open at the envelope's level, not be reserved, and have a
                // rank from 1 to cap. For cap 3 that means ranks 1, 2 and 3; a rank of 0 or less
                // is never taken.
                List<LootCatalog.TierDef> ok = d.Tiers.FindAll(t => t.Allows(env.ItemLevel) && !TierNames.Reserved(t.Id) && TierNames.Rank(t.Id) > 0 && TierNames.Rank(t.Id) <= cap);
                if (ok.Count != 0)
                {
                    eligible.Add((d, ok));
                    sum += d.Weight > 0 ? d.Weight : 100f;
                }
            }
            if (eligible.Count == 0) { why = L.Id("loot.why.empty", "No property fits this item"); return false; }

            // Weighted over the family's affixes, then uniform over the chosen affix's allowed tiers.
            double r = rng.NextDouble() * sum;
            var pick = eligible[eligible.Count - 1];
            foreach ((LootCatalog.AffixDef def, List<LootCatalog.TierDef> ok) e in eligible)
            {
                r -= e.def.Weight > 0 ? e.def.Weight : 100f;
                if (r < 0) { pick = e; break; }
            }
            // Every allowed tier of the chosen affix is equally likely, whatever its catalogue
            // weight.
            LootCatalog.TierDef tier = pick.tiers[rng.Next(pick.tiers.Count)];
            env.Affixes.Add(Materialize(pick.def, tier, rng, MultFor(pick.def, tags)));
            env.Write(item);
            ItemAffixes.Invalidate(item);
            if (rarity0 == ItemRarity.Common) Rarity.Set(item, ItemRarity.Magic);
            return true;
        }

        static int LegacyLevel(ItemDrop.ItemData item)
        {
            // Gives the level used for envelopes created by crafting.
            return CraftLevel.Of(item);
        }

        static void RaiseCraftLevel(GearEnvelope env, ItemDrop.ItemData item)
        {
            // Only crafted envelopes follow the item's current craft level; dropped gear keeps the
            // level it was rolled at. The level is replaced, so it can also go down.
            if (env != null && env.Origin == "craft")
                env.ItemLevel = LegacyLevel(item);
        }

        // Rune of change: wipe and reroll Magic.
        public static bool ReforgeMagic(ItemDrop.ItemData item, float rarityBonus, System.Random rng, out string why)
        {
            LootCatalog.Ensure();
            why = null;
            if (LootSystem.Disabled) { why = L.Id("loot.why.disabled", "The loot system is disabled on this server"); return false; }
            if (!RuneActions.CanTarget("PT_RuneOfChange", item))
            { why = L.Id("rune.why.target", "This rune cannot be used on that item"); return false; }

            // Decodes the stored envelope without a null check. The rune target check above must
            // only pass for items that carry one.
            GearEnvelope env = GearEnvelope.Decode(GearEnvelope.Of(item).Encode());
            RaiseCraftLevel(env, item);
            env.Affixes.Clear();
            ItemTags tags = ItemTags.Of(item);
            int affixes = RollCount(rng, LootCatalog.MagicCount);
            // The count is kept between 1 and 2 whatever the Magic count table gives.
            affixes = Mathf.Clamp(affixes, 1, 2);
            for (int i = 0; i < affixes; i++)
            {
                if (!AddOne(env, tags, ItemRarity.Magic, null, null, rarityBonus, rng, out why)) break;
            }
            // On failure, why holds AddOne's reason and nothing is written. On success the
            // leftover reason is cleared.
            if (env.Affixes.Count == 0) return false;
            why = null;

            env.Write(item);
            ItemAffixes.Invalidate(item);
            return true;
        }

        // A rare rolled from scratch to exact prefix and suffix counts, seeded with
        // `keep`. Returns null when the pools cannot fill the shape; nothing is written.
        public static GearEnvelope Forge(ItemDrop.ItemData item, int prefixes, int suffixes,
            List<GearEnvelope.Affix> keep, float rarityBonus, System.Random rng, out string why, Func<LootCatalog.AffixDef, int> tierRolls = null)
        {
            LootCatalog.Ensure();
            why = null;
            if (LootSystem.Disabled) { why = L.Id("loot.why.disabled", "The loot system is disabled on this server"); return null; }
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) { why = L.Id("loot.why.not-gear", "This item cannot have properties"); return null; }
            GearEnvelope e0 = GearEnvelope.Of(item);
            GearEnvelope env = e0 != null ? GearEnvelope.Decode(e0.Encode())
                : new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = LegacyLevel(item) };
            RaiseCraftLevel(env, item);
            env.Affixes.Clear();
            // Kept affixes are added unchecked and count toward the requested prefixes and
            // suffixes.
            if (keep != null) foreach (GearEnvelope.Affix a in keep) env.Affixes.Add(a);
            ItemTags tags = ItemTags.Of(item);
            while (env.Count(LootCatalog.Place.Prefix) < prefixes || env.Count(LootCatalog.Place.Suffix) < suffixes)
            {
                bool needP = env.Count(LootCatalog.Place.Prefix) < prefixes, needS = env.Count(LootCatalog.Place.Suffix) < suffixes;
                // When both sides still need affixes, the side is chosen by coin flip, so neither
                // side always fills first.
                LootCatalog.Place p = needP && needS ? (rng.NextDouble() < 0.5 ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix)
                                                     : (needP ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix);
                // Rolls use Rare capacity. A shape larger than the item's Rare places, or a pool
                // that runs dry, makes AddOne fail and the whole forge return null. tierRolls
                // gives best-of-n tier picks per affix.
                if (!AddOne(env, tags, ItemRarity.Rare, null, p, rarityBonus, rng, out why, tierRolls))
                { why = L.Id("runic.why.pool", "Not enough properties fit this item for a full forging"); return null; }
            }
            return env;
        }

        // Every affix the catalog could roll on this item at its level: weight > 0
        // and fitting the item's tags.
        public static List<LootCatalog.AffixDef> ForgePool(ItemDrop.ItemData item)
        {
            int level;
            return ForgePool(item, out level);
        }

        internal static List<LootCatalog.AffixDef> ForgePool(ItemDrop.ItemData item, out int level)
        {
            level = 0;
            LootCatalog.Ensure();
            var pool = new List<LootCatalog.AffixDef>();
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) return pool;
            GearEnvelope env = GearEnvelope.Of(item);
            // Dropped gear reads its stored level. Crafted gear, or an item without an envelope,
            // reads the current craft level.
            level = env != null && env.Origin != "craft"
                ? env.ItemLevel
                : LegacyLevel(item);
            ItemTags tags = ItemTags.Of(item);
            foreach (LootCatalog.AffixDef d in LootCatalog.Affixes)
                if (d.Weight > 0 && d.Fits(tags, level)) pool.Add(d);
            return pool;
        }

        // One exact affix at one exact tier: endgame trinket fit, boss essences,
        // free place and the affix's group are still enforced. Returns the new
        // envelope without writing it, or null.
        public static GearEnvelope Enchant(ItemDrop.ItemData item, LootCatalog.AffixDef def, LootCatalog.TierDef tier, System.Random rng, out string why)
        {
            LootCatalog.Ensure();
            why = null;
            if (item == null || def == null || tier == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item))
            { why = L.Id("loot.why.not-gear", "This item cannot have properties"); return null; }
            GearEnvelope e0 = GearEnvelope.Of(item);
            GearEnvelope env = e0 != null ? GearEnvelope.Decode(e0.Encode())
                : new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = LegacyLevel(item) };
            RaiseCraftLevel(env, item);
            if (def.EndgameTrinket && (!def.Fits(ItemTags.Of(item), env.ItemLevel) || !tier.Allows(env.ItemLevel)))
            { why = L.Id("enchant.why.fits", "This enchantment does not fit this item"); return null; }
            if (BossEssences.Conflicts(env, def)) { why = BossEssences.Occupied; return null; }
            // Capacity is checked as at least Magic, so Common items accept their first
            // enchantment.
            ItemRarity rarity = Rarity.Of(item); if (rarity < ItemRarity.Magic) rarity = ItemRarity.Magic;
            ItemTags tags = ItemTags.Of(item);
            if (FourAffixesFull(env, tags) || env.Count(def.Place) >= Capacity(rarity, def.Place, tags))
            { why = def.Place == LootCatalog.Place.Prefix ? L.Id("enchant.why.no-prefix", "No free prefix place on this item") : L.Id("enchant.why.no-suffix", "No free suffix place on this item"); return null; }
            foreach (GearEnvelope.Affix ex in env.Affixes)
            {
                LootCatalog.AffixDef got = ex.Definition;
                if (ex.Def == def.Id || (got != null && !string.IsNullOrEmpty(def.Group) && got.Group == def.Group))
                { why = L.Id("enchant.why.group", "The item already has a property of this kind"); return null; }
            }
            // The tier is taken as given with no level check except for endgame trinket affixes.
            // The caller must write the returned envelope itself.
            env.Affixes.Add(Materialize(def, tier, rng, MultFor(def, tags)));
            return env;
        }

        public static bool TierUpAt(GearEnvelope env, int at, ItemTags tags, int level,
            System.Random rng, bool endgame = false)
        {
            // `at` must be a valid index into env.Affixes.
            GearEnvelope.Affix a = env.Affixes[at];
            LootCatalog.AffixDef d = a.Definition;
            // A reserved next tier is reachable only with endgame set, because Better otherwise
            // leaves reserved tiers off the ladder.
            LootCatalog.TierDef better = Better(d, a.Tier, endgame);
            // The level read is capped at the item's stored level.
            int lv = level < 0 ? env.ItemLevel : Mathf.Min(env.ItemLevel, level);
            if (d == null || better == null || !better.Allows(lv)) return false;
            // Endgame trinket affixes step up only when a fresh tier pick at this
            // level lands on the next tier.
            if (d.EndgameTrinket && PickTier(d, lv, 0f, rng) != better) return false;
            // The affix is rebuilt with a new value in the better tier and scaled for these tags.
            // The old value is not kept.
            env.Affixes[at] = Materialize(d, better, rng, MultFor(d, tags));
            return true;
        }

        // Would the next tier open at this level? A negative level skips the check.
        public static bool CanTierUp(GearEnvelope.Affix a, int level, bool endgame = false)
        {
            LootCatalog.AffixDef d = a?.Definition;
            LootCatalog.TierDef t = Better(d, a != null ? a.Tier : null, endgame);
            // A null affix yields no definition or tier and so false.
            return d != null && t != null && (level < 0 || t.Allows(level));
        }

        // A Common or Magic item fills up to the highest rarity it may have.
        public static int FillToRare(ItemDrop.ItemData item, System.Random rng)
        {
            LootCatalog.Ensure();
            // Returns how many affixes were added. It is 0 for non-gear items and items already
            // Rare or better, without writing anything.
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item) || Rarity.Of(item) >= ItemRarity.Rare) return 0;
            GearEnvelope env = GearEnvelope.Of(item);
            GearEnvelope e1 = env != null ? GearEnvelope.Decode(env.Encode())
                : new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = LegacyLevel(item) };
            env = e1;
            RaiseCraftLevel(env, item);
            ItemTags tags = ItemTags.Of(item);
            int added = 0;
            // The target is the item's highest allowed rarity up to Rare. A current rarity above
            // that cap is kept as the target instead.
            ItemRarity target = Rarity.Capped(item, ItemRarity.Rare);
            if (Rarity.Of(item) > target) target = Rarity.Of(item);
            while (added < 12 && AddOne(env, tags, target, null, null, 0f, rng, out _)) added++;
            Rarity.Set(item, target);
            env.Write(item);
            ItemAffixes.Invalidate(item);
            return added;
        }

        // Whole reroll of a Common or Magic item at its stored level and origin;
        // a Common one comes back Magic.
        public static bool Regenerate(ItemDrop.ItemData item, System.Random rng)
        {
            if (item == null || !Rarity.CanHave(item) || Jewels.IsSpecial(item)) return false;
            ItemRarity rarity = Rarity.Of(item);
            if (rarity >= ItemRarity.Rare) return false;
            GearEnvelope old = GearEnvelope.Of(item);
            // The existing level and origin are reused, so a reroll does not change the item's
            // level bracket.
            int lvl = old != null ? old.ItemLevel : LegacyLevel(item);
            string origin = old != null ? old.Origin : "craft";
            if (rarity < ItemRarity.Magic) rarity = ItemRarity.Magic;
            ItemBaseRolls.PreserveEvasion(item);
            // The stored pt.gear entry is removed before Generate, which refuses any item for
            // which GearEnvelope.Has is true. Base evasion is preserved before this.
            item.m_customData?.Remove("pt.gear");
            return Generate(item, lvl, rarity, 0f, rng, origin, out _);
        }

        static bool AddOne(GearEnvelope env, ItemTags tags, ItemRarity rarity, string family,
            LootCatalog.Place? only, float rarityBonus, System.Random rng, out string why, Func<LootCatalog.AffixDef, int> tierRolls = null)
        {
            why = null;
            // Free places come from rarity capacity minus current counts. `only` then shuts the
            // other side, so a forced place with no room fails as full.
            int freeP = Capacity(rarity, LootCatalog.Place.Prefix, tags) - env.Count(LootCatalog.Place.Prefix);
            int freeS = Capacity(rarity, LootCatalog.Place.Suffix, tags) - env.Count(LootCatalog.Place.Suffix);
            if (only == LootCatalog.Place.Prefix) freeS = 0;
            else if (only == LootCatalog.Place.Suffix) freeP = 0;
            if (FourAffixesFull(env, tags) || (freeP <= 0 && freeS <= 0))
            {
                why = L.Id("loot.why.full", "No free place for another property");
                return false;
            }

            var usedDef = new HashSet<string>();
            var used = new HashSet<string>();
            foreach (GearEnvelope.Affix a in env.Affixes)
            {
                usedDef.Add(a.Def);
                LootCatalog.AffixDef d = a.Definition;
                if (d != null && !string.IsNullOrEmpty(d.Group)) used.Add(d.Group);
            }

            var eligible = new List<LootCatalog.AffixDef>();
            float maxWeight = 0f;
            foreach (LootCatalog.AffixDef d in LootCatalog.Affixes)
            {
                // Zero-weight affixes never roll randomly, whatever the multiplier.
                if (d.Weight <= 0) continue;
                if (usedDef.Contains(d.Id) || used.Contains(d.Group)) continue;
                if ((d.Place == LootCatalog.Place.Prefix ? freeP <= 0 : freeS <= 0)) continue;
                if (family != null && Array.IndexOf(d.Families, family) < 0) continue;
                if (!d.Fits(tags, env.ItemLevel)) continue;
                eligible.Add(d);
                // The heaviest eligible weight, after WeightMult, is the target that RareBias
                // pulls the lighter weights toward.
                maxWeight = Mathf.Max(maxWeight, WeightOf(d));
            }
            if (eligible.Count == 0) { why = L.Id("loot.why.empty", "No property fits this item"); return false; }

            float total = 0f;
            // Example: weights 100 and 10 with RareBias 0.5 become 100 and about 31.6, raising the
            // lighter affix's chance from about 9% to about 24%. If every weight is zero, the walk
            // never goes negative and the last eligible affix is taken.
            foreach (LootCatalog.AffixDef d in eligible) total += Biased(WeightOf(d), maxWeight, RareBias);
            double r = rng.NextDouble() * total;
            LootCatalog.AffixDef pick = eligible[eligible.Count - 1];
            foreach (LootCatalog.AffixDef d in eligible)
            {
                r -= Biased(WeightOf(d), maxWeight, RareBias);
                if (r < 0) { pick = d; break; }
            }

            LootCatalog.TierDef tier = PickTier(pick, env.ItemLevel, rarityBonus, rng);
            // tierRolls(pick) = 3 means two extra tier picks. The strongest of the three by
            // TierNames.Stronger is kept. A value of 1 or less means a single pick.
            int rolls = tierRolls != null ? tierRolls(pick) : 1;
            for (int k = 1; tier != null && k < rolls; k++)
            {
                LootCatalog.TierDef again = PickTier(pick, env.ItemLevel, rarityBonus, rng);
                if (again != null && TierNames.Stronger(again.Id, tier.Id)) tier = again;
            }
            if (tier == null) { why = L.Id("loot.why.empty", "No property fits this item"); return false; }
            env.Affixes.Add(Materialize(pick, tier, rng, MultFor(pick, tags)));
            return true;
        }

        static float WeightOf(LootCatalog.AffixDef d)
        {
            // A negative multiplier is clamped to 0, which removes the affix's share of the pick.
            float m = WeightMult != null ? Mathf.Max(0f, WeightMult(d)) : 1f;
            return d.Weight * m;
        }

        // Weight-biased tier pick within the level-allowed tiers of one affix.
        static LootCatalog.TierDef PickTier(LootCatalog.AffixDef def, int level, float rarityBonus, System.Random rng)
        {
            // Only tiers open at this level with positive weight can be picked. Retired tiers of
            // weight 0 are skipped.
            List<LootCatalog.TierDef> tiers = def.Tiers.FindAll(t => t.Allows(level) && t.Weight > 0);
            if (tiers.Count == 0) return null;
            tiers.Sort((a, b) => Mathf.Abs(a.Max).CompareTo(Mathf.Abs(b.Max)));

            // rarityBonus tilts the pick toward the higher tiers; BestTierMult
            // scales the top tier's weight.
            float c = Curve(rarityBonus);
            float sum = 0f;
            float[] w = new float[tiers.Count];
            for (int i = 0; i < tiers.Count; i++)
            {
                // The tier position runs from 0 for the weakest to 1 for the strongest. Example:
                // three tiers of weight 100 with rarityBonus 1 (c = 0.5) get factors 1, 1.5 and 2,
                // so weights 100, 150 and 200. A single tier gets factor 1.
                float frac = tiers.Count > 1 ? (float)i / (tiers.Count - 1) : 0f;
                w[i] = tiers[i].Weight * (1f + 2f * c * frac);
                // BestTierMult = 0 removes the top tier unless it is the only one with weight. In
                // that case the sum is zero and the fallback returns it anyway.
                if (i == tiers.Count - 1) w[i] *= Mathf.Max(0f, BestTierMult);
                sum += w[i];
            }
            double r = rng.NextDouble() * sum;
            for (int i = 0; i < tiers.Count; i++)
            {
                r -= w[i];
                if (r < 0) return tiers[i];
            }
            return tiers[tiers.Count - 1];
        }

        // A stored affix is stale when its catalog affix is gone, its Rev or tier
        // no longer matches, or its mods differ from the catalog's rows.
        // jewel.* affixes whose tier still resolves are exempt from Rev-only
        // staleness.
        public static bool Stale(GearEnvelope.Affix a)
        {
            // An affix whose id no longer exists in the catalogue is always stale.
            LootCatalog.AffixDef d = a == null ? null : LootCatalog.Find(a.Def);
            if (d == null) return true;
            // Rev is compared against the catalogue entry, while the tier lookup goes through the
            // affix's own Definition.
            if (a.Rev != d.Rev && d.Id.StartsWith("jewel.", StringComparison.Ordinal) && a.Definition?.Tier(a.Tier) != null)
                return false;
            // The mod lists are compared by position, so a reordered catalogue row also counts as
            // stale.
            if (a.Rev != d.Rev || d.Tier(a.Tier) == null || a.Mods.Count != d.Mods.Count)
                return true;
            for (int i = 0; i < d.Mods.Count; i++)
            {
                LootCatalog.ModTemplate m = d.Mods[i];
                GearEnvelope.RawMod r = a.Mods[i];
                if (r.Form != (int)m.Form) return true;
                // Leech rows are compared by channel and payment, not by stat id.
                if (Leech.IsLeech((Stat)r.Stat) && Leech.IsLeech(m.Stat))
                {
                    // Leech rows compare their channel and payment through Leech.Same instead of
                    // the stat id. The template's shape overs are passed when it has a shape.
                    if (!Leech.Same((Stat)r.Stat, Array.ConvertAll(r.Overs, o => (Subject)o), m.Stat,
                        m.Overs, m.HasShape ? m.Shape.Overs : null))
                        return true;
                    continue;
                }
                if (r.Stat != (int)m.Stat) return true;
                int overs = m.Overs != null ? m.Overs.Length : 0;
                // Other rows must match stat, form and every over exactly. A template with no
                // overs requires an empty stored array.
                if (r.Overs.Length != overs) return true;
                for (int k = 0; k < overs; k++)
                    if (r.Overs[k] != (int)m.Overs[k]) return true;
            }
            return false;
        }

        // Renew one stale envelope affix in place: same tier when the catalog still
        // has it, otherwise a fresh affix in the same place. Gem level affixes are
        // also checked against the tags, Rev and item level, and are kept when no
        // replacement fits.
        public static void Renew(GearEnvelope env, ItemTags tags, ItemRarity rarity, int at, System.Random rng)
        {
            GearEnvelope.Affix a = env.Affixes[at];
            LootCatalog.AffixDef d = LootCatalog.Find(a.Def);
            // Gem-level affixes get extra checks. An affix that no longer fits the tags at this
            // level loses its definition and is replaced below.
            bool gem = d != null && d.Mods.Exists(m => m.Stat == Stat.GemLevel);
            if (gem && !d.Fits(tags, env.ItemLevel)) d = null;
            // A gem affix keeps its stored tier only when its Rev still matches. Otherwise it
            // re-picks a tier of the same affix.
            LootCatalog.TierDef t = d != null && (!gem || a.Rev == d.Rev) ? d.Tier(a.Tier) : null;
            if (gem && t != null && !t.Allows(env.ItemLevel)) t = null;
            // Retired tiers (weight 0) are not in the pool; their holders re-pick
            // a tier of the same affix.
            if (d != null && (t == null || t.Weight <= 0f)) t = PickTier(d, env.ItemLevel, 0f, rng) ?? t;
            if (d != null && t != null)
            {
                env.Affixes[at] = Materialize(d, t, rng, MultFor(d, tags));
                return;
            }
            env.Affixes.RemoveAt(at);
            // The non-short-circuit & makes AddOne run in every case. Only when it fails for a gem
            // affix is the old affix put back at its index. A failed non-gem affix is simply
            // dropped. Common counts as Magic for capacity.
            if (!AddOne(env, tags, rarity == ItemRarity.Common ? ItemRarity.Magic : rarity, null, a.Place, 0f, rng, out _)
                & gem) env.Affixes.Insert(at, a);
        }

        // One roll index for an affix's mods: a OneRoll affix reuses `shared`
        // (negative when there is none yet) and stores its first roll there;
        // other affixes roll every time.
        internal static int RollStep(LootCatalog.AffixDef def, int steps, System.Random rng, ref int shared)
        {
            // Example: for a OneRoll affix, the first call with shared = -1 rolls, say, 3 and
            // stores it, and later calls return 3 without drawing. Other affixes draw a new index
            // from 0 to steps on every call.
            if (def != null && def.OneRoll && shared >= 0) return shared;
            int v = rng.Next(0, steps + 1);
            if (def != null && def.OneRoll) shared = v;
            return v;
        }

        static GearEnvelope.Affix Materialize(LootCatalog.AffixDef def, LootCatalog.TierDef tier, System.Random rng, float mult)
        {
            var affix = new GearEnvelope.Affix { Def = def.Id, Rev = def.Rev, Tier = tier.Id, Place = def.Place, Target = def.Target };
            // Counts the step positions in the tier range. Min 5, Max 10, Step 1 gives 5 steps, so
            // indices 0..5 map to values 5..10.
            int steps = Mathf.RoundToInt((tier.Max - tier.Min) / tier.Step);
            // Drawn once per affix, and only when MaxRoll is positive. A max roll applies to every
            // mod of this affix, and setting MaxRoll shifts a seeded rng sequence.
            bool max = MaxRoll > 0f && rng.NextDouble() < MaxRoll;
            int shared = -1;
            foreach (LootCatalog.ModTemplate m in def.Mods)
            {
                int v;
                // A OneRoll affix rolls its first mod and reuses that index for the rest, so all
                // its mods sit at the same position in the range.
                if (def.OneRoll && shared >= 0) v = shared;
                else
                {
                    v = max ? steps : rng.Next(0, steps + 1);
                    // Lucky: of two rolls of this tier, keep the greater magnitude.
                    if (Lucky && !max)
                    {
                        int v2 = rng.Next(0, steps + 1);
                        // Compares the values the two indices give rather than the indices. For a
                        // negative-valued tier, the lower index (larger magnitude) can win.
                        if (Mathf.Abs(tier.Min + tier.Step * v2) > Mathf.Abs(tier.Min + tier.Step * v)) v = v2;
                    }
                    if (def.OneRoll) shared = v;
                }
                // The value is scaled for the slot and snapped to the tier step. The Scale factor
                // then applies only to the stored Value, and Rolled keeps the displayed number.
                float rolled = Final(tier.Min + tier.Step * v, mult, tier.Step);
                var raw = new GearEnvelope.RawMod { Stat = (int)m.Stat, Form = (int)m.Form, Rolled = rolled, Value = rolled * m.Scale };
                if (m.Overs != null)
                {
                    raw.Overs = new int[m.Overs.Length];
                    for (int k = 0; k < m.Overs.Length; k++) raw.Overs[k] = (int)m.Overs[k];
                }
                affix.Mods.Add(raw);
            }
            return affix;
        }
    }
}
