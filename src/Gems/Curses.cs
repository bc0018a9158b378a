/*
 * Keeps every curse on a creature as one delimited string in its ZDO under Key, with a weakly
 * keyed cache so readers re-parse only when that string changes. Cast and Transfer work out a
 * value, duration and limit on the caster's side. They then call Store directly when this peer
 * owns the wearer's view, or send the PT_GemCurse RPC, which Listen registers per view and which
 * runs Store on the owner. Store is the only writer: it prunes, merges, enforces the per-caster
 * limit and rewrites the string. Every reader compares expiry with the shared Now clock, so
 * expired entries are ignored even before the next write drops them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>Curses on characters: each entry is one caster's curse id with a value and an expiry, stored on the wearer's ZDO.
    /// Same-named entries combine strongest-wins; different names stack.
    /// <para>• **Enfeeble** (curse-enfeeble): the wearer's hits deal (1 − e) of what they would.</para>
    /// <para>• **Despair** (curse-armour): hits on the wearer gain physical damage scaled by its body armour.</para>
    /// <para>• **Fracture** (curse-stagger): the wearer takes more stagger damage.</para>
    /// <para>• **Resistances** (curse-elements, curse-spirit, curse-poison): the wearer's resistance lowered, read through `ResistDown`.</para>
    /// <para>• **Breaks** (curse-break): read through `BreakTaken`.</para>
    /// <para>• **Temporal Chains** (curse-time): slows the wearer's clock. Reads `TimeSlow(target)`.</para>
    /// </summary>
    public static class Curses
    {
        /// <summary>
        /// ZDO string key that holds a wearer's whole curse list in the format produced by Write;
        /// Store rewrites the entire string on every change.
        /// </summary>
        public const string Key = "pt.curse";
        /// <summary>
        /// RPC name registered per view by Listen.Ensure and invoked by Cast and Transfer when the
        /// local peer is not the wearer's owner.
        /// </summary>
        private const string Rpc = "PT_GemCurse";

        /// <summary>Casts since start.</summary>
        public static int Casts;
        /// <summary>Maintained casts refused because the caster's limit was full.</summary>
        public static int Refused;

        public enum Mode { Timed = 0, Maintained = 1 }

        private sealed class Entry
        {
            public string Id;
            /// <summary>
            /// Player id of the caster; together with Id it identifies an entry, so one caster has
            /// at most one entry per curse on a wearer.
            /// </summary>
            public long Caster;
            /// <summary>
            /// Signed strength; readers pick the entry with the largest magnitude, and ResistDown
            /// reads the resistance curses as negative values.
            /// </summary>
            public float Value;
            /// <summary>
            /// Absolute expiry on the Now clock; an entry is live only while Now is below it.
            /// </summary>
            public double Until;
            public Mode Mode;
            public double Born; // creation time — the replacement order when the limit overflows
        }

        private sealed class Cache
        {
            public string Raw;
            public List<Entry> List;
        }

        /// <summary>Parsed lists per ZDO — re-parsed only when the stored string changes.</summary>
        private static readonly ConditionalWeakTable<ZDO, Cache> cache = new ConditionalWeakTable<ZDO, Cache>();

        /// <summary>Clock the wearers and the caster agree on: the world clock from the ZNet instance when one is running,
        /// otherwise Time.time.</summary>
        private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        // ---------------------------------------------------------------------- wire format

        /// <summary>«id,caster,value,until,mode,born;…» — invariant culture, ids are short kebab strings.</summary>
        private static List<Entry> Parse(string raw)
        {
            // Malformed records are skipped rather than failing the whole list: fewer than six
            // fields or an unparsable caster drops that record, while a bad value, time, mode or
            // birth parses as 0. An until of 0 means the entry is already expired.
            var list = new List<Entry>();
            if (string.IsNullOrEmpty(raw)) return list;
            foreach (string rec in raw.Split(';'))
            {
                string[] f = rec.Split(',');
                if (f.Length < 6) continue;
                if (!long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long caster)) continue;
                float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float v);
                double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double until);
                int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int mode);
                double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double born);
                list.Add(new Entry { Id = f[0], Caster = caster, Value = v, Until = until, Mode = (Mode)mode, Born = born });
            }
            return list;
        }

        /// <summary>
        /// Serialises with invariant culture so every peer parses the same text; value keeps four
        /// decimals (0.123456 becomes 0.1235), times keep two (1234.567 becomes 1234.57). An empty
        /// list yields an empty string, which readers treat as no curses.
        /// </summary>
        private static string Write(List<Entry> list)
        {
            var sb = new StringBuilder();
            foreach (Entry e in list)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(e.Id).Append(',').Append(e.Caster.ToString(CultureInfo.InvariantCulture))
                  .Append(',').Append(e.Value.ToString("0.####", CultureInfo.InvariantCulture))
                  .Append(',').Append(e.Until.ToString("0.##", CultureInfo.InvariantCulture))
                  .Append(',').Append((int)e.Mode)
                  .Append(',').Append(e.Born.ToString("0.##", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static List<Entry> Live(Character c)
        {
            // Returns null when the character has no valid view or no stored string, so callers
            // can skip all work on uncursed creatures; the returned list is shared and must not be
            // modified.
            ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            if (zdo == null) return null;
            string raw = zdo.GetString(Key, "");
            if (raw.Length == 0) return null;
            Cache cached = cache.GetValue(zdo, _ => new Cache());
            // The reference check is a fast path for the same string instance; the value
            // comparison catches an equal string arriving as a new object, so the cache is
            // reparsed only on a real change.
            if (!ReferenceEquals(cached.Raw, raw) && cached.Raw != raw)
            {
                cached.Raw = raw;
                cached.List = Parse(raw);
            }
            return cached.List;
        }

        /// <summary>The strongest live value of one named curse (0 when none). Same-named entries combine strongest-wins.</summary>
        public static float Of(Character c, string id)
        {
            List<Entry> list = Live(c);
            if (list == null) return 0f;
            double now = Now;
            // Keeps the entry with the largest magnitude regardless of sign: with live values 0.2
            // and -0.3 the result is -0.3; expired entries and other ids never count.
            float best = 0f;
            foreach (Entry e in list)
                if (e.Id == id && now < e.Until && Mathf.Abs(e.Value) > Mathf.Abs(best)) best = e.Value;
            return best;
        }

        public static bool Any(Character c)
        {
            List<Entry> list = Live(c);
            if (list == null) return false;
            double now = Now;
            foreach (Entry e in list) if (now < e.Until) return true;
            return false;
        }

        /// <summary>The head markers for this target — the live curses, as <see cref="CurseMarks"/> bits.</summary>
        internal static int HeadMarks(Character target)
        {
            List<Entry> list = Live(target);
            if (list == null) return 0;
            double now = Now;
            int bits = 0;
            foreach (Entry e in list) if (e.Until > now) bits |= CurseMarks.Bit(e.Id);
            return bits;
        }

        /// <summary>How many live curses a particular caster has on a target (the owner's per-caster limit).</summary>
        public static int CountBy(Character c, long caster)
        {
            List<Entry> list = Live(c);
            if (list == null) return 0;
            double now = Now;
            int n = 0;
            foreach (Entry e in list) if (e.Caster == caster && now < e.Until) n++;
            return n;
        }

        /// <summary>The live curse ids on a target (distinct union across casters).</summary>
        public static List<string> IdsOn(Character c)
        {
            var ids = new List<string>();
            List<Entry> list = Live(c);
            if (list == null) return ids;
            double now = Now;
            foreach (Entry e in list)
                if (now < e.Until && !ids.Contains(e.Id)) ids.Add(e.Id);
            return ids;
        }

        /// <summary>How many curses one caster may have on one target (the CASTER's Limit). Note the limit counts DISTINCT CURSES PER CASTER,
        /// not distinct casters — a second caster curses freely onto the same target up to their own ceiling.</summary>
        public static int Limit(StatSet s) { return Limit(s, (GemDef)null); }
        public static int Limit(StatSet s, GemDef gem)
        {
            // Tunable base plus the caster's flat Limit bonus for this gem's scope, rounded and
            // floored at 1; for example 1 + 1.4 rounds to 2. A null StatSet falls back to the
            // tunable alone, and Store additionally clamps the result to 1..8.
            return Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("gem.curse.limit") + (s?.Flat(Stat.Limit, GemLevels.LimitScope(gem, Subjects.Of(Subject.Curse)).Slotted()) ?? 0f)));
        }

        // ---------------------------------------------------------------------- effect value (caster-side readings)

        /// <summary>The effect value of one curse gem: base, scaled by the curse effect increases and mores, and times the gem's «boss»
        /// axis when the target is one. The result is clamped to ±75 %.</summary>
        public static float Value(GemDef d, int rank, SupportMods m, StatSet s, bool boss, StatSet own = null)
        {
            // Effect increases add (stat set, supports and the caster's own set), then multiply
            // with the supports' More factor. Example: base 0.3, increases 0.5, More 1.2 gives 0.3
            // × 1.5 × 1.2 = 0.54, and a boss factor of 0.5 makes it 0.27. Both factors are floored
            // at 0, and the sign of the base survives the clamp.
            string p = ParamOf(d);
            float v = GemCatalog.Value(d, p, rank);
            Subjects subj = Subjects.Of(Subject.Curse);
            float eff = (s?.Get(Stat.AilmentEffectPct, subj.Require(Subject.Curse, Subject.None)) ?? 0f) + (m != null ? m.CurseEffectInc : 0f)
                + (own != null ? own.Total(Stat.AilmentEffectPct, subj) + own.Alt(Stat.AilmentEffectPct, Form.Inc, subj) : 0f);
            v *= Mathf.Max(0f, 1f + eff) * Mathf.Max(0f, m != null ? m.CurseEffectMore : 1f);
            if (boss) v *= d.P("boss");
            return Mathf.Clamp(v, -0.75f, 0.75f);
        }

        /// <summary>Its duration: base × effect-duration increases × the supports' curse duration More factor × the caster's own
        /// duration multiplier.</summary>
        public static float Seconds(GemDef d, SupportMods m, StatSet s, StatSet own = null)
        {
            Subjects subj = Subjects.Of(Subject.Curse);
            float inc = (s?.Get(Stat.EffectDurationPct, subj.Require(Subject.Curse, Subject.None)) ?? 0f) + (own != null ? own.Total(Stat.EffectDurationPct, subj) + own.Alt(Stat.EffectDurationPct, Form.Inc, subj) : 0f);
            // The support More factor is floored at 0.1, so supports can shorten a curse to a
            // tenth but never remove its duration; Store later caps the result at 120 seconds.
            return d.P("duration") * EffectDuration.Local(inc)
                * Mathf.Max(0.1f, m != null ? m.CurseDurationMore : 1f) * (own?.MulOf(Stat.EffectDurationPct, subj) ?? 1f);
        }

        /// <summary>Which param carries the bite (everything but the shared knobs).</summary>
        public static string ParamOf(GemDef d)
        {
            // Returns the first key that is not duration, boss or capacity, so a gem's own value
            // param must be the only other entry; with none, it falls back to resist.
            foreach (KeyValuePair<string, float> kv in d.Params)
                if (kv.Key != "duration" && kv.Key != "boss" && kv.Key != "capacity") return kv.Key;
            return "resist";
        }

        // ---------------------------------------------------------------------- casting & mirroring

        /// <summary>Casts one curse gem onto a target. Host/owner writes directly; a client routes one RPC.</summary>
        public static void Cast(Player caster, Character target, GemInstance g, SupportMods m, Mode mode, float maintainSeconds, StatSet own = null)
        {
            if (caster == null || target == null || g?.Def?.Curse == null || target.IsDead()) return;
            var view = target.m_nview;
            if (view == null || !view.IsValid()) return;
            // Only the local player's progress stats are read; for any other caster stats stays
            // null and the own set alone drives the rank, value and limit.
            StatSet stats = caster == Player.m_localPlayer ? Progress.Current?.Stats : null;
            float value = Value(g.Def, GemLevels.Working(g, stats ?? own), m, stats, target.IsBoss(), own);
            float seconds = mode == Mode.Maintained ? maintainSeconds : Seconds(g.Def, m, stats, own);
            int limit = Limit(stats, g.Def);
            // Read before storing, so the cue below plays only when no live curse of this id was
            // on the target from any caster.
            bool firstMark = Of(target, g.Def.Curse) == 0f;
            // The limit travels with the call, so the owner enforces the caster's ceiling without
            // knowing the caster's stats.
            if (view.IsOwner()) Store(view, caster.GetPlayerID(), g.Def.Curse, value, seconds, (int)mode, limit);
            else
            {
                // Makes sure this peer's copy of the view has the handler registered before the
                // call goes out.
                Listen.Ensure(view);
                view.InvokeRPC(Rpc, caster.GetPlayerID(), g.Def.Curse, value, seconds, (int)mode, limit);
            }
            // Counts every attempt that reaches this point, including Maintained casts the owner
            // later refuses.
            Casts++;
            if (firstMark && mode == Mode.Timed) WaveFx.Play(WaveFx.Cue.GemCurse, target.GetCenterPoint(), Vector3.up, 0.9f);
        }

        // ---------------------------------------------------------------------- moving curses onto another target

        /// <summary>Moves one caster's live TIMED curses from `from` onto `to` with `keep` of the remaining time. MAINTAINED marks
        /// don't move, and remainders under half a second are dropped. The destination's limit is respected.</summary>
        public static int Transfer(Character from, Character to, long caster, float keep, StatSet s)
        {
            if (from == null || to == null || to.IsDead() || keep <= 0f) return 0;
            List<Entry> live = Live(from);
            ZNetView view = to.m_nview;
            if (live == null || view == null || !view.IsValid()) return 0;
            double now = Now;
            int moved = 0;
            foreach (Entry e in live)
            {
                if (e.Caster != caster || e.Mode != Mode.Timed || now >= e.Until) continue;
                // keep is capped at 1, so at most the full remainder carries over: 10 seconds left
                // with keep 0.5 moves 5 seconds, and remainders under half a second are skipped.
                float remain = (float)(e.Until - now) * Mathf.Min(1f, keep);
                if (remain < 0.5f) continue;
                // Looks up the gem whose Curse matches the entry so the caster's scoped limit for
                // that gem applies on the new target.
                int limit = Limit(s, GemCatalog.All.FirstOrDefault(d => d.Curse == e.Id));
                // Same owner-or-RPC split as Cast; value, caster and Timed mode are carried over
                // unchanged.
                if (view.IsOwner()) Store(view, caster, e.Id, e.Value, remain, (int)Mode.Timed, limit);
                else
                {
                    Listen.Ensure(view);
                    view.InvokeRPC(Rpc, caster, e.Id, e.Value, remain, (int)Mode.Timed, limit);
                }
                moved++;
            }
            if (moved > 0) WaveFx.Play(WaveFx.Cue.GemCurse, to.GetCenterPoint(), Vector3.up, 0.7f);
            return moved;
        }

        /// <summary>Checkup helper: stores a curse directly (the caller owns the view) — exercises the wire format and the limit rules.</summary>
        internal static void TestStore(Character c, long caster, string id, float value, float seconds)
        {
            if (c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner())
                Store(c.m_nview, caster, id, value, seconds, (int)Mode.Timed, 8);
        }

        /// <summary>Owner-side store: merge this caster's curse, enforce the caster's per-target limit (the oldest replaced; a Maintained cast
        /// at a full limit is REFUSED), keep the live list.</summary>
        private static void Store(ZNetView view, long caster, string id, float value, float seconds, int modeRaw, int limit)
        {
            ZDO zdo = view.GetZDO();
            // Entries with no id, non-positive time or a NaN value are dropped before anything is
            // read or written.
            if (zdo == null || string.IsNullOrEmpty(id) || seconds <= 0f || float.IsNaN(value)) return;
            if (GemCatalog.Find(id) == null) return; // unknown ids never land in a ZDO
            // Caps every curse at 120 seconds and the limit at 1..8 whatever the sender asked, so
            // remote callers cannot exceed these bounds.
            seconds = Mathf.Clamp(seconds, 0f, 120f);
            limit = Mathf.Clamp(limit, 1, 8);
            var mode = modeRaw == 1 ? Mode.Maintained : Mode.Timed;
            double now = Now;
            List<Entry> list = Parse(zdo.GetString(Key, ""));
            // Works on a fresh parse rather than the shared cache, and drops expired entries first
            // so they never count against the limit.
            list.RemoveAll(e => now >= e.Until);
            Entry mine = list.Find(e => e.Caster == caster && e.Id == id);
            if (mine != null)
            {
                // A recast refreshes: expiry only moves later, the stronger magnitude wins, and
                // Born stays unchanged, so a refreshed curse keeps its age for replacement. A
                // Timed recast turns a Maintained entry Timed; a Maintained recast never turns it
                // back.
                mine.Until = Math.Max(mine.Until, now + seconds);
                mine.Value = Mathf.Abs(value) > Mathf.Abs(mine.Value) ? value : mine.Value;
                if (mode == Mode.Timed) mine.Mode = Mode.Timed;
            }
            else
            {
                var spare = list.FindAll(e => e.Caster == caster);
                // Example with limit 2: the caster holds A (born 10) and B (born 20). A Timed C at
                // 30 replaces A, giving B and C; a Maintained C is refused and the list stays A
                // and B.
                if (spare.Count >= limit)
                {
                    if (mode == Mode.Maintained)
                    {
                        Refused++;
                        zdo.Set(Key, Write(list)); // still writes the pruned list
                        return;
                    }
                    Entry oldest = null;
                    foreach (Entry e in spare) if (oldest == null || e.Born < oldest.Born) oldest = e;
                    list.Remove(oldest);
                }
                list.Add(new Entry { Id = id, Caster = caster, Value = value, Until = now + seconds, Mode = mode, Born = now });
            }
            // Trim to the limit, newest kept.
            var mine2 = list.FindAll(e => e.Caster == caster);
            // Catches a caster who already holds more entries than the current limit, for example
            // when an earlier cast sent a larger limit; the newest by Born survive.
            if (mine2.Count > limit)
            {
                mine2.Sort((a, b) => b.Born.CompareTo(a.Born));
                for (int i = limit; i < mine2.Count; i++) list.Remove(mine2[i]);
            }
            zdo.Set(Key, Write(list));
        }

        // ---------------------------------------------------------------------- readings for other systems

        /// <summary>How much a curse lowers the target's resistance to one damage type (0 when none).</summary>
        public static float ResistDown(Character c, HitData.DamageType t)
        {
            if (c == null || !Any(c)) return 0f;
            string id;
            switch (t)
            {
                case HitData.DamageType.Spirit: id = "curse-spirit"; break;
                case HitData.DamageType.Poison: id = "curse-poison"; break;
                case HitData.DamageType.Fire:
                case HitData.DamageType.Frost:
                case HitData.DamageType.Lightning: id = "curse-elements"; break;
                default: id = null; break;
            }
            // Resistance curses lower resistance through negative values, so the sign is flipped:
            // a value of -0.3 gives 0.3, and positive or absent values give 0. Damage types
            // without a mapped curse always give 0.
            return id != null ? Mathf.Max(0f, -Of(c, id)) : 0f;
        }

        /// <summary>The factor on break damage the target takes (1 when not cursed).</summary>
        public static float BreakTaken(Character c)
        {
            float br = Of(c, "curse-break");
            // Only positive values raise break damage: 0.25 gives 1.25, and zero or negative
            // values leave the factor at 1.
            return br > 0f ? 1f + br : 1f;
        }

        /// <summary>How much the target's clock is slowed (0..1).</summary>
        public static float TimeSlow(Character c)
        {
            if (c == null || !Any(c)) return 0f;
            // Limited to 0..1, so a negative value reads as no slow.
            return Mathf.Clamp01(Of(c, "curse-time"));
        }

        /// <summary>Listens for curse remote calls on this wearer (idempotent per Character).</summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Listen
        {
            /// <summary>
            /// Weakly keyed per view, so each ZNetView registers the handler once and destroyed
            /// views release their entries.
            /// </summary>
            private static readonly ConditionalWeakTable<ZNetView, object> done = new ConditionalWeakTable<ZNetView, object>();
            private static void Postfix(Character __instance)
            {
                // Registers on every character as it wakes, so owners can receive curse calls;
                // Ensure is also called before sending, since a view may not have passed through
                // this postfix yet.
                if (__instance != null && __instance.m_nview != null && __instance.m_nview.IsValid())
                    Ensure(__instance.m_nview);
            }
            public static void Ensure(ZNetView view)
            {
                if (view == null || done.TryGetValue(view, out _)) return;
                done.Add(view, null);
                view.Register(Rpc, (long sender, long caster, string id, float value, float seconds, int mode, int limit) =>
                {
                    // Only the owner applies the call; other peers ignore it, so Store runs on one
                    // peer per wearer.
                    if (!view.IsOwner()) return;
                    Store(view, caster, id, value, seconds, mode, limit);
                });
            }
        }

        // ---------------------------------------------------------------------- the marks, reactively (reads ride the cache)

        /// <summary>Enfeebled thins the attacker's hits; Despair adds physical damage to hits on the target, scaled by the armour it has.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Outgoing
        {
            /// <summary>
            /// Runs after other prefixes, so it sees the hit's damage as they left it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null) return;
                Character attacker = hit.GetAttacker();
                if (attacker != null && Any(attacker))
                {
                    float enf = Of(attacker, "curse-enfeeble");
                    // Scales every damage type of the attacker's hit: enfeeble 0.3 leaves 70 %.
                    if (enf > 0f) hit.m_damage.Modify(1f - enf);
                }
                if (__instance != null && Any(__instance))
                {
                    float armour = Of(__instance, "curse-armour");
                    if (armour > 0f)
                    {
                        // Adds body armour × curse value as extra physical damage, shared out in
                        // proportion to the hit's blunt, slash and pierce. Example: blunt 20,
                        // slash 10, armour 40 and value 0.25 add 10; scale 40/30 gives blunt 26.67
                        // and slash 13.33, total 40. Hits with no physical part gain nothing.
                        float barmor = __instance.GetBodyArmor() * armour;
                        HitData.DamageTypes d = hit.m_damage;
                        float big = d.m_blunt + d.m_slash + d.m_pierce;
                        if (barmor > 0f && big > 0f)
                        {
                            float scale = (big + barmor) / big;
                            hit.m_damage.m_blunt *= scale;
                            hit.m_damage.m_slash *= scale;
                            hit.m_damage.m_pierce *= scale;
                        }
                    }
                }
            }
        }

        /// <summary>Fracture: the target takes more stagger (poise) damage — the same hit breaks more of its posture.</summary>
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        private static class Stagger
        {
            private static void Prefix(Character __instance, ref float damage)
            {
                if (__instance == null || damage <= 0f || !Any(__instance)) return;
                float br = Of(__instance, "curse-stagger");
                // Multiplies the incoming stagger: 0.5 makes the same hit deal 1.5× posture
                // damage.
                if (br > 0f) damage *= 1f + br;
            }
        }
    }
}
