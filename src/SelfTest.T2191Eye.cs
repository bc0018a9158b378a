/*
 * T2191Eye, moved out of SelfTest.T2185.cs: a socketed Eye Between Worlds opens a tree portal, and
 * what is bought through it must hold through the save, Load and the connectivity pass. Its checks
 * Traveling(ref pr, target) and Describe(ref pr) stand in no file, and its road EyeRoadTo stands only
 * in SelfTest.TasksItems.cs (out).
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.Encounters;
using static PassiveTree.Plugin;

namespace PassiveTree;

public static partial class SelfTest
{
    /// t2191: a socketed Eye Between Worlds opens a tree portal; what is bought through it holds
    /// through the save, Load and the connectivity pass, and goes again once the stone is taken out.
    static IEnumerator T2191Eye(Player p)
    {
        var pr = Progress.Current;
        var eye = Give(p, "PT_Jewel_EyeBetweenWorlds"); Rarity.Set(eye, ItemRarity.Unique); LootAffixes.EnsureRolled(eye);
        // This is null when the rolled affixes hold no JewelRiftTo entry, and the step then stops
        // at the guard below.
        var target = LootAffixes.Of(eye).FirstOrDefault(r => r.Id == LootAffixes.JewelRiftTo.Id)?.Ref;
        // Sorting by Id makes the same socket win on every run; the socket must link to a jewel
        // slot and have a non-empty road from EyeRoadTo.
        var socket = Tree.Nodes.Values
            .Where(n => n.Size == NodeSize.Socket && n.Links.Any(l => Tree.Nodes.TryGetValue(l, out var u) && JewelReveal.IsJewelSlot(u)))
            .OrderBy(n => n.Id).FirstOrDefault(n => EyeRoadTo(n.Id).Count > 0);
        if (target == null || socket == null) { Ac(false, $"t2191 no target ({target}) or rooted socket"); yield break; }
        var road = EyeRoadTo(socket.Id);
        var had = new HashSet<string>(pr.Allocated, StringComparer.Ordinal);
        // The road is allocated straight into progress, with no cost paid, so the socket is
        // connected before the stone goes in.
        foreach (var id in road) pr.Allocated.Add(id);
        // Only the id is kept because Tree.Nodes is cleared and rebuilt later, which leaves the
        // node objects from this tree behind.
        var socketId = socket.Id;
        var gem = Jewels.Gem.Of(eye);
        p.GetInventory().RemoveItem(eye);
        Jewels.Place(p, socketId, gem);
        JewelReveal.AfterSocketChange();
        yield return W(.4f);
        var gate = Tree.Nodes.Values.FirstOrDefault(n => JewelReveal.IsJewelSlot(n) && n.Size == NodeSize.Portal);
        if (gate == null) { Ac(false, "t2191 the stone made no portal"); yield break; }
        var gateId = gate.Id;
        // whatever else stands by the target goes with it: that node is what was bought, not the target
        var beyond = Tree.Nodes[target].Links.Select(l => Tree.Nodes.TryGetValue(l, out var m) ? m : null)
            .FirstOrDefault(m => m != null && !m.Empty && !JewelReveal.Concealed(m)
                && m.Size != NodeSize.Mastery && m.Size != NodeSize.Socket && m.Size != NodeSize.Portal && !Tree.IsGate(m.Id));
        if (beyond == null) Line("  t2191: the portal's target has nothing to buy beside it, the target itself stands for what was bought");
        // When no neighbour qualifies, beyondId equals target, so the later checks test the target
        // twice.
        var beyondId = beyond != null ? beyond.Id : target;
        // buys the portal, its target and what stands beyond it, then saves
        pr.Allocated.Add(gateId); pr.Allocated.Add(target); pr.Allocated.Add(beyondId);
        // AfterChange comes before WriteTo, so the save already includes the portal, the target
        // and the node beyond it.
        pr.AfterChange(); pr.WriteTo();
        yield return W(.2f);
        Ac(Traveling(ref pr, target), $"t2191 bought through the portal, road of {road.Count} nodes: {Describe(ref pr)}");
        // The node table is emptied and built again from its definitions, so the portal shape seen
        // after Load can only come from the saved stone.
        Tree.Nodes.Clear(); L.EnsureLoaded(); Tree.Build(); Tree.ApplyPower(TreePower.Value);
        TreeAreas.Invalidate();
        Line($"  t2191 fresh tree: the stone's node is {Tree.Nodes[gateId].Size}, dev shelf {WebConfig.Dev}");
        pr.Load();
        Ac(Tree.Nodes[gateId].Size == NodeSize.Portal && Tree.Portals.Contains(gateId),
            $"t2191 Load shaped the tree from the saved stone: {Tree.Nodes[gateId].Size}");
        Ac(!JewelReveal.Concealed(Tree.Nodes[target]), "t2191 the tree portal is open after Load");
        // the save and connectivity pruning keep a paid for purchase standing (t2191)
        Ac(Traveling(ref pr, target), $"t2191 after Load: {Describe(ref pr)}");
        // Pruning runs on copies, so the test reads its verdict without changing the live
        // allocation in pr.
        var keptSet = new HashSet<string>(pr.Allocated, StringComparer.Ordinal);
        var keptChoices = new Dictionary<string, int>(pr.Choices);
        var keptFree = TreeAreas.FreeIds(pr, null);
        NodeUpdatePolicy.PruneDisconnected(keptSet, keptChoices, pr.GateAllowed, TreeAreas.Anchors(pr, null), keptFree.Contains);
        Ac(keptSet.Contains(gateId) && keptSet.Contains(target) && keptSet.Contains(beyondId),
            $"t2191 the road holds in the connectivity pass: portal {keptSet.Contains(gateId)}, {target} {keptSet.Contains(target)}, beyond {keptSet.Contains(beyondId)}");
        JewelReveal.Refresh(pr);
        Ac(Traveling(ref pr, target), $"t2191 after the Refresh of spawning: {Describe(ref pr)}");
        Jewels.TakeOut(p, socketId);
        JewelReveal.AfterSocketChange();
        yield return W(ArenaBumpsMax);
        Ac(!pr.Allocated.Contains(gateId) && !pr.Allocated.Contains(target), $"t2191 the stone taken out still takes the portal and the tree portal off: {Describe(ref pr)}");
        // The node named "root" and the nodes held before the step are skipped, so they stay
        // allocated while the rest of the road and the three purchases are removed.
        foreach (var id in road.Append(gateId).Append(target).Append(beyondId)) if (id != "root" && !had.Contains(id)) pr.Allocated.Remove(id);
        pr.AfterChange();
        // the tree still holds the spawned nodes, rebuild so the next set reads the cleared state
        Plugin.RebuildTree(true);
    }
}
