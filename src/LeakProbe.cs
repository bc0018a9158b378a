using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using TMPro;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Counts every Unity object that exists and writes the counts to the log, together with what
/// grew since the previous report, so a leak shows up as the section that keeps climbing.
/// </summary>
public static class LeakProbe
{
    /// <summary>
    /// Counts from the previous report, keyed like counts; null until the first report or after a
    /// local spawn, so the next report lists totals instead of growth.
    /// </summary>
    static Dictionary<string, int> last;
    static int done;

    /// <summary>Writes the report to the log and returns a one-line summary of it.</summary>
    public static string Snapshot()
    {
        var counts = new Dictionary<string, int>();
        foreach (var o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>())
        {
            // Destroyed objects still returned compare equal to null through Unity's overload and
            // are skipped.
            if (o == null) continue;
            var name = o.name ?? "";
            var paren = name.IndexOf('(');
            // Cut at the first "(" so "Foo(Clone)" and "Foo (1)" count with "Foo"; a name that
            // starts with "(" is kept whole.
            if (paren > 0) name = name.Substring(0, paren);
            if (name.Length > 40) name = name.Substring(0, 40);
            // Type and trimmed name together, e.g. "Mesh | Rock", so same-named objects of
            // different types stay apart.
            var key = o.GetType().Name + " | " + name.Trim();
            counts.TryGetValue(key, out var n);
            counts[key] = n + 1;
        }

        var sb = new System.Text.StringBuilder();
        var total = counts.Values.Sum();
        sb.Append($"[Leak] objects {total}").Append(last != null ? $" (+{total - last.Values.Sum()})" : "").Append('\n');
        // First report: the 30 largest sections. Later ones: only sections that grew, by how much,
        // e.g. 120 now against 100 before lists +20.
        foreach (var kv in last == null
                     ? counts.OrderByDescending(kv => kv.Value).Take(30)
                     : counts.Select(kv => new KeyValuePair<string, int>(kv.Key, kv.Value - (last.TryGetValue(kv.Key, out var b) ? b : 0))).Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).Take(30))
            sb.Append("[Leak]   ").Append(kv.Value).Append("  ").Append(kv.Key).Append('\n');
        // Replaced after the deltas are taken; the base for the next report.
        last = counts;

        // Meshes, reported apart: those that nothing renders or collides with and that have no
        // name, grouped by their vertex count.
        var held = new HashSet<Mesh>();
        // Meshes reachable from a filter, skinned renderer, collider or text object; only the rest
        // can be listed as unreferenced.
        foreach (var mf in Resources.FindObjectsOfTypeAll<MeshFilter>())
            if (mf != null && mf.sharedMesh != null) held.Add(mf.sharedMesh);
        foreach (var sr in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
            if (sr != null && sr.sharedMesh != null) held.Add(sr.sharedMesh);
        foreach (var mc in Resources.FindObjectsOfTypeAll<MeshCollider>())
            if (mc != null && mc.sharedMesh != null) held.Add(mc.sharedMesh);
        foreach (var tmp in Resources.FindObjectsOfTypeAll<TMP_Text>())
            if (tmp != null && tmp.mesh != null) held.Add(tmp.mesh);

        int meshes = 0, unnamed = 0;
        var sizes = new Dictionary<int, int>();
        foreach (var m in Resources.FindObjectsOfTypeAll<Mesh>())
        {
            if (m == null) continue;
            meshes++;
            // A mesh with a name is left out even when unreferenced; only nameless, unheld meshes
            // are grouped.
            if (held.Contains(m) || m.name.Length > 0) continue;
            unnamed++;
            var v = m.vertexCount;
            sizes.TryGetValue(v, out var n);
            sizes[v] = n + 1;
        }
        sb.Append($"[Leak] meshes {meshes}, unnamed and unreferenced {unnamed}; by vertex count: ")
          .Append(string.Join(", ", sizes.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + "v x" + kv.Value)))
          .Append('\n');

        // Health numbers, grouped by where they hang. A leak keeps growing, a pool holds steady;
        // where the survivors are is the thing to read.
        var places = new Dictionary<string, int>();
        foreach (var t in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
        {
            // Only text objects with this exact name are counted.
            if (t == null || t.name != "PT_HealthNumber") continue;
            var parent = t.transform.parent;
            var up = t.transform.root;
            // Keyed as "parent < root", with " (inactive)" added when hidden in the hierarchy.
            var where = (parent == null ? "no parent" : parent.name) + " < " +
                        (up == null ? "?" : up.name) + (t.gameObject.activeInHierarchy ? "" : " (inactive)");
            places.TryGetValue(where, out var n);
            places[where] = n + 1;
        }
        foreach (var kv in places.OrderByDescending(kv => kv.Value).Take(5))
            sb.Append("[Leak]   health number under ").Append(kv.Key).Append(": ").Append(kv.Value).Append('\n');

        sb.Append("[Leak] ").Append(EnemyHealthText.Diag());

        Plugin.Log?.LogInfo(sb.ToString());
        return $"objects {total}, see the log ([Leak])";
    }

    // The time the local player last spawned.
    static float spawnedAt = -1f;

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class Spawn
    {
        // The previous report is cleared as well as the flag, so each run starts from a fresh base.
        static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) { LeakProbe.spawnedAt = Time.time; done = 0; last = null; } }
    }
}
