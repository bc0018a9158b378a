/*
 * Runs as a coroutine that resets the player, moves them to the arena, then takes screenshots in
 * three stages: the largest gem-granting tree nodes with pinned tooltips, item and gem tooltips
 * held in place by a temporary Harmony prefix on UITooltip.LateUpdate, and the skills display.
 * Every item it adds is tracked in one list and removed in an outer finally, and the patch is
 * undone in an inner finally. The failure count in acBad and the result of ErrStop are printed at
 * the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        private static IEnumerator GrantLooks1124Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);
            Inventory inv = p.GetInventory();
            var added = new List<ItemDrop.ItemData>();
            try
            {
                // Section 1: the largest tree nodes that grant a gem, each
                // focused with its tooltip pinned.
                var grantStats = new HashSet<Stat>(GemCatalog.Granted
                    .Where(g => g.GrantedBy.HasValue).Select(g => g.GrantedBy.Value));
                // Keeps the four largest matching nodes by Size; with ten matching nodes the log
                // reads 4 shown of 10, because the count below reapplies the same filter to all
                // nodes.
                List<Node> nodes = Tree.Nodes.Values
                    .Where(n => n.Mods != null && n.Mods.Any(m => grantStats.Contains(m.Key)))
                    .OrderByDescending(n => n.Size)
                    .Take(4)
                    .ToList();
                Line("  tree nodes granting a gem: " + nodes.Count + " shown of "
                     + Tree.Nodes.Values.Count(n => n.Mods != null
                         && n.Mods.Any(m => grantStats.Contains(m.Key))));
                TreeWindow tw = TreeWindow.Instance;
                if (tw != null && nodes.Count > 0)
                {
                    tw.Open();
                    int bw = 0;
                    // Polls every 0.25 s of real time for at most 40 tries, about 10 s, and goes
                    // on even if the window is still building; real-time waits are unaffected by
                    // Time.timeScale.
                    while (bw < 40 && tw.Building) { yield return new WaitForSecondsRealtime(0.25f); bw++; }
                    foreach (Node n in nodes)
                    {
                        tw.TestFocus(n.Pos, LumShare);
                        yield return new WaitForSecondsRealtime(0.6f);
                        tw.PinTooltip(n);
                        yield return Shot("grant-node-" + n.Id, 0.8f);
                        tw.UnpinTooltip();
                        tw.HideTooltipIfFree();
                    }
                    tw.Close();
                    yield return W(0.4f);
                }
                // Section 2: item and gem tips, held for screenshots.
                InventoryGui gui = InventoryGui.instance;
                gui.Show(null, 1);
                yield return W(1f);
                // Noop the hover-update of UITooltip for the captures below so
                // the held tooltips stay put. Unpatched when the stills are done.
                var h = new Harmony("pov.selftest.grantlooks");
                // This try has a catch, so it can hold no yield, which C# forbids there; a failed
                // patch is logged and the stills are taken without the hold.
                try
                {
                    h.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                        prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                    sgFreeze = true;
                }
                catch (Exception e) { Line("  ! patch: " + e.Message); }
                try
                {
                    string[] items = { "StaffFireball", "StaffIceShards", "PT_SiegeHammer" };
                    string prefab;
                    ItemDrop.ItemData it;
                    for (int i = 0; i < items.Length; i++)
                    {
                        prefab = items[i];
                        it = Give(p, prefab);
                        // A null from Give logs and skips this item, so it never enters added.
                        if (it == null) { Line("  ! no item " + prefab); continue; }
                        added.Add(it);
                        yield return W(ArenaBumpsMax);
                        yield return SgShow(gui.m_playerGrid, it);
                        yield return Shot("grant-item-" + prefab, 0.5f);
                        UITooltip.HideTooltip();
                    }
                    // Gems, each at rank 5 or its top rank if lower.
                    string[] gems = { "spell-ragnarok-brand", "spell-hydrosphere", "echo",
                                      "tech-cyclone", "activate-block", "aura-murder" };
                    for (int i = 0; i < gems.Length; i++)
                    {
                        prefab = gems[i];
                        GemDef g = GemCatalog.Find(prefab);
                        if (g == null) { Line("  ! no gem " + prefab); continue; }
                        // Rank is capped at 5, so a gem with top rank 3 gets 3 and one with top
                        // rank 20 gets 5.
                        it = GemItems.ItemOf(new GemInstance
                        {
                            Def = g, Iid = GemInstance.NewIid(),
                            Rank = Mathf.Min(5, g.TopRank)
                        });
                        if (it != null) p.m_knownMaterial.Add(it.m_shared.m_name);
                        // The name is registered as known before the add, even if the add then
                        // fails; a failed add leaves the gem out of added, so cleanup never tries
                        // to remove it.
                        if (it == null || !inv.AddItem(it))
                        { Line("  ! could not give gem " + prefab); continue; }
                        added.Add(it);
                        yield return W(ArenaBumpsMax);
                        yield return SgShow(gui.m_playerGrid, it);
                        yield return Shot("gem-tip-" + prefab, 0.5f);
                        UITooltip.HideTooltip();
                    }
                }
                finally
                {
                    // Runs even if a loop throws, so neither the prefix nor its flag outlives the
                    // stills.
                    sgFreeze = false;
                    UITooltip.HideTooltip();
                    h.UnpatchSelf();
                }
                // Shown after the unpatch, so this view gets normal tooltip updates.
                global::PassiveTree.Gear.Module.ShowSkills();
                yield return W(ArenaFlat);
                yield return Shot("grant-board", 0.4f);
                gui.Hide();
                yield return W(ArenaBumpsMax);
                Ac(true, "stills taken");
            }
            finally
            {
                // Removes every item and gem tracked above, whether the sections finished or
                // threw.
                foreach (ItemDrop.ItemData it in added)
                    if (it != null) inv.RemoveItem(it);
                UITooltip.HideTooltip();
            }
            Line("  grantlooks1124: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)")
                 + "; errors: " + ErrStop());
        }
    }
}
