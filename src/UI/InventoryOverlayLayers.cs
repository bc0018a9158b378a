/*
 * Keeps the split dialog and the dragged item above every other overlay canvas under the
 * inventory's root Canvas. After each InventoryGui.Update, Refresh finds the highest overriding
 * sort order among the active canvases outside those two objects. It then puts the split dialog
 * one above it and the dragged item two above it. Example: root order 0 and a highest overlay of
 * 30 give the split dialog 31 and the drag icon 32.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>
/// Окно разбиения и перетаскиваемый предмет поднимаются над самыми высокими
/// overlay-канвасами под корневым Canvas: окно разбиения получает свой Canvas
/// и GraphicRaycaster для кнопок, перетаскиваемый предмет - Canvas ещё выше.
/// </summary>
internal static class InventoryOverlayLayers
{
    /// <summary>
    /// Priority.Last runs this after other Update postfixes, so canvases they enable are counted in
    /// the same frame.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    private static class Update
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGui __instance) =>
            Refresh(__instance);
    }

    internal static void Refresh(InventoryGui gui)
    {
        if (gui == null || !InventoryGui.IsVisible())
            return;

        var split = gui.m_splitDialog != null ? gui.m_splitDialog.transform : null;
        var drag = gui.m_dragGo != null ? gui.m_dragGo.transform : null;
        var root = gui.GetComponentInParent<Canvas>()?.rootCanvas;
        if (root == null)
            return;

        var itemOrder = root.sortingOrder;
        // Canvases inside the split dialog or drag object are skipped, otherwise their own raised
        // orders would feed back and climb by one or two every frame.
        foreach (var canvas in root.GetComponentsInChildren<Canvas>(true))
            if (canvas.isActiveAndEnabled && canvas.overrideSorting &&
                (split == null || !canvas.transform.IsChildOf(split)) &&
                (drag == null || !canvas.transform.IsChildOf(drag)))
                itemOrder = Mathf.Max(itemOrder, canvas.sortingOrder);

        if (split != null && split.gameObject.activeInHierarchy)
            Raise(split.gameObject, itemOrder + 1, true);
        if (drag != null && drag.gameObject.activeInHierarchy)
            Raise(drag.gameObject, itemOrder + 2, false);
    }

    /// <summary>
    /// A nested Canvas with override sorting needs its own GraphicRaycaster to get clicks, so only
    /// the split dialog, which has buttons, gets one.
    /// </summary>
    private static void Raise(GameObject go, int order, bool clicks)
    {
        var canvas = go.GetComponent<Canvas>() ?? go.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = order;

        if (clicks && go.GetComponent<GraphicRaycaster>() == null)
            go.AddComponent<GraphicRaycaster>();
    }
}
