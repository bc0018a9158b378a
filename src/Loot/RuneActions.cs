/*
 * Decides whether a rune, runecraft or whetstone may be spent on a held item, explains any
 * refusal, and carries out the effect, including the runes used straight from the bag. Callers use
 * Targets or SelfUse to choose the path, then CanTarget and WhyNot for a held item, then Apply,
 * which counts use while stats are collected and passes the work to the per-rune switch in
 * ApplyCore. Property edits decode a working copy of the item's envelope and reach the item only
 * through Write followed by Invalidate. Rune bonuses reach LootRoller through its static RareBias
 * and MaxRoll fields, which are set only around a roll and cleared afterwards. LastTierUp and
 * LastResult are shared static outputs that each Apply resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// What each rune and runecraft does, to a held item or from the bag.
    /// </summary>
    public static class RuneActions
    {
        /// <summary>
        /// Item names compared by plain string equality, both in the sets below and in the switch
        /// statements, so a name must match exactly, including case.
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
        public const string Tear = "PT_TearOfTheNameless";
        public const string OpenGate = "PT_RuneOpenGate";
        public const string RenewedTrade = "PT_RuneOfRenewedTrade";

        /// <summary>
        /// Set when the last applied rune also raised a property it wrote by a tier.
        /// Read it straight after <see cref="Apply"/>.
        /// </summary>
        public static bool LastTierUp;

        /// <summary>The item a rune produced, e.g. the reflection a Tear cast.</summary>
        public static ItemDrop.ItemData LastResult;

        /// <summary>
        /// Fixed runes that act on a held item. The three punch names appear only here as literals,
        /// and everything else about them is asked of ItemSockets.
        /// </summary>
        private static readonly HashSet<string> targeted = new HashSet<string>
        {
            Insight, Spark, Weaving, Change, Jarl, Ascent, Oblivion, Fate, Corruption,
            CrimsonSeal, FirstEssence, Tear, "PT_RunicPunch", "PT_CorruptedPunch", "PT_DivinePunch",
        };

        /// <summary>
        /// Runes that UseSelf handles. None of them is also in targeted, so a rune takes exactly
        /// one of the two paths.
        /// </summary>
        private static readonly HashSet<string> self = new HashSet<string>
        {
            Return, Awakening, OpenGate, RenewedTrade,
        };

        /// <summary>True when a rune/runecraft is applied to a held item.
        /// The whetstones work the same way.</summary>
        public static bool Targets(string rune) => rune != null
            && (CraftItems.IsWhet(rune) || targeted.Contains(rune) || ElementalEssences.Is(rune) || BossEssences.Is(rune) || ItemAscension.Is(rune)
                || ItemSockets.SigilOf(rune) != null);

        /// <summary>True when a rune/runecraft is "used" from the bag itself.</summary>
        public static bool SelfUse(string rune) => rune != null && self.Contains(rune);

        /// <summary>
        /// Gear is anything that can carry a rarity, except special jewels, currency and items
        /// whose rarity is fixed.
        /// </summary>
        private static bool Gear(ItemDrop.ItemData it) => it != null && Rarity.CanHave(it) && !Jewels.IsSpecial(it)
            && !Runes.IsCurrency(it) && !Rarity.Fixed(it, out _);

        /// <summary>
        /// An item with no envelope counts as having zero properties rather than failing.
        /// </summary>
        private static int Count(ItemDrop.ItemData it) => GearEnvelope.Of(it)?.Affixes.Count ?? 0;

        /// <summary>
        /// Counts the properties that are not sealed, which are the ones Oblivion may remove and
        /// Fate may redraw. An item with three properties, one of them sealed, gives 2.
        /// </summary>
        private static int Changeable(ItemDrop.ItemData it)
        {
            var env = GearEnvelope.Of(it);
            if (env == null) { return 0; }

            var n = 0;
            foreach (var a in env.Affixes) { if (!ItemSeal.Is(it, a)) { n++; } }

            return n;
        }

        /// <summary>A unique (anything the loot system has defined by name)
        /// that carries rolls of its own.</summary>
        private static bool UniqueRolls(ItemDrop.ItemData it) => it?.m_dropPrefab != null && !Jewels.IsSpecial(it)
            && LootAffixes.HasUnique(it.m_dropPrefab.name) && LootAffixes.Of(it).Count > 0;

        /// <summary>
        /// Room is checked per place. If the magic capacity were one prefix and one suffix, an item
        /// holding one prefix and no suffix would still count as free because of its suffix place.
        /// </summary>
        private static bool Free(ItemDrop.ItemData it, ItemRarity r)
        {
            var env = GearEnvelope.Of(it);
            var pre = env?.Count(LootCatalog.Place.Prefix) ?? 0;
            var suf = env?.Count(LootCatalog.Place.Suffix) ?? 0;

            // An item whose four places are full takes no more, whatever each
            // band would still allow.
            if (LootRoller.FourAffixesFull(env, ItemTags.Of(it))) { return false; }

            // Capacity depends on both rarity and the item's tags, so two items of the same rarity
            // can have different limits.
            return pre < LootRoller.Capacity(r, LootCatalog.Place.Prefix, ItemTags.Of(it))
                || suf < LootRoller.Capacity(r, LootCatalog.Place.Suffix, ItemTags.Of(it));
        }

        /// <summary>Whether the rune may be spent on this item at all.</summary>
        public static bool CanTarget(string rune, ItemDrop.ItemData it)
        {
            // The order of the checks below matters: identification, then mirror vow, legendary,
            // ascension, lock, reflection and boss essence, each returning before the per-rune
            // rules are reached.
            if (it == null || rune == null) { return false; }

            // The whetstones have their own rules. Let them own the answer.
            if (CraftItems.IsWhet(rune)) { return CraftItems.CanRepair(rune, it); }

            // Insight is the one runecraft that works before the reveal.
            if (rune == Insight) { return Identify.Unidentified(it); }

            // Nothing else is spent on a thing nobody can name.
            if (Identify.Unidentified(it)) { return false; }

            // A mirror vow leaves through this branch whatever the rune, so none of the later
            // rules ever applies to it.
            if (Jewels.IsMirrorVow(it?.m_dropPrefab?.name))
            {
                // Only Fate changes a mirror vow, and only while it is unlocked
                // and holds all of its gifts.
                return rune == Fate && !ItemLock.Is(it)
                    && LootAffixes.Raw(it).Count == Jewels.MirrorGiftCount(it);
            }

            // A legendary only takes socket work, or a first Corruption.
            if (ItemLock.Legendary(it) && !ItemLock.SocketWork(rune)) { return rune == Corruption && !ItemCorruption.Is(it); }

            // Ascension runes are decided before the lock and reflection checks, so a locked or
            // reflected item can still take one.
            if (ItemAscension.Is(rune)) { return ItemAscension.CanApply(rune, it, out _); }

            // The lock is asked per rune, so one lock may refuse some runes and let others
            // through.
            if (ItemLock.Is(it, rune)) { return false; }

            // A reflected item turns back every rune but socket work.
            if (ItemReflected.Is(it) && ItemSockets.KindOfPunch(rune) == 0 && ItemSockets.SigilOf(rune) == null) { return false; }

            // Null from Why means no objection. Any returned text is a refusal.
            if (BossEssences.Is(rune)) { return BossEssences.Why(rune, it, out _) == null; }

            // Rarity is read once and shared by every case of the switch below.
            var r = Rarity.Of(it);

            switch (rune)
            {
                // Spark needs a bare common item, with zero properties rather than just a low
                // count.
                case Spark:   return Gear(it) && r == ItemRarity.Common && Count(it) == 0;
                case Weaving: return Gear(it) && r == ItemRarity.Magic && Free(it, ItemRarity.Magic);
                // Change reforges a magic item holding one or two properties. Any seal on the item
                // blocks it, so a sealed property is never rerolled away.
                case Change:  return Gear(it) && r == ItemRarity.Magic && Count(it) is >= 1 and <= 2 && ItemSeal.Of(it) == null;
                // Jarl is refused for items whose rarity ceiling is below rare, even when they are
                // magic.
                case Jarl:    return Gear(it) && r == ItemRarity.Magic && Rarity.MaxFor(it) >= ItemRarity.Rare;
                case Ascent:  return Gear(it) && r == ItemRarity.Rare && Free(it, ItemRarity.Rare);
                case Oblivion:return Gear(it) && Changeable(it) > 0;
                // Fate accepts three kinds of item: gear with an unsealed property, a special
                // jewel with properties, or a unique with rolls of its own. A reflection half is
                // refused before any of them is checked.
                case Fate:    return GemEffects.IsReflectionHalf(it?.m_dropPrefab?.name) == false
                    && ((Gear(it) && Changeable(it) > 0) || (Jewels.IsSpecial(it) && LootAffixes.Of(it).Count > 0) || UniqueRolls(it));

                // Crimson Seal needs a rare that is completely full. If the rare capacity were
                // three prefixes and three suffixes, the item would need exactly six properties,
                // no influences and no existing seal.
                case CrimsonSeal: return Gear(it) && r == ItemRarity.Rare
                    && Count(it) == LootRoller.Capacity(r, LootCatalog.Place.Prefix, ItemTags.Of(it))
                       + LootRoller.Capacity(r, LootCatalog.Place.Suffix, ItemTags.Of(it))
                    && Influences.Of(it).Count == 0 && ItemSeal.Of(it) == null;

                // Gear is refused once MirrorTotem reports it full, but a special jewel is
                // accepted regardless of that check.
                case Corruption: return (Gear(it) && !PassiveTree.Encounters.Mirror.MirrorTotem.IsFull(it)) || Jewels.IsSpecial(it);
                case FirstEssence: return Implicits.Rerollable(it);
                case Tear: return Gear(it) && !Jewels.Is(it) && r < ItemRarity.Unique;
            }

            // Socket work answers to the item's sockets.
            if (ItemSockets.KindOfPunch(rune) != 0) { return ItemSockets.CanPunch(it, ItemSockets.KindOfPunch(rune)); }
            // A sigil fits where the item's sockets allow it.
            if (ItemSockets.SigilOf(rune) != null) { return ItemSockets.CanInsert(it, rune); }

            // The essence rules apply only after all named runes have been tried, since the switch
            // above returns for every one of those.
            if (ElementalEssences.Is(rune))
            {
                // Only gear takes an essence, and only up to rare.
                if (!Gear(it)) { return false; }

                switch (r)
                {
                    // A common item always has room, because it carries no properties yet.
                    case ItemRarity.Common: return true;
                    case ItemRarity.Magic:
                    case ItemRarity.Rare:
                        if (Free(it, r)) { return true; }
                        // A magic or rare item with no free place is still accepted when
                        // EssenceAffix finds a property for the essence.
                        return LootRoller.EssenceAffix(it) != null;
                    default: return false;
                }
            }

            // Any rune that reached this point unmatched is refused.
            return false;
        }

        /// <summary>Human explanation for a refused combination.</summary>
        public static string WhyNot(string rune, ItemDrop.ItemData it)
        {
            // Returned whenever no more specific reason applies, including for a null rune or
            // item.
            var generic = L.Id("rune.why.target", "This rune cannot be used on that item");
            // The checks below follow roughly the order of CanTarget, and the first that matches
            // gives the message, so moving one changes which reason the player sees.
            if (it == null || rune == null) { return generic; }

            // Insight is the runecraft that deals in the unknown, so it is the one
            // that must NOT be turned away for it.
            if (rune != Insight && Identify.Unidentified(it))
            { return L.Id("ui.identify.needed", "This item must be identified before it can be used"); }

            // On a mirror vow only Fate and Insight are answered by their own rules.
            if (Jewels.IsMirrorVow(it?.m_dropPrefab?.name) && rune != Fate && rune != Insight)
            { return L.Id("rune.why.mirror-facet", "Only the Great Rune of Fate can change these reflected properties"); }

            // LegendaryTakes is used here while CanTarget uses SocketWork plus the Corruption
            // exception, so the two places must agree if either one changes.
            if (ItemLock.Legendary(it) && !ItemLock.LegendaryTakes(rune, it))
            { return ItemLock.Why(it); }
            // This is checked before the general lock below, so a locked Tear target gets the
            // reflection-specific message.
            if (rune == Tear && ItemLock.Properties(it))
            { return L.Id("rune.why.tear-locked", "Corrupted and reflected items cast no reflection"); }
            // Insight and ascension runes are excluded here, matching CanTarget, where neither
            // reaches the lock check.
            if (rune != Insight && !ItemAscension.Is(rune) && ItemLock.Is(it, rune))
            { return ItemLock.Why(it); }
            if (ItemReflected.Is(it) && !ItemAscension.Is(rune) && ItemSockets.KindOfPunch(rune) == 0
                && ItemSockets.SigilOf(rune) == null)
            { return ItemLock.Why(it); }

            // Any Tear refusal still unexplained at this point comes from the gear or rarity rule.
            if (rune == Tear)
            { return L.Id("rune.why.tear-gear", "Only equipment that is not unique casts a reflection"); }
            if (rune == Fate && GemEffects.IsReflectionHalf(it?.m_dropPrefab?.name))
            { return L.Id("rune.why.reflection-notable", "A reflection half keeps the notable it dropped with"); }

            // A boss essence's own reason is shown when it gives one, and the generic text
            // otherwise.
            if (BossEssences.Is(rune)) { return BossEssences.Why(rune, it, out _) ?? generic; }
            // Gear that cannot have sockets gets its own message before the socket-specific
            // reasons below.
            if (ItemSockets.KindOfPunch(rune) != 0 && Gear(it) && !ItemSockets.CanHave(it))
            { return L.Id("runic.why.sockets", "This item cannot have sockets"); }

            // A punch refused on an item with sockets: either sigils are in the
            // way or no ordinary socket is left to recolour.
            if (ItemSockets.KindOfPunch(rune) != 0 && ItemSockets.CanHave(it))
            {
                // Sigils in ordinary sockets are reported first, because they block a punch even
                // when sockets exist.
                if (ItemSockets.NormalHasSigils(it))
                { return L.Id("rune.why.socket-sigils2", "A punch does not work while sigils sit in ordinary sockets. A sigil cannot be taken out, only replaced by another"); }

                return L.Id("rune.why.socket-runic", "No ordinary sockets to recolour");
            }
            // Mirrors the rarity ceiling rule for Jarl in CanTarget.
            if (rune == Jarl && Gear(it) && Rarity.MaxFor(it) < ItemRarity.Rare)
            { return L.Id("runic.why.no-rare", "This item cannot become rare"); }
            if ((ElementalEssences.Is(rune) || rune == Weaving || rune == Ascent) && Gear(it))
            {
                // An essence is not reported as full when EssenceAffix finds it a property, since
                // CanTarget accepts that case.
                var r = Rarity.Of(it);
                if ((r == ItemRarity.Magic || r == ItemRarity.Rare) && !Free(it, r)
                    && (!ElementalEssences.Is(rune) || LootRoller.EssenceAffix(it) == null))
                { return L.Id("loot.why.full", "No free place for another property"); }
            }
            // Non-gear items asked to take a property get their own message instead of the generic
            // one.
            if ((ElementalEssences.Is(rune) || rune == Weaving || rune == Ascent) && !Gear(it))
            { return L.Id("loot.why.not-gear", "This item cannot have properties"); }

            return generic;
        }

        /// <summary>
        /// Mixes the system tick count with Unity's generator to seed a fresh System.Random for
        /// each application.
        /// </summary>
        private static int Seed() => Environment.TickCount ^ UnityEngine.Random.Range(int.MinValue, int.MaxValue);

        /// <summary>The current character's stats.</summary>
        private static StatSet S => Progress.Current?.Stats;
        /// <summary>A stat as it applies to one subject.</summary>
        private static float Get(Stat s, Subject chip)
        { var st = S; return st?.Get(s, Subjects.Of(new[] { chip }).Slotted()) ?? 0f; }
        /// <summary>
        /// Reads the stat without a subject. Both overloads give 0 when no character is loaded, so
        /// every bonus falls away.
        /// </summary>
        private static float Get(Stat s) => S?.Get(s) ?? 0f;

        /// <summary>
        /// Applies a rune or runecraft to <paramref name="it"/>. Returns false with a
        /// user facing reason when the combination is refused, so the rune is not spent
        /// on an item it cannot be made to care about.
        /// </summary>
        public static bool Apply(string rune, ItemDrop.ItemData it, out string why, out string done, Inventory holder = null)
        {
            // The whetstones do their own work and are not counted below.
            if (CraftItems.IsWhet(rune))
            {
                // Whetstones still clear the shared outputs, so stale values from an earlier rune
                // are never read after them.
                LastTierUp = false; LastResult = null;
                return CraftItems.Repair(rune, it, out why, out done);
            }

            // Rune use is counted here while stats are being collected.
            var counting = Link.Collecting;
            // The snapshot and the reach test are taken before the rune acts, because applying it
            // changes the item they describe.
            var before = counting ? RuneStats.Snap(it) : default(RuneStats.Before);
            // When not counting, reached is simply true and CanTarget is not called here.
            var reached = !counting || CanTarget(rune, it);

            var done2 = ApplyCounted(rune, it, out why, out done, holder);
            // The tier-up is recorded only for a successful application. !reached marks a use the
            // item was never eligible for.
            if (counting) { RuneStats.Applied(rune, it, before, done2, !reached, done2 && LastTierUp); }

            return done2;
        }

        private static bool ApplyCounted(string rune, ItemDrop.ItemData it, out string why, out string done, Inventory holder)
        {
            // Cleared first so a refusal never leaves the previous rune's values behind.
            LastTierUp = false;
            LastResult = null;

            // Records the definitions already on the item so TierUp can tell which properties the
            // rune wrote. For Change the set stays empty, because a reforge rewrites every line.
            var kept = new HashSet<string>();
            var env = GearEnvelope.Of(it);
            if (rune != Change && env != null) { foreach (var a in env.Affixes) { kept.Add(a.Def); } }

            var rng = new System.Random(Seed());
            // These LootRoller fields are static, and the finally clears them so rune bonuses
            // never carry over into later rolls made elsewhere.
            LootRoller.RareBias = Get(Stat.RarityPct, Subject.RuneCraft);
            LootRoller.MaxRoll = Get(Stat.AffixMaxRollChance);
            try { if (!ApplyCore(rune, it, rng, Get(Stat.AffixTierPct, Subject.RuneCraft), out why, out done, holder)) { return false; } }
            finally { LootRoller.RareBias = 0f; LootRoller.MaxRoll = 0f; }
            // The tier-up roll happens only after a successful core step, and only for runes that
            // write properties.
            if (Adds(rune) && TierUp(it, kept, rng)) { LastTierUp = true; }

            return true;
        }

        /// <summary>
        /// Whether the rune writes new properties onto the item, so one of them may
        /// be raised a tier.
        /// </summary>
        private static bool Adds(string rune) => rune == Change || rune == Spark || rune == Jarl
            || rune == Weaving || rune == Ascent || ElementalEssences.Is(rune);

        /// <summary>
        /// Rolled against <see cref="Stat.AffixTierUpChance"/>: when it lands, the first
        /// property the rune wrote is raised one tier, if the item's level allows it.
        /// </summary>
        private static bool TierUp(ItemDrop.ItemData it, HashSet<string> had, System.Random rng)
        {
            var chance = Get(Stat.AffixTierUpChance);
            // NextDouble is in the range 0 up to but not including 1, so a chance of 0.25 lands on
            // a draw below 0.25, and a chance of 1 or more always lands.
            if (chance <= 0f || rng.NextDouble() >= chance) { return false; }

            var env = GearEnvelope.Of(it);
            if (env == null) { return false; }

            // Only a property the rune has just written is raised.
            var work = GearEnvelope.Decode(env.Encode());
            // Takes the first property whose definition was not there before. A new line sharing
            // its definition with an older one is not found, and then nothing is raised.
            var i = work.Affixes.FindIndex(x => !had.Contains(x.Def));
            if (i < 0) { return false; }

            var a = work.Affixes[i];
            var def = a.Definition;
            var t = LootRoller.Better(def, a.Tier, false);
            // The raise is abandoned if no better tier exists or the item's level is too low for
            // it.
            if (def == null || t == null || !t.Allows(work.ItemLevel)) { return false; }

            // MaxRoll was cleared at the end of ApplyCounted's roll, so it is set again just for
            // this rematerialise.
            LootRoller.MaxRoll = Get(Stat.AffixMaxRollChance);
            try { work.Affixes[i] = LootRoller.Rematerialize(def, t, ItemTags.Of(it), rng); }
            finally { LootRoller.MaxRoll = 0f; }

            work.Write(it);
            // Called after every write in this class, so cached property data is not reused after
            // a change.
            ItemAffixes.Invalidate(it);
            if (Plugin.Log != null) { Plugin.Log.LogInfo("[Runecarver] Ascendant Rune: " + a.Def + " " + a.Tier + " -> " + t.Id); }

            return true;
        }

        private static bool ApplyCore(string rune, ItemDrop.ItemData it, System.Random rng, float rarity,
            out string why, out string done, Inventory holder)
        {
            why = null;
            done = null;
            string name;

            // Ascension runes do their own work on any identified item. An item that
            // is not identified goes to the same refusal as any other rune.
            if (ItemAscension.Is(rune) && it != null && !Identify.Unidentified(it))
            {
                // Damage is measured before the ascension so Result can describe the change.
                var before = ItemAscension.CombatDamage(it.GetDamage());
                // Ascension and boss essences are handled before CanTarget and return straight
                // away, so their own checks are the only ones applied here.
                if (!ItemAscension.Apply(rune, it, out why)) { return false; }
                done = ItemAscension.Result(it, before);

                return true;
            }

            if (BossEssences.Is(rune))
            {
                // Boss essences check and apply on their own.
                if (!BossEssences.Apply(rune, it, rng, out why)) { return false; }
                done = string.Format(L.Id("rune.done.added", "A property was added: {0}"),
                    Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name);

                return true;
            }

            if (!CanTarget(rune, it))
            {
                // Every rune without its own early branch is checked again here, so the result
                // matches what was shown before use.
                why = WhyNot(rune, it);
                return false;
            }

            // Falls back to the raw shared name when no localisation instance exists.
            name = Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;

            switch (rune)
            {
                // Removing this custom data entry is all that identifying does.
                case Insight:
                    // Give the item its real name back.
                    it.m_customData.Remove("pt.unid");
                    done = string.Format(L.Id("ui.identify.done", "Identified: {0}"), name);
                    return true;

                case Spark:
                    // Spark and Jarl each raise the rarity one step and add one property through
                    // Raise.
                    return Raise(it, ItemRarity.Common, ItemRarity.Magic, rng, rarity, name, out why, out done);

                case Jarl:
                    return Raise(it, ItemRarity.Magic, ItemRarity.Rare, rng, rarity, name, out why, out done);

                case Weaving:
                case Ascent:
                    // Weaving adds to a magic item, Ascent to a rare one.
                    if (!LootRoller.AddAffix(it, null, null, rarity, rng, out why)) { return false; }
                    done = string.Format(L.Id("rune.done.added", "A property was added: {0}"), name);

                    return true;

                case Change:
                    // Change rerolls the magic item's properties in one call. A failure leaves the
                    // reason in why.
                    if (!LootRoller.ReforgeMagic(it, rarity, rng, out why)) { return false; }
                    done = string.Format(L.Id("rune.done.reforged", "Reforged: {0}"), name);

                    return true;

                case Oblivion:
                {
                    // Encoding and decoding gives a separate copy, so the item is only changed by
                    // the Write below.
                    var env = GearEnvelope.Decode(GearEnvelope.Of(it).Encode());
                    var removable = env.Affixes.FindAll(a => !ItemSeal.Is(it, a));
                    if (removable.Count == 0)
                    { why = L.Id("rune.why.sealed", "The only property left is sealed"); return false; }

                    // Each unsealed property has an equal chance of being removed.
                    env.Affixes.Remove(removable[rng.Next(removable.Count)]);
                    env.Write(it);
                    ItemAffixes.Invalidate(it);
                    done = string.Format(L.Id("rune.done.removed", "A property was removed: {0}"), name);

                    return true;
                }

                case Tear:
                    // The item this casts is handed out through LastResult for the caller to
                    // place.
                    if (!ItemReflected.Reflect(it, holder, out var cast, out why)) { return false; }
                    LastResult = cast;
                    done = string.Format(L.Id("rune.done.reflected", "A reflection steps out of the glass: {0}"), name);

                    return true;

                case Fate:
                {
                    // A special jewel only has its values redrawn.
                    if (Jewels.IsSpecial(it))
                    {
                        if (!LootAffixes.RerollValues(it, rng))
                        { why = L.Id("rune.why.nothing", "Nothing to change"); return false; }
                        done = string.Format(L.Id("rune.done.fate", "The threads were rewoven: {0}"), name);

                        return true;
                    }

                    // A unique changes its worked values but never the lines themselves, so
                    // its unique roll survives and its name is kept.
                    if (UniqueRolls(it))
                    {
                        if (!LootAffixes.RerollValues(it, rng))
                        { why = L.Id("rune.why.nothing", "Nothing to change"); return false; }
                        done = string.Format(L.Id("rune.done.fate", "The threads were rewoven: {0}"), name);

                        return true;
                    }

                    // Redraw every unsealed property within its tier.
                    var fenv = GearEnvelope.Decode(GearEnvelope.Of(it).Encode());
                    var tags = ItemTags.Of(it);
                    // Runs backwards so Renew can replace a property at index i without disturbing
                    // the ones still to be visited.
                    for (var i = fenv.Affixes.Count - 1; i >= 0; i--)
                    {
                        var a = fenv.Affixes[i];
                        if (ItemSeal.Is(it, a)) { continue; }
                        // A stale property is renewed first.
                        if (LootRoller.Stale(fenv.Affixes[i]))
                        { LootRoller.Renew(fenv, tags, Rarity.Of(it), i, rng); }
                    }

                    foreach (var a in fenv.Affixes)
                    {
                        if (ItemSeal.Is(it, a)) { continue; }
                        var t = a.Definition?.Tier(a.Tier);
                        if (t == null) { continue; }

                        var mult = LootRoller.MultFor(a.Definition, tags, a.Target);
                        // The number of value steps in the tier. With Min 10, Max 20 and Step 2
                        // this gives 5, so the drawn step from 0 to 5 yields values 10, 12 and so
                        // on up to 20.
                        var steps = Mathf.RoundToInt((t.Max - t.Min) / t.Step);
                        // One max-roll draw is made per property, so when it lands every value of
                        // that property takes the top step.
                        var axMax = LootRoller.RollMax(rng);
                        // ex is passed by reference to every RollStep call for the same property,
                        // so the draws for one property share it.
                        var ex = -1;
                        for (var m = 0; m < a.Mods.Count; m++)
                        {
                            // Mods beyond the definition's own list are left untouched.
                            var mod = m < a.Definition.Mods.Count ? a.Definition.Mods[m] : null;
                            if (mod == null) { continue; }
                            var v = LootRoller.Final(t.Min + t.Step * (axMax ? steps : LootRoller.RollStep(a.Definition, steps, rng, ref ex)), mult, t.Step);

                            a.Mods[m].Rolled = v;
                            // Rolled keeps the drawn value, and Value is that value multiplied by
                            // the mod's scale.
                            a.Mods[m].Value = v * mod.Scale;
                        }
                    }
                    fenv.Write(it);
                    ItemAffixes.Invalidate(it);

                    done = string.Format(L.Id("rune.done.fate", "The threads were rewoven: {0}"), name);
                    return true;
                }

                case FirstEssence:
                {
                    // Hall room items keep their own implicit rules, and the new item they produce
                    // comes back through LastResult.
                    if (PassiveTree.Encounters.HallMaps.HallMapItems.IsRoom(it))
                    {
                        if (!PassiveTree.Encounters.HallMaps.RoomImplicit.Reroll(holder, it, rng, out LastResult, out why)) { return false; }
                        done = string.Format(L.Id("rune.done.first-essence", "The first essence stirred: {0}"), name);

                        return true;
                    }

                    Implicits.Reroll(it, rng);
                    // Recomputed because a changed implicit on equipped gear alters the
                    // character's stats.
                    Progress.Current?.RecomputeStats();
                    done = string.Format(L.Id("rune.done.first-essence", "The first essence stirred: {0}"), name);

                    return true;
                }

                case CrimsonSeal:
                {
                    // Seal picks the property itself, and false means it found nothing to seal.
                    if (!ItemSeal.Seal(it, rng))
                    {
                        why = L.Id("rune.why.nothing", "Nothing to change");
                        return false;
                    }
                    done = string.Format(L.Id("rune.done.sealed", "A property was sealed: {0}"), name);

                    return true;
                }

                case Corruption:
                {
                    // No failure path exists here: whatever the outcome, Said turns it into the
                    // message.
                    var o = ItemCorruption.Corrupt(it, rng, true, false);
                    done = ItemCorruption.Said(o);

                    // The rune is always spent; the outcome says what it did.
                    return true;
                }

                default:
                {
                    // The default case tries three families in turn: sigil, elemental essence,
                    // then punch.
                    var map = rune;

                    if (ItemSockets.SigilOf(map) != null)
                    {
                        // Refusal gets -1 as its last argument in this call.
                        if (!ItemSockets.Insert(it, map))
                        { why = ItemSockets.Refusal(it, map, -1); return false; }

                        done = string.Format(L.Id("rune.done.sigil", "Sigil set: {0}"), name);

                        return true;
                    }

                    // Parse gives the element and stage that AddEssence needs.
                    if (ElementalEssences.Parse(map, out var element, out var stage))
                    {
                        // A refused essence leaves the item untouched.
                        if (!LootRoller.AddEssence(it, element.Family, stage, rng, out why)) { return false; }

                        done = string.Format(L.Id("rune.done.essence", "Essence fused: {0}"), name);

                        return true;
                    }

                    var punch = map;
                    if (ItemSockets.KindOfPunch(punch) != 0)
                    {
                        var kind = ItemSockets.KindOfPunch(punch);

                        // Recolours the item's ordinary sockets.
                        if (!ItemSockets.Punch(it, kind, rng, Get(Stat.ExtraChance, Subject.Socket), Get(Stat.DivineChance, Subject.Socket)))
                        {
                            // Picks the same two reasons WhyNot gives for a refused punch.
                            why = ItemSockets.NormalHasSigils(it) ? L.Id("rune.why.socket-sigils2", "A punch does not work while sigils sit in ordinary sockets. A sigil cannot be taken out, only replaced by another") : L.Id("rune.why.socket-runic", "No ordinary sockets to recolour");
                            return false;
                        }
                        done = string.Format(L.Id("rune.done.sockets-changed", "Sockets changed: {0}"), name);

                        return true;
                    }

                    // A rune that passed CanTarget but matched none of the families above falls
                    // through to the generic refusal.
                    break;
                }
            }

            why = L.Id("rune.why.target", "This rune cannot be used on that item");
            return false;
        }

        /// <summary>
        /// Raises the item's rarity and adds a property. When no property can be
        /// added the item keeps its old rarity.
        /// </summary>
        private static bool Raise(ItemDrop.ItemData it, ItemRarity from, ItemRarity to, System.Random rng, float rarity,
            string name, out string why, out string done)
        {
            done = null;
            // The new rarity is set before rolling so AddAffix works against the new rarity's
            // capacity. For Spark a common item becomes magic and then gains its first property.
            Rarity.Set(it, to);
            if (!LootRoller.AddAffix(it, null, null, rarity, rng, out why))
            {
                // Restored on failure, so a refused raise leaves the item's rarity as it was.
                Rarity.Set(it, from);
                return false;
            }

            done = string.Format(L.Id("rune.done.raised", "{0} is now {1}"), name, Rarity.Of(to).Shown);
            return true;
        }

        /// <summary>Uses a rune straight from the bag.</summary>
        public static bool UseSelf(string rune, Player p, out string why)
        {
            why = null;
            // A missing player is refused without a reason.
            if (p == null) { return false; }

            if (rune == Return)
            {
                // $msg_noteleport is a game localisation token, so the caller's localiser can turn
                // it into text.
                if (!p.IsTeleportable(false))
                {
                    why = "$msg_noteleport";
                    return false;
                }

                var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (profile == null) { return false; }

                // A custom spawn point is preferred, and the home point is used when none is set.
                var spot = profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();
                p.TeleportTo(spot, p.transform.rotation, true);

                return true;
            }

            if (rune == OpenGate) { return PassiveTree.Encounters.Halls.HallsCooldown.UseFromBag(p, out why); }

            if (rune == RenewedTrade)
            {
                // The result is passed back as the reason text.
                why = PassiveTree.Encounters.HallMaps.HallMapShop.UseRenewal(p);
                return false;
            }

            if (rune == Awakening)
            {
                if (LootSystem.Disabled)
                {
                    why = L.Id("loot.why.disabled", "The loot system is disabled on this server");
                    return false;
                }

                // The nearest monolith within reach.
                RuneMonolith nearest = null;
                // Only monoliths strictly within 15 units are considered, and each closer one
                // found replaces the current best.
                var best = 15f;
                foreach (var m in UnityEngine.Object.FindObjectsByType<RuneMonolith>(FindObjectsSortMode.None))
                {
                    var dist = Vector3.Distance(m.transform.position, p.transform.position);
                    if (dist < best)
                    {
                        nearest = m;
                        best = dist;
                    }
                }

                if (nearest == null)
                {
                    // Without a monolith nearby, a dungeon entrance is tried first, then a place
                    // such as a fortress.
                    var entrance = DungeonReawaken.EntranceNear(p);
                    if (entrance != null) { return DungeonReawaken.UseFromBag(p, entrance, out why); }

                    var place = DungeonReawaken.PlaceNear(p);
                    if (place != null) { return DungeonReawaken.UsePlaceFromBag(p, place, out why); }

                    why = L.Id("rune.why.no-awakening-target", "Stand next to a rune monolith or a dungeon entrance, or inside a fortress");
                    return false;
                }

                var pos = nearest.transform.position;
                var drained = Monoliths.Drained(p, pos);
                var won = MonolithGuards.Won(p, pos);
                // A monolith counts as done once it is drained or its guards were beaten. Either
                // condition is enough.
                if (!drained && !won)
                {
                    why = L.Id("rune.why.monolith-awake", "This monolith is still awake");
                    return false;
                }

                // An active fight or siege blocks renewal even when the monolith is finished.
                if (MonolithGuards.FightingAt(pos) || MonolithGuards.SiegeLive(pos, out _))
                {
                    why = L.Id("rune.why.monolith-busy", "The monolith is already under siege");
                    return false;
                }

                return Monoliths.Renew(p, pos, false);
            }

            // A rune that none of the self-use branches handles does nothing and gives no reason.
            return false;
        }
    }
}
