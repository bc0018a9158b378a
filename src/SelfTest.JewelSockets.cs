/*
 * Runs a scripted in-game check of jewel sockets on the passive tree and logs each observed state
 * through Line, with Shot screenshots along the way. It waits for the tree to settle, empties
 * every socket, then drives the inventory and tree window through clicks, drags and swaps. It also
 * checks the stat boost a placed jewel gives a nearby node, the jewel zone display and the
 * tooltips. Steps depend on earlier ones: the two chosen sockets, the whisper and heart items and
 * the allocated-node set carry state from step to step. The end empties both sockets and closes
 * the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator Run(Player p)
        {
            Clear(p);
            TreeWindow w = TreeWindow.Instance;
            // still counts seconds without change; elapsed caps the whole wait at 60 seconds even
            // if the tree never settles.
            int lastCount = -1; float still = 0f, elapsed = 0f;
            while (elapsed < 60f && still < 8f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                int now = Tree.Nodes.Count;
                // Any change in node count, or the window still building, resets the stillness
                // timer. The loop exits only after 16 quiet half-second polls in a row (8
                // seconds), or at the 60-second cap.
                if (now != lastCount || (w != null && w.Building)) { lastCount = now; still = 0f; }
                else still += 0.5f;
                elapsed += 0.5f;
            }
            w = null;
            var pr = Progress.Current;
            TreeWindow W = TreeWindow.Instance;
            // Only the first two socket nodes in dictionary enumeration order are used; later
            // steps need exactly two distinct sockets.
            var sockets = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket)
                .Select(n => n.Id).Take(2).ToList();
            if (pr == null || W == null || sockets.Count < 2)
            {
                Line("  no progress/window/sockets: " + sockets.Count);
                yield break;
            }

            // Every socket on the tree is emptied, not just the two chosen, so gems left from an
            // earlier run cannot change the results below.
            int cleared = 0;
            foreach (Node s in Tree.Nodes.Values)
                if (s.Size == NodeSize.Socket && Jewels.GemIn(p, s.Id) != null)
                {
                    Jewels.TakeOut(p, s.Id);
                    cleared++;
                }
            if (cleared > 0) Line("  cleared stale jewels from sockets: " + cleared);

            // Only sockets that were not allocated before the test are recorded, so the final
            // cleanup removes just those from the allocation.
            List<string> added = sockets.Where(id => !pr.Allocated.Contains(id)).ToList();
            // Waits at most 60 half-second polls (30 seconds) for the window to finish building.
            for (int i = 0; i < 60 && W.Building; i++)
                yield return new WaitForSecondsRealtime(0.5f);

            ItemDrop.ItemData whisper = Give(p, "PT_Jewel_WhisperOfNiflheim");
            // The tree is closed before the inventory opens, so the right-click below starts from
            // the inventory alone; the log then reports whether the tree opened.
            if (TreeWindow.IsOpen) W.Toggle();
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(1f);
            InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, whisper, whisper.m_gridPos);
            yield return new WaitForSecondsRealtime(3f);
            Canvas invC = InventoryGui.instance.GetComponent<Canvas>();
            Line("  after RMB: tree open " + TreeWindow.IsOpen + ", inventory visible "
                + InventoryGui.IsVisible() + ", drag item " + InventoryGui.instance.m_dragItem?.m_dropPrefab?.name
                + ", inventory canvas order " + invC?.sortingOrder + " override " + invC?.overrideSorting
                + ", crafting " + InventoryGui.instance.m_crafting.gameObject.activeSelf);
            yield return Shot("socket-rmb", 0.3f);

            Node s0 = Tree.Nodes[sockets[0]];
            Node s1 = Tree.Nodes[sockets[1]];
            // The log labels this a left click on the socket while the whisper is held from the
            // right-click; it reports the socket contents, the cursor and the jewels left in the
            // bag.
            W.NodeClicked(s0, true, false);
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  after LMB on socket: in socket " + Jewels.In(s0.Id)?.Id + ", drag item " + (InventoryGui.instance.m_dragItem != null)
                + ", whisper in bag " + Jewels.InBag(p).Count);
            InventoryGui.instance.Hide();
            // The inventory is hidden first so the zone capture shows only the tree around the
            // first socket.
            W.TestFocus(s0.Pos, 0.55f);
            yield return new WaitForSecondsRealtime(2.5f);
            Line("  zones " + W.JewelZoneCount + ", marked nodes " + W.JewelMarkCount
                + ", influences of a neighbour: " + Jewels.Influences(s0.Links.FirstOrDefault() ?? "").Count);
            yield return Shot("socket-zone", 0.3f);
            yield return Shot("socket-zone-4s", 4f);
            W.TestFocus(s0.Pos, 1.1f);
            yield return Shot("socket-zone-close", 1.5f);
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(0.8f);

            // The log labels this a right click on a filled socket; the next line shows whether
            // the socket emptied and what is now on the cursor.
            W.NodeClicked(s0, false, true);
            yield return new WaitForSecondsRealtime(0.4f);
            Line("  after RMB on socket: in socket " + Jewels.In(s0.Id)?.Id + ", drag item " + InventoryGui.instance.m_dragItem?.m_dropPrefab?.name);
            // Clicking the second socket with the jewel from the first on the cursor moves it
            // there; the log shows both sockets.
            W.NodeClicked(s1, true, false);
            yield return new WaitForSecondsRealtime(0.4f);
            Line("  after LMB on second socket: first " + Jewels.In(s0.Id)?.Id + ", second " + Jewels.In(s1.Id)?.Id);

            ItemDrop.ItemData heart = Give(p, "PT_Jewel_HeartOfElderRunes");
            // Puts the freshly given heart on the cursor directly, without a click, to set up the
            // swap.
            InventoryGui.instance.SetupDragItem(heart, p.GetInventory(), 1);
            yield return new WaitForSecondsRealtime(0.3f);
            W.NodeClicked(s1, true, false); // swap: picks up the whisper, puts the heart in
            yield return new WaitForSecondsRealtime(0.4f);
            // The loss guard is the player custom data entry "pt.jewel.cursor", or AgNone when
            // that entry is missing.
            Line("  swap: second " + Jewels.In(s1.Id)?.Id + ", cursor " + InventoryGui.instance.m_dragItem?.m_dropPrefab?.name + ", heart in bag "
                + p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab?.name == "PT_Jewel_HeartOfElderRunes")
                + ", loss guard " + (p.m_customData.TryGetValue("pt.jewel.cursor", out var pk) ? pk : AgNone));
            // Placing the swapped-out whisper into the empty first socket should empty the cursor;
            // the log also reports whether the guard entry remains.
            W.NodeClicked(s0, true, false);
            yield return new WaitForSecondsRealtime(0.4f);
            Line("  swapped one placed: first " + Jewels.In(s0.Id)?.Id + ", second " + Jewels.In(s1.Id)?.Id
                + ", cursor " + (InventoryGui.instance.m_dragItem?.m_dropPrefab?.name ?? "empty")
                + ", loss guard " + (p.m_customData.ContainsKey("pt.jewel.cursor") ? "still set" : "cleared"));
            InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  inventory canvas after hide: order " + invC?.sortingOrder + " override " + invC?.overrideSorting
                + ", crafting " + InventoryGui.instance.m_crafting.gameObject.activeSelf);

            // Both sockets are emptied and the heart is placed straight into the first through
            // Jewels.Place, skipping the UI, then the window is refreshed to redraw zones.
            foreach (string o in sockets)
                Jewels.TakeOut(p, o);
            Jewels.Place(p, s0.Id,
                new Jewels.Gem { Kind = Jewels.Find("PT_Jewel_HeartOfElderRunes") }, true);
            W.Refresh();
            W.TestFocus(s0.Pos, 0.5f);
            yield return new WaitForSecondsRealtime(2.5f);
            Line("  heart in socket: " + Jewels.In(s0.Id)?.Id + ", jewel zones " + W.JewelZoneCount);

            {
                Jewels.Gem placed = Jewels.GemIn(s0.Id);
                string affixes = "";
                foreach (LootAffixes.Rolled r in placed.Affixes)
                    affixes += (affixes.Length > 0 ? " | " : "") + (r.Def?.Line(r, false));
                Dictionary<string, float> boosts = Jewels.NodeBoosts(Progress.Current);
                Line("  heart affixes: " + affixes + "; radius " + Jewels.RadiusOf(placed) + ", boosted nodes " + boosts.Count);
                bool findingNotable = placed.Affixes.Exists(r => r.Id == LootAffixes.JewelNotableEffect.Id);
                // Returns the index of the first mod that is not Stat.Manual and, for nodes below
                // Notable, also not maximum health, stamina or eitr, or -1 if none. A Small node
                // with only a MaximumHealth mod gives -1; a Notable with the same mod gives 0.
                Func<Node, int> plain = n => n.Mods.FindIndex(m => m.Key != Stat.Manual
                    && (n.Size >= NodeSize.Notable || m.Key != Stat.MaximumHealth && m.Key != Stat.MaximumStamina && m.Key != Stat.MaximumEitr));
                float radius = Jewels.RadiusOf(placed);
                bool native = true;
                // Picks the nearest reachable node within the jewel radius that has such a mod. A
                // notable-effect affix limits the search to Notable and larger, otherwise to
                // Medium and smaller.
                Node boosted = Tree.Nodes.Values.Where(n => n.Reachable && n.Reachable && placed.Affixes.Count > 0 && plain(n) >= 0
                        && (findingNotable ? n.Size >= NodeSize.Notable : n.Size <= NodeSize.Medium)
                        && Vector3.Distance(n.Pos, s0.Pos) <= radius).OrderBy(n => Vector3.Distance(n.Pos, s0.Pos)).FirstOrDefault();
                if (boosted == null)
                {
                    native = false;
                    // Fallback search: any node in range whose boosted stat, as
                    // Jewels.BoostedStatOf reports it, is not Stat.Manual.
                    boosted = Tree.Nodes.Values.Where(n => n.Reachable && n.Reachable && Jewels.BoostedStatOf(n, 0f) != Stat.Manual
                            && (findingNotable ? n.Size >= NodeSize.Notable : n.Size <= NodeSize.Medium)
                            && Vector3.Distance(n.Pos, s0.Pos) <= radius).OrderBy(n => Vector3.Distance(n.Pos, s0.Pos)).FirstOrDefault();
                }
                if (boosted == null)
                {
                    Line("  boost check: no fitting node in radius; in radius: notables "
                        + Tree.Nodes.Values.Count(n => Vector3.Distance(n.Pos, s0.Pos) <= radius && n.Size >= NodeSize.Notable)
                        + ", small " + Tree.Nodes.Values.Count(n => Vector3.Distance(n.Pos, s0.Pos) <= radius && n.Size <= NodeSize.Medium)
                        + ", socket " + s0.Id + " at " + s0.Pos);
                }
                if (boosted != null)
                {
                    float boost = Jewels.BoostOf(pr, boosted);
                    Mod baseMod = boosted.Mods[plain(boosted)];
                    Stat key = baseMod.Key;
                    // The node's contribution is measured as the stat total after allocating it
                    // and calling AfterChange, minus the total before.
                    float without = pr.Stats.Total(key);
                    pr.Allocated.Add(boosted.Id);
                    pr.AfterChange();
                    float with = pr.Stats.Total(key) - without;
                    // lift test: the same stone onto the cursor, boosted, then back in place
                    Jewels.LiftView(s0.Id);
                    // With the gem lifted, the total is read again to see whether the boost still
                    // applies while the stone is on the cursor.
                    float lifted = pr.Stats.Total(key) - without;
                    float liftedBoost = Jewels.BoostOf(pr, boosted);
                    Jewels.Drop();
                    Line("  lifted onto cursor: stat +" + lifted.ToString("0.###")
                        + ", boost shown " + (liftedBoost * 100).ToString("0") + "%; put back: stat +"
                        + (pr.Stats.Total(key) - without).ToString("0.###"));
                    // The gem object is kept before TakeOut, so the same rolled affixes can go
                    // back into the socket afterwards.
                    Jewels.Gem lifted2 = Jewels.GemIn(s0.Id);
                    Jewels.TakeOut(p, s0.Id);
                    // taken is the node's contribution with the socket empty, for comparison with
                    // the jewelled value.
                    float taken = pr.Stats.Total(key) - without;
                    Line("  boost check: node " + boosted.Id + " (" + boosted.Size + ") " + key + " base " + baseMod.Value.ToString("0.###")
                        + ": with jewel +" + with.ToString("0.###") + ", without +" + taken.ToString("0.###")
                        + ", boost shown " + (boost * 100).ToString("0") + "%");
                    // The first heart found in the bag is removed before the kept gem goes back
                    // into the socket, so only one heart stays in play.
                    foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems().ToArray())
                        if (it.m_dropPrefab?.name == "PT_Jewel_HeartOfElderRunes")
                        { p.GetInventory().RemoveItem(it); break; }
                    Jewels.Place(p, s0.Id, lifted2, true);

                    W.ShowTooltip(boosted);
                    // tipBody is read by reflection; the log checks for the #8FD3FF colour tag and
                    // prints the text with rich-text tags removed and newlines joined by " / ".
                    string tipBody = HarmonyLib.Traverse.Create(W).Field("tipBody")
                        .GetValue<TMPro.TextMeshProUGUI>()?.text ?? "";
                    Line("  node tooltip blue numbers: " + tipBody.Contains("#8FD3FF") + " | "
                        + System.Text.RegularExpressions.Regex.Replace(tipBody, "<[^>]+>", "").Trim().Replace("\n", " / "));
                    // Hovering the socket should show the game's item tooltip; its scale and
                    // sorting order are logged next to the bag canvas and tree canvas values.
                    W.ShowTooltip(s0);
                    GameObject tipObjS = UITooltip.m_tooltip;
                    Canvas tipC = tipObjS != null ? tipObjS.GetComponent<Canvas>() : null;
                    Canvas bagC = InventoryGui.instance.m_playerGrid.GetComponentInParent<Canvas>();
                    Line("  socket tooltip scale " + (tipObjS != null ? tipObjS.transform.lossyScale.x.ToString("0.###") : "-")
                        + " (bag " + (bagC != null ? bagC.transform.lossyScale.x.ToString("0.###") : "-") + "), order "
                        + (tipC != null ? tipC.sortingOrder.ToString() : "-") + ", tree " + W.GetComponentInParent<Canvas>()?.sortingOrder);
                    Line("  socket hover -> item tooltip: " + (UITooltip.m_tooltip != null) + ", tree tooltip hidden "
                        + !Traverse.Create(W).Field("tooltip").GetValue<RectTransform>().gameObject.activeSelf);
                    yield return Shot("socket-item-tip", 0.3f);
                    W.ReleaseTooltip();

                    // Undoes the temporary allocation and recomputes, so later steps see the
                    // earlier stat totals.
                    pr.Allocated.Remove(boosted.Id);
                    pr.AfterChange();
                }

                // A second heart is given and its rolled affixes logged; the log labels the
                // following drop into the other socket as a limit check.
                ItemDrop.ItemData second = Give(p, "PT_Jewel_HeartOfElderRunes");
                string rolled = "";
                foreach (LootAffixes.Rolled r in LootAffixes.Of(second))
                    rolled += (rolled.Length > 0 ? " | " : "") + (r.Def?.Line(r, false));
                Line("  second heart in bag rolled: " + rolled);
                InventoryGui.instance.Show(null, 1);
                yield return new WaitForSecondsRealtime(0.6f);
                InventoryGui.instance.SetupDragItem(second, p.GetInventory(), 1);
                W.NodeClicked(s1, true, false);
                yield return new WaitForSecondsRealtime(0.4f);
                Line("  limit: second heart into another socket -> second socket " + (Jewels.In(s1.Id)?.Id ?? "empty")
                    + ", cursor " + InventoryGui.instance.m_dragItem?.m_dropPrefab?.name);
                InventoryGui.instance.Hide();
            }
            yield return Shot("socket-heart-zone", 0.3f);

            InventoryGui.instance.Show(null, 1);
            // One of every jewel kind is given so the inventory shows them all.
            foreach (Jewels.Kind k in Jewels.All) Give(p, k.Id);
            yield return new WaitForSecondsRealtime(1.5f);
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            Inventory inv = grid.GetInventory();
            int iw = inv.GetWidth();
            // Grid elements map to cells row by row: with a width of 8, element 10 is column 2,
            // row 1.
            for (int i = 0; i < grid.m_elements.Count; i++)
            {
                ItemDrop.ItemData it = inv.GetItemAt(i % iw, i / iw);
                if (it?.m_dropPrefab == null || it.m_dropPrefab.name != "PT_Jewel_HeartOfElderRunes") continue;
                var tt = grid.m_elements[i].m_tooltip;
                if (tt == null) break;
                // Hover starts on the first heart cell only, then the loop stops; a missing
                // tooltip component also stops it.
                tt.OnHoverStart(tt.gameObject);
                break;
            }
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Line("  tooltip shown over tree: " + (UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf));
            yield return Shot("inventory-influence", 0.3f);
            InventoryGui.instance.Hide();

            // Cleanup empties both sockets, removes only the allocations recorded earlier, redraws
            // and closes the tree if open.
            foreach (string id in sockets)
                Jewels.TakeOut(p, id);
            foreach (string id in added) pr.Allocated.Remove(id);
            W.Refresh();
            if (TreeWindow.IsOpen) W.Toggle();
        }
    }
}
