/*
 * Turns passive-tree stats and node mods into short player-facing text, falling back to a readable
 * form of the enum name for stats that have no phrase. Describe and DescribeForm word a bare stat
 * and value, and pick among attribute phrasing, a stat's own phrase, a passive sentence, a flag
 * line or a signed amount. DescribeHead and DescribeTail split one Mod into its amount and what it
 * changes, and its scope. Both run the same chain of special cases in the same order, so each head
 * is paired with the matching tail. Num formats every amount, Linked attaches wiki topics, and
 * CapOf, Clamp and OverCap read per-stat caps where 0 means none.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Short UI words for the stats a node grants. Unknown stats fall back to their own name.</summary>
    public static partial class StatText
    {
        public const string ScaleKey = "pt.scale:";
        private const string ScaleColour = "#e8c06a";

        public const float MightHealthRegen = 0.00125f;
        public const float MightCarry = 0.2f;
        public const float FinesseStaminaRegen = 0.00185f;
        public const float FinesseEvasion = 0.0015f;
        public const float SpiritEitrRegen = 0.00185f;
        public const float SpiritShield = 0.16f;
        public const float AttrDamagePerPoint = 0.0025f;
        public const float AttrReach = 300f;
        public const float AttrCurve = 0.75f;
        public const float SkillBase = 0.4f;
        public const float SkillSpread = 0.15f;
        public const float UnarmedMightSpeed = 0.35f;

        /// <summary>
        /// Shorthand builders for Info. P makes a percent amount, F a plain number and Flag a
        /// taken-or-not line. The fourth constructor argument is false in each one.
        /// </summary>
        private static Info P(string f) => new Info(f, true, false, false);

        private static Info F(string f) => new Info(f, false, false, false);

        private static Info Flag(string f) => new Info(f, false, true, false);

        /// <summary>
        /// Registers a stat's phrase at run time with the same argument order the builders use, and
        /// the fourth argument is always false. ShortName, Describe and FormatInfo then find it
        /// like any built-in entry.
        /// </summary>
        internal static void AddCustom(Stat s, string text, bool percent, bool flag)
        {
            I[s] = new Info(text, percent, flag, false);
        }

        /// <summary>
        /// A percent phrase with a second wording. Describe and DescribeHead use the Less wording
        /// instead of a minus sign when the value is negative.
        /// </summary>
        private static Info M(string more, string less) => new Info(more, true, false, false) { Less = less };

        /// <summary>
        /// The phrase is looked up under "stat.&lt;name&gt;.fmt", with the Info text as the
        /// default, and then passed through Wiki.Live. SayLess skips Wiki.Live.
        /// </summary>
        private static string Say(Stat s, Info i) => Wiki.Live(L.Id("stat." + s + ".fmt", i.Fmt));

        private static string SayLess(Stat s, Info i) => L.Id("stat." + s + ".less", i.Less);

        /// <summary>The stat's name alone: the attribute's own name where it has one, its phrase without the number otherwise.</summary>
        public static string ShortName(Stat s)
        {
            // A stat with no Info entry gets the generic "Node" label instead of a fallback name.
            if (!I.TryGetValue(s, out Info i)) return L.Id("ui.stats.node", "Node");
            // Flag stats skip the attribute-name lookup because their phrase is the whole
            // sentence.
            if (!i.Flag)
            {
                // The stat is mapped to its live and canonical attribute first, so aliases share
                // one name.
                Stat canon = Attrs.Canon(Attrs.Live(s));
                AttrNames.Names nm = AttrNames.Of(canon);
                if (nm != null && !string.IsNullOrEmpty(nm.Name))
                    return L.Id("attr." + canon + ".name", nm.Name);
            }
            // Takes the phrase without its amount, capitalised. For example, "{0} movement speed"
            // becomes "movement speed" and then "Movement speed".
            string name = Say(s, i).Replace("{0}", "").Trim();
            if (name.Length > 0) name = char.ToUpper(name[0]) + name.Substring(1);
            // A phrase that was only the placeholder leaves an empty string, and that falls back
            // to "Node".
            return name.Length > 0 ? name : L.Id("ui.stats.node", "Node");
        }

        /// <summary>
        /// An ability is a stat with an ability name that is also either a flag stat or has a
        /// passive sentence.
        /// </summary>
        public static bool IsAbility(Stat s) => A.ContainsKey(s) && (IsFlag(s) || Passive.ContainsKey(s));

        public static string AbilityName(Stat s)
        {
            // Returns null for non-abilities, so callers can tell "no ability name" apart from an
            // empty one.
            if (!IsAbility(s) || !A.TryGetValue(s, out string name)) return null;
            return L.Id("stat." + s + ".ability", name);
        }

        /// <summary>True when the value is good for the player: positive, or negative for a lowering stat.</summary>
        public static bool Helps(Stat s, float v) => Lower.Contains(s) ? v < 0f : v > 0f;

        /// <summary>
        /// The checks run in priority order. A NoBase entry wins over everything, then WholeValue,
        /// then the name patterns. After that, only non-percent stats whose native form is Inc
        /// qualify.
        /// </summary>
        public static bool ScalesBase(Stat s)
        {
            if (NoBase.Contains(s)) return false;
            if (WholeValue.Contains(s)) return true;
            string name = s.ToString();
            // Goes by the enum name. For example, any stat ending in "SpeedPct" or starting with
            // "Spd_" scales base.
            if (name.EndsWith("SpeedPct") || name.StartsWith("Spd_")) return true;
            return Attrs.Unit(s) != AttrUnit.Percent && Attrs.NativeForm(s) == Form.Inc;
        }

        public static bool Lowers(Stat s) => Lower.Contains(s);

        /// <summary>The stat's cap, or 0 when it has none. A negative cap is a floor.</summary>
        public static float CapOf(Stat s) => C.TryGetValue(s, out float cap) ? cap : 0f;

        /// <summary>
        /// A cap of 0, or no cap, leaves the value as it is. A positive cap is a ceiling and a
        /// negative cap a floor. For example, cap -0.5 turns -0.8 into -0.5 and leaves -0.3 alone.
        /// </summary>
        public static float Clamp(Stat s, float v)
        {
            if (!C.TryGetValue(s, out float cap) || cap == 0f) return v;
            return cap > 0f ? Mathf.Min(v, cap) : Mathf.Max(v, cap);
        }

        /// <summary>
        /// Uses strict comparison, so a value exactly at the cap is not over it. It reads the cap
        /// through CapOf, so 0 means no cap, as in Clamp.
        /// </summary>
        public static bool OverCap(Stat s, float v)
        {
            float cap = CapOf(s);
            if (cap == 0f) return false;
            return cap > 0f ? v > cap : v < cap;
        }

        /// <summary>
        /// Untagged stats get a new empty array on each call, never null.
        /// </summary>
        public static string[] Tags(Stat s) => T.TryGetValue(s, out string[] tags) ? tags : new string[0];

        /// <summary>
        /// Returns the unlocalised registry name, unlike TagName. Unknown tags come back unchanged.
        /// </summary>
        public static string TagSource(string tag) => TagNames.TryGetValue(tag, out string name) ? name : tag;

        /// <summary>Registry tag names pass through L.Id; unknown tags are shown as they are.</summary>
        public static string TagName(string tag)
        {
            // The localisation key is "tag.<tag>", and the registry name is its default.
            return TagNames.TryGetValue(tag, out string name) ? L.Id("tag." + tag, name) : tag;
        }

        /// <summary>
        /// Collects the display names of every tag on every mod, de-duplicated by localised name in
        /// first-seen order. Two tags that localise to the same word therefore show as one topic.
        /// </summary>
        public static List<string> Topics(IEnumerable<KeyValuePair<Stat, float>> mods)
        {
            var seen = new List<string>();
            foreach (var m in mods)
                foreach (string t in Tags(m.Key))
                {
                    string name = TagName(t);
                    if (!seen.Contains(name)) seen.Add(name);
                }
            return seen;
        }

        /// <summary>
        /// An unknown stat gives an empty format, all flags false and a null Less wording.
        /// </summary>
        public static (string fmt, bool pct, bool flag, bool invert, string less) FormatInfo(Stat s)
        {
            return I.TryGetValue(s, out Info i) ? (i.Fmt, i.Pct, i.Flag, i.Invert, i.Less) : ("", false, false, false, null);
        }

        /// <summary>A flag node: only "taken or not" is said.</summary>
        public static bool IsFlag(Stat s) => I.TryGetValue(s, out Info i) && i.Flag;

        /// <summary>
        /// Compares canonical keys, so aliases of Conversion also count.
        /// </summary>
        public static bool IsConversion(Stat s) => Attrs.Canon(s) == Stat.Conversion;

        /// <summary>Replaces {0} with the current key's readable name; other stats pass through.</summary>
        public static string WithKey(Stat s, string line)
        {
            // Only MassPlant has a key placeholder.
            if (s != Stat.MassPlant) return line;
            // Reads the configured main key. A missing config entry counts as no key.
            KeyCode k = Plugin.MassPlantKey?.Value.MainKey ?? KeyCode.None;
            // With no key bound, the line is returned with its "{0}" still in it, because
            // string.Format is never called.
            return k == KeyCode.None ? line : string.Format(line, k.ToString());
        }

        /// <summary>"12", "2.5", or "18.75" — no trailing zeros.</summary>
        internal static string Num(float a, bool pct)
        {
            // Percent amounts are scaled by 100 and given at most four decimals with no trailing
            // zeros. For example, 0.1875 becomes "18.75%" and 2.5 becomes "2.5". The format uses
            // L.Numbers.
            float v = pct ? a * 100f : a;
            string s = v.ToString("0.####", L.Numbers);
            return pct ? s + "%" : s;
        }

        /// <summary>Stats with no phrase of their own: the name comes from the enum.</summary>
        private static string FallbackName(Stat s)
        {
            // Underscores become spaces before splitting words.
            string n = s.ToString().Replace('_', ' ');
            var sb = new StringBuilder(n.Length + 12);
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                // A space goes in only before a capital that follows a character that is neither a
                // space nor a capital, so runs of capitals stay together.
                if (i > 0 && char.IsUpper(c) && n[i - 1] != ' ' && !char.IsUpper(n[i - 1])) sb.Append(' ');
                sb.Append(c);
            }
            // Drops the unit words, expands the short forms and lower-cases the result. For
            // example, "CritDmgPct" becomes "Crit Dmg Pct", then "Crit Dmg", then "critical strike
            // damage".
            return sb.ToString().Replace(" Pct", "").Replace(" Flat", "")
                .Replace("Crit", "Critical strike").Replace("Crit ", "Critical strike ")
                .Replace("Dmg ", "Damage ").Replace("Dmg", "Damage")
                .Replace("Spd ", "Speed ").Replace("Spd", "Speed").ToLowerInvariant();
        }

        private static string FallbackLine(Stat s, float v, Form form)
        {
            string name = FallbackName(s);
            // A More form is shown as a multiplier, so v = 0.25 gives "×1.25 name".
            if (form == Form.More) return "×" + (1f + v).ToString("0.##", L.Numbers) + " " + name;
            // Percent formatting is chosen from the enum name or the Inc form, since these stats
            // have no Info entry to say so.
            bool pct = s.ToString().Contains("Pct") || s.ToString().Contains("Chance") || form == Form.Inc;
            // Negative values use the Unicode minus sign "−" instead of a hyphen, as all the other
            // lines here do.
            return (v >= 0 ? "+" : "−") + Num(Math.Abs(v), pct) + " " + name;
        }

        /// <summary>A stat and its value as one sentence.</summary>
        public static string Describe(Stat s, float v)
        {
            // The stat is resolved to its live key and legacy evasion values are converted before
            // any lookup. Everything below therefore sees the current stat and value.
            s = Attrs.Live(s);
            LegacyEvasion.Convert(ref s, ref v);
            // Skill cooldown rows are worded as a full Mod with no other fields set.
            if (SkillCooldown.Is(s)) return DescribeMod(new Mod(s, v, false));
            // Legacy multiplier stats are reworded as their canonical stat with a converted value.
            if (Attrs.IsLegacyMore(s)) return DescribeMore(Attrs.Canon(s), Attrs.LegacyValue(s, v));
            if (!I.TryGetValue(s, out Info i)) return FallbackLine(s, v, Shown(s));
            // Attribute phrasing is tried first. Standard returns null for flags, passives,
            // own-phrase stats and conversions, which then fall through to the cases below.
            string std = Standard(s, v, Shown(s));
            if (std != null) return std;
            // Own-phrase stats put the raw amount in, with no sign prefix added.
            if (OwnPhrase.Contains(s)) return Linked(s, string.Format(Say(s, i), Num(v, i.Pct)));
            // Passive sentences are built from Bare, so the value passed in is not used.
            if (Passive.TryGetValue(s, out Func<StatSet, string> passive)) return passive(Bare);
            if (i.Flag) return WithKey(s, Say(s, i));
            // For an inverting stat the sign is flipped before wording, so a negative raw value
            // reads as a gain.
            if (i.Invert) v = -v;
            if (i.Less != null)
                return Linked(s, string.Format(v >= 0 ? Say(s, i) : SayLess(s, i), Num(Math.Abs(v), i.Pct)));
            // Conversion amounts never get a "+" prefix, only the minus sign when negative.
            string sign = v >= 0 ? (IsConversion(s) ? "" : "+") : "−";
            return Linked(s, string.Format(Say(s, i), sign + Num(Math.Abs(v), i.Pct)));
        }

        /// <summary>
        /// One row's standard text, or null for a row that keeps its bespoke line:
        /// conversions, flag stats, abilities, and stats with a phrase of their own.
        /// </summary>
        private static string Standard(Stat s, float v, Form form, Func<string, string> wrap = null)
        {
            // Only stats with attribute names are handled. The check below lists every case that
            // returns null so the caller can fall back.
            AttrNames.Names nm = AttrNames.Of(s);
            Info i;
            if (nm == null || !I.TryGetValue(s, out i) || i.Flag || Passive.ContainsKey(s)
                || OwnPhrase.Contains(s)) return null;
            if (IsConversion(s)) return null;
            if (i.Invert) v = -v;
            // With no wrap given, the identity is used, so the same code serves both the plain and
            // the painted callers. Only the amount is wrapped, never the phrase.
            wrap = wrap ?? (x => x);
            // The attribute's noun, localised under "attr.<canon>.gen", is bound into the stat's
            // format to make the phrase.
            string gen = L.Id("attr." + Attrs.Canon(s) + ".gen", nm.Gen);
            string phrase = Wiki.Bind(gen, i.Fmt);
            switch (form)
            {
                case Form.Inc:
                    // Inc form always shows a percent and chooses "increased" or "reduced" by
                    // sign. For example, -0.12 gives "12% reduced <phrase>".
                    return string.Format(v >= 0 ? L.Id("stat.fmt.increased", "{0} increased {1}") : L.Id("stat.fmt.reduced", "{0} reduced {1}"), wrap(Num(Math.Abs(v), true)), phrase);
                case Form.More:
                    // More form shows a multiplier, so 0.2 gives "×1.2 <phrase>".
                    return string.Format(L.Id("ui.stats.text", "{0} {1}"), wrap("×" + (1f + v).ToString("0.##", L.Numbers)), phrase);
            }
            // Any other form shows a signed amount. It is a percent unless the attribute's unit is
            // Flat.
            bool share = Attrs.Unit(s) != AttrUnit.Flat;
            // The unit word is added only when it exists and is not "%", because Num already adds
            // the percent sign.
            string unit = nm.Unit != null && nm.Unit != "%" ? " " + L.Id("attr." + Attrs.Canon(s) + ".unit", nm.Unit) : "";
            return string.Format(L.Id("ui.stats.text", "{0} {1}"), wrap((v >= 0 ? "+" : "−") + Num(Math.Abs(v), share) + unit), phrase);
        }

        /// <summary>The natural form, defaulted to Inc where the stat has none.</summary>
        private static Form Shown(Stat s)
        {
            // Base has no wording of its own, so it is shown as Inc.
            Form f = Attrs.NativeForm(s);
            return f != Form.Base ? f : Form.Inc;
        }

        private static string Linked(Stat s, string line)
        {
            switch (s)
            {
                // These three stats link to a fixed wiki topic. Every other stat is bound using
                // its own format text, which is empty for unknown stats.
                case Stat.ChargeNextAttack: return Wiki.Wrap("charged-attack", line);
                case Stat.FishReelSpeedPct: return Wiki.Wrap("reeling", line);
                case Stat.DeathXpLossPct: return Wiki.Wrap("death-xp", line);
            }
            return Wiki.Bind(line, FormatInfo(s).fmt);
        }

        /// <summary>A node's value in its real form where that form has a sentence of its own.</summary>
        public static string DescribeForm(Stat s, float v, Form f)
        {
            (Stat key, Form form) = Attrs.Normalize(s, f);
            // The stat and form are normalised before anything else. A Base form is worded in the
            // stat's shown form.
            string std = Standard(key, v, form == Form.Base ? Shown(key) : form);
            if (std != null) return Linked(key, std);
            // Only reached when Standard declined, so a More row that Standard could not word goes
            // through DescribeMore.
            if (form == Form.More) return Linked(key, DescribeMore(key, v));
            // Base form, unknown stats and flag stats are worded as a plain value by Describe.
            if (form == Form.Base || !I.TryGetValue(key, out Info i) || i.Flag) return Describe(key, v);
            if (i.Invert) v = -v;
            string sign = v >= 0 ? (IsConversion(key) ? "" : "+") : "−";
            float a = Math.Abs(v);
            AttrUnit unit = Attrs.Unit(key);
            // For a flat row on a stat whose unit is not Flat, a percent is shown with " of base".
            // For example, 0.05 gives "+5% … of base". On a Flat-unit stat it is a plain number
            // with no suffix.
            if (form == Form.Flat)
                return string.Format(Say(key, i), sign + Num(a, unit != AttrUnit.Flat)) + (unit != AttrUnit.Flat ? L.Id("ui.stats.of-base", " of base") : "");
            // Any remaining form is shown as a percent. Only percent-unit stats add " of total".
            if (unit != AttrUnit.Percent)
                return string.Format(Say(key, i), sign + Num(a, true));
            return string.Format(Say(key, i), sign + Num(a, true)) + L.Id("ui.stats.of-total", " of total");
        }

        /// <summary>A conversion row's two damage types, and whether it converts thorns damage.</summary>
        private static bool ConversionParts(Mod m, out Subject from, out Subject to, out bool thorns)
        {
            // The out values are reset first, so callers see None and false whenever this returns
            // false.
            from = to = Subject.None;
            thorns = false;
            if (Attrs.Canon(m.Key) != Stat.Conversion) return false;
            // Thorns is read from the overs before the damage pair is taken, so it is set even
            // when DamagePair fails.
            thorns = m.Overs != null && Array.IndexOf(m.Overs, Subject.Thorns) >= 0;
            return Conversion.DamagePair(m.Overs, out from, out to);
        }

        /// <summary>
        /// "{amount} {from} damage converted to {to}", with "thorns" before the source
        /// for a thorns row; the amount painted by the caller. Null for any other row.
        /// </summary>
        private static string ConversionHead(Mod m, Func<string, string> paint = null)
        {
            if (!ConversionParts(m, out Subject from, out Subject to, out bool thorns)) return null;
            // A conversion with no source type is described as converting physical damage.
            string adj = SubjectText.Adjective(from == Subject.None ? Subject.Physical : from);
            if (thorns) adj = L.Id("ui.stats.thorns", "thorns") + " " + adj;
            string amount = Num(Math.Abs(m.Value), true);
            // Only the amount passes through paint, and the whole head is linked to the Conversion
            // topic.
            return Linked(Stat.Conversion, string.Format(L.Id("ui.stats.damage-converted-to", "{0} {1} damage converted to {2}"), paint != null ? paint(amount) : amount, adj, SubjectText.Adjective(to)));
        }

        /// <summary>
        /// A conversion row's tail: whatever the remaining overs name. Null for any other row.
        /// </summary>
        private static string ConversionTail(Mod m)
        {
            if (!ConversionParts(m, out Subject from, out Subject to, out bool thorns)) return null;
            var rest = new List<Subject>();
            // Removes the source, target and thorns overs, which the head already names.
            // AffixSuffix then words only what is left.
            foreach (var o in m.Overs ?? new Subject[0])
                if (o != from && o != to && o != Subject.Thorns) rest.Add(o);
            m.Overs = rest.ToArray();
            return AffixSuffix(m);
        }

        private static string ConversionLine(Mod m)
        {
            string head = ConversionHead(m);
            // The unpainted head joined to its tail, or null for a row that is not a conversion.
            return head != null ? head + ConversionTail(m) : null;
        }

        /// <summary>
        /// Compares the canonical key against a fixed set of one-off mechanics, so aliases of those
        /// stats count too.
        /// </summary>
        public static bool Instant(Stat s)
            => Attrs.Canon(s) == Stat.Reload || Attrs.Canon(s) == Stat.OnslaughtChance
            || Attrs.Canon(s) == Stat.ThrowInventoryBomb || Attrs.Canon(s) == Stat.InstantActionChance
            || Attrs.Canon(s) == Stat.Restore
            || Attrs.Canon(s) == Stat.ChargeNextAttack
            || Attrs.Canon(s) == Stat.RageGain || Attrs.Canon(s) == Stat.AftershockChance
            || Attrs.Canon(s) == Stat.RepeatChance || Attrs.Canon(s) == Stat.PhantomStrikeChance
            || Attrs.Canon(s) == Stat.ImmobilizeChance
            || Attrs.Canon(s) == Stat.ChargedEffectDoubleChance
            || Attrs.Canon(s) == Stat.RestoreOverTime || Attrs.Canon(s) == Stat.RechargeStart
            || Attrs.Canon(s) == Stat.RecoveryGuard
            || Attrs.Canon(s) == Stat.ShieldSpend || Attrs.Canon(s) == Stat.Consume || Attrs.Canon(s) == Stat.Transfer;

        /// <summary>The resource a refund-chance row saves, or None when the row is not one.</summary>
        private static Subject SavedResource(Mod m)
        {
            // Only refund-chance rows in Base or Flat form name a saved resource.
            if (Attrs.Canon(m.Key) != Stat.RefundChance || (m.Form != Form.Base && m.Form != Form.Flat)) return Subject.None;
            Subject[] overs = m.Overs ?? new Subject[0];
            // The checks run in priority order. Seed, Bait or Brew wins first, taking the earliest
            // of them in the overs. Then come evade stamina, shooting, thrown ammo and bombs. For
            // example, overs {Throwing, Bombs} give Bombs.
            foreach (Subject o in overs)
                if (o == Subject.Seed || o == Subject.Bait || o == Subject.Brew) return o;
            if (Array.IndexOf(overs, Subject.Evade) >= 0 && Array.IndexOf(overs, Subject.OfStamina) >= 0) return Subject.OfStamina;
            if (Array.IndexOf(overs, Subject.Shooting) >= 0) return Subject.Shooting;
            if (Array.IndexOf(overs, Subject.ThrownAmmo) >= 0 && Array.IndexOf(overs, Subject.Throwing) >= 0) return Subject.ThrownAmmo;
            if (Array.IndexOf(overs, Subject.Bombs) >= 0 && Array.IndexOf(overs, Subject.Throwing) >= 0) return Subject.Bombs;
            return Subject.None;
        }

        /// <summary>The over that the saved resource's phrase already says.</summary>
        private static Subject SavedAlso(Mod m, Subject saved)
        {
            // Returns the companion over that the saved resource's phrase already says, so the
            // tail leaves it out. For shooting, Bows is checked before Crossbows, as in
            // RefundHead.
            Subject[] overs = m.Overs ?? new Subject[0];
            if (saved == Subject.OfStamina) return Subject.Evade;
            if (saved == Subject.Bombs || saved == Subject.ThrownAmmo) return Subject.Throwing;
            if (saved != Subject.Shooting) return Subject.None;
            if (Array.IndexOf(overs, Subject.Bows) >= 0) return Subject.Bows;
            if (Array.IndexOf(overs, Subject.Crossbows) >= 0) return Subject.Crossbows;
            return Subject.None;
        }

        /// <summary>
        /// Passes both the saved resource and its companion over to AffixSuffix together with the
        /// row.
        /// </summary>
        private static string SavedTail(Mod m, Subject saved) => AffixSuffix(m, saved, SavedAlso(m, saved));

        /// <summary>An instant-action row gated on reload start; `rest` keeps its other gates.</summary>
        private static bool InstantReload(Mod m, out Mod rest)
        {
            // Starts rest as a copy of the row, so callers get a value even when this returns
            // false.
            rest = m;
            if (Attrs.Canon(m.Key) != Stat.InstantActionChance || m.Gates == null) return false;
            // Only the first gate that fires after reload start is removed. The others stay in
            // rest for the tail.
            int at = Array.FindIndex(m.Gates, g => g.After == Trigger.ReloadStart);
            if (at < 0) return false;
            var gates = new List<Gate>(m.Gates);
            gates.RemoveAt(at);
            // An emptied gate list becomes null, not an empty array.
            rest.Gates = gates.Count > 0 ? gates.ToArray() : null;
            return true;
        }

        private static string InstantReloadHead(Mod m, Func<string, string> paint = null)
        {
            // The sign is dropped, so the head always reads as a positive chance.
            string amount = Num(Math.Abs(m.Value), true);
            if (paint != null) amount = paint(amount);
            return Wiki.Wrap("reload", string.Format(L.Id("ui.stats.chance-instant-reload", "{0} chance to reload instantly"), amount));
        }

        private static string RefundHead(Mod m, Subject resource, Func<string, string> paint = null)
        {
            // The amount is painted before it goes into whichever wording applies.
            string amount = Num(Math.Abs(m.Value), true);
            if (paint != null) amount = paint(amount);
            string fmt;
            if (resource == Subject.Shooting)
            {
                // Arrow, bolt or both is chosen by SavedAlso, so the head and the tail agree on
                // the weapon.
                switch (SavedAlso(m, resource))
                {
                    case Subject.Bows: fmt = L.Id("ui.stats.chance-save-arrow", "{0} chance to save arrow on shot"); break;
                    case Subject.Crossbows: fmt = L.Id("ui.stats.chance-save-bolt", "{0} chance to save bolt on shot"); break;
                    default: fmt = L.Id("ui.stats.chance-save-ammo", "{0} chance to save arrow or bolt on shot"); break;
                }
            }
            else if (resource == Subject.OfStamina)
                fmt = L.Id("ui.stats.chance-free-evasion", "{0} chance to evade without spending stamina");
            else if (resource == Subject.Bombs)
                fmt = L.Id("ui.stats.chance-save-bomb", "{0} chance to save bomb on bomb throw");
            else if (resource == Subject.ThrownAmmo)
                return string.Format(L.Id("ui.stats.chance-save-thrown-ammo", "{0} chance not to consume {1} when throwing"), amount, Wiki.Wrap("thrown-ammo", L.Id("ui.stats.thrown-ammo-word", "ammunition")));
            else
                return string.Format(L.Id("ui.stats.chance-save-resource", "{0} chance to save {1}"), amount, SubjectText.Say(resource));
            // Only the shooting, stamina and bomb cases reach this line. The other cases return
            // their own formatted text above.
            return string.Format(fmt, amount);
        }

        /// <summary>"Gain X of Y damage as extra Z damage", or null for any other row.</summary>
        private static string GainLine(Mod m, Func<string, string> paint = null)
        {
            // Returns null unless the row is a gain-as-extra row with a resolvable damage pair.
            if (Attrs.Canon(m.Key) != Stat.GainAsExtra) return null;
            bool thorns = m.Overs != null && Array.IndexOf(m.Overs, Subject.Thorns) >= 0;
            if (!Conversion.DamagePair(m.Overs, out Subject from, out Subject to)) return null;
            string amount = Num(Math.Abs(m.Value), true);
            if (paint != null) amount = paint(amount);
            // The wording is picked in priority order: thorns, then all damage, then a
            // non-physical source, then physical.
            if (thorns)
                return string.Format(L.Id("ui.stats.thorns-gain-as-extra", "Gain {0} of thorns damage as extra {1} damage"), amount, SubjectText.Adjective(to));
            if (m.Overs != null && Array.IndexOf(m.Overs, Subject.FromAllDamage) >= 0)
                return string.Format(L.Id("ui.stats.gain-all-as-extra", "Gain {0} of damage as extra {1} damage"), amount, SubjectText.Adjective(to));
            if (from != Subject.Physical)
                return string.Format(L.Id("ui.stats.gain-as-extra-directed", "Gain {0} of {1} damage as extra {2} damage"), amount, SubjectText.Adjective(from), SubjectText.Adjective(to));
            return string.Format(L.Id("ui.stats.gain-as-extra", "Gain {0} of physical damage as extra {1} damage"), amount, SubjectText.Adjective(to));
        }

        private static string GainFull(Mod m, Func<string, string> paint = null)
        {
            string line = GainLine(m, paint);
            if (line == null) return null;
            Mod rest = m;
            if (m.Overs != null)
            {
                // The tail keeps only the overs that are not damage types, thorns or
                // FromAllDamage, because the head already names them. The list becomes null when
                // nothing remains.
                Subject[] left = Array.FindAll(m.Overs, o => SubjectGroups.Of(o) != SubjectGroup.DamageType && o != Subject.Thorns && o != Subject.FromAllDamage);
                rest.Overs = left.Length != 0 ? left : null;
            }
            return Linked(Stat.GainAsExtra, line) + AffixSuffix(rest);
        }

        public static string GainRich(Mod m, string good, string bad)
        {
            if (Attrs.Canon(m.Key) != Stat.GainAsExtra) return null;
            // The colour follows Helps, so a positive value uses good unless GainAsExtra is a
            // lowering stat. Only the amount is wrapped in the rich-text colour tag.
            string colour = Helps(Stat.GainAsExtra, m.Value) ? good : bad;
            return GainFull(m, x => "<color=" + colour + ">" + x + "</color>");
        }

        /// <summary>The phantom-strike wording of a row, or null when the row is not about phantom strikes.</summary>
        private static string PhantomWord(Mod m)
        {
            // A row counts when its key is the phantom chance or it carries the PhantomStrike
            // over.
            Stat key = Attrs.Canon(m.Key);
            bool phantom = m.Overs != null && Array.IndexOf(m.Overs, Subject.PhantomStrike) >= 0;
            if (key != Stat.PhantomStrikeChance && !phantom) return null;
            string id, text;
            // Only the listed keys have phantom wording. Any other key returns null even when it
            // carries the over.
            switch (key)
            {
                case Stat.PhantomStrikeChance:
                    id = "chance"; text = "phantom strike chance"; break;
                case Stat.DamagePct:
                    id = "damage"; text = "phantom strike damage"; break;
                case Stat.CritChance:
                    id = "crit-chance"; text = "phantom strike crit chance"; break;
                case Stat.CritDamagePct:
                    id = "crit-damage"; text = "phantom strike crit damage"; break;
                case Stat.AilmentBuildPct:
                    {
                        // Ailment build-up is worded as stagger build-up when the Staggering over
                        // is present.
                        bool stagger = m.Overs != null && Array.IndexOf(m.Overs, Subject.Staggering) >= 0;
                        id = stagger ? "stagger-build" : "ailment-build";
                        text = stagger ? "phantom strike stagger build-up" : "phantom strike ailment build-up";
                        break;
                    }
                default:
                    return null;
            }
            return Wiki.Bind(L.Id("ui.stats.phantom." + id, text), "phantom-strikes");
        }

        /// <summary>Movement speed while swimming is said as swim speed.</summary>
        private static Mod Spoken(Mod m)
        {
            // A movement-speed row with the Swim over becomes a swim-speed row without that over,
            // and it gets a null over list if nothing else remains.
            if (Attrs.Canon(m.Key) != Stat.MoveSpeedPct || m.Overs == null || Array.IndexOf(m.Overs, Subject.Swim) < 0) return m;
            Subject[] rest = Array.FindAll(m.Overs, o => o != Subject.Swim);
            m.Key = Stat.SwimSpeedPct;
            m.Overs = rest.Length != 0 ? rest : null;
            return m;
        }

        /// <summary>A mechanic row in a non-native form that matches a legacy module is said as that module.</summary>
        private static Mod Legacy(Mod m)
        {
            // Base-form rows, rows with no overs and rows already in the mechanic's native form
            // pass through unchanged.
            if (m.Form == Form.Base || m.Overs == null) return m;
            Stat mechanic = Attrs.Canon(m.Key);
            if (m.Form == Attrs.NativeForm(mechanic)) return m;
            // The first legacy alias that matches the mechanic, the form and the overs wins.
            foreach (KeyValuePair<Stat, LegacyModules.Alias> entry in LegacyModules.All)
            {
                LegacyModules.Alias alias = entry.Value;
                if (alias.Mechanic == mechanic && Attrs.NativeForm(entry.Key) == m.Form && alias.Matches(m.Overs))
                {
                    // The alias's own overs are dropped, the value is scaled by the alias factor
                    // and the form becomes Native, so the row reads as that legacy module.
                    Subject[] rest = Array.FindAll(m.Overs, o => Array.IndexOf(alias.Chips, o) < 0);
                    m.Key = entry.Key;
                    m.Form = Form.Native;
                    m.Value *= alias.K;
                    m.Overs = rest.Length != 0 ? rest : null;
                    return m;
                }
            }
            return m;
        }

        /// <summary>The head of a node line: its amount and what it changes, the amount painted by the caller.</summary>
        public static string DescribeHead(Mod m, Func<string, string> paint = null)
        {
            // Swim rewording runs before the legacy match, so a swim row is matched under its swim
            // key. DescribeTail runs the same chain in the same order, so the head and the tail
            // split a row the same way.
            m = Legacy(Spoken(m));
            if (PairSplit(m, paint, out string pair, out Mod rest)) return pair;
            if (CrossbowRecipeSplit(m, paint, out string crossbow, out rest)) return crossbow;
            if (MechanicSplit(m, paint, out string mechanic, out rest)) return mechanic;
            string tree = TreePhraseHead(m, paint);
            if (tree != null) return tree;
            string phantom = PhantomWord(m);
            if (phantom != null) return AdjectiveLine(m, Subject.None, phantom, paint);
            string conversion = ConversionHead(m, paint);
            if (conversion != null) return conversion;
            if (ItemAffixes.IsLocal(m)) return ItemAffixes.DescribeHead(m, paint);
            // The out value rest is not used here. Only DescribeTail needs what remains.
            if (InstantReload(m, out rest)) return InstantReloadHead(m, paint);
            Subject saved = SavedResource(m);
            if (saved != Subject.None) return RefundHead(m, saved, paint);
            string gain = GainLine(m, paint);
            if (gain != null) return gain;
            if (ModuleSplit(m, paint, out string module, out rest)) return module;
            Subject ailment = AilmentOver(m);
            if (ailment != Subject.None) return AdjectiveLine(m, ailment, ShortGen(m), paint);
            Subject area = AreaOver(m);
            Subject type = TypeOver(m);
            if (type != Subject.None || area != Subject.None) return AdjectiveLine(m, area, type, ShortGen(m), paint);
            // Without paint, the row is worded as a whole by DescribeForm.
            if (paint == null) return DescribeForm(m.Key, m.Value, m.Form);

            (Stat key, Form form) = Attrs.Normalize(m.Key, m.Form);
            Form shown = form == Form.Base ? Shown(key) : form;
            string std = Standard(key, m.Value, shown, paint);
            if (std != null) return std;
            if (shown == Form.More) return DescribeMore(key, m.Value);
            if (!I.TryGetValue(key, out Info i) || i.Flag) return Describe(key, m.Value);
            float v = i.Invert ? -m.Value : m.Value;
            string sign = v >= 0 ? (IsConversion(key) ? "" : "+") : "−";
            string amount = Num(Math.Abs(v), i.Pct);
            // With no Less wording, the sign goes inside the painted amount. With one, the amount
            // is unsigned and the wording carries the direction.
            if (i.Less == null) return string.Format(Say(key, i), paint(sign + amount));
            return string.Format(v >= 0 ? Say(key, i) : SayLess(key, i), paint(amount));
        }

        /// <summary>The tail of a node line: the scope, condition or source it applies to.</summary>
        public static string DescribeTail(Mod m)
        {
            m = Legacy(Spoken(m));
            // Each split case words only the overs it left in rest, which keeps this order the
            // same as DescribeHead.
            if (PairSplit(m, null, out _, out Mod rest)) return AffixSuffix(rest);
            if (CrossbowRecipeSplit(m, null, out _, out rest)) return AffixSuffix(rest);
            if (MechanicSplit(m, null, out _, out rest)) return AffixSuffix(rest);
            string tree = TreePhraseTail(m);
            if (tree != null) return tree;
            // Phantom rows leave out the PhantomStrike over and any ailment over, which the head
            // already names.
            if (PhantomWord(m) != null) return AffixSuffix(m, Subject.PhantomStrike, AilmentOver(m));
            string conversion = ConversionTail(m);
            if (conversion != null) return conversion;
            // Local item affixes leave out the Item and Attack overs from the tail.
            if (ItemAffixes.IsLocal(m)) return AffixSuffix(m, Subject.Item, Subject.Attack);
            if (InstantReload(m, out rest)) return AffixSuffix(rest);
            Subject saved = SavedResource(m);
            if (saved != Subject.None) return SavedTail(m, saved);
            // A gain row's tail leaves out every damage-type, thorns and FromAllDamage over,
            // because GainLine already names them in the head.
            if (GainLine(m) != null)
            {
                rest = m;
                if (m.Overs != null)
                {
                    Subject[] left = Array.FindAll(m.Overs, o => SubjectGroups.Of(o) != SubjectGroup.DamageType && o != Subject.Thorns && o != Subject.FromAllDamage);
                    rest.Overs = left.Length != 0 ? left : null;
                }
                return AffixSuffix(rest);
            }
            if (ModuleSplit(m, null, out _, out rest)) return AffixSuffix(rest);
            Subject ailment = AilmentOver(m);
            // The ailment row is first passed through NoMates with its ailment, then the ailment
            // is excluded from the suffix.
            if (ailment != Subject.None) return AffixSuffix(NoMates(m, ailment), ailment);
            Subject area = AreaOver(m);
            Subject type = TypeOver(m);
            // Area and type overs said by the head are excluded from the tail in the same way.
            if (type != Subject.None || area != Subject.None) return AffixSuffix(NoMates(m, type), type, area);
            // Plain rows get their full suffix followed by Dangling's text.
            return AffixSuffix(m) + Dangling(m);
        }
    }
}
