/*
 * Records what visual effects get spawned while the game runs, as a probe that changes nothing.
 * Start hooks Fx.Local and EffectList.Create with postfixes and subscribes to AscFx.Noted, and
 * Stop removes all three. Seen holds names and Made holds the matching spawned objects, with one
 * entry each per record, so an index read from Seen.Count before an action lets Since and Sizes
 * report only what came after it.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree
{
    /// <summary>Recorder for the ascendant effects. Zero behaviour: it watches which prefabs Fx.Local and EffectList.Create
    /// are asked to spawn, and which named ascendant effects are noted.</summary>
    internal static class AscFxRec
    {
        /// <summary>
        /// Capped at 4096 entries, and Stop does not empty it.
        /// </summary>
        public static readonly List<string> Seen = new List<string>();
        /// <summary>
        /// Index-aligned with Seen; a null entry marks a noted effect that has no object.
        /// </summary>
        public static readonly List<GameObject> Made = new List<GameObject>();
        private static Harmony h;

        public static void Start()
        {
            // A second Start while patched does nothing, so postfixes are never doubled.
            if (h != null) return;
            h = new Harmony("pov.selftest.ascfx");
            h.Patch(AccessTools.Method(typeof(Fx), "Local"), postfix: new HarmonyMethod(typeof(AscFxRec), nameof(LocalPost)));
            h.Patch(AccessTools.Method(typeof(EffectList), "Create"), postfix: new HarmonyMethod(typeof(AscFxRec), nameof(ListPost)));
            // The null keeps Made the same length as Seen.
            AscFx.Noted = n => { if ((n.StartsWith("ghost:") || n == "ring" || n == "thread") && Seen.Count < 4096) { Seen.Add(n); Made.Add(null); } };
        }
        public static void Stop()
        {
            h?.UnpatchSelf();
            h = null;
            AscFx.Noted = null;
        }
        private static void LocalPost(GameObject prefab, GameObject __result)
        {
            if (prefab != null && Seen.Count < 4096) { Seen.Add(prefab.name); Made.Add(__result); }
        }
        private static void ListPost(EffectList __instance, GameObject[] __result)
        {
            if (__instance?.m_effectPrefabs == null || Seen.Count >= 4096) return;
            // Each spawned clone is recorded with "(Clone)" stripped, so names match prefab names.
            if (__result != null) foreach (var c in __result) if (c != null && Seen.Count < 4096) { Seen.Add(c.name.Replace("(Clone)", "")); Made.Add(c); }
        }
        /// <summary>Largest emitter size on a prefab. Sized by the largest, not the first emitter.</summary>
        public static string SizeOf(GameObject go)
        {
            if (go == null) return "gone";
            float m = 0f;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Hierarchy scaling uses the world scale, otherwise the local scale; only the x
                // axis counts. Example: multiplier 2 at scale 0.5 gives "1.00".
                float ls = main.scalingMode == ParticleSystemScalingMode.Hierarchy ? ps.transform.lossyScale.x : ps.transform.localScale.x;
                m = Mathf.Max(m, main.startSizeMultiplier * ls);
            }
            return m.ToString("0.00");
        }
        public static string Sizes(int from)
        {
            var p = new List<(string n, float s, string t)>();
            for (int i = from; i < Made.Count; i++)
            {
                var go = Made[i];
                if (go == null) continue;
                string t = SizeOf(go);
                // The formatted size is parsed back; emitters of 0.3 or less are left out.
                if (float.TryParse(t, out float s) && s > 0.3f) p.Add((go.name.Replace("(Clone)", ""), s, t));
            }
            p.Sort((a, b) => b.s.CompareTo(a.s));
            // The six largest, biggest first, as "name @size".
            return string.Join(", ", p.Take(6).Select(x => x.n + " @" + x.t));
        }
        public static List<string> Since(int from) { return Seen.Skip(from).Distinct().ToList(); }
    }
}
