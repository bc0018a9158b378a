/*
 * Builds the readable tooltip text for stat modifiers. Single values go through Describe or
 * DescribeForm, and whole Mod values go through DescribeHead. DescribeHead first normalizes a Mod,
 * then tries a chain of special phrasings (class, leech, pairs, conversion, instant reload,
 * refund, gain-as-extra and others), and the first non-null result wins. When none of these apply,
 * it falls back to the per-stat format table. Per-stat behaviour lives in static lookups keyed by
 * Stat, which steer the wording, the sign, caps, tags and whether the stat scales base values. Num
 * shapes every number, and inverted stats flip their value before the sign is chosen.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static partial class StatText
    {
        /// <summary>
        /// For these stats, a Mod whose Overs include Self counts as helping when negative,
        /// whatever Lower says.
        /// </summary>
        private static readonly HashSet<Stat> OnBearer = new HashSet<Stat>();

        /// <summary>
        /// P, F and Flag differ only in whether the entry is a percent or a flag; none of them sets
        /// the invert field.
        /// </summary>
        private static StatText.Info P(string f) { return new StatText.Info(f, true, false, false); }
        private static StatText.Info F(string f) { return new StatText.Info(f, false, false, false); }
        private static StatText.Info Flag(string f) { return new StatText.Info(f, false, true, false); }
        /// <summary>
        /// Overwrites any existing entry for s, so a later call replaces the earlier wording; the
        /// invert field is always false.
        /// </summary>
        internal static void AddCustom(Stat s, string text, bool percent, bool flag)
        { I[s] = new StatText.Info(text, percent, flag, false); }
        /// <summary>
        /// Percent entry with a second wording used when the value, after any inversion, is
        /// negative; only the magnitude is then shown.
        /// </summary>
        private static StatText.Info M(string more, string less) { return new StatText.Info(more, true, false, false) { Less = less }; }
        /// <summary>
        /// Looks up the key "stat.&lt;name&gt;.fmt" with Fmt as its default and passes the result
        /// to Wiki.Live.
        /// </summary>
        private static string Say(Stat s, StatText.Info i)
        { return Wiki.Live(L.Id("stat." + s + ".fmt", i.Fmt)); }

        /// <summary>
        /// Returns null for stats with no entry and for non-flag stats, so callers can use the
        /// result as a test.
        /// </summary>
        public static string FlagText(Stat s)
        { StatText.Info info; return I.TryGetValue(s, out info) && info.Flag ? WithKey(s, Say(s, info)) : null; }

        private static string SayLess(Stat s, StatText.Info i)
        { return L.Id("stat." + s + ".less", i.Less); }

        /// <summary>
        /// Seen(s) runs first, so both the lookup and the attribute name use the stat it returns.
        /// </summary>
        public static string ShortName(Stat s)
        {
            s = Seen(s);
            StatText.Info i;
            if (!I.TryGetValue(s, out i)) { return L.Id("ui.stats.node", "Node"); }
            // A non-flag stat that has an attribute name uses that name, looked up under its
            // canonical live stat.
            if (!i.Flag)
            {
                Stat live = Attrs.Canon(Attrs.Live(s));
                var n = AttrNames.Of(live);
                if (n != null && !string.IsNullOrEmpty(n.Name)) return L.Id("attr." + live + ".name", n.Name);
            }
            string s2 = Say(s, i).Replace("{0}", "").Trim();   // strip the value placeholder
            // The length guard avoids indexing an empty string when the format held only the
            // placeholder.
            if (s2.Length > 0) { s2 = char.ToUpper(s2[0]) + s2.Substring(1); }
            return s2.Length > 0 ? s2 : L.Id("ui.stats.node", "Node");
        }

        public static bool IsAbility(Stat s) { return A.ContainsKey(s) && (IsFlag(s) || Passive.ContainsKey(s)); }
        public static string AbilityName(Stat s)
        {
            string n;
            return IsAbility(s) && A.TryGetValue(s, out n) ? L.Id("stat." + s + ".ability", n) : null;
        }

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
        /// Zero never helps in either direction; for a Lower stat, -0.1 helps and 0.1 does not.
        /// </summary>
        public static bool Helps(Stat s, float v) { return Lower.Contains(s) ? v < 0f : v > 0f; }

        /// <summary>
        /// The Self rule only applies to OnBearer stats and takes priority over Lower.
        /// </summary>
        public static bool Helps(Mod m)
        { return OnBearer.Contains(m.Key) && m.Overs != null && Array.IndexOf(m.Overs, Subject.Self) >= 0 ? m.Value < 0f : Helps(m.Key, m.Value); }

        /// <summary>
        /// Checks run in priority order: NoBase, WholeValue, then the name patterns, then the unit
        /// and native form. A stat named "...SpeedPct" or starting with "Spd_" scales base unless
        /// NoBase lists it.
        /// </summary>
        public static bool ScalesBase(Stat s)
        {
            if (NoBase.Contains(s)) { return false; }
            if (WholeValue.Contains(s)) { return true; }
            string n = s.ToString();
            if (n.EndsWith("SpeedPct") || n.StartsWith("Spd_")) { return true; }
            return Attrs.Unit(s) != AttrUnit.Percent && Attrs.NativeForm(s) == Form.Inc;
        }
        public static bool Lowers(Stat s) { return Lower.Contains(s); }

        public static float CapOf(Stat s) { float c; return C.TryGetValue(s, out c) ? c : 0f; }
        /// <summary>
        /// With cap 0.75, a value of 0.9 becomes 0.75. With cap -0.5, a value of -0.8 becomes -0.5.
        /// Values on the allowed side pass unchanged.
        /// </summary>
        public static float Clamp(Stat s, float v)
        {
            float c;
            if (!C.TryGetValue(s, out c) || c == 0f) { return v; }
            return c > 0f ? Mathf.Min(v, c) : Mathf.Max(v, c);
        }
        /// <summary>
        /// The comparison is strict, so a value equal to the cap is not over it.
        /// </summary>
        public static bool OverCap(Stat s, float v)
        {
            float c = CapOf(s);
            return c != 0f && (c > 0f ? v > c : v < c);
        }

        public static string[] Tags(Stat s) { string[] t; return T.TryGetValue(s, out t) ? t : new string[0]; }
        /// <summary>
        /// TagSource gives the default name and TagName the looked-up name under "tag.&lt;tag&gt;".
        /// Both return the raw tag when it is unknown.
        /// </summary>
        public static string TagSource(string tag) { string n; return TagNames.TryGetValue(tag, out n) ? n : tag; }
        public static string TagName(string tag) { string n; return TagNames.TryGetValue(tag, out n) ? L.Id("tag." + tag, n) : tag; }
        /// <summary>
        /// Collects tag display names from every modifier, without duplicates, in the order they
        /// first appear. Two tags that share a display name count once.
        /// </summary>
        public static List<string> Topics(IEnumerable<KeyValuePair<Stat, float>> mods)
        {
            var seen = new List<string>();
            foreach (var m in mods)
                foreach (string t in Tags(m.Key))
                {
                    string name = TagName(t);
                    if (!seen.Contains(name)) { seen.Add(name); }
                }
            return seen;
        }

        /// <summary>
        /// Unknown stats yield an empty format string, all flags false and a null Less.
        /// </summary>
        public static (string, bool, bool, bool, string) FormatInfo(Stat s)
        {
            StatText.Info i;
            return I.TryGetValue(s, out i) ? (i.Fmt, i.Pct, i.Flag, i.Invert, i.Less) : ("", false, false, false, (string)null);
        }
        public static bool IsFlag(Stat s) { StatText.Info i; return I.TryGetValue(s, out i) && i.Flag; }
        public static bool IsConversion(Stat s) { return Attrs.Canon(s) == Stat.Conversion; }

        /// <summary>
        /// Only MassPlant is changed, and only when a key is configured and is not None. Its
        /// configured key name then fills {0}; otherwise the line is returned unformatted.
        /// </summary>
        public static string WithKey(Stat s, string line)
        {
            return s != Stat.MassPlant || Plugin.MassPlantKey == null || Plugin.MassPlantKey.Value.MainKey == KeyCode.None
                ? line : string.Format(line, Plugin.MassPlantKey.Value.MainKey.ToString());
        }

        // Never fixed decimals: 0.0015f is 0.15%, and "0.00%" says nothing.
        internal static string Num(float a, bool pct = false)
        {
            // Percent values are scaled by 100 first, so 0.0015 gives 0.15 and then "0.15%", and
            // 2.5 gives "250%". A negative input keeps its minus sign from ToString, so most
            // callers pass the absolute value and add their own sign.
            float v = pct ? a * 100f : a;
            float x = Math.Abs(v);
            string t = v.ToString(x >= 100f ? "0.#" : x >= 1f ? "0.##" : "0.####", L.Numbers);
            return pct ? t + "%" : t;
        }

        /// <summary>
        /// Puts a space before each capital that follows a lowercase letter, and keeps runs of
        /// capitals together. For example, "MoveSpeedPct" becomes "Move Speed Pct", then "Move
        /// Speed", then "move speed".
        /// </summary>
        private static string FallbackName(Stat s)
        {
            string n = s.ToString().Replace('_', ' ');
            var sb = new System.Text.StringBuilder(n.Length + 12);
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                if (i > 0 && char.IsUpper(c) && n[i - 1] != ' ' && !char.IsUpper(n[i - 1])) { sb.Append(' '); }
                sb.Append(c);
            }
            return sb.ToString()
                .Replace(" Pct", "").Replace(" Flat", "")
                .Replace("Crit", "Critical strike").Replace("Crit ", "Critical strike ")
                .Replace("Dmg ", "Damage ").Replace("Dmg", "Damage")
                .Replace("Spd ", "Speed ").Replace("Spd", "Speed")
                .ToLowerInvariant();
        }
        private static string FallbackLine(Stat s, float v, Form form)
        {
            string name = FallbackName(s);
            // The More form shows a multiplier of one plus the value, so 0.2 gives "×1.2" followed
            // by the name.
            if (form == Form.More) { return "×" + (1f + v).ToString("0.##", L.Numbers) + " " + name; }
            // Percent is chosen when the stat name contains "Pct" or "Chance", or when the form is
            // Inc.
            bool pct = s.ToString().Contains("Pct") || s.ToString().Contains("Chance") || form == Form.Inc;
            return (v >= 0f ? "+" : "−") + Num(Math.Abs(v), pct) + " " + name;
        }

        public static string Describe(Stat s, float v)
        {
            string own = DescribeOwn(s, v);
            // The row check runs on the original s, not on the converted stat that DescribeOwn
            // works with.
            return Gems.GemSystem.OffRow(s, null) ? Gems.GemSystem.MarkOff(own) : own;
        }

        private static string DescribeOwn(Stat s, float v)
        {
            // Both s and v are passed by reference into LegacyEvasion.Convert, so every later
            // branch sees the converted pair.
            s = Seen(Attrs.Live(s));
            LegacyEvasion.Convert(ref s, ref v);
            // Cooldown, old leech and ResourceLeechPct stats are routed through DescribeMod as
            // whole modifiers.
            if (SkillCooldown.Is(s)) { return DescribeMod(new Mod(s, v)); }
            if (Leech.IsOld(s) || s == Stat.ResourceLeechPct)
            { return DescribeMod(new Mod(s, v)); }
            // Legacy "more" stats are shown as their canonical stat, with the value passed through
            // Attrs.LegacyValue.
            if (Attrs.IsLegacyMore(s))
            { return DescribeMore(Attrs.Canon(s), Attrs.LegacyValue(s, v)); }
            if (!I.TryGetValue(s, out var info)) { return FallbackLine(s, v, Shown(s)); }

            // Attribute-named stats take the shared increased, reduced, multiplier or flat wording
            // before any per-stat format.
            string attr = Standard(s, v, Shown(s));
            if (attr != null) { return attr; }

            if (OwnPhrase.Contains(s))
            { return Linked(s, string.Format(Say(s, info), Num(v, info.Pct))); }

            if (Passive.TryGetValue(s, out var sentence)) { return sentence(Bare); }
            if (info.Flag)
            {
                // Flag lines carry no number; the value is ignored, apart from the MassPlant key
                // fill.
                string line = WithKey(s, Say(s, info));
                return PassiveTree.Gems.GrantText.Decorate(s, line);
            }
            // Inversion comes before the sign choice, so an inverted percent stat with 0.1 reads
            // "−10%".
            if (info.Invert) { v = -v; }
            if (info.Less != null)
            { return Linked(s, string.Format(v >= 0f ? Say(s, info) : SayLess(s, info), Num(Math.Abs(v), info.Pct))); }
            string sign = v >= 0f ? "+" : "−";
            // Conversion shows no plus for positive values, but still shows a minus for negative
            // ones.
            if (IsConversion(s)) { sign = v >= 0f ? "" : "−"; }
            string num = Num(Math.Abs(v), info.Pct);
            return Linked(s, string.Format(Say(s, info), sign + num));
        }

        /// <summary>
        /// Returns null to tell the caller to use another path. This happens for stats with no
        /// attribute name, unknown stats, flag, Passive, OwnPhrase and conversion stats. The wrap
        /// function touches only the number text, never the stat words.
        /// </summary>
        private static string Standard(Stat s, float v, Form form, Func<string, string> wrap = null)
        {
            var an = AttrNames.Of(s);
            StatText.Info i;
            if (an == null || !I.TryGetValue(s, out i) || i.Flag || Passive.ContainsKey(s) || OwnPhrase.Contains(s)) { return null; }
            if (IsConversion(s)) { return null; }
            if (i.Invert) { v = -v; }
            wrap = wrap ?? (x => x);
            string bound = L.Id("attr." + Attrs.Canon(s) + ".gen", an.Gen);
            // The attribute's generic name is bound against the stat's own format string before it
            // is placed after the number.
            bound = Wiki.Bind(bound, i.Fmt);
            if (form == Form.Inc)
            {
                // The Inc form is always shown as a percent magnitude, with "increased" or
                // "reduced" chosen by the sign.
                string verb = v >= 0f ? L.Id("stat.fmt.increased", "{0} increased {1}") : L.Id("stat.fmt.reduced", "{0} reduced {1}");
                return string.Format(verb, wrap(Num(Math.Abs(v), true)), bound);
            }
            if (form == Form.More)
            { return string.Format(L.Id("ui.stats.text", "{0} {1}"), wrap("×" + (1f + v).ToString("0.##", L.Numbers)), bound); }
            // A unit other than the default one makes the flat number a percent. A unit suffix is
            // appended unless it is "%", which the percent form already shows.
            bool pct = Attrs.Unit(s) != default(AttrUnit);
            string unit = an.Unit != null && an.Unit != "%" ? " " + L.Id("attr." + Attrs.Canon(s) + ".unit", an.Unit) : "";
            return string.Format(L.Id("ui.stats.text", "{0} {1}"), wrap((v >= 0f ? "+" : "−") + Num(Math.Abs(v), pct) + unit), bound);
        }

        /// <summary>
        /// Stats whose native form is Native are shown in the Inc form.
        /// </summary>
        private static Form Shown(Stat s)
        { Form n = Attrs.NativeForm(s); return n != Form.Native ? n : Form.Inc; }
        private static string Linked(Stat s, string line)
        {
            // Three stats link to fixed pages; every other line is bound against the stat's own
            // format string.
            if (s == Stat.ChargeNextAttack) { return Wiki.Wrap("charged-attack", line); }
            if (s == Stat.FishReelSpeedPct) { return Wiki.Wrap("reeling", line); }
            if (s == Stat.DeathXpLossPct) { return Wiki.Wrap("death-xp", line); }
            return Wiki.Bind(line, FormatInfo(s).Item1);
        }

        public static string DescribeForm(Stat s, float v, Form f)
        {
            (s, f) = Attrs.Normalize(s, f);
            if (s == Stat.LowHealthThreshold) { return Describe(s, v); }
            string attr = Standard(s, v, f == Form.Native ? Shown(s) : f);
            if (attr != null) { return Linked(s, attr); }

            if (f == Form.More) { return Linked(s, DescribeMore(s, v)); }
            // The Native form, unknown stats and flags fall back to Describe, which also handles
            // legacy and special stats.
            if (f == Form.Native || !I.TryGetValue(s, out var info) || info.Flag) { return Describe(s, v); }
            if (info.Invert) { v = -v; }
            string sign = v >= 0f ? IsConversion(s) ? "" : "+" : "−";
            float a = Math.Abs(v);
            AttrUnit u = Attrs.Unit(s);
            // A Flat value on a stat with a unit is shown as a percent followed by " of base", so
            // 0.05 gives "+5% of base".
            if (f == Form.Flat)
            {
                return u == default(AttrUnit) ? string.Format(Say(s, info), sign + Num(a, false))
                    : string.Format(Say(s, info), sign + Num(a, true)) + L.Id("ui.stats.of-base", " of base");
            }
            // For forms other than Flat, a percent-unit stat adds " of total", while other units
            // show the bare percent.
            if (u != AttrUnit.Percent) { return string.Format(Say(s, info), sign + Num(a, true)); }
            return string.Format(Say(s, info), sign + Num(a, true)) + L.Id("ui.stats.of-total", " of total");
        }

        /// <summary>
        /// Each thread has its own value, which stays false on any thread that never sets it.
        /// </summary>
        [ThreadStatic] public static bool ClassContext;

        /// <summary>
        /// Each thread has its own value, which stays null on any thread that never sets it.
        /// </summary>
        [ThreadStatic] public static Func<Subject, string, string> PaintSubject;

        /// <summary>
        /// Returns false for anything that is not a conversion. Otherwise the source and target
        /// come from Conversion.DamagePair, and thorns is set when Overs include Thorns.
        /// </summary>
        private static bool ConversionParts(Mod m, out Subject from, out Subject to, out bool thorns)
        {
            from = to = Subject.None;
            thorns = false;
            if (Attrs.Canon(m.Key) != Stat.Conversion) { return false; }
            thorns = m.Overs != null && Array.IndexOf(m.Overs, Subject.Thorns) >= 0;
            return Conversion.DamagePair(m.Overs, out from, out to);
        }
        // `paint` guards the shown value alone, not the color words around it.
        private static string ConversionHead(Mod m, Func<string, string> paint = null)
        {
            if (!ConversionParts(m, out var from, out var to, out bool thorns)) { return null; }
            // A conversion with no source subject is worded as coming from physical damage.
            string fromWord = SubjectText.Adjective(from == Subject.None ? Subject.Physical : from);
            if (thorns) { fromWord = L.Id("ui.stats.thorns", "thorns") + " " + fromWord; }
            string num = Num(Math.Abs(m.Value), true);
            return Linked(Stat.Conversion,
                string.Format(L.Id("ui.stats.damage-converted-to", "{0} {1} damage converted to {2}"),
                    paint != null ? paint(num) : num, fromWord, SubjectText.Adjective(to)));
        }
        // The rest of the line after the head.
        private static string ConversionTail(Mod m)
        {
            if (!ConversionParts(m, out var from, out var to, out bool thorns)) { return null; }
            var rest = m;
            var keep = new List<Subject>();
            // Drops the source, the target and Thorns, which the head already names, and builds
            // the rest of the line from the remaining subjects.
            foreach (var o in m.Overs ?? new Subject[0])
                if (o != from && o != to && o != Subject.Thorns) { keep.Add(o); }
            rest.Overs = keep.ToArray();
            return AffixSuffix(rest);
        }
        private static string ConversionLine(Mod m)
        {
            string head = ConversionHead(m);
            // Returns null when the Mod is not a conversion, so callers can test the result.
            return head == null ? null : head + ConversionTail(m);
        }

        public static bool Instant(Stat s)
        {
            // Canonicalizes each stat before comparing it with the fixed set, so legacy aliases of
            // these stats also count.
            return Attrs.Canon(s) == Stat.Reload || Attrs.Canon(s) == Stat.OnslaughtChance || Attrs.Canon(s) == Stat.BuffChance
                || Attrs.Canon(s) == Stat.ThrowInventoryBomb || Attrs.Canon(s) == Stat.InstantActionChance
                || Attrs.Canon(s) == Stat.Restore || Attrs.Canon(s) == Stat.ChargeNextAttack
                || Attrs.Canon(s) == Stat.RageGain || Attrs.Canon(s) == Stat.AftershockChance
                || Attrs.Canon(s) == Stat.RepeatChance || Attrs.Canon(s) == Stat.PhantomStrikeChance || Attrs.Canon(s) == Stat.ImmobilizeChance
                || Attrs.Canon(s) == Stat.ChargedEffectDoubleChance || Attrs.Canon(s) == Stat.RestoreOverTime
                || Attrs.Canon(s) == Stat.RechargeStart || Attrs.Canon(s) == Stat.RecoveryGuard
                || Attrs.Canon(s) == Stat.ShieldSpend || Attrs.Canon(s) == Stat.Consume
                || Attrs.Canon(s) == Stat.Transfer || Attrs.Canon(s) == Stat.Siphon;
        }

        // What a fired chance hands back.
        private static Subject SavedResource(Mod m)
        {
            // Only RefundChance in the Native or Flat form qualifies. Seed, Bait and Brew win
            // first, in the order they appear in Overs. The paired checks follow in a fixed order:
            // Evade with OfStamina, then Shooting, then ThrownAmmo with Throwing, then Bombs with
            // Throwing. For example, Overs {Throwing, Bombs} yields Bombs.
            if (Attrs.Canon(m.Key) != Stat.RefundChance || (m.Form != Form.Native && m.Form != Form.Flat)) { return Subject.None; }
            var o = m.Overs ?? new Subject[0];
            foreach (Subject res in o)
                if (res == Subject.Seed || res == Subject.Bait || res == Subject.Brew) { return res; }
            if (Array.IndexOf(o, Subject.Evade) >= 0 && Array.IndexOf(o, Subject.OfStamina) >= 0) { return Subject.OfStamina; }
            if (Array.IndexOf(o, Subject.Shooting) >= 0) { return Subject.Shooting; }
            if (Array.IndexOf(o, Subject.ThrownAmmo) >= 0 && Array.IndexOf(o, Subject.Throwing) >= 0)
            { return Subject.ThrownAmmo; }
            if (Array.IndexOf(o, Subject.Bombs) >= 0 && Array.IndexOf(o, Subject.Throwing) >= 0) { return Subject.Bombs; }
            return Subject.None;
        }
        /// <summary>
        /// Gives the companion subject that the head's wording already covers, so the tail can
        /// leave it out. For shooting, Bows is checked before Crossbows.
        /// </summary>
        private static Subject SavedAlso(Mod m, Subject saved)
        {
            var o = m.Overs ?? new Subject[0];
            if (saved == Subject.OfStamina) { return Subject.Evade; }
            if (saved == Subject.Bombs || saved == Subject.ThrownAmmo) { return Subject.Throwing; }
            if (saved == Subject.Shooting)
                return Array.IndexOf(o, Subject.Bows) >= 0 ? Subject.Bows : Array.IndexOf(o, Subject.Crossbows) >= 0 ? Subject.Crossbows : Subject.None;
            return Subject.None;
        }
        private static string SavedTail(Mod m, Subject saved)
        { return AffixSuffix(m, saved, SavedAlso(m, saved)); }

        private static bool InstantReload(Mod m, out Mod rest)
        {
            rest = m;
            // Removes only the first ReloadStart gate. Gates becomes null when none remain, and
            // rest is m itself when this returns false.
            if (Attrs.Canon(m.Key) != Stat.InstantActionChance || m.Gates == null) { return false; }
            int at = Array.FindIndex(m.Gates, g => g.After == Trigger.ReloadStart);
            if (at < 0) { return false; }
            var gs = new List<Gate>(m.Gates);
            gs.RemoveAt(at);
            rest.Gates = gs.Count > 0 ? gs.ToArray() : null;
            return true;
        }
        private static string InstantReloadHead(Mod m, Func<string, string> paint = null)
        {
            string num = Num(Math.Abs(m.Value), true);
            return Wiki.Wrap("reload", string.Format(
                L.Id("ui.stats.chance-instant-reload", "{0} chance to reload instantly"),
                paint != null ? paint(num) : num));
        }
        /// <summary>
        /// The paint function shapes only the number, which is always a percent of the magnitude.
        /// ThrownAmmo and the generic resource case return straight from their branches.
        /// </summary>
        private static string RefundHead(Mod m, Subject resource, Func<string, string> paint = null)
        {
            string num = Num(Math.Abs(m.Value), true);
            if (paint != null) { num = paint(num); }
            string s;
            if (resource == Subject.Shooting)
                s = SavedAlso(m, resource) == Subject.Bows ? L.Id("ui.stats.chance-save-arrow", "{0} chance to save arrow on shot")
                    : SavedAlso(m, resource) == Subject.Crossbows ? L.Id("ui.stats.chance-save-bolt", "{0} chance to save bolt on shot")
                    : L.Id("ui.stats.chance-save-ammo", "{0} chance to save arrow or bolt on shot");
            else if (resource == Subject.OfStamina) { s = L.Id("ui.stats.chance-free-evasion", "{0} chance to evade without spending stamina"); }
            else if (resource == Subject.Bombs) { s = L.Id("ui.stats.chance-save-bomb", "{0} chance to save bomb on bomb throw"); }
            else if (resource == Subject.ThrownAmmo) { return string.Format(L.Id("ui.stats.chance-save-thrown-ammo", "{0} chance not to consume {1} when throwing"), num, Wiki.Wrap("thrown-ammo", L.Id("ui.stats.thrown-ammo-word", "ammunition"))); }
            else { return string.Format(L.Id("ui.stats.chance-save-resource", "{0} chance to save {1}"), num, SubjectText.Say(resource)); }
            return string.Format(s, num);
        }

        // Gain as Extra as its own sentence, optionally minus its modifier tail.
        private static string GainLine(Mod m, Func<string, string> paint = null)
        {
            // Wording priority: thorns first, then damage from all sources, then a non-physical
            // source, then the physical default. Returns null unless the stat is GainAsExtra with
            // a readable damage pair.
            if (Attrs.Canon(m.Key) != Stat.GainAsExtra) { return null; }
            bool thorns = m.Overs != null && Array.IndexOf(m.Overs, Subject.Thorns) >= 0;
            if (!Conversion.DamagePair(m.Overs, out var from, out var to)) { return null; }
            string num = Num(Math.Abs(m.Value), true);
            if (paint != null) { num = paint(num); }
            if (thorns) { return string.Format(L.Id("ui.stats.thorns-gain-as-extra", "Gain {0} of thorns damage as extra {1} damage"), num, SubjectText.Adjective(to)); }
            if (m.Overs != null && Array.IndexOf(m.Overs, Subject.FromAllDamage) >= 0)
            { return string.Format(L.Id("ui.stats.gain-all-as-extra", "Gain {0} of damage as extra {1} damage"), num, SubjectText.Adjective(to)); }
            if (from != Subject.Physical)
                return string.Format(L.Id("ui.stats.gain-as-extra-directed", "Gain {0} of {1} damage as extra {2} damage"), num, SubjectText.Adjective(from), SubjectText.Adjective(to));
            return string.Format(L.Id("ui.stats.gain-as-extra", "Gain {0} of physical damage as extra {1} damage"), num, SubjectText.Adjective(to));
        }

        private static string GainFull(Mod m, Func<string, string> paint = null)
        {
            string head = GainLine(m, paint);
            if (head == null) { return null; }
            var rest = m;
            if (m.Overs != null)
            {
                // Damage types, Thorns and FromAllDamage already appear in the head, so only the
                // other subjects reach the tail; Overs becomes null when none are left.
                var kept = Array.FindAll(m.Overs, o => SubjectGroups.Of(o) != SubjectGroup.DamageType && o != Subject.Thorns && o != Subject.FromAllDamage);
                rest.Overs = kept.Length > 0 ? kept : null;
            }
            return Linked(Stat.GainAsExtra, head) + AffixSuffix(rest);
        }
        public static string GainRich(Mod m, string good, string bad)
        {
            if (Attrs.Canon(m.Key) != Stat.GainAsExtra) { return null; }
            // The colour follows Helps for GainAsExtra, and the rich-text tags wrap only the
            // number.
            string colour = Helps(Stat.GainAsExtra, m.Value) ? good : bad;
            return GainFull(m, x => "<color=" + colour + ">" + x + "</color>");
        }

        private static string PhantomWord(Mod m)
        {
            Stat k = Attrs.Canon(m.Key);
            bool phantom = m.Overs != null && Array.IndexOf(m.Overs, Subject.PhantomStrike) >= 0;
            // This applies when the stat is PhantomStrikeChance or Overs include PhantomStrike.
            // Only the five stats listed below have wording; any other stat returns null.
            if (k != Stat.PhantomStrikeChance && !phantom) { return null; }
            string noun;
            string fallback;
            switch (k)
            {
                case Stat.PhantomStrikeChance: noun = "chance"; fallback = "phantom strike chance"; break;
                case Stat.DamagePct: noun = "damage"; fallback = "phantom strike damage"; break;
                case Stat.CritChance: noun = "crit-chance"; fallback = "phantom strike crit chance"; break;
                case Stat.CritDamagePct: noun = "crit-damage"; fallback = "phantom strike crit damage"; break;
                case Stat.AilmentBuildPct:
                {
                    bool stagger = m.Overs != null && Array.IndexOf(m.Overs, Subject.Staggering) >= 0;
                    noun = stagger ? "stagger-build" : "ailment-build";
                    fallback = stagger ? "phantom strike stagger build-up" : "phantom strike ailment build-up";
                    break;
                }
                default: return null;
            }
            return Wiki.Bind(L.Id("ui.stats.phantom." + noun, fallback), "phantom-strikes");
        }

        private static Mod Spoken(Mod m)
        {
            // A MoveSpeedPct modifier scoped to Swim is re-keyed as SwimSpeedPct with Swim
            // removed, so the wording names swimming directly.
            if (Attrs.Canon(m.Key) != Stat.MoveSpeedPct || m.Overs == null || Array.IndexOf(m.Overs, Subject.Swim) < 0) { return m; }
            var rest = Array.FindAll(m.Overs, o => o != Subject.Swim);
            m.Key = Stat.SwimSpeedPct;
            m.Overs = rest.Length > 0 ? rest : null;
            return m;
        }

        private static Mod Legacy(Mod m)
        {
            // Nothing changes for the Native form, when Overs are missing, or when the form
            // already matches the live stat's native form.
            if (m.Form == Form.Native || m.Overs == null) { return m; }
            Stat live = Attrs.Canon(m.Key);
            if (m.Form == Attrs.NativeForm(live)) { return m; }
            foreach (var a in LegacyModules.All)
            {
                var alias = a.Value;
                // The first entry wins when its mechanic matches the live stat, its native form
                // equals the Mod's form and its chips match Overs. That entry's chips are removed
                // and the value is scaled by K; for example, K 0.5 turns 0.2 into 0.1.
                if (alias.Mechanic != live || Attrs.NativeForm(a.Key) != m.Form || !alias.Matches(m.Overs)) { continue; }
                var rest = Array.FindAll(m.Overs, o => Array.IndexOf(alias.Chips, o) < 0);
                m.Key = a.Key;
                m.Form = Form.Native;
                m.Value *= alias.K;
                m.Overs = rest.Length > 0 ? rest : null;
                return m;
            }
            return m;
        }

        // The head words alone, for the place a parent supplies the subject.
        public static string DescribeHead(Mod m, Func<string, string> paint = null)
        { return TreeElemental.Veiled ? TreeElemental.VeilWords(DescribeHeadOwn(m, paint)) : DescribeHeadOwn(m, paint); }

        /// <summary>
        /// Skips both the veil and the paint.
        /// </summary>
        internal static string DescribeHeadPlain(Mod m)
        { return DescribeHeadOwn(m, null); }

        private static string DescribeHeadOwn(Mod m, Func<string, string> paint)
        {
            // Normalization order matters: leech first, then swim, then legacy aliases, so each
            // step sees the output of the one before.
            m = Legacy(Spoken(Leech.Live(m)));
            if (m.Key == Stat.LowHealthThreshold) { return Describe(m.Key, m.Value); }
            // The branches below are in priority order, and the first non-null result is returned.
            string cls = ClassPhrase(m, paint);
            if (cls != null) { return cls; }
            if (Leech.Line(m, paint, out string leech, out Mod rest)) { return leech; }
            if (PairSplit(m, paint, out string pair, out rest)) { return pair; }
            if (CrossbowRecipeSplit(m, paint, out string recipe, out rest)) { return recipe; }
            if (MechanicSplit(m, paint, out string mechanic, out rest)) { return mechanic; }
            string tree = TreePhraseHead(m, paint);
            if (tree != null) { return tree; }
            string phantom = PhantomWord(m);
            if (phantom != null) { return AdjectiveLine(m, Subject.None, phantom, paint); }
            string conversion = ConversionHead(m, paint);
            if (conversion != null) { return conversion; }
            if (ItemAffixes.IsLocal(m)) { return ItemAffixes.DescribeHead(m, paint); }
            if (InstantReload(m, out rest)) { return InstantReloadHead(m, paint); }
            Subject saved = SavedResource(m);
            if (saved != Subject.None) { return RefundHead(m, saved, paint); }
            string gain = GainLine(m, paint);
            if (gain != null) { return gain; }
            if (ModuleSplit(m, paint, out string mod, out rest)) { return mod; }
            Subject ailment = AilmentOver(m);
            if (ailment != Subject.None) { return AdjectiveLine(m, ailment, ShortGen(m), paint); }
            Subject area = AreaOver(m), type = TypeOver(m);
            if (type != Subject.None || area != Subject.None) { return AdjectiveLine(m, area, type, ShortGen(m), paint); }
            // The unpainted path hands off to DescribeForm. The painted path below repeats its
            // logic so that paint can reach the number, and it adds no " of base" or " of total"
            // suffix.
            if (paint == null) { return DescribeForm(m.Key, m.Value, m.Form); }
            // Standard before the hand-written branches, so `paint` shapes its number.
            var (nk, nf) = Attrs.Normalize(m.Key, m.Form);
            var shown = nf == Form.Native ? Shown(nk) : nf;
            string attr = Standard(nk, m.Value, shown, paint);
            if (attr != null) { return attr; }
            if (shown == Form.More) { return DescribeMore(nk, m.Value); }
            if (!I.TryGetValue(nk, out var info) || info.Flag) { return Describe(nk, m.Value); }
            float v = info.Invert ? -m.Value : m.Value;
            string sign = v >= 0f ? IsConversion(nk) ? "" : "+" : "−";
            string num = Num(Math.Abs(v), info.Pct);
            // The sign is painted together with the number; with a Less wording, only the
            // magnitude is painted.
            if (info.Less == null) { return string.Format(Say(nk, info), paint(sign + num)); }
            return string.Format(v >= 0f ? Say(nk, info) : SayLess(nk, info), paint(num));
        }
    }
}
