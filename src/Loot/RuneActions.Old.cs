/*
 * Decides which runes act on an item or on the player, checks a chosen item, explains refusals and
 * carries out each rune's effect. Apply is the entry point for item runes. Repair whets go
 * straight to CraftItems; every other rune goes through ApplyCounted. ApplyCounted records the
 * item's existing affix ids, sets the LootRoller rare-bias and max-roll statics for the length of
 * ApplyCore, then may raise a tier on the first new line. ApplyCore checks CanTarget again, takes
 * its message from WhyNot, and dispatches on the rune id. LastTierUp and LastResult are static
 * state that each Apply resets and callers read afterwards; UseSelf handles the runes whose target
 * is the player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Loot
{
    public static class RuneActions
    {
        /// <summary>
        /// Item ids of the runes. CanTarget, ApplyCore and UseSelf switch on these strings, so
        /// changing an id changes which branch the rune reaches.
        /// </summary>
        public const string Insight = "PT_RuneOfInsight";
        public const string Spark = "PT_RuneOfSpark";
        public const string Weaving = "PT_RuneOfWeaving";
        public const string Change = "PT_RuneOfChange";
        public const string Jarl = "PT_RuneOfJarl";
        public const string Ascent = "PT_RuneOfAscent";
        public const string Oblivion = "PT_GreatRuneOfOblivion";
        public const string Fate = "PT_GreatRuneOfFate";
        public const string Corruption = "PT_RuneOfCorruption";
        public const string Return = "PT_GreatRuneOfReturn";
        public const string Awakening = "PT_GreatRuneOfAwakening";
        public const string CrimsonSeal = "PT_RuneOfCrimsonSeal";
        public const string FirstEssence = "PT_GreatRuneOfFirstEssence";
        public const string OpenGate = "PT_RuneOpenGate";
        public const string RenewedTrade = "PT_RuneOfRenewedTrade";

        // Whether the last rune also raised the tier of a line.
        public static bool LastTierUp;

        // The new item of the last rune, when it produced one.
        public static ItemDrop.ItemData LastResult;

        /// <summary>
        /// Runes that need an item target. The three punch ids appear here as literals, not
        /// constants. Whets, essences, ascension runes and sigils are recognised by their own
        /// checks in Targets instead.
        /// </summary>
        private static readonly HashSet<string> targeted = new HashSet<string>
        {
            Insight, Spark, Weaving, Change, Jarl, Ascent, Oblivion, Fate, Corruption,
            CrimsonSeal, FirstEssence, "PT_RunicPunch", "PT_CorruptedPunch", "PT_DivinePunch",
        };

        /// <summary>
        /// Runes used on the player through UseSelf. No id appears both here and in targeted.
        /// </summary>
        private static readonly HashSet<string> self = new HashSet<string> { Return, Awakening, OpenGate, RenewedTrade };

        /// <summary>
        /// True for a whet, a member of targeted, an essence key, an ascension rune, or an id that
        /// names a sigil. Null always gives false.
        /// </summary>
        public static bool Targets(string rune) =>
            rune != null && (CraftItems.IsWhet(rune) || targeted.Contains(rune)
                || Essences.ContainsKey(rune) || ItemAscension.Is(rune) || ItemSockets.SigilOf(rune) != null);
        public static bool SelfUse(string rune) => rune != null && self.Contains(rune);

        /// <summary>
        /// An item that can carry rolled properties. It must allow a rarity and must not be a
        /// special jewel, a currency rune, or an item with a fixed rarity. Most targeting rules
        /// start with this test.
        /// </summary>
        private static bool Gear(ItemDrop.ItemData it) =>
            it != null && Rarity.CanHave(it) && !Jewels.IsSpecial(it) && !Runes.IsCurrency(it) && !Rarity.Fixed(it, out _);

        /// <summary>
        /// An item with no envelope counts as zero affixes, so Spark can accept it.
        /// </summary>
        private static int Count(ItemDrop.ItemData it) => GearEnvelope.Of(it)?.Affixes.Count ?? 0;

        // What OBLIVION and FATE can actually take. A sealed affix is off the table -- see ItemSeal -- so it
        // counts the properties that may go rather than every property the item carries.
        private static int Changeable(ItemDrop.ItemData it)
        {
            GearEnvelope e = GearEnvelope.Of(it);
            if (e == null) return 0;
            int n = 0;
            // For example, three affixes with one sealed give 2, so OBLIVION and FATE still
            // qualify. If all are sealed the result is 0 and both runes are refused.
            foreach (GearEnvelope.Affix a in e.Affixes) if (!ItemSeal.Is(it, a)) n++;
            return n;
        }

        // FATE rolls a unique's own affixes again too.
        private static bool UniqueRolls(ItemDrop.ItemData it) =>
            it?.m_dropPrefab != null && !Jewels.IsSpecial(it)
            && LootAffixes.HasUnique(it.m_dropPrefab.name) && LootAffixes.Of(it).Count > 0;

        // A place still free on the item for another property, rare or better.
        private static bool Free(ItemDrop.ItemData it, ItemRarity r)
        {
            GearEnvelope e = GearEnvelope.Of(it);
            // True if either the prefix count or the suffix count is below its capacity for rarity
            // r. A missing envelope counts as zero of each, so any positive capacity leaves room.
            return (e?.Count(LootCatalog.Place.Prefix) ?? 0) < LootRoller.Capacity(r, LootCatalog.Place.Prefix)
                || (e?.Count(LootCatalog.Place.Suffix) ?? 0) < LootRoller.Capacity(r, LootCatalog.Place.Suffix);
        }

        /// <summary>
        /// Order matters. Whets are checked first, then identification, then ascension runes.
        /// Because ascension runes come before the corruption test, they can still apply to a
        /// corrupted item; every later rune is refused on one.
        /// </summary>
        public static bool CanTarget(string rune, ItemDrop.ItemData it)
        {
            if (it == null || rune == null) return false;
            if (CraftItems.IsWhet(rune)) return CraftItems.CanRepair(rune, it);
            if (rune == Insight) return Identify.Unidentified(it);       // the only rune for a hidden item
            if (Identify.Unidentified(it)) return false;                 // nothing else touches a hidden item
            if (ItemAscension.Is(rune)) return ItemAscension.CanApply(rune, it, out _);
            if (ItemCorruption.Is(it)) return false;                     // Corruption has settled it for good
            ItemRarity r = Rarity.Of(it);
            switch (rune)
            {
                case Spark:                  // a plain item with no lines
                    return Gear(it) && r == ItemRarity.Common && Count(it) == 0;
                case Weaving:                // a line on a magic item, while a place is free for one
                    return Gear(it) && r == ItemRarity.Magic && Free(it, ItemRarity.Magic);
                case Change:                 // a magic item with one or two lines on it and no seal
                    return Gear(it) && r == ItemRarity.Magic && Count(it) >= 1 && Count(it) <= 2
                        && ItemSeal.Of(it) == null;
                case Jarl:                   // magic to rare
                    // The item's highest allowed rarity must reach Rare. WhyNot gives the matching
                    // message when it does not.
                    return Gear(it) && r == ItemRarity.Magic && Rarity.MaxFor(it) >= ItemRarity.Rare;
                case Ascent:                 // a line on a rare item
                    return Gear(it) && r == ItemRarity.Rare && Free(it, ItemRarity.Rare);
                case Oblivion:               // one unsealed line gone
                    return Gear(it) && Changeable(it) > 0;
                case Fate:                   // every unsealed line re-rolled. A jewel re-rolls its own
                                             // lines; a unique re-rolls its own, staying unique.
                    return (Gear(it) && Changeable(it) > 0) || (Jewels.IsSpecial(it) && LootAffixes.Of(it).Count > 0)
                        || UniqueRolls(it);
                case CrimsonSeal:
                    // The item counts as full only when its affix count equals MaxPrefixes plus
                    // MaxSuffixes; one line fewer is refused.
                    return Gear(it) && r == ItemRarity.Rare && Count(it) == LootCatalog.MaxPrefixes + LootCatalog.MaxSuffixes
                        && Influences.Of(it).Count == 0          // only with no influence on it already
                        && ItemSeal.Of(it) == null;              // nor with a seal already in place
                case Corruption:
                    // Of the item runes, only Corruption and Fate also accept special jewels, and
                    // this one sets no rarity or count limit.
                    return Gear(it) || Jewels.IsSpecial(it);
                case FirstEssence:
                    return Implicits.Rerollable(it);
                default:
                    // Punches are tried first, and a kind of zero means the id is not a punch.
                    // Then sigils, then essences. An essence takes a common item, or a magic or
                    // rare item with a free place.
                    if (ItemSockets.KindOfPunch(rune) != 0) return ItemSockets.CanPunch(it, ItemSockets.KindOfPunch(rune));
                    if (ItemSockets.SigilOf(rune) != null) return ItemSockets.CanInsert(it, rune);
                    if (Essences.ContainsKey(rune)) return Gear(it) && (r == ItemRarity.Common
                        || (r == ItemRarity.Magic && Free(it, ItemRarity.Magic)) || (r == ItemRarity.Rare && Free(it, ItemRarity.Rare)));
                    return false;
            }
        }

        /// <summary>
        /// Builds the refusal text for a rune that CanTarget rejected, trying specific reasons in
        /// turn. It does not mirror every CanTarget rule, so many refusals end with the generic
        /// text.
        /// </summary>
        public static string WhyNot(string rune, ItemDrop.ItemData it)
        {
            string noTarget = L.Id("rune.why.target", "This rune cannot be used on that item");
            if (it == null || rune == null) return noTarget;
            // A hidden item takes the insight rune only. Every other rune that is refused says so.
            if (rune != Insight && Identify.Unidentified(it))
                return L.Id("ui.identify.needed", "This item must be identified before it can be used");
            // Ascension runes are skipped here, matching CanTarget, which tests them before
            // corruption.
            if (rune != Insight && !ItemAscension.Is(rune) && ItemCorruption.Is(it))
                return L.Id("loot.why.corrupted", "Corrupted items cannot be modified");
            char punch = ItemSockets.KindOfPunch(rune);
            // A gear item that cannot have sockets gets its own message. If the item can have
            // sockets, the punch was refused either because sigils are installed or because no
            // ordinary sockets are left.
            if (punch != 0 && Gear(it) && !ItemSockets.CanHave(it)) return L.Id("runic.why.sockets", "This item cannot have sockets");
            if (punch != 0 && ItemSockets.CanHave(it))
                return ItemSockets.HasSigils(it) ? L.Id("rune.why.socket-sigils", "Remove installed sigils before using a punch")
                    : L.Id("rune.why.socket-runic", "No ordinary sockets to recolour");
            if (rune == Jarl && Gear(it) && Rarity.MaxFor(it) < ItemRarity.Rare) return L.Id("runic.why.no-rare", "This item cannot become rare");
            // Space is tested only for the runes that add a line.
            if (Essences.ContainsKey(rune) || rune == Weaving || rune == Ascent)
            {
                if (!Gear(it)) return L.Id("loot.why.not-gear", "This item cannot have properties");
                ItemRarity r = Rarity.Of(it);
                // Only magic and rare items are tested for space, so a common item falls through
                // to the generic message.
                if ((r == ItemRarity.Magic || r == ItemRarity.Rare) && !Free(it, r)) return L.Id("loot.why.full", "No free place for another property");
            }
            return noTarget;
        }

        /// <summary>
        /// Mixes the tick count with a Unity random value, so two calls within one tick are
        /// unlikely to share a System.Random sequence.
        /// </summary>
        private static int Seed() => Environment.TickCount ^ UnityEngine.Random.Range(int.MinValue, int.MaxValue);

        /// <summary>
        /// Null when no progress is loaded. Both Get overloads then return 0, which turns off rare
        /// bias, max roll, tier-up and the socket chances.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;
        private static float Get(Stat s, Subject chip) => S?.Get(s, Subjects.Of(chip).Slotted()) ?? 0;
        private static float Get(Stat s) => S?.Get(s) ?? 0;

        /// <summary>
        /// When Link.Collecting is set, the item is snapshotted first and RuneStats is told
        /// afterwards whether the rune applied, whether CanTarget would have refused it, and
        /// whether a tier-up happened. When not collecting, would is true and CanTarget is not
        /// called here.
        /// </summary>
        public static bool Apply(string rune, ItemDrop.ItemData it, out string why, out string done, Inventory holder = null)
        {
            // Repair goes its own way and never touches the affixes.
            if (CraftItems.IsWhet(rune))
            {
                // Cleared here as well, so a caller reading them after a repair never sees the
                // previous rune's values.
                LastTierUp = false;
                LastResult = null;
                return CraftItems.Repair(rune, it, out why, out done);
            }
            bool counting = Link.Collecting;
            RuneStats.Before before = counting ? RuneStats.Snap(it) : default;
            bool would = !counting || CanTarget(rune, it);
            bool applied = ApplyCounted(rune, it, out why, out done, holder);
            if (counting)
                RuneStats.Applied(rune, it, before, applied, !would, applied && LastTierUp);
            return applied;
        }

        private static bool ApplyCounted(string rune, ItemDrop.ItemData it, out string why, out string done, Inventory holder)
        {
            LastTierUp = false;
            LastResult = null;
            HashSet<string> preExisting = new HashSet<string>();
            // Change is excluded, so after a reforge every line counts as new and TierUp may pick
            // the first line of the result.
            if (rune != Change && GearEnvelope.Of(it) is GearEnvelope before)
            {
                foreach (var a in before.Affixes) preExisting.Add(a.Def);
            }
            var rng = new System.Random(Seed());
            // The rare chance is added only while the rune is being applied.
            LootRoller.RareBias = Get(Stat.RarityPct, Subject.RuneCraft);
            // The MAXIMUM-ROLL chance. Zeroed in the same finally below.
            LootRoller.MaxRoll = Get(Stat.AffixMaxRollChance);
            // The finally clears both statics even when ApplyCore returns false or throws, so no
            // later roll inherits this rune's bonuses.
            try { if (!ApplyCore(rune, it, rng, Get(Stat.AffixTierPct, Subject.RuneCraft), out why, out done, holder)) return false; }
            finally { LootRoller.RareBias = 0; LootRoller.MaxRoll = 0; }
            // TIER UP is rolled once the item is whole, on the first line that was not there before.
            if (Adds(rune) && TierUp(it, preExisting, rng)) LastTierUp = true;
            return true;
        }

        // The runes a TIER UP may follow.
        private static bool Adds(string rune) =>
            rune == Change || rune == Spark || rune == Jarl || rune == Weaving || rune == Ascent || Essences.ContainsKey(rune);

        // One more tier on the first line that was not there before. Returns whether a line was raised.
        private static bool TierUp(ItemDrop.ItemData it, HashSet<string> had, System.Random rng)
        {
            // per is a probability. With 0.25 the roll passes when NextDouble is below 0.25, about
            // one application in four. Zero or less never rolls and leaves rng untouched.
            float per = Get(Stat.AffixTierUpChance);
            if (per <= 0f || rng.NextDouble() >= per) return false;

            GearEnvelope e = GearEnvelope.Of(it);
            if (e == null) return false;
            // Works on a copy decoded from the encoded envelope, so the item changes only at Write
            // below.
            GearEnvelope e2 = GearEnvelope.Decode(e.Encode());

            // The first affix whose id was not on the item before. An id re-added after being
            // removed is not new, and if every id was already present nothing is raised.
            int i = e2.Affixes.FindIndex(a => !had.Contains(a.Def));
            if (i < 0) return false;

            GearEnvelope.Affix a0 = e2.Affixes[i];
            LootCatalog.AffixDef def = a0.Definition;
            LootCatalog.TierDef next = LootRoller.Better(def, a0.Tier, false);
            if (def == null || next == null) return false;             // already the best, or unknown

            // Set again because ApplyCounted has already cleared it before TierUp runs.
            LootRoller.MaxRoll = Get(Stat.AffixMaxRollChance);
            try { e2.Affixes[i] = LootRoller.Rematerialize(def, next, ItemTags.Of(it), rng); }
            finally { LootRoller.MaxRoll = 0; }
            // Each Write to an item in this file is followed by ItemAffixes.Invalidate on that
            // item.
            e2.Write(it);
            ItemAffixes.Invalidate(it);
            Plugin.Log?.LogInfo("[Руногран] Ascendant Rune: " + a0.Def + " " + a0.Tier + " -> " + next.Id);
            return true;
        }

        private static bool ApplyCore(string rune, ItemDrop.ItemData it, System.Random rng, float rarity, out string why, out string done, Inventory holder)
        {
            why = null; done = null;
            // Ascension runes are handled before the CanTarget check. ItemAscension.Apply makes
            // its own decision and supplies why.
            if (ItemAscension.Is(rune) && it != null && !Identify.Unidentified(it))
            {
                // Measured before the change.
                float was = ItemAscension.CombatDamage(it.GetDamage());
                if (!ItemAscension.Apply(rune, it, out why)) return false;
                done = ItemAscension.Result(it, was);
                return true;
            }
            // Every other rune is validated again here, so ApplyCore refuses a bad target even
            // when the caller skipped CanTarget.
            if (!CanTarget(rune, it)) { why = WhyNot(rune, it); return false; }
            // Uses the localized name when Localization is ready, otherwise the raw name token.
            string name = Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
            switch (rune)
            {
                case Insight:
                    // Insight only drops the pt.unid entry from custom data; no properties are
                    // rolled here.
                    it.m_customData.Remove("pt.unid");
                    done = string.Format(L.Id("ui.identify.done", "Identified: {0}"), name);
                    break;
                case Spark:
                    return Raise(it, ItemRarity.Common, ItemRarity.Magic, rng, rarity, name, out why, out done);
                case Jarl:
                    return Raise(it, ItemRarity.Magic, ItemRarity.Rare, rng, rarity, name, out why, out done);
                case Weaving:
                case Ascent:
                    // Both runes use the same add. CanTarget has already fixed which rarity each
                    // one accepts.
                    if (!LootRoller.AddAffix(it, null, null, rarity, rng, out why)) return false;
                    done = string.Format(L.Id("rune.done.added", "A property was added: {0}"), name);
                    break;
                case Change:
                    if (!LootRoller.ReforgeMagic(it, rarity, rng, out why)) return false;
                    done = string.Format(L.Id("rune.done.reforged", "Reforged: {0}"), name);
                    break;
                case Oblivion:
                {
                    // A decoded copy, written back only after a line is removed.
                    var e = GearEnvelope.Decode(GearEnvelope.Of(it).Encode());
                    // A sealed property is never taken; only the others are in the draw.
                    List<GearEnvelope.Affix> pool = e.Affixes.FindAll(a => !ItemSeal.Is(it, a));
                    if (pool.Count == 0) { why = L.Id("rune.why.sealed", "The only property left is sealed"); return false; }
                    // One unsealed affix is picked uniformly. With a pool of 3, Next(3) gives 0, 1
                    // or 2.
                    e.Affixes.Remove(pool[rng.Next(pool.Count)]);
                    e.Write(it); ItemAffixes.Invalidate(it);
                    done = string.Format(L.Id("rune.done.removed", "A property was removed: {0}"), name);
                    break;
                }
                case Fate:
                    // Jewels and uniques re-roll values only, through LootAffixes. The envelope
                    // path further down is for ordinary gear.
                    if (Jewels.IsSpecial(it))       // a jewel re-rolls the values of its own affixes
                    {
                        if (!LootAffixes.RerollValues(it, rng)) { why = L.Id("rune.why.nothing", "Nothing to change"); return false; }
                    }
                    else if (UniqueRolls(it))
                    {
                        if (!LootAffixes.RerollValues(it, rng)) { why = L.Id("rune.why.nothing", "Nothing to change"); return false; }
                    }
                    else
                    {
                        // Renew every stale property that is not sealed. A sealed
                        // property is left as it is: its value is settled and out of play.
                        var e = GearEnvelope.Decode(GearEnvelope.Of(it).Encode());
                        ItemTags tags = ItemTags.Of(it);
                        for (int i = e.Affixes.Count - 1; i >= 0; i--)
                        {
                            // Only stale, unsealed affixes are renewed, at the item's current
                            // rarity.
                            if (!ItemSeal.Is(it, e.Affixes[i]) && LootRoller.Stale(e.Affixes[i]))
                                LootRoller.Renew(e, tags, Rarity.Of(it), i, rng);
                        }
                        // Then every unsealed property rolls its values again within its own tier.
                        foreach (var a in e.Affixes)
                        {
                            if (!ItemSeal.Is(it, a))
                            {
                                LootCatalog.TierDef cfg = a.Definition?.Tier(a.Tier);
                                if (cfg == null) continue;                           // unknown tier: left as-is
                                float mult = LootRoller.MultFor(a.Definition, tags);
                                // steps is the number of Step increments in the tier range. Min
                                // 10, Max 20 and Step 2 give 5, so a roll lands on one of six
                                // values, 10 through 20.
                                int steps = UnityEngine.Mathf.RoundToInt((cfg.Max - cfg.Min) / cfg.Step);
                                // One max-roll decision per affix.
                                bool max = LootRoller.RollMax(rng);
                                for (int j = 0; j < a.Mods.Count; j++)
                                {
                                    // Mods beyond the definition's template list are skipped and
                                    // keep their old values.
                                    LootCatalog.ModTemplate m = j < a.Definition.Mods.Count ? a.Definition.Mods[j] : null;
                                    if (m == null) continue;
                                    // With max set, every mod of this affix takes Min + Step ×
                                    // steps. Otherwise each mod draws its own step from 0 to steps
                                    // inclusive, and Final applies the tag multiplier.
                                    float v = LootRoller.Final(cfg.Min + cfg.Step * (max ? steps : rng.Next(0, steps + 1)), mult, cfg.Step);
                                    // Rolled keeps the drawn number, and Value is that number
                                    // times the template's Scale.
                                    a.Mods[j].Rolled = v; a.Mods[j].Value = v * m.Scale;
                                }
                            }
                        }
                        e.Write(it);
                        ItemAffixes.Invalidate(it);
                    }
                    done = string.Format(L.Id("rune.done.fate", "The threads were rewoven: {0}"), name);
                    break;
                case FirstEssence:
                    // Room items take the hall-map path, which can hand back a new item through
                    // LastResult. Other items have their implicit re-rolled in place, and the
                    // player's stats are then recomputed.
                    if (PassiveTree.Encounters.HallMaps.HallMapItems.IsRoom(it))
                    {
                        if (!PassiveTree.Encounters.HallMaps.RoomImplicit.Reroll(holder, it, rng, out LastResult, out why)) return false;
                        done = string.Format(L.Id("rune.done.first-essence", "The first essence stirred: {0}"), name);
                        break;
                    }
                    Implicits.Reroll(it, rng);
                    Progress.Current?.RecomputeStats();
                    done = string.Format(L.Id("rune.done.first-essence", "The first essence stirred: {0}"), name);
                    break;
                default:
                    // Checked in this order: sigil, essence, punch, then the two named runes. An
                    // id that matches none of them is refused with the generic text.
                    if (ItemSockets.SigilOf(rune) != null)
                    {
                        if (!ItemSockets.Insert(it, rune)) { why = ItemSockets.Refusal(it, rune, -1); return false; }
                        done = string.Format(L.Id("rune.done.sigil", "Sigil set: {0}"), name);
                        break;
                    }
                    if (Essences.TryGetValue(rune, out Essence es))
                    {
                        // Family and Cap come from the Essences table.
                        if (!LootRoller.AddEssence(it, es.Family, es.Cap, rng, out why)) return false;
                        done = string.Format(L.Id("rune.done.essence", "Essence fused: {0}"), name);
                        break;
                    }
                    char kind = ItemSockets.KindOfPunch(rune);
                    if (kind != 0)
                    {
                        // The extra and divine chances come from socket stats, and both are 0
                        // without loaded progress.
                        if (!ItemSockets.Punch(it, kind, rng, Get(Stat.ExtraChance, Subject.Socket),
                                Get(Stat.DivineChance, Subject.Socket)))
                        { why = ItemSockets.HasSigils(it) ? L.Id("rune.why.socket-sigils", "Remove installed sigils before using a punch") : L.Id("rune.why.socket-runic", "No ordinary sockets to recolour"); return false; }
                        done = string.Format(L.Id("rune.done.sockets-changed", "Sockets changed: {0}"), name);
                        break;
                    }
                    switch (rune)
                    {
                        case CrimsonSeal:
                        {
                            if (!ItemSeal.Seal(it, rng)) { why = L.Id("rune.why.nothing", "Nothing to change"); return false; }
                            done = string.Format(L.Id("rune.done.sealed", "A property was sealed: {0}"), name);
                            break;
                        }
                        case Corruption:
                        {
                            // Corruption has no failure branch here: whatever the outcome, its
                            // text becomes done and the rune counts as applied.
                            ItemCorruption.Outcome o = ItemCorruption.Corrupt(it, rng, true);
                            done = ItemCorruption.Said(o);
                            break;
                        }
                        default: why = L.Id("rune.why.target", "This rune cannot be used on that item"); return false;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Sets the new rarity before adding the line and puts back from if the add fails. Since
        /// CanTarget required exactly from, a failed Spark or Jarl leaves the rarity as it was.
        /// </summary>
        private static bool Raise(ItemDrop.ItemData it, ItemRarity from, ItemRarity to, System.Random rng, float rarity, string name, out string why, out string done)
        {
            done = null;
            Rarity.Set(it, to);
            if (!LootRoller.AddAffix(it, null, null, rarity, rng, out why)) { Rarity.Set(it, from); return false; }
            // The shown rarity name is that of to, not the item's current value.
            done = string.Format(L.Id("rune.done.raised", "{0} is now {1}"), name, Rarity.Of(to).Shown);
            return true;
        }

        // --- Self-target ---------------------------------------------------------
        // The player is the target.

        public static bool UseSelf(string rune, Player p, out string why)
        {
            // A null player returns false with why still null.
            why = null;
            if (p == null) return false;
            switch (rune)
            {
                case Return:                    // teleport to bind / home
                    if (!p.IsTeleportable(false)) { why = "$msg_noteleport"; return false; }
                    PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                    if (prof == null) return false;
                    // A custom spawn point takes precedence over the home point.
                    Vector3 dest = prof.HaveCustomSpawnPoint() ? prof.GetCustomSpawnPoint() : prof.GetHomePoint();
                    p.TeleportTo(dest, p.transform.rotation, true);
                    return true;
                case OpenGate:
                    return PassiveTree.Encounters.Halls.HallsCooldown.UseFromBag(p, out why);
                case RenewedTrade:
                {
                    // This branch returns false in every case, so its outcome reaches the caller
                    // only through why.
                    why = PassiveTree.Encounters.HallMaps.HallMapShop.UseRenewal(p);
                    return false;
                }
                case Awakening:                 // the nearest rune monolith, or a dungeon threshold
                {
                    // Awakening is refused outright while the loot system is disabled.
                    if (LootSystem.Disabled) { why = L.Id("loot.why.disabled", "The loot system is disabled on this server"); return false; }
                    // Only monoliths closer than 15 units count. dist shrinks as closer ones are
                    // found, so the nearest wins.
                    RuneMonolith mono = null; float dist = 15f;
                    foreach (RuneMonolith m in UnityEngine.Object.FindObjectsByType<RuneMonolith>(FindObjectsSortMode.None))
                    {
                        float d = Vector3.Distance(m.transform.position, p.transform.position);
                        if (d < dist) { mono = m; dist = d; }
                    }
                    if (mono == null)
                    {
                        // With no monolith in range, a dungeon entrance is tried before a
                        // fortress.
                        Teleport t = DungeonReawaken.EntranceNear(p);
                        if (t != null) return DungeonReawaken.UseFromBag(p, t, out why);
                        // Otherwise a fortress the player stands in.
                        LocationProxy f = DungeonReawaken.PlaceNear(p);
                        if (f != null) return DungeonReawaken.UsePlaceFromBag(p, f, out why);
                        why = L.Id("rune.why.no-awakening-target", "Stand next to a rune monolith or a dungeon entrance, or inside a fortress");
                        return false;
                    }
                    Vector3 at = mono.transform.position;
                    // Two ways in: the monolith was drained, or its guards were defeated.
                    bool drained = Monoliths.Drained(p, at);
                    bool won = MonolithGuards.Won(p, at);
                    // Either condition is enough to proceed.
                    if (!drained && !won) { why = L.Id("rune.why.monolith-awake", "This monolith is still awake"); return false; }
                    // A guard fight or a live siege at that spot blocks the renewal even when the
                    // monolith is drained or won.
                    double s; if (MonolithGuards.FightingAt(at) || MonolithGuards.SiegeLive(at, out s))
                    { why = L.Id("rune.why.monolith-busy", "The monolith is already under siege"); return false; }
                    return Monoliths.Renew(p, at, false);
                }
                default: return false;
            }
        }

        /// <summary>
        /// Maps each essence rune to an affix family and a Cap, both passed to AddEssence. A key
        /// here also makes Targets, Adds, CanTarget and WhyNot treat the id as an essence.
        /// </summary>
        public static readonly Dictionary<string, Essence> Essences = new Dictionary<string, Essence>
        {
            { "PT_EssenceOfLightning", new Essence { Family = "lightning", Cap = 6 } },
            { "PT_EssenceOfFire",      new Essence { Family = "fire",      Cap = 6 } },
            { "PT_EssenceOfFrost",     new Essence { Family = "frost",     Cap = 6 } },
            { "PT_EssenceOfPoison",    new Essence { Family = "poison",    Cap = 6 } },
        };

        public sealed class Essence { public string Family; public int Cap; }
    }
}
