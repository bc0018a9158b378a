/*
 * After the local player spawns, compiles the add-on's combat code ahead of time so the first call
 * does not stall a frame. A Harmony postfix on Player.OnSpawned starts a coroutine on that player.
 * The coroutine builds a queue once, holding this assembly's patch methods on methods declared by
 * the Hot types plus every method of the Ours types and their nested types. It then prepares the
 * queued methods within a per-frame time budget and logs the totals once.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    // The first call to a method otherwise pays the JIT for it.
    //
    // Mono compiles on a method's first call; RuntimeHelpers.PrepareMethod
    // runs that compile without the call. Across frames, two milliseconds
    // a frame, so that no frame drops. JIT is pure; it changes no state.
    public static class JitWarmup
    {
        /// <summary>
        /// Reading this builds the queue if it does not exist yet, so the count is valid before the
        /// coroutine has run.
        /// </summary>
        public static int Queued { get { Collect(); return queue.Count; } }
        public static bool Done => logged;

        static void Collect()
        {
            // The queue is built only once. Later calls, from Queued or Run, reuse it.
            if (queue != null) return;
            var seen = new HashSet<MethodBase>();
            queue = new List<MethodBase>();
            var asm = typeof(JitWarmup).Assembly;

            // Every patch method of ours on a patched method of the types
            // listed in Hot. Read from Harmony, so nothing listed here can drift.
            try
            {
                var ours = new HashSet<Type>(Hot);
                foreach (var m in Harmony.GetAllPatchedMethods())
                {
                    if (m?.DeclaringType == null) continue;
                    // The declaring type must match a Hot type exactly, so patched methods
                    // inherited from or declared in subclasses are not matched.
                    if (!ours.Contains(m.DeclaringType)) continue;
                    var info = Harmony.GetPatchInfo(m);
                    if (info == null) continue;
                    foreach (var group in new[] { info.Prefixes, info.Postfixes, info.Finalizers })
                        foreach (var p in group)
                            if (p?.PatchMethod?.DeclaringType?.Assembly == asm)
                                Add(p.PatchMethod);
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Warmup] patch list: " + e.Message); }

            // Our own code, whatever it costs to prepare.
            foreach (var t in Ours) Types(t);

            void Add(MethodBase m)
            {
                // Skips methods that cannot be prepared on their own, such as abstract, open
                // generic, or bodyless ones. The seen set also queues a method only once, even
                // when it is found both as a patch and in Ours.
                if (m == null || m.IsAbstract || m.IsGenericMethodDefinition ||
                    m.ContainsGenericParameters || m.GetMethodBody() == null) return;
                if (m.DeclaringType != null && m.DeclaringType.ContainsGenericParameters) return;
                if (seen.Add(m)) queue.Add(m);
            }

            void Types(Type t)
            {
                if (t == null || t.ContainsGenericParameters) return;
                const BindingFlags any = BindingFlags.Static | BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                try
                {
                    foreach (var m in t.GetMethods(any)) Add(m);
                    foreach (var n in t.GetNestedTypes(any)) Types(n);
                }
                catch (Exception e) { Plugin.Log?.LogWarning($"[Warmup] {t.Name}: {e.Message}"); }
            }
        }

        static IEnumerator Run()
        {
            yield return null;   // wait one frame
            Collect();

            var watch = new Stopwatch();
            var frame = Stopwatch.StartNew();
            while (next < queue.Count)
            {
                // Because next is static, a run started again on a later spawn resumes at the
                // first method that was not handled.
                var m = queue[next++];
                watch.Restart();
                try
                {
                    RuntimeHelpers.PrepareMethod(m.MethodHandle);
                    m.MethodHandle.GetFunctionPointer();
                    prepared++;
                }
                catch { failed++; }   // an AOT-only or uncompilable method, which is fine
                // spentMs adds up only the preparation time, not the time between frames.
                spentMs += watch.Elapsed.TotalMilliseconds;

                // The budget is checked after each method, so every frame prepares at least one
                // method and can go over by that method's cost. For example, with methods of 0.7
                // ms, the third one brings the frame to 2.1 ms and the coroutine yields.
                if (frame.Elapsed.TotalMilliseconds >= BudgetMs)
                {
                    frames++;
                    yield return null;
                    frame.Restart();
                }
            }

            runner = null;
            // Only the first run to finish writes the log, and it sets Done, which stops later
            // spawns from starting a run. The frame count adds one for the final frame, which
            // never yields.
            if (logged) yield break;
            logged = true;
            Plugin.Log?.LogInfo(
                $"[Warmup] JIT: {prepared} methods in {spentMs:0.0} ms over {frames + 1} frames" +
                (failed > 0 ? $", {failed} skipped" : ""));
        }

        const double BudgetMs = 2;

        /// <summary>
        /// Only patch methods on methods declared by these types are collected.
        /// </summary>
        static readonly Type[] Hot =
        {
            typeof(Character), typeof(Humanoid), typeof(Attack), typeof(Projectile),
            typeof(Aoe), typeof(SEMan), typeof(StatusEffect), typeof(SE_Stats),
            typeof(EffectList), typeof(DamageText), typeof(Pickable),
        };

        // Our own combat code, warmed whole.
        static readonly Type[] Ours =
        {
            typeof(HitBuilder), typeof(DamageNet), typeof(WeaponAffixes),
            typeof(StatSet), typeof(Subjects), typeof(HitContext),
            typeof(CriticalHits), typeof(Combat), typeof(DamageModel),
            typeof(Conversion), typeof(MoreDamage), typeof(IncomingHit),
            typeof(VanillaCombat), typeof(DamageTags), typeof(CombatCategories),
            typeof(CombatText), typeof(DamageNumbers), typeof(Ailments),
            typeof(AilmentDamage), typeof(Conditions), typeof(ArmorPen),
            typeof(Caps),
        };

        static List<MethodBase> queue;
        static int next, prepared, failed, frames;
        static double spentMs;
        static bool logged;
        /// <summary>
        /// This is the player whose coroutine is running. It is cleared when the run completes.
        /// </summary>
        static Player runner;

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class Hook
        {
            static void Postfix(Player __instance)
            {
                // Only the local player's spawn starts a run, and no run starts once warming has
                // finished.
                if (__instance != Player.m_localPlayer || Done) return;
                // Spawning the same player again while its run is still going does not start a
                // second coroutine.
                if (runner != null && runner == __instance) return;
                runner = __instance;
                __instance.StartCoroutine(Run());
            }
        }
    }
}
