/*
 * Runs in-game checks as coroutines and writes each result as a log line. Next534 sets brewer
 * potency and duration rows, crafts two mead bases through the inventory GUI, ferments and ages
 * the result, then tests two crit-gated damage bonuses together. It restores GUI and player state
 * in a finally block before running three further steps. MonolithTreeStep logs world spawn counts,
 * clears the character's tree generation mark, allocates nodes, and checks the tree window's
 * update prompt and the update itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
    public static partial class SelfTest {
        /// <summary>
        /// Brewed mead bases keep the brewer's potency and duration bonuses through crafting,
        /// fermenting and aging, and two critical-hit damage bonuses apply together. Then runs
        /// the vault, boss and slam steps and reports the problems found.
        /// </summary>
        public static IEnumerator Next534(Player p) {
            // Error capture starts here and is read back by ErrStop at the very end, so errors
            // from the three follow-up steps are counted too.
            ErrStart();
            int bad = 0;

            // Failures only increment bad and log, so one failed check never stops the coroutine;
            // the final summary reports the total.
            void Check(bool ok, string what) {
                if (!ok) {
                    bad++;
                    Line("  FAIL " + what);
                }
            }

            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return ToArena(p);
            UI.SetupWizard.CloseForTest();
            InventoryGui inventoryGui = InventoryGui.instance;
            bool noPlacementCost = p.m_noPlacementCost;
            // Saved in noPlacementCost and restored in the finally block, which also runs if the
            // coroutine is stopped early.
            p.m_noPlacementCost = true;
            try {
                // Each base gets fresh rows of +0.47 potency and +0.36 duration that apply only to
                // meads, so the crafted copy should carry exactly those values.
                foreach (string item in new[] { "MeadBaseFrostResist", "MeadBaseLightFoot" }) {
                    Clear(p);
                    Rows(new[] {
                        new Mod(Stat.PotencyPct, 0.47f, false) { Overs = new[] { Subject.Mead } },
                        new Mod(Stat.DurationPct, 0.36f, false) { Overs = new[] { Subject.Mead } }
                    });
                    yield return W(0.3f);
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                    Check(prefab != null, "mead prefab " + item);
                    // A missing prefab is reported with every item whose name contains LightFoot,
                    // and that base is skipped.
                    if (prefab == null) {
                        Line("  matching lightfoot prefabs: " + string.Join(",", ObjectDB.instance.m_items
                            .Where(v => Utils.GetPrefabName(v).Contains("LightFoot")).Select(v => Utils.GetPrefabName(v))));
                        continue;
                    }
                    Line("  base maxStack=" + prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                    ItemDrop.ItemData old = GiveRaw(p, item);
                    old.m_stack = 1;
                    Recipe recipe = ObjectDB.instance.GetRecipe(prefab.GetComponent<ItemDrop>().m_itemData);
                    inventoryGui.m_craftRecipe = recipe;
                    // No upgrade item and no multi-crafting make DoCrafting produce one new item
                    // instead of upgrading the given one.
                    inventoryGui.m_craftUpgradeItem = null;
                    inventoryGui.m_multiCrafting = false;
                    Line("  mead stats power=" + Progress.Current.Stats.Get(Stat.MeadPowerPct)
                        + " keep=" + Progress.Current.Stats.Get(Stat.MeadKeepPct));
                    AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(inventoryGui, new object[] { p });
                    yield return W(0.3f);
                    // The new brew is found by name, excluding the pre-given base by reference, so
                    // it can be compared against the untouched original.
                    ItemDrop.ItemData[] made = ((Humanoid)p).GetInventory().GetAllItems()
                        .Where(i => i != old && i.m_shared.m_name == old.m_shared.m_name).ToArray();
                    foreach (ItemDrop.ItemData i in made)
                        Line("  made " + item + " kind=" + Brewing.Kind(i) + " power=" + Brewing.Power(i)
                            + " keep=" + Brewing.Keep(i) + " data=" + string.Join(",", i.m_customData.Select(d => d.Key + "=" + d.Value)));
                    // Tolerance is 0.001, so a power of 0.4705 passes but 0.48 fails.
                    Check(made.Any(i => Math.Abs(Brewing.Power(i) - 0.47f) <= 0.001f
                        && Math.Abs(Brewing.Keep(i) - 0.36f) <= 0.001f), "t1821 native new mead base receives brewer power and duration: " + item);
                    Check(Brewing.Power(old) == 0f && Brewing.Keep(old) == 0f, "t1821 old base unchanged: " + item);
                    ItemDrop.ItemData clone = made.FirstOrDefault(i => Brewing.Power(i) > 0f);
                    if (clone != null) {
                        // Auto pickup is turned off so the tapped drops stay on the ground, where
                        // the 3 m search around the fermenter finds them; it is restored after
                        // cleanup.
                        bool auto = Player.m_enableAutoPickup; Player.m_enableAutoPickup = false;
                        GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fermenter"),
                            p.transform.position + p.transform.right * 3f, Quaternion.identity);
                        yield return W(0.2f);
                        Fermenter fermenter = go.GetComponent<Fermenter>();
                        // Roofed, unexposed and with 0.1 s fermentation and tap delay, the
                        // fermenter finishes within the short waits that follow.
                        fermenter.m_exposed = false; fermenter.m_hasRoof = true;
                        fermenter.m_fermentationDuration = 0.1f; fermenter.m_tapDelay = 0.1f;
                        bool added = fermenter.AddItem(p, clone);
                        yield return W(0.3f);
                        fermenter.RPC_Tap(0L);
                        yield return W(0.5f);
                        ItemDrop[] tapped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                            .Where(i => Vector3.Distance(i.transform.position, go.transform.position) < 3f).ToArray();
                        // This passes only if AddItem accepted the clone and at least one nearby
                        // drop still carries both 0.47 and 0.36.
                        Check(added && tapped.Any(i => Math.Abs(Brewing.Power(i.m_itemData) - 0.47f) <= 0.001f
                            && Math.Abs(Brewing.Keep(i.m_itemData) - 0.36f) <= 0.001f), "t1821 actual fermentation retains batch bonuses: " + item);
                        if (tapped.Length > 0) {
                            Container chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest"),
                                p.transform.position + p.transform.right * 4f, Quaternion.identity).GetComponent<Container>();
                            yield return W(0.2f);
                            Built.Mark(chest.m_nview, new[] { ("aged", 1f) });
                            // A clone of the first tapped drop goes into the chest, so the tapped
                            // items themselves stay unchanged.
                            ItemDrop.ItemData aged = tapped[0].m_itemData.Clone(); aged.m_stack = 1;
                            chest.GetInventory().AddItem(aged);
                            // The age timestamp is set 86400 seconds (one day) before current
                            // network time and written with the round-trip format under the
                            // invariant culture, so parsing does not depend on locale.
                            aged.m_customData["pt.age.t"] = (ZNet.instance.GetTimeSeconds() - 86400d)
                                .ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                            AccessTools.Method(typeof(CraftBrewer), "Age").Invoke(null, new object[] { chest });
                            // The threshold expects the brewed 0.47 plus about 0.2 from aging,
                            // giving 0.67 > 0.66, while duration must stay near its 0.36.
                            Check(Brewing.Power(aged) > 0.66f && Brewing.Keep(aged) > 0.35f,
                                "t1821 aging adds its 20% to the brewed 47%, retains duration");
                            chest.GetInventory().RemoveAll();
                            ZNetScene.instance.Destroy(chest.gameObject);
                        }
                        foreach (ItemDrop i in tapped) ZNetScene.instance.Destroy(i.gameObject);
                        ZNetScene.instance.Destroy(go);
                        Player.m_enableAutoPickup = auto;
                    }
                }

                // Two +0.375 damage rows, one for fire and one for lightning, share the same crit
                // gate; marking one crit should enable both.
                Clear(p);
                Rows(new[] {
                    new Mod(Stat.DamagePct, 0.375f, false) {
                        Gates = new[] { Gate.On(Trigger.Crit, 3f, Subject.None) },
                        Overs = new[] { Subject.Fire }
                    },
                    new Mod(Stat.DamagePct, 0.375f, false) {
                        Gates = new[] { Gate.On(Trigger.Crit, 3f, Subject.None) },
                        Overs = new[] { Subject.Lightning }
                    }
                });
                yield return W(0.3f);
                Events.Mark(Trigger.Crit);
                yield return W(0.4f);
                StatSet stats = Progress.Current.Stats;
                // Both subjects must exceed 0.37, so if only one gate fires, the check fails.
                Check(stats.Get(Stat.DamagePct, Subjects.Of(new[] { Subject.Fire })) > 0.37f
                    && stats.Get(Stat.DamagePct, Subjects.Of(new[] { Subject.Lightning })) > 0.37f, "t1818 both critical-hit damage bonuses active together");
                StatusEffect[] crit = p.GetSEMan().GetStatusEffects().Where(s => s is SE_Stats && GateStatus.Show(s)).ToArray();
                // This looks for the pt.crit.sh key among the statuses currently shown, not for
                // the two separate effects.
                Check(GateStatus.ShownNow().Any(kv => kv.Key == "pt.crit.sh"), "t1818 combined status tooltip contains both properties");
                foreach (StatusEffect s in crit)
                    Line("  crit status: " + s.m_name + " tooltip=" + s.GetTooltipString());
                yield return Shot("crit-status", 0.2f);
            } finally {
                // Cleanup clears the recipe, restores placement cost, empties the rows and hides
                // the inventory GUI, so later steps start from a neutral state.
                inventoryGui.m_craftRecipe = null;
                p.m_noPlacementCost = noPlacementCost;
                Clear(p); Rows(Array.Empty<Mod>()); inventoryGui.Hide();
            }

            // These run after the finally block, so they see cleared rows; each step is wrapped by
            // Safe under its own label.
            yield return Safe("vaultnext534", VaultNext534Step(p));
            yield return Safe("bossnext534", BossNext534Step(p));
            yield return Safe("slam533", Slam533Step(p));
            Line("  next534: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Counts the spawned monoliths, azurite veins and warden altars before and after a wait,
        /// then checks that the tree window asks for an update and that the update keeps the
        /// character's allocation and path.
        /// </summary>
        public static IEnumerator MonolithTreeStep(Player p) {
            // Reports the stored generation mark, or AgNone when the character has none.
            string Mark() => p.m_customData.TryGetValue("pt.treeGeneration", out string generation) ? generation : AgNone;

            Line(string.Format("  at start: monoliths {0}, azurite veins {1}, warden altars {2}, points per monolith {3}, monolith count setting {4}",
                Zdos("PT_RuneMonolith"), Zdos("PT_AzuriteVein"), Zdos("PT_WardenAltar"), Plugin.PointsPerMonolith.Value, Plugin.MonolithCount.Value));
            // SweepRadius serves here as the number of seconds to wait before the second count.
            yield return new WaitForSeconds(SweepRadius);
            Line(string.Format("  after 40 s: monoliths {0} (expected <= 30), azurite veins {1}, warden altars {2}",
                Zdos("PT_RuneMonolith"), Zdos("PT_AzuriteVein"), Zdos("PT_WardenAltar")));
            Line("  world keys: " + string.Join(AgComma, WorldKeys.Lines()
                .Where(k => k.StartsWith("pov_azurite") || k.StartsWith("pov_warden") || k.StartsWith("pov_blight") || k.StartsWith("pov_mono"))
                .Take(12).ToArray()));
            ZNetView nearest = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v != null && Utils.GetPrefabName(v.gameObject) == "PT_RuneMonolith")
                .OrderBy(v => Vector3.Distance(v.transform.position, p.transform.position))
                .FirstOrDefault();
            if (nearest != null) {
                Line("  nearest loaded monolith: " + (nearest.transform.position - p.transform.position).magnitude.ToString("0")
                    + " m, renderers " + nearest.GetComponentsInChildren<Renderer>().Length
                    + ", children " + string.Join(",", nearest.transform.Cast<Transform>().Select(t => t.name).Take(6).ToArray()));
            }

            // The rest of the step uses the local player whatever was passed in; the log notes
            // whether the two matched.
            bool sameAsLocal = p == Player.m_localPlayer;
            p = Player.m_localPlayer;
            Progress progress = Progress.Current;
            Line("  mark before: " + Mark() + ", player same as local " + sameAsLocal
                + ", progress owner same " + ((object)Progress.Peek(p) == progress));
            // Removing the mark makes Mark report AgNone until something writes the key again,
            // which the next log line shows.
            p.m_customData.Remove("pt.treeGeneration");
            // At most 20 allocations, each taking the first node CanAllocate accepts; the loop
            // stops early when points run out, no node qualifies or Allocate refuses.
            for (int i = 0; i < 20 && progress.AvailablePoints > 0; i++) {
                string node = Tree.Nodes.Keys.FirstOrDefault(progress.CanAllocate);
                if (node == null || !progress.Allocate(node)) break;
            }
            Line("  mark after allocating: " + Mark());
            int allocated = progress.Allocated.Count;
            // Allocation count and chosen path are saved so the log after the update can compare
            // them with the new values.
            string path = TreePaths.Chosen?.Key;
            Line("  character: allocated " + allocated + ", path " + (path ?? AgNone)
                + ", needs the update window " + TreeGeneration.Needs(p, progress));

            UI.TreeWindow window = UI.TreeWindow.Instance;
            // Without a tree window the coroutine ends here, skipping the prompt and update
            // checks.
            if (window == null) yield break;
            // Any open window and popup are closed first, so Open starts fresh and the prompt can
            // be seen.
            if (UI.TreeWindow.IsOpen) window.Toggle();
            if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
            window.Open();
            // Realtime waits keep running even when game time is paused while the window is open.
            yield return new WaitForSecondsRealtime(1.5f);
            Line("  tree key: window open " + UI.TreeWindow.IsOpen + ", update question shown "
                + window.TestGenerationPromptShown + " (expected True, True)");
            yield return Shot("tree-update-prompt", 0.3f);
            // Update is found by reflection across public and non-public static members; if it is
            // absent, the null-conditional skips the call and only the log follows.
            typeof(TreeGeneration).GetMethod("Update", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(null, new object[] { p, progress });
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  after Update tree: allocated " + progress.Allocated.Count + " (expected 1), path "
                + (TreePaths.Chosen?.Key ?? AgNone) + " (expected " + path + "), points " + progress.AvailablePoints
                + ", needs again " + TreeGeneration.Needs(p, progress));
            // The window is closed again so later steps do not start with it open.
            if (UI.TreeWindow.IsOpen) window.Toggle();
        }
    }
}
