/*
 * Draws a top-right overlay panel that summarizes the local player's Halls run and rebuilds it at
 * most four times a second. A Harmony postfix on Hud.Update creates the single instance on its
 * first tick, builds the canvas and text once, and then calls Refresh on every frame. Refresh
 * hides the panel when there is no run or route or when the HUD is hidden. Otherwise it writes a
 * rich-text header, an optional trial line with progress from Progress, a fallen line and the
 * active deals, then resizes the panel to fit. Shown returns the current text only while the panel
 * is active.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Encounters.Halls;

// ===========================================================================
//  What the run looks like.
//
//  One panel, top right:  run name with the tier this run is worth, floor, room
//  and trial, and what that trial wants; the active deals; and the line a dead
//  delver gets. It only reads the run and never changes it.
// ===========================================================================

public class HallsHud : MonoBehaviour
{
    /// <summary>
    /// The one instance, shared by the patch, Refresh and Shown; it stays null until the first
    /// Hud.Update tick.
    /// </summary>
    static HallsHud inst;
    TextMeshProUGUI text;
    RectTransform panel;
    /// <summary>
    /// The Time.time before which Refresh skips its work. It starts at 0, so the first call always
    /// builds.
    /// </summary>
    float next;

    /// <summary>What the screen holds right now.</summary>
    public static string Shown => inst != null && inst.panel != null && inst.panel.gameObject.activeSelf
        ? inst.text.text : "";

    /// <summary>
    /// The panel has no Update of its own and is driven entirely by the game's HUD tick through
    /// this postfix.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "Update")]
    static class Tick
    {
        static void Postfix()
        {
            try
            {
                // The object is made on the first tick and kept across scene loads by
                // DontDestroyOnLoad, so later ticks reuse it and never build it twice.
                if (inst == null)
                {
                    var go = new GameObject("PT_HallsHud");
                    DontDestroyOnLoad(go);
                    inst = go.AddComponent<HallsHud>();
                    inst.Build();
                }
                // Any exception is caught and logged through LogOnce, so it never propagates into
                // Hud.Update.
                inst.Refresh();
            }
            catch (Exception e) { LogOnce.Say("[Чертоги]", "панель: " + e.Message + "\n" + e.StackTrace); }
        }
    }

    void Build()
    {
        var c = gameObject.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = 30;
        var cs = gameObject.AddComponent<CanvasScaler>();
        cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        cs.referenceResolution = new Vector2(1920, 1080);
        // Setting matchWidthOrHeight to 1 scales by height alone. At 2160 pixels tall the UI
        // doubles, and a 2560x1080 screen stays at 1x.
        cs.matchWidthOrHeight = 1f;

        var bg = UiKit.Image(transform, "Panel", UiKit.White, new Color(0, 0, 0, 0.45f));
        bg.preserveAspect = false;
        // The panel is anchored and pivoted on the top-right corner, offset 24 left and 330 down,
        // and starts at 360x260. Refresh replaces its height every time it rebuilds.
        panel = UiKit.Rect(bg.gameObject, new Vector2(1f, 1f), new Vector2(-24, -330),
                           new Vector2(360, 260), new Vector2(1f, 1f));
        text = UiKit.Text(panel, "Text", "", 15f, new Color32(233, 218, 189, 255),
                          TextAlignmentOptions.TopLeft);
        UiKit.Stretch(text.gameObject, 12f, 10f, 8f, 8f);
    }

    void Refresh()
    {
        // Rebuilds are throttled to one per 0.25 s. A call at 10.1 sets next to 10.35, so calls at
        // 10.2 and 10.3 return early.
        if (Time.time < next) return;
        next = Time.time + 0.25f;
        var run = HallsRun.Mine;
        // When hidden, the panel is deactivated, and Shown then returns an empty string.
        bool show = run != null && run.Route != null && !UiKit.HudHidden();
        panel.gameObject.SetActive(show);
        if (!show) return;

        var sb = new StringBuilder();

        int tier = run.Tier;
        sb.Append("<color=#e5c581>").Append(HallsDefs.Name);
        // A tier of 0 or below adds no numeral after the name.
        if (tier > 0) sb.Append(" ").Append(HallsDefs.TierRoman(tier));
        sb.Append("</color>");

        var pl = Player.m_localPlayer;
        // Phase 3 shows the treasury label. A node of 0 or more shows depth out of the route's
        // rooms plus the floor, and a negative node means the first hall.
        if (run.Phase == 3)
            sb.Append("  ").Append(L.Id("enc.halls.treasury", "Treasury"));
        else if (run.Node >= 0)
            sb.Append("  ").Append(string.Format(L.Id("enc.halls.room-of", "room {0} of {1}"),
                                                 run.Depth, run.Route.Rooms))
              .Append("  ").Append(string.Format(L.Id("enc.halls.floor", "Floor {0}"),
                                                 run.RunFloor(run.Node)));
        else
            sb.Append("  ").Append(L.Id("enc.halls.first-hall", "First hall"));
        sb.Append('\n');

        // The trial line appears only in phase 1 while the player stands inside the room.
        if (run.Phase == 1 && run.InRoom(pl.transform.position))
        {
            var tr = run.CurrentTrial;
            sb.Append(HallsDefs.TrialName(tr)).Append(": <color=#a19c88>")
              .Append(HallsDefs.TrialGoal(tr)).Append("</color>");
            string prog = Progress(run, tr);
            // Trials without a counter return an empty string from Progress, so nothing is
            // appended.
            if (prog.Length > 0) sb.Append("  <color=#e5c581>").Append(prog).Append("</color>");
            sb.Append('\n');
        }
        else if (run.Phase == 2 && run.Offered.Count > 0)
            sb.Append("<color=#a19c88>")
              .Append(L.Id("enc.halls.hud-choose", "Swear an oath at the Keeper, then choose a door"))
              .Append("</color>\n");
        else if (run.Status == 0)
            sb.Append("<color=#a19c88>")
              .Append(L.Id("enc.halls.hud-start", "Choose a door to begin. Everyone here joins the party"))
              .Append("</color>\n");

        // A dead delver should read that plainly.
        if (run.Party.Count > 0 && !run.Living.Contains(pl.GetPlayerID()))
            sb.Append("<color=#e0a060>").Append(HallsUI.Message("fallen")).Append("</color>\n");

        // The deals text always comes last, after the status lines.
        sb.Append(HallsUI.ActiveDeals(run.Deals));

        text.text = sb.ToString();
        var size = text.GetPreferredValues(sb.ToString(), 336f, 0f);
        // Height is the text's measured height plus 20, clamped to 60..520. A measured 180 gives
        // 200, and 600 gives 520. The 336 measuring width leaves 24 of the panel's 360.
        panel.sizeDelta = new Vector2(360, Mathf.Clamp(size.y + 20f, 60f, 520f));
    }

    /// <summary>
    /// Builds the short progress string for a trial, or an empty string for any trial not listed.
    /// </summary>
    static string Progress(HallsRun run, Trial tr)
    {
        var z = run.Z;
        int done = z.GetInt("h.p", 0);
        switch (tr)
        {
            // Watch rounds the seconds up, so 0.2 s left shows "1 s". At 0 or less it shows the
            // finish text.
            case Trial.Watch: return Mathf.CeilToInt(run.WatchLeft) > 0
                                     ? Mathf.CeilToInt(run.WatchLeft) + " s"
                                     : L.Id("enc.halls.finish", "finish them");
            case Trial.Seals:
            // Seals and Hearths share one counter clamped to 3, so a stored 5 shows "3/3".
            case Trial.Hearths: return Mathf.Min(done, 3) + "/3";
            case Trial.Bowls: return Enumerable.Range(0, 3).Count(i => run.BowlFill(i) >= 3) + "/3";
            // The count from Mobs(3, -1) is subtracted from 3. With one left the display is "2/3".
            case Trial.Hunt: return (3 - run.Mobs(3, -1).Count) + "/3";
            case Trial.Altars: return Enumerable.Range(0, run.AltarCount()).Count(run.AltarLit) + "/" + run.AltarCount();
            // Monolith charge is read against 60 and clamped to 0..1, so a charge of 30 is passed
            // to Pct as 0.5.
            case Trial.Monolith: return HallsDefs.Pct(Mathf.Clamp01(run.MonolithCharge / 60f));
            case Trial.Blight: return Enumerable.Range(0, run.CoreAnchors().Count)
                                        .Count(i => run.SealState(i) == 2) + "/" + run.CoreAnchors().Count;
            case Trial.Rift:
            {
                // For Rift, the "h.hits" string is parsed into counts by index. Indices 0 and 1
                // each count as done at 3 or more.
                var h = HallsRun.Counts(z.GetString("h.hits", ""));
                return Enumerable.Range(0, 2).Count(i => h.TryGetValue(i, out int v) && v >= 3) + "/2";
            }
            default: return "";
        }
    }
}
