/*
 * Dispatches three raven spells by gem id and keeps their live state in static collections shared
 * by Harmony patches and coroutines. CanRun and WhyNot gate a cast, and WhyNot may swap the target
 * for an enemy found by a cone search; Run then routes to Mark, StormCast or Cloak. A mark keeps
 * one ledger per enemy, which a Damage postfix fills with the local player's raven hits; one
 * coroutine reveals nearby enemies each second and another settles the ledger into one strike when
 * the mark ends. Storm coroutines pay one pooled raven per strike, and an RPC_Damage prefix spends
 * ravens to drop incoming hits while the cloak is on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree.Ravens
{
    using Node = PassiveTree.Gems.Node;
    /* The raven spells: Muninn's mark, Huginn's storm and the feather cloak. Each spends its ravens
       from the shared raven pool. */
    public static class RavenSpells
    {
        /// <summary>
        /// Reads a gem parameter through GemCatalog at the node's rank; the mark's crit, share and
        /// per-charge values and the cloak's duration come through here.
        /// </summary>
        static float V(Node e, string p) { return GemCatalog.Value(e.Def, p, e.Rank); }
        static string Key(string id) { return SpellGems.StatusKey(id); }

        /// <summary>
        /// Mark needs an enemy event target and storm needs at least one idle raven; the cloak and
        /// any other id always pass.
        /// </summary>
        public static bool CanRun(Node e, GemEvent ev, Player me)
        {
            switch (e.Def.Id)
            {
                case "spell-muninn-mark": return ev.Target != null && GemRuntime.Enemy(ev.Target, me);
                case "spell-raven-storm": return RavenPool.Idle > 0;
                default: return true;
            }
        }

        /// <summary>
        /// Returns a localized reason when the cast must fail, or null when it may go ahead. The
        /// target is passed by ref so a missing or non-enemy target can be replaced by an enemy
        /// from the cone search.
        /// </summary>
        public static string WhyNot(Node n, Player p, ref Character target)
        {
            var d = n.Def;
            if (d.Id == "spell-muninn-mark")
            {
                if (target == null || !GemRuntime.Enemy(target, p)) target = RavenGems.Cone(p, d.P("range"), 20f);
                if (target == null) return L.Id("gem.staff.no-target", "No enemy in sight");
            }
            if (d.Id == "spell-raven-storm")
            {
                // The idle check comes before retargeting, so a storm with no idle raven fails
                // even when an enemy is targeted.
                if (RavenPool.Idle <= 0) return L.Id("ravens.none-idle", "No raven circling above you");
                // A storm that finds no enemy is still allowed; its null target makes Run cast it
                // on the ground.
                if (target == null || !GemRuntime.Enemy(target, p)) target = RavenGems.Cone(p, d.P("range"), 15f);
            }
            return null;
        }

        public static void Run(Node e, GemEvent ev, Player me, bool triggered, HitData.DamageTypes dmg, Vector3 at)
        {
            switch (e.Def.Id)
            {
                case "spell-muninn-mark": Mark(e, me, ev != null ? ev.Target : null); break;
                case "spell-raven-storm":
                    {
                        // Only an enemy target gives a storm on a body; anything else falls
                        // through to a ground storm at the given point.
                        Character aim = ev != null && ev.Target != null && GemRuntime.Enemy(ev.Target, me) ? ev.Target : null;
                        // A manual cast whose point lies within 2 m of the caster counts as
                        // unaimed and is re-aimed along the range; at 1.5 m the squared distance
                        // is 2.25, under 4, so it is replaced. Triggered casts keep their point.
                        if (aim == null && !triggered && me != null)
                            if ((at - me.transform.position).sqrMagnitude < 4f) at = RavenGems.AimPoint(me, e.Def.P("range"), out _);
                        StormCast(e, me, aim, at, dmg);
                        break;
                    }
                case "spell-feather-cloak": Cloak(e, me); break;
            }
        }

        /* ===== Muninn's Mark ===== */

        /* Muninn sits on one enemy: it and the enemies near it are seen, and the raven blows it takes
           are remembered. When the mark runs out or its bearer dies, a share of what it took comes back
           as one strike. */
        sealed class Ledger { public Node E; public float Until; public float Sum; public HitData.DamageTypes Kinds; public int Blows; }
        /// <summary>
        /// One ledger per marked enemy; while its key is present, Watch and Remember keep running
        /// and the Damage postfix keeps recording.
        /// </summary>
        static readonly Dictionary<Character, RavenSpells.Ledger> marks = new Dictionary<Character, RavenSpells.Ledger>();
        /// <summary>
        /// Maps each revealed enemy to the time its reveal ends; expired entries stay until Watch
        /// prunes them, which is why Seen compares the time.
        /// </summary>
        static readonly Dictionary<Character, float> seen = new Dictionary<Character, float>();

        /// <summary>
        /// Counters and last-result values that this class only writes; LastBeat is reset at the
        /// start of each storm beat.
        /// </summary>
        public static int Revealed, Returned, Pecks, Dives, Skipped, Evaded, Refused, LastBeat;
        public static float LastReturn;
        public static int LastReturnCharges;
        public static int Splashed;
        public static bool Seen(Character c) { return c != null && seen.Count > 0 && seen.TryGetValue(c, out var t) && Time.time < t; }
        public static int SeenCount { get { int n = 0; foreach (var kv in seen) if (kv.Key != null && Time.time < kv.Value) n++; return n; } }
        public static bool Marked(Character c) { return c != null && marks.ContainsKey(c); }
        public static float Remembered(Character c) { return c != null && marks.TryGetValue(c, out var l) ? l.Sum : 0f; }

        [HarmonyPatch(typeof(Character), "Damage")]
        static class Kinds
        {
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Character __instance, HitData hit)
            {
                // Runs after the damage method, at last priority, and returns at once when nothing
                // is marked.
                if (marks.Count == 0 || hit == null || __instance == null || !marks.TryGetValue(__instance, out var l)) return;
                // Only raven-tagged hits from the local player count, so other players' hits and
                // non-raven hits leave the ledger unchanged.
                if (hit.GetAttacker() != Player.m_localPlayer || (CriticalHits.TagsOf(hit) & HitTag.Raven) == 0) return;
                // Kinds keeps a running total per damage type over every blow, so the returned
                // strike keeps the mix of types; Sum keeps the plain total.
                var acc = l.Kinds; acc.Add(hit.m_damage, 1); l.Kinds = acc;
                l.Sum += hit.m_damage.GetTotalDamage(); l.Blows++;
                RavenLooks.Play(RavenLooks.Look.MarkTick, RavenGems.Head(__instance) + Vector3.up * 0.3f, Vector3.up, 1f);
            }
        }

        static void Mark(Node e, Player me, Character t)
        {
            if (t == null || !GemRuntime.Enemy(t, me)) return;
            var def = e.Def;
            float life = GemCast.Duration(e, def.P("duration"), GemCast.Scope(e)), r = GemCast.Radius(e, def.P("radius"));
            // Re-marking an enemy restarts its time from now and switches the node but keeps the
            // ledger, so the sum carries over and no second pair of coroutines starts.
            if (marks.TryGetValue(t, out var l)) { l.Until = Time.time + life; l.E = e; }
            else
            {
                marks[t] = new RavenSpells.Ledger { E = e, Until = Time.time + life };
                RavenLooks.Runner.Go(Remember(me, t));
                RavenLooks.Runner.Go(Watch(me, t, r));
            }
            RavenLooks.Play(RavenLooks.Look.MarkLand, RavenGems.Head(t), Vector3.up, 1f, t, life);
            RavenGems.Status(Key(def.Id), def, life, L.Id("status." + Key(def.Id) + ".tip", "Muninn sits on an enemy: it and the enemies near it are seen, and he remembers the raven blows it takes."));
            // The crit bonus applies only against seen enemies, and any of the gem's own mods
            // scoped to seen enemies join it.
            var buff = new List<Mod> { new Mod(Stat.CritChance, V(e, "crit"), false) { Form = Form.Inc, Overs = new[] { Subject.VsSeen } } };
            buff.AddRange(def.Own.Where(m => m.Overs != null && m.Overs.Contains(Subject.VsSeen)));
            GemAuras.BuffFor(me, e, 0.5f, life, buff.ToArray());
        }

        /// <summary>
        /// Once a second, enemies within the radius of the bearer are marked seen for 1.6 s, capped
        /// at the mark's end, so each reveal outlasts the 1 s wait; with Until at 10 and the time
        /// at 9, a reveal ends at 10, not 10.6.
        /// </summary>
        static IEnumerator Watch(Player me, Character t, float r)
        {
            Vector3 at = t.GetCenterPoint();
            while (me && !me.IsDead() && marks.TryGetValue(t, out var l))
            {
                // When the bearer is dead or destroyed, its last position is kept so reveals go on
                // until Remember removes the mark.
                if (t && !t.IsDead()) at = t.GetCenterPoint();
                float left = l.Until - Time.time;
                if (left <= 0f) break;
                foreach (var c in GemRuntime.EnemiesNear(at, r, me))
                {
                    // Revealed counts only enemies that were not already seen, not each refresh.
                    bool fresh = !Seen(c);
                    seen[c] = Mathf.Min(l.Until, Time.time + 1.6f);
                    RavenLooks.Play(RavenLooks.Look.Reveal, c.GetCenterPoint(), Vector3.up, 1f, c, Mathf.Min(1.7f, left + 0.1f));
                    if (fresh) Revealed++;
                }
                yield return new WaitForSeconds(1f);
            }
            // After the loop, destroyed keys and expired reveals are removed; reveals still
            // running are kept.
            foreach (var c in seen.Keys.ToList()) if (c == null || Time.time >= seen[c]) seen.Remove(c);
        }

        /// <summary>
        /// Polls every 0.1 s. When the bearer dies or the mark expires, the mark is removed first,
        /// which stops the postfix and Watch, and then the ledger is settled once.
        /// </summary>
        static IEnumerator Remember(Player me, Character t)
        {
            Vector3 pos = t.GetCenterPoint();
            while (me && marks.TryGetValue(t, out var l))
            {
                bool gone = t == null || t.IsDead();
                if (!gone) pos = t.GetCenterPoint();
                // A dead bearer is passed as null, so Return looks for the nearest enemy from its
                // last position.
                if (gone || Time.time >= l.Until) { marks.Remove(t); Return(me, l, gone ? null : t, pos); yield break; }
                yield return new WaitForSeconds(0.1f);
            }
            marks.Remove(t);
        }

        static void Return(Node e0, Player me, RavenSpells.Ledger l, Character t, Vector3 at) { }

        static void Return(Player me, RavenSpells.Ledger l, Character t, Vector3 at)
        {
            var e = l.E;
            if (me == null || e == null) return;
            // The strike goes to the living bearer, or else to the nearest enemy within reach of
            // where the mark ended.
            var v = t != null && !t.IsDead() ? t : GemRuntime.Nearest(at, e.Def.P("reach"), me, null);
            // With no one to hit or nothing remembered, only a faint return effect plays.
            if (v == null || l.Sum <= 0f) { RavenLooks.Play(RavenLooks.Look.MarkReturn, at, Vector3.up, 0.6f); return; }
            /* A share of everything it took comes home at once, more for each peck charge on the target. */
            int dc = RavenPool.Peck.Take(v);
            // For example, share 0.3, per-charge 0.1, two peck charges and DamageMore 1.2 give 0.3
            // × 1.2 × 1.2 = 0.432, so 500 remembered damage comes back as 216.
            float dm = V(e, "share") * (1f + V(e, "per-charge") * dc) * e.Mods.DamageMore;
            var back = l.Kinds;
            // Every damage type is scaled by the same factor, keeping the mix of types from the
            // ledger.
            back.Modify(dm);
            RavenLooks.Play(RavenLooks.Look.MarkReturn, v.GetCenterPoint(), Vector3.up, 1f, null, 0f, at + Vector3.up * 0.8f, 0f);
            GemHits.DealCopy(v, me, back, at, e.Mods, e);
            // LastReturn records the remembered total times the factor, and LastReturnCharges the
            // peck charges taken.
            Returned++; LastReturn = l.Sum * dm; LastReturnCharges = dc;
        }

        /* ===== Huginn's Storm ===== */

        /* Cast at a body, the idle ravens peck it beat by beat; cast at the ground, they dive on the
           enemies inside the circle. Each raven is paid from the pool as it flies. */
        sealed class StormOn { public Node E; public Character Foe; public Vector3 At; public float Until, R; public HitData.DamageTypes Dmg; }
        /// <summary>
        /// Holds both kinds of storm; a null Foe marks a ground storm. Each entry is removed by its
        /// own coroutine's finally block.
        /// </summary>
        static readonly List<StormOn> storms = new List<StormOn>();
        public static int Storms { get { return storms.Count; } }
        public static bool Clouded(Character c) { return c != null && storms.Any(x => x.Foe == c && Time.time < x.Until); }

        static void StormCast(Node e, Player me, Character foe, Vector3 at, HitData.DamageTypes dmg)
        {
            var def = e.Def;
            if (foe != null)
            {
                float life = GemCast.Duration(e, def.P("duration"), GemCast.Scope(e));
                var s = storms.FirstOrDefault(x => x.Foe == foe);
                // Recasting on the same foe only extends the end time, never shortens it, and
                // takes the new damage and node without starting a second Cloud.
                if (s != null) { s.Until = Mathf.Max(s.Until, Time.time + life); s.Dmg = dmg; s.E = e; }
                else { s = new StormOn { E = e, Foe = foe, Until = Time.time + life, Dmg = dmg }; storms.Add(s); RavenLooks.Runner.Go(Cloud(me, s)); }
                // The number of ravens shown follows the idle count, clamped to 3–8.
                RavenLooks.Play(RavenLooks.Look.CloudOn, RavenGems.Head(foe), Vector3.up, 1f, foe, s.Until - Time.time, default, Mathf.Clamp(RavenPool.Idle, 3, 8));
                return;
            }
            float r = GemCast.Radius(e, def.P("radius")), must = def.P("burst");
            at = Floor.Under(at + Vector3.up * 2f, 4f, 10f);
            // A ground storm within 3 m of the new point is merged with the cast; at 2.5 m the
            // squared distance is 6.25, under 9, so it merges.
            var w = storms.FirstOrDefault(x => x.Foe == null && (x.At - at).sqrMagnitude < 9f);
            // Ground storms last for the burst parameter rather than the duration.
            if (w != null) { w.Until = Mathf.Max(w.Until, Time.time + must); w.Dmg = dmg; w.E = e; }
            else { w = new StormOn { E = e, At = at, Until = Time.time + must, R = r, Dmg = dmg }; storms.Add(w); RavenLooks.Runner.Go(Rain(me, w)); }
            RavenLooks.Play(RavenLooks.Look.StormOn, at, Vector3.up, r, me, must + 0.2f, default, Mathf.Clamp(RavenPool.Idle, 3, 10));
        }

        /* One raven in, paid from the pool; skipped when none can be spent. */
        static bool Strike(Node e, Player me, Character c, HitData.DamageTypes dmg, Vector3 from, float delay, float splash = 0)
        {
            // Each strike pays one raven from the pool; when none can be spent the strike is
            // counted as skipped and nothing flies.
            if (!RavenPool.Spend(1, c.GetCenterPoint(), e.Def.P("sortie"))) { Skipped++; return false; }
            // Damage lands later in Land, so the target may be dead by the time the raven arrives.
            RavenLooks.Runner.Go(Land(e, me, c, dmg, from, delay, splash));
            return true;
        }

        static IEnumerator Land(Node e, Player me, Character c, HitData.DamageTypes dmg, Vector3 from, float delay, float splash)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            // Checked again after the delay, since caster or target may have gone.
            if (me == null || c == null || c.IsDead()) yield break;
            GemHits.Deal(c, me, dmg, from, e, 0f, true);
            // Splash deals the same damage to other living enemies within the splash radius of the
            // target, but not to the target itself.
            if (splash > 0f) foreach (var m in GemRuntime.EnemiesNear(c.transform.position, splash, me))
                if (m != null && m != c && !m.IsDead()) { GemHits.Deal(m, me, dmg, from, e, 0f, true); Splashed++; }
            RavenPool.FirstHit(me);
        }

        /// <summary>
        /// Each beat waits the storm's interval, at least 0.1 s, then sends every raven that was
        /// idle at the start of the beat, 0.04 s apart. With 5 idle ravens the delays are 0, 0.04,
        /// 0.08, 0.12 and 0.16 s.
        /// </summary>
        static IEnumerator Cloud(Player me, StormOn s)
        {
            try
            {
                while (me && !me.IsDead() && Time.time < s.Until && s.Foe != null && !s.Foe.IsDead())
                {
                    yield return new WaitForSeconds(Mathf.Max(0.1f, s.E.Def.P("every")));
                    // A 0.05 s tolerance lets a beat that falls right at the end still fire.
                    if (s.Foe == null || s.Foe.IsDead() || Time.time > s.Until + 0.05f) break;
                    var head = RavenGems.Head(s.Foe);
                    float cr = GemCast.Radius(s.E, s.E.Def.P("radius"));
                    // The idle count is read once, so strikes later in the loop can fail if the
                    // pool drains.
                    int idle = RavenPool.Idle;
                    LastBeat = 0;
                    for (int i = 0; i < idle; i++)
                        if (Strike(s.E, me, s.Foe, s.Dmg, head + Vector3.up, delay: i * 0.04f, splash: cr))
                        {
                            RavenLooks.Play(RavenLooks.Look.CloudPeck, head, Vector3.up, 1f);
                            Pecks++; LastBeat++;
                        }
                }
            }
            finally { storms.Remove(s); }
        }

        /// <summary>
        /// Each interval, at least 0.08 s, one random enemy inside the circle gets a single dive
        /// from 6 m above, landing 0.22 s later; an empty circle spends no raven.
        /// </summary>
        static IEnumerator Rain(Player me, StormOn s)
        {
            try
            {
                while (me && !me.IsDead() && Time.time < s.Until)
                {
                    var e = s.E;
                    var hit = GemRuntime.EnemiesNear(s.At, s.R, me);
                    if (hit.Count > 0)
                    {
                        var c = hit[UnityEngine.Random.Range(0, hit.Count)];
                        if (Strike(e, me, c, s.Dmg, c.GetCenterPoint() + Vector3.up * 6f, delay: 0.22f))
                        {
                            RavenLooks.Play(RavenLooks.Look.StormDive, c.transform.position, Vector3.down, 1f);
                            Dives++;
                        }
                    }
                    yield return new WaitForSeconds(Mathf.Max(0.08f, e.Def.P("interval")));
                }
            }
            finally { storms.Remove(s); }
        }

        /* ===== Feather Cloak ===== */

        /* While the cloak is on, a hit that would land on you is turned away and paid for by the pool
           instead. */
        static float cloakUntil;
        /// <summary>
        /// The cloak needs both its time and its status to still be on.
        /// </summary>
        public static bool CloakOn { get { return Time.time < cloakUntil && RavenGems.On(Key("spell-feather-cloak")); } }
        /// <summary>
        /// The cost per turned hit is the pool-base tunable, rounded, at least 1; 0.4 gives 1 and
        /// 2.6 gives 3.
        /// </summary>
        public static int CloakCost { get { return Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("raven.pool-base"))); } }

        static void Cloak(Node e, Player me)
        {
            var def = e.Def;
            float life = GemCast.Duration(e, V(e, "duration"), GemCast.Scope(e));
            // A recast sets the end to now plus the new life, even when that is sooner than the
            // old end.
            cloakUntil = Time.time + life;
            RavenGems.Status(Key(def.Id), def, life, L.Id("status." + Key(def.Id) + ".tip", "A hit that would land on you is taken by your circling ravens instead: they burst from you in feathers and fly back by their fly speed."));
            // Shows how many hits the idle ravens can pay for, at least one; 7 idle at cost 3
            // shows 2.
            RavenLooks.Play(RavenLooks.Look.CloakOn, me.GetCenterPoint(), Vector3.up, 1f, me, life, default, Mathf.Max(1, RavenPool.Idle / CloakCost));
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Evade
        {
            [HarmonyPriority(Priority.HigherThanNormal)]
            static bool Prefix(Character __instance, HitData hit)
            {
                var me = Player.m_localPlayer;
                // Only hits on the local player are considered; all others fall through to the
                // normal damage path.
                if (__instance != me || hit == null || !CloakOn || Carry.Active) return true;
                if (hit.m_hitType != HitData.HitType.EnemyHit && hit.m_hitType != HitData.HitType.PlayerHit) return true;
                var attacker = hit.GetAttacker();
                // Hits with no attacker, self-hits and hits while GemHits.Ours is set are never
                // turned away.
                if (attacker == null || attacker == me || GemHits.Ours) return true;
                try
                {
                    int cost = CloakCost;
                    // Idle is checked first, so Spend is called only when the pool can cover the
                    // cost.
                    if (RavenPool.Idle < cost || !RavenPool.Spend(cost, attacker.GetCenterPoint(), RavenPool.CloakDistance))
                    {
                        Refused++; return true; // the ravens were already drawn: the blow takes you
                    }
                    var c = me.GetCenterPoint();
                    RavenLooks.Play(RavenLooks.Look.CloakEvade, c, Vector3.up, 1f, me, 0.2f, c + (attacker.GetCenterPoint() - c).normalized * 2f);
                    Evaded++;
                }
                catch (Exception ex)
                {
                    Guard.Report("feather cloak", ex);
                    // On an error the hit lands as normal.
                    return true;
                }
                // Returning false skips RPC_Damage, so the whole hit is dropped.
                return false;
            }
        }

        /* Leaving the world clears the marks, the storms and the cloak. */
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class Exit
        {
            static void Prefix()
            {
                // A zero end time makes CloakOn false at once.
                seen.Clear(); marks.Clear(); storms.Clear(); cloakUntil = 0f;
            }
        }
    }
}
