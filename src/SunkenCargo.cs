/*
 * Once a second, the local player's update scans item drops within 80 units, but only while the
 * player has the ShipSalvageFloat stat. Check moves each qualifying drop into a new one-slot
 * CargoCrate at the water surface, marks the crate through SalvageFloat, and then destroys the
 * drop. A drop qualifies only if this client owns it, it has no Floating component, it lies at
 * least one unit under the water, and the water there is at least three units deep. Fish count
 * only once they have been picked up.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Drops that sank into deep water come back up: the item is packed into a crate at the surface.
    /// </summary>
    public static class SunkenCargo
    {
        const float Sunk = 1f;
        const float Deep = 3f;
        const float Range = 80f;
        static float tick;
        static bool Has => Progress.Current?.Stats?.Has(Stat.ShipSalvageFloat) == true;

        static void Check(ItemDrop d)
        {
            if (d == null || d.m_itemData == null || d.m_nview == null || !d.m_nview.IsValid() || !d.m_nview.IsOwner()) return;
            if (d.GetComponent<Floating>() != null) return;
            if (d.GetComponent<Fish>() != null && !d.m_itemData.m_pickedUp) return;
            Vector3 p = d.transform.position;
            float wl = Floating.GetLiquidLevel(p, 1f, LiquidType.Water);
            // A level below -1000 is taken as no water reading, so the world's global water level
            // is used instead.
            if (wl < -1000f) wl = ZoneSystem.instance.m_waterLevel;
            // With the water at 30, a drop at y 29.5 is kept, because it must be at or below 29.
            if (p.y > wl - Sunk) return;
            // With the water at 30 over ground at 28, the depth is 2, which is less than 3, so the
            // drop stays where it is.
            if (wl - ZoneSystem.instance.GetGroundHeight(p) < Deep) return;
            var prefab = ZNetScene.instance.GetPrefab("CargoCrate");
            if (prefab == null) return;
            var at = new Vector3(p.x, wl, p.z);
            var crate = Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Container>();
            if (crate == null) return;
            crate.m_width = 1;
            crate.m_height = 1;
            crate.GetInventory().m_width = 1;
            crate.GetInventory().m_height = 1;
            var item = d.m_itemData.Clone();
            // If the item cannot be added, the crate is removed and the drop is left untouched.
            if (!crate.GetInventory().AddItem(item)) { Object.Destroy(crate.gameObject); return; }
            crate.Save();
            SalvageFloat.MarkSunk(crate, at);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("ui.cargo.floated", "{0} sank and floated up in a crate"), Localization.instance.Localize(item.m_shared.m_name)));
            d.m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(d.gameObject);
        }

        static readonly List<ItemDrop> buf = new List<ItemDrop>();

        [HarmonyPatch(typeof(Player), "Update")]
        static class Player_Update
        {
            static void Postfix(Player __instance)
            {
                // The tick is shared, so this runs at most once per second.
                if (__instance != Player.m_localPlayer || Time.time < tick) return;
                tick = Time.time + 1f;
                if (!Has || ZNetScene.instance == null || ZoneSystem.instance == null) return;
                // The list is reused to avoid a new list on each scan.
                foreach (var d in Registry.Near<ItemDrop>(Registry.Drops, buf, __instance.transform.position, Range)) Check(d);
            }
        }
    }
}
