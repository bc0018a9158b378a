/*
 * Torch light: the lights the local player carries (a torch in hand, a lantern, a lit helmet) reach
 * further by the build's torch-light increase, held steady at base x (1 + increase).
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Conveniences
    {
        public static class TorchLight
        {
            // Each light's own range, read the first time it is seen, so the increase never compounds.
            private static readonly Dictionary<Light, float> bases = new Dictionary<Light, float>();
            private static readonly List<(Light, float, float)> shown = new List<(Light, float, float)>();

            /// <summary>The lights driven this frame: the light, the range it was given and its own range.</summary>
            public static IEnumerable<(Light, float, float)> Shown() => shown;

            [HarmonyPatch(typeof(Player), nameof(Player.Update))]
            private static class Drive
            {
                private static void Postfix(Player __instance)
                {
                    if (__instance != Player.m_localPlayer) return;
                    shown.Clear();
                    float more = Progress.Current?.Stats?.Get(Stat.TorchLightPct) ?? 0f;
                    foreach (Light light in __instance.GetComponentsInChildren<Light>())
                    {
                        if (light == null) continue;
                        if (!bases.TryGetValue(light, out float own)) bases[light] = own = light.range;
                        float driven = Mathf.Max(0f, own * (1f + more));
                        light.range = driven;
                        shown.Add((light, driven, own));
                    }
                    // Lights put away or destroyed are forgotten.
                    if (bases.Count > shown.Count + 8)
                    {
                        var gone = new List<Light>();
                        foreach (Light l in bases.Keys) if (l == null) gone.Add(l);
                        foreach (Light l in gone) bases.Remove(l);
                    }
                }
            }
        }
    }
}
