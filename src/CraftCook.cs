using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PassiveTree {

/// <summary>
/// The fire ceremony. Cooking is the one place in the game where you stand and wait, so it is
/// where it makes sense to act faster, cook twice at once, and be told when to come back. All of
/// it is an acceleration of what the vanilla station does anyway.
/// </summary>
public static class CraftCook
{
    /// <summary>
    /// Null when no progress is loaded, so every perk check below reads as not held rather than
    /// throwing.
    /// </summary>
    private static StatSet S => Progress.Current?.Stats;
    private static bool Has(Stat s) => S?.Has(s) ?? false;

    /// <summary>
    /// The stations that have been switched on this session, kept rather than sought. FindObjectsOfType
    /// once touched every object in the scene; the rest take the same approach.
    /// </summary>
    internal static readonly List<CookingStation> Stations = new List<CookingStation>();
    /// <summary>
    /// Scratch list handed to Registry.Live so the per-frame sweep does not allocate.
    /// </summary>
    private static readonly List<CookingStation> buf = new List<CookingStation>();
    /// <summary>
    /// Starting threshold passed to ObjectIndexMaintenance.Add by reference, and restored to the
    /// same value when the scene is destroyed.
    /// </summary>
    private static int due = 512;

    /// <summary>
    /// Items sent to the station but not yet back in its ZDO. Four in, two onions taken, one stew
    /// out, read off that at once, is a stack of thirteen that was never there. A few seconds is
    /// well past the round-trip and far short of anyone noticing a standing order is wrong.
    /// </summary>
    private static readonly ConditionalWeakTable<CookingStation, StrongBox<Sent>> sent = new ConditionalWeakTable<CookingStation, StrongBox<Sent>>();

    /// <summary>
    /// N is how many placements are in flight, FilledAtSend the filled-slot count when the first of
    /// them went out, and Until the Time.time after which the record is ignored.
    /// </summary>
    private struct Sent { public int N; public int FilledAtSend; public float Until; }

    private static int FreeSlots(CookingStation c)
    {
        var zdo = c.m_nview?.GetZDO();
        if (zdo == null) return 0;
        int n = 0;
        for (int i = 0; i < c.m_slots.Length; i++)
            if (zdo.GetString("slot" + i, "") == "") n++;
        // Placements already sent are treated as occupying slots. With four empty slots and one
        // pending, this gives three.
        return Mathf.Max(0, n - Pending(c));
    }

    private static int Filled(CookingStation c)
    {
        var zdo = c.m_nview?.GetZDO();
        if (zdo == null) return 0;
        int n = 0;
        for (int i = 0; i < c.m_slots.Length; i++)
            if (zdo.GetString("slot" + i, "") != "") n++;
        return n;
    }

    /// <summary>Anything we sent that has not shown up yet, after subtracting whatever already did.</summary>
    internal static int Pending(CookingStation c)
    {
        // The owner writes the ZDO directly, so nothing is ever in flight for it and it always has
        // zero pending.
        if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.IsOwner()) return 0;
        if (!sent.TryGetValue(c, out var box) || Time.time > box.Value.Until) return 0;
        // Slots filled since the send count against what was sent. With 3 sent, 2 filled then and
        // 4 filled now, 3 - (4 - 2) leaves 1 pending; the outer Max keeps an emptied station from
        // going negative.
        return Mathf.Max(0, box.Value.N - Mathf.Max(0, Filled(c) - box.Value.FilledAtSend));
    }

    /// <summary>Called from wherever a request for food actually goes out.</summary>
    internal static void Sending(CookingStation c)
    {
        if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.IsOwner()) return;
        var box = sent.GetOrCreateValue(c);
        int alreadyOut = Pending(c);
        // While earlier sends are still out, the original baseline is kept, so new arrivals are
        // not measured from a count that already includes some of them.
        box.Value = new Sent { N = alreadyOut + 1, FilledAtSend = alreadyOut > 0 ? box.Value.FilledAtSend : Filled(c), Until = Time.time + 3f };
    }

    private static bool ReadyIn(ZDO zdo, int slots, long me)
    {
        // A station credited to someone else never rings for this player.
        if (zdo == null || Credit.Id(zdo) != me) return false;
        for (int i = 0; i < slots; i++)
            if (zdo.GetString("slot" + i, "") != "" && zdo.GetInt("slotstatus" + i, 0) == (int)CookingStation.Status.Done)
                return true;
        return false;
    }

    internal struct Bell { public Vector3 Pos; public string Prefab; public int Slots; }

    /// <summary>What has crossed the line since we last looked.</summary>
    internal static IEnumerable<KeyValuePair<ZDOID, Bell>> Ready(Player p)
    {
        long me = p.GetPlayerID();
        foreach (var c in Registry.Live(Stations, buf))
        {
            if (c.m_nview == null || !c.m_nview.IsValid()) continue;
            var zdo = c.m_nview.GetZDO();
            // A station that is no longer ready loses its entry, so the bell can ring again the
            // next time it finishes.
            if (!ReadyIn(zdo, c.m_slots.Length, me)) { bells.Remove(zdo.m_uid); continue; }
            // Rings once per station per ready spell, not every frame.
            if (bells.ContainsKey(zdo.m_uid)) continue;
            bells[zdo.m_uid] = new Bell { Pos = c.transform.position, Prefab = Utils.GetPrefabName(c.gameObject), Slots = c.m_slots.Length };
            c.m_doneEffect.Create(p.transform.position, Quaternion.identity, null, 1f, -1);
            p.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(string.Format(L.Id("ui.cook.bell", "Food is ready: {0}"), c.m_name)));
        }
        bellBuf.Clear();
        bellBuf.AddRange(bells.Keys);
        // Iterates a copy of the keys because entries are removed inside the loop, which would
        // break enumeration of the dictionary itself.
        foreach (var id in bellBuf)
        {
            // This covers stations that have left the live list but whose ZDO is still known.
            // Entries whose ZDO cannot be found stay in the dictionary.
            var zdo = ZDOMan.instance?.GetZDO(id);
            if (zdo != null && !ReadyIn(zdo, bells[id].Slots, me)) bells.Remove(id);
        }
        return bells;
    }

    private static readonly Dictionary<ZDOID, Bell> bells = ZdoSession.Forget(new Dictionary<ZDOID, Bell>());
    private static readonly List<ZDOID> bellBuf = ZdoSession.Forget(new List<ZDOID>());

    // ---- The station: swift, several at once, a bell -------------------------------------------------

    /// <summary>Record a station as it comes to life, so the whole-world sweep above is never needed.</summary>
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Awake))]
    private static class Station_Awake
    {
        private static void Postfix(CookingStation __instance)
        {
            // Awake can run more than once for the same instance, and the list must not hold
            // duplicates.
            if (Stations.Contains(__instance)) return;
            ObjectIndexMaintenance.Add(Stations, ref due, __instance, c => c == null);
        }
    }

    /// <summary>Several dishes cooking at once.</summary>
    [HarmonyPatch(typeof(CookingStation), "GetFreeSlot")]
    private static class Station_FreeSlot
    {
        private static void Postfix(CookingStation __instance, ref int __result)
        {
            if (__result < 0) return;
            int q = Pending(__instance);
            if (q <= 0) return;

            // Count free slots the long way and empty the final queued one: AddItem takes the first
            // free slot it is handed, and an earlier dish in the same tick must still be waited for.
            int free = 0;
            var zdo = __instance.m_nview.GetZDO();
            for (int i = 0; i < __instance.m_slots.Length; i++)
                if (zdo.GetString("slot" + i, "") == "") free++;
            // When the empty slots are no more than the queued sends, every one of them is spoken
            // for. For example, two empty slots with two pending reports none free.
            if (free <= q) __result = -1;
        }
    }

    /// <summary>
    /// Known from outside, where it is always true. Nothing is told that a placement went ahead,
    /// so the sending has to be noticed the one place that does know. The count is the honest
    /// question: CookItem also refuses what is already out or off the spit.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.CookItem))]
    private static class Station_CookItem_Sent
    {
        private static void Prefix(Humanoid user, ItemDrop.ItemData item, out int __state)
            => __state = user != null && item?.m_shared != null ? user.GetInventory().CountItems(item.m_shared.m_name) : -1;

        [HarmonyPriority(Priority.High)]
        private static void Postfix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, bool __result, int __state)
        {
            if (!__result || user != Player.m_localPlayer || __state < 0 || item?.m_shared == null) return;
            // Only a real drop in the stack counts as a send. A true result alone does not prove
            // that an item left the inventory.
            if (user.GetInventory().CountItems(item.m_shared.m_name) < __state) Sending(__instance);
        }
    }

    /// <summary>
    /// The extra dishes go through the station's own placement, not its slots: any one of several can
    /// run out while the rest go on, and each is a complete successful placement. Counting spare slots
    /// instead tripped vanilla's own rejection when the stock ran out midway, refunding one already put in.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.CookItem))]
    private static class Station_CookItem
    {
        /// <summary>
        /// Read before the vanilla placement, so it includes the slot that placement is about to
        /// take.
        /// </summary>
        private static void Prefix(CookingStation __instance, out int __state)
            => __state = FreeSlots(__instance);

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, bool __result, int __state)
        {
            if (!__result || user != Player.m_localPlayer || !Has(Stat.BatchCook) || item?.m_dropPrefab == null) return;
            var station = __instance;
            var inv = user.GetInventory();
            // One of the free slots went to the vanilla placement, so __state - 1 extras are
            // tried. Zero or one free slot means no extras.
            for (int extra = __state - 1; extra > 0; extra--)
            {
                var next = inv.GetItem(item.m_shared.m_name);
                // When the same kind runs out or is not allowed here, the station falls back to
                // any other cookable item in the inventory.
                if (next == null || !station.IsItemAllowed(next)) next = station.FindCookableItem(inv);
                // Stops at the first item that cannot be removed, so an RPC is never sent without
                // taking something from the inventory.
                if (next?.m_dropPrefab == null || !inv.RemoveOneItem(next)) break;
                // Exactly what the user's own placement sends: the drop prefab's name, not the item's.
                // Rebuilding from m_shared.m_name asked the station for a dish it does not serve, so the
                // first placement of a new kind sat unanswered until something else moved.
                station.m_nview.InvokeRPC("RPC_AddItem", next.m_dropPrefab.name, next.m_cheated);
                Sending(station);
            }
        }
    }

    /// <summary>A cauldron holds twice as much per lighting.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    private static class Gui_DoCrafting
    {
        private struct Pot { public bool On; public bool Multi; public int Amount; }

        [HarmonyPriority(Priority.First)]
        private static void Prefix(InventoryGui __instance, Player player, out Pot __state)
        {
            __state = new Pot { Multi = __instance.m_multiCrafting, Amount = __instance.m_multiCraftAmount };
            var station = player != null ? player.GetCurrentCraftingStation() : null;
            if (player != Player.m_localPlayer || station == null || station.m_name != "$piece_cauldron" || !Has(Stat.DoublePot)) return;
            // The same recipe only, and only when the larger amount can actually be covered.
            if (__instance.m_craftRecipe == null || __instance.m_craftUpgradeItem != null) return;
            // Doubles whatever the player asked for. A multi-craft of 5 becomes 10, and a single
            // craft becomes 2.
            int want = (__instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1) * 2;
            // If the doubled amount cannot be paid for, the request goes ahead unchanged as a
            // normal craft.
            if (!player.HaveRequirements(__instance.m_craftRecipe, discover: false, 1, want)) return;
            __state.On = true;
            __instance.m_multiCrafting = true;
            __instance.m_multiCraftAmount = want;
        }

        /// <summary>
        /// A finalizer rather than a postfix, so the player's own multi-craft settings come back
        /// even if DoCrafting throws.
        /// </summary>
        private static void Finalizer(InventoryGui __instance, Pot __state)
        {
            if (!__state.On) return;
            __instance.m_multiCrafting = __state.Multi;
            __instance.m_multiCraftAmount = __state.Amount;
        }
    }

    // The list is gone for the same reason the halls' was: a leave did not give it back, so the
    // next world opened on last world's hearths. Every Awake re-adds what is loaded.
    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    private static class Exit
    {
        private static void Prefix()
        {
            Stations.Clear();
            bells.Clear();
            // Reset along with the list so the next world starts from the same threshold as the
            // first.
            due = 512;
        }
    }
}
}
