/*
 * Measures the cost of the mod's frame work from inside a running game session. Perf1020 builds a
 * crafting scene, installs timing patches and then runs P20Run three times: with the cache,
 * without it, and with other mods' patches lifted. Every patch, spawned object and cache switch is
 * undone in a finally block. The P69 helpers wrap the mod's own per-frame hooks in a stopwatch and
 * count log lines by kind. P69Measure reports those figures over a span of frames, and P69Closed
 * checks that the mod's cameras and canvases are shut.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs one measured pass of a given number of frames and writes a single summary line;
        /// Perf1020 sets up the scene and cache state before each pass.
        /// </summary>
        static System.Collections.IEnumerator P20Run(string what, InventoryGui g, ItemDrop.ItemData hover, MethodInfo createTip, int frames)
        {
            // The counters and the cache's "real" tallies are zeroed, and the cache is emptied, so
            // the figures at the end cover only this pass.
            p20UpdMs = 0;
            p20Have = p20Req = p20Tip = 0;
            InventoryFrameCache.RealItemTip = InventoryFrameCache.RealTip = InventoryFrameCache.RealSetup = InventoryFrameCache.RealHave = 0;
            InventoryFrameCache.Forget();
            float total = 0, worst = 0;
            int n = 0;
            // Looks up the grid slot under the hovered item, using the inventory width to index
            // the grid. When there is no hover item, el stays null and no tooltip is forced.
            var el = hover != null ? g.m_playerGrid.GetElement(hover.m_gridPos.x, hover.m_gridPos.y, Player.m_localPlayer.GetInventory().GetWidth()) : null;
            for (int i = 0; i < frames; i++)
            {
                // Rebuilding the hovered tooltip every frame adds its cost to each measured frame.
                // Any exception is swallowed so that one bad call cannot end the pass.
                if (el != null && createTip != null)
                    try { createTip.Invoke(g.m_playerGrid, new object[] { hover, el.m_tooltip }); } catch { }
                yield return null;
                // unscaledDeltaTime is read after the yield, so it is the length of the frame that
                // just finished, and time scale has no effect on it.
                float dt = Time.unscaledDeltaTime;
                total += dt;
                worst = Mathf.Max(worst, dt);
                n++;
            }
            // Divides by at least 1, so a zero-frame run prints zeros instead of dividing by zero.
            // With 120 frames, a = 1/120, so a total of 600 becomes 5 per frame.
            var a = 1f / Mathf.Max(1, n);
            Line("  " + what + ": " + n + " frames, frame avg " + (total * a * 1000).ToString("0.00") + " ms, worst " + (worst * 1000).ToString("0.0")
                + " ms; in InventoryGui.Update " + (p20UpdMs * a).ToString("0.000") + " ms/frame; per frame HaveRequirements(recipe) " + (p20Have * a).ToString("0.00") + ", SetupRequirement " + (p20Req * a).ToString("0.00")
                + ", GetTooltip " + (p20Tip * a).ToString("0.00") + " (real through our cache: have " + InventoryFrameCache.RealHave + ", lists " + InventoryFrameCache.RealSetup + ", recipe text " + InventoryFrameCache.RealTip + ", hover tip " + InventoryFrameCache.RealItemTip + ")");
        }

        /// <summary>
        /// Coroutine that builds a workbench with 20 stocked chests, opens the crafting tab on a
        /// recipe and times three passes. The output goes to the nt buffer, which is written to a
        /// file at the end.
        /// </summary>
        static System.Collections.IEnumerator Perf1020(Player p)
        {
            if (nt == null) nt = new System.Text.StringBuilder();
            // Output goes to Out when it is set; otherwise it goes to a "pov-newtry" base path
            // under the BepInEx config folder.
            if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            ErrStart();
            // A Harmony instance with its own ID lets the finally block remove only these timing
            // patches with UnpatchSelf.
            var h = new Harmony("pov.selftest.perf1020");
            var made = new List<GameObject>();
            var g = InventoryGui.instance;
            try
            {
                if (g == null) { Line("  ! no InventoryGui"); yield break; }
                var mUpdate = AccessTools.Method(typeof(InventoryGui), "Update");
                // Overloads are chosen by exact parameter lists; if a signature does not match,
                // the lookup returns null and patching that method fails inside the catch below.
                var mHave = AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
                var mReq = AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
                var mTip = AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });
                var createTip = AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");
                try
                {
                    // Harmony runs higher-priority prefixes and postfixes first. The prefix at 900
                    // therefore runs early and the postfix at -100 runs late, so the Update timing
                    // spans other mods' hooks at normal priority.
                    h.Patch(mUpdate, new HarmonyMethod(typeof(SelfTest), "P20UpdPre") { priority = 900 }, new HarmonyMethod(typeof(SelfTest), "P20UpdPost") { priority = -100 });
                    h.Patch(mHave, new HarmonyMethod(typeof(SelfTest), "P20Have") { priority = 900 });
                    h.Patch(mReq, new HarmonyMethod(typeof(SelfTest), "P20Req") { priority = 900 });
                    h.Patch(mTip, new HarmonyMethod(typeof(SelfTest), "P20Tip") { priority = 900 });
                }
                catch (Exception e) { Line("  ! patches: " + e.Message); }
                Clear(p);
                // The workbench is placed 2 units ahead of the player, and every spawned object is
                // recorded in made so it can be destroyed later.
                var bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
                made.Add(bench);
                var chestPrefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
                for (int i = 0; i < 20; i++)
                {
                    float ang = i * Mathf.PI * 2f / 20f;
                    // The chests form a ring at 18° steps, with radii cycling 4, 5.5 and 7: i=0
                    // gives 4, i=1 gives 5.5, i=2 gives 7 and i=3 gives 4 again.
                    float dist = 4f + (i % 3) * 1.5f;
                    made.Add(UnityEngine.Object.Instantiate(chestPrefab, p.transform.position + new Vector3(Mathf.Cos(ang) * dist, 0.2f, Mathf.Sin(ang) * dist), Quaternion.identity));
                }
                yield return W(0.6f);
                foreach (var o in made)
                {
                    var c = o != null ? o.GetComponent<Container>() : null;
                    if (c == null) continue;
                    // Each container gets six stacks of 20 and is then saved. Objects without a
                    // Container, such as the workbench, are skipped.
                    foreach (var name in new[] { "Wood", "Stone", "Resin", "LeatherScraps", "DeerHide", "Flint" }) c.GetInventory().AddItem(name, 20, 1, 0, 0, "", false, false);
                    c.Save();
                }
                var inv = p.GetInventory();
                inv.AddItem("Wood", 30, 1, 0, 0, "", false, false);
                inv.AddItem("Stone", 20, 1, 0, 0, "", false, false);
                var axe = inv.AddItem("AxeBronze", 1, 1, 0, 0, "", false, false);
                yield return W(0.5f);
                g.Show(null, 1);
                yield return W(0.6f);
                // Returning early from here still runs the finally block, but it skips the error
                // line and the file write at the end.
                if (!InventoryGui.IsVisible()) { Line("  ! inventory did not open"); yield break; }
                try { g.OnTabCraftPressed(); } catch { }
                yield return W(ArenaBumpsMax);
                // Selecting the first recipe fills the requirement list, so SetupRequirement and
                // HaveRequirements have work to do on each frame.
                try { if (g.m_availableRecipes.Count > 0) AccessTools.Method(typeof(InventoryGui), "SetRecipe").Invoke(g, new object[] { 0, false }); }
                catch (Exception e) { Line("  ! select recipe: " + e.Message); }
                yield return W(ArenaBumpsMax);
                Line("  station " + (p.GetCurrentCraftingStation()?.m_name ?? AgNone) + ", recipes " + g.m_availableRecipes.Count + ", selected " + (g.m_selectedRecipe.Recipe?.name ?? AgNone) + ", queue block " + CraftQueue.Draws(g) + ", hovered item " + (axe?.m_shared?.m_name ?? AgNone)
                    + "; foreign patches on HaveRequirements: " + PfForeign(mHave) + "; on SetupRequirement: " + PfForeign(mReq));

                // The cache is turned on for the first pass and off for the second. The inner
                // finally turns it back on even if the second pass throws or the iterator is
                // disposed.
                InventoryFrameCache.Off = false;
                yield return P20Run("all mods, cached", g, axe, createTip, 120);
                InventoryFrameCache.Off = true;
                try
                {
                    yield return P20Run("all mods, no cache (as before t1129)", g, axe, createTip, 120);
                }
                finally
                {
                    InventoryFrameCache.Off = false;
                }

                var lend = new List<PfLent>();
                // These are the inventory, crafting and count methods whose patches from other
                // mods are lifted for the last pass; lookups that return null are skipped.
                foreach (MethodBase m in new MethodBase[]
                {
                    mUpdate, mHave, mReq, mTip, createTip,
                    AccessTools.Method(typeof(InventoryGui), "UpdateRecipe"),
                    AccessTools.Method(typeof(InventoryGui), "UpdateCharacterStats"),
                    AccessTools.Method(typeof(InventoryGui), "UpdateContainer"),
                    AccessTools.Method(typeof(InventoryGui), "SetupRequirementList"),
                    AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"),
                    AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList"),
                    AccessTools.Method(typeof(InventoryGrid), "UpdateGui"),
                    AccessTools.Method(typeof(Player), "HaveRequirementItems"),
                    AccessTools.Method(typeof(Inventory), "CountItems"),
                })
                {
                    // Every lent patch is collected, so that PfGiveBack in the finally block below
                    // can return all of them even if the pass fails.
                    if (m != null) lend.AddRange(PfLend(m));
                }
                Line("  lifted foreign patches: " + lend.Count);
                try
                {
                    yield return P20Run("ours alone, cached", g, axe, createTip, 120);
                }
                finally
                {
                    PfGiveBack(lend);
                }
                Line("  expected: cached HaveRequirements well under 0.2 per frame, ours alone in InventoryGui.Update < 1 ms/frame");
            }
            finally
            {
                // Cleanup runs on every exit, including the early yield breaks. It turns the cache
                // back on, removes the timing patches, hides the inventory, destroys every spawned
                // object and clears the player.
                InventoryFrameCache.Off = false;
                h.UnpatchSelf();
                try { if (g != null) g.Hide(); } catch { }
                foreach (var x in made) if (x != null) ZNetScene.instance.Destroy(x);
                Clear(p);
            }
            Line("  errors: " + ErrStop());
            // The report file is named after the base path with a "-perf1020.txt" suffix; a write
            // failure is ignored.
            try { File.WriteAllText(ntBase + "-perf1020.txt", nt.ToString()); } catch { }
        }

        // silent Pre/Post around every wrapped hook
        static void P69Pre(out long __state)
        {
            // A zero state marks a call made while measuring was off. Harmony passes __state from
            // this prefix to the postfix of the same wrapped method.
            __state = p69On ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        }

        static void P69Post(long __state, MethodBase __originalMethod)
        {
            // Calls that started while measuring was off, or that lack an original method, are
            // skipped.
            if (__state == 0 || __originalMethod == null) return;
            long t = System.Diagnostics.Stopwatch.GetTimestamp() - __state;
            // The first call creates the stat entry. Its label comes from p69Names when present;
            // otherwise the declaring type's full name is joined to the method name.
            if (!p69Stats.TryGetValue(__originalMethod, out var s)) p69Stats[__originalMethod] = s = new P69Stat { Name = p69Names.TryGetValue(__originalMethod, out var n) ? n : __originalMethod.DeclaringType?.FullName + "." + __originalMethod.Name };
            s.Ticks += t;
            s.Calls++;
        }

        // every Unity log line counts, so a session full of plugin logs shows as a number not a pause
        static void P69Log(string text, string stack, LogType type)
        {
            // Every log line is counted first; the text checks below only add counts by kind.
            p69Logs++;
            if (text == null) return;
            if (text.Contains("LiberationSans SDF Font Asset was not found"))
            {
                p69Font++;
                var i = text.LastIndexOf("assigned to ", StringComparison.Ordinal);
                // "assigned to " is 12 characters long, so the substring is the text after it,
                // with trailing dots and spaces removed. At most 20 targets are kept.
                if (i >= 0 && p69FontTargets.Count < 20) p69FontTargets.Add(text.Substring(i + 12).TrimEnd('.', ' '));
            }
            if (text.Contains("Missing attach item")) p69Attach++;
        }

        // wraps our own hooks on the frame methods, then the frame methods of this assembly's MonoBehaviours; returns how many methods ended up wrapped
        static int P69Wrap(Harmony h)
        {
            // The prefix at 800 starts the clock before most hooks, and the postfix at 0 stops it
            // after normal-priority postfixes.
            var pre = new HarmonyMethod(typeof(SelfTest), "P69Pre") { priority = 800 }, post = new HarmonyMethod(typeof(SelfTest), "P69Post") { priority = 0 };
            var todo = new HashSet<MethodBase>();
            foreach (var m in HarmonyLib.Harmony.GetAllPatchedMethods().ToList())
            {
                // Only patched methods whose name is listed in P69Frame are examined.
                if (m == null || Array.IndexOf(P69Frame, m.Name) < 0) continue;
                var info = HarmonyLib.Harmony.GetPatchInfo(m);
                if (info == null) continue;
                foreach (var f in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                {
                    if (f.owner != "prirazo.pathofselnotix" || f.PatchMethod == null || !todo.Add(f.PatchMethod)) continue;
                    p69Names[f.PatchMethod] = m.DeclaringType?.Name + "." + m.Name + " <- " + f.PatchMethod.DeclaringType?.FullName?.Replace("PassiveTree.", "") + "." + f.PatchMethod.Name;
                }
            }
            Type[] types;
            // If some types fail to load, the ones that did load are still scanned.
            try { types = typeof(Plugin).Assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
            {
                if (t == null || t.IsGenericTypeDefinition || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                foreach (var nm in new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" })
                {
                    // DeclaredOnly with no parameters finds only the parameterless frame method
                    // declared on the type itself, so an inherited Update is not picked up again
                    // through a subclass.
                    var m = t.GetMethod(nm, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (m == null || m.IsAbstract || m.ContainsGenericParameters || !todo.Add(m)) continue;
                    p69Names[m] = t.FullName?.Replace("PassiveTree.", "") + "." + nm;
                }
            }
            int n = 0;
            foreach (var m in todo)
            {
                // A method that cannot be patched is logged by label and left out of the returned
                // count.
                try { h.Patch(m, pre, post); n++; }
                catch (Exception e) { Line("  (not wrapped " + (p69Names.TryGetValue(m, out var nm) ? nm : m.Name) + ": " + e.GetType().Name + ")"); }
            }
            return n;
        }

        /// <summary>
        /// Times the wrapped hooks over a number of frames and prints the frame cost, the log
        /// deltas, the 15 costliest hooks and per-method hook groups.
        /// </summary>
        static System.Collections.IEnumerator P69Measure(string what, int frames)
        {
            p69Stats.Clear();
            // Baselines are taken so the report shows only the log lines raised during this span.
            int font0 = p69Font, attach0 = p69Attach, logs0 = p69Logs;
            p69On = true;
            float total = 0, worst = 0;
            int n = 0;
            for (int i = 0; i < frames; i++)
            {
                yield return null;
                float dt = Time.unscaledDeltaTime;
                total += dt;
                worst = Mathf.Max(worst, dt);
                n++;
            }
            p69On = false;
            // tms converts stopwatch ticks to milliseconds; with a frequency of 10,000,000 per
            // second, one tick is 0.0001 ms.
            double a = 1.0 / Math.Max(1, n), tms = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Nested wrapped hooks count in both the inner and the outer entry, so this sum can be
            // more than the real cost.
            double ours = p69Stats.Values.Sum(s => s.Ticks) * tms * a;
            Line("  " + what + ": " + n + " frames, frame avg " + (total / Math.Max(1, n) * 1000).ToString("0.00") + " ms, worst " + (worst * 1000).ToString("0.0") + " ms; our wrapped hooks "
                + ours.ToString("0.000") + " ms/frame (nested hooks counted in each); log lines " + (p69Logs - logs0) + ", TMP font warnings " + (p69Font - font0) + ", missing attach " + (p69Attach - attach0));
            foreach (var s in p69Stats.Values.OrderByDescending(x => x.Ticks).Take(15))
                Line("    " + (s.Ticks * tms * a).ToString("0.000").PadLeft(8) + " ms/frame  " + (s.Calls * a).ToString("0.#").PadLeft(5) + " calls/frame  " + s.Name);
            // each patched method's share: the sum of every hook we saw on it
            foreach (var g in p69Stats.Values.Where(x => x.Name.Contains(" <- ")).GroupBy(x => x.Name.Substring(0, x.Name.IndexOf(" <- "))).Where(g => g.Count() >= 8).OrderByDescending(g => g.Sum(x => x.Ticks)).Take(4))
                Line("    all " + g.Count() + " hooks on " + g.Key + ": " + (g.Sum(x => x.Ticks) * tms * a).ToString("0.000") + " ms/frame, the cheapest " + (g.Min(x => x.Ticks) * tms * a * 1000).ToString("0.0") + " us/frame");
        }

        /// <summary>
        /// Returns true only when the portrait is asleep or absent, no camera of the mod is enabled
        /// and no root canvas of the mod is active. HUD visibility is reported but does not affect
        /// the result.
        /// </summary>
        static bool P69Closed(string what)
        {
            var cams = Camera.allCameras;
            var rts = Resources.FindObjectsOfTypeAll<RenderTexture>().Where(r => r != null && r.IsCreated()).ToList();
            // Assumes 4 bytes per pixel. For example, 1920×1080×4 is 8,294,400 bytes, which
            // integer division by 1048576 turns into 7 MB.
            long bytes = rts.Sum(r => (long)r.width * r.height * 4);
            var sheet = Module.CurrentSheet;
            string portrait = sheet?.Doll != null ? sheet.Doll.Running() : "no portrait yet";
            bool asleep = sheet?.Doll == null || sheet.Doll.Asleep;
            // A camera counts as the mod's when its name starts with "Portrait" or its root
            // object's name starts with "Selnotix".
            int mine = cams.Count(c => c != null && (c.name.StartsWith("Portrait") || c.transform.root.name.StartsWith("Selnotix")));
            int roots = Resources.FindObjectsOfTypeAll<Canvas>().Count(c => c != null && c.isActiveAndEnabled && c.transform.root.name.StartsWith("Selnotix"));
            bool shown = HudCells.Shown;
            bool closed = asleep && mine == 0 && roots == 0;
            Line("  " + what + ": enabled cameras " + cams.Length + " [" + string.Join(AgComma, cams.Where(c => c != null).Select(c => c.name)) + "], ours " + mine
                + "; render textures " + rts.Count + " (~" + bytes / 1048576 + " MB colour); portrait: " + portrait + "; our root canvases on " + roots + "; HUD food/potion cells shown " + shown + " (expected: portrait asleep, no camera or canvas of ours)" + (closed ? "" : "  ! FAIL"));
            return closed;
        }

        /// <summary>
        /// Counts every RectTransform that Unity has loaded, including inactive ones.
        /// </summary>
        static int P69UiObjects()
        {
            return Resources.FindObjectsOfTypeAll<RectTransform>().Length;
        }

        /// <summary>
        /// Maps instance IDs to every loaded Transform, active or not, skipping destroyed ones.
        /// </summary>
        static Dictionary<int, Transform> P69Snapshot()
        {
            var d = new Dictionary<int, Transform>();
            foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
                if (t != null) d[t.GetInstanceID()] = t;
            return d;
        }

        // an object's own path up to a few ancestors, so a hunt names the mod that owns it
        static string P69Path(Transform t, int depth)
        {
            var names = new List<string>();
            // Walks up the parents until it reaches depth names or the root, then reverses them so
            // the path reads from the top down. For Root/A/B/C with depth 3, the path is "A/B/C".
            for (var p = t; p != null && names.Count < depth; p = p.parent) names.Add(p.name);
            names.Reverse();
            return string.Join("/", names);
        }
    }
}
