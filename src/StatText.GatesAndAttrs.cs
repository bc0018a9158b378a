/*
 * Turns stats, affixes, gates and attribute grants into tooltip text for the passive tree and
 * items. Every wording path first maps a stat through Seen, so a renounced core attribute is named
 * by the attribute that stands in for it under the current progress. A stat's line tries the
 * shared standard wording first, then the set-wide Passive wording, then its Info entry with sign,
 * percent and colour. AffixSuffix appends the qualifier, per-source, cap, gate and cooldown words
 * after a value, and ClassPhrase can build a whole line from a matching phrase instead. Linked
 * values carry ScaleKey plus a key, so Scale can rebuild their popup against the owner's current
 * set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class StatText
    {
        /// <summary>
        /// In AttrForms, group 1 is the attribute word and group 2 the text that is kept only while
        /// that attribute has not been renounced.
        /// </summary>
        private static readonly Regex attrIfRx;
        /// <summary>
        /// In AttrForms, group 1 is the core attribute word and group 2 the form that is appended
        /// to the "attr-form." localisation key.
        /// </summary>
        private static readonly Regex attrFormRx;
        /// <summary>
        /// Indexed with AttrTerm's result in AttrForms and AttrName, so a term with no entry here
        /// throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> AttrEnglish = new Dictionary<string, string>();
        /// <summary>
        /// PhraseFor scans these in order and returns the first match, so for one stat a phrase
        /// with a specific form or sign must come before one with Native form or sign 0.
        /// </summary>
        private static readonly Phrase[] ClassPhrases = new Phrase[0];
        private static readonly Regex IntKnobTokens;
        /// <summary>
        /// ClassPhrase runs this pattern before IntKnobTokens, so a token that both patterns match
        /// is replaced in its unrounded form.
        /// </summary>
        private static readonly Regex KnobTokens;

        /// <summary>A stat's line with its number painted in the helping or hurting colour.</summary>
        public static string DescribeRich(Stat s, float v, string good, string bad)
        {
            // The gem check runs on the stat as given, before DescribeRichOwn maps it through
            // Seen; only the finished line is wrapped by MarkOff.
            string own = DescribeRichOwn(s, v, good, bad);
            return Gems.GemSystem.OffRow(s, null) ? Gems.GemSystem.MarkOff(own) : own;
        }

        private static string DescribeRichOwn(Stat s, float v, string good, string bad)
        {
            s = Seen(s);
            // The indexer is used rather than TryGetValue, so a stat with no Info entry throws
            // here, whereas DescribeRichMore falls back to FallbackLine.
            Info info = I[s];
            // The colour is chosen from the raw v, before Invert flips the shown sign, so an
            // inverted stat can show a minus in the helping colour.
            string colour = Helps(s, v) ? good : bad;
            // The paint function wraps only the number, and any non-null standard wording wins
            // over every path below.
            string standard = Standard(s, v, Shown(s), x => "<color=" + colour + ">" + x + "</color>");
            if (standard != null) return standard;
            // Passive wording reads Bare, so v is ignored on this path and no owner's set is
            // reflected.
            if (Passive.TryGetValue(s, out var say)) return say(Bare);
            // Flag stats are worded without v at all.
            if (info.Flag) return Gems.GrantText.Decorate(s, WithKey(s, Say(s, info)), 0);
            // Example: an Invert stat with v = 0.1 is shown as −0.1, while its colour still came
            // from 0.1.
            float shown = info.Invert ? -v : v;
            // Conversion stats drop the plus but keep the minus; the minus is the typographic
            // minus sign rather than a hyphen, here and in GrantNumber.
            string sign = shown >= 0f ? (IsConversion(s) ? "" : "+") : "−";
            string num = Num(Math.Abs(shown), info.Pct);
            // With a Less form the wording carries the direction: a non-negative value fills Say
            // and a negative one fills SayLess, both with the unsigned number only.
            if (info.Less != null)
                return string.Format(shown >= 0f ? Say(s, info) : SayLess(s, info), "<color=" + colour + ">" + num + "</color>");
            // Otherwise the sign sits inside the coloured span, so "+" or "−" is painted together
            // with the number.
            return string.Format(Say(s, info), "<color=" + colour + ">" + sign + num + "</color>");
        }

        /// <summary>The "more" form of <see cref="DescribeRich"/>: the multiplier painted in its colour.</summary>
        public static string DescribeRichMore(Stat s, float v, string good, string bad)
        {
            s = Seen(s);
            string col = Helps(s, v) ? good : bad;
            string standard = Standard(s, v, Form.More, x => "<color=" + col + ">" + x + "</color>");
            if (standard != null) return standard;
            // The multiplier is 1 + v: v = 0.25 reads ×1.25 and v = −0.5 reads ×0.5, formatted
            // with L.Numbers and at most two decimals.
            string mul = "<color=" + col + ">×" + (1f + v).ToString("0.##", L.Numbers) + "</color>";
            // A stat with no Info entry falls back to FallbackLine here, unlike DescribeRichOwn,
            // which would throw.
            if (!I.TryGetValue(s, out var info)) return FallbackLine(s, v, Form.More);
            return string.Format(Say(s, info), mul);
        }

        /// <summary>
        /// A value on the tree, linked the way its tuned value is linked - the link names what it
        /// is, so the popup re-reads it with whatever scales it now.
        /// </summary>
        private static string Val(string key, string shown) =>
            "<link=\"" + ScaleKey + key + "\"><color=#e8c06a>" + shown + "</color></link>";

        /// <summary>The same linked form, built from a part of the scaled set rather than a tuning.</summary>
        public static string ScaleLink(string key, string shown) => Val(key, shown);

        /// <summary>
        /// The popup for a value linked on the tree: the same knob the back page tunes, with the
        /// owner's factors at it.
        /// </summary>
        public static ScaleTip Scale(string link, StatSet owner)
        {
            // Null, empty, or any link without the ScaleKey prefix yields null, so other link
            // kinds are left to their own handlers.
            if (string.IsNullOrEmpty(link) || !link.StartsWith(ScaleKey)) return null;
            string key = link.Substring(ScaleKey.Length);

            // Lookup order is parts, then "sigil:" keys, then "tune:" keys; a missing owner is
            // replaced by Bare on every path.
            if (Parts.TryGetValue(key, out var part)) return part(owner ?? Bare);
            if (key.StartsWith("sigil:", StringComparison.Ordinal)) return BossSigils.Scale(key.Substring("sigil:".Length), owner ?? Bare);
            if (!key.StartsWith("tune:", StringComparison.Ordinal)) return null;

            string id = key.Substring("tune:".Length);
            // A "tune:" id that also names a part is served by the part, so a part can take over a
            // tunable's popup without relinking the text.
            if (Parts.TryGetValue(id, out var named)) return named(owner ?? Bare);

            // An unknown tunable id gives no popup.
            var k = Tunables.Find(id);
            if (k == null) return null;
            // The units "m" and "s" are localised; any other unit is appended as written, and an
            // empty unit adds nothing, not even the space.
            string unit = k.Unit == "m" ? " " + L.Id("ui.stats.m", "m") : k.Unit == "s" ? " " + L.Id("ui.stats.s-2", "s") : string.IsNullOrEmpty(k.Unit) ? "" : " " + k.Unit;
            // Value is the tunable's current reading and Base its untuned base; both use the
            // tunable's Pct flag and the same unit, so the two can be compared directly.
            return new ScaleTip
            {
                Title = L.T(k.Title),
                Value = Num(Tunables.Of(id), k.Pct) + unit,
                Base = Num(k.Base, k.Pct) + unit,
            };
        }

        /// <summary>Whether a stat's words are the many-part say, and not the Info one.</summary>
        public static bool Scales(Stat s) => Passive.ContainsKey(s);

        /// <summary>How a stat is said about one set: its owner's path stats at the tuned weight.</summary>
        public static string DescribeFor(Stat s, float v, StatSet owner)
        {
            // The set-wide wording is used only when an owner is given; otherwise, or for other
            // stats, the single value v is described on its own.
            if (owner != null && Passive.TryGetValue(s, out var say)) return say(owner);
            return Describe(s, v);
        }

        public static string DescribeAll(IEnumerable<KeyValuePair<Stat, float>> mods)
        {
            // Lines are joined by '\n' only between entries, so an empty sequence gives an empty
            // string.
            var sb = new StringBuilder();
            foreach (var kv in mods)
            {
                // The test is on the builder's length, so if the first description is empty, the
                // next line gets no newline before it.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(Describe(kv.Key, kv.Value));
            }
            return sb.ToString();
        }

        public static string GateText(Gate g) => GateText(g, false);

        public static string GateText(Gate g, bool instant)
        {
            // Negated gates are diverted before any other test, because their wording reverses the
            // order of event and duration.
            if (g.Not) return NotText(g);
            // State gates carry no event, so they are worded entirely by ConditionText.
            if (!g.IsEvent) return ConditionText(g.When, g.Threshold, g.Over);

            if (g.When == Condition.NextAttackAfter)
                return string.Format(L.Id("ui.stats.next-attack-after", "on your next attack after {0}"), TriggerText.After(g.After));
            string t = TriggerText.Say(g.After);
            // An event gate with a subject names it after the trigger.
            if (g.Over != Subject.None) t += " " + SubjectText.Aim(g.Over);
            // Instant forms stop before "recently" and the window, because the gate is read as the
            // moment of the event itself.
            if (instant) return t;
            t += " " + L.Id("ui.stats.recently", "recently");
            // A non-positive Threshold means the default 3 s window, and that default is never
            // spelled out: Threshold 0 adds nothing, Threshold 5 appends the "({0} s)" template
            // with 5.
            float keep = g.Threshold > 0f ? g.Threshold : 3f;
            if (!Mathf.Approximately(keep, 3f)) t += " " + string.Format(L.Id("ui.stats.s", "({0} s)"), Num(keep, false));
            return t;
        }

        /// <summary>
        /// Not an event that happened is one that hasn't, and it is said the other way round:
        /// after two seconds without the fire going out, not without the fire going out for two seconds.
        /// </summary>
        private static string NotText(Gate g)
        {
            // Example: an event gate with Threshold 0 reads with a 3 s window, in the "after 3 s
            // without ..." order; unlike GateText, the 3 s is always shown here.
            if (g.IsEvent)
            {
                string t = TriggerText.After(g.After);       // the gerund reads after a preposition
                if (g.Over != Subject.None) t += " " + SubjectText.Aim(g.Over);
                float keep = g.Threshold > 0f ? g.Threshold : 3f;
                return string.Format(L.Id("ui.stats.without-for", "after {1} s without {0}"), t, Num(keep, false));
            }
            // A negated state gate reuses the plain condition wording inside the "unless"
            // template.
            return string.Format(L.Id("ui.stats.unless", "unless {0}"), ConditionText(g.When, g.Threshold, g.Over));
        }

        public static string ConditionText(Condition c, float threshold) => ConditionText(c, threshold, Subject.None);

        public static string ConditionText(Condition c, float threshold, Subject over)
        {
            // Near without a subject reads just "nearby"; with a subject, the subject is named.
            if (c == Condition.Near)
                return over == Subject.None
                    ? L.Id("ui.stats.nearby", "nearby")
                    : string.Format(L.Id("ui.stats.near", "near {0}"), SubjectText.Aim(over));
            // Buffed needs a subject to name the buff; without one it adds no words.
            if (c == Condition.Buffed) return over == Subject.None ? "" : string.Format(L.Id("cond.Buffed", "while you have {0}"), SubjectText.Say(over));

            if (!condText.TryGetValue(c, out var word)) return "";
            // The threshold is rounded and raised to at least 1, so 0 fills the template with 1
            // and 2.6 fills it with 3.
            string line = string.Format(L.Id("cond." + c, word), Mathf.RoundToInt(Mathf.Max(1, threshold)));
            // Only conditions that Conditions.After reports as "after" conditions get a verb, a
            // default window and the window suffix below.
            if (!Conditions.After(c, out var verb, out float keep)) return line;
            // With a subject, the template line is dropped entirely and rebuilt as verb, subject
            // and "recently".
            if (over != Subject.None) line = TriggerText.Say(verb) + " " + SubjectText.Aim(over) + " " + L.Id("ui.stats.recently", "recently");
            // A positive threshold overrides the condition's own window; a window of exactly 3 s
            // is left unsaid, like GateText's default.
            float window = threshold > 0f ? threshold : keep;
            return Mathf.Approximately(window, 3f) ? line : line + " " + string.Format(L.Id("ui.stats.s", "({0} s)"), Num(window, false));
        }

        /// <summary>Whether a stat's own name already says the subject, so no suffix repeats it.</summary>
        private static bool SubjectInStatName(Stat key, Subject subject) =>
            subject == Subject.Jump && (key == Stat.JumpPct || key == Stat.JumpRangePct)
         || subject == Subject.Swim && key == Stat.SwimSpeedPct
         || subject == Subject.Run && key == Stat.RunStaminaPct;

        /// <summary>
        /// The span an affix covers past its own value: qualifier, per, up to, gate.
        /// </summary>
        public static string AffixSuffix(Mod m) => AffixSuffix(m, Subject.None, Subject.None);

        /// <summary>
        /// Covers an affix whose stat already reads its own qualifier.
        /// </summary>
        public static string AffixSuffix(Mod m, Subject skip) => AffixSuffix(m, skip, Subject.None);

        /// <summary>
        /// Covers an affix whose stat already reads two of its own qualifiers.
        /// </summary>
        public static string AffixSuffix(Mod m, Subject skip, Subject skip2)
        {
            string t = "";
            // True when the subjects name equipped items or any item type; those are then gathered
            // into one phrase below rather than listed one by one.
            bool any = m.Overs != null && (System.Array.IndexOf(m.Overs, Subject.FromEquipped) >= 0
                || System.Array.Exists(m.Overs, (Subject o) => SubjectGroups.Of(o) == SubjectGroup.ItemType));
            // With FromEquipped present, item types read "from equipped ..."; with item types
            // only, they read "on ...".
            bool all = any && System.Array.IndexOf(m.Overs, Subject.FromEquipped) >= 0;
            // This loop adds every other subject, skipping both skip arguments and any subject the
            // stat's own name already states.
            if (m.Overs != null)
                foreach (var o in m.Overs)
                    if (!any || (o != Subject.FromEquipped && SubjectGroups.Of(o) != SubjectGroup.ItemType))
                        if (o != skip && o != skip2 && !SubjectInStatName(m.Key, o)) t += " " + SlotTail(o);
            if (any)
            {
                var typed = new List<string>();
                foreach (var o in m.Overs) if (SubjectGroups.Of(o) == SubjectGroup.ItemType) typed.Add(SlotTail(o));
                // Item types are joined as "a, b or c"; FromEquipped with no item type reads as
                // its own tail.
                t += " " + (typed.Count == 0 ? SlotTail(Subject.FromEquipped)
                    : string.Format(all ? L.Id("ui.stats.from-equipped", "from equipped {0}") : L.Id("ui.stats.on-item-types", "on {0}"),
                    typed.Count == 1 ? typed[0] : string.Join(", ", typed.GetRange(0, typed.Count - 1)) + " " + L.Id("ui.stats.or", "or") + " " + typed[typed.Count - 1]));
            }
            if (m.From != AffixSource.None)
            {
                bool named = m.From == AffixSource.Stat;
                if (named) m.Source = Seen(m.Source);
                // A stat source is quoted and wiki-bound by its short name; every other source
                // uses AffixSources' name.
                string src = named
                    ? "\"" + Wiki.Bind(ShortName(m.Source), FormatInfo(m.Source).Item1) + "\""
                    : AffixSources.Name(m.From);
                // The critical focus sources get no "per" words at all, only the cap below.
                if (m.From != AffixSource.CriticalChanceFocus && m.From != AffixSource.CriticalMultiplierFocus)
                    if (m.From == AffixSource.AdditionalProjectilesFromNode || m.From == AffixSource.DistinctAmmunitionFiredRecently
                        || (AffixSources.Counted(m.From) && Mathf.Approximately(m.Per, 1f)))
                    {
                        string each = string.Format(L.Id("ui.stats.per-each", "per {0}"), src);
                        // Counted sources read their own "ui.stats.per-one." key, falling back to
                        // the generic "per {0}"; BlocksRecently always uses the generic form.
                        t += " " + (AffixSources.Counted(m.From) && m.From != AffixSource.BlocksRecently ? L.Id("ui.stats.per-one." + m.From, each) : each);
                    }
                    else if (m.From == AffixSource.TargetElementalAilments && Mathf.Approximately(m.Per, 1f))
                        t += " " + L.Id("ui.stats.per-elemental-ailment-on-target", "per elemental ailment on the target");
                    else if (m.From == AffixSource.TargetImpaleStacks && Mathf.Approximately(m.Per, 1f))
                        t += " " + L.Id("ui.stats.per-impale-on-target", "per impale on the target");
                    else if (m.From == AffixSource.TargetPeckedCharges && Mathf.Approximately(m.Per, 1f))
                        t += " " + L.Id("ui.stats.per-pecked-on-target", "per <link=\"pecked\">Pecked</link> charge on the target");
                    else if (m.From == AffixSource.StreakLinks)
                        t += " " + (Mathf.Approximately(m.Per, 1f) ? L.Id("ui.stats.per-combo-hit", "per Combo hit") : string.Format(L.Id("ui.stats.per-combo-hits", "per {0} Combo hits"), m.Per.ToString("0.##", CultureInfo.InvariantCulture)));
                    else if (src.StartsWith("%", StringComparison.Ordinal))
                        t += " " + string.Format(L.Id("ui.stats.per-percent-of", "per {0}{1}"), m.Per.ToString("0.##", CultureInfo.InvariantCulture), src);
                    else
                        t += Mathf.Approximately(m.Per, 1f) ? " " + string.Format(L.Id("ui.stats.per-point-of", "per point of {0}"), src) : " " + string.Format(L.Id("ui.stats.per-points-of", "per {0} points of {1}"), m.Per.ToString("0.##", CultureInfo.InvariantCulture), src);
                // The cap is added for any source with a positive Cap, including the critical
                // focus sources.
                if (m.Cap > 0f)
                    t += " " + string.Format(L.Id("ui.stats.up-to", "(up to {0})"), m.Cap.ToString("0.##", CultureInfo.InvariantCulture));
            }
            if (m.Gates != null)
                foreach (var g in m.Gates) t += " " + (StartedFull(m, g) ?? GateText(g, Instant(m.Key)));
            if (m.Cooldown > 0f)
                t += " " + string.Format(L.Id("ui.stats.cooldown", "(cooldown {0} s)"), Num(m.Cooldown, false));
            return t;
        }

        private static string StartedFull(Mod m, Gate g)
        {
            // Only state gates on action stats qualify; the key is canonicalised first, and
            // anything else returns null so GateText words it.
            if (g.IsEvent || !ActionStats.Contains(Attrs.Canon(m.Key))) return null;
            switch (g.When)
            {
                case Condition.FullStamina: return L.Id("cond.started-full-stamina", "if started at full stamina");
                case Condition.FullEitr:    return L.Id("cond.started-full-eitr", "if started at full eitr");
                case Condition.FullHealth:  return L.Id("cond.started-full-health", "if started at full health");
                default:                    return null;
            }
        }

        private static string SlotTail(Subject over)
        {
            // Damage types read "with ... damage" and ailment, stagger and immobilize subjects
            // read "for ...", but only when the subject has an adjective; otherwise the plain tail
            // is used.
            switch (SubjectGroups.Of(over))
            {
                case SubjectGroup.DamageType:
                    if (SubjectText.Adjective(over).Length > 0) return string.Format(L.Id("ui.stats.with-damage", "with {0} damage"), Wiki.Wrap(over, SubjectText.Adjective(over)));
                    break;
                case SubjectGroup.Ailment:
                case SubjectGroup.Stagger:
                case SubjectGroup.Immobilize:
                    if (SubjectText.Adjective(over).Length > 0) return string.Format(L.Id("ui.stats.for-ailment", "for {0}"), Wiki.Wrap(over, SubjectText.Adjective(over)));
                    break;
            }
            return Wiki.Wrap(over, SubjectText.Tail(over));
        }

        /// <summary>
        /// The "more" a multiplier takes, rendered as the engine will say it, with the words
        /// that replace the number.
        /// </summary>
        public static string DescribeMore(Stat s, float value)
        {
            s = Seen(s);
            // A stat with no Info falls back to Describe here, whereas DescribeRichMore uses
            // FallbackLine.
            if (!I.TryGetValue(s, out var i)) return Describe(s, value);
            // Null paint gives the standard wording unpainted.
            if (Standard(s, value, Form.More, null) is string raw) return raw;
            return string.Format(Say(s, i), "×" + (1f + value).ToString("0.##", L.Numbers));
        }

        /// <summary>
        /// The damage stat a skill feeds, or null when it feeds none.
        /// </summary>
        public static Stat? DamageFor(Skills.SkillType t)
        {
            // Every skill not listed returns null, so callers must handle a skill that feeds no
            // damage stat.
            switch (t)
            {
                case Skills.SkillType.Swords:        return Stat.Dmg_Swords;
                case Skills.SkillType.Knives:        return Stat.Dmg_Knives;
                case Skills.SkillType.Clubs:         return Stat.Dmg_Clubs;
                case Skills.SkillType.Polearms:      return Stat.Dmg_Polearms;
                case Skills.SkillType.Spears:        return Stat.Dmg_Spears;
                case Skills.SkillType.Axes:          return Stat.Dmg_Axes;
                case Skills.SkillType.Unarmed:       return Stat.Dmg_Unarmed;
                case Skills.SkillType.Pickaxes:      return Stat.Dmg_Pickaxes;
                case Skills.SkillType.Bows:          return Stat.Dmg_Bows;
                case Skills.SkillType.Crossbows:     return Stat.Dmg_Crossbows;
                case Skills.SkillType.ElementalMagic: return Stat.Dmg_ElementalMagic;
                case Skills.SkillType.BloodMagic:    return Stat.Dmg_BloodMagic;
                default:                             return null;
            }
        }

        /// <summary>A grant line's number, signed and formatted the way the Passive Tree reads its own.</summary>
        public static string GrantNumber(Stat s, float v) =>
            (v >= 0f ? "+" : "−") + Num(Math.Abs(v), I.TryGetValue(s, out var i) && i.Pct);

        /// <summary>
        /// Reads the current progress at call time, so the same stat can be worded differently once
        /// an attribute is renounced; with no current progress the stat is returned unchanged.
        /// </summary>
        public static Stat Seen(Stat s) => Became(Progress.Current?.Stats, s);

        /// <summary>
        /// What one core attribute is said as under this set: a renounced one becomes the
        /// attribute that stands in for it. When none of the three has been renounced, nothing becomes.
        /// </summary>
        public static Stat Became(StatSet set, Stat s)
        {
            // Only the three core attributes are ever mapped; any other stat, or a null set, comes
            // back as given.
            if (set == null || (s != Stat.AttrStrength && s != Stat.AttrDexterity && s != Stat.AttrIntelligence)) return s;
            // Each renounce flag replaces its own attribute independently, so renouncing Strength
            // leaves Dexterity and Intelligence named as before.
            if (s == Stat.AttrStrength)     return set.Has(Stat.RenounceStrength)     ? Stat.AttrFerocity  : s;
            if (s == Stat.AttrDexterity)    return set.Has(Stat.RenounceDexterity)    ? Stat.AttrPrescience : s;
            return set.Has(Stat.RenounceIntelligence) ? Stat.AttrAugury : s;
        }

        /// <summary>
        /// The points an attribute amounts to, whether its own row was taken or what renouncing
        /// it granted is.
        /// </summary>
        public static float Points(StatSet set, Stat core) => set == null ? 0f : set.Get(Became(set, core));

        /// <summary>The word each core attribute is known by, and each that stands in its place.</summary>
        public static string AttrTerm(Stat s)
        {
            // Non-attributes get null; AttrForms and AttrName index AttrEnglish with this result,
            // so passing them a non-attribute throws.
            switch (s)
            {
                case Stat.AttrStrength:     return "might";
                case Stat.AttrDexterity:    return "finesse";
                case Stat.AttrIntelligence: return "spirit";
                case Stat.AttrFerocity:     return "ferocity";
                case Stat.AttrPrescience:   return "prescience";
                case Stat.AttrAugury:       return "augury";
                default:                    return null;
            }
        }

        /// <summary>
        /// Resolves the {attr.X.form} expressions of a line of table text, so a renounced
        /// attribute is named by the one that stands in for it.
        /// </summary>
        public static string AttrForms(string text)
        {
            // Text without any "{attr." token is returned untouched, skipping both regex passes.
            if (string.IsNullOrEmpty(text) || text.IndexOf("{attr.", StringComparison.Ordinal) < 0) return text;
            // Conditional segments are resolved before the form pass, so any form tokens in a kept
            // segment are still substituted below.
            text = attrIfRx.Replace(text, m =>
            {
                // Any word other than "might" or "finesse" is read as Intelligence.
                var s = m.Groups[1].Value == "might" ? Stat.AttrStrength : m.Groups[1].Value == "finesse" ? Stat.AttrDexterity : Stat.AttrIntelligence;
                return Seen(s) != s ? "" : m.Groups[2].Value;
            });
            return attrFormRx.Replace(text, m =>
            {
                string core = AttrTerm(Seen(m.Groups[1].Value == "might" ? Stat.AttrStrength : m.Groups[1].Value == "finesse" ? Stat.AttrDexterity : Stat.AttrIntelligence));
                // The localisation key is "attr-form.<term>.<form>"; every form of a term falls
                // back to the same English word.
                string word = L.Id("attr-form." + core + "." + m.Groups[2].Value, AttrEnglish[core]);
                // Only a token at the very start of the text is capitalised, using invariant
                // upper-casing of the first character.
                if (m.Index == 0 && word.Length > 0) word = char.ToUpperInvariant(word[0]) + word.Substring(1);
                return word;
            });
        }

        /// <summary>
        /// Relabels an already-interpolated string by the same substitution, for labels the
        /// rest of the game writes with the core attribute names.
        /// </summary>
        public static string SeenLabel(string label)
        {
            if (string.IsNullOrEmpty(label)) return label;
            var set = Progress.Current?.Stats;
            // With nothing renounced the label is returned unchanged, without any regex work.
            if (set == null || (!set.Has(Stat.RenounceStrength) && !set.Has(Stat.RenounceDexterity) && !set.Has(Stat.RenounceIntelligence))) return label;
            var core = new[] { Stat.AttrStrength, Stat.AttrDexterity, Stat.AttrIntelligence };

            // Strips every core name to test what the label is: if nothing was removed, no
            // attribute is named; if more than three letters remain, the label is treated as prose
            // and left alone.
            string full = label;
            foreach (var s in core) full = WholeWord(full, AttrName(s), "");
            int said = 0;
            // Example: "+5 " plus a core name leaves "+5 ", with no letters, and is relabelled; a
            // core name plus " damage" leaves six letters and is kept as is.
            foreach (char ch in full) if (char.IsLetter(ch)) said++;
            if (full == label || said > 3) return label;
            foreach (var s in core)
            {
                var now = Seen(s);
                if (now != s) label = WholeWord(label, AttrName(s), AttrName(now));
            }
            return label;
        }

        private static string AttrName(Stat s)
        {
            string core = AttrTerm(s);
            // The nominative form key is used, with the same English fallback as AttrForms.
            return L.Id("attr-form." + core + ".nom", AttrEnglish[core]);
        }

        /// <summary>Replaces a word only where it stands as a word, so no word in which it is spelled is torn apart.</summary>
        private static string WholeWord(string text, string word, string with) =>
            string.IsNullOrEmpty(word) ? text : Regex.Replace(text, @"(?<!\w)" + Regex.Escape(word) + @"(?!\w)", with.Replace("$", "$$"), RegexOptions.IgnoreCase);

        /// <summary>
        /// The affix as this set wants it said: its key and, for a stat source, the source
        /// stand in for a renounced core attribute.
        /// </summary>
        public static Mod Seen(Mod m)
        {
            // The key is always mapped; the source is mapped only for Stat and IncreasesOf
            // sources, and every other source keeps Source as is.
            m.Key = Seen(m.Key);
            if (m.From == AffixSource.Stat || m.From == AffixSource.IncreasesOf) m.Source = Seen(m.Source);
            return m;
        }

        /// <summary>
        /// Every attribute in one line: what a point of it grants, taken off the rows that grant it.
        /// </summary>
        public static string AttributeSummary(Stat stat)
        {
            var parts = new List<string>();
            if (stat == Stat.AttrFerocity || stat == Stat.AttrPrescience || stat == Stat.AttrAugury)
                return L.Id("ui.stats.attr-renounced", "Stands in place of the renounced attribute. Per point it gives what your Renunciation jewel gives.");
            foreach (var row in AttrGrants)
                if (row.attr == stat) parts.Add(Describe(row.damage, row.coef));
            // An attribute with no rows gets an empty string rather than an empty "Per point"
            // line.
            if (parts.Count == 0) return "";
            return string.Format(L.Id("ui.stats.attr-per-point", "Per point: {0}."), string.Join(", ", parts));
        }

        /// <summary>
        /// The effective attribute points a weapon of this type (or held item) feeds its skill,
        /// sharing <see cref="StatText.AttrsFor(Skills.SkillType,out Stat?,out Stat?)"/>'s mapping.
        /// </summary>
        public static float AttrPoints(Skills.SkillType t, StatSet s, ItemDrop.ItemData item = null)
        {
            // A null set counts as no points.
            if (s == null) return 0f;
            AttrsFor(item, t, out var a0, out var b0);
            // UnarmedMightSkill swaps unarmed's mapping for Strength alone.
            if (t == Skills.SkillType.Unarmed && s.Has(Stat.UnarmedMightSkill)) { a0 = Stat.AttrStrength; b0 = null; }
            // A skill with no mapped attribute yields 0, even when WeaponsHighestAttr is set
            // below.
            if (!a0.HasValue) return 0f;
            float Pts(Stat st)
            {
                float p = Points(s, st);
                if (st == Stat.AttrStrength && s.Has(Stat.MasteryAttrs1))
                    p *= Mathf.Max(0f, Tunables.Of("attrs.might-weapon"));
                return p;
            }
            if (s.Has(Stat.WeaponsHighestAttr))
                return Mathf.Max(Pts(Stat.AttrStrength), Mathf.Max(Pts(Stat.AttrDexterity), Pts(Stat.AttrIntelligence)));
            if (!b0.HasValue) return Pts(a0.Value);
            // Two attributes are averaged, for example Strength 40 and Intelligence 20 give 30,
            // while a single-attribute skill counts its points in full.
            return (Pts(a0.Value) + Pts(b0.Value)) * 0.5f;
        }

        /// <summary>The centre of a skill's damage: the base, raised by the attribute points on a curve.</summary>
        public static float SkillCenter(Skills.SkillType t, StatSet s, ItemDrop.ItemData item = null) =>
            SkillBase * (1f + AttrCoef * Mathf.Pow(Mathf.Max(0f, AttrPoints(t, s, item)) / 100f, AttrCurve));

        public static bool HasAttribute(Skills.SkillType t)
        {
            // Uses only the skill mapping, so neither a held sceptre nor UnarmedMightSkill affects
            // the answer.
            AttrsFor(t, out var a, out _);
            return a.HasValue;
        }

        /// <summary>
        /// The attack speed stat a skill's weapons gain, or null when it has none.
        /// </summary>
        public static Stat? SpeedFor(Skills.SkillType t)
        {
            // Skills not listed return null, so they gain no attack speed stat.
            switch (t)
            {
                case Skills.SkillType.Swords:    return Stat.Spd_Swords;
                case Skills.SkillType.Knives:    return Stat.Spd_Knives;
                case Skills.SkillType.Clubs:     return Stat.Spd_Clubs;
                case Skills.SkillType.Polearms:  return Stat.Spd_Polearms;
                case Skills.SkillType.Spears:    return Stat.Spd_Spears;
                case Skills.SkillType.Axes:      return Stat.Spd_Axes;
                case Skills.SkillType.Unarmed:   return Stat.Spd_Unarmed;
                case Skills.SkillType.Pickaxes:  return Stat.Spd_Pickaxes;
                default:                         return null;
            }
        }

        /// <summary>
        /// Leaves Src at its default, so PhraseFor matches such a phrase only against affixes whose
        /// From equals that default.
        /// </summary>
        private static Phrase P_(Stat s, string en, Form f = Form.Native, string cond = null, int sign = 0, bool shared = false, params Subject[] chips)
            => new Phrase { Stat = s, Chips = chips, Form = f, Cond = cond, Sign = sign, Shared = shared, En = en };

        /// <summary>
        /// Always shared, so PhraseFor skips it outside ClassContext; with sign 0 it matches either
        /// sign.
        /// </summary>
        private static Phrase PS(Stat s, AffixSource src, string en, Form f, string cond = null, params Subject[] chips)
            => new Phrase { Stat = s, Chips = chips, Form = f, Cond = cond, Shared = true, En = en, Src = src };

        /// <summary>
        /// Reduced to one gate when there is one: a compound gate has its own words, and a class
        /// phrase for it is never finer than "?".
        /// </summary>
        private static string CondOf(Mod m)
        {
            // No gate gives null, several give "?", an event gives "after:" plus the trigger, and
            // a state gives the condition's name; PhraseFor compares with string equality.
            if (m.Gates == null || m.Gates.Length == 0) return null;
            if (m.Gates.Length > 1) return "?";
            var g = m.Gates[0];
            return g.IsEvent ? "after:" + g.After : g.When.ToString();
        }

        private static Phrase PhraseFor(Mod m)
        {
            var s = m.Key;
            // A Native form is resolved through Attrs.NativeForm before matching, so a phrase
            // listing a specific form still matches an affix left Native.
            Form f = m.Form == Form.Native ? Attrs.NativeForm(s) : m.Form;
            // Null subjects count as an empty list.
            var chips = m.Overs ?? new Subject[0];
            string cond = CondOf(m);
            foreach (var p in ClassPhrases)
            {
                if (p.Stat != s) continue;
                if (p.Shared && !ClassContext) continue;
                if (p.Src != m.From) continue;
                // A phrase with Native form matches an affix of any form.
                if (p.Form != Form.Native && p.Form != f) continue;
                if (p.Cond != cond) continue;
                // A zero value has sign 0, so it never matches a phrase that requires a sign.
                if (p.Sign != 0 && Math.Sign(m.Value) != p.Sign) continue;
                var got = p.Chips ?? new Subject[0];
                // Chips are compared as a set: the lengths must agree and every phrase chip must
                // appear in the affix's subjects, in any order.
                if (got.Length != chips.Length) continue;
                if (got.Any(c => Array.IndexOf(chips, c) < 0)) continue;
                return p;
            }
            return null;
        }

        /// <summary>
        /// Rounds to two decimals and drops trailing zeros in invariant format: 1.256 gives "1.26"
        /// and 2.0 gives "2".
        /// </summary>
        private static string PhraseNum(float v) => Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);

        private static string ClassPhrase(Mod m, Func<string, string> paint)
        {
            var p = PhraseFor(m);
            // No matching phrase gives null, so callers can fall back to the ordinary wording.
            if (p == null) return null;
            // Painted "as the engine shows it": the colour belongs to the number, not to the
            // word around it.
            Func<string, string> pt = x => paint != null ? paint(x) : x;
            // Russian takes its own seconds unit; every other language gets the English word.
            bool ru = L.CurrentLanguage() == "russian";
            // The magnitude feeds every token; only {spct} and {sec} add a sign of their own.
            float a = Math.Abs(m.Value);
            string line = L.T(p.En);
            // Example for Value −0.15: {pct} "15%", {spct} "−15%", {num} "0.15", {mul} "×0.85",
            // {sec} "−0.15 seconds"; the unit stays outside the paint, and a magnitude of 1 reads
            // "second".
            line = line.Replace("{pct}", pt(PhraseNum(a * 100f) + "%"))
                       .Replace("{spct}", pt((m.Value >= 0f ? "+" : "−") + PhraseNum(a * 100f) + "%"))
                       .Replace("{num}", pt(PhraseNum(a)))
                       .Replace("{mul}", pt("×" + PhraseNum(1f + m.Value)))
                       .Replace("{sec}", pt((m.Value >= 0f ? "+" : "−") + PhraseNum(a)) + (ru ? " с" : Math.Abs(a - 1f) < 0.001f ? " second" : " seconds"));
            // A tunable number in the phrase takes the magnitude the affix rolled, at whatever the
            // tunables have it; the integer form is rounded to a whole number.
            line = KnobTokens.Replace(line, x => pt(PhraseNum(a * Tunables.Of(x.Groups[1].Value))));
            // Rounding is away from zero, so a magnitude of 0.5 against a tunable of 5 gives 2.5,
            // which becomes 3.
            line = IntKnobTokens.Replace(line, x => pt(PhraseNum(
                (float)Math.Round(a * Tunables.Of(x.Groups[1].Value), MidpointRounding.AwayFromZero))));
            return line;
        }

        /// <summary>
        /// Runs the full phrase match, so it agrees exactly with whether ClassPhrase returns a
        /// line.
        /// </summary>
        private static bool HasClassPhrase(Mod m) => PhraseFor(m) != null;
    }
}
