/*
 * Runs a fixed list of warm-up steps on the local player after each spawn, one step per frame, so
 * shared effect assets are built before their first use. A Harmony postfix on Player.OnSpawned
 * starts the Run coroutine. Run walks Steps in order and times each step with a Stopwatch. If a
 * step throws, Run logs a warning and carries on with the next one. It reports the total time and
 * the slowest step once per session, guarded by the static logged flag.
 */
using System;
using System.Collections;
using System.Diagnostics;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Pre-builds the shaders, meshes and UI textures that many effects share,
/// spread over a few frames after the player spawns rather than the first
/// time each one happens to be needed.
///
/// Everything here caches already, but <i>which</i> frame pays the build cost
/// is decided by who asks first — usually during a fight.
///
/// Steps are split across frames so that no single one is left to dominate.
/// </summary>
public static class AssetWarmup
{
    /// <summary>
    /// Set after the first summary, so later spawns still run every step but write no summary.
    /// </summary>
    private static bool logged;

    public static int Count => Steps.Length;

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Hook
    {
        private static void Postfix(Player __instance)
        {
            // Remote players get no warm-up, and neither does any run where Env.Headless is set.
            if (__instance != Player.m_localPlayer || Env.Headless) return;
            __instance.StartCoroutine(Run());
        }
    }

    private static System.Collections.IEnumerator Run()
    {
        double total = 0;
        var sw       = new Stopwatch();
        string worst = null;
        double worstMs = 0;

        foreach (var (label, step) in Steps)
        {
            // Yielding before each step, the first one included, puts every step on its own frame,
            // so the spawn frame itself pays none of the build cost.
            yield return null;
            sw.Restart();
            try { step(); }
            catch (Exception e) { Plugin.Log?.LogWarning($"[Warmup] {label}: {e.Message}"); }

            double ms = sw.Elapsed.TotalMilliseconds;
            total += ms;
            if (ms > worstMs) { worstMs = ms; worst = label; }
        }

        if (logged) yield break;
        logged = true;
        Plugin.Log?.LogInfo($"[Warmup] assets: {Steps.Length} steps in {total:0.0} ms (slowest {worst} {worstMs:0.0} ms)");
    }

    /// <summary>
    /// Each label names its step in the warning and in the summary, and the steps run in this
    /// order.
    /// </summary>
    private static readonly (string, Action)[] Steps =
    {
        ("ascension refs",  ItemAscension.Warm),
        ("ground telegraph",() => _ = GroundTelegraph.Shared),
        ("lines",           () => _ = Lines.Material),
        ("infusion glow",   () => InfusionLook.Glow()),
        ("thorns",          ThornVisuals.Warm),
        ("gauges",          GaugeHud.Warm),
        ("beam sound",      BeamSound.Warm),
        ("loot sounds",     LootMarks.Warm),
        ("corrupt rift",    CorruptRift.Warm),
    };
}
