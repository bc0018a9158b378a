/*
 * Drives an end-to-end check of the jewel sockets in the passive tree as a coroutine. It waits for
 * the tree to settle, clears old jewels, then uses inventory and tree-window clicks to place,
 * swap, lift and limit jewels, logging the state after each step and taking screenshots. All state
 * is shared statics: Tree.Nodes, Progress.Current, the single TreeWindow, InventoryGui.instance
 * and the player's custom data. The steps depend on each other, so the swap needs a jewel already
 * in the first socket and the boost check needs the heart placed just before it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator SocketStep(Player p)
    {
        Clear(p);
        var tw = PassiveTree.UI.TreeWindow.Instance;
        // Starting at -1 makes the first poll always count as a change, because Count is never
        // negative.
        int lastCount = -1;
        float stable = 0f, waited = 0f;
        // Polls every 0.5 s of real time. The loop ends after 8 s without a change in node count
        // or window building (16 quiet polls in a row) or after 60 s in total. For example, if the
        // count changes on poll 3, stable falls back to 0 and the 16 quiet polls start again from
        // there.
        while (waited < 60f && stable < 8f)
        {
            yield return new WaitForSecondsRealtime(0.5f);
            int count = Tree.Nodes.Count;
            bool busy = tw != null && tw.Building;
            if (count != lastCount || busy)
            {
                lastCount = count;
                stable = 0f;
            }
            else
            {
                stable += 0.5f;
            }
            waited += 0.5f;
        }

        var pr = Progress.Current;
        var win = PassiveTree.UI.TreeWindow.Instance;
        // Takes the first two sockets in dictionary order; both are needed for the swap and limit
        // tests.
        var sockets = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket)
            .Select(n => n.Id).Take(2).ToList();
        if (pr == null || win == null || sockets.Count < 2)
        {
            Line($"  no progress/window/sockets: {sockets.Count}");
            yield break;
        }
        // Counts and removes any jewel left in a socket by an earlier run, so later reads of
        // In/GemIn start empty.
        int pre = 0;
        foreach (var n in Tree.Nodes.Values)
        {
            if (n.Size != NodeSize.Socket) continue;
            if (Jewels.GemIn(p, n.Id) != null) { Jewels.TakeOut(p, n.Id); pre++; }
        }
        if (pre > 0) Line($"  cleared stale jewels from sockets: {pre}");
        var allocated = sockets.Where(id => !pr.Allocated.Contains(id)).ToList();
        // Waits at most 60 × 0.5 s = 30 s for the window to finish building before clicking.
        for (int t = 0; t < 60 && win.Building; t++) yield return new WaitForSecondsRealtime(0.5f);
        var rune = Give(p, "PT_Jewel_WhisperOfNiflheim");
        // Make sure no previous tree window covers the view.
        if (PassiveTree.UI.TreeWindow.IsOpen) win.Toggle();
        InventoryGui.instance.Show(null);
        yield return new WaitForSecondsRealtime(1f);
        // Right click the rune in the bag with the tree window already closed.
        InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, rune, rune.m_gridPos);
        yield return new WaitForSecondsRealtime(3f);
        // Captured once so the same canvas's sorting can be compared after the later Hide.
        var invPanel = ((Component)InventoryGui.instance).GetComponent<Canvas>();
        Line($"  after RMB: tree open {PassiveTree.UI.TreeWindow.IsOpen}, inventory visible {InventoryGui.IsVisible()}, drag item {InventoryGui.instance.m_dragItem?.m_dropPrefab?.name}, inventory canvas order {invPanel?.sortingOrder} override {invPanel?.overrideSorting}, crafting {((Component)InventoryGui.instance.m_crafting).gameObject.activeSelf}");
        yield return Shot("socket-rmb", ArenaBumpsMax);

        var node = Tree.Nodes[sockets[0]];
        var other = Tree.Nodes[sockets[1]];
        // The log treats this call as a left click on the first socket after the right click on
        // the rune.
        win.NodeClicked(node, true,  false);
        yield return new WaitForSecondsRealtime(0.5f);
        Line($"  after LMB on socket: in socket {Jewels.In(node.Id)?.Id}, drag item {InventoryGui.instance.m_dragItem != null}, whisper in bag {Jewels.InBag(p).Count}");
        InventoryGui.instance.Hide();
        win.TestFocus(node.Pos, 0.55f);
        yield return new WaitForSecondsRealtime(2.5f);
        Line($"  zones {win.JewelZoneCount}, marked nodes {win.JewelMarkCount}, influences of a neighbour: {Jewels.Influences(node.Links.FirstOrDefault() ?? "").Count}");
        yield return Shot("socket-zone", ArenaBumpsMax);
        yield return Shot("socket-zone-4s", 4f);
        // Closer view.
        win.TestFocus(node.Pos, 1.1f);
        yield return Shot("socket-zone-close", 1.5f);
        InventoryGui.instance.Show(null, 1);
        yield return new WaitForSecondsRealtime(0.8f);
        // The log treats this call as a right click on the filled socket and reads what ends up on
        // the cursor.
        win.NodeClicked(node, false, true);
        yield return new WaitForSecondsRealtime(0.4f);
        Line($"  after RMB on socket: in socket {Jewels.In(node.Id)?.Id}, drag item {InventoryGui.instance.m_dragItem?.m_dropPrefab?.name}");
        win.NodeClicked(other, true, false);
        yield return new WaitForSecondsRealtime(0.4f);
        Line($"  after LMB on second socket: first {Jewels.In(node.Id)?.Id}, second {Jewels.In(other.Id)?.Id}");

        var heart = Give(p, "PT_Jewel_HeartOfElderRunes");
        // Puts a heart on the cursor so the next click on the occupied second socket tests a swap
        // instead of a plain place.
        InventoryGui.instance.SetupDragItem(heart, p.GetInventory(), 1);
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        win.NodeClicked(other, true, false);
        yield return new WaitForSecondsRealtime(0.4f);
        // The loss guard is the player custom-data key pt.jewel.cursor; AgNone is logged when the
        // key is absent.
        Line($"  swap: second {Jewels.In(other.Id)?.Id}, cursor {InventoryGui.instance.m_dragItem?.m_dropPrefab?.name}, heart in bag {p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab?.name == "PT_Jewel_HeartOfElderRunes")}, loss guard {(p.m_customData.TryGetValue("pt.jewel.cursor", out var gv) ? gv : AgNone)}");
        // Clicking the first socket with the displaced jewel on the cursor should place it; the
        // log then checks whether the cursor and the guard key are empty.
        win.NodeClicked(node, true,  false);
        yield return new WaitForSecondsRealtime(0.4f);
        Line($"  swapped one placed: first {Jewels.In(node.Id)?.Id}, second {Jewels.In(other.Id)?.Id}, cursor {InventoryGui.instance.m_dragItem?.m_dropPrefab?.name ?? "empty"}, loss guard {(p.m_customData.ContainsKey("pt.jewel.cursor") ? "still set" : "cleared")}");
        InventoryGui.instance.Hide();
        yield return new WaitForSecondsRealtime(0.5f);
        Line($"  inventory canvas after hide: order {invPanel?.sortingOrder} override {invPanel?.overrideSorting}, crafting {((Component)InventoryGui.instance.m_crafting).gameObject.activeSelf}");
        // Resets both sockets and places a heart straight through Jewels.Place, bypassing the UI;
        // Refresh redraws the zones.
        foreach (var id in sockets) Jewels.TakeOut(p, id);
        Jewels.Place(p, node.Id, new Jewels.Gem { Kind = Jewels.Find("PT_Jewel_HeartOfElderRunes") }, true);
        win.Refresh();
        win.TestFocus(node.Pos, 0.5f);
        yield return new WaitForSecondsRealtime(2.5f);
        Line($"  heart in socket: {Jewels.In(node.Id)?.Id}, jewel zones {win.JewelZoneCount}");

        var gem = Jewels.GemIn(node.Id);
        string rolls = "";
        foreach (var r in gem.Affixes)
            rolls += (rolls.Length > 0 ? " | " : "") + r.Def?.Line(r, false);
        IDictionary<string, float> boosts = Jewels.NodeBoosts(Progress.Current);
        Line($"  heart affixes: {rolls}; radius {Jewels.RadiusOf(gem)}, boosted nodes {boosts.Count}");
        bool notable = gem.Affixes.Exists(r => r.Id == LootAffixes.JewelNotableEffect.Id);
        float rad = Jewels.RadiusOf(gem);
        bool native = true;
        // Returns the index of the first mod that is not a skill and whose affix definition is not
        // flagged Planned, or -1. A mod with no affix definition counts as plain because of the ??
        // false.
        Func<Node, int> plain = n => n.Mods.FindIndex(m => !m.Key.IsSkill()
                                                        && !(LootAffixes.Find(m.Key)?.HasFlag(LootAuthoring.Planned) ?? false));
        // First choice: a notable that is not itself a jewel node and is the nearest node at its
        // own position, lies within half the radius, and has a link pointing within 55° of the
        // socket. The nearest such node wins; with radius 4 it must be closer than 2.
        var probe = Tree.Nodes.Values
            .Where(n => n.Size == NodeSize.Notable && !n.Jewel && Find.ClosestNode(n.Pos) == n.Id && plain(n) >= 0)
            .Where(n => (n.Pos - node.Pos).magnitude < rad * 0.5f
                     && n.Links.Any(id => Tree.Nodes.TryGetValue(id, out var m)
                                       && Vector2.Angle(m.Pos - n.Pos, node.Pos - n.Pos) < 55f))
            .OrderBy(n => (n.Pos - node.Pos).magnitude).FirstOrDefault();
        if (probe == null)
        {
            native = false;
            // Fallback: a node with at least two non-skill mods and a plain mod, within the full
            // radius, preferring a distance close to 1. For example, distances 0.6 and 1.3 give
            // gaps of 0.4 and 0.3, so the node at 1.3 wins.
            probe = Tree.Nodes.Values
                .Where(n => n.Mods.Count(m => !m.Key.IsSkill() && plain(n) >= 0) >= 2
                         && !n.Jewel && Find.ClosestNode(n.Pos) == n.Id)
                .Where(n => (n.Pos - node.Pos).magnitude < rad)
                .OrderBy(n => Mathf.Abs((n.Pos - node.Pos).magnitude - 1f)).FirstOrDefault();
        }
        if (probe != null)
        {
            float was = Jewels.BoostOf(pr, probe);
            int idx = plain(probe);
            var boosted = probe.Mods[idx];
            Stat key = boosted.Key;
            // The baseline is taken before allocating, so pureNow is only this node's contribution
            // with the jewel in place.
            float pureWas = pr.Stats.Total(key);
            pr.Allocated.Add(probe.Id);
            pr.AfterChange();
            float pureNow = pr.Stats.Total(key) - pureWas;
            // Lifts the jewel to the cursor view and reads the stat and shown boost. Drop puts it
            // back, and the log line then reads the stat again.
            Jewels.LiftView(node.Id);
            float lifted = pr.Stats.Total(key) - pureWas;
            float liftedArc = Jewels.BoostOf(pr, probe);
            Jewels.Drop();
            Line($"  lifted onto cursor: stat +{lifted:0.###}, boost shown {liftedArc * 100f:0}%; put back: stat +{pr.Stats.Total(key) - pureWas:0.###}");
            // Keeps the gem so the very same rolls can be placed back after measuring the gain
            // without the jewel.
            var boostedGem = Jewels.GemIn(node.Id);
            Jewels.TakeOut(p, node.Id);
            float after = pr.Stats.Total(key) - pureWas;
            Line($"  boost check: node {probe.Id} ({probe.Size}) {key} base {boosted.Value:0.###}: with jewel +{pureNow:0.###}, without +{after:0.###}, boost shown {was * 100f:0}%");
            // Put the heart back for the later checks of the same session.
            foreach (var h in p.GetInventory().GetAllItems().ToArray())
                if (h.m_dropPrefab?.name == "PT_Jewel_HeartOfElderRunes")
                { p.GetInventory().RemoveItem(h); break; }
            Jewels.Place(p, node.Id, boostedGem, true);
            win.ShowTooltip(probe);
            // tipBody is a private field read through Harmony's Traverse; the regex strips
            // rich-text tags and newlines become " / " so the tooltip fits on one log line.
            var tipText = Traverse.Create(win).Field("tipBody").GetValue<TextMeshProUGUI>()?.text ?? "";
            Line($"  node tooltip blue numbers: {tipText.Contains("#8FD3FF")} | {Regex.Replace(tipText, "<[^>]+>", "").Trim().Replace("\n", " / ")}");
            win.ShowTooltip(node);
            var tooltip = UITooltip.m_tooltip;
            var socketOrder = tooltip != null ? tooltip.GetComponent<Canvas>() : null;
            var bagPanel = InventoryGui.instance.m_playerGrid.GetComponentInParent<Canvas>();
            // Compares the item tooltip's world scale with the bag grid's and prints its sorting
            // order next to the tree canvas.
            Line($"  socket tooltip scale {(tooltip != null ? tooltip.transform.lossyScale.x.ToString("0.###") : "-")} (bag {(bagPanel != null ? bagPanel.transform.lossyScale.x.ToString("0.###") : "-")}), order {(socketOrder != null ? socketOrder.sortingOrder.ToString() : "-")}, tree {win.GetComponentInParent<Canvas>()?.sortingOrder}");
            Line($"  socket hover -> item tooltip: {UITooltip.m_tooltip != null}, tree tooltip hidden {!Traverse.Create(win).Field("tooltip").GetValue<RectTransform>().gameObject.activeSelf}");
            yield return Shot("socket-item-tip", ArenaBumpsMax);
            win.ReleaseTooltip();
            // Takes back the temporary allocation so the probe node does not leave points spent.
            pr.Allocated.Remove(probe.Id);
            pr.AfterChange();
        }
        else Line($"  boost check: no fitting node in radius; in radius: notables {Tree.Nodes.Values.Count(n => n.Size == NodeSize.Notable && !n.Jewel)}, small {Tree.Nodes.Values.Count(n => n.Size == NodeSize.Small && !n.Jewel)}, socket {node.Id} at {node.Pos}");

        var second = Give(p, "PT_Jewel_HeartOfElderRunes");
        {
            string second2 = "";
            // Logs the second heart's rolls so they can be told apart from the placed one.
            foreach (var r in LootAffixes.Of(second))
                second2 += (second2.Length > 0 ? " | " : "") + r.Def?.Line(r, false);
            Line($"  second heart in bag rolled: {second2}");
        }
        InventoryGui.instance.Show(null, 1);
        yield return new WaitForSecondsRealtime(0.6f);
        // The first socket already holds a heart; the log reads whether the second socket stays
        // empty and the heart stays on the cursor.
        InventoryGui.instance.SetupDragItem(second, p.GetInventory(), 1);
        win.NodeClicked(other, true,  false);
        yield return new WaitForSecondsRealtime(0.4f);
        Line($"  limit: second heart into another socket -> second socket {Jewels.In(other.Id)?.Id ?? "empty"}, cursor {InventoryGui.instance.m_dragItem?.m_dropPrefab?.name}");
        InventoryGui.instance.Hide();
        yield return Shot("socket-heart-zone", ArenaBumpsMax);

        InventoryGui.instance.Show(null, 1);
        // Gives one item of every jewel kind so the bag screenshot shows them all.
        foreach (var k in Jewels.All) Give(p, k.Id);
        yield return new WaitForSecondsRealtime(1.5f);
        {
            var grid = InventoryGui.instance.m_playerGrid;
            var inv = grid.GetInventory();
            int wdt = inv.GetWidth();
            // Turns the element index into grid coordinates: with width 8, i = 11 gives (3, 1). It
            // only hovers the first heart it finds, and stops if that element has no tooltip.
            for (int i = 0; i < grid.m_elements.Count; i++)
            {
                var it = inv.GetItemAt(i % wdt, i / wdt);
                if (it?.m_dropPrefab == null || it.m_dropPrefab.name != "PT_Jewel_HeartOfElderRunes") continue;
                var tip = grid.m_elements[i].m_tooltip;
                if (tip == null) break;
                tip.OnHoverStart(tip.gameObject);
                break;
            }
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Line($"  tooltip shown over tree: {UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf}");
            yield return Shot("inventory-influence", ArenaBumpsMax);
        }
        InventoryGui.instance.Hide();
        // Cleans up: empties both sockets, removes the listed sockets from the allocation and
        // closes the tree window if it is open.
        foreach (var id in sockets) Jewels.TakeOut(p, id);
        foreach (var id in allocated) pr.Allocated.Remove(id);
        win.Refresh();
        if (PassiveTree.UI.TreeWindow.IsOpen) win.Toggle();
    }
}
