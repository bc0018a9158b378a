/*
 * Teaches the smelter to turn each active alloy's ore into the alloy and keeps retired ore out of
 * its work. Conversions are added to the smelter prefab once the scene wakes, and to each smelter
 * that wakes after the item database is up. Before each update, and when the smelter is emptied,
 * the owner pulls retired ore out of the queue, drops it at the output point and closes the gaps.
 * A spawn for a retired ore drops the item of its alloy entry instead.
 */
namespace PassiveTree.RunicCraft;

using PassiveTree;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

// Every alloy smelts from its ore in the vanilla smelter, and retired ores are given
// back instead of being smelted.
public static class Smelting
{
    private const string Station = "smelter";

    // Called when the scene comes up: the smelter prefab lives in ZNetScene.
    public static void Wire()
    {
        var odb = ObjectDB.instance;
        var scene = ZNetScene.instance;
        if (odb == null || scene == null) return;
        var prefab = scene.GetPrefab(Station);
        var furnace = prefab?.GetComponent<Smelter>();
        if (furnace == null) return;
        Add(furnace, odb);
    }

    private static void Add(Smelter s, ObjectDB odb)
    {
        s.m_conversion ??= new List<Smelter.ItemConversion>();
        foreach (var a in Defs.ActiveAlloys)
        {
            var from = odb.GetItemPrefab(a.Ore)?.GetComponent<ItemDrop>();
            var to = odb.GetItemPrefab(a.Id)?.GetComponent<ItemDrop>();
            if (from == null || to == null) continue;
            // An ore that already has a conversion keeps it, so repeated wiring adds no
            // duplicates.
            if (!s.m_conversion.Exists(c => c?.m_from == from))
                s.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
        }
    }

    // Retired ore queued in a smelter is dropped back as an item, and the rest of the
    // queue closes up behind it. Only the owner touches the queue.
    private static void EjectRetiredOre(Smelter furnace)
    {
        var nv = furnace.m_nview;
        if (Utils.GetPrefabName(furnace.gameObject) != Station || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        var z = nv.GetZDO();
        var n = furnace.GetQueueSize();
        var kept = 0;
        // Compacts the queue in place: with copper, a retired ore and tin in slots 0 to 2, the
        // retired ore is dropped, tin moves to slot 1 with its work entry, slot 2 is cleared and
        // the queued count becomes 2. A retired ore that cannot be dropped stays queued.
        for (var k = 0; k < n; k++)
        {
            var item = z.GetString("item" + k);
            if (Defs.RetiredMaterial(item) && DropSaved(furnace, item, 1))
            {
                // The ore at the front was being baked; the timer starts over.
                if (k == 0) furnace.SetBakeTimer(0f);
                continue;
            }
            if (kept != k) { z.Set("item" + kept, item); z.Set("pt.work.queue." + kept, z.GetLong("pt.work.queue." + k)); }
            kept++;
        }
        if (kept == n) return;
        // Only when something was removed are the freed tail slots cleared and the count written.
        for (var k = kept; k < n; k++) { z.Set("item" + k, ""); z.Set("pt.work.queue." + k, 0L); }
        z.Set(ZDOVars.s_queued, kept);
    }

    private static bool DropSaved(Smelter furnace, string id, int amount)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(id);
        // Returns false when nothing could be dropped, so the caller leaves the ore where it was.
        if (prefab == null || furnace.m_outputPoint == null) return false;
        var tr = furnace.m_outputPoint;
        var go = UnityEngine.Object.Instantiate(prefab, tr.position, tr.rotation);
        var item = go.GetComponent<ItemDrop>();
        item.m_itemData.m_stack = amount;
        var cheated = furnace.m_nview.GetZDO();
        // The dropped item takes the smelter's cheated state unless cheat checks are bypassed.
        var wasCheated = (cheated.GetBool(ZDOVars.s_cheatedQueued) || CheatUtils.IsCheated(cheated))
            && !PlayerProfile.s_bypassCheatChecks;
        ItemDrop.OnCreateNew(item, wasCheated);
        return true;
    }

    // Retired ore is cleared from the queue before the smelter works on it.
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
    private static class SavedQueue
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Smelter __instance) => EjectRetiredOre(__instance);
    }

    // Emptying the smelter gives retired ore back as well.
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.DropAllItems))]
    private static class DestroyQueue
    {
        private static void Prefix(Smelter __instance) => EjectRetiredOre(__instance);
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.Spawn))]
    private static class SavedOutput
    {
        private static bool Prefix(Smelter __instance, string ore, int stack)
        {
            if (!Defs.RetiredMaterial(ore)) return true;
            var a = Defs.ByOre(ore);
            // Returning false skips the original spawn; the original runs when the ore has no
            // alloy entry or the drop failed.
            return a == null || !DropSaved(__instance, a.Id, stack);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class Scene
    {
        // Runs late, after other patches have set up the scene.
        [HarmonyPriority(Priority.Low)]
        private static void Postfix() => Wire();
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.Awake))]
    private static class Instance
    {
        // Smelters that wake once the item database is up get the alloys too.
        private static void Postfix(Smelter __instance)
        {
            if (ObjectDB.instance == null || __instance == null) return;
            // Only the vanilla smelter prefab gets the conversions.
            if (Utils.GetPrefabName(__instance.gameObject) != Station) return;
            Add(__instance, ObjectDB.instance);
        }
    }
}
