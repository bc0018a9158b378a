/*
 * Turns a local player's spell cast into delayed repeat copies of its projectile burst. Released,
 * Infused and, on the first real burst, Reflected record one Source per attack: how many copies,
 * the delay, and how long the real bursts last. The FireProjectileBurst postfix turns the matching
 * Source into timed Pending entries, and the Player.Update postfix fires each one when it falls
 * due. A copy runs through the same burst method with the echoing flag set, so it never schedules
 * copies of its own. Sources are pruned once their attack is over, and both lists are emptied on
 * the local player's death or on world shutdown.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Repeats a spell's projectile burst as delayed copies after
    /// the real one is fired.</summary>
    public static class SpellEcho
    {
        /// <summary>
        /// Count of copies that actually fired; it rises only after a copy's burst returns without
        /// throwing.
        /// </summary>
        public static int Fired;
        /// <summary>
        /// Readable trace of the last Released call: attack type, destroy flag, combat category and
        /// kind, plus the rolled chance when the cast got that far.
        /// </summary>
        public static string Last = "";
        /// <summary>
        /// True only while Fire runs a copy; Burst returns on it, so a copy never spawns further
        /// copies.
        /// </summary>
        private static bool echoing;

        /// <summary>The repeat chance last read for a reflected echo.</summary>
        public static float LastReflectChance;

        /// <summary>
        /// Runs after every real FireProjectileBurst of the local player and queues the copies of
        /// the Source recorded for that attack.
        /// </summary>
        private static void Burst(Attack a)
        {
            if (echoing || a == null)
            {
                return;
            }
            // No charged or infused Source exists for this attack, so a reflected repeat is
            // rolled; Reflected rolls at most once per attack.
            if (!sources.Exists(x => x.Attack == a))
            {
                Reflected(a, Progress.Current?.Stats);
            }
            if (sources.Count == 0)
            {
                return;
            }
            foreach (Source s in sources)
            {
                if (s.Attack != a)
                {
                    continue;
                }
                // Copy i is due at Time.time + Delay·(i+1) + Span·i, so each later copy also waits
                // out the real bursts: with Delay 0.3 and Span 0.2, three copies fall at +0.3,
                // +0.8 and +1.3 seconds.
                for (int i = 0; i < s.Copies; i++)
                {
                    pending.Add(new Pending
                    {
                        Attack = a,
                        Charge = s.Charge,
                        Reflect = s.Reflect,
                        When = Time.time + s.Delay * (i + 1) + s.Span * i
                    });
                }
                // Only the first matching Source counts. Released replaces older entries for the
                // attack, Infused merges into an existing one and Reflected adds only when none
                // exists, so there is normally just one.
                return;
            }
        }

        /// <summary>
        /// Open-instance delegate to Attack's non-public FireProjectileBurst, used by Fire to run a
        /// copy; the Harmony postfix still runs on these calls, which is why the echoing flag
        /// exists.
        /// </summary>
        private static readonly System.Action<Attack> burst =
            AccessTools.MethodDelegate<System.Action<Attack>>(
                AccessTools.Method(typeof(Attack), "FireProjectileBurst"));

        /// <summary>
        /// Rolls a repeat for a spell cast that has no charged or infused Source. The attack is
        /// marked in asked before the type checks, so even a rejected attack is never rolled again.
        /// </summary>
        private static void Reflected(Attack a, StatSet s)
        {
            if (s == null || a.m_character == null || a.m_character != Player.m_localPlayer || asked.TryGetValue(a, out object _))
            {
                return;
            }
            asked.Add(a, asked);
            if (a.m_attackType != Attack.AttackType.Projectile || a.m_destroyPreviousProjectile)
            {
                return;
            }
            WeaponProfile w = WeaponAffixes.For(a);
            if (w.Combat != CombatCategory.Spell)
            {
                return;
            }
            Subjects scope = Subjects.Fighting(w);
            scope.Add(Subject.Cast);
            scope.Add(Subject.Spell);
            // The chance is read under the cast and spell scope passed through Reflections.Scope,
            // and is kept in LastReflectChance before it becomes a copy count.
            int copies = Phantoms.Count(LastReflectChance = s.Get(Stat.RepeatChance, Reflections.Scope(scope)));
            if (copies <= 0)
            {
                return;
            }
            // The delay never drops below 0.05 seconds, whatever reflect.delay holds; Reflect
            // makes Fire tag the copy's hits as reflected.
            sources.Add(new Source
            {
                Attack = a,
                Charge = ChargedAttacks.Current,
                Copies = copies,
                Delay = Mathf.Max(0.05f, Tunables.Of("reflect.delay")),
                Reflect = true,
                Span = a.m_loopingAttack ? 0f : (Mathf.Max(1, a.m_projectileBursts) - 1) * a.m_burstInterval
            });
        }

        /// <summary>
        /// Keyed weakly by attack, so a mark goes away with its Attack; only the presence of a key
        /// matters, not the stored value.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, object> asked = new ConditionalWeakTable<Attack, object>();

        /// <summary>
        /// Echo plan for one attack. Span is how long the real bursts take, (bursts − 1) ×
        /// interval, or 0 for a looping attack: three bursts 0.1 s apart give 0.2. DoneAt stays −1
        /// until Prune first sees the attack finished.
        /// </summary>
        private sealed class Source
        {
            public Attack Attack;
            public ChargedAttacks.Activation Charge;
            public int Copies;
            public float Delay;
            public float DoneAt = -1f;
            public float Span;
            public bool Reflect;
        }
        /// <summary>
        /// One scheduled copy: the attack to fire again, the charge state to carry while it fires,
        /// the Time.time it is due, and whether its hits count as reflected.
        /// </summary>
        private sealed class Pending
        {
            public Attack Attack;
            public ChargedAttacks.Activation Charge;
            public float When;
            public bool Reflect;
        }
        private static readonly List<Pending> pending = new List<Pending>();
        private static readonly List<Source> sources = new List<Source>();

        /// <summary>
        /// Handles the release of a charged attack. Only projectile spell attacks that keep earlier
        /// projectiles pass. Chance and delay are read under a scope that requires the
        /// charged-attack subject. A doubled charge halves the delay, and a delay of zero or less
        /// falls back to echo.delay.
        /// </summary>
        public static void Released(Attack a, ChargedAttacks.Activation charge, StatSet s)
        {
            if (a == null || charge == null || s == null || burst == null)
            {
                return;
            }
            WeaponProfile w = WeaponAffixes.For(a);
            // Set before the filters, so it also explains casts that are rejected.
            Last = "type " + a.m_attackType + ", destroy previous " + a.m_destroyPreviousProjectile + ", combat " + w.Combat + ", kind " + w.Kind;
            if (a.m_attackType != Attack.AttackType.Projectile || a.m_destroyPreviousProjectile)
            {
                return;
            }
            if (w.Combat != CombatCategory.Spell)
            {
                return;
            }
            Subjects scope = Subjects.Fighting(w);
            scope.Add(Subject.Cast);
            scope.Add(Subject.Spell);
            scope.Add(Subject.ChargedAttack);
            float chance = s.Get(Stat.RepeatChance, scope.Require(Subject.ChargedAttack));
            Last += ", chance " + chance;
            int copies = Phantoms.Count(chance);
            if (copies <= 0)
            {
                return;
            }
            float delay = s.Get(Stat.RepeatDelaySeconds, scope.Require(Subject.ChargedAttack));
            if (charge.Doubled)
            {
                delay *= 0.5f;
            }
            if (delay <= 0f)
            {
                delay = Tunables.Of("echo.delay");
            }
            // Removing first keeps a single Source per attack, which Burst relies on.
            sources.RemoveAll(x => x.Attack == a);
            sources.Add(new Source
            {
                Attack = a,
                Charge = charge,
                Copies = copies,
                Delay = delay,
                Span = a.m_loopingAttack ? 0f : (Mathf.Max(1, a.m_projectileBursts) - 1) * a.m_burstInterval
            });
        }

        /// <summary>
        /// Rolls copies for an infused cast and returns how many copies the attack will repeat.
        /// When this roll gives none, it reports any existing Source's count. When a Source exists,
        /// it raises that Source's count to the larger of the two and keeps its delay. Otherwise it
        /// adds a Source carrying the activation from ChargedAttacks.Current.
        /// </summary>
        public static int Infused(Attack a, StatSet s)
        {
            if (a == null || s == null || burst == null)
            {
                return 0;
            }
            if (a.m_attackType != Attack.AttackType.Projectile || a.m_destroyPreviousProjectile)
            {
                return 0;
            }
            WeaponProfile w = WeaponAffixes.For(a);
            if (w.Combat != CombatCategory.Spell)
            {
                return 0;
            }
            Subjects scope = Subjects.Fighting(w);
            scope.Add(Subject.Cast);
            scope.Add(Subject.Spell);
            scope.Add(Subject.InfusedCast);
            int copies = Phantoms.Count(s.Get(Stat.RepeatChance, scope.Require(Subject.InfusedCast)));
            Source live = sources.Find(x => x.Attack == a);
            if (copies <= 0)
            {
                return live == null ? 0 : live.Copies;
            }
            if (live != null)
            {
                live.Copies = Mathf.Max(live.Copies, copies);
                return live.Copies;
            }
            float delay = s.Get(Stat.RepeatDelaySeconds, scope.Require(Subject.InfusedCast));
            if (delay <= 0f)
            {
                delay = Tunables.Of("echo.delay");
            }
            sources.Add(new Source
            {
                Attack = a,
                Charge = ChargedAttacks.Current,
                Copies = copies,
                Delay = delay,
                Span = a.m_loopingAttack ? 0f : (Mathf.Max(1, a.m_projectileBursts) - 1) * a.m_burstInterval
            });
            return copies;
        }

        /// <summary>A copy of the attack is under way.</summary>
        public static bool Echoing => echoing;

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class Bursts
        {
            /// <summary>
            /// Exceptions are reported and swallowed, so the real attack goes on even if scheduling
            /// fails.
            /// </summary>
            private static void Postfix(Attack __instance)
            {
                if (__instance?.m_character != Player.m_localPlayer || Player.m_localPlayer == null)
                {
                    return;
                }
                try
                {
                    Burst(__instance);
                }
                catch (Exception e)
                {
                    Guard.Report("spell echo", e);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                if (sources.Count > 0)
                {
                    Prune();
                }
                if (pending.Count == 0)
                {
                    return;
                }
                // Walks backward so RemoveAt skips nothing. The count check covers the list
                // shrinking while a copy fires. Each entry is removed before it fires, so a copy
                // that throws is dropped, not retried.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    if (i >= pending.Count || Time.time < pending[i].When)
                    {
                        continue;
                    }
                    Pending p = pending[i];
                    pending.RemoveAt(i);
                    // The copy runs under the charge state it was scheduled with; Uncarry in
                    // finally restores the previous state even when Fire throws.
                    ChargedAttacks.Activation was = ChargedAttacks.Carry(p.Charge);
                    try
                    {
                        Fire(p);
                    }
                    catch (Exception e)
                    {
                        Guard.Report("spell echo", e);
                    }
                    finally
                    {
                        ChargedAttacks.Uncarry(was);
                    }
                }
            }
        }

        /// <summary>
        /// Drops Sources whose attack or caster is gone or dead. A finished attack keeps its Source
        /// for at least one more tick: the first finished tick stamps DoneAt, and a later tick
        /// removes the Source once 3 seconds have passed or all bursts have fired.
        /// </summary>
        private static void Prune()
        {
            for (int i = sources.Count - 1; i >= 0; i--)
            {
                Source s = sources[i];
                Attack a = s.Attack;
                if (a == null || a.m_character == null || a.m_character.IsDead())
                {
                    sources.RemoveAt(i);
                    continue;
                }
                if (a.m_attackDone)
                {
                    if (s.DoneAt < 0f)
                    {
                        s.DoneAt = Time.time;
                    }
                    else if (Time.time - s.DoneAt > 3f || a.m_projectileBurstsFired >= a.m_projectileBursts)
                    {
                        sources.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// A copy costs nothing per burst: per-burst resource use is switched off for the call and
        /// restored in finally, together with the echoing flag. Reflected copies push the Reflected
        /// hit tag and pop back to the tag that was current. An exception from the burst skips
        /// Fired and reaches Tick's handler.
        /// </summary>
        private static void Fire(Pending p)
        {
            Attack a = p.Attack;
            Humanoid h = a?.m_character;
            if (h == null || h.IsDead() || a.m_weapon == null || h != Player.m_localPlayer)
            {
                return;
            }
            bool keep = a.m_perBurstResourceUsage;
            a.m_perBurstResourceUsage = false;
            echoing = true;
            HitTag was = p.Reflect ? HitContext.Push(HitTag.Reflected) : HitContext.Current;
            try
            {
                burst(a);
            }
            finally
            {
                a.m_perBurstResourceUsage = keep;
                echoing = false;
                if (p.Reflect)
                {
                    HitContext.Pop(was);
                }
            }
            Fired++;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class Death
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    // Clears every scheduled copy and Source, whichever attack they came from.
                    pending.Clear();
                    sources.Clear();
                }
            }
        }

        /// <summary>A pending copy outlives its caster. Logging out must not
        /// let it land in the next world.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class ExitWorld
        {
            private static void Prefix()
            {
                // Runs on every shutdown, with no player check.
                pending.Clear();
                sources.Clear();
            }
        }
    }
}
