/*
 * Adds a toggle button beside the craft button and a persistent view object that draws a sphere of
 * a crafting station's reach and tints up to 24 containers inside it. Each frame the view picks
 * its centre and reach from one of three stations, in order of priority: a station being placed, a
 * station hovered while Shift is held, or, when the toggle is on, the station of the selected
 * recipe. The button's Watch component polls four times a second to keep the button's visibility
 * matched to ChestRadius.Taken and to refresh its label. The view clears everything when Taken is
 * false. It is created when the local player spawns or on the first click, and it is destroyed,
 * with the toggle switched off, when ZNetScene is destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PassiveTree;

// A sphere of the build reach over a crafting station. The containers inside it are
// tinted, and a light ring sits under each of them. It is shown over a station that is
// being placed, over a hovered station while Shift is held, and, while the button is on,
// over the station of the selected recipe.
public static class ChestRadiusButton
{
    static UnityEngine.UI.Button button;
    static TMP_Text label;

    public static void Ensure(InventoryGui gui)
    {
        // Show runs every time the inventory opens, so the button is built only once; a destroyed
        // Unity button compares equal to null, and then it is rebuilt.
        if (button != null && button.gameObject != null) return;
        var craft = gui != null ? gui.m_craftButton : null;
        if (craft == null) return;
        var anchor = craft.GetComponent<RectTransform>();
        if (anchor == null) return;
        // Placed to the left of the craft button, in the same parent and with its pivot.
        var parent = anchor.parent;
        string text = Text();
        var anchorMin = anchor.anchorMin;
        // Offset left by half the craft button's width plus 70, at the same height; for example, a
        // craft button 200 wide puts the new one 170 units to the left of it.
        var position = anchor.anchoredPosition + new Vector2(-(anchor.sizeDelta.x * 0.5f + 70f), 0f);
        var size = new Vector2(130f, 28f);
        // Toggles the view, makes sure the view object exists even if the spawn hook has not run
        // yet, and relabels at once so the tick appears without waiting for the next Watch poll.
        void click() { ChestRadius.Showing = !ChestRadius.Showing; ChestRadiusView.Ensure(); Refresh(); }
        var made = UiKit.Button(parent, text, anchorMin, position, size, click);
        if (made == null) return;
        button = made;
        var rect = made.GetComponent<RectTransform>();
        if (rect != null) rect.pivot = anchor.pivot;
        label = made.GetComponentInChildren<TMP_Text>();
        parent.gameObject.AddComponent<Watch>();
        Refresh();
    }

    // A recipe that draws nothing from nearby boxes has no boxes to show.
    static bool NotForThis()
    {
        var local = Player.m_localPlayer;
        var gui = InventoryGui.instance;
        // With no local player, a hidden window or no selected recipe, the answer is false, so the
        // label falls back to the ordinary toggle text.
        if (local == null || gui == null || !InventoryGui.IsVisible() || gui.m_selectedRecipe.Recipe == null)
            return false;
        return !CraftAttributes.ChestsNow(local, true);
    }

    /// <summary>
    /// Read by the view so that the selected-recipe case is skipped for a recipe that draws nothing
    /// from boxes.
    /// </summary>
    internal static bool NotForSelected => NotForThis();

    static string Text()
    {
        if (!NotForThis())
            return (ChestRadius.Showing ? "✓ " : "") + L.Id("ui.chest-radius.box-radius", "Box radius");

        // Grey and plainly written, so it reads as "this recipe uses no boxes" rather
        // than as a switch that does nothing.
        return "<color=#a6a18a>" + L.Id("ui.chest-radius.not-for-this", "Boxes: not for this item") + "</color>";
    }

    public static void Refresh()
    {
        if (label != null) label.text = Text();
    }

    sealed class Watch : MonoBehaviour
    {
        float next;

        void Update()
        {
            // Polls four times a second on unscaled time, so the pace does not depend on
            // Time.timeScale.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;
            bool shown = ChestRadius.Taken;
            if (button != null && button.gameObject.activeSelf != shown) button.gameObject.SetActive(shown);
            if (shown) ChestRadiusButton.Refresh();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    static class Show_Button
    {
        static void Postfix(InventoryGui __instance)
        {
            // A failure while building the button is logged, and the inventory still opens as
            // normal.
            try { ChestRadiusButton.Ensure(__instance); }
            catch (System.Exception e) { Plugin.Log?.LogWarning("chest radius button: " + e.Message); }
        }
    }
}

// The station's hover text tells its reach and how to show and change it.
[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
internal static class CraftingStation_ChestHover
{
    static void Postfix(CraftingStation __instance, ref string __result)
    {
        // Adds nothing when the feature is not taken or when there is no existing hover text to
        // append to.
        if (__instance == null || !ChestRadius.Taken || string.IsNullOrEmpty(__result)) return;
        // The reach is formatted with no decimals, so a reach of 12.6 reads as "13 m".
        __result = __result + "\n" + string.Format(
            L.Id("ui.chest-radius.hover", "Chest radius: {0} m  [<color=yellow><b>Shift</b></color>: show, <color=yellow><b>Shift + wheel</b></color>: change]"),
            ChestRadius.Reach(__instance).ToString("0"));
    }
}

// The sphere and the tints, with the button above as its switch.
public sealed class ChestRadiusView : MonoBehaviour
{
    /// <summary>
    /// The single live view; Ensure and the Leave patch keep at most one.
    /// </summary>
    static ChestRadiusView instance;

    // The colour of the sphere, and the tint given to each box it reaches.
    static readonly Color Area = new Color(0.62f, 1f, 0.55f, 1f);
    static readonly Color Box = new Color(0.35f, 1f, 0.45f, 1f);

    /// <summary>
    /// The cap on tinted boxes, and so on the foot rings shown at once.
    /// </summary>
    const int MostLit = 24;

    // The sphere is one ring; the rings under the boxes are one per lit box, kept as a pool.
    readonly ChestRadius.Ring area = new ChestRadius.Ring(Area, true);
    /// <summary>
    /// The pool only grows; rings beyond the number of lit boxes are hidden in Follow, not dropped.
    /// </summary>
    readonly System.Collections.Generic.List<ChestRadius.Ring> feet = new System.Collections.Generic.List<ChestRadius.Ring>();

    float scanAt;
    readonly List<Container> lit = new List<Container>();
    // Reused between scans: a fresh list per scan is garbage the collector then
    // has to walk for as long as the menu is open.
    readonly List<Container> found = new List<Container>();

    public static void Ensure()
    {
        if (instance != null) return;
        var go = new GameObject("PT_ChestRadiusView");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<ChestRadiusView>();
    }

    void OnDestroy()
    {
        Clear();
        area.Drop();
        foreach (var foot in feet) foot.Drop();
    }

    void LateUpdate()
    {
        var p = Player.m_localPlayer;
        // Clearing here also untints every box, so tints never outlive the feature or the world.
        if (p == null || ZNetScene.instance == null || !ChestRadius.Taken) { Clear(); return; }

        var ghost = p.m_placementGhost;
        var placing = ghost != null && ghost.activeSelf ? ghost.GetComponent<CraftingStation>() : null;
        Vector3 centre;
        float reach;
        CraftingStation hovered;
        if (placing != null)
        {
            centre = ghost.transform.position;
            reach = ChestRadius.Reach(placing);
        }
        else if (ChestRadius.ShiftHeld() && (hovered = ChestRadius.Hovered(p)) != null)
        {
            ChestRadius.Wheel(hovered);
            centre = hovered.transform.position;
            reach = ChestRadius.Reach(hovered);
        }
        else
        {
            // Used only when the toggle is on and the selected recipe is not one that uses no
            // boxes.
            var station = ChestRadius.Showing && !ChestRadiusButton.NotForSelected ? ChestRadius.StationOf(p) : null;
            if (station == null) { Clear(); return; }
            centre = station.transform.position;
            reach = ChestRadius.Reach(station);
        }

        area.Show(centre, reach);
        // Containers are rescanned every quarter second; in between, the foot rings only follow
        // the boxes. The early return is there because Relight already calls Follow.
        if (Time.time >= scanAt)
        {
            scanAt = Time.time + 0.25f;
            Relight(centre, reach);
            return;
        }
        Follow();
    }

    void Relight(Vector3 centre, float reach)
    {
        Conveniences.Around(centre, reach, found);
        // Walked backwards so RemoveAt does not skip entries; boxes no longer in range are
        // untinted, and destroyed ones are simply dropped.
        for (int i = lit.Count - 1; i >= 0; i--)
        {
            var box = lit[i];
            if (box != null && found.Contains(box)) continue;
            if (box != null) ChestRadius.Untint(box.gameObject);
            lit.RemoveAt(i);
        }
        // New boxes are tinted in the order Around found them until 24 are lit, so when more are
        // in range, the later ones stay plain.
        foreach (var box in found)
        {
            if (lit.Count >= MostLit) break;
            if (lit.Contains(box)) continue;
            ChestRadius.Tint(box.gameObject, Box);
            lit.Add(box);
        }
        while (feet.Count < lit.Count) feet.Add(new ChestRadius.Ring(Box, true));
        Follow();
    }

    void Follow()
    {
        for (int i = 0; i < feet.Count; i++)
        {
            // A box destroyed since the last scan reads as null and its ring is hidden until the
            // next rescan removes it.
            var box = i < lit.Count ? lit[i] : null;
            if (box == null) feet[i].Hide();
            else feet[i].Show(box.transform.position, 0.9f);
        }
    }

    void Clear()
    {
        area.Hide();
        foreach (var foot in feet) foot.Hide();
        foreach (var box in lit)
            if (box != null) ChestRadius.Untint(box.gameObject);
        lit.Clear();
        // Resetting the timer makes the next shown frame scan at once instead of waiting up to a
        // quarter second.
        scanAt = 0f;
    }

    // Leaving the world switches the view off and drops it.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    static class Leave
    {
        static void Prefix()
        {
            // Turning the toggle off means the next world starts with it off.
            ChestRadius.Showing = false;
            if (instance != null) { Destroy(instance.gameObject); instance = null; }
        }
    }

    // The local player spawning makes sure the view exists.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class Arrive
    {
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                ChestRadiusView.Ensure();
        }
    }
}
