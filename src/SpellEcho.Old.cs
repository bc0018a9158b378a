/*
 * Schedules delayed repeat bursts of projectile spells cast by the local player. Released (charged
 * release) and Infused register one Source per Attack, holding a copy count from
 * Phantoms.Count(RepeatChance), a delay, a span and a charge. After every real
 * FireProjectileBurst, the Bursts postfix turns that attack's Source into timed Pending entries.
 * The Player.Update postfix prunes finished sources and fires due entries by calling
 * FireProjectileBurst again through a delegate. The echoing flag keeps those calls from scheduling
 * further echoes. Death and world shutdown clear both lists.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class SpellEcho
    {
        public static int Fired;

        public static void Released(Attack a, ChargedAttacks.Activation charge, StatSet s)
        {
            // burst is null when the FireProjectileBurst lookup found nothing; then nothing is
            // registered.
            if (a == null || charge == null || s == null || burst == null) return;
            var kind = WeaponAffixes.For(a);
            // Last is rebuilt on every call as a readable trace of the checks below, including the
            // chance once known.
            Last = "type " + a.m_attackType + ", destroy previous " + a.m_destroyPreviousProjectile
                + ", combat " + kind.Combat + ", kind " + kind.Kind;
            if (a.m_attackType != Attack.AttackType.Projectile || a.m_destroyPreviousProjectile) return;
            if (kind.Combat != CombatCategory.Spell) return;
            var subs = Subjects.Fighting(kind);
            subs.Add(Subject.Cast); subs.Add(Subject.Spell); subs.Add(Subject.ChargedAttack);
            float chance = s.Get(Stat.RepeatChance, subs.Require(Subject.ChargedAttack, Subject.None));
            Last += ", chance " + chance;
            int n = Phantoms.Count(chance);
            if (n <= 0) return;
            float delay = s.Get(Stat.RepeatDelaySeconds, subs.Require(Subject.ChargedAttack, Subject.None));
            // A doubled charge halves the delay; a zero or negative delay falls back to the
            // echo.delay tunable.
            if (charge.Doubled) delay *= 0.5f;
            if (delay <= 0) delay = Tunables.Of("echo.delay");
            // Replaces any earlier Source for the same attack, keeping one per attack.
            sources.RemoveAll(x => x.Attack == a);
            // Span is the burst duration: 3 bursts at 0.2 s gives 0.4 s; looping attacks use 0,
            // and a burst count below 1 counts as 1.
            sources.Add(new Source
            {
                Attack = a, Copies = n, Delay = delay, Charge = charge,
                Span = a.m_loopingAttack ? 0f : (Mathf.Max(1, a.m_projectileBursts) - 1) * a.m_burstInterval
            });
        }

        public static int Infused(Attack a, StatSet s)
        {
            if (a == null || s == null || burst == null) return 0;
            if (a.m_attackType != Attack.AttackType.Projectile || a.m_destroyPreviousProjectile) return 0;
            var kind = WeaponAffixes.For(a);
            if (kind.Combat != CombatCategory.Spell) return 0;
            var subs = Subjects.Fighting(kind);
            subs.Add(Subject.Cast);
            subs.Add(Subject.Spell);
            subs.Add(Subject.InfusedCast);
            int direct = Phantoms.Count(s.Get(Stat.RepeatChance, subs.Require(Subject.InfusedCast, Subject.None)));
            var listed = sources.Find(x => x.Attack == a);
            // With no direct copies, returns whatever Released registered, or 0.
            if (direct <= 0) return listed == null ? 0 : listed.Copies;
            if (listed != null)
            {
                // An existing Source is only raised to the larger count; its delay and charge
                // stay.
                listed.Copies = Mathf.Max(listed.Copies, direct);
                return listed.Copies;
            }
            float infusedDelay = s.Get(Stat.RepeatDelaySeconds, subs.Require(Subject.InfusedCast, Subject.None));
            if (infusedDelay <= 0) infusedDelay = Tunables.Of("echo.delay");
            sources.Add(new Source
            {
                Attack = a, Copies = direct, Delay = infusedDelay,
                Charge = ChargedAttacks.Current,
                Span = a.m_loopingAttack ? 0f : (Mathf.Max(1, a.m_projectileBursts) - 1) * a.m_burstInterval
            });
            return direct;
        }

        public static bool Echoing { get { return echoing; } }

        static readonly List<Pending> pending = new List<Pending>();
        static readonly Action<Attack> burst = AccessTools.MethodDelegate<Action<Attack>>(
            AccessTools.Method(typeof(Attack), "FireProjectileBurst"));
        public static string Last = "";
        static bool echoing;

        // A Pending echo stores the charge that summoned it.
        sealed class Pending
        {
            public Attack Attack;
            public ChargedAttacks.Activation Charge;
            public float When;
        }

        /// <summary>
        /// Skips calls made by Fire itself; only the first matching Source is used.
        /// </summary>
        static void Burst(Attack a)
        {
            if (echoing || a == null || sources.Count == 0) return;
            for (int i = 0; i < sources.Count; i++)
            {
                var source = sources[i];
                if (source.Attack != a) continue;
                for (int c = 0; c < source.Copies; c++)
                    pending.Add(new Pending { Attack = a, Charge = source.Charge,
                        When = Time.time + source.Delay * (c + 1) + source.Span * c });
                break;
            }
        }

        static void Prune()
        {
            for (int i = sources.Count - 1; i >= 0; i--)
            {
                var source = sources[i];
                var a = source.Attack;
                if (a == null || a.m_character == null || a.m_character.IsDead())
                    sources.RemoveAt(i);
                else if (a.m_attackDone)
                {
                    // The first tick after the attack finishes stamps DoneAt; a later tick removes
                    // the source once 3 s have passed or all bursts have fired.
                    if (source.DoneAt < 0) source.DoneAt = Time.time;
                    else if (Time.time - source.DoneAt > 3f || a.m_projectileBurstsFired >= a.m_projectileBursts)
                        sources.RemoveAt(i);
                }
            }
        }

        static void Fire(Pending p)
        {
            var a = p.Attack;
            var pl = a?.m_character;
            // Drops echoes whose caster died, lost its weapon or is not the local player.
            if (pl == null || pl.IsDead() || a.m_weapon == null || pl != Player.m_localPlayer) return;
            bool perBurst = a.m_perBurstResourceUsage;
            // Per-burst resource usage is off for the echoed burst and restored in finally, even
            // if the burst throws.
            a.m_perBurstResourceUsage = false;
            echoing = true;
            try
            {
                burst(a);
            }
            finally
            {
                a.m_perBurstResourceUsage = perBurst;
                echoing = false;
            }
            Fired++;
        }

        sealed class Source
        {
            public Attack Attack;
            public ChargedAttacks.Activation Charge;
            public int Copies;
            public float Delay;
            public float Span;
            public float DoneAt = -1f;
        }
        static readonly List<Source> sources = new List<Source>();

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        static class Bursts
        {
            static void Postfix(Attack __instance)
            {
                if (__instance?.m_character != Player.m_localPlayer || Player.m_localPlayer == null) return;
                try
                {
                    Burst(__instance);
                }
                catch (Exception e) { Guard.Report("эхо заклинания", e); }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                if (sources.Count > 0) Prune();
                if (pending.Count == 0) return;
                // Walks backwards so RemoveAt keeps earlier indices valid.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    // Re-checks the index in case the list shrank while an earlier echo fired.
                    if (i >= pending.Count) continue;
                    if (Time.time < pending[i].When) continue;
                    var p = pending[i];
                    pending.RemoveAt(i);
                    // The stored charge is carried around the fire, and Uncarry runs in finally
                    // even when Fire throws.
                    var carried = ChargedAttacks.Carry(p.Charge);
                    try
                    {
                        Fire(p);
                    }
                    catch (Exception e)
                    {
                        Guard.Report("эхо заклинания", e);
                    }
                    finally
                    {
                        ChargedAttacks.Uncarry(carried);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        static class Death
        {
            /// <summary>
            /// Clears scheduled echoes and sources when the local player dies, so none fire
            /// afterward.
            /// </summary>
            static void Prefix(Player __instance) { if (__instance == Player.m_localPlayer) { pending.Clear(); sources.Clear(); } }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class ExitWorld
        {
            static void Prefix() { pending.Clear(); sources.Clear(); }
        }
    }
}
