/*
 * Lets the local player eat forage as extra snacks on top of normal food, and shows each snack as
 * a timed icon. The CanEat and EatFood prefixes take over only for forage that qualifies, and each
 * eaten snack becomes a scaled entry with an absolute expiry time in the shared static list. The
 * GetTotalFoodValue postfix adds the live entries to the player's food totals. The Hud.UpdateFood
 * postfix draws the badges, and leaving the world empties the list. No timer runs: every patch
 * first drops expired entries itself.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree {
  // Snacking: eating forage gives its health / stamina / eitr (scaled by snack.share)
  // for its burn time (at least 30 s), several different snacks at once, time under
  // each snack icon. Cap = snack.max; share = snack.share.
  public static class CraftSnack {
    /// <summary>
    /// Until is an absolute Time.time deadline, and Length is the full duration, which the HUD uses
    /// to fade the icon.
    /// </summary>
    private class Snack { public ItemDrop.ItemData Item; public float Health, Stamina, Eitr, Until, Length; }
    private static readonly List<Snack> snacks = new List<Snack>();
    private static StatSet S => Progress.Current?.Stats;
    /// <summary>
    /// When there is no current progress, S is null and Has returns false, so every patch falls
    /// back to vanilla behaviour.
    /// </summary>
    private static bool Has(Stat s) => S?.Has(s) ?? false;

    [HarmonyPatch(typeof(Player), nameof(Player.CanEat))]
    private static class Player_CanEat {
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(Player __instance, ItemDrop.ItemData item, bool showMessages, ref bool __result) {
        // Returning true lets vanilla CanEat decide for items that are not snacks or for other
        // players.
        if (!Snackable(__instance, item)) return true;
        snacks.RemoveAll(s => Time.time >= s.Until);
        // A snack that is already active is allowed even at the cap, because eating it replaces
        // the old entry rather than adding one.
        __result = Active(item) || snacks.Count < Max;
        if (!__result && showMessages)
          __instance.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.snack.full", "No room for another snack ({0} at once)"), Max));
        return false;
      }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
    private static class Player_Eat {
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result) {
        if (!Snackable(__instance, item)) return true;
        snacks.RemoveAll(s => Time.time >= s.Until);
        // Repeats the cap check so that EatFood enforces the limit on its own.
        if (!Active(item) && snacks.Count >= Max) { __result = false; return false; }
        float share = Tunables.Of("snack.share");
        // Sets a 30 s minimum: a burn time of 20 gives 30 s, and a burn time of 600 gives 600 s.
        float secs = Mathf.Max(30f, item.m_shared.m_foodBurnTime);
        // Removing any entry with the same item name means a re-eaten snack restarts its timer
        // instead of stacking.
        snacks.RemoveAll(s => s.Item.m_shared.m_name == item.m_shared.m_name);
        // Values are scaled by the share, so food 20 with share 0.5 stores Health 10.
        snacks.Add(new Snack { Item = item.Clone(), Health = item.m_shared.m_food * share,
          Stamina = item.m_shared.m_foodStamina * share, Eitr = item.m_shared.m_foodEitr * share,
          Until = Time.time + secs, Length = secs });
        __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize(string.Format(L.Id("ui.snack.eaten", "Snack: {0}"), item.m_shared.m_name)));
        // Returning false skips vanilla EatFood, so a snack never takes a vanilla food slot.
        __result = true; return false;
      }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    private static class Player_Food {
      [HarmonyPriority(Priority.First)]
      private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr) {
        // Adds onto whatever the vanilla totals already hold, and only for the local player.
        if (__instance != Player.m_localPlayer || snacks.Count == 0) return;
        snacks.RemoveAll(s => Time.time >= s.Until);
        foreach (var s in snacks) { hp += s.Health; stamina += s.Stamina; eitr += s.Eitr; }
      }
    }

    // badges + time row: their own UI layer (heads-up), icons beside the vanilla food icons
    private static GameObject layer;
    private static readonly List<(Image img, TextMeshProUGUI text)> badges = new List<(Image img, TextMeshProUGUI text)>();
    /// <summary>
    /// Requires the three food values to sum above zero and the drop prefab to pass the forage
    /// check.
    /// </summary>
    private static bool Snackable(Player p, ItemDrop.ItemData it) =>
      p == Player.m_localPlayer && Has(Stat.Snacking) && it?.m_shared != null
      && it.m_shared.m_food + it.m_shared.m_foodStamina + it.m_shared.m_foodEitr > 0f
      && it.m_dropPrefab != null && Gathering.IsForagePublic(it.m_dropPrefab);
    private static bool Active(ItemDrop.ItemData item) => snacks.Exists(s => s.Item.m_shared.m_name == item.m_shared.m_name);
    /// <summary>
    /// Rounds the tunable with a floor of 1, so 2.6 becomes 3 and 0 becomes 1.
    /// </summary>
    private static int Max => Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("snack.max")));

    /// <summary>
    /// Creates a single overlay canvas on first use and keeps it across scene loads.
    /// </summary>
    private static void EnsureLayer() {
      if (layer != null) return;
      layer = new GameObject("PT_Snacks");
      Object.DontDestroyOnLoad(layer);
      Canvas canvas = layer.AddComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      canvas.sortingOrder = 4;
    }
    /// <summary>
    /// Grows the badge pool up to index i and never shrinks it. The 16 px time strip's top sits 2
    /// px above the icon's bottom edge, so the time hangs just below the icon.
    /// </summary>
    private static (Image img, TextMeshProUGUI text) Badge(int i) {
      while (badges.Count <= i) {
        GameObject go = new GameObject("Snack" + badges.Count, typeof(RectTransform));
        go.transform.SetParent(layer.transform, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        Image img = go.AddComponent<Image>();
        img.preserveAspect = true;
        img.raycastTarget = false;
        TextMeshProUGUI t = UI.UiKit.Text(go.transform, "Time", "", 12f, Color.white);
        RectTransform trt = t.rectTransform;
        trt.anchorMin = new Vector2(0f, 0f);
        trt.anchorMax = new Vector2(1f, 0f);
        trt.pivot = new Vector2(0.5f, 1f);
        trt.anchoredPosition = new Vector2(0f, 2f);
        trt.sizeDelta = new Vector2(0f, 16f);
        t.raycastTarget = false;
        badges.Add((img, t));
      }
      return badges[i];
    }

    // food icons track the snacks (icon = the snack's item, time under the icon)
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateFood))]
    private static class Hud_Food {
      private static void Postfix(Hud __instance) {
        snacks.RemoveAll(s => Time.time >= s.Until);
        // Skips all work until the first snack exists. Once the layer exists it keeps running so
        // that stale badges get hidden.
        if (snacks.Count == 0 && layer == null) return;
        EnsureLayer();
        var foodIcons = __instance.m_foodIcons;
        // Loops to the larger of the two counts so that badges beyond the current snacks are
        // turned off.
        for (int i = 0; i < Mathf.Max(snacks.Count, badges.Count); i++) {
          var b = Badge(i);
          bool on = i < snacks.Count && foodIcons != null && foodIcons.Length > 0;
          b.img.gameObject.SetActive(on);
          if (!on) continue;
          // Any snack past the last vanilla icon takes that last icon's slot.
          RectTransform slot = foodIcons[Mathf.Min(i, foodIcons.Length - 1)].rectTransform;
          Vector3[] c = new Vector3[4];
          slot.GetWorldCorners(c);                                 // exact slot rect, all icon sets
          Canvas rc = slot.GetComponentInParent<Canvas>()?.rootCanvas;
          // An overlay canvas needs a null camera for the screen conversion, while camera-rendered
          // canvases need their own camera. Screen points match this overlay layer's positions.
          Camera camera = rc != null && rc.renderMode != RenderMode.ScreenSpaceOverlay ? rc.worldCamera : null;
          for (int k = 0; k < 4; k++) c[k] = RectTransformUtility.WorldToScreenPoint(camera, c[k]);
          float w = c[2].x - c[0].x, h = c[2].y - c[0].y;
          RectTransform rt = (RectTransform)b.img.transform;
          rt.sizeDelta = new Vector2(w, h) * 0.8f;                 // 10% inside each border
          // With an icon width of 50, the centre is 31 px left of the icon and the 40 px badge
          // spans from 51 to 11 px left of it.
          rt.position = new Vector3(c[0].x - w * 0.62f, (c[0].y + c[2].y) * 0.5f, 0f); // in the gutter left of the icons
          Snack s = snacks[i];
          b.img.sprite = s.Item.GetIcon();
          float left = s.Until - Time.time;
          // Alpha goes from 1 when fresh to 0.55 at expiry, so half the time left gives 0.775.
          b.img.color = new Color(1, 1, 1, 0.55f + 0.45f * Mathf.Clamp01(left / s.Length));
          int sec = Mathf.CeilToInt(left);
          // 59.1 s rounds up to 60 and shows "1m", while 45.3 s shows "46s".
          b.text.text = sec >= 60 ? $"{sec / 60}m" : $"{sec}s";
        }
      }
    }

    // clean slate when the world is left
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    private static class Exit {
      private static void Prefix() {
        // Badges are hidden, not destroyed, and the persistent layer reuses them in the next
        // world.
        snacks.Clear();
        foreach (var b in badges) if (b.img != null) b.img.gameObject.SetActive(false);
      }
    }
  }
}
