using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gear
{
    /// <summary>
    /// The look system: a rune lets worn gear take another look while it keeps its stats.
    /// </summary>
    internal static class Transmog
    {
        public const string RunePrefab = "PT_RuneOfGuise";

        /// <summary>The rune's own name, read off its prefab. Falls back to the token
        /// before ObjectDB exists.</summary>
        public static string RuneName
        {
            get
            {
                var r = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(RunePrefab) : null;
                // Before ObjectDB exists, or without the prefab, the localisation token is
                // returned instead of a resolved name.
                return r ? r.GetComponent<ItemDrop>().m_itemData.m_shared.m_name
                    : "$item_pt_runeofguise";
            }
        }
    }

    /// <summary>
    /// A small violet rune at the corner of an inventory slot holding an item with a
    /// changed look.
    /// </summary>
    internal static class TransmogBadge
    {
        private static readonly Color Violet = new Color(0.78f, 0.45f, 1f, 1f);
        private static Sprite sprite;

        /// <summary>
        /// A look counts as changed only when this custom data key is present; its value is not
        /// read.
        /// </summary>
        public static bool Transmogged(ItemDrop.ItemData item)
            => item != null && item.m_customData != null
               && item.m_customData.ContainsKey("selnotix.equipment.v1.look");

        public static void Sync(InventoryElement element, ItemDrop.ItemData item)
        {
            if (!element || !element.m_icon) return;
            // The badge is a sibling of the icon, drawn last.
            var host = element.m_icon.rectTransform.parent;
            // The badge is found by name, so one is built per slot and reused on later syncs.
            var got = host.Find("Transmog badge");
            if (!Transmogged(item)) { if (got) got.gameObject.SetActive(false); return; }

            if (!got)
            {
                if (!sprite) sprite = SlotArt.Built("PassiveTree.item." + Transmog.RunePrefab + ".png");
                var img = new GameObject("Transmog badge", typeof(RectTransform)).AddComponent<Image>();
                var rt = img.rectTransform;
                rt.SetParent(host, false);
                // Anchored and pivoted at the top-right corner, set 3 px in from both edges.
                rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(1f, 1f);
                rt.anchoredPosition = new Vector2(-3f, -3f);
                rt.sizeDelta = new Vector2(16f, 16f);
                img.sprite = sprite;
                img.preserveAspect = true;
                img.raycastTarget = false;
                img.color = Violet;
                got = rt;
            }
            // Moved to last each sync so it stays drawn above the icon and other siblings.
            got.SetAsLastSibling();
            got.gameObject.SetActive(true);
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class Grid
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(InventoryGrid __instance)
            {
                var inv = __instance.m_inventory;
                if (!Module.On || inv == null || __instance.m_elements == null) return;

                int w = inv.GetWidth();
                // First clear, then paint.
                foreach (var e in __instance.m_elements)
                    if (e) Sync(e, null);
                if (w <= 0) return;
                foreach (var it in inv.GetAllItems())
                    if (Transmogged(it))
                    {
                        // Grid position maps to the element list row by row; with width 8, (x 2, y
                        // 1) is element 10.
                        int i = it.m_gridPos.y * w + it.m_gridPos.x;
                        // Positions outside the element list are skipped.
                        if (i >= 0 && i < __instance.m_elements.Count)
                            Sync(__instance.m_elements[i], it);
                    }
            }
        }
    }

    /// <summary>
    /// Crafting an upgrade destroys the item and builds a new one in its place, so worn
    /// gear came off. Remember where it sat and put it back once the craft has landed.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class UpgradeKeepsWorn
    {
        /// <summary>
        /// The private upgrade field is read through a cached field ref.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> upgrade =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        private struct Worn { public bool Was; public Vector2i Pos; public string Prefab; }

        private static void Prefix(InventoryGui __instance, Player player, out Worn __state)
        {
            // A default state has Was false, so Postfix does nothing unless Prefix recorded worn
            // gear.
            __state = default;
            var item = upgrade(__instance);
            if (!Module.On || player == null || player != Player.m_localPlayer || item == null
                || !player.IsItemEquiped(item)) return;
            // The grid position and prefab name are kept, since the item object itself is replaced
            // by the craft.
            __state = new Worn { Was = true, Pos = item.m_gridPos, Prefab = State.Prefab(item) };
        }

        private static void Postfix(Player player, Worn __state)
        {
            if (!__state.Was || player == null) return;
            var now = player.GetInventory().GetItemAt(__state.Pos.x, __state.Pos.y);
            // The slot must now hold the same prefab and be unworn; anything else means the craft
            // did not land there.
            if (now == null || State.Prefab(now) != __state.Prefab || player.IsItemEquiped(now)) return;
            // Equip effects are suppressed so putting the gear back on plays no sound or
            // animation.
            player.EquipItem(now, triggerEquipEffects: false);
            Module.Log("Upgraded " + __state.Prefab + " is worn again");
        }
    }
}
