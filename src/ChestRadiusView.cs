/*
 * Draws a ring on the ground showing a crafting station's chest reach, and tints and rings the
 * nearby containers inside it. It also adds a hover-text line to stations and a toggle button to
 * the inventory screen. ChestRadiusView is a single persistent object. It is created when the
 * local player spawns or the button is pressed, and destroyed when ZNetScene is torn down. Each
 * LateUpdate it picks a centre from, in order: a station placement ghost, a Shift-hovered station,
 * or the player's own station while the toggle is on. If none applies, it clears everything.
 * ChestRadiusButton builds its button beside the craft button when the inventory opens, and a
 * Watch component keeps it hidden unless ChestRadius.Taken holds.
 */
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public sealed class ChestRadiusView : MonoBehaviour
    {
        /// <summary>
        /// The one live view. Ensure creates it only while this is null, and Leave nulls it on
        /// scene teardown so the next spawn builds a fresh one.
        /// </summary>
        private static ChestRadiusView instance;

        private static readonly Color Area = new Color(0.62f, 1f, 0.55f, 1f);
        private static readonly Color Box = new Color(0.35f, 1f, 0.45f, 1f);
        /// <summary>
        /// Cap on lit containers: any found beyond the first 24 are neither tinted nor ringed.
        /// </summary>
        private const int MostLit = 24;

        private readonly ChestRadius.Ring area = new ChestRadius.Ring(Area, true);
        /// <summary>
        /// Pool of small rings matched to lit by index. It only grows, and Follow hides the spare
        /// rings.
        /// </summary>
        private readonly System.Collections.Generic.List<ChestRadius.Ring> feet =
            new System.Collections.Generic.List<ChestRadius.Ring>();
        private readonly System.Collections.Generic.List<Container> lit =
            new System.Collections.Generic.List<Container>();
        /// <summary>
        /// Buffer handed to Conveniences.Around on each scan; Relight reads it as the set of
        /// containers in reach.
        /// </summary>
        private readonly System.Collections.Generic.List<Container> found =
            new System.Collections.Generic.List<Container>();
        /// <summary>
        /// Time of the next container scan. Clear zeroes it so the first frame with a centre again
        /// rescans at once.
        /// </summary>
        private float scanAt;

        /// <summary>
        /// DontDestroyOnLoad keeps the object across scene loads, so it goes away only through the
        /// Leave patch.
        /// </summary>
        public static void Ensure()
        {
            if (instance != null) { return; }
            GameObject go = new GameObject("PT_ChestRadiusView");
            Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<ChestRadiusView>();
        }

        /// <summary>
        /// Clear untints the containers before the rings are dropped; hidden pooled rings are
        /// dropped too.
        /// </summary>
        private void OnDestroy()
        {
            Clear();
            area.Drop();
            foreach (ChestRadius.Ring ring in feet) { ring.Drop(); }
        }

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            // With no player, no scene or ChestRadius.Taken unset, nothing is drawn, and any
            // containers tinted earlier are untinted.
            if (player == null || ZNetScene.instance == null || !ChestRadius.Taken)
            {
                Clear();
                return;
            }

            GameObject ghost = player.m_placementGhost;
            // An inactive ghost, or one that is not a crafting station, falls through to the Shift
            // and toggle cases.
            CraftingStation bench =
                ghost != null && ghost.activeSelf ? ghost.GetComponent<CraftingStation>() : null;

            Vector3 centre;
            float reach;
            if (bench != null)
            {
                centre = ghost.transform.position;
                reach = ChestRadius.Reach(bench);
            }
            else
            {
                CraftingStation point;
                if (ChestRadius.ShiftHeld() && (point = ChestRadius.Hovered(player)) != null)
                {
                    // Wheel runs before Reach, so any reach change made with Shift plus wheel is
                    // drawn in the same frame.
                    ChestRadius.Wheel(point);
                    centre = point.transform.position;
                    reach = ChestRadius.Reach(point);
                }
                else if (ChestRadius.Showing)
                {
                    // While the selected recipe cannot draw from chests, the toggle draws nothing
                    // even if it is on.
                    if (ChestRadiusButton.NotForSelected) { Clear(); return; }
                    CraftingStation whole = ChestRadius.StationOf(player);
                    if (whole == null) { Clear(); return; }
                    centre = whole.transform.position;
                    reach = ChestRadius.Reach(whole);
                }
                else
                {
                    Clear();
                    return;
                }
            }

            area.Show(centre, reach);

            // Scans are throttled. A scan at time 10.0 sets the next one for 10.25, and the frames
            // in between only move the markers. So newly reachable containers appear up to a
            // quarter second late.
            if (Time.time >= scanAt)
            {
                scanAt = Time.time + 0.25f;
                Relight(centre, reach);
            }
            else
            {
                Follow();
            }
        }

        /// <summary>
        /// Reconciles lit against found: containers no longer in reach are untinted and removed,
        /// then new ones are added until the cap is reached.
        /// </summary>
        private void Relight(Vector3 centre, float reach)
        {
            Conveniences.Around(centre, reach, found);

            // Walks backwards so RemoveAt does not skip entries. Destroyed containers compare
            // equal to null, so they are removed without an untint.
            for (int i = lit.Count - 1; i >= 0; i--)
            {
                Container box = lit[i];
                if (box != null && found.Contains(box)) { continue; }
                if (box != null) { ChestRadius.Untint(box.gameObject); }
                lit.RemoveAt(i);
            }
            // With 20 still lit and 10 new ones found, only 4 are added, reaching the cap of 24.
            foreach (Container box in found)
            {
                if (lit.Count >= MostLit) { break; }
                if (lit.Contains(box)) { continue; }
                ChestRadius.Tint(box.gameObject, Box);
                lit.Add(box);
            }

            while (feet.Count < lit.Count) { feet.Add(new ChestRadius.Ring(Box, true)); }
            Follow();
        }

        /// <summary>
        /// Ring i sits on lit[i] with a radius of 0.9; rings with no matching container, or whose
        /// container was destroyed, are hidden.
        /// </summary>
        private void Follow()
        {
            for (int i = 0; i < feet.Count; i++)
            {
                Container box = i < lit.Count ? lit[i] : null;
                if (box == null) { feet[i].Hide(); continue; }
                feet[i].Show(box.transform.position, 0.9f);
            }
        }

        private void Clear()
        {
            area.Hide();
            foreach (ChestRadius.Ring ring in feet) { ring.Hide(); }
            foreach (Container box in lit)
            {
                if (box != null) { ChestRadius.Untint(box.gameObject); }
            }
            lit.Clear();
            scanAt = 0f;
        }

        /// <summary>
        /// On leaving the world, the toggle is switched off and the view destroyed; its OnDestroy
        /// then untints whatever was lit.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class Leave
        {
            static void Prefix()
            {
                ChestRadius.Showing = false;
                if (instance != null)
                {
                    Object.Destroy(instance.gameObject);
                    instance = null;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Arrive
        {
            /// <summary>
            /// Only the local player's spawn recreates the view.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) { Ensure(); }
            }
        }
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
    internal static class CraftingStation_ChestHover
    {
        /// <summary>
        /// Appends the station's reach rounded to whole metres, so a reach of 19.6 shows as 20.
        /// Null stations, empty hover text or an unset ChestRadius.Taken leave the text as it was.
        /// </summary>
        static void Postfix(CraftingStation __instance, ref string __result)
        {
            if (__instance == null || !ChestRadius.Taken || string.IsNullOrEmpty(__result)) { return; }
            __result = __result + "\n" + string.Format(
                L.Id("ui.chest-radius.hover", "Chest radius: {0} m  [<color=yellow><b>Shift</b></color>: show, <color=yellow><b>Shift + wheel</b></color>: change]"),
                ChestRadius.Reach(__instance).ToString("0"));
        }
    }

    public static class ChestRadiusButton
    {
        private static UnityEngine.UI.Button button;
        private static TMPro.TMP_Text label;

        public static void Ensure(InventoryGui gui)
        {
            // Builds the button only once; if its game object has been destroyed, the button is
            // rebuilt the next time the inventory opens.
            if (button != null && button.gameObject != null) { return; }
            UnityEngine.UI.Button craft = gui != null ? gui.m_craftButton : null;
            if (craft == null) { return; }
            RectTransform craftRect = craft.GetComponent<RectTransform>();
            if (craftRect == null) { return; }
            Transform parent = craftRect.parent;
            string text = Text();
            Vector2 anchor = craftRect.anchorMin;
            // Places the button left of the craft button by half the craft button's width plus 70.
            // For a 200-wide craft button that is 170 units left of its anchored position; the
            // pivot copied below keeps this offset consistent.
            Vector2 pos = craftRect.anchoredPosition + new Vector2(-(craftRect.sizeDelta.x * 0.5f + 70f), 0f);
            Vector2 size = new Vector2(130, 28);
            // Pressing flips the toggle, makes sure a view exists to draw it, and updates the
            // label check mark.
            UnityEngine.Events.UnityAction press = () => { ChestRadius.Showing = !ChestRadius.Showing; ChestRadiusView.Ensure(); Refresh(); };
            UnityEngine.UI.Button made = UiKit.Button(parent, text, anchor, pos, size, press, 15f);
            if (made == null) { return; }
            button = made;
            RectTransform mine = made.GetComponent<RectTransform>();
            if (mine != null) { mine.pivot = craftRect.pivot; }
            label = made.GetComponentInChildren<TMPro.TMP_Text>();
            // Watch lives on the craft button's parent, so it only updates while that parent is
            // active.
            parent.gameObject.AddComponent<Watch>();
            Refresh();
        }

        /// <summary>
        /// True only when the inventory is visible, a recipe is selected and
        /// CraftAttributes.ChestsNow reports no chest use. Any missing piece yields false, so the
        /// button keeps its normal label.
        /// </summary>
        private static bool NotForThis()
        {
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            return player != null && gui != null && InventoryGui.IsVisible()
                && gui.m_selectedRecipe.Recipe != null
                && !CraftAttributes.ChestsNow(player, true);
        }

        internal static bool NotForSelected => NotForThis();

        /// <summary>
        /// The greyed "not for this item" text takes precedence over the check mark.
        /// </summary>
        private static string Text()
        {
            return NotForThis()
                ? "<color=#a6a18a>" + L.Id("ui.chest-radius.not-for-this", "Boxes: not for this item") + "</color>"
                : (ChestRadius.Showing ? "✓ " : "") + L.Id("ui.chest-radius.box-radius", "Box radius");
        }

        public static void Refresh()
        {
            if (label != null) { label.text = Text(); }
        }

        private sealed class Watch : MonoBehaviour
        {
            private float next;

            private void Update()
            {
                // Throttled to every quarter second of unscaled time, so it keeps running even
                // when the time scale is zero.
                if (Time.unscaledTime < next) { return; }
                next = Time.unscaledTime + 0.25f;
                bool shown = ChestRadius.Taken;
                if (button != null && button.gameObject.activeSelf != shown) { button.gameObject.SetActive(shown); }
                if (shown) { Refresh(); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        static class Show_Button
        {
            static void Postfix(InventoryGui __instance)
            {
                // A failure while building the button is logged as a warning and not rethrown into
                // InventoryGui.Show.
                try { Ensure(__instance); }
                catch (System.Exception e) { Plugin.Log?.LogWarning("chest radius button: " + e.Message); }
            }
        }
    }
}
