/*
 * Finds UI objects that sit on top of inventory grid cells and catch the mouse before the cell
 * does, and stops passive ones from doing so. A postfix on InventoryGui.Update builds a layout key
 * while the inventory is visible. When the key differs from the last scanned one, it waits 0.4 s
 * of unscaled time and then calls Scan with fix enabled. Scan raycasts the centre of each visible
 * cell through the current EventSystem and treats a topmost hit that is not the cell or the grid
 * as a blocker. It switches off raycastTarget on that object's graphics unless Interactive finds
 * input handling, and logs each blocker once.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // Сумка: ищет элементы интерфейса, которые лежат поверх ячеек сетки и перехватывают мышь.
    // Пассивным перекрытиям снимается raycastTarget; кнопки, прокрутки и подсказки не трогаются.
    public static class GridUnblock
    {
        // Ключ последней проверенной раскладки (высота сетки, число ячеек, размер экрана).
        private static int scannedKey;
        // Момент отложенной проверки после смены раскладки; -1 - не назначена.
        private static float scanAt = -1f;

        /// <summary>
        /// Reused result buffer for every raycast, cleared before each one.
        /// </summary>
        private static readonly List<RaycastResult> hits = new List<RaycastResult>();

        /// <summary>
        /// One blocked cell: the cell, the topmost object over it, whether that object takes input,
        /// and whether any of its graphics were switched off.
        /// </summary>
        public struct Blocker
        {
            public InventoryElement Cell;
            public GameObject Over;
            public bool Interactive;
            public bool Fixed;
        }

        // Луч в центр каждой видимой ячейки: верхний попавший объект, если это не сама ячейка
        // и не сетка, считается перекрытием. При fix пассивные перекрытия перестают ловить мышь.
        public static List<Blocker> Scan(InventoryGrid grid, bool fix)
        {
            List<Blocker> list = new List<Blocker>();
            UnityEngine.EventSystems.EventSystem es = EventSystem.current;
            if (es == null || grid == null) return list;
            foreach (InventoryElement cell in grid.m_elements)
            {
                if (cell == null || !cell.gameObject.activeInHierarchy) continue;
                RectTransform rt = cell.transform as RectTransform;
                if (rt == null) continue;
                Canvas canvas = cell.GetComponentInParent<Canvas>();
                if (canvas == null) continue;
                // Overlay canvases need a null camera for the world-to-screen conversion; other
                // modes use the canvas camera.
                Vector2 pos = RectTransformUtility.WorldToScreenPoint(
                    canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera,
                    rt.transform.TransformPoint(rt.rect.center));
                // Cells whose centre lies off screen cannot be hit by a pointer ray and are
                // skipped.
                if (pos.x < 0f || pos.y < 0f || pos.x > Screen.width || pos.y > Screen.height) continue;
                hits.Clear();
                es.RaycastAll(new PointerEventData(es) { position = pos }, hits);
                if (hits.Count == 0) continue;
                // RaycastAll returns hits sorted front to back, so index 0 is what a click would
                // reach.
                GameObject hit = hits[0].gameObject;
                if (hit == null || hit == cell.gameObject || hit.transform.IsChildOf(cell.transform)
                    || hit == grid.gameObject || (grid.m_gridRoot != null && hit.transform == grid.m_gridRoot)) continue;
                Blocker b = new Blocker { Cell = cell, Over = hit, Interactive = Interactive(hit) };
                if (fix && !b.Interactive)
                {
                    // Only graphics on the hit object itself are changed, not its parents or
                    // children; Fixed becomes true only if at least one of them was still catching
                    // rays.
                    Graphic[] gs = hit.GetComponents<Graphic>();
                    for (int i = 0; i < gs.Length; i++)
                        if (gs[i].raycastTarget)
                            { gs[i].raycastTarget = false; b.Fixed = true; }
                }
                list.Add(b);
                // Каждый перекрывающий объект пишется в лог один раз.
                if (logged.Add(hit.GetInstanceID()))
                    Plugin.Log?.LogInfo("[Сумка] ячейку " + grid.GetElementPos(cell)
                        + " закрывает " + PathOf(hit.transform)
                        + (b.Interactive ? " (кнопка или подсказка - оставлено как есть)"
                           : b.Fixed ? " - больше не ловит мышь" : ""));
            }
            return list;
        }
        /// <summary>
        /// Instance IDs of blockers already logged; nothing in this class clears it.
        /// </summary>
        private static readonly HashSet<int> logged = new HashSet<int>();
        /// <summary>
        /// True when the object or a parent is a Selectable or ScrollRect, or when it or an
        /// ancestor up to the first Canvas carries a tooltip or a click, down, drag-start, drop or
        /// scroll handler.
        /// </summary>
        private static bool Interactive(GameObject go)
        {
            if (go.GetComponentInParent<Selectable>() != null || go.GetComponentInParent<ScrollRect>() != null)
                return true;
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                Component[] cs = t.GetComponents<Component>();
                for (int i = 0; i < cs.Length; i++)
                {
                    if (cs[i] is UITooltip) return true;
                    if (cs[i] is IPointerClickHandler || cs[i] is IPointerDownHandler || cs[i] is IBeginDragHandler
                        || cs[i] is IDropHandler || cs[i] is IScrollHandler) return true;
                }
                // The search stops after checking the first transform that has a Canvas.
                if (t.GetComponent<Canvas>() != null) break;
            }
            return false;
        }
        /// <summary>
        /// Returns at most eight names, root-most first; deeper hierarchies lose their top levels.
        /// </summary>
        public static string PathOf(Transform t)
        {
            List<string> parts = new List<string>();
            while (t != null && parts.Count < 8) { parts.Add(t.name); t = t.parent; }
            parts.Reverse();
            return string.Join("/", parts);
        }
        // Пока открыт инвентарь: при смене раскладки сетки игрока проверка запускается через 0.4 с.
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class Watch
        {
            private static void Postfix(InventoryGui __instance)
            {
                // Closing the inventory resets both fields, so reopening it triggers a fresh scan.
                if (!InventoryGui.IsVisible()) { scanAt = -1f; scannedKey = 0; return; }
                InventoryGrid grid = __instance.m_playerGrid;
                if (grid == null || grid.m_inventory == null) return;
                // Mixes grid height, cell count and screen size; for example, height 4, 32 cells
                // and 1920×1080 give 4000 + 32 + 13440 + 14040 = 31512.
                int key = grid.m_inventory.GetHeight() * 1000 + grid.m_elements.Count
                    + Screen.width * 7 + Screen.height * 13;
                if (key == scannedKey) return;
                // The first change only starts the timer; later changes during the wait do not
                // restart it, and the scan records whatever key is current when it fires.
                if (scanAt < 0f) { scanAt = Time.unscaledTime + 0.4f; return; }
                if (Time.unscaledTime < scanAt) return;
                scannedKey = key; scanAt = -1f;
                try { Scan(grid, true); }
                catch (System.Exception e) { LogOnce.Say("[Сумка]", "проверка ячеек: " + e.Message, true); }
            }
        }
    }
}
