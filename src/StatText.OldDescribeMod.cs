using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PassiveTree
{
    /// <summary>
    /// Builds tooltip text for stat lines: the dispatcher, the module
    /// splitters, the named pairs and the adjective wordings.
    /// </summary>
    public static partial class StatText
    {
        // DescribeMod: the dispatcher in table 1's wording - form,
        // family, exceptions then the remaining grip clauses in priority
        // order, each product nested (DESIGN.md part 8). Chips fold on a
        // * line only when the row names a grip (footnote 1); the
        // compound grips' mechanical chips - Pierce, Splash, Ricochet -
        // keep their own lines everywhere (part 9).
        public static string DescribeMod(Mod m)
        {
            // The wrappers run inside out: SkillCooldown.Live first, then Spoken, then Legacy, so
            // every branch below sees the row after all three rewrites.
            m = Legacy(Spoken(SkillCooldown.Live(m)));
            // A pair whose gears are already on the double go with a bare
            // Requires: the point screen carries the lit gear in a mark line.
            if (PairSplit(m, null, out string bpHead, out Mod bpRest))
                return bpHead + AffixSuffix(bpRest);
            // A split crossbow recipe folds its Requires into a mark line:
            // the held pair speaks for the gear.
            if (CrossbowRecipeSplit(m, null, out string xbHead, out Mod xbRest))
                return xbHead + AffixSuffix(xbRest);
            // A mechanic overlay folds the same way: the two-handed banner's
            // one-hand prices read as labour lines.
            if (MechanicSplit(m, null, out string tmHead, out Mod tmRest))
                return tmHead + AffixSuffix(tmRest);
            // A tree phrase takes the whole row: its tail is built from the same Mod, not from a
            // copy with chips removed.
            string th = TreePhraseHead(m, null);
            if (th != null) return th + TreePhraseTail(m);
            // Phantom strike: one untranslatable chip shows its own name as an
            // adjective in front - "your phantom strikes double".
            string phantomWord = PhantomWord(m);
            // Only a non-null word takes this branch; the line uses no first adjective and names
            // the PhantomStrike subject in the suffix.
            if (phantomWord != null)
                return AdjectiveLine(m, Subject.None, phantomWord, null) + AffixSuffix(m, Subject.PhantomStrike, AilmentOver(m));
            // DESIGN.md's ONE EXCEPTION: the splash STAT (a total headed
            // by a chip, numberless) reads "Deal X" - damage to enemies,
            // never "healing".
            if (m.Key == Stat.SplashDamagePct && (m.Form == 0 || m.Form == Form.Flat))
                return Wiki.Wrap("hit-splash", string.Format(
                    L.Id("stat.SplashDamagePct.fmt", "Deal {0} of hit damage to nearby enemies"),
                    Num(m.Value, true))) + AffixSuffix(m);
            // DESIGN.md's ONE OTHER EXCEPTION: at value -1 the pair
            // "critical chance" // "critical damage" reads a config bug, and
            // the shipped authoring writes minus one exactly there. The
            // line states the truth instead: no bonus, multiplier stays
            // base: a path that trades chance for bonus does mean this.
            if (Attrs.Canon(m.Key) == Stat.CritDamagePct
                && m.From == AffixSource.CriticalChanceFocus && m.Value <= -0.999f)
                return Wiki.Wrap("crit", string.Format(
                    L.Id("ui.stats.crit-focus-no-bonus", "Critical strikes get no critical damage bonus: the multiplier stays {0}"),
                    Num(1.5f, true)));
            // DESIGN.md's OTHER ONE EXCEPTION: the bare-restore among the
            // missing-HP trinity reads on the taken of the verb, and only
            // on the Restore kind - the swing-only and take-regen
            // siblings read in the template mould below. The row's own
            // HP head is dissolved: the verb already says Restore.
            if (m.Key == Stat.Restore
                && m.From == AffixSource.MissingHealth)
            {
                // Mod is copied by value here, so clearing From on the copy leaves m as it was for
                // the number below.
                Mod mrest = m;
                mrest.From = AffixSource.None;
                // The percentage is Value over Per, with Per clamped to at least 0.0001 so a zero
                // Per cannot divide by zero: Value 0.1 and Per 0.5 read "Restore 20% of missing
                // health".
                return Wiki.Wrap("missing-health", string.Format(
                    L.Id("ui.stats.restore-missing-health", "Restore {0}% of missing health"),
                    Num(100f * m.Value / UnityEngine.Mathf.Max(0.0001f, m.Per), false))) + AffixSuffix(mrest, Subject.OfHealth);
            }
            // Instant reload reads bow-reload, not reload, so the line is
            // exactly half of what the unit measures.
            if (InstantReload(m, out Mod rlRest))
                return InstantReloadHead(m, null) + AffixSuffix(rlRest);
            // A save row names its refund at the end: "you recover" is
            // the mechanic. Every other Restore stays in the table.
            Subject savedRes = SavedResource(m);
            // A zero Subject means no saved resource, so the row goes on to the later branches.
            if (savedRes != 0) return RefundHead(m, savedRes, null) + SavedTail(m, savedRes);
            if (Attrs.Canon(m.Key) == Stat.Restore)
            {
                Subject shown = Subject.None;
                // The first Over of the Resource group names the line; a null Overs is treated as
                // empty.
                foreach (Subject o in m.Overs ?? new Subject[0])
                    if (SubjectGroups.Of(o) == SubjectGroup.Resource) { shown = o; break; }
                if (shown != 0)
                {
                    // The minus is the typographic sign U+2212, not a hyphen, the same as in the
                    // other signed numbers in this file.
                    string num = (m.Value >= 0f ? "+" : "−") + Num(Math.Abs(m.Value), false);
                    return string.Format(L.Id("ui.stats.text", "{0} {1}"), num, SubjectText.Say(shown)) + AffixSuffix(m, shown);
                }
            }
            // Cost/Removal/Conversion/Ailment lines (parts 3, 9):
            // grammar-forced precursors to the table, before the family
            // and named-pair lookups (CostsMore prices are pairs too).
            if (Attrs.Canon(m.Key) == Stat.Conversion)
            {
                string conv = ConversionLine(m);
                // A conversion row that ConversionLine cannot word falls through to the later
                // branches instead of returning null.
                if (conv != null) return conv;
            }
            // Gain/Loss (part 3.6): the wording of the Canon key's family
            // keyed by the intensity; a bare proc ALONE says just the
            // event, the sibling's intensity absent ("kills count twice",
            // piercing duration).
            string ivh = GainFull(m, null);
            if (ivh != null) return ivh;
            // Module wording: a conditioned stat word leads the line.
            string evh = ModuleLine(m);
            if (evh != null) return evh;
            // This line needs both Piercing and Bleeding among the Overs; the share comes from the
            // tunable at run time, not from the row's value.
            if (Attrs.Canon(m.Key) == Stat.AilmentSource
                && m.Overs != null && Array.IndexOf(m.Overs, Subject.Piercing) >= 0
                && Array.IndexOf(m.Overs, Subject.Bleeding) >= 0)
                return string.Format(
                    L.Id("stat.AilmentSource.pierce-bleed", "Piercing damage can also inflict bleeding; the wound counts {0} of it"),
                    Num(Tunables.Of("ailment.bleeding.pierce-share"), true));
            if (I.TryGetValue(Attrs.Canon(m.Key), out Info fInfo)
                && fInfo.Flag && m.AnyOver)
            {
                // A gated '?' row: each grip gets its own sentence - the
                // flag wording has no chip case, and the tooltip does
                // (DESIGN.md, spec 4.2).
                bool named = FlagNamed.TryGetValue(Attrs.Canon(m.Key), out Subject[] covered);
                // A flag stat with a named chip list always takes the flag sentence; without one,
                // it does so only when no Over is a damage type, ailment, stagger or immobilize
                // chip. Those rows go on to the adjective lines.
                if (named || !Array.Exists(m.Overs, o => SubjectGroups.Of(o) == SubjectGroup.DamageType
                    || SubjectGroups.Of(o) == SubjectGroup.Ailment
                    || SubjectGroups.Of(o) == SubjectGroup.Stagger
                    || SubjectGroups.Of(o) == SubjectGroup.Immobilize))
                {
                    Mod flagRest = m;
                    if (named)
                        flagRest.Overs = Array.FindAll(m.Overs, o => Array.IndexOf(covered, o) < 0) is Subject[] rest && rest.Length > 0 ? rest : null;
                    return Clause(DescribeForm(m.Key, m.Value, m.Form), AffixSuffix(flagRest) + Dangling(flagRest));
                }
            }
            // Adjective-first lines (parts 1, 2): single stat each
            // (one Over per Mod, despite the array shape), grip || +-.
            // AilmentSource is the exception - it stays bare, grip in *.
            Subject key = AilmentOver(m);
            // An ailment chip outranks a type or area chip: a row with both leads with the
            // ailment.
            if (key != 0)
                return AdjectiveLine(m, key, ShortGen(m)) + AffixSuffix(NoMates(m, key), key);
            Subject area = AreaOver(m);
            Subject type = TypeOver(m);
            if (type != 0 || area != 0)
                return AdjectiveLine(m, area, type, ShortGen(m)) + AffixSuffix(NoMates(m, type), type, area);
            // This is the last resort: the plain form wording with the full suffix and, for
            // ExtraChance rows with no Overs, the trailing "loot".
            return Clause(DescribeForm(m.Key, m.Value, m.Form), AffixSuffix(m) + Dangling(m));
        }

        // Head and tail: a head that ends in a period lets the tail lead,
        // the head follows it; otherwise the tail is appended. Strips
        // bbcode when testing the head's end.
        public static string Clause(string head, string tail)
        {
            string t = tail.Trim();
            // A blank tail is appended untouched, so any whitespace it holds is kept.
            if (t.Length == 0) return head + tail;
            // Tags are stripped only to test the final character; the output keeps the head's
            // markup.
            string bare = System.Text.RegularExpressions.Regex.Replace(head, "<[^>]+>", "")
                .TrimEnd();
            if (!bare.EndsWith(".", StringComparison.Ordinal))
                return head + tail;
            // When the head ends in a period, the tail leads, capitalised, and the head follows it
            // lower-cased after the condition-first separator.
            return string.Format(L.Id("ui.stats.condition-first", "{0}: {1}"), UpperFirst(t), LowerFirst(head));
        }

        // First letter up, past any open bbcode tags.
        private static string UpperFirst(string s) => CaseFirst(s, true);
        private static string LowerFirst(string s) => CaseFirst(s, false);

        // First letter up or down, past open bbcode tags. A leading
        // acronym stays up.
        private static string CaseFirst(string s, bool upper)
        {
            bool t = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Characters inside a <...> tag are skipped, so the case change lands on the first
                // visible letter.
                if (c == '<') { t = true; continue; }
                if (t) { if (c == '>') t = false; continue; }
                // If the first visible character is not a letter, such as "+5" or "×1.2", the
                // string comes back unchanged.
                if (!char.IsLetter(c)) return s;
                if (!upper)
                {
                    // Keep LEADING acronyms up: first letter, then up to the
                    // next space, letters all capital.
                    int j = i + 1;
                    // The scan runs over non-letters only up to a space or a tag; the next letter
                    // decides whether this is an acronym.
                    while (j < s.Length && !char.IsLetter(s[j]))
                    {
                        if (s[j] == ' ' || s[j] == '<') break;
                        j++;
                    }
                    // "HP regen" stays as it is because H is followed by capital P; "Health"
                    // becomes "health".
                    if (j < s.Length && char.IsLetter(s[j]) && char.IsUpper(s[j])) return s;
                }
                return s.Substring(0, i) + (upper ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c)) + s.Substring(i + 1);
            }
            return s;
        }

        // Some Over that describes the damage or the weapon.
        private static Subject TypeOver(Mod m)
        {
            if (m.Overs == null) return Subject.None;
            // The array order is the priority: damage type, then weapon, then grip, then action,
            // whatever order the Overs have.
            SubjectGroup[] groups = { SubjectGroup.DamageType, SubjectGroup.Weapon, SubjectGroup.Grip, SubjectGroup.Action };
            // Damage type outranks grip: an affix that names both
            // ("Fire Weapon Damage") leads with the damage.
            foreach (SubjectGroup g in groups)
                foreach (Subject o in m.Overs)
                    if (o != Subject.Area && !SubjectInStatName(m.Key, o)
                        && SubjectGroups.Of(o) == g && SubjectText.Adjective(o).Length > 0)
                        return o;
            return Subject.None;
        }

        // Attaches an Over by where its frame places it: before, after or
        // around the word.
        private static string Attach(Subject s, string adjective, string word)
        {
            // The frame for a subject is its localised "subject.of." string; an empty default
            // means there is no frame, so the adjective goes in front.
            string frame = L.Id("subject.of." + s.ToString(), "");
            int gi = frame.IndexOf("{0}", StringComparison.Ordinal);
            if (gi < 0)
            {
                // If the word already begins with the adjective, or equals it, the word is
                // returned as it is, so the adjective is not doubled.
                if (word.StartsWith(adjective + " ", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(word, adjective, StringComparison.OrdinalIgnoreCase))
                    return word;
                return Join(Wiki.Wrap(s, adjective), word);
            }
            string before = frame.Substring(0, gi).Trim();
            // The +3 skips the "{0}" placeholder itself; the text before and after it is wrapped
            // as separate links around the word.
            string after = frame.Substring(gi + 3).Trim();
            string plain = System.Text.RegularExpressions.Regex.Replace(word, "<[^>]+>", "");
            string wanted = (before + " " + after).Trim();
            // If the frame's visible words already appear in the word, tags ignored, nothing is
            // added.
            if (wanted.Length > 0 && plain.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0)
                return word;
            return ((before.Length > 0 ? Wiki.Wrap(s, before) + " " : "")
                + word + (after.Length > 0 ? " " + Wiki.Wrap(s, after) : "")).Trim();
        }

        // Same-group mates of the key: every Over of the key's group that
        // has a reading and appears on this row but is not Area. Grip and
        // target groups have none.
        private static Subject[] Mates(Mod m, Subject head)
        {
            // Mates need a real head other than Area and at least two Overs; otherwise the result
            // is an empty array, never null.
            if (head == 0 || head == Subject.Area || m.Overs == null || m.Overs.Length < 2)
                return new Subject[0];
            SubjectGroup grp = SubjectGroups.Of(head);
            if (grp == SubjectGroup.Grip || grp == SubjectGroup.Target) return new Subject[0];
            Subject[] mates = Array.FindAll(m.Overs,
                o => o != head && o != Subject.Area && SubjectGroups.Of(o) == grp
                    && !SubjectInStatName(m.Key, o)
                    && SubjectText.Adjective(o).Length > 0);
            if (mates.Length == 0) return mates;
            // Frames must agree: mates join only when all of them or none
            // have a trailing frame, and no frame has words before the key.
            int frames = 0;
            Subject[] all = new Subject[mates.Length + 1];
            all[0] = head; Array.Copy(mates, 0, all, 1, mates.Length);
            foreach (Subject s in all)
            {
                string frame = L.Id("subject.of." + s.ToString(), "");
                int gi = frame.IndexOf("{0}", StringComparison.Ordinal);
                if (gi < 0) continue;
                // Any frame with words before the placeholder cancels all mates, because AttachAll
                // can only place frame text after the word.
                if (frame.Substring(0, gi).Trim().Length > 0) return new Subject[0];
                frames++;
            }
            // Either every subject, head included, has a frame, or none does; a mix returns no
            // mates.
            if (frames != 0 && frames != mates.Length + 1) return new Subject[0];
            return mates;
        }

        // The same row with the mates used up, so the tail skips them.
        private static Mod NoMates(Mod m, Subject head)
        {
            Subject[] mates = Mates(m, head);
            if (mates.Length == 0) return m;
            // Overs becomes null rather than empty when the mates were all it held, which is what
            // the suffix builders test for.
            Subject[] rest = Array.FindAll(m.Overs, o => Array.IndexOf(mates, o) < 0);
            m.Overs = rest.Length > 0 ? rest : null;
            return m;
        }

        // The whole phrase laid over the generic word: the head and its
        // mates joined by "and", each wrapped in its own wiki link - as
        // adjectives in front, or after the word when any has a frame.
        private static string AttachAll(Subject head, Subject[] mates, string word)
        {
            Subject[] all = new Subject[mates.Length + 1];
            all[0] = head; Array.Copy(mates, 0, all, 1, mates.Length);
            System.Collections.Generic.List<string> phrases = new System.Collections.Generic.List<string>();
            bool framed = false;
            foreach (Subject s in all)
            {
                string frame = L.Id("subject.of." + s.ToString(), "");
                int gi = frame.IndexOf("{0}", StringComparison.Ordinal);
                if (gi >= 0) { framed = true; phrases.Add(Wiki.Wrap(s, frame.Substring(gi + 3).Trim())); }
                else phrases.Add(Wiki.Wrap(s, SubjectText.Adjective(s)));
            }
            // There are always at least two phrases here because Mates returned some, giving "a
            // and b" or "a, b and c".
            string list = string.Join(", ", phrases.GetRange(0, phrases.Count - 1).ToArray())
                + " " + L.Id("ui.stats.and", "and") + " " + phrases[phrases.Count - 1];
            // Two languages, two grammars: English puts the adjectives
            // before the noun ("your bleeding, piercing strikes"), other
            // languages keep the head noun and let the mates follow its
            // frame ("pierce ou saignement sur vos coups").
            if (!framed) return string.Format(L.Id("ui.stats.adj-noun", "{0} {1}"), list, word);
            return word + " " + list;
        }

        // Merges an adjective line with a generic word, dropping words
        // the word already says. Rich words match on their visible
        // characters.
        private static string Join(string adj, string gen)
        {
            string Visible(string token)
            {
                StringBuilder sb = new StringBuilder(token.Length);
                bool tag = false;
                foreach (char c in token)
                {
                    if (c == '<') tag = true;
                    else if (c == '>') tag = false;
                    else if (!tag) sb.Append(c);
                }
                return sb.ToString();
            }
            // An empty part returns the other unchanged.
            if (string.IsNullOrEmpty(adj)) return gen;
            if (string.IsNullOrEmpty(gen)) return adj;
            string[] a = adj.Split(' '), g = gen.Split(' ');
            int last = 0;
            // The trailing words of adj are matched against the leading words of gen, tags ignored
            // and case ignored. "Fire damage" joined with "damage over time" gives "Fire damage
            // over time".
            while (last < a.Length && last < g.Length
                && string.Equals(Visible(a[a.Length - 1 - last]), Visible(g[last]),
                    StringComparison.OrdinalIgnoreCase)) last++;
            // If all of adj overlaps with gen, gen alone is returned.
            if (last >= a.Length) return gen;
            return string.Format(L.Id("ui.stats.adj-noun", "{0} {1}"), string.Join(" ", a, 0, a.Length - last), gen);
        }

        // The Area Over, if any.
        private static Subject AreaOver(Mod m)
        {
            if (m.Overs == null) return Subject.None;
            foreach (Subject o in m.Overs)
                if (o == Subject.Area) return o;
            return Subject.None;
        }

        // True for anything an Ailment affix can be named for: the ailment,
        // stagger and immobilize groups, curses and the per-chip ailment
        // subjects.
        private static bool AilmentWord(Subject o)
        {
            switch (SubjectGroups.Of(o))
            {
                case SubjectGroup.Ailment:
                case SubjectGroup.Stagger:
                case SubjectGroup.Immobilize:
                    return true;
            }
            // The range test relies on the enum order from Poisoning to WithUnarmed; inserting a
            // member inside that range changes what counts.
            return o == Subject.Curse || o >= Subject.Poisoning && o <= Subject.WithUnarmed;
        }

        // Ailment the affix speaks for.
        private static Subject AilmentOver(Mod m)
        {
            Stat c = Attrs.Canon(m.Key);
            // Only stats with a short ailment word qualify. For Limit any chip with an adjective
            // counts; for other stats it must be from the ailment, stagger or immobilize group.
            if (!ailmentShort.ContainsKey(c) || m.Overs == null) return Subject.None;
            foreach (Subject o in m.Overs)
                if (SubjectText.Adjective(o).Length != 0
                    && (c == Stat.Limit
                        || SubjectGroups.Of(o) == SubjectGroup.Ailment
                        || SubjectGroups.Of(o) == SubjectGroup.Stagger
                        || SubjectGroups.Of(o) == SubjectGroup.Immobilize))
                    return o;
            return Subject.None;
        }

        // Noun phrase after "+/-N% more/less".
        private static string ShortGen(Mod m)
        {
            Stat c = Attrs.Canon(m.Key);
            if (c == Stat.CostPct) return CostResourceName(m);
            // No damage word on the source: "% effect".
            if (c == Stat.AilmentDamagePct && m.Overs != null
                && Array.Exists(m.Overs, o => NoDamage.Contains(o)))
                return L.Id("ailment.short.effect", "effect");
            if (c == Stat.AilmentDamagePct && m.Overs != null
                && Array.IndexOf(m.Overs, Subject.Poisoning) >= 0)
                return L.Id("ailment.short.damage-over-time", "damage over time");
            // Build-up reads "chance" only when the row's ailment chips are Bleeding or Poisoning
            // and no other ailment chip is present.
            if (c == Stat.AilmentBuildPct && m.Overs != null
                && (Array.IndexOf(m.Overs, Subject.Bleeding) >= 0
                    || Array.IndexOf(m.Overs, Subject.Poisoning) >= 0)
                && !Array.Exists(m.Overs, o => o != Subject.Bleeding && o != Subject.Poisoning
                    && SubjectGroups.Of(o) == SubjectGroup.Ailment))
                return Wiki.Wrap("build-up", L.Id("ailment.short.chance", "chance"));
            // An effect row with no ailment-type word falls back to the stat's plain name, not the
            // short ailment word.
            if (c == Stat.AilmentEffectPct && !Array.Exists(m.Overs ?? new Subject[0], AilmentWord))
                return FallbackName(c);
            if (ailmentShort.TryGetValue(c, out string s))
                return Wiki.Wrap(c == Stat.AilmentBuildPct ? "build-up" : null, L.Id("ailment.short." + c.ToString(), s));
            AttrNames.Names names = AttrNames.Of(c);
            if (names != null) return L.Id("attr." + c.ToString() + ".gen", names.Gen);
            return FallbackName(c);
        }

        // The word after "+N% more" for a cost row: eitr joins stamina
        // when any Over is a magic one.
        private static string CostResourceName(Mod m)
        {
            Subject[] overs = m.Overs ?? new Subject[0];
            foreach (Subject o in overs)
                switch (o)
                {
                    // Any one magic-type Over is enough to name eitr alongside stamina.
                    case Subject.Cast: case Subject.Magical: case Subject.Staves: case Subject.ElementalMagic: case Subject.BloodMagic: case Subject.Scepters: case Subject.Spell:
                        return L.Id("ui.stats.stamina-and-eitr-cost", "stamina and eitr cost");
                }
            return L.Id("ui.stats.stamina-cost", "stamina cost");
        }

        // The number and the over's phrase; paint colours the number.
        private static string AdjectiveLine(Mod m, Subject over, string gen, Func<string, string> paint = null)
            => AdjectiveLine(m, Subject.None, over, gen, paint);

        // Two adjectives: the first leads the line. Each wears its own chip.
        private static string AdjectiveLine(Mod m, Subject first, Subject over, string gen, Func<string, string> paint = null)
        {
            string w = gen;
            Subject[] mates = Mates(m, over);
            if (mates.Length > 0) w = AttachAll(over, mates, w);
            else if (over != 0)
            {
                string adj = SubjectText.Adjective(over);
                w = Attach(over, adj, w);
            }
            if (first != 0)
            {
                string front = SubjectText.Adjective(first);
                w = Attach(first, front, w);
            }
            Stat c = Attrs.Canon(m.Key);
            // A Form of zero means the row carries none, so the stat's shown form decides.
            Form form = m.Form == 0 ? Shown(c) : m.Form;
            Func<string, string> paint2 = paint ?? (x => x);
            // Inverted stats flip the sign before the sign and the increased/reduced wording are
            // chosen, so a stored negative can read as a gain.
            float v = I.TryGetValue(c, out Info ai) && ai.Invert ? -m.Value : m.Value;
            if (form == Form.More)
                return string.Format(L.Id("ui.stats.text", "{0} {1}"), paint2("×" + (1f + v).ToString("0.##", L.Numbers)), w);
            if (form == Form.Inc)
                return string.Format(v >= 0f ? L.Id("stat.fmt.increased", "{0} increased {1}") : L.Id("stat.fmt.reduced", "{0} reduced {1}"), paint2(Num(Math.Abs(v), true)), w);
            bool fl = Attrs.Unit(c) != 0;
            AttrNames.Names wire = AttrNames.Of(c);
            // A "%" unit is never spelled out; Num with fl already shows it for unit stats.
            string u = wire != null && wire.Unit != null && wire.Unit != "%"
                ? " " + L.Id("attr." + c.ToString() + ".unit", wire.Unit) : "";
            return string.Format(L.Id("ui.stats.text", "{0} {1}"), paint2((v >= 0f ? "+" : "−") + Num(Math.Abs(v), fl) + u), w);
        }

        // MODULE WORDING: a row's stat word arrives conditioned: a type/area
        // Over front-loaded ahead of the generic suffix, one line
        // ("+X% Stagger Thorns", rule01 point 35.3).
        private static string ModuleLine(Mod m)
        {
            if (!ModuleSplit(m, null, out string head, out Mod rest)) return null;
            return head + AffixSuffix(rest);
        }

        // The module splitter body, shared with ModuleRich: on success
        // returns the worded head (each chip's own wiki link, no colouring)
        // and the Mod copy with its lifted chips removed.
        private static bool ModuleSplit(Mod m, Func<string, string> paint, out string head, out Mod rest)
        {
            head = null;
            rest = m;
            Stat stat = Attrs.Canon(m.Key);
            if (m.Overs == null || m.Overs.Length == 0) return false;
            // A transfer sentence takes every chip, so nothing is left for the suffix.
            if (RecipientTransfer(m, paint, out head))
            {
                rest.Overs = null;
                return true;
            }
            bool tail = LegacyModules.TailMechanic(stat)
                || Array.Exists(m.Overs, o => LegacyModules.HasTail(stat, o));
            if (!tail && !LegacyModules.HeadGen.ContainsKey(stat)) return false;
            // Lifted chips of one group, each a wiki link with its words.
            List<Subject> lifted = new List<Subject>();
            List<string> words = new List<string>();
            foreach (Subject s in m.Overs)
            {
                string w = tail ? LegacyModules.Tail(stat, s) : LegacyModules.Head(stat, s);
                // Only chips from the same group as the first lifted chip are lifted; chips with a
                // word from another group stay in the tail.
                if (w != null && (lifted.Count <= 0 || SubjectGroups.Of(lifted[0]) == SubjectGroups.Of(s)))
                {
                    lifted.Add(s);
                    words.Add(Wiki.Wrap(s, w));
                }
            }
            if (lifted.Count == 0) return false;
            List<Subject> stay = new List<Subject>();
            foreach (Subject s in m.Overs)
                if (!lifted.Contains(s)) stay.Add(s);
            rest.Overs = stay.Count > 0 ? stay.ToArray() : null;
            if (tail)
            {
                string list = words.Count == 1 ? words[0]
                    : string.Join(" " + L.Id("ui.stats.or", "or") + " ", words);
                if (paint == null)
                    head = DescribeForm(m.Key, m.Value, m.Form) + " " + list;
                else
                {
                    // The value is painted; the words keep their links.
                    Mod amp = m;
                    // The painted copy drops Overs, From and Gates so that DescribeHead prints
                    // only the number and the stat word, with the list appended after.
                    amp.Overs = null;
                    amp.From = AffixSource.None;
                    amp.Gates = null;
                    head = DescribeHead(amp, paint) + " " + list;
                }
                return true;
            }
            string joined = words.Count == 1 ? words[0]
                : string.Join(", ", words.GetRange(0, words.Count - 1).ToArray())
                    + " " + L.Id("ui.stats.and", "and") + " " + words[words.Count - 1];
            // A single chip whose module sentence is untranslated uses the translated stat word of
            // its legacy stat instead, if that word exists and is not empty.
            if (lifted.Count == 1 && LegacyModules.LegacyFor(stat, lifted[0], out Stat word)
                && WordUntranslated(stat, lifted[0])
                && L.TryId("attr." + word.ToString() + ".gen", out string plain) && !string.IsNullOrEmpty(plain))
            {
                head = WordLine(m, Wiki.Wrap(lifted[0], plain), paint);
                return true;
            }
            head = WordLine(m, string.Format(L.Id("ui.stats.adj-noun", "{0} {1}"),
                joined, L.Id("module." + stat.ToString(), LegacyModules.HeadGen[stat])), paint);
            return true;
        }

        // A named pair: its template (or its flat wording) with the chip,
        // number or stat word filled in; the pair's chips leave the tail.
        private static bool PairSplit(Mod m, Func<string, string> paint, out string head, out Mod rest)
        {
            head = null;
            rest = m;
            LegacyModules.PairPhrase pair = LegacyModules.Match(Attrs.Canon(m.Key), m.Overs);
            if (pair == null) return false;
            string text = m.Form == Form.Flat && pair.FlatEn != null
                ? L.Id(pair.Key + ".flat", pair.FlatEn) : LegacyModules.Template(pair);
            // A {c} slot takes the chip's adjective as a link; without one, the whole template
            // becomes a single link, to the pair's wiki page when it has one.
            if (text.Contains("{c}"))
                text = text.Replace("{c}", Wiki.Wrap(pair.Own, SubjectText.Adjective(pair.Own)));
            else
                text = pair.Wiki != null ? Wiki.Wrap(pair.Wiki, text) : Wiki.Wrap(pair.Own, text);
            if (text.Contains("{0}"))
            {
                string number;
                // Bare pairs show the unsigned absolute value; other pairs get the signed number
                // in the row's form.
                if (!pair.Bare)
                    number = PairNumber(m, paint);
                else
                {
                    Func<string, string> paint2 = paint ?? (x => x);
                    number = paint2(Num(Math.Abs(m.Value), true));
                }
                head = text.Replace("{0}", number);
            }
            else if (IsFlag(Attrs.Canon(m.Key)))
                head = text;
            else
                head = WordLine(m, text, paint);
            // This assumes Overs is non-null, since Match found a pair among the Overs.
            Subject[] left = Array.FindAll(m.Overs, o => Array.IndexOf(pair.Chips, o) < 0);
            rest.Overs = left.Length > 0 ? left : null;
            return true;
        }

        // The signed number of a named pair, in the row's shown form.
        private static string PairNumber(Mod m, Func<string, string> paint)
        {
            Stat c = Attrs.Canon(m.Key);
            if ((m.Form == 0 ? Shown(c) : m.Form) == Form.More)
                return WordLine(m, "\u0001", paint).Replace("\u0001", "").Trim();
            Func<string, string> paint2 = paint ?? (x => x);
            float v = I.TryGetValue(c, out Info pi) && pi.Invert ? -m.Value : m.Value;
            return paint2((v >= 0f ? "+" : "−") + Num(Math.Abs(v), Attrs.Unit(c) != 0));
        }

        // The transfer sentence: what is moved and who receives it (an
        // ally when no receiver chip is given).
        private static bool RecipientTransfer(Mod m, Func<string, string> paint, out string line)
        {
            line = null;
            // This is called only from ModuleSplit after its null and empty check on Overs. Rows
            // with three or more chips, or an Inc or More form, are not transfers.
            if (Attrs.Canon(m.Key) != Stat.ModifierTransferPct || m.Overs.Length > 2
                || m.Form == Form.Inc || m.Form == Form.More)
                return false;
            int what = Array.FindIndex(m.Overs, o => Array.IndexOf(TransferWhat, o) >= 0);
            if (what < 0) return false;
            // With one chip, the receiver defaults to LinkedAlly; with two, it is whichever chip
            // is not the "what" chip.
            Subject whoChip = m.Overs.Length == 1 ? Subject.LinkedAlly : m.Overs[1 - what];
            int who = Array.FindIndex(TransferWho, w => w.Item1 == whoChip);
            if (who < 0) return false;
            Func<string, string> paint2 = paint ?? (x => x);
            string num = paint2(Num(Math.Abs(m.Value), true));
            line = string.Format(L.Id("stat.ModifierTransferPct.to-" + TransferWho[who].Item2, TransferWho[who].Item3),
                num, Wiki.Wrap(m.Overs[what], SubjectText.Say(m.Overs[what])));
            return true;
        }

        // True when the chip's module sentence here is the English fallback
        // in a language other than English.
        private static bool WordUntranslated(Stat mech, Subject chip)
        {
            string en = LegacyModules.HeadSource(mech, chip);
            // Raw mode and rows without an English source never count as untranslated.
            if (en == null || L.Raw) return false;
            // A lookup that returns the English default unchanged is treated as untranslated, so a
            // translation identical to the English also counts.
            return L.CurrentLanguage() != "english"
                && L.Id("module." + mech.ToString() + "." + chip.ToString(), en) == en;
        }

        // A module head in string form: the number in the row's shown form,
        // then the word.
        private static string WordLine(Mod m, string word, Func<string, string> paint = null)
        {
            Stat c = Attrs.Canon(m.Key);
            Func<string, string> paint2 = paint ?? (x => x);
            Form form = m.Form == 0 ? Shown(c) : m.Form;
            float v = I.TryGetValue(c, out Info wi) && wi.Invert ? -m.Value : m.Value;
            if (form == Form.More)
                return string.Format(L.Id("ui.stats.text", "{0} {1}"), paint2("×" + (1f + v).ToString("0.##", L.Numbers)), word);
            if (form == Form.Inc)
                return string.Format(v >= 0f ? L.Id("stat.fmt.increased", "{0} increased {1}") : L.Id("stat.fmt.reduced", "{0} reduced {1}"), paint2(Num(Math.Abs(v), true)), word);
            // Metres are added only when a RangePct row is written flat against its native form;
            // percent is shown only for native unit stats.
            bool fl = m.Form == Form.Flat && Attrs.NativeForm(c) != Form.Flat;
            bool nativeFl = !fl && Attrs.Unit(c) != 0;
            string unit = fl && c == Stat.RangePct
                ? " " + L.Id("ui.stats.metres", "m") : "";
            return string.Format(L.Id("ui.stats.text", "{0} {1}"), paint2((v >= 0f ? "+" : "−") + Num(Math.Abs(v), nativeFl) + unit), word);
        }

        // An extra-chance row without Overs names what the chance is for.
        private static string Dangling(Mod m)
        {
            // Only ExtraChance rows with no Overs get the word; every other row gets an empty
            // string.
            if (Attrs.Canon(m.Key) != Stat.ExtraChance || (m.Overs != null && m.Overs.Length > 0))
                return "";
            return " " + L.Id("ui.stats.loot", "loot");
        }

        // A module row with its number coloured good or bad - or null when
        // the stat has no descriptor or the row nothing to lift.
        public static string ModuleRich(Mod m, string good, string bad)
        {
            Stat c = Attrs.Canon(m.Key);
            if (!I.TryGetValue(c, out Info help) || !ModuleSplit(m, null, out string head, out Mod rest))
                return null;
            // The colour follows Helps on the raw value, so an inverted stat's sign does not
            // decide good or bad directly.
            string colour = Helps(c, m.Value) ? good : bad;
            return Clause(DescribeHead(m, v => "<color=" + colour + ">" + v + "</color>"), DescribeTail(m));
        }

        // Describes a stat with its value coloured: good when the change
        // helps, bad when it hurts.
        public static string DescribeRich(Stat s, float v, string good, string bad)
        {
            Info info = I[s];
            string col = Helps(s, v) ? good : bad;
            string std = Standard(s, v, Shown(s), p => "<color=" + col + ">" + p + "</color>");
            if (std != null) return std;
            if (Passive.TryGetValue(s, out Func<StatSet, string> prose)) return prose(Bare);
            if (info.Flag) return WithKey(s, Say(s, info));
            // The sign is chosen after inversion, but the colour uses the raw value through Helps.
            float x = info.Invert ? -v : v;
            // Conversion stats show no plus sign on positive values.
            string sign = x >= 0 ? (IsConversion(s) ? "" : "+") : "−";
            string num = Num(Math.Abs(x), info.Pct);
            string word = Helps(s, v) ? good : bad;
            // Stats with a "less" wording carry the direction in the sentence, so the number is
            // unsigned.
            if (info.Less != null)
                return string.Format(x >= 0 ? Say(s, info) : SayLess(s, info),
                    "<color=" + word + ">" + num + "</color>");
            return string.Format(Say(s, info),
                "<color=" + word + ">" + sign + num + "</color>");
        }

        // Describes a stat as a total multiplier (v = 0.25 reads ×1.25).
        // Same colouring rule as DescribeRich.
        public static string DescribeRichMore(Stat s, float v, string good, string bad)
        {
            string col = Helps(s, v) ? good : bad;
            string std = Standard(s, v, Form.More, p => "<color=" + col + ">" + p + "</color>");
            if (std != null) return std;
            string shown = "<color=" + col + ">×" + (1f + v).ToString("0.##", L.Numbers) + "</color>";
            if (!I.TryGetValue(s, out Info info)) return FallbackLine(s, v, Form.More);
            return string.Format(Say(s, info), shown);
        }

        // A scaling value: linked, coloured, hover tip resolved by Scale.
        private static string Val(string key, string shown)
        {
            // The link id is ScaleKey plus the key; Scale strips that same prefix to resolve the
            // hover tip.
            return "<link=\"" + ScaleKey + key + "\"><color=#e8c06a>" + shown + "</color></link>";
        }

        /// <summary>A stat's scaling value, already wired: callers reach
        /// for this instead of spelling link strings.</summary>
        public static string ScaleLink(string key, string shown) => Val(key, shown);

        // A tooltip <link>'s key names a value Scale can resolve, on the
        // owner's stat set when one is given.
        public static ScaleTip Scale(string link, StatSet owner)
        {
            if (string.IsNullOrEmpty(link) || !link.StartsWith(ScaleKey)) return null;
            string party = link.Substring(ScaleKey.Length);
            if (Parts.TryGetValue(party, out Func<StatSet, ScaleTip> tip))
                return tip(owner ?? Bare);
            if (party.StartsWith("sigil:", StringComparison.Ordinal))
                return Loot.BossSigils.Scale(party.Substring("sigil:".Length), owner ?? Bare);
            // A ratio value's link carries its knob: measured value against
            // the catalogue default.
            if (!party.StartsWith("tune:", StringComparison.Ordinal)) return null;
            // A "tune:" knob may still have its own part resolver, which wins over the catalogue
            // entry.
            string knobKey = party.Substring("tune:".Length);
            if (Parts.TryGetValue(knobKey, out Func<StatSet, ScaleTip> knob))
                return knob(owner ?? Bare);
            Tunables.Knob entry = Tunables.Find(knobKey);
            if (entry == null) return null;
            // Only "m" and "s" are localised; any other unit is shown as stored, and an empty unit
            // adds nothing.
            string unit = entry.Unit == "m" ? " " + L.Id("ui.stats.m", "m")
                : entry.Unit == "s" ? " " + L.Id("ui.stats.s-2", "s")
                : string.IsNullOrEmpty(entry.Unit) ? "" : " " + entry.Unit;
            return new ScaleTip
            {
                Title = L.T(entry.Title),
                Value = Num(Tunables.Of(knobKey), entry.Pct) + unit,
                Base = Num(entry.Base, entry.Pct) + unit,
            };
        }

        // True for stats whose lines are passive prose.
        public static bool Scales(Stat s) => Passive.ContainsKey(s);

        // Describes a stat for an owner: passives read the owner's set,
        // everything else the plain description.
        public static string DescribeFor(Stat s, float v, StatSet owner)
        {
            // Passive prose is used only when an owner is given; otherwise the plain description
            // reads the value passed in.
            if (owner != null && Passive.TryGetValue(s, out Func<StatSet, string> prose))
                return prose(owner);
            return Describe(s, v);
        }

        // Describes a whole enchantment, lines joined by newline.
        public static string DescribeAll(IEnumerable<KeyValuePair<Stat, float>> mods)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<Stat, float> kv in mods)
            {
                // Newlines go only between lines, so an empty sequence yields an empty string.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(Describe(kv.Key, kv.Value));
            }
            return sb.ToString();
        }
    }
}
