using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // The player's panel grows by the extra rows shown; the crafting and container panels move down with it.
    internal static class InventoryRowsPanel
    {
        /// <summary>
        /// Original sizes and positions are captured once per InventoryGui panel instance, so
        /// repeated growth is always applied from the base and never stacks.
        /// </summary>
        static RectTransform player, crafting, container;
        static Vector2 playerSize, playerPos, craftingPos, containerPos;
        static int shown = -1;

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        static class Gui_Update
        {
            static void Postfix(InventoryGui __instance)
            {
                if (!InventoryGui.IsVisible()) return;
                int rows = TradeMechanics.OwnShownRows;
                // This runs every frame, but layout changes only when the row count or the panel
                // instance changes.
                if (rows == shown && player == __instance.m_player) return;

                if (player != __instance.m_player)
                {
                    player = __instance.m_player;
                    crafting = __instance.m_crafting;
                    container = __instance.m_container;
                    // shown is not updated here, so the layout is tried again on the next frame
                    // once a panel exists.
                    if (player == null) return;
                    playerSize = player.sizeDelta;
                    playerPos = player.anchoredPosition;
                    craftingPos = crafting != null ? crafting.anchoredPosition : Vector2.zero;
                    containerPos = container != null ? container.anchoredPosition : Vector2.zero;
                }
                shown = rows;

                // 70 is the fallback row height used when no grid exists to supply m_elementSpace.
                float space = __instance.m_playerGrid != null ? __instance.m_playerGrid.m_elementSpace : 70f;
                float grow = rows * space;
                player.sizeDelta = playerSize + new Vector2(0f, grow);
                // The panel sits on InventoryGui's top edge: keep that edge fixed as it grows downwards.
                player.anchoredPosition = playerPos - new Vector2(0f, grow * (1f - player.pivot.y));

                // The crafting panel sits under the player panel: move it down by the full growth.
                if (crafting != null) crafting.anchoredPosition = craftingPos - new Vector2(0f, grow);
                // The container panel moves down by the full growth as well.
                if (container != null) container.anchoredPosition = containerPos - new Vector2(0f, grow);
            }
        }
    }
}
