/*
 * A coroutine measures how the open inventory performs per frame next to a workbench ringed by
 * twenty stocked chests, and writes its findings to a text file. Harmony prefixes and postfixes
 * are hooked onto the inventory update and the requirement and tooltip methods, and then three
 * runs follow: with the frame cache, without it, and with other mods' patches lent away. Nested
 * finally blocks restore the cache switch, unpatch, give back lent patches and destroy spawned
 * objects, even on an early exit. The P69 helpers count log messages and report loaded cameras,
 * render textures, canvases and transforms.
 */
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
        static IEnumerator Perf1020(Player p)
        {
            // The shared buffer and base path are set up lazily; the path uses Out when it is set
            // and otherwise falls back to a name under the BepInEx config folder.
            if (nt == null) nt = new StringBuilder();
            if (string.IsNullOrEmpty(ntBase))
                ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            // Paired with ErrStop near the end, whose result is reported as the error count for
            // this run.
            ErrStart();
            // timing hooks on the inventory's per-frame work
            var h = new Harmony("pov.selftest.perf1020");
            // Everything spawned goes into this list so the outer finally can destroy it.
            var made = new List<GameObject>();
            var g = InventoryGui.instance;
            try
            {
                // A yield break here still runs the outer finally, which hides the GUI and clears
                // the player.
                if (g == null) { Line("  ! no InventoryGui"); yield break; }
                var mUpdate = AccessTools.Method(typeof(InventoryGui), "Update");
                var mHave = AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
                var mReq = AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
                var mTip = AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });
                var createTip = AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");
                try
                {
                    // Under Harmony, a prefix with higher priority runs earlier and a postfix with
                    // lower priority runs later. So these hooks sit outside most other mods'
                    // patches on Update.
                    h.Patch(mUpdate, prefix: new HarmonyMethod(typeof(SelfTest), nameof(P20UpdPre)) { priority = 900 }, postfix: new HarmonyMethod(typeof(SelfTest), nameof(P20UpdPost)) { priority = -100 });
                    h.Patch(mHave, prefix: new HarmonyMethod(typeof(SelfTest), nameof(P20Have)) { priority = 900 });
                    h.Patch(mReq, prefix: new HarmonyMethod(typeof(SelfTest), nameof(P20Req)) { priority = 900 });
                    h.Patch(mTip, prefix: new HarmonyMethod(typeof(SelfTest), nameof(P20Tip)) { priority = 900 });
                }
                catch (Exception e) { Line("  ! patches: " + e.Message); }
                Clear(p);
                // The workbench is placed two units in front of the player.
                var bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
                made.Add(bench);
                var chest = ZNetScene.instance.GetPrefab("piece_chest_wood");
                for (int i = 0; i < 20; i++)
                {
                    // Chests are spread evenly on a circle, with radii cycling 4, 5.5 and 7. For
                    // example, i = 5 gives a = π/2 and r = 4 + 2·1.5 = 7, which places the chest 7
                    // units along +z.
                    var a = i * Mathf.PI * 2f / 20f; var r = 4f + (i % 3) * 1.5f;
                    made.Add(UnityEngine.Object.Instantiate(chest, p.transform.position + new Vector3(Mathf.Cos(a) * r, 0.2f, Mathf.Sin(a) * r), Quaternion.identity));
                }
                yield return W(0.6f);
                // Each spawned object with a Container gets 20 of each of six materials and is
                // saved; objects without one are skipped.
                foreach (var o in made) { var c = o != null ? o.GetComponent<Container>() : null; if (c == null) continue; foreach (var m in new[] { "Wood", "Stone", "Resin", "LeatherScraps", "DeerHide", "Flint" }) c.GetInventory().AddItem(m, 20, 1, 0, 0L, "", false, false); c.Save(); }
                var inv = p.GetInventory();
                inv.AddItem("Wood", 30, 1, 0, 0L, "", false, false);
                inv.AddItem("Stone", 20, 1, 0, 0L, "", false, false);
                var axe = inv.AddItem("AxeBronze", 1, 1, 0, 0L, "", false, false);
                yield return W(0.5f);
                g.Show(null, 1);
                yield return W(0.6f);
                if (!InventoryGui.IsVisible()) { Line("  ! inventory did not open"); yield break; }
                // Any exception from switching to the crafting tab is swallowed, so the test
                // continues on whatever tab is shown.
                try { g.OnTabCraftPressed(); } catch { }
                yield return W(0.3f);
                try
                {
                // SetRecipe is non-public, so it is called through reflection to select the first
                // available recipe, but only when one exists.
                if (g.m_availableRecipes.Count > 0)
                    AccessTools.Method(typeof(InventoryGui), "SetRecipe").Invoke(g, new object[] { 0, false });
                }
                catch (Exception e) { Line("  ! select recipe: " + e.Message); }
                yield return W(0.3f);
                // A context line records the station, the recipe counts, the selection, the craft
                // queue state and the foreign patches on the two requirement methods, so the
                // timings can be read against it.
                Line("  station " + (p.GetCurrentCraftingStation()?.m_name ?? AgNone) + ", recipes " + g.m_availableRecipes.Count + ", selected " + (g.m_selectedRecipe.Recipe?.name ?? AgNone) +
                    ", queue block " + UI.CraftQueue.Draws(g) + ", hovered item " + (axe?.m_shared?.m_name ?? AgNone) +
                    "; foreign patches on HaveRequirements: " + PfForeign(mHave) + "; on SetupRequirement: " + PfForeign(mReq));
                // with the cache, without it, then with the other mods' patches lifted
                UI.InventoryFrameCache.Off = false;
                yield return P20Run("all mods, cached", g, axe, createTip, 120);
                UI.InventoryFrameCache.Off = true;
                // The finally turns the cache back on even if the coroutine is stopped during this
                // run.
                try { yield return P20Run("all mods, no cache (as before t1129)", g, axe, createTip, 120); }
                finally { UI.InventoryFrameCache.Off = false; }
                var lend = new List<PfLent>();
                // The listed methods are looked up by name, and AccessTools returns null for any
                // that are not found, so those are skipped before lending.
                foreach (var m in new[] { mUpdate, mHave, mReq, mTip, createTip, AccessTools.Method(typeof(InventoryGui), "UpdateRecipe"), AccessTools.Method(typeof(InventoryGui), "UpdateCharacterStats"), AccessTools.Method(typeof(InventoryGui), "UpdateContainer"), AccessTools.Method(typeof(InventoryGui), "SetupRequirementList"), AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"), AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList"), AccessTools.Method(typeof(InventoryGrid), "UpdateGui"), AccessTools.Method(typeof(Player), "HaveRequirementItems"), AccessTools.Method(typeof(Inventory), "CountItems") })
                    if (m != null) lend.AddRange(PfLend(m));
                Line("  lifted foreign patches: " + lend.Count);
                // The finally returns the lent patches whether this run finishes or the coroutine
                // is stopped.
                try { yield return P20Run("ours alone, cached", g, axe, createTip, 120); }
                finally { PfGiveBack(lend); }
                Line("  expected: cached HaveRequirements well under 0.2 per frame, ours alone in InventoryGui.Update < 1 ms/frame");
            }
            finally
            {
                UI.InventoryFrameCache.Off = false;
                h.UnpatchSelf();
                try { if (g != null) g.Hide(); } catch { }
                foreach (var o in made) if (o != null) ZNetScene.instance.Destroy(o);
                Clear(p);
            }
            Line("  errors: " + ErrStop());
            // A write failure is ignored, and the report stays in the buffer.
            try { File.WriteAllText(ntBase + "-perf1020.txt", nt.ToString()); } catch { }
        }

        /// <summary>
        /// The log callback counts every message, with separate counts for missing-font warnings
        /// and missing-attach warnings.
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
                // The text after the last "assigned to " is kept without its trailing dots and
                // spaces, and at most 20 such targets are stored.
                if (i >= 0 && p69FontTargets.Count < 20) p69FontTargets.Add(text.Substring(i + mark.Length).TrimEnd('.', ' '));
            }
            if (text.Contains("Missing attach item")) p69Attach++;
        }

        // is everything of ours asleep once closed: the portrait asleep, no camera or root canvas of ours active;
        // render textures and HUD cells are reported
        static bool P69Closed(string what)
        {
            // Camera.allCameras lists only enabled cameras, so disabled cameras of ours are not
            // counted here.
            var cams = Camera.allCameras;
            var textures = UnityEngine.Resources.FindObjectsOfTypeAll<RenderTexture>().Where(r => r != null && r.IsCreated()).ToList();
            // Four bytes per pixel are assumed. A 1024×1024 texture adds 4,194,304, which the
            // report divides by 1048576 to get 4 MB.
            long mb = textures.Sum(r => (long)r.width * r.height * 4);
            var sheet = Gear.Module.CurrentSheet;
            var doll = sheet != null && sheet.Doll != null ? sheet.Doll.Running() : "no portrait yet";
            // With no sheet, or a sheet without a portrait, the portrait counts as asleep.
            bool cold = sheet == null ? true : (sheet.Doll == null || sheet.Doll.Asleep);
            int ours = cams.Count(c => c != null && (c.name.StartsWith("Portrait") || c.transform.root.name.StartsWith("Selnotix")));
            int uiRoots = UnityEngine.Resources.FindObjectsOfTypeAll<Canvas>().Count(c => c != null && c.isActiveAndEnabled && c.transform.root.name.StartsWith("Selnotix"));
            var hud = Gear.HudCells.Shown;
            // Only the portrait, the cameras and the canvases decide the result; textures and HUD
            // cells are just reported.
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
        /// All loaded transforms, including inactive ones, are returned keyed by instance ID for
        /// lookup by ID.
        /// </summary>
        static Dictionary<int, Transform> P69Snapshot()
        {
            var d = new Dictionary<int, Transform>();
            foreach (var t in UnityEngine.Resources.FindObjectsOfTypeAll<Transform>())
                if (t != null) d[t.GetInstanceID()] = t;
            return d;
        }
    }
}
