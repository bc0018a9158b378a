/*
 * Queues repeated melee strikes from the local player's hits and fires them from the player's
 * update. OnHit turns the scoped RepeatChance into a count of strikes and adds timed Pending
 * entries to a capped shared queue. The Tick postfix asks for each entry's ghost shortly before
 * its time, then removes the entry and runs Strike inside a pushed Reflected context, with the
 * original attack id as the action override. Strike rebuilds a hit from the stored attack and
 * delivers it tagged Reflected, and Is recognizes such hits so they never proc again. Death and
 * world shutdown empty the queue.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Reflected strike: a melee hit rolls Repeat chance, and each proc lands
    // the attack again on the same target after a delay, damage scaled by
    // Reflect damage. Each delayed strike is previewed by a phantom ghost.
    public static class Reflections
    {
        /// <summary>
        /// Cap on the shared queue across all hits; procs beyond it are dropped, not deferred.
        /// </summary>
        const int MaxPending = 32;

        /// <summary>
        /// One delayed strike. Shown records that its ghost was already requested, so the ghost is
        /// requested only once.
        /// </summary>
        sealed class Pending
        {
            public Attack Attack;
            public Character Target;
            public int AttackId;
            public float When;
            public bool Shown;
        }

        static readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Counts delivered strikes; only Strike increments it.
        /// </summary>
        public static int Made;
        // The reflect chance from the last proc.
        public static float LastChance;

        // The source context a reflected strike is measured by: what hit.
        public static Subjects Scope(Subjects of)
        {
            Subjects s = of; s.Add(Subject.ReflectedStrike);
            return s.Require(Subject.ReflectedStrike, Subject.None);
        }

        public static bool Is(HitData hit)
        {
            if (hit == null) return false;
            // Checks both the hit's own tags and the context that Tick pushes, so a hit raised
            // while a reflected strike is being delivered also counts as reflected.
            return (CriticalHits.TagsOf(hit) & HitTag.Reflected) != 0
                || (HitContext.Current & HitTag.Reflected) != 0;
        }

        internal static readonly Tunables.Knob[] Knobs = new[] {
            new Tunables.Knob("reflect.damage", Stat.RepeatChance,
                "Reflected strike: size of the repeated blow against the attack's own", 0.6f, true, null),
            new Tunables.Knob("reflect.delay", Stat.RepeatChance,
                "Reflected strike: delay after the hit it repeats", 0.30f, false, "s"),
            new Tunables.Knob("reflect.interval", Stat.RepeatChance,
                "Reflected strikes of one hit: gap between them", 0.15f, false, "s") };

        public static void OnHit(Character target, HitData hit, StatSet s)
        {
            // Rejecting reflected hits stops a repeated strike from rolling further repeats.
            if (s == null || target == null || hit == null || Is(hit)) return;
            if (!HitKinds.IsMeleeAttackHit(hit) || !ChargedAttacks.ValidTarget(target, hit)) return;
            // LastChance keeps the raw RepeatChance value before Phantoms.Count turns it into a
            // number of strikes.
            int n = Phantoms.Count(LastChance = s.Get(Stat.RepeatChance,
                Scope(HitContext.Of(hit))));
            if (n <= 0) return;
            Player local = Player.m_localPlayer;
            // The attack comes from the local player, not from the hit, falling back to the
            // previous attack. An attack owned by anyone else ends the proc.
            Attack a = (local != null ? local.m_currentAttack : null) ?? (local != null ? local.m_previousAttack : null);
            if (a == null || a.m_weapon == null || a.m_character != local) return;
            float first = Tunables.Of("reflect.delay"), spread = Tunables.Of("reflect.interval");
            // Example: with a 0.30 s delay, a 0.15 s interval and three procs, strikes are
            // scheduled 0.30, 0.45 and 0.60 s from now. Entries past MaxPending are skipped.
            for (int i = 0; i < n && pending.Count < MaxPending; i++)
                pending.Add(new Pending { Attack = a, Target = target,
                    AttackId = CriticalHits.AttackOf(hit),
                    When = Time.time + first + spread * i });
        }

        static void Strike(Pending p)
        {
            Attack a = p.Attack;
            var me = a != null ? a.m_character : null;
            Character t = p.Target;
            // Everything is checked again at fire time, because the attacker, weapon or target may
            // have died or changed during the delay.
            if (me == null || me.IsDead() || a.m_weapon == null
                || t == null || t.IsDead() || !HitBuilder.Hostile(me, t)) return;
            Vector3 c = me.GetCenterPoint(), d = t.GetCenterPoint() - c;
            // The impact point is pulled from the target's center toward the attacker by the
            // target's radius, capped at 0.6 m; a target of radius 1 is struck 0.6 m in front of
            // its center.
            Vector3 point = t.GetCenterPoint() - d.normalized * Mathf.Min(t.GetRadius(), 0.6f);
            // The damage factor is reflect.damage, floored at 0.
            HitData hit = HitBuilder.Make(a, t, point, d,
                Mathf.Max(0f, Tunables.Of("reflect.damage")), HitTag.Reflected);
            a.m_weapon.m_shared.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, me.GetZDOID());
            WaveFx.Play(WaveFx.Cue.Phantom, point, d);
            HitBuilder.Deliver(t, hit, HitTag.Reflected);
            Made++;
            Link.Count("mech.reflected", 1);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || pending.Count == 0) return;
                // The loop runs backwards so that RemoveAt never shifts entries still waiting to
                // be visited.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    // An earlier step of this loop can shrink the list, so the index is checked
                    // again each turn.
                    if (i >= pending.Count) continue;
                    var p = pending[i];
                    // The ghost is requested 0.16 s before the strike. The flag is set first, so a
                    // ghost that throws is not retried.
                    if (!p.Shown && Time.time >= p.When - 0.16f)
                    {
                        p.Shown = true;
                        try
                        {
                            if (p.Attack != null && p.Attack.m_weapon != null && p.Target != null && !p.Target.IsDead())
                                PhantomGhosts.Show(p.Attack.m_weapon, p.Attack.m_character, p.Target, p.When);
                        }
                        catch (System.Exception e) { Guard.Report("reflected strike ghost", e); }
                    }
                    if (Time.time < p.When) continue;
                    // The entry is removed before striking, so a Strike that throws is not fired
                    // again on the next frame.
                    pending.RemoveAt(i);
                    var tag = HitContext.Push(HitTag.Reflected);
                    // ActionOverride ties the repeated hit to the original attack's id. The
                    // finally block restores it and pops the tag whatever Strike does.
                    int keep = HitContext.ActionOverride; HitContext.ActionOverride = p.AttackId;
                    try { Strike(p); }
                    catch (System.Exception e) { Guard.Report("reflected strike", e); }
                    finally { HitContext.Pop(tag); HitContext.ActionOverride = keep; }
                }
            }
        }

        // The strikes exist because a hit arrived; dying with them still in
        // flight drops them.
        [HarmonyPatch(typeof(Player), "OnDeath")]
        static class Death
        {
            static void Prefix(Player __instance)
            {
                // Only the local player's death clears the queue.
                if (__instance == Player.m_localPlayer) pending.Clear();
            }
        }

        // The strikes carry their own attack, weapon and target from before the
        // world reset - applying them into the next one would be a blow from
        // outside it, on whatever the stale Target has become.
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class ExitWorld
        {
            static void Prefix() { pending.Clear(); }
        }
    }
}
