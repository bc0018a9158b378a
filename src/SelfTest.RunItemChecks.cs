/*
 * A coroutine that tests, in a live scene: how map icons treat saved and unsaved Death pins,
 * whether a born-locked unique keeps its identification state after a drop, and whether anvil dust
 * beside the rune carver table counts toward costs and gets spent. Failures go through Ac into the
 * shared acBad count; RoundTrip takes the scope struct by ref. Each spawned pin, station and anvil
 * is removed, and the player is cleared before and after.
 */
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using PassiveTree.RunicCraft;
using PassiveTree.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Carries the player to RoundTrip, which takes it by ref.
    /// </summary>
    private struct RunItemChecksScope
    {
        public Player p;
    }

    // The checks for 2147, 2149 and 2155: they need a live scene and the
    // player. They clean up after themselves.
    private static IEnumerator RunItemChecks(Player p)
    {
        ErrStart();
        // acBad is static and shared, so it is reset here so the summary counts only this run.
        var st = new RunItemChecksScope(); st.p = p; acBad = 0;
        Clear(st.p);
        yield return W(0.2f);

        var m = Minimap.instance;
        var where = st.p.transform.position;
        var icon = m.GetSprite(Minimap.PinType.Death);
        // Two Death pins: an unsaved one named Cart at SweepRadius and a saved one at 44 m. After
        // Refresh, only the saved one should lose the default Death icon.
        var grave = m.AddPin(where + Vector3.right * SweepRadius, Minimap.PinType.Death, "Cart", false, false, 0L, default);
        var owned = m.AddPin(where + Vector3.right * 44f, Minimap.PinType.Death, "test grave", true, false, 0L, default);
        MapIcons.Refresh();
        Ac(grave.m_icon == icon, "t2147 unsaved Death pin keeps its icon after a refresh");
        Ac(owned.m_icon != icon, "t2147 saved Death pin is still dressed as our grave");
        m.RemovePin(grave);
        m.RemovePin(owned);

        ItemDrop.ItemData born = null;
        // Takes the first item in ObjectDB order that is BornLocked and not a jewel, using a clone
        // so the prefab's own data stays untouched. If none is found, only the one failure below
        // is logged.
        foreach (var go in ObjectDB.instance.m_items)
        {
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var probe = drop.m_itemData.Clone();
            probe.m_dropPrefab = go;
            if (Identify.BornLocked(probe) && !Jewels.Is(probe)) { born = probe; break; }
        }
        Ac(born != null, "t2149 a fixed unique exists: " + born?.m_dropPrefab?.name);
        if (born != null)
        {
            // Born, it is marked for identification.
            var fresh = born.Clone(); Identify.Birth(fresh);
            Ac(Identify.Unidentified(fresh), "t2149 a unique born in a chest starts unidentified");

            // A carried one nobody marked stays usable after the drop.
            var carried = born.Clone(); carried.m_customData = new Dictionary<string, string>(); carried.m_pickedUp = true;
            var usable = RoundTrip(carried, ref st);
            Ac(!Identify.Unidentified(usable) && usable.m_customData.ContainsKey("pt.born"), "t2149 a carried unique with no mark stays usable after the drop");
            // A locked one stays locked, an identified one identified.
            var tossed = born.Clone(); Identify.Birth(tossed); tossed.m_pickedUp = true;
            Ac(Identify.Unidentified(RoundTrip(tossed, ref st)), "t2149 a locked unique stays locked after the drop");
            // Birth marks the item, and removing pt.unid stands for identifying it.
            var freed = born.Clone(); Identify.Birth(freed); freed.m_customData.Remove("pt.unid"); freed.m_pickedUp = true;
            Ac(!Identify.Unidentified(RoundTrip(freed, ref st)), "t2149 an identified unique stays identified after the drop");
        }
        yield return ToArena(st.p);

        // 2155: the crafting anvil beside the rune-cutter's table.
        Clear(st.p);
        yield return W(0.2f);
        var f = st.p.transform.forward;
        // The table stands 1.4 m in front of the player facing back, and the anvil 3 m behind.
        var table = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"), st.p.transform.position + f * 1.4f, Quaternion.LookRotation(-f));
        var anvil = UnityEngine.Object.Instantiate(Anvil.Prefab, st.p.transform.position - f * 3f, Quaternion.LookRotation(f));
        yield return W(1f);                                // the anvil's own Awake
        var tab = table.GetComponent<CraftingStation>();
        var container = anvil.GetComponent<Container>();
        var store = container.GetComponent<Anvil.Store>();
        // Writes a stock of 100 azurite dust straight onto the anvil's ZDO.
        container.m_nview.GetZDO().Set("pt.anvil.stock.v1", "PT_AzuriteDust=100");
        // The roof and fire requirements are turned off so Interact can open the station in the
        // open arena.
        tab.m_craftRequireRoof = false; tab.m_craftRequireFire = false;
        tab.Interact(st.p, false, false);
        yield return W(0.5f);

        var inv = st.p.GetInventory();
        Ac(Anvil.AtTable(st.p), "t2155 at the table");
        Ac(Anvil.NearDust(st.p, "PT_AzuriteDust") == 100, "t2155 anvil near the table counts: " + Anvil.NearDust(st.p, "PT_AzuriteDust"));

        // With 100 dust in stock, the check expects Pay to return null for 90 and non-null for
        // 150.
        Ac(Enchants.Pay(90, 0) == null && Enchants.Pay(150, 0) != null, "t2155 enchant cost sees the anvil's dust");
        // Paying 30 should leave 100 − 30 = 70 in the anvil.
        var paid = Anvil.PayDust(st.p, inv, new List<(string, int)> { ("PT_AzuriteDust", 30) });
        Ac(paid && store.Count("PT_AzuriteDust") == 70, "t2155 enchant payment: " + store.Count("PT_AzuriteDust"));

        var dust = new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("PT_AzuriteDust").GetComponent<ItemDrop>(), m_amount = 20 };
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_resources = new[] { dust };
        // 20 of the 70 can be paid, but 200 cannot; the amount is set back to 20 for the crafting
        // step.
        Ac(st.p.HaveRequirementItems(recipe, false, 1, 1), "t2155 recipe of 20 dust can be paid from the anvil");
        dust.m_amount = 200;
        Ac(!st.p.HaveRequirementItems(recipe, false, 1, 1), "t2155 recipe of 200 dust cannot");
        dust.m_amount = 20;
        // Crafting spends the dust from the anvil as well.
        Crafting.crafting = true;
        // The flag is set only around ConsumeResources, and finally clears it even if the call
        // throws; the anvil should drop from 70 to 50.
        try { st.p.ConsumeResources(new[] { dust }, 1, -1, 1); }
        finally { Crafting.crafting = false; }
        Ac(store.Count("PT_AzuriteDust") == 50, "t2155 crafting spends the anvil's dust: " + store.Count("PT_AzuriteDust"));

        // Hiding the inventory takes the player away from the table, so the anvil should no longer
        // count.
        InventoryGui.instance.Hide();
        yield return W(0.3f);
        Ac(Anvil.NearDust(st.p, "PT_AzuriteDust") == 0, "t2155 away from the table no anvil counts");
        ZNetScene.instance.Destroy(table);
        ZNetScene.instance.Destroy(anvil);
        Clear(st.p);
        yield return W(0.1f);

        Line("  fixitems2: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
} // SelfTest
