/*
 * Turns one stat modifier into a tooltip sentence: DescribeMod is the entry point, DescribeModRaw
 * adds an elemental-tree tint, and DescribeModOwn normalises the modifier and then tries a fixed
 * chain of special phrasings before falling back to a generic head plus suffix. Each splitter
 * (Leech.Line, PairSplit, ModuleSplit and the rest) returns a head and a reduced modifier whose
 * leftover subjects become the suffix. DescribeTail runs the same chain and keeps only the suffix
 * part, and ModuleRich joins that tail to a painted head through Clause. The helpers fold subjects
 * of one group into the head as adjectives or lists, and then drop them from the suffix so they
 * are not said twice.
 */
namespace PassiveTree
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;

    using UnityEngine;

    public static partial class StatText
    {

        /// <summary>
        /// The sentence for an IncreasesOf mod: the phrase format is used when From yields text for
        /// both Source and Key, otherwise the Mix wording of each is used.
        /// </summary>
        private static string IncreasesOfLine(Mod m)
        {
            string src = Neutral(m.Source, m);
            string item = Neutral(m.Key, m);
            string s = src != null && item != null
                ? string.Format(L.Id("ui.stats.increases-apply-phrase", "{0} bonuses apply to {1} with {2} efficiency"),
                    src, item, Num(m.Value, true))
                : string.Format(L.Id("ui.stats.increases-apply", "{0} bonuses apply to {1} with {2} efficiency"),
                    Fallback(m.Source, m), Fallback(m.Key, m), Num(m.Value, true));
            // Only the first character changes; an empty result is returned as is, since indexing
            // it would throw.
            return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s; //sentence start capitalises once flattened
        }

        // a line the elemental tree rewrote or veiled gets its own tint
        private static string DescribeModRaw(Mod m)
        {
            // RewriteStat may replace m in place; the rewritten mod is what gets described and
            // tinted.
            if (TreeElemental.RewriteStat(ref m))
                return "<color=#8FD3FF>" + DescribeModOwn(m) + "</color>";
            if (TreeElemental.Veiled)
            {
                string bld = DescribeModOwn(m);
                // When veiled, the tint marks only lines whose words VeilWords actually changed;
                // unchanged text stays untinted.
                string rev = TreeElemental.VeilWords(bld);
                if (rev != bld)
                    return "<color=#8FD3FF>" + rev + "</color>";
                return bld;
            }
            return DescribeModOwn(m);
        }

        private static string DescribeModOwn(Mod m)
        {
            // Normalisers wrap innermost first: the gem scope is stripped, then the cooldown,
            // leech, Spoken, Legacy and Seen steps run in turn on the result.
            m = Seen(Legacy(Spoken(Leech.Live(SkillCooldown.Live(PassiveTree.Gems.GemScope.Strip(m))))));
            if (m.From == AffixSource.IncreasesOf) return IncreasesOfLine(m);
            string phrase = ClassPhrase(m, null); //a class phrase replaces the whole stat sentence, not just its head
            if (phrase != null) return phrase;
            string head;
            Mod rest;
            // Each splitter returns a head and a rest mod that keeps only the subjects the head
            // did not use; the rest becomes the suffix.
            if (Leech.Line(m, null, out head, out rest)) return head + AffixSuffix(rest);
            if (PairSplit(m, null, out head, out rest)) return head + AffixSuffix(rest);
            if (CrossbowRecipeSplit(m, null, out head, out rest)) return head + AffixSuffix(rest);
            if (MechanicSplit(m, null, out head, out rest)) return head + AffixSuffix(rest);
            string head2 = TreePhraseHead(m, null);
            if (head2 != null) return head2 + TreePhraseTail(m);
            string phantomWord = PhantomWord(m);
            // The phantom word is the generic noun; the head adds no adjective, and PhantomStrike
            // plus any ailment over stay out of the suffix.
            if (phantomWord != null) return AdjectiveLine(m, Subject.None, phantomWord, null) + AffixSuffix(m, Subject.PhantomStrike, AilmentOver(m));
            // Only None and Flat forms get the fixed sentence; Inc and More splash mods fall
            // through to the generic wording.
            if (m.Key == Stat.SplashDamagePct && (m.Form == Form.Native || m.Form == Form.Flat))
            {
                return Wiki.Wrap("hit-splash", string.Format(L.Id("stat.SplashDamagePct.fmt", "Deal {0} of hit damage to nearby enemies"), Num(m.Value, true))) + AffixSuffix(m);
            }
            // A value of -0.999 or less is treated as removing the whole critical damage bonus;
            // the tolerance absorbs float error around -1.
            if (Attrs.Canon(m.Key) == Stat.CritDamagePct && m.From == AffixSource.CriticalChanceFocus && m.Value <= -0.999f)
            {
                return Wiki.Wrap("crit", string.Format(L.Id("ui.stats.crit-focus-no-bonus", "Critical strikes get no critical damage bonus: the multiplier stays {0}"), Num(1.5f, true)));
            }
            if (m.Key == Stat.Restore && m.From == AffixSource.MissingHealth) //scaled heal reads as missing health, not flat
            {
                // From is cleared on a copy so the suffix does not repeat the missing-health
                // source that the head already states.
                Mod copy = m; copy.From = AffixSource.None;
                // The percentage is 100 × Value / Per, with Per floored at 0.0001 to avoid
                // dividing by zero; for example Value 5 and Per 50 give 10.
                return Wiki.Wrap("missing-health", string.Format(L.Id("ui.stats.restore-missing-health", "Restore {0}% of missing health"), Num(100f * m.Value / Mathf.Max(0.0001f, m.Per), false))) + AffixSuffix(copy, Subject.OfHealth);
            }
            Mod reloadRest;
            if (InstantReload(m, out reloadRest)) return InstantReloadHead(m, null) + AffixSuffix(reloadRest);
            Subject resFor = SavedResource(m);
            if (resFor != Subject.None) return RefundHead(m, resFor, null) + SavedTail(m, resFor);
            if (Attrs.Canon(m.Key) == Stat.Restore)
            {
                Subject resRest = Subject.None;
                // The first Resource-group subject in Overs order becomes the noun; any later
                // resources stay in the suffix.
                if (m.Overs != null) foreach (Subject o in m.Overs)
                    { if (SubjectGroups.Of(o) == SubjectGroup.Resource) { resRest = o; break; } }
                if (resRest != Subject.None)
                {
                    // Negative values use the minus sign character U+2212, not a hyphen, matching
                    // the other signed figures in this class.
                    string ra = m.Value >= 0 ? "+" + Num(Math.Abs(m.Value), false) : "−" + Num(Math.Abs(m.Value), false);
                    return string.Format(L.Id("ui.stats.text", "{0} {1}"), ra, SubjectText.Say(resRest)) + AffixSuffix(m, resRest);
                }
            }
            if (Attrs.Canon(m.Key) == Stat.Conversion)
            {
                // A null result means ConversionLine had no wording, and the mod goes on to the
                // later branches.
                string conv = ConversionLine(m);
                if (conv != null) return conv;
            }
            // A gain line is returned whole with no separate suffix, which is why DescribeTail
            // returns empty for it.
            string gain = GainFull(m, null);
            if (gain != null) return gain;
            string mod = ModuleLine(m);
            if (mod != null) return mod;
            if (Attrs.Canon(m.Key) == Stat.AilmentSource && m.Overs != null
                && Array.IndexOf(m.Overs, Subject.Piercing) >= 0 && Array.IndexOf(m.Overs, Subject.Bleeding) >= 0)
            {
                // the pierce-into-bleed line: with both subjects set, the generic sentence would read as a meaningless 'Pierce into Bleed'
                return string.Format(L.Id("stat.AilmentSource.pierce-bleed", "Piercing damage can also inflict bleeding; the wound counts {0} of it"),
                    Num(Tunables.Of("ailment.bleeding.pierce-share"), true));
            }
            // a flag stat reads as its generic sentence when its subjects are declared covered or none of them is a damage type or ailment
            if (I.TryGetValue(Attrs.Canon(m.Key), out Info fi) && fi.Flag && m.AnyOver
                && (FlagNamed.TryGetValue(Attrs.Canon(m.Key), out Subject[] covered)
                    || !Array.Exists(m.Overs, o => SubjectGroups.Of(o) == SubjectGroup.DamageType || SubjectGroups.Of(o) == SubjectGroup.Ailment || SubjectGroups.Of(o) == SubjectGroup.Stagger || SubjectGroups.Of(o) == SubjectGroup.Immobilize)))
            {
                // fm changes only the suffix; the head still uses the mod's key, value and form
                // unchanged.
                Mod fm = m;
                // covered is null when the stat has no FlagNamed entry, and then every subject
                // stays in the suffix.
                if (covered != null)
                {
                    Subject[] left = Array.FindAll(m.Overs, o => Array.IndexOf(covered, o) < 0);
                    // Overs becomes null rather than empty when every subject was covered, so the
                    // suffix sees no subjects.
                    fm.Overs = left.Length > 0 ? left : null;
                }
                return Clause(DescribeForm(m.Key, m.Value, m.Form), AffixSuffix(fm) + Dangling(fm));
            }
            // The ailment and its mates go into the head as adjectives, and NoMates keeps them out
            // of the suffix.
            Subject ail = AilmentOver(m); if (ail != Subject.None) return AdjectiveLine(m, ail, ShortGen(m)) + AffixSuffix(NoMates(m, ail), ail);
            Subject area = AreaOver(m), type = TypeOver(m);
            // Example: a Fire over with a Cold mate, both without slotted patterns, gives a head
            // that lists them before the generic noun, and the suffix drops Cold.
            if (type != Subject.None || area != Subject.None) return AdjectiveLine(m, area, type, ShortGen(m)) + AffixSuffix(NoMates(m, type), type, area);
            return Clause(DescribeForm(m.Key, m.Value, m.Form), AffixSuffix(m) + Dangling(m));
        }

        private static string PaintWord(Subject s, string w)
        {
            // With no PaintSubject delegate set, words are returned unpainted.
            if (PaintSubject == null) return w;
            return PaintSubject(s, w);
        }
    }
}
