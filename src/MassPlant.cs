/*
 * Makes one placement of a plant sow a whole grid of them. Each frame the placement-ghost patch
 * reads Tab and the wheel, then Aim picks the grid's orientation, step and centre, Preview moves
 * the ghost onto a joined grid, and Show draws copies on every cell; Remember stores that square
 * so the click plants what was on screen. When PlacePiece succeeds, its postfix runs Sow under the
 * busy flag, which places the remaining cells nearest first and charges seeds, stamina and skill
 * for each. While tagging is set, the SetCreator patch writes the bed's angle and step into each
 * new plant's ZDO, and the Grow patch copies that record onto the grown plant, so later beds can
 * line up with it. All of this shares static state (aimFrame, aimStep, spacing, fine, snapPoint),
 * so the order of the calls within a frame matters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree;

/// <summary>
/// Lay out a garden bed of whatever you can plant. With the node unlocked and a sapling or seed in hand, the
/// ghost is copied over a grid of rows and columns, and placing the plant sows the rest of the grid as far as
/// seeds and stamina reach. The bed joins a neighbouring bed, or a building's snap points, when one is close.
/// </summary>
public static partial class MassPlant
{
    /// <summary>
    /// Pooled copies of the ghost, one for every cell except the ghost's own; Show rebuilds them
    /// whenever the ghost object (ghostOf) or the needed count (ghostCount) changes.
    /// </summary>
    private static readonly List<GameObject> ghosts = new();
    private static GameObject ghostOf;
    private static int ghostCount;

    /// <summary>The anchor: where the ghost sits in the bed. 0 centre, 1 near left, 2 near right, 3 far right,
    /// 4 far left; Tab steps through them.</summary>
    internal static int snapPoint;

    /// <summary>True while the bed is sowing, so its own placements do not start another bed.</summary>
    private static bool busy;

    /// <summary>The beam that marks the ghost's spot in the bed.</summary>
    private static LineRenderer anchorBeam;

    /// <summary>
    /// A copy of the game's cycle-snap key hint, made once by BedHints and shown in place of the
    /// build hints.
    /// </summary>
    private static TextMeshProUGUI controls;

    /// <summary>
    /// Makes Held report true without a key, for tests.
    /// </summary>
    internal static bool TestHeld;

    /// <summary>The orientation of the bed's rows and columns.</summary>
    private static Quaternion aimFrame = Quaternion.identity;

    /// <summary>The square's step per row and column.</summary>
    private static float aimStep = 1f;

    /// <summary>Whether the bed joins a neighbouring bed or a building.</summary>
    private static bool aimJoined;

    /// <summary>When the joining hint was last shown, so it is not repeated every frame.</summary>
    private static float joinedSaidAt = -10f;

    /// <summary>
    /// The ghost position saved by Remember; Shown compares the placement point against it.
    /// </summary>
    private static Vector3 shownAt;

    /// <summary>The square the ghost was last read at, so a press plants the one on screen instead of taking a
    /// reading of its own.</summary>
    private static Quaternion shownFrame = Quaternion.identity;
    /// <summary>
    /// shownTime starts at -10, so Shown fails until Remember has run at least once.
    /// </summary>
    private static float shownStep;
    private static bool shownJoined;
    private static float shownTime = -10f;

    /// <summary>The square handed to every seed while it plants.</summary>
    private static bool tagging;
    /// <summary>
    /// Set by the PlacePiece prefix and read by the SetCreator postfix for every plant placed while
    /// tagging is true.
    /// </summary>
    private static float tagAngle;
    private static float tagStep;

    /// <summary>Whether the bed snapped to a building rather than to a planting.</summary>
    private static bool aimBuilding;

    /// <summary>
    /// Results of the last Sow; LastPlanted includes the player's own placement.
    /// </summary>
    internal static int LastPlanted;
    internal static Short LastShort;
    /// <summary>
    /// How many copies the last Show marked as plantable.
    /// </summary>
    internal static int ShownCells;

    /// <summary>
    /// Layer mask built on first use; zero means it has not been built yet.
    /// </summary>
    private static int mask;

    /// <summary>
    /// Scratch set of CellKey values that OffTheBed fills for each call.
    /// </summary>
    private static readonly HashSet<long> occupied = new();
    /// <summary>
    /// Scratch lists for Piece.GetSnapPoints, emptied before and after every query.
    /// </summary>
    private static readonly List<Transform> buildingPoints = new();
    private static readonly List<Piece> buildingPieces = new();

    /// <summary>
    /// Step is the degrees per rotation step used only when there is no player. SpacingStep is both
    /// the size of a wheel notch and the smallest step a stored record may carry. MaxInLine caps
    /// rows and columns.
    /// </summary>
    private const float Step = 22.5f, SpacingStep = 0.1f, SpacingMax = 3f;
    private const int MaxInLine = 15;
    /// <summary>Scroll banked until it makes a whole notch.</summary>
    private static float wheel;
    /// <summary>Rotation notches banked in thirds, under a notch.</summary>
    private static int fine;
    /// <summary>
    /// Three wheel notches make one whole placement-rotation step.
    /// </summary>
    private const int Fine = 3;
    /// <summary>The bed's rotation, degrees, the same for every piece of it.</summary>
    private static float bedAngle;
    /// <summary>The bed's spacing is the plant's own, times a multiplier, 1x-3x, a notch a tenth.</summary>
    private static float spacing = 1f;

    /// <summary>The angle a plant's own bed lays rows by, written when it was built.</summary>
    private const string KAngle = "PT_BedAngle";
    /// <summary>The square a plant's own bed was laid on, metres a cell.</summary>
    private const string KStep = "PT_BedStep";
    /// <summary>
    /// Accessors to the player's private placement rotation count and degrees per step; Turn writes
    /// the count, Angle reads both.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, int> placeRotation = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
    private static readonly AccessTools.FieldRef<Player, float> placeDegrees = AccessTools.FieldRefAccess<Player, float>("m_placeRotationDegrees");

    /// <summary>
    /// Which resource ended a bed early.
    /// </summary>
    internal enum Short
    {
        None,
        Seeds,
        Stamina,
    }

    /// <summary>
    /// Extent packed as (first column, last column, first row, last row), for tests.
    /// </summary>
    internal static Vector4 TestExtent
    {
        get
        {
            Extent(out var x0, out var x1, out var z0, out var z1);
            return new Vector4(x0, x1, z0, z1);
        }
    }

    /// <summary>
    /// The bed controls apply only while the skill is unlocked and the visible ghost is a plant.
    /// </summary>
    private static bool ControlsActive =>
        Allowed && Player.m_localPlayer != null && Player.m_localPlayer.m_placementGhost != null &&
        Player.m_localPlayer.m_placementGhost.activeSelf &&
        Player.m_localPlayer.m_placementGhost.GetComponent<Plant>() != null;

    [HarmonyPatch(typeof(Plant), nameof(Plant.Grow))]
    private static class Plant_Grow_Bed
    {
        // A plant that grows keeps the bed it was sown in.
        private static void Prefix(Plant __instance, out (float, float) __state)
        {
            var zdo = Record(__instance);
            // (-1, 0) stands for "no record"; the postfix skips it through the same test that Bed
            // applies to records.
            __state = zdo != null ? (zdo.GetFloat(KAngle, -1f), zdo.GetFloat(KStep, 0f)) : (-1f, 0f);
        }

        private static void Postfix(GameObject __result, (float, float) __state)
        {
            // Nothing is written unless Grow returned an object and the sapling carried a record
            // with a usable step.
            if (__result == null || __state.Item1 < 0f || __state.Item2 <= SpacingStep)
                return;
            var nview = __result.GetComponent<ZNetView>();
            // Only the owner of the grown object writes to its ZDO.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;
            var zdo = nview.GetZDO();
            zdo.Set(KAngle, __state.Item1);
            zdo.Set(KStep, __state.Item2);
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    private static class Piece_SetCreator_Bed
    {
        // Only while tagging, so other callers are left alone.
        private static void Postfix(Piece __instance)
        {
            // tagging stays true for the player's placement and for every placement Sow makes
            // under it, so they all get the same tagAngle and tagStep.
            if (!tagging || __instance == null || __instance.GetComponent<Plant>() == null)
                return;
            var nview = __instance.m_nview;
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;
            var zdo = nview.GetZDO();
            zdo.Set(KAngle, tagAngle);
            zdo.Set(KStep, tagStep);
        }
    }

    [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
    private static class BedHints
    {
        private static void Postfix(KeyHints __instance)
        {
            // The panel is for keyboard and mouse; it hides while the piece menu is open or a
            // gamepad is active.
            var active = ControlsActive && __instance.m_buildHints.activeSelf && !Hud.IsPieceSelectionVisible() && !ZInput.IsGamepadActive();
            // The hint text is cloned only once; later calls just update it.
            if (active && controls == null && __instance.m_cycleSnapKey != null)
            {
                controls = UnityEngine.Object.Instantiate(__instance.m_cycleSnapKey, __instance.m_buildHints.transform.parent);
                controls.name = "PT_BedControls";
                controls.raycastTarget = false;
                var rect = controls.rectTransform;
                var bottom = new Vector2(0.5f, 0f);
                rect.anchorMax = bottom;
                rect.anchorMin = bottom;
                rect.pivot = new Vector2(0.5f, 0f);
                // Anchored to the bottom centre, 18 units up, wide enough for two lines of
                // controls.
                rect.anchoredPosition = new Vector2(0f, 18f);
                rect.sizeDelta = new Vector2(1250f, 95f);
                controls.alignment = TextAlignmentOptions.Center;
                controls.fontSize = 18f;
                controls.enableAutoSizing = false;
            }
            if (controls == null)
                return;
            controls.gameObject.SetActive(active);
            if (!active)
                return;
            // Runs after every UpdateHints, so the game's build hints stay hidden as long as the
            // panel shows.
            __instance.m_buildHints.SetActive(false);
            // snapPoint indexes the five names; ChangeAnchor keeps it within 0 to 4.
            var anchor = L.Id("ui.mass-plant.anchor." + snapPoint.ToString(),
                new[] { "Centre", "Near left", "Near right", "Far right", "Far left" }[snapPoint]);
            var keys = Localization.instance.Localize("$KEY_TabLeft / $KEY_TabRight");
            // {0} is the Tab key names, {1} the anchor, {2} the spacing multiplier, {3} and {4}
            // the width and length settings.
            controls.text = string.Format(
                L.Id("ui.mass-plant.controls", "{0}: anchor ({1})    Wheel: rotate    Shift+wheel: spacing ×{2}\nShift+{0}: rows / columns ({3} × {4})    Left click: plant    Right click: build menu"),
                keys, anchor, spacing.ToString("0.0"), Plugin.MassPlantWidth.Value, Plugin.MassPlantLength.Value);
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    private static class Player_PlacePiece
    {
        private static void Prefix(Player __instance, Piece piece, out int __state)
        {
            // int.MinValue marks a placement this patch ignores, so the finalizer and the postfix
            // leave the rotation alone.
            __state = int.MinValue;
            if (__instance != Player.m_localPlayer || piece == null || !Allowed || piece.GetComponent<Plant>() == null)
                return;
            // Saves the rotation count so it can be put back after PlacePiece, whatever the call
            // does to it.
            __state = placeRotation(__instance);
            // Placements made by Sow stop here, so they keep the tag values taken for the player's
            // placement.
            if (busy)
                return;
            tagging = true;
            tagAngle = Mathf.Repeat(aimFrame.eulerAngles.y, 360f);
            tagStep = aimStep;
        }

        /// <summary>
        /// The finalizer also runs when PlacePiece throws. It restores the rotation and ends
        /// tagging, except while a Sow is still placing.
        /// </summary>
        private static void Finalizer(Player __instance, int __state)
        {
            if (__state != int.MinValue && __instance != null)
                placeRotation(__instance) = __state;
            if (!busy)
                tagging = false;
        }

        private static void Postfix(Player __instance, Piece piece, Vector3 pos, Quaternion rot, int __state)
        {
            // The rotation is restored before Sow runs, so the nested placements start from the
            // player's rotation.
            if (__state != int.MinValue)
                placeRotation(__instance) = __state;
            if (busy || __instance != Player.m_localPlayer || piece == null || !Allowed)
                return;
            var plant = piece.GetComponent<Plant>();
            if (plant == null)
                return;
            // busy makes the nested PlacePiece calls skip this postfix and keeps tagging on; the
            // finally clears it even if Sow throws.
            busy = true;
            try
            {
                Sow(__instance, piece, plant, pos, rot);
            }
            finally
            {
                busy = false;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static class Player_UpdatePlacementGhost
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's ghost drives the bed.
            if (__instance != Player.m_localPlayer)
                return;
            var ghost = __instance.m_placementGhost;
            var plant = ghost != null ? ghost.GetComponent<Plant>() : null;
            if (!Allowed || plant == null || !ghost.activeSelf)
            {
                // Any ghost that is not a visible plant drops the copies and hides the beam.
                Clear();
                return;
            }
            // Input is read first so Preview and Show use this frame's anchor and rotation.
            // Preview comes before Show because Show lays out cells from the ghost's adjusted
            // position.
            TakeKeys();
            TakeWheel();
            Preview(ghost, plant);
            Show(__instance, ghost, plant);
            ShowAnchor(ghost.transform.position);
        }
    }

    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    private static class Player_SetupPlacementGhost
    {
        /// <summary>
        /// A new ghost makes the old copies stale.
        /// </summary>
        private static void Prefix() => Clear();
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class Player_OnDestroy
    {
        private static void Prefix() => Clear();
    }

    /// <summary>
    /// Toggle through the anchor points so the bed can start from any end.
    /// </summary>
    internal static void ChangeAnchor(int direction)
    {
        // The +5 keeps the sum non-negative before the modulo: anchor 0 stepped by -1 gives 4.
        snapPoint = (snapPoint + direction + 5) % 5;
    }

    /// <summary>Adds a row or a column, wrapping back to one past the largest bed.</summary>
    internal static void Resize(bool rows)
    {
        var entry = rows ? Plugin.MassPlantLength : Plugin.MassPlantWidth;
        // Stepping wraps from 15 back to 1.
        entry.Value = entry.Value >= MaxInLine ? 1 : entry.Value + 1;
    }

    private static void TakeKeys()
    {
        // Keys are ignored while the inventory, piece menu or chat is open, or while the game is
        // paused.
        if (InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible() || Chat.instance.IsChatDialogWindowVisible() || Game.IsPaused())
            return;
        var left = ZInput.GetButtonDown("TabLeft");
        var right = ZInput.GetButtonDown("TabRight");
        // Shift+TabLeft adds a row and Shift+TabRight a column; the early return keeps Shift+Tab
        // from also moving the anchor.
        if (ShiftHeld)
        {
            if (left)
                Resize(true);
            if (right)
                Resize(false);
            return;
        }
        // Tab steps the anchor point round both ways.
        if (left)
            ChangeAnchor(-1);
        if (right)
            ChangeAnchor(1);
    }

    /// <summary>
    /// Lays down a rope-like beam that marks the current bed anchor.
    /// </summary>
    private static void ShowAnchor(Vector3 at)
    {
        // The beam is built once. If neither shader is found, nothing is drawn and creation is
        // tried again next frame.
        if (anchorBeam == null)
        {
            var shader = GameShaders.Find("Sprites/Default", "Particles/Standard Unlit");
            if (shader == null)
                return;
            var holder = new GameObject("PT_BedAnchor");
            anchorBeam = holder.AddComponent<LineRenderer>();
            anchorBeam.sharedMaterial = new Material(shader);
            anchorBeam.positionCount = 2;
            anchorBeam.useWorldSpace = true;
            anchorBeam.startWidth = 0.065f;
            anchorBeam.endWidth = 0.025f;
            anchorBeam.startColor = new Color(0.20f, 1f, 0.30f, 0.95f);
            anchorBeam.endColor = new Color(0.20f, 1f, 0.30f, 0.1f);
            anchorBeam.shadowCastingMode = ShadowCastingMode.Off;
            anchorBeam.receiveShadows = false;
        }
        anchorBeam.gameObject.SetActive(true);
        // A vertical line from just above the ghost's spot to about 1.1 m up, wide at the bottom
        // and fading upward.
        anchorBeam.SetPosition(0, at + Vector3.up * 0.08f);
        anchorBeam.SetPosition(1, at + Vector3.up * 1.10f);
    }

    /// <summary>Whether the bed key is held at all.</summary>
    public static bool Held =>
        TestHeld ||
        ((Plugin.MassPlantKey?.Value ?? default) is { MainKey: not KeyCode.None } key && Input.GetKey(key.MainKey));

    /// <summary>
    /// If Progress or its Stats is null, the comparison with true yields false.
    /// </summary>
    private static bool Allowed
        => Progress.Current?.Stats?.Has(Stat.MassPlant) == true;
    private static bool ShiftHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    /// <summary>Turns the bed with the mouse wheel; with Shift held the wheel sets the spacing instead.</summary>
    private static void TakeWheel()
    {
        // The scroll wheel axis is often 0, so fall back to Unity's scroll delta.
        var scroll = ZInput.GetMouseScrollWheel();
        // Unity's delta is scaled by SpacingStep, so one scroll unit equals one notch.
        if (Mathf.Abs(scroll) < 0.0001f)
        {
            var delta = Input.mouseScrollDelta;
            scroll = (Mathf.Abs(delta.y) > 0.0001f ? delta.y : delta.x) * SpacingStep;
        }
        if (Mathf.Abs(scroll) < 0.0001f)
            return;

        // Fractions are banked until they make notches: 0.25 of scroll gives two notches of 0.1
        // and keeps 0.05 for later.
        wheel += scroll;
        var notch = 0;
        while (wheel >= SpacingStep) { wheel -= SpacingStep; notch++; }
        while (wheel <= -SpacingStep) { wheel += SpacingStep; notch--; }
        if (notch == 0)
            return;

        if (ShiftHeld)
        {
            // A tenth of a spacing per notch.
            var before = spacing;
            // Rounded to a tenth and clamped to 1..3. From 2.9, three notches give 3.2, which
            // clamps to 3.0; the message shows only when the value changed, so it stays quiet at
            // the limits.
            spacing = Mathf.Clamp(Mathf.Round((spacing + notch * SpacingStep) * 10f) / 10f, 1f, SpacingMax);
            if (!Mathf.Approximately(before, spacing))
            {
                var me = (Character)Player.m_localPlayer;
                if (me == null) return;
                me.Message(MessageHud.MessageType.TopLeft,
                    string.Format(L.Id("ui.mass-plant.bed-spacing", "Bed spacing: ×{0}"), spacing.ToString("0.0")), 0, null, false);
            }
            return;
        }

        Turn(notch);
    }

    /// <summary>
    /// Turns the bed by notches of the wheel, three to one of the game's rotation steps.
    /// </summary>
    internal static void Turn(int notches)
    {
        // fine banks notches; FloorToInt moves whole steps out and keeps the remainder in 0..2,
        // including for negatives. For example, fine 2 plus 2 notches gives heading 1 and fine 1,
        // and fine -1 gives heading -1 and fine 2.
        var player = Player.m_localPlayer;
        fine += notches;
        var heading = Mathf.FloorToInt((float)fine / Fine);
        fine -= heading * Fine;

        if (player != null)
        {
            // Whole steps go into the game's own rotation, so the ghost turns as well; bedAngle
            // then adds the banked thirds.
            placeRotation(player) += heading;
            bedAngle = Angle(player);
        }
        else
            bedAngle = Mathf.Repeat(bedAngle + notches * Step / Fine, 360f);
    }

    /// <summary>
    /// The direction the bed lays rows in: the player's placement rotation plus the banked thirds.
    /// </summary>
    internal static float Angle(Player me)
    {
        // With rotation count 3, fine 1 and 22.5 degrees per step, this gives (3 + 1/3) × 22.5 =
        // 75 degrees.
        return Mathf.Repeat(((float)placeRotation(me) + (float)fine / Fine) * placeDegrees(me), 360f);
    }

    private static Quaternion Frame
    {
        get
        {
            var player = Player.m_localPlayer;
            // Every read refreshes bedAngle from the player, so the frame follows the ghost's
            // current rotation.
            if (player != null)
                bedAngle = Angle(player);
            return Quaternion.Euler(0f, bedAngle, 0f);
        }
    }

    internal static float TestStep => aimStep;
    /// <summary>
    /// Since MinStep is already at least twice the spacing, this is MinStep times the multiplier.
    /// With a plant spacing of 0.5 and ×1.5, the step is max(0.4, 1) × 1.5 = 1.5 m.
    /// </summary>
    private static float StepOf(Plant plant)
        => Mathf.Max(MinStep(plant), Farming.Spacing(plant) * 2f) * spacing;
    /// <summary>
    /// Two plant spacings per cell, never under 0.4 m.
    /// </summary>
    private static float MinStep(Plant plant)
        => Mathf.Max(0.4f, Farming.Spacing(plant) * 2f);

    private static void Remember(Vector3 at)
    {
        shownAt = at;
        shownFrame = aimFrame;
        shownStep = aimStep;
        shownJoined = aimJoined;
        shownTime = Time.time;
    }

    /// <summary>
    /// The press counts as the shown one when it comes within a second of the last preview and
    /// within 5 cm of it (0.0025 = 0.05²).
    /// </summary>
    private static bool Shown(Vector3 at)
        => Time.time - shownTime < 1f && (at - shownAt).sqrMagnitude < 0.0025f;

    /// <summary>
    /// Picks the bed's orientation, step and centre: a neighbouring bed it lines up with, else a building's
    /// snap point, else the wheel.
    /// </summary>
    private static void Aim(Vector3 at, Plant plant, out Vector3 centre)
    {
        // Resets to the wheel's frame and the plant's own step, then lets a neighbouring bed or a
        // building override them.
        var step = StepOf(plant);
        centre = at;
        aimFrame = Frame;
        aimStep = step;
        var wasJoined = aimJoined;
        aimJoined = false;
        aimBuilding = false;
        Extent(out var x0, out var x1, out var z0, out var z1);
        // The search reaches two cells past the bed's farthest cell. For a centred 5 × 5 bed with
        // a 1 m step, that is (2 + 2) × 1 = 4 m.
        var reach = (Mathf.Max(Mathf.Max(-x0, x1), Mathf.Max(-z0, z1)) + 2f) * Mathf.Max(step, 1f);
        var neighbour = Nearest(at, reach, null);
        if (neighbour != null && Bed(neighbour, step, out var angle, out var its))
        {
            // The neighbour is joined only if it lies, in the bed's own axes, within the bed's
            // extent plus 1.6 cells on each side.
            var local = Quaternion.Inverse(aimFrame) * (neighbour.transform.position - at);
            var size = Mathf.Max(step, its);
            const float margin = 1.6f;
            if (local.x >= (x0 - margin) * size && local.x <= (x1 + margin) * size &&
                local.z >= (z0 - margin) * size && local.z <= (z1 + margin) * size)
            {
                var least = MinStep(plant);
                // A neighbour's step that is too small is widened to a whole multiple: 0.6 against
                // a minimum of 1 gives ceil(1.666) × 0.6 = 1.2. The -0.001 keeps an exact ratio
                // such as 2 from rounding up to 3.
                if (its < least)
                    its *= Mathf.Ceil(least / its - 0.001f);
                aimFrame = Quaternion.Euler(0f, angle, 0f);
                aimStep = its;
                aimJoined = true;
                var origin = neighbour.transform.position;
                // Rounding the offset to whole steps in the neighbour's axes puts the centre on
                // the neighbour's lattice; height stays the ghost's.
                var offset = Quaternion.Inverse(aimFrame) * (at - origin);
                offset.x = Mathf.Round(offset.x / its) * its;
                offset.z = Mathf.Round(offset.z / its) * its;
                offset.y = 0f;
                centre = origin + aimFrame * offset;
                centre.y = at.y;
                // The snapped centre may land on existing plants, so it is moved to a free spot.
                centre = OffTheBed(centre, its);
            }
        }
        // A building is used only when no planting was joined; its snap point becomes the centre
        // and its yaw the frame, while the step stays the plant's own.
        if (!aimJoined && BuildingAnchor(at, out var anchor, out var frame))
        {
            centre = anchor;
            aimFrame = frame;
            aimJoined = true;
            aimBuilding = true;
        }
        // The message shows only when joining starts, and at most once every 1.5 seconds.
        if (aimJoined && !wasJoined && Time.time - joinedSaidAt > 1.5f)
        {
            joinedSaidAt = Time.time;
            ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.TopLeft,
                aimBuilding
                    ? L.Id("ui.mass-plant.snapped-to-building", "The bed snaps to the building")
                    : L.Id("ui.mass-plant.the-bed-joins-the-one", "The bed joins the one next to it"),
                0, null, false);
        }
    }

    /// <summary>
    /// x goes in the high 32 bits and z, as unsigned, in the low 32, so negative z cannot spill
    /// into x. (1, -1) becomes 0x1_FFFFFFFF.
    /// </summary>
    private static long CellKey(int x, int z) => (long)x << 32 ^ (uint)z;

    /// <summary>Moves a joined bed, whole cells at a time, to the nearest place where none of its cells is
    /// already planted.</summary>
    private static Vector3 OffTheBed(Vector3 centre, float step)
    {
        Extent(out var x0, out var x1, out var z0, out var z1);
        var width = (int)(x1 - x0) + 1;
        var length = (int)(z1 - z0) + 1;
        if (mask == 0)
            mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        // Collects plantings within twice the bed's larger side plus two cells, so shifted
        // positions can also be tested.
        var radius = (Mathf.Max(width, length) * 2f + 2f) * step;
        // The shared Plant.s_colliders buffer limits how many colliders are seen.
        var n = Physics.OverlapSphereNonAlloc(centre, radius, Plant.s_colliders, mask);
        occupied.Clear();
        var inverse = Quaternion.Inverse(aimFrame);
        for (var i = 0; i < n; i++)
        {
            var sown = Sowing(Plant.s_colliders[i]);
            if (sown == null)
                continue;
            var local = inverse * (sown.transform.position - centre);
            var fx = local.x / step;
            var fz = local.z / step;
            var cx = Mathf.RoundToInt(fx);
            var cz = Mathf.RoundToInt(fz);
            // A planting counts only if it lies within 0.35 of a cell of a cell centre; off-grid
            // ones are ignored.
            if (Mathf.Abs(fx - cx) <= 0.35f && Mathf.Abs(fz - cz) <= 0.35f)
                occupied.Add(CellKey(cx, cz));
        }
        // With nothing planted nearby, or the bed already clear, the centre stays where it is.
        if (occupied.Count == 0 || Fits(0, 0))
            return centre;

        var bestX = 0;
        var bestZ = 0;
        var best = int.MaxValue;
        // Tries every shift up to one bed size in each direction and keeps the smallest number of
        // whole-cell moves; ties go to the first shift found in scan order.
        for (var dz = -length; dz <= length; dz++)
        {
            for (var dx = -width; dx <= width; dx++)
            {
                var cost = Mathf.Abs(dx) + Mathf.Abs(dz);
                if (cost < best && Fits(dx, dz))
                {
                    best = cost;
                    bestX = dx;
                    bestZ = dz;
                }
            }
        }
        // If no shift fits, the centre is left unchanged.
        return best != int.MaxValue ? centre + aimFrame * new Vector3(bestX * step, 0f, bestZ * step) : centre;

        // True when no cell of the bed, shifted by (sx, sz), is in occupied.
        bool Fits(int sx, int sz)
        {
            for (var z = (int)z0; z <= (int)z1; z++)
                for (var x = (int)x0; x <= (int)x1; x++)
                    if (occupied.Contains(CellKey(x + sx, z + sz)))
                        return false;
            return true;
        }
    }

    /// <summary>The bed's cells relative to the anchor, in steps: first and last column, first and last row.</summary>
    private static void Extent(out float x0, out float x1, out float z0, out float z1)
    {
        var width = Mathf.Clamp(Plugin.MassPlantWidth.Value, 1, MaxInLine);
        var length = Mathf.Clamp(Plugin.MassPlantLength.Value, 1, MaxInLine);
        // Anchor 0 centres the bed, with integer division putting the odd cell on the negative
        // side: width 5 gives columns -2..2, width 4 gives -2..1. Anchors 1 to 4 put the ghost at
        // a corner. Anchors 2 and 3 give columns 1-width..0, and anchors 3 and 4 give rows
        // 1-length..0.
        x0 = snapPoint == 0 ? -(width / 2) : snapPoint == 2 || snapPoint == 3 ? 1 - width : 0;
        x1 = x0 + width - 1f;
        z0 = snapPoint == 0 ? -(length / 2) : snapPoint == 3 || snapPoint == 4 ? 1 - length : 0;
        z1 = z0 + length - 1f;
    }

    /// <summary>What the ghost would show and play by, settling or settled on the ground.</summary>
    internal static Vector3 TestPreview(Vector3 at, Plant plant, out float angle)
    {
        // Same steps as Preview, but returns the point instead of moving a ghost.
        Aim(at, plant, out var centre);
        var preview = aimJoined && Ground(centre, out var on) ? on : at;
        Remember(preview);
        angle = Mathf.Repeat(aimFrame.eulerAngles.y, 360f);
        return preview;
    }

    /// <summary>Moves the ghost onto the joined bed's grid and remembers the square it shows.</summary>
    private static void Preview(GameObject ghost, Plant plant)
    {
        Aim(ghost.transform.position, plant, out var centre);
        // Only a joined bed moves the ghost; if no ground is found under the centre, the ghost
        // stays put.
        if (aimJoined && Ground(centre, out var on))
            ghost.transform.position = on;
        Remember(ghost.transform.position);
    }

    internal static void TestShow(Player p, GameObject ghost, Plant plant)
    {
        Preview(ghost, plant);
        Show(p, ghost, plant);
    }

    /// <summary>
    /// Draws a ghost copy on every cell of the bed that can still be planted, marking those that cannot.
    /// </summary>
    private static void Show(Player p, GameObject ghost, Plant plant)
    {
        // The cell list includes the ghost's own cell, so one copy fewer is needed. Resizing from
        // 3 × 3 to 4 × 3, for example, rebuilds 11 copies.
        var cells = new List<Vector3>(Bed(ghost.transform.position, aimFrame, plant));
        var needed = Mathf.Max(0, cells.Count - 1);
        if (ghostOf != ghost || ghostCount != needed)
        {
            Clear();
            Build(ghost, needed);
            ghostOf = ghost;
            ghostCount = needed;
        }

        var next = 0;
        // staminaLeft counts down the plants that seeds and stamina both pay for after the one
        // being placed.
        var quantum = Affordable(p, ghost.GetComponent<Piece>(), out _);
        var staminaLeft = quantum;
        ShownCells = 0;
        // Cells come nearest first, in the same order Sow uses, so the copies shown as plantable
        // are the ones a click would plant.
        foreach (var cell in Nearest(cells, ghost.transform.position))
        {
            if (Vector3.SqrMagnitude(cell - ghost.transform.position) < 0.01f)
                continue; // the ghost's own spot
            if (next >= ghosts.Count)
                break;
            var copy = ghosts[next++];
            if (copy == null)
                continue;

            // A cell that already has a planting within 0.35 of a step gets no copy.
            if (Ground(cell, out var ground) && Taken(ground, aimStep))
            {
                copy.SetActive(false);
                continue;
            }
            // No more copies than seeds and stamina can pay for.
            if (staminaLeft <= 0)
            {
                copy.SetActive(false);
                continue;
            }

            // A cell passes if it has flat ground, cultivated soil when the plant needs it, room
            // to grow and build access. A cell that fails stays at its raw position and is
            // highlighted as invalid.
            var okCell = Ground(cell, out var at)
                && (!plant.m_needCultivatedGround || Cultivated(at))
                && Free(plant, at) && PrivateArea.CheckAccess(at, 0f, false, false);
            if (okCell) { staminaLeft--; ShownCells++; }
            copy.transform.position = okCell ? at : cell;
            copy.transform.rotation = ghost.transform.rotation;
            copy.SetActive(true);
            copy.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(!okCell);
        }

        // Copies left over from skipped or cut-off cells are hidden.
        for (; next < ghosts.Count; next++)
            if (ghosts[next] != null)
                ghosts[next].SetActive(false);
    }

    private static GameObject holder;
    /// <summary>
    /// Copies are instantiated under an inactive holder, so they stay inactive and their scripts do
    /// not start before they are stripped.
    /// </summary>
    private static void Build(GameObject from, int count)
    {
        if (holder == null)
        {
            holder = new GameObject("PT_BedGhostHolder");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
        }
        for (var i = 0; i < count; i++)
        {
            var copy = UnityEngine.Object.Instantiate(from, holder.transform);
            copy.name = "PT_BedGhost";
            // Only Piece is kept, for the invalid-placement highlight. Network views go and
            // colliders are turned off, so copies neither sync nor show up in the overlap queries
            // for Free, Taken and Nearest.
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour is not Piece)
                    UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var nview in copy.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(nview);
            foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            copy.SetActive(false);
            // Unparenting keeps the world position, and the copy stays inactive until Show places
            // it.
            copy.transform.SetParent(null, true);
            ghosts.Add(copy);
        }
    }

    private static void Clear()
    {
        // Destroy takes effect at the end of the frame; the list is emptied at once.
        foreach (var copy in ghosts)
            if (copy != null)
                UnityEngine.Object.Destroy(copy);
        ghosts.Clear();
        ghostOf = null;
        ghostCount = 0;
        if (anchorBeam != null)
            anchorBeam.gameObject.SetActive(false);
    }

    private static bool Ground(Vector3 at, out Vector3 ground)
    {
        ground = at;
        // The ray starts 4 m above the point and reaches 8 m below it. When it hits a slope that
        // is too steep, ground still holds the hit point but the method returns false.
        if (!Physics.Raycast(at + Vector3.up * 4f, Vector3.down, out var ray, 12f,
                LayerMask.GetMask("Default", "static_solid", "terrain", "vehicle")))
            return false;
        ground = ray.point;
        // Too steep a slope is no place to plant.
        return Vector3.Angle(ray.normal, Vector3.up) < 25f;
    }

    private static bool Free(Plant plant, Vector3 at)
    {
        if (mask == 0)
            mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        // Anything within the plant's spacing blocks the spot, whether a non-plant collider or a
        // healthy plant; only plants in another status leave it free.
        var spacing = Farming.Spacing(plant);
        int n = Physics.OverlapSphereNonAlloc(at, spacing, Plant.s_colliders, mask);
        for (var i = 0; i < n; i++)
        {
            var c = Plant.s_colliders[i];
            if (c == null)
                continue;
            var plant2 = c.GetComponent<Plant>();
            if (plant2 == null || plant2.GetStatus() == Plant.Status.Healthy)
                return false;
        }
        return true;
    }

    private static bool Cultivated(Vector3 at)
    {
        var heightmap = Heightmap.FindHeightmap(at);
        return heightmap != null && heightmap.IsCultivated(at);
    }

    /// <summary>The nearest snap point of a building near the ghost, and the building's heading.</summary>
    private static bool BuildingAnchor(Vector3 at, out Vector3 anchor, out Quaternion frame)
    {
        // best starts at 0.25, the square of 0.5 m: snap points are gathered within 2 m, but only
        // those within half a metre are taken.
        anchor = at;
        frame = aimFrame;
        var best = 0.25f;
        var found = false;
        buildingPoints.Clear();
        buildingPieces.Clear();
        try
        {
            Piece.GetSnapPoints(at, 2f, buildingPoints, buildingPieces);
            foreach (var point in buildingPoints)
            {
                if (point == null)
                    continue;
                var piece = point.GetComponentInParent<Piece>();
                // Snap points that belong to plants, or to pieces without a valid network view,
                // are skipped.
                if (piece == null || piece.GetComponent<Plant>() != null || piece.m_nview == null || !piece.m_nview.IsValid())
                    continue;
                var distance = (point.position - at).sqrMagnitude;
                if (distance > best)
                    continue;
                best = distance;
                found = true;
                anchor = point.position;
                anchor.y = at.y;
                // Only the building's yaw is used, so the bed stays level.
                frame = Quaternion.Euler(0f, piece.transform.eulerAngles.y, 0f);
            }
            return found;
        }
        finally
        {
            buildingPoints.Clear();
            buildingPieces.Clear();
        }
    }

    /// <summary>A pad the plant would touch is not free: someone else's plant is standing on it, or a plant you
    /// already laid is.</summary>
    private static bool Taken(Vector3 at, float step)
        => Nearest(at, step * 0.35f, null) != null;

    /// <summary>The nearest planting to the point, other than the one given.</summary>
    private static Component Nearest(Vector3 at, float radius, Component except)
    {
        // The sphere gathers candidates, but the nearest is picked by horizontal distance alone.
        if (mask == 0)
            mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        int n = Physics.OverlapSphereNonAlloc(at, radius, Plant.s_colliders, mask);
        Component found = null;
        var best = float.MaxValue;
        for (var i = 0; i < n; i++)
        {
            var p = Sowing(Plant.s_colliders[i]);
            if (p == null || p == except)
                continue;
            var d = p.transform.position - at;
            d.y = 0f;
            if (d.sqrMagnitude >= best)
                continue;
            best = d.sqrMagnitude;
            found = p;
        }
        return found;
    }

    /// <summary>The plant or crop whose collider this is, whether this collider is the plant's own or a child
    /// of it.</summary>
    private static Component Sowing(Collider c)
    {
        // Plants are found first, then crops, then any pickable carrying a bed record.
        if (c == null) return null;
        Plant plant = c.GetComponentInParent<Plant>();
        if (plant != null) return plant;
        var pickable = c.GetComponentInParent<Pickable>();
        if (pickable == null) return null;
        if (Farming.IsCrop(pickable.gameObject)) return pickable;
        // Any other pickable counts only if a bed wrote its square into it.
        var zdo = Record(pickable);
        return zdo != null && zdo.GetFloat(KAngle, -1f) >= 0f ? pickable : null;
    }

    /// <summary>The ZDO a laid plant writes its square into.</summary>
    private static ZDO Record(Component p)
    {
        // Null when the component has no valid network view.
        var nview = p != null ? p.GetComponent<ZNetView>() : null;
        return nview != null && nview.IsValid() ? nview.GetZDO() : null;
    }

    /// <summary>The nearest planting, for a test.</summary>
    internal static Component NearestForTest(Vector3 at, float radius) => Nearest(at, radius, null);

    /// <summary>Marks a plant the way one of the bed's own is marked, without sowing one.</summary>
    internal static void TagForTest(Component c, float angle, float step)
    {
        // Writes the same two keys that tagging writes.
        var zdo = Record(c);
        if (zdo == null) return;
        zdo.Set(KAngle, angle);
        zdo.Set(KStep, step);
    }

    /// <summary>Whether a plant carries the square and what it is, for a test.</summary>
    internal static bool RecordForTest(Component c, out float angle, out float step)
    {
        // Reports true only when a stored angle exists, with -1 and 0 meaning none.
        var zdo = Record(c);
        angle = zdo != null ? zdo.GetFloat(KAngle, -1f) : -1f;
        step = zdo != null ? zdo.GetFloat(KStep, 0f) : 0f;
        return angle >= 0f;
    }

    /// <summary>
    /// The bed a planting belongs to: the square written into it, else the line to its nearest neighbour,
    /// else the wheel's angle and the given step.
    /// </summary>
    private static bool Bed(Component p, float own, out float angle, out float step)
    {
        // Starts from the wheel's angle and the caller's step. A record is used only if its angle
        // is non-negative and its step exceeds SpacingStep.
        angle = bedAngle;
        step = own;
        var zdo = Record(p);
        if (zdo != null)
        {
            var a = zdo.GetFloat(KAngle, -1f);
            var s = zdo.GetFloat(KStep, 0f);
            if (a >= 0f && s > SpacingStep)
            {
                angle = a;
                step = s;
                return true;
            }
        }
        // Without a record, the nearest other planting within 2.5 cells gives the line. With no
        // planting there, or one closer than 0.2 m, the defaults are kept; every path still
        // returns true.
        var row = Nearest(p.transform.position, Mathf.Max(own, 1f) * 2.5f, p);
        if (row == null)
            return true;
        var d = row.transform.position - p.transform.position;
        d.y = 0f;
        if (d.magnitude < 0.2f)
            return true;
        // A square grid looks the same every quarter turn, so the angle is folded into 0..90. A
        // neighbour 1 m due east gives Atan2 = 90, which folds to 0, and a step of 1.
        angle = Mathf.Repeat(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 90f);
        step = d.magnitude;
        return true;
    }

    /// <summary>Every cell of the bed, row by row, laid from the anchor.</summary>
    private static IEnumerable<Vector3> Bed(Vector3 centre, Quaternion rot, Plant plant)
    {
        var step = aimStep;
        var least = MinStep(plant);
        // A missing, tiny or NaN step falls back to the plant's smallest step.
        if (!(step > 0.05f) || float.IsNaN(step))
            step = least;
        var width = Mathf.Clamp(Plugin.MassPlantWidth.Value, 1, MaxInLine);
        var length = Mathf.Clamp(Plugin.MassPlantLength.Value, 1, MaxInLine);
        var across = rot * Vector3.right * step;
        var along = rot * Vector3.forward * step;
        Extent(out var x0, out _, out var z0, out _);
        // The first cell is the anchor moved by the extent's first column and row; a centred 3 × 3
        // bed starts one cell back and one to the left of the centre.
        var first = centre + across * x0 + along * z0;
        for (var row = 0; row < length; row++)
        {
            var at = first + along * row;
            for (var col = 0; col < width; col++)
            {
                yield return at;
                at += across;
            }
        }
    }

    /// <summary>The cells ordered by their row's distance from the centre, rows ahead before rows behind,
    /// then by distance along the row.</summary>
    private static IEnumerable<Vector3> Nearest(IEnumerable<Vector3> cells, Vector3 centre)
    {
        // Rows are counted by distance from the centre in steps. Cells one row ahead and one row
        // behind are both row 1, and the one ahead sorts first; within a row, the smaller sideways
        // distance sorts first.
        var inverse = Quaternion.Inverse(aimFrame);
        var step = Mathf.Max(0.05f, aimStep);
        var sorted = new List<Vector3>(cells);
        // List.Sort is not stable, so cells that tie on all three keys have no fixed order.
        sorted.Sort((a, b) =>
        {
            var la = inverse * (a - centre);
            var lb = inverse * (b - centre);
            var rowA = Mathf.RoundToInt(Mathf.Abs(la.z) / step);
            var rowB = Mathf.RoundToInt(Mathf.Abs(lb.z) / step);
            if (rowA != rowB)
                return rowA.CompareTo(rowB);
            var behindA = la.z < -0.01f ? 1 : 0;
            var behindB = lb.z < -0.01f ? 1 : 0;
            if (behindA != behindB)
                return behindA.CompareTo(behindB);
            return Mathf.Abs(la.x).CompareTo(Mathf.Abs(lb.x));
        });
        return sorted;
    }

    /// <summary>
    /// No stamina is charged when nothing is held in the right hand or there are no build pieces.
    /// </summary>
    private static float BuildStamina(Player p)
        => p.GetRightItem() == null || p.m_buildPieces == null ? 0f : p.GetBuildStamina();

    /// <summary>How many more plants the seeds and stamina pay for after the one being placed, and which runs
    /// out first.</summary>
    internal static int Affordable(Player p, Piece piece, out Short limit)
    {
        limit = Short.None;
        if (p == null || piece == null)
            return 0;
        // Free building, or the free-build global key, removes every limit.
        if (p.m_noPlacementCost || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            return int.MaxValue;

        var bySeeds = int.MaxValue;
        var inventory = p.GetInventory();
        if (piece.m_resources != null && inventory != null)
        {
            foreach (var requirement in piece.m_resources)
            {
                if (requirement?.m_resItem != null && requirement.m_amount > 0)
                    bySeeds = Mathf.Min(bySeeds,
                        inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true) / requirement.m_amount);
            }
        }
        // The scarcest requirement sets the count, less one for the plant being placed: 7 seeds at
        // 1 each leaves 6 more.
        var seeds = bySeeds == int.MaxValue ? int.MaxValue : Mathf.Max(0, bySeeds - 1);
        var cost = BuildStamina(p);
        // Stamina left after the placed plant, divided by the cost: 50 stamina at a cost of 5 pays
        // for (50 - 5) / 5 = 9 more.
        var stamina = cost > 0f ? Mathf.Max(0, Mathf.FloorToInt((p.GetStamina() - cost) / cost)) : int.MaxValue;
        // On a tie, seeds are named the limit. With no finite limit at all, this returns
        // int.MaxValue and Short.None.
        if (seeds <= stamina)
        {
            if (seeds != int.MaxValue)
                limit = Short.Seeds;
            return seeds;
        }
        limit = Short.Stamina;
        return stamina;
    }

    /// <summary>Plants the rest of the bed around the piece the player just placed.</summary>
    private static void Sow(Player p, Piece piece, Plant plant, Vector3 centre, Quaternion rot)
    {
        // If the press matches the preview, the square the player saw is reused; otherwise it is
        // worked out again here.
        if (Shown(centre))
        {
            aimFrame = shownFrame;
            aimStep = shownStep;
            aimJoined = shownJoined;
        }
        else
            Aim(centre, plant, out _);

        var free = p.m_noPlacementCost || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        var planted = 0;
        var budget = Affordable(p, piece, out var limit);
        var stopped = false;
        // The placed plant's own cell is reached as well and skipped by the distance check below.
        foreach (var cell in Nearest(Bed(centre, aimFrame, plant), centre))
        {
            if (!Ground(cell, out var ground))
                continue;
            if ((ground - centre).sqrMagnitude < 0.01f || Taken(ground, aimStep))
                continue;
            // Cells skipped for soil, room or access do not use up the budget; only actual
            // placements do.
            if (planted >= budget)
            {
                stopped = true;
                break;
            }
            // Requirements and stamina are checked again before every plant, because each
            // placement uses them up.
            if (!free && !p.HaveRequirements(piece, Player.RequirementMode.CanBuild))
            {
                stopped = true;
                limit = Short.Seeds;
                break;
            }
            if (!p.HaveStamina(BuildStamina(p)))
            {
                stopped = true;
                limit = Short.Stamina;
                break;
            }
            if (plant.m_needCultivatedGround && !Cultivated(ground))
                continue;
            if (!Free(plant, ground) || !PrivateArea.CheckAccess(ground, 0f, false, false))
                continue;

            // This PlacePiece re-enters the patches. busy makes the postfix return, so no new bed
            // starts, and tagging stays on, so SetCreator stamps this plant with the bed's square.
            QuietLog.Run(() => p.PlacePiece(piece, ground, rot, false, false));
            // One set of resources is taken per extra plant.
            if (!free)
                p.ConsumeResources(piece.m_resources, 0, -1, 1);
            p.UseStamina(BuildStamina(p));
            if (p.m_buildPieces != null && p.m_buildPieces.m_skill != Skills.SkillType.None)
                p.RaiseSkill(p.m_buildPieces.m_skill, 1f);
            planted++;
        }

        // The counts include the plant the player placed.
        if (planted > 0)
            QuietLog.Summary("[Garden bed] " + Utils.GetPrefabName(piece.gameObject) + ": planted " + (planted + 1));
        if (stopped && limit == Short.Stamina)
            Hud.instance?.StaminaBarUppgradeFlash();

        var message = string.Format(L.Id("ui.mass-plant.planted", "Planted: {0}"), planted + 1);
        if (stopped && limit == Short.Seeds)
            message = string.Format(L.Id("ui.mass-plant.planted-seeds", "Planted: {0} - out of seeds"), planted + 1);
        else if (stopped && limit == Short.Stamina)
            message = string.Format(L.Id("ui.mass-plant.planted-stamina", "Planted: {0} - out of stamina"), planted + 1);
        // The message appears only if extra plants went down or the bed stopped short.
        if (planted > 0 || stopped)
            p.Message(MessageHud.MessageType.TopLeft, message, 0, null, false);

        LastPlanted = planted + 1;
        LastShort = stopped ? limit : Short.None;
    }

    /// <summary>For a test: the square and every plant touching it, the way the holding half reads them, and
    /// where the ghost would be put down.</summary>
    public static string Describe(Player p)
    {
        // Runs Aim, so reading this updates the aim state and can show the join message, just as a
        // preview would.
        var ghost = p != null ? p.m_placementGhost : null;
        var plant = ghost != null ? ghost.GetComponent<Plant>() : null;
        if (plant == null)
            return "no sapling in hand - take seeds and aim the ghost at the ground";

        var at = ghost.transform.position;
        Aim(at, plant, out var centre);
        var sb = new StringBuilder();
        sb.Append($"sapling {Utils.GetPrefabName(ghost)}, grow radius {plant.m_growRadius:0.##}, ");
        sb.Append("dense sowing " + (Progress.Current?.Stats?.Has(Stat.PlantCrowding) == true ? "yes" : "no") + "\n");
        sb.Append($"step: own {StepOf(plant):0.###} (smallest {MinStep(plant):0.###} x wheel multiplier {spacing:0.0}), ");
        sb.Append($"taken by the bed {aimStep:0.###}\n");
        sb.Append($"axes {aimFrame.eulerAngles.y:0.#}° (wheel {bedAngle:0.#}°), joined to neighbour: {(aimJoined ? "yes" : "no")}\n");
        sb.Append("attached to a building: " + (aimBuilding ? "yes" : "no") + "\n");
        sb.Append($"bed {Mathf.Clamp(Plugin.MassPlantWidth.Value, 1, MaxInLine)} x {Mathf.Clamp(Plugin.MassPlantLength.Value, 1, MaxInLine)}, ");
        sb.Append($"centre by width {Plugin.MassPlantCentreWidth.Value}, by length {Plugin.MassPlantCentreLength.Value}\n");

        var nearest = Nearest(at, Mathf.Max(StepOf(plant), 1f) * 2.5f, null);
        if (nearest == null)
            sb.Append("no neighbouring plantings nearby\n");
        else
        {
            var zdo = Record(nearest);
            sb.Append($"nearest planting {Utils.GetPrefabName(nearest.gameObject)} at {Vector3.Distance(nearest.transform.position, at):0.##} m, ");
            sb.Append(zdo != null
                ? $"its record: axes {zdo.GetFloat(KAngle, -1f):0.#}°, step {zdo.GetFloat(KStep, 0f):0.###}\n"
                : "no bed record\n");
        }

        // Lists at most six cells, each with the ground point it would use.
        var n = 0;
        foreach (var cell in Bed(centre, aimFrame, plant))
        {
            if (n >= 6) { sb.Append("…\n"); break; }
            sb.Append($"  cell {n}: {cell.x:0.##} {cell.z:0.##}" +
                (Ground(cell, out var on) ? $" -> ground {on.x:0.##} {on.z:0.##}" : " -> no ground") + "\n");
            n++;
        }
        return sb.ToString().TrimEnd();
    }
}
