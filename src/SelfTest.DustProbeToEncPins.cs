/*
 * Self-test steps that each run as a coroutine and report through Line, plus the El helpers that
 * inspect or arrange the player's inventory, nearby drops and graves. Each step opens with
 * ErrStart and closes with ErrStop, so its report ends with the errors caught in between. Steps
 * that assert through Ac reset the shared acBad counter first and read it at the end for their
 * verdict. The checks cover disenchant returns for unique jewels, refunds of emptied tree nodes
 * along a breadth-first road, clearing encounter and test objects near the arena, and drawing map
 * marks for screenshots.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Pins = PassiveTree.Encounters.Pins;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Gives one of each unique jewel kind, rolls its properties and logs the disenchant returns at
    /// the item's own level and at levels 100, 200 and 250, then takes the item away again. The
    /// baseline Returns call must run before the level loop, because UniqueLevel.Set overwrites the
    /// item's level in place.
    /// </summary>
    private static IEnumerator DustProbeStep(Player p)
    {
        ErrStart();
        ObjectDB db = ObjectDB.instance;
        // The two tunables are logged first so the returns below can be read against the knobs in
        // force.
        Line(string.Format("  knobs: unique-mult x{0:0.##}, level step {1:0}", Tunables.Of("disenchant.unique-mult"), Tunables.Of("disenchant.unique-level-step")));
        foreach (Jewels.Kind kind in Jewels.All.Where(k => k.Rarity == ItemRarity.Unique))
        {
            // A missing ObjectDB marks every kind as having no prefab rather than stopping the
            // step.
            if (db == null || db.GetItemPrefab(kind.Id) == null)
            {
                Line("  " + kind.Id + ": no prefab");
                continue;
            }
            ItemDrop.ItemData item = Give(p, kind.Id);
            if (item == null)
                continue;
            // Rarity is forced to Unique before the affixes are ensured, so the property count and
            // level are read from a unique item.
            Rarity.Set(item, ItemRarity.Unique);
            LootAffixes.EnsureRolled(item, false);
            int properties = LootAffixes.Of(item).Count;
            int level = PassiveTree.Loot.Disenchant.UniqueLevel(item);
            PassiveTree.Loot.Disenchant.Returns(item, out int azurite, out int divine);
            string atLevels = "";
            foreach (int lvl in new[] { 100, 200, 250 })
            {
                PassiveTree.Loot.UniqueLevel.Set(item, lvl);
                PassiveTree.Loot.Disenchant.Returns(item, out int az, out int div);
                atLevels += string.Format("; at {0}: {1} az + {2} div", lvl, az, div);
            }
            Line(string.Format("  {0}: {1} properties, level {2}: {3} azurite + {4} divine{5}", kind.Name, properties, level, azurite, divine, atLevels));
            // Removing the test item keeps the inventory from filling up across kinds.
            p.GetInventory().RemoveItem(item);
        }
        Line("  errors: " + ErrStop());
        yield break;
    }

    /// <summary>
    /// Breadth-first search from "root" over outgoing links, skipping ids absent from Tree.Nodes.
    /// The parent map doubles as the visited set, and root's null parent ends the walk back. For
    /// root→a→b the result is [root, a, b], the fewest-links road. An unreachable target gives an
    /// empty list.
    /// </summary>
    private static List<string> PathTo(string target)
    {
        var parent = new Dictionary<string, string> { ["root"] = null };
        var queue = new Queue<string>();
        queue.Enqueue("root");
        while (queue.Count > 0)
        {
            string id = queue.Dequeue();
            // Once the target is dequeued its parent chain is fixed, so the search can stop early.
            if (id == target)
                break;
            if (!Tree.Nodes.TryGetValue(id, out Node node))
                continue;
            foreach (string next in TreeTraversal.Outgoing(node))
            {
                if (Tree.Nodes.ContainsKey(next) && !parent.ContainsKey(next))
                {
                    parent[next] = id;
                    queue.Enqueue(next);
                }
            }
        }
        var path = new List<string>();
        if (!parent.ContainsKey(target))
            return path;
        for (string cur = target; cur != null; cur = parent[cur])
            path.Add(cur);
        path.Reverse();
        return path;
    }

    /// <summary>
    /// For two fixed node ids, allocates the road from root to the node and expects RefundEmptied
    /// to drop the empty target while keeping every non-empty node on the road. Any empty node it
    /// leaves must still hold something up. A second pass allocates one non-empty neighbour beyond
    /// the target and expects both to stay.
    /// </summary>
    private static IEnumerator Emptied1025Step(Player p)
    {
        ErrStart();
        int bad = 0;
        // Counts failures into bad and tags the logged line, so the summary can report a problem
        // count.
        void Check(bool ok, string text)
        {
            if (!ok)
                bad++;
            Line("  " + text + (ok ? "" : "  ! FAIL"));
        }

        // Informational only: how many empty Small or Notable non-gate nodes this tree has.
        List<string> emptyIds = Tree.Nodes.Values
            .Where(n => n.Empty && (n.Size == NodeSize.Small || n.Size == NodeSize.Notable) && !Tree.IsGate(n.Id))
            .Select(n => n.Id)
            .ToList();
        Line(string.Format("  empty Small/Notable nodes in this tree: {0}", emptyIds.Count));
        foreach (string id in new[] { "own11515", "own10989" })
        {
            if (!Tree.Nodes.TryGetValue(id, out Node target))
            {
                Check(false, id + ": not in the tree");
                continue;
            }
            List<string> path = PathTo(id);
            if (path.Count == 0)
            {
                Check(false, id + ": no road from the root");
                continue;
            }
            // Root is the starting point and is never itself allocated, so it is left out of the
            // set.
            var alloc = new HashSet<string>(path.Where(x => x != "root"));
            int roadLength = alloc.Count;
            // RefundEmptied changes alloc in place; the checks below read the set after the
            // refund, and its return value is logged as points back.
            int refunded = NodeUpdatePolicy.RefundEmptied(alloc, new Dictionary<string, int>(), null, null, null);
            bool targetRefunded = !alloc.Contains(id);
            bool rowsKept = path
                .Where(x => x != "root" && Tree.Nodes.TryGetValue(x, out Node n) && !n.Empty)
                .All(alloc.Contains);
            // An empty Small, Notable or Keystone node left in the set passes only if taking it
            // out makes PruneDisconnected cut at least one other node, which means it still links
            // allocated nodes together.
            bool noEmptyEnd = alloc.All(x =>
            {
                Node n = Tree.Nodes[x];
                if (!n.Empty || Tree.IsGate(x))
                    return true;
                if (n.Size != NodeSize.Small && n.Size != NodeSize.Notable && n.Size != NodeSize.Keystone)
                    return true;
                return NodeUpdatePolicy.PruneDisconnected(new HashSet<string>(alloc.Where(y => y != x)), new Dictionary<string, int>(), null, null, null) > 0;
            });
            Check(target.Empty & targetRefunded & rowsKept & noEmptyEnd,
                string.Format("{0} ({1}, empty {2}): road of {3} nodes, {4} point(s) back, target refunded {5}, nodes with rows kept {6}, no empty end left {7}",
                    id, target.Size, target.Empty, roadLength, refunded, targetRefunded, rowsKept, noEmptyEnd));

            // Picks the first linked node that is non-empty, not a gate and off the road. With it
            // allocated, the target now carries a connection and must not be refunded.
            string beyond = target.Links.FirstOrDefault(l => Tree.Nodes.TryGetValue(l, out Node n) && !n.Empty && !path.Contains(l) && !Tree.IsGate(l));
            if (beyond != null)
            {
                var kept = new HashSet<string>(path.Where(x => x != "root")) { beyond };
                NodeUpdatePolicy.RefundEmptied(kept, new Dictionary<string, int>(), null, null, null);
                Check(kept.Contains(id) && kept.Contains(beyond),
                    string.Format("{0} with {1} allocated beyond it: road kept {2}, {3} kept {4}", id, beyond, kept.Contains(id), beyond, kept.Contains(beyond)));
            }
        }
        Line("  emptied1025: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
        yield break;
    }

    /// <summary>
    /// Moves to the arena and destroys every object whose prefab starts with an encounter prefix,
    /// wherever it is. It also removes beds and workbenches within 400 units horizontally and below
    /// height 3000, plus item drops within 120 units. Coins are then capped at 300 (450 coins lose
    /// 150).
    /// </summary>
    private static IEnumerator EncCleanStep(Player p)
    {
        ErrStart();
        acBad = 0;
        yield return ToArena(p);
        Vector3 here = p.transform.position;
        int removed = 0;
        // The ZDO table is copied with ToList because DestroyZDO changes it during the loop.
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null)
                continue;
            string prefabName = prefab.name;
            Vector3 pos = zdo.GetPosition();
            bool encounter = prefabName.StartsWith("PoV_BurialShip") || prefabName.StartsWith("PoV_Ragn") || prefabName.StartsWith("PoV_Sigrid")
                || prefabName.StartsWith("PoV_Wanderer") || prefabName.StartsWith("PoV_Halls") || prefabName.StartsWith("PoV_TreasureCache");
            bool testBase = Utils.DistanceXZ(pos, here) < 400f && pos.y < 3000f
                && (prefabName == "bed" || prefabName == "piece_bed02" || prefabName == "piece_workbench");
            bool looseItem = Utils.DistanceXZ(pos, here) < 120f && prefab.GetComponent<ItemDrop>() != null;
            if (encounter || testBase || looseItem)
            {
                // The local session takes ownership before the destroy call.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                removed++;
            }
        }
        Inventory inv = p.GetInventory();
        int coins = inv.CountItems("$item_coins", -1, true);
        if (coins > 300)
            inv.RemoveItem("$item_coins", coins - 300, -1, true);
        Line(string.Format("  removed {0} encounter objects, test beds/workbenches and loose items; coins {1} -> {2}", removed, coins, inv.CountItems("$item_coins", -1, true)));
        yield return W(1f);
        Line("  encclean: OK; errors: " + ErrStop());
    }

    /// <summary>
    /// Logs up to the first 400 characters of the tooltip, with line breaks shown as " | ". The
    /// limit is taken from the raw tooltip, and replacing "\n" with " | " only lengthens the text,
    /// so Substring stays in range. Any exception is swallowed, so a failing tooltip costs only
    /// this line.
    /// </summary>
    private static void ItemTooltipShot(ItemDrop.ItemData it)
    {
        try
        {
            Line("  tooltip lines: " + it.GetTooltip(-1).Replace("\n", " | ").Substring(0, Mathf.Min(400, it.GetTooltip(-1).Length)));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Places eleven test marks in a grid around the player, frames them on the large map and on
    /// the minimap for screenshots, then removes them.
    /// </summary>
    private static IEnumerator EncPinsStep(Player p)
    {
        ErrStart();
        acBad = 0;
        yield return ToArena(p);
        Vector3 origin = p.transform.position;
        var ids = new List<string>();
        var marks = new (Pins.Kind Kind, Pins.Overlay Overlay, bool Flag, string Label)[]
        {
            (Pins.Kind.Ship, Pins.Overlay.SealClosed, false, "ship sealed"),
            (Pins.Kind.Ship, Pins.Overlay.Combat, false, "ship awake"),
            (Pins.Kind.Ship, Pins.Overlay.SealOpen, false, "ship reward"),
            (Pins.Kind.Halls, Pins.Overlay.None, false, "Halls of Oaths II"),
            (Pins.Kind.Halls, Pins.Overlay.Check, false, "Halls III · kept"),
            (Pins.Kind.Halls, Pins.Overlay.Bookmark, false, "Halls IV · saved run"),
            (Pins.Kind.Gambler, Pins.Overlay.None, false, "Ragn"),
            (Pins.Kind.Pedlar, Pins.Overlay.Tent, false, "Sigrid"),
            (Pins.Kind.Pedlar, Pins.Overlay.Hourglass, false, "Sigrid leaving"),
            (Pins.Kind.Wanderer, Pins.Overlay.None, false, "Keeper of Sagas"),
            (Pins.Kind.Wanderer, Pins.Overlay.Check, true, "Keeper - gift given"),
        };
        for (int i = 0; i < marks.Length; i++)
        {
            var mark = marks[i];
            string id = "pintest-" + i;
            ids.Add(id);
            // Four columns and three rows, 18 units apart and centred on the player. For example,
            // i=0 lands at (-27, -18), i=5 at (-9, 0) and i=10 at (9, 18).
            Vector3 pos = origin + new Vector3((i % 4 - 1.5f) * 18f, 0f, (i / 4 - 1f) * 18f);
            Pins.Note(mark.Kind, id, pos, 1e+09f, mark.Label, mark.Flag, false, mark.Overlay, false);
            Ac(Pins.Has(id, out _), "mark " + mark.Label + " placed");
        }
        // The map is centred on the origin and the step waits for the arena to settle before
        // switching to the zoomed large view.
        Minimap.instance.ShowPointOnMap(origin);
        yield return W(ArenaFlat);
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        Minimap.instance.m_largeZoom = 0.012f;
        yield return W(1f);
        yield return Shot("encpins-large", 0.3f);
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        yield return W(0.5f);
        yield return Shot("encpins-minimap", 0.3f);
        // The same Note call with its seventh argument set to true takes each mark back off. Only
        // the first id is checked afterwards.
        foreach (string id in ids)
            Pins.Note(Pins.Kind.Ship, id, origin, 1e+09f, "", false, true, Pins.Overlay.None, false);
        Ac(!Pins.Has(ids[0], out _), "test marks removed");
        Line("  encpins: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
    }

    /// <summary>
    /// Destroys the character over the network only when its view is valid, claiming ownership
    /// first. A null character or an invalid view leaves everything as it is.
    /// </summary>
    private static void Gone4(Character c)
    {
        if (c == null)
            return;
        ZNetView view = c.m_nview;
        if (view != null && view.IsValid())
        {
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
        }
    }

    /// <summary>
    /// Describes where an item sits. Null gives AgNone, an item outside the inventory says so, an
    /// equip-row position gives its slot, and anything else gives its backpack grid position. "
    /// worn" is added when equipped.
    /// </summary>
    private static string ElWhere(Player p, ItemDrop.ItemData it)
    {
        if (it == null)
            return AgNone;
        Inventory inv = p.GetInventory();
        if (!inv.ContainsItem(it))
            return "not in inventory";
        Gear.Slot? slot = Gear.EquipRows.SlotAt(inv, it.m_gridPos);
        string where = slot.HasValue ? "cell " + slot.Value : "backpack " + it.m_gridPos;
        return where + (p.IsItemEquiped(it) ? " worn" : "");
    }

    /// <summary>
    /// Fills every empty cell of the visible equip rows with the given prefab, overriding where
    /// Give placed each item, then raises a single Changed. Rows past Visible are left alone, and
    /// only items actually given are returned.
    /// </summary>
    private static List<ItemDrop.ItemData> ElFill(Player p, string prefab = "SwordBronze")
    {
        Inventory inv = p.GetInventory();
        var added = new List<ItemDrop.ItemData>();
        for (int y = 0; y < Gear.EquipRows.Visible(inv); y++)
        {
            for (int x = 0; x < inv.m_width; x++)
            {
                if (inv.GetItemAt(x, y) != null)
                    continue;
                ItemDrop.ItemData it = Give(p, prefab);
                if (it != null)
                {
                    it.m_gridPos = new Vector2i(x, y);
                    added.Add(it);
                }
            }
        }
        inv.Changed(false, false);
        return added;
    }

    /// <summary>
    /// Sums stack sizes, not drop counts, of one prefab lying within the radius (3D distance) of
    /// the player.
    /// </summary>
    private static int ElGround(Player p, string prefab, float radius = 8f)
    {
        int total = 0;
        foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (drop == null)
                continue;
            if (drop.m_itemData?.m_dropPrefab != null && drop.m_itemData.m_dropPrefab.name == prefab
                && Vector3.Distance(drop.transform.position, p.transform.position) < radius)
                total += drop.m_itemData.m_stack;
        }
        return total;
    }

    /// <summary>
    /// Clears drops and tombstones within 10 units through their network views, so the removal is
    /// networked rather than local.
    /// </summary>
    private static void ElClearGround(Player p)
    {
        foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (drop != null && Vector3.Distance(drop.transform.position, p.transform.position) < 10f)
            {
                ZNetView view = drop.GetComponent<ZNetView>();
                if (view?.IsValid() ?? false)
                    view.Destroy();
            }
        }
        foreach (TombStone stone in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
        {
            if (stone != null && Vector3.Distance(stone.transform.position, p.transform.position) < 10f)
                stone.GetComponent<ZNetView>()?.Destroy();
        }
    }

    /// <summary>
    /// Nearest tombstone within 8 units, or null if there is none.
    /// </summary>
    private static TombStone ElGrave(Player p)
    {
        return Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
            .Where(t => t != null && Vector3.Distance(t.transform.position, p.transform.position) < 8f)
            .OrderBy(t => Vector3.Distance(t.transform.position, p.transform.position))
            .FirstOrDefault();
    }

    private static ItemDrop.ItemData ElFind(Player p, string prefab)
    {
        return p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
    }

    /// <summary>
    /// Clones the prefab's item data and adds it straight to the inventory list, with no merging.
    /// Two stacks of one prefab can therefore sit side by side, as ElStacks reports. World level is
    /// cast to byte, so values over 255 wrap.
    /// </summary>
    private static ItemDrop.ItemData ElStack(Player p, string prefab, int stack, int worldLevel, Vector2i at)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData it = go.GetComponent<ItemDrop>().m_itemData.Clone();
        it.m_dropPrefab = go;
        it.m_stack = stack;
        it.m_worldLevel = (byte)worldLevel;
        it.m_gridPos = at;
        p.GetInventory().m_inventory.Add(it);
        return it;
    }

    /// <summary>
    /// Lists each stack of a prefab as size@wl level and grid position, followed by the summed
    /// total.
    /// </summary>
    private static string ElStacks(Inventory inv, string prefab)
    {
        List<ItemDrop.ItemData> stacks = inv.GetAllItems().Where(i => i.m_dropPrefab?.name == prefab).ToList();
        return stacks.Count + " stacks ["
            + string.Join(AgComma, stacks.Select(i => i.m_stack + "@wl" + i.m_worldLevel + " " + i.m_gridPos))
            + "], total " + stacks.Sum(i => i.m_stack);
    }

    private static string ElList(IEnumerable<ItemDrop.ItemData> items)
    {
        return string.Join("; ", items.Select(i =>
            (i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name) + " x" + i.m_stack + " @" + i.m_gridPos + (i.m_equipped ? " worn" : "")));
    }

    /// <summary>
    /// Counts items, not stack sizes, per prefab name, falling back to the shared name when there
    /// is no drop prefab.
    /// </summary>
    private static Dictionary<string, int> ElCounts(IEnumerable<ItemDrop.ItemData> items)
    {
        var counts = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData it in items)
        {
            string key = it.m_dropPrefab ? it.m_dropPrefab.name : it.m_shared.m_name;
            counts[key] = (counts.TryGetValue(key, out int n) ? n : 0) + 1;
        }
        return counts;
    }

    /// <summary>
    /// Reports only keys whose counts differ, treating a missing key as 0. For a={Wood:2} and
    /// b={Wood:1, Stone:1} it gives "Wood 2-&gt;1" and "Stone 0-&gt;1" in set order.
    /// </summary>
    private static string ElDiff(Dictionary<string, int> a, Dictionary<string, int> b)
    {
        var keys = new HashSet<string>(a.Keys);
        keys.UnionWith(b.Keys);
        IEnumerable<string> changes = keys
            .Where(k => (a.TryGetValue(k, out int x) ? x : 0) != (b.TryGetValue(k, out int y) ? y : 0))
            .Select(k => k + " " + (a.TryGetValue(k, out int x) ? x : 0) + "->" + (b.TryGetValue(k, out int y) ? y : 0));
        return string.Join(AgComma, changes.ToArray());
    }

    /// <summary>
    /// Names each drop within 10 units with its stack size, falling back to the GameObject's prefab
    /// name.
    /// </summary>
    private static string ElNearDrops(Player p)
    {
        return string.Join(AgComma, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d != null && Vector3.Distance(d.transform.position, p.transform.position) < 10f)
            .Select(d => (d.m_itemData?.m_dropPrefab ? d.m_itemData.m_dropPrefab.name : Utils.GetPrefabName(d.gameObject))
                + " x" + (d.m_itemData?.m_stack ?? 0))
            .ToArray());
    }

    /// <summary>
    /// Real-time waits are not scaled by Time.timeScale.
    /// </summary>
    private static IEnumerator ElSettle()
    {
        yield return new WaitForSecondsRealtime(0.8f);
    }

    /// <summary>
    /// Sets or clears the hardDeathKey global key to match hard, creates a tombstone, then restores
    /// the key's earlier state. The finally block restores it even if CreateTombStone throws.
    /// </summary>
    private static IEnumerator ElDie(Player p, bool hard)
    {
        ZoneSystem zs = ZoneSystem.instance;
        GlobalKeys hardDeathKey = (GlobalKeys)21;
        bool had = zs.GetGlobalKey(hardDeathKey);
        if (hard && !had)
            zs.SetGlobalKey(hardDeathKey);
        if (!hard && had)
            zs.RemoveGlobalKey(hardDeathKey);
        yield return new WaitForSecondsRealtime(0.3f);
        try
        {
            p.CreateTombStone();
        }
        finally
        {
            if (had)
                zs.SetGlobalKey(hardDeathKey);
            else
                zs.RemoveGlobalKey(hardDeathKey);
        }
        yield return new WaitForSecondsRealtime(0.6f);
    }
}
