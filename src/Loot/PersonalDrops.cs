/*
 * Tags an item with the player ID of its one owner and drops it into the world, then gates pickup
 * and hover text on that tag. Drop writes the tag and Owner reads it. The Pickup patch refuses
 * pickup by anyone but the owner and strips the tag once the local player holds the item. The
 * Hover patch adds a note for everyone else.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot;

/// <summary>
/// An item dropped for one player: everyone sees it and its hover text, only that
/// player's hand picks it out.
/// </summary>
public static class PersonalDrops
{
    /// <summary>
    /// The key in the item's custom data. Its value is the owner's player ID as decimal text.
    /// </summary>
    public const string Key = "pt.loot.for";

    public static ItemDrop Drop(ItemDrop.ItemData it, Player forWhom, Vector3 at)
    {
        // Returns null and drops nothing when either argument is null.
        if (it == null || forWhom == null) return null;
        if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
        it.m_customData[Key] = forWhom.GetPlayerID().ToString();
        // Drops the whole stack, turned to a random angle about the vertical axis.
        return ItemDrop.DropItem(it, it.m_stack, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
    }

    /// <summary>PlayerID, or 0 for an ordinary drop.</summary>
    public static long Owner(ItemDrop.ItemData it)
    {
        if (it?.m_customData == null) return 0L;
        // A missing or unparsable tag reads as 0, which marks an ordinary drop that anyone may
        // take.
        return it.m_customData.TryGetValue(Key, out var s) && long.TryParse(s, out var id) ? id : 0L;
    }

    private static bool Foreign(ItemDrop.ItemData it)
    {
        var owner = Owner(it);
        var me = Player.m_localPlayer;
        // False when there is no local player, so the hover text stays unmarked then.
        return owner != 0L && me != null && owner != me.GetPlayerID();
    }

    private static string ForeignLine =>
        L.Id("loot.personal.foreign", "This was left for another player");

    /// <summary>The receiving end: a foreign drop is not your pickup.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    private static class Pickup
    {
        /// <summary>
        /// The unscaled time before which no further warning is shown.
        /// </summary>
        private static float told;

        [HarmonyPriority(HarmonyLib.Priority.First)]
        private static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
        {
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            var it = drop?.m_itemData;
            var owner = Loot.PersonalDrops.Owner(it);
            if (owner == 0L) return true;
            var p = __instance as Player;
            // Refused unless the picker is the local player and is also the owner, so other
            // humanoids and remote players are refused too.
            if (p == null || p != Player.m_localPlayer || owner != p.GetPlayerID())
            {
                // rare: two Picked can reach one frame, and nobody should be told twice
                if (__instance == (Character)Player.m_localPlayer && Time.unscaledTime > told)
                {
                    // Holds the next warning back for two seconds.
                    told = Time.unscaledTime + 2f;
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loot.PersonalDrops.ForeignLine);
                }
                // Returning false skips the original Pickup and reports that nothing was picked
                // up.
                __result = false;
                return false;
            }
            return true;
        }

        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (!__result || !(__instance is Player p) || p != Player.m_localPlayer) return;
            // Clears the tag from every inventory item, not just the one taken, so a held item
            // carries no owner and becomes ordinary if dropped later.
            foreach (var it in p.GetInventory().GetAllItems()) it.m_customData?.Remove(Key);
        }
    }

    /// <summary>Marks a drop left for another player in its hover text.</summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
    private static class Hover
    {
        private static void Postfix(ItemDrop __instance, ref string __result)
        {
            // Only players who are not the owner see the extra grey line; the owner and untagged
            // items keep the plain text.
            if (__instance != null && Loot.PersonalDrops.Foreign(__instance.m_itemData))
                __result = __result + "\n<color=#a49c8c>" + Loot.PersonalDrops.ForeignLine + "</color>";
        }
    }
}
