using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Coroutine timing the inventory and crafting screens in three passes: cached, uncached,
        /// and with foreign patches lifted. Results go to the shared output builder and are written
        /// to a file at the end.
        /// </summary>
        static IEnumerator Perf1020(Player p)
        {
            if (nt == null) nt = new StringBuilder();
            if (string.IsNullOrEmpty(ntBase))
                ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            ErrStart();
            // timing hooks on the inventory's per-frame work
            var h = new Harmony("pov.selftest.perf1020");
            var made = new List<GameObject>();
            var g = InventoryGui.instance;
            try
            {
                // A yield break inside the outer try still runs the finally, so hooks are removed
                // and spawned objects destroyed even on early exit.
                if (g == null) { Line("  ! no InventoryGui"); yield break; }
                var mUpdate = AccessTools.Method(typeof(InventoryGui), "Update");
                var mHave = AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
                var mReq = AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
                var mTip = AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });
                var createTip = AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");
                try
                {
                    // The prefix at priority 900 runs before most other prefixes and the postfix
                    // at -100 after most postfixes, so the timed span covers the other mods' hooks
                    // on Update.
                    h.Patch(mUpdate, prefix: new HarmonyMethod(typeof(SelfTest), nameof(P20UpdPre)) { priority = 900 }, postfix: new HarmonyMethod(typeof(SelfTest), nameof(P20UpdPost)) { priority = -100 });
                    h.Patch(mHave, prefix: new HarmonyMethod(typeof(SelfTest), nameof(P20Have)) { priority = 900 });
                    h.Patch(mReq, prefix: new HarmonyMethod(typeof(SelfTest), nameof(P20Req)) { priority = 900 });
                    h.Patch(mTip, prefix: new HarmonyMethod(typeof(SelfTest), nameof(P20Tip)) { priority = 900 });
                }
                catch (Exception e) { Line("  ! patches: " + e.Message); }
                Clear(p);
                // Workbench placed 2 units ahead of the player so a crafting station is in range
                // for the recipe list.
                var bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
                made.Add(bench);
                var chest = ZNetScene.instance.GetPrefab("piece_chest_wood");
                for (int i = 0; i < 20; i++)
                {
                    // Twenty chests spaced 18 degrees apart on three rings of radius 4, 5.5 and 7,
                    // by i % 3, so nearby containers feed the requirement counts.
                    var a = i * Mathf.PI * 2f / 20f; var r = 4f + (i % 3) * 1.5f;
                    made.Add(UnityEngine.Object.Instantiate(chest, p.transform.position + new Vector3(Mathf.Cos(a) * r, 0.2f, Mathf.Sin(a) * r), Quaternion.identity));
                }
                // Wait before filling the chests so their Container components exist.
                yield return W(0.6f);
                // Objects without a Container, such as the workbench, are skipped. Each chest gets
                // 20 of each material and is saved.
                foreach (var o in made) { var c = o != null ? o.GetComponent<Container>() : null; if (c == null) continue; foreach (var m in new[] { "Wood", "Stone", "Resin", "LeatherScraps", "DeerHide", "Flint" }) c.GetInventory().AddItem(m, 20, 1, 0, 0L, "", false, false); c.Save(); }
                var inv = p.GetInventory();
                inv.AddItem("Wood", 30, 1, 0, 0L, "", false, false);
                inv.AddItem("Stone", 20, 1, 0, 0L, "", false, false);
                var axe = inv.AddItem("AxeBronze", 1, 1, 0, 0L, "", false, false);
                yield return W(0.5f);
                g.Show(null, 1);
                yield return W(0.6f);
                // If the screen did not open, no timing would be meaningful, so the run stops here
                // and the finally cleans up.
                if (!InventoryGui.IsVisible()) { Line("  ! inventory did not open"); yield break; }
                // Switching to the crafting tab is best effort; the run goes on without it.
                try { g.OnTabCraftPressed(); } catch { }
                yield return W(0.3f);
                try
                {
                // SetRecipe is private, so it is reached by reflection. Index 0 is only picked
                // when at least one recipe is available.
                if (g.m_availableRecipes.Count > 0)
                    AccessTools.Method(typeof(InventoryGui), "SetRecipe").Invoke(g, new object[] { 0, false });
                }
                catch (Exception e) { Line("  ! select recipe: " + e.Message); }
                yield return W(0.3f);
                Line("  station " + (p.GetCurrentCraftingStation()?.m_name ?? AgNone) + ", recipes " + g.m_availableRecipes.Count + ", selected " + (g.m_selectedRecipe.Recipe?.name ?? AgNone) +
                    ", queue block " + UI.CraftQueue.Draws(g) + ", hovered item " + (axe?.m_shared?.m_name ?? AgNone) +
                    "; foreign patches on HaveRequirements: " + PfForeign(mHave) + "; on SetupRequirement: " + PfForeign(mReq));
                // with the cache, without it, then with the other mods' patches lifted
                UI.InventoryFrameCache.Off = false;
                yield return P20Run("all mods, cached", g, axe, createTip, 120);
                // The finally turns the cache back on even if the uncached pass throws or the
                // coroutine is stopped.
                UI.InventoryFrameCache.Off = true;
                try { yield return P20Run("all mods, no cache (as before t1129)", g, axe, createTip, 120); }
                finally { UI.InventoryFrameCache.Off = false; }
                var lend = new List<PfLent>();
                // Every method on the inventory frame path has its foreign patches lifted; names
                // that do not resolve give null and are skipped.
                foreach (var m in new[] { mUpdate, mHave, mReq, mTip, createTip, AccessTools.Method(typeof(InventoryGui), "UpdateRecipe"), AccessTools.Method(typeof(InventoryGui), "UpdateCharacterStats"), AccessTools.Method(typeof(InventoryGui), "UpdateContainer"), AccessTools.Method(typeof(InventoryGui), "SetupRequirementList"), AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"), AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList"), AccessTools.Method(typeof(InventoryGrid), "UpdateGui"), AccessTools.Method(typeof(Player), "HaveRequirementItems"), AccessTools.Method(typeof(Inventory), "CountItems") })
                    if (m != null) lend.AddRange(PfLend(m));
                Line("  lifted foreign patches: " + lend.Count);
                // The lifted patches are given back in the finally, so other mods get their hooks
                // back even if the pass fails.
                try { yield return P20Run("ours alone, cached", g, axe, createTip, 120); }
                finally { PfGiveBack(lend); }
                Line("  expected: cached HaveRequirements well under 0.2 per frame, ours alone in InventoryGui.Update < 1 ms/frame");
            }
            finally
            {
                // The cache flag is reset again here because an early exit may skip the resets
                // above.
                UI.InventoryFrameCache.Off = false;
                // Removes only the hooks under this Harmony id; the other mods' hooks are left
                // alone.
                h.UnpatchSelf();
                try { if (g != null) g.Hide(); } catch { }
                foreach (var o in made) if (o != null) ZNetScene.instance.Destroy(o);
                Clear(p);
            }
            // The result file is written after cleanup. A write failure is ignored so it cannot
            // break the test.
            Line("  errors: " + ErrStop());
            try { File.WriteAllText(ntBase + "-perf1020.txt", nt.ToString()); } catch { }
        }

        /// <summary>
        /// A timestamp of 0 means "not measuring"; the postfix takes it as a signal to skip.
        /// </summary>
        static void P69Pre(out long __state)
        {
            __state = p69On ? Stopwatch.GetTimestamp() : 0L;
        }

        static void P69Post(long __state, MethodBase __originalMethod)
        {
            // Calls begun while measuring was off carry state 0 and are not counted.
            if (__state == 0L || __originalMethod == null) return;
            var t = Stopwatch.GetTimestamp() - __state;
            P69Stat s;
            // The first sighting of a method creates its entry. The label comes from p69Names if
            // present, otherwise from the declaring type and method name.
            if (!p69Stats.TryGetValue(__originalMethod, out s))
                p69Stats[__originalMethod] = s = new P69Stat { Name = p69Names.TryGetValue(__originalMethod, out var n) ? n : (__originalMethod.DeclaringType?.FullName + "." + __originalMethod.Name) };
            s.Ticks += t;
            s.Calls++;
        }

        /// <summary>
        /// Log hook counting all lines, the TMP font-missing warnings, and missing attach warnings.
        /// </summary>
        static void P69Log(string text, string stack, LogType type)
        {
            p69Logs++;
            if (text == null) return;
            if (text.Contains("LiberationSans SDF Font Asset was not found"))
            {
                p69Font++;
                const string mark = "assigned to ";
                int i = text.LastIndexOf(mark, StringComparison.Ordinal);
                // Keeps at most 20 target names, taken as the text after the last "assigned to "
                // with any trailing dots or spaces removed.
                if (i >= 0 && p69FontTargets.Count < 20) p69FontTargets.Add(text.Substring(i + mark.Length).TrimEnd('.', ' '));
            }
            if (text.Contains("Missing attach item")) p69Attach++;
        }

        /// <summary>
        /// Wraps our own patch methods on the measured frame, and every per-frame MonoBehaviour
        /// method in our assembly, with a timing prefix and postfix. Returns how many were wrapped.
        /// </summary>
        static int P69Wrap(Harmony h)
        {
            // First and Last put the timer outermost among patches on each wrapped method.
            var pre = new HarmonyMethod(typeof(SelfTest), nameof(P69Pre)) { priority = Priority.First };
            var post = new HarmonyMethod(typeof(SelfTest), nameof(P69Post)) { priority = Priority.Last };
            var set = new HashSet<MethodBase>();
            // our own hooks on the frame we are measuring
            foreach (var m in Harmony.GetAllPatchedMethods().ToList())
                if (m != null && Array.IndexOf(P69Frame, m.Name) >= 0)
                {
                    // Only prefixes, postfixes and finalizers owned by our Harmony id are taken;
                    // the set stops a method from being wrapped twice.
                    var pi = Harmony.GetPatchInfo(m);
                    if (pi == null) continue;
                    foreach (var pt in pi.Prefixes.Concat(pi.Postfixes).Concat(pi.Finalizers))
                        if (pt.owner == "prirazo.pathofselnotix" && pt.PatchMethod != null && set.Add(pt.PatchMethod))
                            p69Names[pt.PatchMethod] = m.DeclaringType?.Name + "." + m.Name + " <- " + pt.PatchMethod.DeclaringType?.FullName?.Replace("PassiveTree.", "") + "." + pt.PatchMethod.Name;
                }
            // our own per-frame work: every MonoBehaviour Update/LateUpdate/FixedUpdate/OnGUI our assembly has
            Type[] ours;
            // If some types fail to load, the ones that did load are still scanned.
            try { ours = typeof(Plugin).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { ours = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in ours)
                if (t != null && !t.IsGenericTypeDefinition && typeof(MonoBehaviour).IsAssignableFrom(t))
                    foreach (var nm in new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" })
                    {
                        // DeclaredOnly with no parameters gives just the Unity message declared on
                        // this type, so an inherited one is not wrapped again under a subclass.
                        var m = t.GetMethod(nm, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (m != null && !m.IsAbstract && !m.ContainsGenericParameters && set.Add(m))
                            p69Names[m] = t.FullName?.Replace("PassiveTree.", "") + "." + nm;
                    }
            int n = 0;
            foreach (var m in set)
                // skip what Harmony will not take
                try { h.Patch(m, pre, post); n++; }
                catch (Exception e) { Line("  (not wrapped " + (p69Names.TryGetValue(m, out var nm) ? nm : m.Name) + ": " + e.GetType().Name + ")"); }
            return n;
        }

        static IEnumerator P69Measure(string what, int frames)
        {
            p69Stats.Clear();
            var font0 = p69Font; var attach0 = p69Attach; var logs0 = p69Logs;
            p69On = true;
            float total = 0, worst = 0; int n = 0;
            // Frame time uses unscaled delta, so game time scaling or pause does not skew it.
            for (int i = 0; i < frames; i++) { yield return null; var d = Time.unscaledDeltaTime; total += d; worst = Mathf.Max(worst, d); n++; }
            p69On = false;
            // Ticks are turned into ms using Stopwatch.Frequency. The divisor is at least 1, so
            // zero frames gives no division by zero.
            double inv = 1.0 / Math.Max(1, n), ms = 1000.0 / Stopwatch.Frequency;
            // Nested wrapped hooks are counted in both the inner and the outer entry, so this sum
            // can exceed the real cost.
            double ours = p69Stats.Values.Sum(s => s.Ticks) * ms * inv;
            Line("  " + what + ": " + n + " frames, frame avg " + (total / Math.Max(1, n) * 1000).ToString("0.00") + " ms, worst " + (worst * 1000).ToString("0.0") + " ms; our wrapped hooks " + ours.ToString("0.000") + " ms/frame (nested hooks counted in each); log lines " + (p69Logs - logs0) + ", TMP font warnings " + (p69Font - font0) + ", missing attach " + (p69Attach - attach0));
            foreach (var s in p69Stats.Values.OrderByDescending(x => x.Ticks).Take(15))
                Line("    " + (s.Ticks * ms * inv).ToString("0.000").PadLeft(8) + " ms/frame  " + (s.Calls * inv).ToString("0.#").PadLeft(5) + " calls/frame  " + s.Name);
        }

        // is everything of ours asleep once closed: the portrait asleep, no camera or root canvas of ours active;
        // render textures and HUD cells are reported
        static bool P69Closed(string what)
        {
            var cams = Camera.allCameras;
            var textures = UnityEngine.Resources.FindObjectsOfTypeAll<RenderTexture>().Where(r => r != null && r.IsCreated()).ToList();
            // Assumes 4 bytes per pixel, colour only. For example 1920x1080 gives about 7.9 MB.
            long mb = textures.Sum(r => (long)r.width * r.height * 4);
            var sheet = Gear.Module.CurrentSheet;
            var doll = sheet != null && sheet.Doll != null ? sheet.Doll.Running() : "no portrait yet";
            // With no sheet, or no portrait, the state counts as cold.
            bool cold = sheet == null ? true : (sheet.Doll == null || sheet.Doll.Asleep);
            int ours = cams.Count(c => c != null && (c.name.StartsWith("Portrait") || c.transform.root.name.StartsWith("Selnotix")));
            int uiRoots = UnityEngine.Resources.FindObjectsOfTypeAll<Canvas>().Count(c => c != null && c.isActiveAndEnabled && c.transform.root.name.StartsWith("Selnotix"));
            var hud = Gear.HudCells.Shown;
            bool ok = cold && ours == 0 && uiRoots == 0;
            Line("  " + what + ": enabled cameras " + cams.Length + " [" + string.Join(AgComma, cams.Where(c => c != null).Select(c => c.name)) + "], ours " + ours + "; render textures " + textures.Count + " (~" + (mb / 1048576) + " MB colour); portrait: " + doll + "; our root canvases on " + uiRoots + "; HUD food/potion cells shown " + hud + " (expected: portrait asleep, no camera or canvas of ours)" + (ok ? "" : "  ! FAIL"));
            return ok;
        }

        // RectTransform count of everything loaded
        static int P69UiObjects()
        {
            return UnityEngine.Resources.FindObjectsOfTypeAll<RectTransform>().Length;
        }

        /// <summary>
        /// Map from instance id to transform of every loaded transform, inactive ones included, for
        /// comparison by P69Creators.
        /// </summary>
        static Dictionary<int, Transform> P69Snapshot()
        {
            var d = new Dictionary<int, Transform>();
            foreach (var t in UnityEngine.Resources.FindObjectsOfTypeAll<Transform>())
                if (t != null) d[t.GetInstanceID()] = t;
            return d;
        }

        static string P69Path(Transform t, int depth)
        {
            var a = new List<string>();
            // At most depth names from the node upward, then reversed so the path reads from the
            // root down.
            for (var c = t; c != null && a.Count < depth; c = c.parent) a.Add(c.name);
            a.Reverse();
            return string.Join("/", a);
        }

        // transforms that did not exist in the snapshot, grouped by the top of their tree and by shape
        static int P69Creators(Dictionary<int, Transform> before, string what)
        {
            var created = new List<Transform>();
            foreach (var t in UnityEngine.Resources.FindObjectsOfTypeAll<Transform>())
                if (t != null && !before.ContainsKey(t.GetInstanceID())) created.Add(t);
            // roots: created, and no created parent
            var createdIds = new HashSet<int>(created.Select(t => t.GetInstanceID()));
            int uiHere = created.Count(t => t is RectTransform);
            // A subtree root is a new transform whose parent is missing or was already present, so
            // each new tree is listed once.
            var roots = created.Where(t => t.parent == null || !createdIds.Contains(t.parent.GetInstanceID())).ToList();
            Line("  " + what + ": " + created.Count + " new transforms (" + uiHere + " UI), " + roots.Count + " new subtrees");
            // Groups by the 4-level path, with non-UI transforms marked [3D]; the 12 largest
            // groups are shown.
            foreach (var g in roots.GroupBy(t => P69Path(t, 4) + (t is RectTransform ? "" : " [3D]")).OrderByDescending(x => x.Count()).Take(12))
            {
                var t = g.First();
                int sub = t.GetComponentsInChildren<Transform>(true).Length;
                var comps = string.Join(",", t.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name).Take(5));
                Line("    " + g.Count().ToString().PadLeft(4) + " x " + g.Key + "  (" + sub + " transforms each; " + comps + "; active " + t.gameObject.activeInHierarchy + ")");
            }
            return uiHere;
        }
    }
}
