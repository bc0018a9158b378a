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
        // the part of a mod's line that follows its head: qualifiers, conditions and trailing words
        public static string DescribeTail(Mod m)
        {
            // Applies the same normalisation as DescribeModOwn, except for the gem, cooldown and
            // Seen steps, so the tail is read from the same shape of modifier that the head was
            // built from.
            m = Legacy(Spoken(Leech.Live(m)));
            // Class phrases are matched with the ClassPhrase test here as well, so a mod that
            // DescribeModOwn renders as one sentence never gets a duplicate tail.
            if (HasClassPhrase(m)) return "";   // a class phrase is a whole line with no separate tail
            string head; Mod rest;
            // The splitters run in the same order as in DescribeModOwn; the first that matches
            // decides the split, so reordering one chain without the other would pair a head with
            // a different split's tail.
            if (Leech.Line(m, null, out head, out rest)) return AffixSuffix(rest);
            if (PairSplit(m, null, out head, out rest)) return AffixSuffix(rest);
            if (CrossbowRecipeSplit(m, null, out head, out rest)) return AffixSuffix(rest);
            if (MechanicSplit(m, null, out head, out rest)) return AffixSuffix(rest);
            string treeHead = TreePhraseTail(m);
            if (treeHead != null) return treeHead;
            // Phantom strikes keep the PhantomStrike subject and any ailment over out of the
            // suffix, because the head names them.
            if (PhantomWord(m) != null) return AffixSuffix(m, Subject.PhantomStrike, AilmentOver(m));
            string conv = ConversionTail(m);
            if (conv != null) return conv;
            // Local item affixes suffix everything except Item and Attack.
            if (ItemAffixes.IsLocal(m)) return AffixSuffix(m, Subject.Item, Subject.Attack);
            if (InstantReload(m, out rest)) return AffixSuffix(rest);
            Subject savedFor = SavedResource(m);
            if (savedFor != Subject.None) return SavedTail(m, savedFor);
            // A gain row's tail is what GainFull puts after the head: the overs the head does not
            // name (damage types, thorns and FromAllDamage are spoken in the head).
            if (GainLine(m, null) != null)
            {
                rest = m;
                if (m.Overs != null)
                {
                    Subject[] left = Array.FindAll(m.Overs, o => SubjectGroups.Of(o) != SubjectGroup.DamageType && o != Subject.Thorns && o != Subject.FromAllDamage);
                    rest.Overs = left.Length != 0 ? left : null;
                }
                return AffixSuffix(rest);
            }
            Mod tail;
            if (ModuleSplit(m, null, out head, out tail)) return AffixSuffix(tail);
            Subject ail = AilmentOver(m);
            // The ailment and its same-group mates were folded into the head, so the suffix gets
            // neither of them.
            if (ail != Subject.None) return AffixSuffix(NoMates(m, ail), ail);
            Subject area = AreaOver(m), type = TypeOver(m);
            if (type != Subject.None || area != Subject.None) return AffixSuffix(NoMates(m, type), type, area);
            // No folding applied: the full suffix plus the trailing 'loot' word for bare
            // ExtraChance lines.
            return AffixSuffix(m) + Dangling(m);
        }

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

        // a gem bonus that does not apply on its current row is marked as such
        public static string DescribeMod(Mod m)
        {
            // The off-row test uses the mod's original Key and Overs, before DescribeModOwn strips
            // the gem scope.
            string line = DescribeModRaw(m);
            return PassiveTree.Gems.GemSystem.OffRow(m.Key, m.Overs) ? PassiveTree.Gems.GemSystem.MarkOff(line) : line;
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

        // a head that already ends in a full stop puts its conditions first ("When ...: restore ...")
        public static string Clause(string head, string tail)
        {
            // Trimming is only for the tests; when the tail is blank, the original tail is still
            // appended.
            string t = tail.Trim();
            if (t.Length == 0) return head + tail;
            // Tags are stripped only to test for the full stop; the head is returned with its tags
            // intact.
            string visible = System.Text.RegularExpressions.Regex.Replace(head, @"<[^>]+>", "").TrimEnd();
            if (!visible.EndsWith(".", StringComparison.Ordinal)) return head + tail;
            // Example: head 'Restore 10 health.' with tail ' when hit' gives 'When hit: restore 10
            // health.'
            return string.Format(L.Id("ui.stats.condition-first", "{0}: {1}"), UpperFirst(t), LowerFirst(head));
        }

        private static string UpperFirst(string s)
        {
            return CaseFirst(s, true);
        }

        private static string LowerFirst(string s)
        {
            return CaseFirst(s, false);
        }

        // cases the first letter after any leading tags; text starting with anything else stays as it is, and an acronym is not lowered
        private static string CaseFirst(string s, bool upper)
        {
            // Set between '<' and '>', so the letters of a tag name are never re-cased.
            bool tag = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<')
                {
                    tag = true;
                    continue;
                }
                if (tag)
                {
                    if (c == '>')
                    {
                        tag = false;
                    }
                    continue;
                }
                // The first visible character decides: a digit, sign or symbol leaves the whole
                // string unchanged.
                if (!char.IsLetter(c)) return s;
                if (!upper)
                {
                    // Scans the rest of the same word for its next letter; the scan stops at a
                    // space or a tag start.
                    int e = i + 1;
                    while (e < s.Length && !char.IsLetter(s[e]))
                    {
                        if (s[e] == ' ' || s[e] == '<') break;
                        e++;
                    }
                    // The next letter is uppercase, so the word is taken as an acronym and kept;
                    // 'HP regen' stays as it is, while 'Hit' becomes 'hit'.
                    if (e < s.Length && char.IsLetter(s[e]) && char.IsUpper(s[e])) return s;
                }
                // Only this one character changes case; single-letter words are always lowered.
                return s.Substring(0, i)
                    + (upper ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c)) + s.Substring(i + 1);
            }
            return s;
        }

        // the first over among damage types, weapons, grips and actions the sentence can fold into its head, skipping the area and any the stat's own name already says
        private static Subject TypeOver(Mod m)
        {
            if (m.Overs == null) return Subject.None;
            // Group order sets priority: a damage type wins over a weapon, grip or action whatever
            // its position in Overs.
            foreach (SubjectGroup g in new[] { SubjectGroup.DamageType, SubjectGroup.Weapon, SubjectGroup.Grip, SubjectGroup.Action })
            {
                foreach (Subject o in m.Overs)
                {
                    // Subjects without an adjective can't be folded into a head, so they are
                    // skipped and left for the suffix.
                    if (o != Subject.Area && !SubjectInStatName(m.Key, o) && SubjectGroups.Of(o) == g && SubjectText.Adjective(o).Length > 0) return o;
                }
            }
            return Subject.None;
        }

        private static string PaintWord(Subject s, string w)
        {
            // With no PaintSubject delegate set, words are returned unpainted.
            if (PaintSubject == null) return w;
            return PaintSubject(s, w);
        }

        private static string Attach(Subject s, string adjective, string word)
        {
            // The pattern's '{0}' slot marks where the word goes; the text around the slot is
            // attached around the word.
            string pattern = SubjectText.OfPattern(s);
            int slot = pattern.IndexOf("{0}", StringComparison.Ordinal);
            //no slot: the adjective goes in front of the word unless the word already starts with it
            if (slot < 0)
            {
                // Avoids doubling: 'Fire' attached to 'Fire Damage' leaves 'Fire Damage'.
                if (word.StartsWith(adjective + " ", StringComparison.OrdinalIgnoreCase) || string.Equals(word, adjective, StringComparison.OrdinalIgnoreCase)) return word;
                return Join(PaintWord(s, Wiki.Wrap(s, adjective)), word);
            }
            // The slot is three characters long, so the text after it starts at slot + 3.
            string before = pattern.Substring(0, slot).Trim(), after = pattern.Substring(slot + 3).Trim();
            string bare = System.Text.RegularExpressions.Regex.Replace(word, @"<[^>]+>", "");
            string desired = (before + " " + after).Trim();
            // The comparison strips tags from the word so that wrapped text still matches; an
            // empty pattern text never counts as present.
            if (desired.Length > 0 && bare.IndexOf(desired, StringComparison.OrdinalIgnoreCase) >= 0) return word; //the word already says the pattern's text
            // Example: pattern '{0} with Spears' on 'Hit Damage' gives 'Hit Damage with Spears',
            // with the attached text wrapped and painted.
            return ((before.Length > 0 ? PaintWord(s, Wiki.Wrap(s, before)) + " " : "") + word + (after.Length > 0 ? " " + PaintWord(s, Wiki.Wrap(s, after)) : "")).Trim();
        }

        private static Subject[] Mates(Mod m, Subject head)
        {
            // Folding needs at least two subjects; an unset head or the area never takes mates.
            if (head == Subject.None || head == Subject.Area || m.Overs == null || m.Overs.Length < 2) return new Subject[0];
            SubjectGroup g = SubjectGroups.Of(head);
            // Grip and target subjects are never listed together.
            if (g == SubjectGroup.Grip || g == SubjectGroup.Target) return new Subject[0];
            // Mates use the same filters as TypeOver: same group, not Area, not named in the stat,
            // and having an adjective.
            Subject[] mates = Array.FindAll(m.Overs, o => o != head && o != Subject.Area && SubjectGroups.Of(o) == g && !SubjectInStatName(m.Key, o) && SubjectText.Adjective(o).Length > 0);
            if (mates.Length == 0) return mates;
            int n = 0;
            // all is the head followed by its mates, so the pattern check covers every subject
            // that would be listed.
            var all = new Subject[mates.Length + 1];
            all[0] = head; Array.Copy(mates, 0, all, 1, mates.Length);
            foreach (Subject s in all)
            {
                string p = SubjectText.OfPattern(s);
                int at = p.IndexOf("{0}", StringComparison.Ordinal);
                if (at < 0) continue;
                if (p.Substring(0, at).Trim().Length > 0) return new Subject[0]; //text before the slot breaks the list
                n++;
            }
            if (n != 0 && n != mates.Length + 1) return new Subject[0]; //no mixed lists: either every subject has a slotted pattern or none has
            return mates;
        }

        // the folded group does not ride the line a second time as a suffix
        private static Mod NoMates(Mod m, Subject head)
        {
            // The head itself stays in Overs; callers pass it to AffixSuffix separately.
            Subject[] mates = Mates(m, head);
            if (mates.Length == 0) return m;
            Subject[] rest = Array.FindAll(m.Overs, o => Array.IndexOf(mates, o) < 0);
            // Overs becomes null rather than empty when nothing is left.
            m.Overs = rest.Length > 0 ? rest : null;
            return m;
        }

        // several subjects of one group as one list ('A, B and C'): slotted patterns follow the word, plain adjectives lead it
        private static string AttachAll(Subject head, Subject[] mates, string word)
        {
            var all = new Subject[mates.Length + 1];
            all[0] = head; Array.Copy(mates, 0, all, 1, mates.Length);
            var parts = new System.Collections.Generic.List<string>();
            // Set when a subject has a slotted pattern; Mates admits lists that are either all
            // slotted or all plain, so the first slotted subject sets it for the whole list.
            bool adjective = false;
            foreach (Subject s in all)
            {
                string pattern = SubjectText.OfPattern(s);
                int at = pattern.IndexOf("{0}", StringComparison.Ordinal);
                // For a slotted pattern only the text after the slot is kept, because the word is
                // written once in front of the whole list.
                if (at >= 0) { adjective = true; parts.Add(Wiki.Wrap(s, pattern.Substring(at + 3).Trim())); continue; }
                parts.Add(Wiki.Wrap(s, SubjectText.Adjective(s)));
            }
            // Two parts give 'A and B', and three give 'A, B and C'; callers always pass at least
            // one mate.
            string list = string.Join(", ", parts.GetRange(0, parts.Count - 1).ToArray())
                + " " + L.Id("ui.stats.and", "and") + " " + parts[parts.Count - 1];
            return adjective
                ? word + " " + list
                : string.Format(L.Id("ui.stats.adj-noun", "{0} {1}"), list, word);
        }

        private static string Join(string adj, string gen)
        {
            if (string.IsNullOrEmpty(adj)) return gen;
            if (string.IsNullOrEmpty(gen)) return adj;
            string[] a = adj.Split(' '), g = gen.Split(' ');
            // Removes tags so that a wrapped word compares equal to its plain form.
            string Visible(string t)
            {
                var clean = new System.Text.StringBuilder(t.Length);
                bool inTag = false;
                foreach (char ch in t)
                {
                    if (ch == '<') { inTag = true; continue; }
                    if (ch == '>') { inTag = false; continue; }
                    if (!inTag) clean.Append(ch);
                }
                return clean.ToString();
            }
            int shared = 0;
            for (int k = Math.Min(a.Length, g.Length); k > 0 && shared == 0; k--)
            {
                int j = 0;
                while (j < k && string.Equals(Visible(a[a.Length - k + j]), Visible(g[j]), StringComparison.OrdinalIgnoreCase)) j++;
                if (j == k) shared = k;
            }
            // The whole adjective was already inside the noun, so the noun alone is returned.
            if (shared >= a.Length) return gen;
            return string.Format(L.Id("ui.stats.adj-noun", "{0} {1}"), string.Join(" ", a, 0, a.Length - shared), gen); //words the adjective ends with and the noun starts with are said once
        }

        private static Subject AreaOver(Mod m)
        {
            if (m.Overs == null) return Subject.None;
            // Returns Subject.Area or None; AdjectiveLine and AffixSuffix take it separately from
            // the type subject.
            foreach (Subject s in m.Overs) if (s == Subject.Area) return s;
            return Subject.None;
        }

        private static bool AilmentWord(Subject o)
        {
            switch (SubjectGroups.Of(o))
            {
                case SubjectGroup.Ailment: case SubjectGroup.Stagger: case SubjectGroup.Immobilize: return true;
            }
            // Depends on the declared order of Subject: every value between Poisoning and
            // WithUnarmed counts, so reordering the enum changes this set.
            return o == Subject.Curse || (o >= Subject.Poisoning && o <= Subject.WithUnarmed); //curses and this range of subjects count as ailments outside the ailment groups
        }

        // the ailment subject an ailment stat names; for Limit any subject with an adjective counts
        private static Subject AilmentOver(Mod m)
        {
            Stat c = Attrs.Canon(m.Key);
            // Only stats listed in ailmentShort have an ailment over; any other stat returns None
            // here.
            if (!ailmentShort.ContainsKey(c) || m.Overs == null) return Subject.None;
            foreach (Subject o in m.Overs)
            {
                if (SubjectText.Adjective(o).Length == 0) continue;
                // The first qualifying subject in Overs order wins; for Limit the ailment group is
                // not checked.
                if (c == Stat.Limit || SubjectGroups.Of(o) == SubjectGroup.Ailment || SubjectGroups.Of(o) == SubjectGroup.Stagger || SubjectGroups.Of(o) == SubjectGroup.Immobilize) return o;
            }
            return Subject.None;
        }

        private static string ShortGen(Mod m)
        {
            Stat c = Attrs.Canon(m.Key);
            // The checks run in order and the first match supplies the noun.
            if (c == Stat.CostPct) return CostResourceName(m); //the resource is what the player wants named
            if (c == Stat.AilmentDamagePct && m.Overs != null && Array.Exists(m.Overs, o => NoDamage.Contains(o))) return L.Id("ailment.short.effect", "effect"); //these ailments deal no damage, so their scaling reads as effect
            if (c == Stat.AilmentDamagePct && m.Overs != null && Array.IndexOf(m.Overs, Subject.Poisoning) >= 0) return L.Id("ailment.short.damage-over-time", "damage over time"); //poison damage is damage over time, never a direct hit
            // Build-up reads as 'chance' only when bleeding or poisoning is the sole ailment
            // present; any other ailment subject falls through to the short name.
            if (c == Stat.AilmentBuildPct && m.Overs != null && (Array.IndexOf(m.Overs, Subject.Bleeding) >= 0 || Array.IndexOf(m.Overs, Subject.Poisoning) >= 0)
                && !Array.Exists(m.Overs, o => o != Subject.Bleeding && o != Subject.Poisoning && SubjectGroups.Of(o) == SubjectGroup.Ailment))
                return Wiki.Wrap("build-up", L.Id("ailment.short.chance", "chance")); //for bleeding/poison the build up is the ailment chance
            // An effect stat with no ailment-like subject has nothing to qualify it, so it takes
            // the fallback name.
            if (c == Stat.AilmentEffectPct && !Array.Exists(m.Overs ?? new Subject[0], AilmentWord)) return FallbackName(c);
            // Only AilmentBuildPct gets the build-up wiki link; other short names are wrapped with
            // a null link.
            if (ailmentShort.TryGetValue(c, out string s)) return Wiki.Wrap(c == Stat.AilmentBuildPct ? "build-up" : null, L.Id("ailment.short." + c.ToString(), s));
            AttrNames.Names attr = AttrNames.Of(c);
            if (attr != null) return L.Id("attr." + c.ToString() + ".gen", attr.Gen);
            return FallbackName(c);
        }

        // a cost with a magic subject reads as stamina and eitr, anything else as stamina
        private static string CostResourceName(Mod m)
        {
            // The first magic subject found decides; a null Overs is treated as empty.
            foreach (Subject o in m.Overs ?? new Subject[0])
                switch (o)
                {
                    case Subject.Cast: case Subject.Magical: case Subject.Staves: case Subject.ElementalMagic: case Subject.BloodMagic:
                    case Subject.Scepters: case Subject.Spell: return L.Id("ui.stats.stamina-and-eitr-cost", "stamina and eitr cost");
                }
            return L.Id("ui.stats.stamina-cost", "stamina cost");
        }

        private static string AdjectiveLine(Mod m, Subject over, string gen, Func<string, string> paint = null)
        {
            // The overload with no extra first subject.
            return AdjectiveLine(m, Subject.None, over, gen, paint);
        }

        // 'Increased Hit Damage with Spears', 'Ignite Chance against Enemies'; first is an optional further subject attached after over, None when unused
        private static string AdjectiveLine(Mod m, Subject first, Subject over, string gen, Func<string, string> paint = null)
        {
            string target = gen;
            Subject[] mates = Mates(m, over);
            // A group of mates becomes one list; otherwise a single over is attached through its
            // adjective or pattern.
            if (mates.Length > 0) target = AttachAll(over, mates, target);
            else if (over != Subject.None) { string a = SubjectText.Adjective(over); target = Attach(over, a, target); }
            // The first subject is attached after the over, so it ends up outermost around the
            // word.
            if (first != Subject.None) { string a = SubjectText.Adjective(first); target = Attach(first, a, target); }
            Stat c = Attrs.Canon(m.Key);
            // Form None takes the stat's shown form from Shown.
            Form shown = m.Form == Form.Native ? Shown(c) : m.Form;
            Func<string, string> paintFn = paint ?? (x => x);
            float val = I.TryGetValue(c, out Info fi) && fi.Invert ? -m.Value : m.Value; //inverted stats show the opposite sign
            // More shows the multiplier 1 + val: 0.25 gives ×1.25, and -0.2 gives ×0.8.
            if (shown == Form.More) return string.Format(L.Id("ui.stats.text", "{0} {1}"), paintFn("×" + (1 + val).ToString("0.##", L.Numbers)), target);
            // The sign chooses 'increased' or 'reduced', and only the magnitude is passed to Num.
            if (shown == Form.Inc) return string.Format(val >= 0 ? L.Id("stat.fmt.increased", "{0} increased {1}") : L.Id("stat.fmt.reduced", "{0} reduced {1}"), paintFn(Num(Math.Abs(val), true)), target);
            bool pct = Attrs.Unit(c) == AttrUnit.Percent;
            AttrNames.Names attr = AttrNames.Of(c);
            // A stat's own unit is appended after the figure unless that unit is '%'.
            string u = attr != null && attr.Unit != null && attr.Unit != "%" ? " " + L.Id("attr." + c.ToString() + ".unit", attr.Unit) : "";
            return string.Format(L.Id("ui.stats.text", "{0} {1}"), paintFn((val >= 0 ? "+" : "−") + Num(Math.Abs(val), pct) + u), target);
        }

        private static string ModuleLine(Mod m)
        {
            string head; Mod rest;
            // Returns null when ModuleSplit does not apply, so DescribeModOwn moves on to its next
            // branch.
            return ModuleSplit(m, null, out head, out rest) ? head + AffixSuffix(rest) : null;
        }

        // a module stat's head built from its matching subjects ('Armour with Shields'); for a tail mechanic the subjects follow the figure joined by 'or'. rest keeps the subjects the head did not use
        private static bool ModuleSplit(Mod m, Func<string, string> paint, out string head, out Mod rest)
        {
            head = null; rest = m;
            Stat c = Attrs.Canon(m.Key);
            // Checked before RecipientTransfer, which reads Overs.Length.
            if (m.Overs == null || m.Overs.Length == 0) return false;
            // a transfer to a recipient is a line of its own, its subjects do not ride the tail
            if (RecipientTransfer(m, paint, out head)) { rest.Overs = null; return true; }
            // Tail mode applies when the stat is a tail mechanic or any of its subjects has a tail
            // word.
            bool tail = LegacyModules.TailMechanic(c) || Array.Exists(m.Overs, o => LegacyModules.HasTail(c, o));
            if (!tail && !LegacyModules.HeadGen.ContainsKey(c)) return false;
            var matched = new System.Collections.Generic.List<Subject>();
            var parts = new System.Collections.Generic.List<string>();
            foreach (Subject o in m.Overs)
            {
                string word = tail ? LegacyModules.Tail(c, o) : LegacyModules.Head(c, o);
                // Once a subject matches, only later subjects of the same group can join, so one
                // head never mixes groups.
                if (word != null && (matched.Count <= 0 || SubjectGroups.Of(matched[0]) == SubjectGroups.Of(o)))
                { matched.Add(o); parts.Add(Wiki.Wrap(o, word)); }
            }
            if (matched.Count == 0) return false;
            var leftover = new System.Collections.Generic.List<Subject>();
            foreach (Subject o in m.Overs)
                if (!matched.Contains(o)) leftover.Add(o);
            // Leftover subjects keep their Overs order and become the suffix; null when all were
            // used.
            rest.Overs = leftover.Count > 0 ? leftover.ToArray() : null;
            if (tail)
            {
                // Tail form: the figure and then the options joined by 'or', such as 'N A or B'.
                string option = parts.Count == 1 ? parts[0] : string.Join(" " + L.Id("ui.stats.or", "or") + " ", parts);
                if (paint == null)
                {
                    head = DescribeForm(m.Key, m.Value, m.Form) + " " + option;
                }
                else
                {
                    // The copy carries no subjects, source or gates, so the painted DescribeHead
                    // yields only the figure and the matched words are not said twice.
                    Mod bare = m;
                    bare.Overs = null;
                    bare.From = AffixSource.None;
                    bare.Gates = null;
                    head = DescribeHead(bare, paint) + " " + option;
                }
                return true;
            }
            // Head form: the matched words listed as 'A, B and C' in front of the module noun.
            string cond = parts.Count == 1 ? parts[0] : string.Join(", ", parts.GetRange(0, parts.Count - 1)) + " " + L.Id("ui.stats.and", "and") + " " + parts[parts.Count - 1];
            if (matched.Count == 1 && LegacyModules.LegacyFor(c, matched[0], out Stat legacy) && WordUntranslated(c, matched[0])
                && L.TryId("attr." + legacy.ToString() + ".gen", out string genId) && !string.IsNullOrEmpty(genId))
            {
                // a single chip with a legacy stat reads as that stat's own line; only on untranslated languages, so a proper per-language module head is never shadowed
                head = WordLine(m, Wiki.Wrap(matched[0], genId), paint);
                return true;
            }
            // Example: one matched word 'Shields' with a HeadGen noun 'Armour' gives a WordLine of
            // 'Shields Armour', passed through the adj-noun format.
            head = WordLine(m, string.Format(L.Id("ui.stats.adj-noun", "{0} {1}"), cond, L.Id("module." + c.ToString(), LegacyModules.HeadGen[c])), paint);
            return true;
        }

        // a known stat and subject pair reads as its own phrase; rest keeps the subjects the phrase did not use
        private static bool PairSplit(Mod m, Func<string, string> paint, out string head, out Mod rest)
        {
            head = null; rest = m;
            LegacyModules.PairPhrase p = LegacyModules.Match(Attrs.Canon(m.Key), m.Overs);
            if (p == null) return false;
            // A value of 0.999 or more counts as certain and selects the sure wording.
            bool sure = p.SureEn != null && m.Value >= 0.999f;
            string pt = LegacyModules.Template(p);
            // Template priority: sure wording, then the flat wording for Flat mods, then the
            // default template.
            if (sure) pt = L.Id(p.Key + ".sure", p.SureEn);
            else if (m.Form == Form.Flat && p.FlatEn != null) pt = L.Id(p.Key + ".flat", p.FlatEn);
            // With a {c} slot only the subject's adjective is linked; otherwise the whole template
            // is wrapped.
            if (pt.Contains("{c}")) pt = pt.Replace("{c}", Wiki.Wrap(p.Own, SubjectText.Adjective(p.Own)));
            else pt = p.Wiki != null ? Wiki.Wrap(p.Wiki, pt) : Wiki.Wrap(p.Own, pt);
            if (pt.Contains("{0}"))
            {
                // Bare pairs show the unsigned magnitude; others get the signed figure from
                // PairNumber.
                head = pt.Replace("{0}", p.Bare ? (paint ?? (x => x))(Num(Math.Abs(m.Value), true)) : PairNumber(m, paint));
            }
            else if (sure || IsFlag(Attrs.Canon(m.Key))) head = pt;
            else head = WordLine(m, pt, paint);
            // Only the subjects the phrase consumed are removed from the suffix.
            Subject[] keep = Array.FindAll(m.Overs, o => Array.IndexOf(p.Chips, o) < 0);
            rest.Overs = keep.Length > 0 ? keep : null;
            return true;
        }

        private static string PairNumber(Mod m, Func<string, string> paint)
        {
            Stat c = Attrs.Canon(m.Key);
            Form shown = m.Form == Form.Native ? Shown(c) : m.Form;
            if (shown == Form.More) return WordLine(m, "\u0001", paint).Replace("\u0001", "").Trim(); //×N form
            Func<string, string> paintFn = paint ?? (x => x);
            float val = I.TryGetValue(c, out Info fi) && fi.Invert ? -m.Value : m.Value;
            // Unlike WordLine, there is no Flat metre note here; the percent test uses only the
            // stat's unit.
            return paintFn((val >= 0 ? "+" : "−") + Num(Math.Abs(val), Attrs.Unit(c) == AttrUnit.Percent));
        }

        // a share of some damage passed on to a recipient, as one sentence naming the damage and, by its key, the recipient
        private static bool RecipientTransfer(Mod m, Func<string, string> paint, out string line)
        {
            line = null;
            // Only flat figures with one or two subjects qualify.
            if (Attrs.Canon(m.Key) != Stat.ModifierTransferPct || m.Overs.Length > 2 || m.Form == Form.Inc || m.Form == Form.More) return false;
            int what = Array.FindIndex(m.Overs, o => Array.IndexOf(TransferWhat, o) >= 0);
            if (what < 0) return false;
            // A lone subject is the damage itself, and the recipient defaults to LinkedAlly; with
            // two subjects, the recipient is the other of the pair.
            Subject whoChip = m.Overs.Length == 1 ? Subject.LinkedAlly : m.Overs[1 - what];
            int who = Array.FindIndex(TransferWho, w => w.who == whoChip);
            if (who < 0) return false;
            Func<string, string> paintFn = paint ?? (x => x);
            string val = paintFn(Num(Math.Abs(m.Value), true));
            // The recipient's key suffix picks the format, and the damage subject is linked and
            // spelled out.
            line = string.Format(L.Id("stat.ModifierTransferPct.to-" + TransferWho[who].Item2, TransferWho[who].Item3), val, Wiki.Wrap(m.Overs[what], SubjectText.Say(m.Overs[what])));
            return true;
        }

        private static bool WordUntranslated(Stat mech, Subject chip)
        {
            string def = LegacyModules.HeadSource(mech, chip);
            // No default head word, or raw mode, never counts as untranslated.
            if (def == null || L.Raw) return false;
            // True only when the language is not english and the module key returns exactly the
            // default text.
            return L.CurrentLanguage() != "english"
                && L.Id("module." + mech.ToString() + "." + chip.ToString(), def) == def;
        }

        // the figure in the stat's form followed by the given word: '×N word', 'N increased word', '+N word'
        private static string WordLine(Mod m, string word, Func<string, string> paint = null)
        {
            Stat c = Attrs.Canon(m.Key);
            Func<string, string> paintFn = paint ?? (x => x);
            Form shown = m.Form == Form.Native ? Shown(c) : m.Form;
            // Inverted stats show the opposite sign, as in AdjectiveLine.
            float val = I.TryGetValue(c, out Info fi) && fi.Invert ? -m.Value : m.Value;
            if (shown == Form.More) return string.Format(L.Id("ui.stats.text", "{0} {1}"), paintFn("×" + (1 + val).ToString("0.##", L.Numbers)), word);
            if (shown == Form.Inc) return string.Format(val >= 0 ? L.Id("stat.fmt.increased", "{0} increased {1}") : L.Id("stat.fmt.reduced", "{0} reduced {1}"), paintFn(Num(Math.Abs(val), true)), word);
            // An explicit Flat on a stat whose native form is not Flat prints a plain number with
            // no percent.
            bool flat = m.Form == Form.Flat && Attrs.NativeForm(c) != Form.Flat; //flat only where the stat's own figure is not itself flat
            bool pct = !flat && Attrs.Unit(c) == AttrUnit.Percent;
            // Example: a Flat RangePct of 0.5 prints '+' and Num(0.5, false) followed by ' m'.
            string mNote = flat && c == Stat.RangePct ? " " + L.Id("ui.stats.metres", "m") : ""; //reach bonuses read in metres on the explicit Flat read
            return string.Format(L.Id("ui.stats.text", "{0} {1}"), paintFn((val >= 0 ? "+" : "−") + Num(Math.Abs(val), pct) + mNote), word);
        }

        private static string Dangling(Mod m) //loose-end word after the number, loot on spoils lines
        {
            // Only a bare ExtraChance line, with no subjects, gets the trailing word.
            if (Attrs.Canon(m.Key) != Stat.ExtraChance || (m.Overs != null && m.Overs.Length > 0)) return "";
            return " " + L.Id("ui.stats.loot", "loot");
        }

        // a module stat's line with its head tinted good or bad by whether the mod helps
        public static string ModuleRich(Mod m, string good, string bad)
        {
            Stat c = Attrs.Canon(m.Key);
            // Returns null unless the stat has an Info entry and a module split exists; the
            // split's outputs are not used beyond this check.
            if (!I.TryGetValue(c, out Info rich) || !ModuleSplit(m, null, out string head, out Mod rest))
                return null;
            // OnBearer is checked with the raw key, while the Helps(stat, value) fallback uses the
            // canonical stat.
            bool ok = OnBearer.Contains(m.Key) ? Helps(m) : Helps(c, m.Value);
            string col = ok ? good : bad;
            // Only the figure inside the head is wrapped in the chosen colour; the tail comes from
            // DescribeTail, and Clause may put it first.
            string line = Clause(DescribeHead(m, x => "<color=" + col + ">" + x + "</color>"), DescribeTail(m));
            return line;
        }
    }
}
