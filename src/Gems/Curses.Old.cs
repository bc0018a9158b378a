using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Combat;
using PassiveTree.World;

namespace PassiveTree.Gems
{
    /// <summary>
    /// The curses a curse-bearing gem hangs on what it points at.
    /// 
    /// A cursed actor carries <c>pt.curse</c> on its ZDO, a serialised list:
    /// <c>id,caster,value,until,mode,born;…</c>. Only the owner of the target writes it;
    /// other peers ask the owner by RPC. A refresh only raises the expiry and keeps the
    /// strongest value, and each caster is held to a limit of curses per target.
    /// </summary>
    public static class Curses
    {
        /// <summary>
        /// The ZDO key all peers read; a rename drops curses already stored under the old key.
        /// </summary>
        public const string Key = "pt.curse";

        public static int Casts, Refused;

        /// <summary>
        /// Weak keys let a cached parse die with its ZDO.
        /// </summary>
        static readonly ConditionalWeakTable<ZDO, Cache> cache = new ConditionalWeakTable<ZDO, Cache>();

        sealed class Cache
        {
            public string Raw;
            public List<Entry> List;
        }

        public enum Mode
        {
            Timed = 0,
            Maintained = 1,
        }

        /// <summary>Store a timed curse directly at the owner, with the widest limit.</summary>
        internal static void TestStore(Character c, long caster, string id, float value, float seconds)
        {
            if (c?.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner()) Store(c.m_nview, caster, id, value, seconds, (int)Mode.Timed, 8);
        }

        const string Rpc = "PT_GemCurse";

        static float nextAnim;
        static readonly HashSet<Character> slowed = new HashSet<Character>();

        /// <summary>
        /// Network time keeps expiries comparable across peers; the local clock is used only
        /// without ZNet.
        /// </summary>
        static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        // ---- the serialised list -----------------------------------------------

        sealed class Entry { public string Id; public long Caster; public float Value; public double Until; public Mode Mode; public double Born; }

        static List<Entry> Parse(string raw)
        {
            var list = new List<Entry>();
            if (string.IsNullOrEmpty(raw)) return list;
            foreach (var row in raw.Split(';'))
            {
                var f = row.Split(',');
                // Rows with too few fields or an unreadable caster are skipped; other bad numbers
                // parse as zero, so such a row has expired already.
                if (f.Length < 6) continue;
                if (!long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long caster)) continue;
                float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float v);
                double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double until);
                int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mode);
                double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double born);
                list.Add(new Entry { Id = f[0], Caster = caster, Value = v, Until = until, Mode = (Mode)mode, Born = born });
            }
            return list;
        }

        static string Write(List<Entry> list)
        {
            var b = new StringBuilder();
            foreach (var e in list)
            {
                if (b.Length > 0) b.Append(';');
                // Invariant culture keeps the separators stable; a comma decimal mark would split
                // a value into extra fields.
                b.Append(e.Id).Append(',').Append(e.Caster.ToString(CultureInfo.InvariantCulture))
                 .Append(',').Append(e.Value.ToString("0.####", CultureInfo.InvariantCulture))
                 .Append(',').Append(e.Until.ToString("0.##", CultureInfo.InvariantCulture))
                 .Append(',').Append((int)e.Mode).Append(',').Append(e.Born.ToString("0.##", CultureInfo.InvariantCulture));
            }
            return b.ToString();
        }

        /// <summary>
        /// The parsed rows, or null. The parse is cached per ZDO and redone only when the
        /// stored string changes.
        /// </summary>
        static List<Entry> Live(Character c)
        {
            var view = c?.m_nview;
            var z = view != null && view.IsValid() ? view.GetZDO() : null;
            if (z == null) return null;
            string raw = z.GetString(Key, "");
            if (raw.Length == 0) return null;
            var slot = cache.GetValue(z, k => new Cache());
            // The reference check is a cheap first test; equal content with a new string still
            // skips the parse.
            if (!ReferenceEquals(slot.Raw, raw) && slot.Raw != raw)
            {
                slot.Raw = raw;
                slot.List = Parse(raw);
            }
            return slot.List;
        }

        /// <summary>The strongest value this target carries of one kind - by magnitude, so a hex and a bane do not silently offset.</summary>
        public static float Of(Character c, string id)
        {
            var list = Live(c);
            if (list == null) return 0f;
            double now = Now;
            float v = 0f;
            // Compared by magnitude, so -0.4 beats 0.3 and is returned with its sign.
            foreach (var e in list) if (e.Id == id && now < e.Until && Mathf.Abs(e.Value) > Mathf.Abs(v)) v = e.Value;
            return v;
        }

        public static bool Any(Character c)
        {
            var list = Live(c);
            if (list == null) return false;
            double now = Now;
            foreach (var e in list) if (now < e.Until) return true;
            return false;
        }

        /// <summary>What a caster presently holds on a target.</summary>
        public static int CountBy(Character c, long caster)
        {
            var list = Live(c);
            if (list == null) return 0;
            double now = Now;
            int n = 0;
            foreach (var e in list) if (e.Caster == caster && now < e.Until) n++;
            return n;
        }

        /// <summary>Distinct curses live on a target.</summary>
        public static List<string> IdsOn(Character c)
        {
            var ids = new List<string>();
            var list = Live(c);
            if (list == null) return ids;
            double now = Now;
            foreach (var e in list) if (now < e.Until && !ids.Contains(e.Id)) ids.Add(e.Id);
            return ids;
        }

        // ---- the support ---------------------------------------------------------

        /// <summary>How many curses one caster may hold on a target at once, never fewer than one.</summary>
        public static int Limit(StatSet s) => Mathf.Max(1,
            Mathf.RoundToInt(Tunables.Of("gem.curse.limit") + (s?.Flat(Stat.Limit, Subjects.Of(new[] { Subject.Curse }).Require(Subject.Curse, Subject.None)) ?? 0f))
        );

        /// <summary>What a curse shows at this rank and this support, as a signed magnitude.</summary>
        public static float Value(GemDef d, int rank, SupportMods m, StatSet s, bool boss, StatSet own = null)
        {
            string p = ParamOf(d);
            float v = GemCatalog.Value(d, p, rank);
            Subjects req = Subjects.Of(new[] { Subject.Curse });
            float mult = (s?.Get(Stat.AilmentEffectPct, req.Require(Subject.Curse, Subject.None)) ?? 0f) + (m != null ? m.CurseEffectInc : 0f)
                       + (own != null ? own.Total(Stat.AilmentEffectPct, req) + own.Alt(Stat.AilmentEffectPct, Form.Inc, req) : 0f);
            // A total increase below -100% gives zero, never a flipped sign.
            v *= Mathf.Max(0f, 1f + mult);
            if (boss) v *= d.P("boss");
            // The same ±0.75 bound is applied again in Store, so a value sent by another peer is
            // held to it too.
            return Mathf.Clamp(v, -0.75f, 0.75f);
        }

        /// <summary>How long a freshly applied copy lasts.</summary>
        public static float Seconds(GemDef d, SupportMods m, StatSet s, StatSet own = null)
        {
            Subjects req = Subjects.Of(new[] { Subject.Curse });
            float dur = (s?.Get(Stat.EffectDurationPct, req.Require(Subject.Curse, Subject.None)) ?? 0f)
                      + (own != null ? own.Total(Stat.EffectDurationPct, req) + own.Alt(Stat.EffectDurationPct, Form.Inc, req) : 0f);
            // The support multiplier is floored at 0.1 so a support cannot make a curse vanish.
            return d.P("duration") * Combat.EffectDuration.Local(dur)
                                   * Mathf.Max(0.1f, m != null ? m.CurseDurationMore : 1f)
                                   * (own?.MulOf(Stat.EffectDurationPct, req) ?? 1f);
        }

        /// <summary>The parameter that is the curse itself - every definition's first one
        /// that is not a modifier of application.</summary>
        public static string ParamOf(GemDef d)
        {
            // Depends on the order of Params; the first other key is taken as the curse.
            foreach (var kv in d.Params)
                if (kv.Key != "duration" && kv.Key != "boss" && kv.Key != "capacity") return kv.Key;
            // The fallback when a definition holds only modifiers.
            return "resist";
        }

        // ---- apply ---------------------------------------------------------------

        /// <summary>Hang a curse for a number of seconds, magnitude by magnitude.</summary>
        public static void Cast(Player caster, Character target, GemInstance g, SupportMods m, Mode mode, float maintainSeconds, StatSet own = null)
        {
            if (caster == null || target == null || g == null || g.Def?.Curse == null || target.IsDead()) return;
            var view = target.m_nview;
            if (view == null || !view.IsValid()) return;

            // Only the local caster's stats are known; another caster casts at base values and the
            // base limit.
            StatSet stats = caster == Player.m_localPlayer ? Progress.Current?.Stats : null;
            float value = Value(g.Def, g.Rank, m, stats, target.IsBoss(), own);
            float seconds = mode == Mode.Maintained ? maintainSeconds : Seconds(g.Def, m, stats, own);
            int limit = Limit(stats);

            // Read before the write, so the effect plays only for a curse that was not already
            // live.
            bool fresh = Of(target, g.Def.Curse) == 0f;

            if (view.IsOwner()) Store(view, caster.GetPlayerID(), g.Def.Curse, value, seconds, (int)mode, limit);
            else
            {
                Listen.Ensure(view);
                // Ensure first registers the handler on this view so the RPC cannot find it
                // missing.
                view.InvokeRPC(Rpc, caster.GetPlayerID(), g.Def.Curse, value, seconds, (int)mode, limit);
            }

            Casts++;
            // The fresh application, not the refresh.
            if (fresh && mode == Mode.Timed) WaveFx.Play(WaveFx.Cue.GemCurse, target.GetCenterPoint(), Vector3.up, 0.9f);
        }

        /// <summary>
        /// Spellweave's handoff: move what remains of a caster's timed curses from one foe
        /// to the next, at <paramref name="keep"/> of their remaining length.
        /// </summary>
        public static int Transfer(Character from, Character to, long caster, float keep, StatSet s)
        {
            if (from == null || to == null || to.IsDead() || keep <= 0f) return 0;
            var list = Live(from);
            var view = to.m_nview;
            if (list == null || view == null || !view.IsValid()) return 0;

            double now = Now;
            int n = 0;
            int limit = Limit(s);
            foreach (var e in list)
            {
                if (e.Caster != caster || e.Mode != Mode.Timed || now >= e.Until) continue;
                // A keep above 1 cannot lengthen a curse: 10 seconds left at 0.5 become 5.
                float left = (float)(e.Until - now) * Mathf.Min(1f, keep);
                // Shorter leftovers are dropped, not moved.
                if (left < 0.5f) continue;

                if (view.IsOwner()) Store(view, caster, e.Id, e.Value, left, (int)Mode.Timed, limit);
                else
                {
                    Listen.Ensure(view);
                    view.InvokeRPC(Rpc, caster, e.Id, e.Value, left, (int)Mode.Timed, limit);
                }
                n++;
            }
            if (n > 0) WaveFx.Play(WaveFx.Cue.GemCurse, to.GetCenterPoint(), Vector3.up, 0.7f);
            return n;
        }

        // The resistance curses raise the elemental, poison and spirit damage a cursed target takes, at its owner.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class Resist
        {
            [HarmonyPriority(Priority.Low)]
            static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner() || !Any(__instance)) return;
                // Resistance curses hold negative values, so the sign is flipped; -0.3 becomes a
                // 1.3 multiplier.
                float f = -Of(__instance, "curse-elements"); // resistance curses are stored as negative values
                float p = -Of(__instance, "curse-poison");
                float s = -Of(__instance, "curse-spirit");
                // Every elemental kind at once.
                if (f > 0f) { hit.m_damage.m_fire *= 1f + f; hit.m_damage.m_frost *= 1f + f; hit.m_damage.m_lightning *= 1f + f; }
                if (p > 0f) hit.m_damage.m_poison *= 1f + p;
                if (s > 0f) hit.m_damage.m_spirit *= 1f + s;
            }
        }

        // A cursed attacker deals less; a target cursed in its armour takes more physical damage.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class Outgoing
        {
            /// <summary>
            /// Runs last so the enfeeble cut applies to the damage as other prefixes leave it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null) return;
                var atk = hit.GetAttacker();
                if (atk != null && Any(atk))
                {
                    float e = Of(atk, "curse-enfeeble");
                    if (e > 0f) hit.m_damage.Modify(1f - e);
                }
                if (__instance != null && Any(__instance))
                {
                    float r = Of(__instance, "curse-armour");
                    if (r > 0f)
                    {
                        // Armour scaled by the curse is added as physical damage spread in
                        // proportion: armour 20 at 0.5 adds 10 to 40 physical, a factor of 1.25.
                        float add = __instance.GetBodyArmor() * r;
                        var t = hit.m_damage;
                        float phys = t.m_blunt + t.m_slash + t.m_pierce;
                        if (add > 0f && phys > 0f) { float k = (phys + add) / phys; hit.m_damage.m_blunt *= k; hit.m_damage.m_slash *= k; hit.m_damage.m_pierce *= k; }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        static class Stagger
        {
            static void Prefix(Character __instance, ref float damage)
            {
                if (__instance == null || damage <= 0f || !Any(__instance)) return;
                float f = Of(__instance, "curse-stagger");
                if (f > 0f) damage *= 1f + f;
            }
        }

        // The time curse slows a cursed character's movement speed.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        static class Slow
        {
            static void Postfix(SEMan __instance, ref float speed)
            {
                var c = __instance?.m_character;
                if (c == null || !Any(c)) return;
                float s = Of(c, "curse-time");
                if (s > 0f) speed *= 1f - s;
            }
        }

        // Four times a second, the time curse also slows the animation of owned non-player characters, and a lapsed one restores it.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class AnimTick
        {
            static void Postfix(Player __instance)
            {
                // Only the local player's update drives the tick, and at most once per quarter
                // second.
                if (__instance != Player.m_localPlayer || Time.time < nextAnim) return;
                nextAnim = Time.time + 0.25f;
                try
                {
                    foreach (var ch in Character.GetAllCharacters())
                    {
                        if (ch == null || ch.IsPlayer() || ch.m_nview == null || !ch.m_nview.IsValid() || !ch.m_nview.IsOwner()) continue;
                        bool any = Any(ch);
                        float s = any ? Of(ch, "curse-time") : 0f;
                        // Tracked so the speed is reset to 1 when the curse lapses; an untracked
                        // character is never touched.
                        if (s > 0f) { ch.m_zanim?.SetSpeed(1f - s); slowed.Add(ch); }
                        else if (slowed.Remove(ch)) ch.m_zanim?.SetSpeed(1f);
                    }
                    slowed.RemoveWhere(x => x == null);
                }
                catch (Exception e) { Guard.Report("gems: curse tick", e); }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class Exit
        {
            /// <summary>
            /// Cleared on leaving, so no character is held over from the old session.
            /// </summary>
            static void Prefix() => slowed.Clear();
        }

        // ---- the host --------------------------------------------------------------

        /// <summary>
        /// Registers the curse RPC on every character's view, once per view.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        static class Listen
        {
            static readonly ConditionalWeakTable<ZNetView, object> done = new ConditionalWeakTable<ZNetView, object>();

            static void Postfix(Character __instance)
            {
                if (__instance != null && __instance.m_nview != null && __instance.m_nview.IsValid()) Ensure(__instance.m_nview);
            }

            public static void Ensure(ZNetView view)
            {
                if (view == null || done.TryGetValue(view, out _)) return;
                // Registering twice on one view would throw or double-handle, hence the weak
                // once-per-view table.
                done.Add(view, null);
                view.Register<long, string, float, float, int, int>(Rpc, (sender, caster, id, value, seconds, mode, limit) =>
                {
                    // A peer that lost ownership in the meantime ignores the call, so only the
                    // owner writes.
                    if (!view.IsOwner()) return;
                    Store(view, caster, id, value, seconds, mode, limit);
                });
            }
        }

        /// <summary>
        /// The one writer, at the owner: lapsed rows are pruned, a caster's own curse is
        /// refreshed or a new one added, and the per-caster limit is held.
        /// </summary>
        static void Store(ZNetView view, long caster, string id, float value, float seconds, int modeRaw, int limit)
        {
            var z = view.GetZDO();
            // NaN, non-positive durations and unknown ids are refused before any write.
            if (z == null || string.IsNullOrEmpty(id) || seconds <= 0f || float.IsNaN(value)) return;
            if (GemCatalog.Find(id) == null) return;
            seconds = Mathf.Clamp(seconds, 0f, 120f);
            value = Mathf.Clamp(value, -0.75f, 0.75f);
            // Bounded again here because values can arrive from other peers.
            limit = Mathf.Clamp(limit, 1, 8);
            var mode = modeRaw == (int)Mode.Maintained ? Mode.Maintained : Mode.Timed;

            double now = Now;
            var list = Parse(z.GetString(Key, ""));
            // Lapsed rows are pruned on every write, so the stored list only holds rows that were
            // still live at the last write.
            list.RemoveAll(e => now >= e.Until);

            var mine = list.Find(e => e.Caster == caster && e.Id == id);
            if (mine != null)
            {
                // Raise, never write back: a clock no longer running must not be resurrected by a hit.
                mine.Until = Math.Max(mine.Until, now + seconds);
                // The stronger magnitude is kept; a weaker hit only extends the time.
                mine.Value = Mathf.Abs(value) > Mathf.Abs(mine.Value) ? value : mine.Value;
                // A timed cast turns a maintained curse timed; a maintained refresh never does the
                // reverse.
                if (mode == Mode.Timed) mine.Mode = Mode.Timed;
            }
            else
            {
                var mineAll = list.FindAll(e => e.Caster == caster);
                if (mineAll.Count >= limit)
                {
                    // A maintained curse at the limit is refused rather than pushing out an older
                    // one; the pruned list is still written back.
                    if (mode == Mode.Maintained) { Refused++; z.Set(Key, Write(list)); return; }
                    Entry oldest = null;
                    foreach (var e in mineAll) if (oldest == null || e.Born < oldest.Born) oldest = e;
                    // A timed curse at the limit replaces the caster's oldest by birth.
                    list.Remove(oldest);
                }
                list.Add(new Entry { Id = id, Caster = caster, Value = value, Until = now + seconds, Mode = mode, Born = now });
            }

            // The limit holds after every write, keeping the newest.
            var all = list.FindAll(e => e.Caster == caster);
            if (all.Count > limit)
            {
                // Newest first, so rows past the limit are the oldest and are removed.
                all.Sort((a, b) => b.Born.CompareTo(a.Born));
                for (int i = limit; i < all.Count; i++) list.Remove(all[i]);
            }
            z.Set(Key, Write(list));
        }

        /// <summary>
        /// The multiplier a curse-break puts on what a target takes; 1 when it carries none.
        /// </summary>
        public static float BreakTaken(Character c)
        {
            float b = Of(c, "curse-break");
            return b > 0f ? 1f + b : 1f;
        }
    }
}
