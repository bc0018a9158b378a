/*
 * Runs a coroutine self-test of the rift stone, which opens a portal from a jewel socket to a
 * target node. It allocates a road to a socket, places the stone, then buys the portal, its target
 * and one neighbour. The purchase is checked live, after a saved write, a full tree rebuild and
 * Load, a connectivity prune on copies, and a Refresh. Removing the stone must drop the portal and
 * target, and the test then frees only what it added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>Sockets the rift stone on a socket that has a road to it, buys through the portal
    /// it opens, and checks that the purchase holds through a fresh tree, Load, the connectivity
    /// pass and the Refresh, and that taking the stone out takes the portal off again.</summary>
    static IEnumerator<object> T2191(Player p)
    {
        var pr = Progress.Current;
        ItemDrop.ItemData stone = Give(p, "PT_Jewel_EyeBetweenWorlds");
        Rarity.Set(stone, ItemRarity.Unique);
        LootAffixes.EnsureRolled(stone, false);
        // The target is the Ref of the stone's rolled affix whose Id matches JewelRiftTo; it is
        // null when no such affix rolled.
        string target = LootAffixes.Of(stone).FirstOrDefault(r => r.Id == LootAffixes.JewelRiftTo.Id)?.Ref;
        // Ordering by Id makes the choice repeatable: the lowest-Id socket next to a jewel slot
        // whose EyeRoadTo road is not empty.
        Node socket = Tree.Nodes.Values
            .Where(n => n.Size == NodeSize.Socket
                && n.Links.Any(l => Tree.Nodes.TryGetValue(l, out Node u) && JewelReveal.IsJewelSlot(u)))
            .OrderBy(n => n.Id)
            .FirstOrDefault(n => EyeRoadTo(n.Id).Count > 0);
        if (target == null || socket == null)
        {
            Ac(false, "t2191 no target (" + target + ") or rooted socket");
            yield break;
        }

        List<string> road = EyeRoadTo(socket.Id);
        // Snapshot taken before the road is added, so the final cleanup removes only nodes this
        // test allocated.
        HashSet<string> had = new(pr.Allocated, StringComparer.Ordinal);
        foreach (string k in road)
            pr.Allocated.Add(k);
        string socketId = socket.Id;
        Jewels.Gem gem = Jewels.Gem.Of(stone);
        p.GetInventory().RemoveItem(stone);
        Jewels.Place(p, socketId, gem, true);
        JewelReveal.AfterSocketChange();
        yield return W(0.4f);

        // The portal is not looked up by id; it is the first jewel-slot node that became Portal
        // size after the socket change.
        Node portal = Tree.Nodes.Values.FirstOrDefault(n => JewelReveal.IsJewelSlot(n) && n.Size == NodeSize.Portal);
        if (portal == null)
        {
            Ac(false, "t2191 the stone made no portal");
            yield break;
        }

        string gate = portal.Id;
        // Picks the first linked neighbour that can be bought: not empty, not concealed, not
        // mastery, socket, portal or gate. With none, beyond falls back to target.
        Node next = Tree.Nodes[target].Links
            .Select(l => Tree.Nodes.TryGetValue(l, out Node v) ? v : null)
            .FirstOrDefault(m => m != null && !m.Empty && !JewelReveal.Concealed(m)
                && m.Size != NodeSize.Mastery && m.Size != NodeSize.Socket && m.Size != NodeSize.Portal
                && !Tree.IsGate(m.Id));
        if (next == null)
            Line("  t2191: the portal's target has nothing to buy beside it, the target itself stands for what was bought");
        string beyond = next != null ? next.Id : target;
        pr.Allocated.Add(gate);
        pr.Allocated.Add(target);
        pr.Allocated.Add(beyond);
        pr.AfterChange();
        // Written out so the rebuilt tree below can restore the allocation through Load.
        pr.WriteTo();
        yield return W(0.2f);

        Ac(PortalRoadHeld(pr, socketId, gate, target, beyond),
            "t2191 bought through the portal, road of " + road.Count + " nodes: " + PortalRoadState(pr, socketId, gate, target, beyond));
        // Clearing and rebuilding resets the gate's shape, so the next check proves Load alone
        // turns it back into a portal from the saved stone.
        Tree.Nodes.Clear();
        L.EnsureLoaded();
        Tree.Build();
        Tree.ApplyPower(Plugin.TreePower.Value);
        TreeAreas.Invalidate();
        Line("  t2191 fresh tree: the stone's node is " + Tree.Nodes[gate].Size + ", dev shelf " + WebConfig.Dev);
        pr.Load();
        Ac(Tree.Nodes[gate].Size == NodeSize.Portal && Tree.Portals.Contains(gate),
            "t2191 Load shaped the tree from the saved stone: " + Tree.Nodes[gate].Size);
        Ac(!JewelReveal.Concealed(Tree.Nodes[target]), "t2191 the tree portal is open after Load");
        Ac(PortalRoadHeld(pr, socketId, gate, target, beyond),
            "t2191 after Load: " + PortalRoadState(pr, socketId, gate, target, beyond));
        // Copies, so the prune below cannot change pr's own allocation or choices.
        HashSet<string> kept = new(pr.Allocated, StringComparer.Ordinal);
        Dictionary<string, int> choices = new(pr.Choices);
        HashSet<string> free = TreeAreas.FreeIds(pr, null);
        NodeUpdatePolicy.PruneDisconnected(kept, choices, pr.GateAllowed, TreeAreas.Anchors(pr, null), free.Contains);
        Ac(kept.Contains(gate) && kept.Contains(target) && kept.Contains(beyond),
            string.Format("t2191 the road holds in the connectivity pass: portal {0}, {1} {2}, beyond {3}",
                kept.Contains(gate), target, kept.Contains(target), kept.Contains(beyond)));
        JewelReveal.Refresh(pr);
        Ac(PortalRoadHeld(pr, socketId, gate, target, beyond),
            "t2191 after the Refresh of spawning: " + PortalRoadState(pr, socketId, gate, target, beyond));
        Jewels.TakeOut(p, socketId);
        JewelReveal.AfterSocketChange();
        yield return W(0.3f);

        Ac(!pr.Allocated.Contains(gate) && !pr.Allocated.Contains(target),
            "t2191 the stone taken out still takes the portal and the tree portal off: " + PortalRoadState(pr, socketId, gate, target, beyond));
        // Cleanup covers road, gate, target and beyond, but keeps root and anything allocated
        // before the test.
        foreach (string t in road.Append(gate).Append(target).Append(beyond))
        {
            if (t != "root" && !had.Contains(t))
                pr.Allocated.Remove(t);
        }
        pr.AfterChange();
        Plugin.RebuildTree(true);
    }
}
