/*
 * Produces memory and world diagnostics. Tick checks its own timers, so a call does work only when
 * something is due. Each call runs the headless per-minute heap check and ticks AllocWatch, and
 * while the configured interval is above zero Tick logs the summary from Line at that interval.
 * Line combines the managed heap and its change since the first reading, Native's Unity figures,
 * world counts, the registry's report and each counter added through Watch. Deep forces a full
 * collection and breaks the ZDOs down by prefab, remembering its last count to report the change.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using UnityEngine;
using UnityEngine.Profiling;
using PassiveTree.Gems;
namespace PassiveTree {
    // A periodic memory report: the managed heap, Unity's native memory and its
    // textures, meshes, materials, objects and bundles, the world state (ZDOs,
    // scene objects, players), the registry's report and every registered counter.
    public static class MemoryWatch
    {
        /// <summary>
        /// Unscaled time when the next summary is due. Zero means none has been logged since the
        /// interval was last off.
        /// </summary>
        static float next;
        /// <summary>
        /// Managed heap at the first Line call, the baseline for the change since the first line;
        /// zero means it is not yet taken.
        /// </summary>
        static long first;
        /// <summary>
        /// Time of the first summary since switching on, from which the elapsed minutes are
        /// counted.
        /// </summary>
        static float since;
        static float nextGuard;
        /// <summary>
        /// Shifting by 20 turns megabytes into bytes, so this is 104,857,600 bytes.
        /// </summary>
        const long GuardJump = 100L << 20; // 100 MB in a minute.
        static long guardLast;

        // On a dedicated server only: the heap is read once a minute and a jump
        // larger than GuardJump is logged as a warning.
        static void Guard()
        {
            if (!Env.Headless) return;
            if (Time.unscaledTime < nextGuard) return;
            nextGuard = Time.unscaledTime + 60f;
            var b = GC.GetTotalMemory(false);
            // The first reading only sets the baseline, because guardLast is still zero.
            if (guardLast > 0 && b - guardLast > GuardJump)
            {
                int z = ZDOMan.instance != null ? ZDOMan.instance.m_objectsByID.Count : 0;
                Plugin.Log?.LogWarning("[Memory] per minute +" + ((b - guardLast) >> 20) + " MB; mono " + (b >> 20) + " MB; ZDO " + z + ". Detailed diagnostics: pt_diag");
            }
            // The baseline moves every minute, so each check compares two consecutive minutes
            // rather than growth since the start.
            guardLast = b;
        }

        public static void Tick()
        {
            Guard();
            AllocWatch.Tick();
            int every = Plugin.DiagEveryMinutes != null ? Plugin.DiagEveryMinutes.Value : 0;
            // No setting, or an interval of zero or less, turns the summary off and resets the
            // timer and the baseline, so switching it on again starts afresh.
            if (every <= 0) { next = 0f; first = 0; return; }
            float now = Time.unscaledTime;
            if (now < next) return;
            // First summary after switching on: elapsed minutes are counted from here.
            if (next == 0f) since = now;
            // With an interval of 5, the next summary is due 300 s later.
            next = now + every * 60f;
            Plugin.Log?.LogInfo("[Memory] " + Line());
        }

        public static string Line()
        {
            long m = GC.GetTotalMemory(false);
            // The first call fixes the baseline, whether it comes from Tick or from another
            // caller.
            if (first == 0) first = m;
            var parts = new List<string>();
            // Integer division truncates toward zero, so a rise of 1.5 MB shows as +1. The format
            // gives a sign in both directions and a plain 0 for no change.
            parts.Add("mono " + (m >> 20) + " MB (since first line " + ((m - first) / 1048576L).ToString("+0;-0;0") + " MB)");
            parts.Add(Native());
            parts.Add("elapsed " + Mathf.Round((Time.unscaledTime - since) / 60f) + " min");

            var nz = ZDOMan.instance;
            if (nz != null) parts.Add("ZDO " + nz.m_objectsByID.Count);
            var scene = ZNetScene.instance;
            if (scene != null) parts.Add("scene objects " + scene.m_instances.Count);
            var net = ZNet.instance;
            if (net != null) parts.Add("players " + net.GetNrOfPlayers());

            // The registry's report, then every registered counter; a counter that throws is left out.
            parts.Add(Registry.Report());
            foreach (var w in watched)
            {
                int n = 0;
                // A counter that throws is skipped without any report and left out of this line
                // only.
                try { n = w.Value(); } catch { continue; }
                parts.Add(w.Key + " " + n);
            }
            return string.Join("; ", parts);
        }

        // Unity's memory: allocated and reserved, textures (ours by name prefix and
        // unnamed ones apart), meshes, materials, objects and loaded bundles.
        // Any failure is written into the line instead.
        static string Native()
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                sb.Append("unity " + (Profiler.GetTotalAllocatedMemoryLong() >> 20) + " MB of " +
                    (Profiler.GetTotalReservedMemoryLong() >> 20) + " MB");
                long tex = 0, texOurs = 0, texBlank = 0; int nt = 0, ntOurs = 0, ntBlank = 0;
                foreach (var t in Resources.FindObjectsOfTypeAll<Texture2D>())
                {
                    if (t == null) continue;
                    // Estimated at four bytes per pixel whatever the real format, so a 1024 by
                    // 1024 texture counts 4 MB, or about 5.3 MB with mips.
                    long b = (long)t.width * t.height * 4;
                    if (t.mipmapCount > 1) b = b * 4 / 3; // A mip chain adds about a third.
                    tex += b; nt++;
                    // Ours by name prefix; unnamed ones counted apart.
                    if (t.name.StartsWith("PT_") || t.name.StartsWith("PassiveTree")) { texOurs += b; ntOurs++; }
                    else if (string.IsNullOrEmpty(t.name)) { texBlank += b; ntBlank++; }
                }
                long mem = 0; int nm = 0;
                foreach (var m in Resources.FindObjectsOfTypeAll<Mesh>())
                { if (m == null) continue; nm++; mem += m.vertexCount * 48L; } // A rough size per vertex.
                int nmat = Resources.FindObjectsOfTypeAll<Material>().Length;
                var objects = Resources.FindObjectsOfTypeAll<GameObject>();
                int nam = objects.Length, ours = 0;
                foreach (var go in objects)
                    if (go != null && go.name.StartsWith("PT_")) ours++; // Ours by name prefix.
                int bundles = 0;
                // Bundles are only counted and are not inspected further.
                foreach (var b in AssetBundle.GetAllLoadedAssetBundles()) bundles++;
                sb.Append(", textures " + nt + " ~" + (tex >> 20) + " MB (ours " + ntOurs + " ~" + (texOurs >> 20) +
                    " MB, unnamed " + ntBlank + " ~" + (texBlank >> 20) + " MB), meshes " + nm + " ~" + (mem >> 20) +
                    " MB, materials " + nmat + ", objects " + nam + " (ours " + ours + "), bundles " + bundles);
                if (Env.Headless) sb.Append(", dedicated server");
            }
            catch (Exception e) { sb.Append("unity ?: " + e.Message); }
            return sb.ToString();
        }

        // A deeper look: a full GC first, then the ZDO count with how it moved
        // since the last look, how many ZDOs are ours, and the ten most common prefabs.
        static int lastZdo = -1;

        public static string Deep()
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                // Passing true forces a collection before the reading, so the figure reflects live
                // objects at the cost of a pause; the collection count shown is for generation 0
                // only.
                long live = GC.GetTotalMemory(true);
                sb.Append("live heap after GC " + (live >> 20) + " MB, collections " + GC.CollectionCount(0));
                var nz = ZDOMan.instance;
                if (nz != null)
                {
                    int n = nz.m_objectsByID.Count;
                    // The change and the minutes are measured since the previous Deep call; the
                    // first call shows only the count.
                    if (lastZdo >= 0) sb.Append("; ZDO " + n + " (" + (n - lastZdo).ToString("+0;-0;0") + " in " + Mathf.Round((Time.unscaledTime - lastDeep) / 60f) + " min)");
                    else sb.Append("; ZDO " + n);
                    lastZdo = n; lastDeep = Time.unscaledTime;
                    var idc = new Dictionary<int, int>();
                    foreach (var z in nz.m_objectsByID.Values)
                    { if (z == null) continue; int id = z.GetPrefab(); int c; idc.TryGetValue(id, out c); idc[id] = c + 1; }
                    var top = new List<KeyValuePair<int, int>>(idc);
                    // Sorted by count, largest first.
                    top.Sort(delegate (KeyValuePair<int, int> a, KeyValuePair<int, int> b) { return b.Value.CompareTo(a.Value); });
                    int ours = 0;
                    var scene = ZNetScene.instance;
                    foreach (var kv in idc)
                    {
                        var go = scene != null ? scene.GetPrefab(kv.Key) : null;
                        // Ours sums every ZDO whose prefab name has the prefix, across all prefabs
                        // and not just the top ten.
                        if (go != null && go.name.StartsWith("PT_")) ours += kv.Value;
                    }
                    sb.Append("; our ZDOs " + ours + "; most of all:");
                    for (int r = 0; r < top.Count && r < 10; r++)
                    {
                        var go = scene != null ? scene.GetPrefab(top[r].Key) : null;
                        // Prefabs that the scene cannot resolve are shown by their numeric id, and
                        // every entry ends with a comma, the last one included.
                        sb.Append(' ').Append(go != null ? go.name : top[r].Key.ToString()).Append(' ').Append(top[r].Value).Append(',');
                    }
                }
            }
            catch (Exception e) { sb.Append("? " + e.Message); }
            return sb.ToString();
        }
        static float lastDeep;

        static readonly List<KeyValuePair<string, Func<int>>> watched = new List<KeyValuePair<string, Func<int>>>();

        /// <summary>
        /// Needs a non-empty name and a non-null counter. The same name can be added more than
        /// once, and each entry is then reported.
        /// </summary>
        public static void Watch(string name, Func<int> count)
        { if (!string.IsNullOrEmpty(name) && count != null) watched.Add(new KeyValuePair<string, Func<int>>(name, count)); }
    }
}
