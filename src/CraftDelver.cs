using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
/// <summary>A way out that works, a lantern that lives where a lantern belongs, and a second sweep at a dungeon's own stock.</summary>
public static class CraftDelver
{
    private static StatSet S => Progress.Current?.Stats;
    private static bool Has(Stat s) => S?.Has(s) ?? false;

    // ---- Way out -------------------------------------------------------------------------------

    private static GameObject hud;
    private static RectTransform arrow;
    private static TextMeshProUGUI dist;
    private static Teleport exit;
    private static float nextFind;

    /// <summary>The halls' own exit point while you are in them; it outranks the interior link.</summary>
    private static Vector3? hallsExit;

    private static void EnsureHud()
    {
        if (hud != null) return;
        hud = new GameObject("PT_WayOut");
        // Survives scene loads, so the same overlay is reused rather than rebuilt for each world.
        UnityEngine.Object.DontDestroyOnLoad(hud);
        var c = hud.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = 5;

        var glyph = UI.UiKit.Text(hud.transform, "Arrow", "▲", 34, new Color(0.96f, 0.84f, 0.58f), TextAlignmentOptions.Center, false);
        arrow = glyph.rectTransform;
        arrow.anchorMin = arrow.anchorMax = new Vector2(0.5f, 1f);
        arrow.anchoredPosition = new Vector2(0, -60f);
        arrow.sizeDelta = new Vector2(48, 48);

        dist = UI.UiKit.Text(hud.transform, "Dist", "", 18, new Color(0.96f, 0.92f, 0.82f), TextAlignmentOptions.Center, false);
        var distRect = dist.rectTransform;
        distRect.anchorMin = distRect.anchorMax = new Vector2(0.5f, 1f);
        distRect.anchoredPosition = new Vector2(0, -96f);
        distRect.sizeDelta = new Vector2(240, 26);
        glyph.raycastTarget = dist.raycastTarget = false;
    }

    /// <summary>
    /// The nearest teleport on about the player's level. Teleports more than 120 m above or below
    /// are skipped, and so are those whose target lies high up in the sky.
    /// </summary>
    private static Teleport FindExit(Vector3 me)
    {
        Teleport best = null;
        var bestD = float.MaxValue;
        foreach (var t in UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
        {
            if (t == null) continue;
            if (Mathf.Abs(t.transform.position.y - me.y) > 120f) continue;
            // Skips teleports whose target point is above 3000, which is not a way out at ground
            // level.
            if (t.m_targetPoint != null && t.m_targetPoint.transform.position.y > 3000f) continue;
            // The squared distance is enough to order candidates and avoids a square root.
            float d = (t.transform.position - me).sqrMagnitude;
            if (d < bestD) { bestD = d; best = t; }
        }
        return best;
    }

    /// <summary>
    /// Where the way out is, while there is one: the halls' exit point when there is one,
    /// otherwise the nearest interior link.
    /// </summary>
    private static void WayOut(Player p)
    {
        if (!Has(Stat.WayOut) || !p.InInterior())
        {
            if (hud != null && hud.activeSelf) hud.SetActive(false);
            exit = null;
            return;
        }
        EnsureHud();
        // Re-searches every two seconds, or at once while nothing has been found, because
        // FindObjectsByType walks the whole scene.
        if (Time.time >= nextFind || (exit == null && hallsExit == null))
        {
            nextFind = Time.time + 2f;
            hallsExit = PassiveTree.Encounters.Halls.HallsDelver.ExitPoint(p.transform.position);
            // The interior link only when the halls gave no exit point.
            exit = hallsExit == null ? FindExit(p.transform.position) : null;
        }
        if (exit == null && hallsExit == null) { hud.SetActive(false); return; }
        if (!hud.activeSelf) hud.SetActive(true);

        // Height is dropped so the arrow shows the bearing on the ground plane. The exit is
        // null-checked just above whenever hallsExit is null.
        Vector3 to = (hallsExit ?? exit.transform.position) - p.transform.position; to.y = 0;
        Vector3 fwd = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward;
        fwd.y = 0;
        float a = Vector3.SignedAngle(fwd, to, Vector3.up);
        // The sign is flipped because a UI rotation about z turns counter-clockwise, while
        // SignedAngle is positive to the right.
        arrow.localRotation = Quaternion.Euler(0, 0, -a);
        dist.text = string.Format(L.Id("ui.delve.way-out", "Way out: {0} m"), Mathf.RoundToInt(to.magnitude));
    }

    // ---- Lantern on the belt -------------------------------------------------------------------

    private static bool IsLantern(ItemDrop.ItemData it) => it?.m_dropPrefab != null && it.m_dropPrefab.name == "Lantern";

    internal static void RegisterBelt()
    {
        // A light worn on the belt does not occupy a hand, so the usual exclusion does not apply.
        // The two hands are up to the lantern itself.
        BeltSlot.Register(it => IsLantern(it) && Has(Stat.BeltLantern));
    }

    /// <summary>
    /// The done flag makes the belt rule register once, even when ObjectDB wakes again on a later
    /// world load.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB_Belt { private static bool done; private static void Postfix() { if (done) return; done = true; RegisterBelt(); } }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class Lantern_Tooltip
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (!IsLantern(item) || !Has(Stat.BeltLantern)) return;
            // Appended rather than overwritten: it carries the durability hint and anyone else's.
            __result += "\n<color=#C9CFD6>" + L.Id("ui.delve.belt-hint", "Worn on the belt, not in the hand") + "</color>";
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Player_Update
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            WayOut(__instance);
            if (Time.time < nextSlow) return;
            nextSlow = Time.time + 0.5f;
        }
    }

    private static float nextSlow;

    // ---- Second sweep on a re-entry ------------------------------------------------------------
    //
    // A world chest that has been emptied fills again from its own table once a set number of
    // days has passed.

    private const string SweepKey = "pt.sweep.at";

        private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
    /// <summary>
    /// Falls back to 1800 seconds a day when EnvMan is not up yet.
    /// </summary>
    private static double Wait => Tunables.Of("sweep.days") * (EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800L);

    private static bool SweepChest(Container c)
    {
        if (!WorldChests.IsWorld(c)) return false;
        var t = WorldChests.TableOf(c);
        return t != null && t.m_drops.Count > 0;
    }

    /// <summary>Whether the clock on this chest has come round. Exposed for the hover text and the signs.</summary>
    internal static bool RefillsAt(Container c, out double at)
    {
        at = 0;
        var zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
        // The mark is stored as a float, and a value of zero means there is no mark at all.
        float t = zdo?.GetFloat(SweepKey, 0f) ?? 0;
        if (t <= 0) return false;
        at = t + Wait;
        return true;
    }

    internal static string Clock(double left)
    {
        int s = (int)Math.Max(0, left);
        // Hours are not wrapped, so 90061 seconds shows as 25:01:01.
        return $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
    }

    internal static double WorldNow => Now;

    // ---- Wiring --------------------------------------------------------------------------------

    /// <summary>
    /// Mark the moment a sweepable chest is seen empty. Only the owner writes the mark.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.OnContainerChanged))]
    private static class Chest_Changed
    {
        private static void Postfix(Container __instance)
        {
            var c = __instance;
            var zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            if (zdo == null || !c.m_nview.IsOwner()) return;
            if (!Has(Stat.SecondSweep) || !SweepChest(c)) return;
            // Only a chest that is open in the local inventory window.
            if (InventoryGui.instance?.m_currentContainer != c) return;
            // A mark is written only for the first time the chest is seen empty, so reopening it
            // does not push the refill time back.
            if (c.GetInventory().NrOfItems() == 0 && zdo.GetFloat(SweepKey, 0f) <= 0) zdo.Set(SweepKey, (float)Now);
        }
    }

    /// <summary>
    /// Refill a sweepable chest once its clock has elapsed. The owner gate keeps others from
    /// writing, and the inventory guard stops a refill over loot still in it.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
    private static class Chest_Refill
    {
        private static void Postfix(Container __instance)
        {
            var c = __instance;
            var zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            // Skipped while someone has the chest open, so loot never appears under their hands.
            if (zdo == null || !c.m_nview.IsOwner() || c.IsInUse()) return;
            float at = zdo.GetFloat(SweepKey, 0f);
            if (at <= 0 || Now - at < Wait) return;
            // The mark is cleared even when the chest still holds items, so the clock only starts
            // again once the chest is emptied again.
            zdo.Set(SweepKey, 0f);
            if (c.GetInventory().NrOfItems() == 0)
            {
                // A fresh roll, not the old list.
                zdo.Set("pt.wrand", false);
                c.AddDefaultItems();
                WorldChests.FillIfEmpty(c);
                // Re-arm the key case flags so the chest's stock returns with the rest.
                zdo.Set("pt.chestq", false);
                zdo.Set("pt.chestr", false);
                c.Save();
                try { DungeonKeyCases.RestoreAround(c.transform.position); }
                catch (Exception e) { LogOnce.Say("[Ключи подземелья]", e.Message, true); }
            }
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static class Chest_Hover
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            var zdo = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
            float at = zdo?.GetFloat(SweepKey, 0f) ?? 0;
            if (at <= 0) return;
            // Clamped at zero, so the hover text shows 0:00:00 rather than a negative time once
            // the refill is due.
            double left = Wait - (Now - at);
            if (left < 0) left = 0;
            __result += "\n<color=#C9CFD6>" + string.Format(L.Id("ui.delve.refills", "Refills in {0}"), Clock(left)) + "</color>";
        }
    }
}
}
