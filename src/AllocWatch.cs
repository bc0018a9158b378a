/*
 * Measures, for one minute, how much managed memory and time the plugin's own Harmony patch
 * methods and MonoBehaviour update methods use, by wrapping each of them in an extra prefix and
 * postfix. Start gathers the targets, patches them and opens the window. For every call, Pre
 * records memory, a timestamp and the GC count, and Post adds the differences to that method's
 * Stat. Tick is polled; once the deadline passes it logs one summary and Stop removes the
 * wrappers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Диагностика: сколько памяти и времени тратит наш код.
// Свой Harmony-патч на каждый наш метод: Prefix с приоритетом 800 замеряет выделенную память и
// время, Postfix пишет в сводку. Так видно, кто в цепочке патчей отвечает за кучу мусора.
// Замер идёт минуту, итог - одно сообщение в лог.
public static class AllocWatch
{
    private static Harmony harmony;
    private static bool on, started;
    private static float until;

    public static bool Running { get { return harmony != null; } }

    private static void Pre(out Mark __state)
    {
        // When measuring is off the state stays default, with Ticks 0, and Post reads that as
        // "skip this call".
        __state = on ? new Mark { Mem = GC.GetTotalMemory(false), Ticks = Stopwatch.GetTimestamp(), Gc = GC.CollectionCount(0) } : default(Mark);
    }

    private static void Post(Mark __state, MethodBase __originalMethod)
    {
        if (__state.Ticks == 0 || __originalMethod == null) return;
        var dTicks = Stopwatch.GetTimestamp() - __state.Ticks;
        // Память меряем только за один сборочный цикл (GC между ними не было) - иначе это шум.
        var dMem = GC.CollectionCount(0) == __state.Gc ? Math.Max(0L, GC.GetTotalMemory(false) - __state.Mem) : 0L;
        Stat s;
        if (!stats.TryGetValue(__originalMethod, out s))
        {
            string name;
            names.TryGetValue(__originalMethod, out name);
            // Methods missing from names fall back to "DeclaringType.Name", such as "Foo.Bar".
            stats[__originalMethod] = s = new Stat { Name = name ?? (__originalMethod.DeclaringType?.Name + "." + __originalMethod.Name) };
        }
        s.Bytes += dMem;
        s.Ticks += dTicks;
        s.Calls++;
    }

    // Начать замер. manual - ручной запуск, он разрешён повторно; без него замер
    // запускается только один раз.
    public static bool Start(bool manual = false)
    {
        // Running blocks overlapping runs. started blocks a second automatic run, but a manual
        // call is allowed to bypass it.
        if (Running || (started && !manual)) return false;
        started = true;
        try
        {
            harmony = new Harmony("prirazo.pathofselnotix.allocwatch");
            // Harmony runs higher-priority prefixes first and lower-priority postfixes last. So
            // 800 and 0 put this pair around most of the other patches in the chain.
            var pre = new HarmonyMethod(typeof(AllocWatch), "Pre") { priority = 800 };
            var post = new HarmonyMethod(typeof(AllocWatch), "Post") { priority = 0 };

            // 1. Методы наших Harmony-патчей.
            var targets = new HashSet<MethodBase>();
            foreach (var m in Harmony.GetAllPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(m);
                if (info == null) continue;
                foreach (var p in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                {
                    // Only patch methods owned by the plugin's main Harmony id are timed. The
                    // stored label joins the patched game method and the patch method.
                    if (p.owner != "prirazo.pathofselnotix" || p.PatchMethod == null) continue;
                    if (targets.Add(p.PatchMethod)) names[p.PatchMethod] = m.DeclaringType?.Name + "." + m.Name + " <- " + p.PatchMethod.DeclaringType?.FullName?.Replace("PassiveTree.", "") + "." + p.PatchMethod.Name;
                }
            }

            // 2. Update, LateUpdate и FixedUpdate наших MonoBehaviour - их Harmony сам не зовёт.
            Type[] types;
            try { types = typeof(Plugin).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException rtle) { types = rtle.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
            {
                if (t == null || t.IsGenericTypeDefinition || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                foreach (var mn in new[] { "Update", "LateUpdate", "FixedUpdate" })
                {
                    // Only parameterless methods declared on the type itself are taken, so an
                    // inherited Update is timed once, on the type that declares it.
                    var um = t.GetMethod(mn, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (um == null || um.IsAbstract || um.ContainsGenericParameters) continue;
                    if (targets.Add(um)) names[um] = t.FullName?.Replace("PassiveTree.", "") + "." + mn;
                }
            }

            int n = 0;
            // A target that fails to patch is skipped without a message, and n counts only the
            // successful ones.
            foreach (var m in targets) { try { harmony.Patch(m, prefix: pre, postfix: post); n++; } catch { } }
            // Clearing stats makes a manual rerun start from zero; names keeps its entries between
            // runs.
            stats.Clear();
            on = true;
            // Unscaled time keeps pausing or a changed time scale from stretching the minute.
            until = Time.unscaledTime + 60f;
            Plugin.Log?.LogWarning(string.Format("[Память] замер на минуту: {0} наших обработчиков под счётчиком памяти", n));
            return true;
        }
        catch (Exception e)
        {
            Stop();
            Plugin.Log?.LogWarning("[Память] замер не начат: " + e.Message);
            return false;
        }
    }

    public static void Tick()
    {
        if (!on || Time.unscaledTime < until) return;
        on = false;
        // Converts Stopwatch ticks to milliseconds: at a frequency of 10,000,000 one tick is
        // 0.0001 ms.
        double tick2ms = 1000.0 / Stopwatch.Frequency;
        var rows = stats.Values.OrderByDescending(s => s.Bytes).Take(10).ToList();
        // The total covers every timed method, not only the ten rows listed.
        long total = stats.Values.Sum(s => s.Bytes);
        var line = string.Join("; ", rows.Select(s => string.Format("{0} {1:0.0} МБ за {2} вызовов, {3:0} мс", s.Name, s.Bytes / 1048576.0, s.Calls, s.Ticks * tick2ms)));
        Plugin.Log?.LogWarning(string.Format("[Память] замер за минуту: наш код выделил {0:0.0} МБ; больше всего: ", total / 1048576.0) + line);
        Stop();
    }

    private static void Stop()
    {
        on = false;
        // UnpatchSelf removes only the patches made under this instance's own id.
        try { harmony?.UnpatchSelf(); } catch { }
        harmony = null;
    }

    /// <summary>
    /// Per-call state handed from Pre to Post through Harmony's __state.
    /// </summary>
    private struct Mark { public long Mem, Ticks; public int Gc; }
    private sealed class Stat { public string Name; public long Bytes; public long Ticks; public int Calls; }
    private static readonly Dictionary<MethodBase, Stat> stats = new Dictionary<MethodBase, Stat>();
    private static readonly Dictionary<MethodBase, string> names = new Dictionary<MethodBase, string>();
}
