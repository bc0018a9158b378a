using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Lets the local player place blood-challenge runes on offering bowls whose boss prefab is a
    /// boss, up to 5, keeping the count as an int in the bowl's network object. Using a rune adds
    /// one, and pressing Block while hovering returns them all. The hover text shows the count and
    /// controls, and Spend hands the count over and zeroes it. Each write claims ownership of the
    /// network object first.
    /// </summary>
    public static class BossAltarBlood
    {
        private static int Key { get { return MonolithBoss.Altar.Stand.BloodKey; } }

        public static int Max { get { return 5; } }

        public static bool Summons(OfferingBowl b)
        {
            // Only bowls whose boss prefab has a Character flagged as boss qualify; the patches
            // below leave every other bowl alone.
            var main = b != null && b.m_bossPrefab != null ? b.m_bossPrefab.GetComponent<Character>() : null;
            return main != null && main.m_boss;
        }

        private static ZNetView View(OfferingBowl b)
        {
            var v = b != null ? b.GetComponentInParent<ZNetView>() : null;
            return v != null && v.IsValid() ? v : null;
        }

        public static int Count(OfferingBowl b)
        {
            var v = Summons(b) ? View(b) : null;
            // 0 for non-boss bowls and for bowls without a valid network view.
            return v != null ? v.GetZDO().GetInt(Key, 0) : 0;
        }

        private static void Set(OfferingBowl b, int n)
        {
            var v = View(b);
            if (v == null) return;
            if (!v.IsOwner()) v.ClaimOwnership();
            v.GetZDO().Set(Key, Mathf.Clamp(n, 0, Max));
        }

        public static OfferingBowl Hovered(Player p)
        {
            var hovered = p != null ? p.GetHoverObject() : null;
            var b = hovered != null ? hovered.GetComponentInParent<OfferingBowl>() : null;
            return Summons(b) ? b : null;
        }

        private static ItemDrop Item(string id)
        {
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>() : null;
        }

        private static string NameOf(string id)
        {
            var d = Item(id);
            return d != null ? d.m_itemData.m_shared.m_name : id;
        }

        private static void Give(Player p, int n)
        {
            var prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("PT_RuneOfBloodChallenge")
                : null;
            if (prefab == null || n <= 0) return;

            // When the inventory can't take them, a clone of the rune's data is dropped as one
            // stack just above the player.
            if (p.GetInventory().AddItem(prefab, n)) return;

            var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = prefab;
            ItemDrop.DropItem(data, n, p.transform.position + Vector3.up, Quaternion.identity);
        }

        private static void Fx(Vector3 at)
        {
            var fx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_offering") : null;
            if (fx == null) return;
            UnityEngine.Object.Instantiate(fx, at, Quaternion.identity).transform.localScale *= 0.5f;
        }

        /// <summary>
        /// Returns the stored count and zeroes it. It returns 0 without writing when the bowl holds
        /// none or has no valid view.
        /// </summary>
        internal static int Spend(OfferingBowl b)
        {
            var n = Count(b);
            if (n <= 0) return 0;
            var v = View(b);
            if (v == null) return 0;
            if (!v.IsOwner()) v.ClaimOwnership();
            v.GetZDO().Set(Key, 0);
            return n;
        }

        [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.UseItem))]
        private static class Put
        {
            /// <summary>
            /// Runs first, so a blood rune never reaches the game's offering logic. Setting the
            /// result to true and returning false reports the item as used. A full altar shows a
            /// message and keeps the rune.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                var p = user as Player;
                if (p == null || p != Player.m_localPlayer) return true;
                if (item?.m_dropPrefab == null || item.m_dropPrefab.name != "PT_RuneOfBloodChallenge") return true;
                if (!Summons(__instance) || View(__instance) == null) return true;

                __result = true;
                var n = Count(__instance);
                if (n >= Max)
                {
                    p.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("summon-altar.blood-full", "The altar holds {0} blood runes - no more"), Max), 0);
                    return false;
                }

                p.GetInventory().RemoveOneItem(item);
                Set(__instance, n + 1);
                Fx(__instance.transform.position + Vector3.up * 1.2f);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Take
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Either the keyboard or the gamepad block button takes the runes back.
                if (!ZInput.GetButtonDown("Block") && !ZInput.GetButtonDown("JoyBlock")) return;

                var b = Hovered(__instance);
                // With nothing or a non-boss bowl hovered, Hovered gives null and Count returns 0,
                // so nothing happens.
                var n = Count(b);
                if (n <= 0) return;

                // The count is zeroed before the runes are handed out, so e.g. 3 stored runes come
                // back as 3 items and the altar shows none.
                Set(b, 0);
                Give(__instance, n);
            }
        }

        [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.GetHoverText))]
        private static class Hover
        {
            private static void Postfix(OfferingBowl __instance, ref string __result)
            {
                if (!Summons(__instance) || View(__instance) == null) return;

                var n = Count(__instance);
                var s = new System.Text.StringBuilder();
                // Shown only when runes are stored: the rune's name, the count out of Max and a +n
                // star tag.
                if (n > 0)
                    s.Append("\n<color=#FF6B6B>").Append(NameOf("PT_RuneOfBloodChallenge")).Append("</color>  ")
                     .Append(n).Append("/").Append(Max).Append(" <color=#FF6B6B>+").Append(n).Append("★</color>");
                s.Append("\n[<color=yellow><b>1-8</b></color>] ")
                 .Append(L.Id("boss-altar.blood-put", "Put one blood rune from the hotbar"));
                if (n > 0)
                    s.Append("\n[<color=yellow><b>$KEY_Block</b></color>] ")
                     .Append(L.Id("summon-altar.blood-take", "Take the blood runes back"));
                // The built lines go through Localize before being appended to the game's own
                // hover text.
                __result += Localization.instance.Localize(s.ToString());
            }
        }
    }
}
