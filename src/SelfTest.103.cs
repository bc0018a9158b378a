/*
 * Sets up self-test scenes and checks them. Searches over the world generator's biome and height
 * find a flat meadow, a slope or a flat patch of a biome. The camera, props and rooted rare
 * creatures are then placed there, and ground telegraph meshes are measured against the terrain.
 * Static fields shared across the class's parts carry state between these helpers and the
 * Harmony-shaped hooks: tgHidden, lastMessage, tcOn, tcPointer and dwFilming. The dowsing demo
 * opens the large map, pins the map paper and glides it toward the treasure while DwFilm captures
 * frames and DwTap records sound. It then checks that the treasure is found and marked, and takes
 * its keys and items back out.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{

    /// What a swing or a throw costs now, as the game's own maths prices it, and what kind of
    /// attack it is. Read from inside the attack itself, the frame the game asks, so the
    /// stat-half-cost buff and the charged throw are their numbers and not the base.
    static IEnumerator MeasureAttackCost(Player p, bool secondary, CostBox box)
    {
        // These values remain -1 and empty when the attack does not start, which tells the caller
        // nothing was measured.
        box.Value = -1f; box.Kind = "";
        // Stamina is topped up first so the attack's start does not hang on the player's current
        // stamina.
        p.AddStamina(999f);
        bool started = p.StartAttack(null, secondary);
        var a = p.m_currentAttack;
        if (started && a != null)
        {
            // The cost is read through reflection on the live attack object, while its buffs and
            // charge are in force.
            box.Value = (float)AccessTools.Method(typeof(Attack), "GetAttackStamina").Invoke(a, null);
            box.Kind = a.m_attackType.ToString();
        }
        yield return W(2.2f);                      // past the swing or the throw, either way it ends
        // Any attack still running is stopped and cleared, so the next measurement begins from
        // rest.
        if (p.m_currentAttack != null) { p.m_currentAttack.Stop(); p.m_currentAttack = null; }
        yield return W(0.2f);
    }

    /// Where the window's middle has to sit, in the map panel's own units, for the cross on its
    /// sheet to lie on the given spot in the world.
    static Vector2 DwCentreFor(PinnedMap w, TreasureMaps.Record rec, Vector3 world)
    {
        var root = TreasureMapPins.Root;
        // The map point is taken into the root panel's space, then the cross's offset from the
        // window's middle is subtracted. That offset is CrossPixel divided by 384, less 0.5 on
        // each axis, times the window width. A cross at (288,192) in a 400-wide window gives
        // (100,0), so the middle sits 100 units left of the spot.
        return (Vector2)root.InverseTransformPoint(TreasureMapDowse.PointOf(Minimap.instance, world)) -
            (TreasureMapPaper.CrossPixel(rec) / 384f - new Vector2(0.5f, 0.5f)) * w.Rt.sizeDelta.x;
    }

    /// Size the window so the treasure's ground on the sheet matches the map's scale, times `ratio`.
    static void DwSize(PinnedMap w, TreasureMaps.Record rec, float ratio)
    {
        var root = TreasureMapPins.Root;
        float mpu = TreasureMapDowse.MetresPerUnit(Minimap.instance, root);
        // The treasure's ground in panel units, rec.Size / mpu, is scaled by ratio and divided by
        // the panel height. With 120 m, 2 metres per unit, ratio 1 and a 600-high panel, SetSize
        // gets 0.1.
        w.SetSize(rec.Size / mpu * ratio / root.rect.height);
    }

    /// Leftovers from runs that died before the last one could take them back out: their WorldKeys
    /// and inventory, so a site the filming unfound does not read as found forever, and one map
    /// left in a pocket does not read as twenty.
    static void DwSweep(Player p)
    {
        // Records whose ids start "dw" or "dd", compared ordinally, belong to these runs; the demo
        // makes its ids with "dd".
        var ours = TreasureMaps.All().Where(r => r.Id.StartsWith("dw", System.StringComparison.Ordinal) || r.Id.StartsWith("dd", System.StringComparison.Ordinal)).Select(r => r.Id).ToList();
        if (ours.Count == 0) return;
        foreach (var id in ours)
        {
            // Both the view key and the found key go, so a later run starts with the site neither
            // viewed nor found.
            WorldKeys.Remove("pov_tmapview_" + id);
            WorldKeys.Remove("pov_tmapfound_" + id);
        }
        Finish(p, ours);
        Line("  (left by an earlier run and taken out: " + string.Join(", ", ours) + ")");
    }

    /// Move the window on the map panel so its cross lies over the given ground on the world map.
    static void DwPlace(PinnedMap w, TreasureMaps.Record rec, Vector3 world)
    {
        w.MoveTo(DwCentreFor(w, rec, world), true);
    }

    static bool dwFilming;

    /// Films the screen while dwFilming holds: every 30 ms a frame is captured at the end of the
    /// frame, scaled to 1120 pixels wide, and its JPEG written to `dir` on a worker thread.
    static IEnumerator DwFilm(string dir)
    {
        System.IO.Directory.CreateDirectory(dir);
        var eof = new WaitForEndOfFrame();
        while (dwFilming)
        {
            // The wait uses real time, so a slowed or paused game still films. The capture and
            // encoding come on top of it, so frames land somewhat more than 30 ms apart.
            yield return new WaitForSecondsRealtime(0.030f);
            yield return eof;
            Texture2D full = null, small = null; RenderTexture rt = null;
            try
            {
                full = ScreenCapture.CaptureScreenshotAsTexture();
                // The height keeps the screen's aspect, rounded to an even number of at least 2:
                // 1920×1080 gives 630, and a result of 631 would become 630.
                int w = 1120, h = Mathf.Max(2, Mathf.RoundToInt(full.height * w / (float)full.width) / 2 * 2);
                rt = RenderTexture.GetTemporary(w, h, 0);
                Graphics.Blit(full, rt);
                // The active render texture is swapped to rt so ReadPixels reads the scaled frame,
                // then put back.
                var old = RenderTexture.active; RenderTexture.active = rt;
                small = new Texture2D(w, h, TextureFormat.RGB24, false);
                small.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                small.Apply(false);
                RenderTexture.active = old;
                var bytes = small.EncodeToJPG(86);
                // The name comes from the millisecond clock, so the frames sort in the order they
                // were taken.
                var file = System.IO.Path.Combine(dir, "f" + System.DateTimeOffset.Now.ToUnixTimeMilliseconds() + ".jpg");
                // Encoding stays on the main thread; only the file write goes to the thread pool,
                // and its failures are swallowed.
                System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { System.IO.File.WriteAllBytes(file, bytes); } catch { } });
            }
            catch (System.Exception e) { Debug.LogWarning("[film] " + e.Message); }
            finally
            {
                // Both textures and the temporary render texture are freed every frame, even after
                // a failure, so a long film does not pile them up.
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (full != null) Object.Destroy(full);
                if (small != null) Object.Destroy(small);
            }
        }
    }

    /// Move the window's centre once a frame, eased in and out, so the capture reads as a slope
    /// down rather than a line of jumps.
    static IEnumerator DwGlide(PinnedMap w, TreasureMaps.Record rec, Vector3 from, Vector3 to, float seconds)
    {
        float t = 0f;
        while (t < seconds && w != null)
        {
            // Smoothstep: k=0.25 becomes 0.156, k=0.5 stays 0.5, and k=0.75 becomes 0.844, so the
            // motion starts and ends slowly.
            float k = t / seconds; k = k * k * (3f - 2f * k);
            DwPlace(w, rec, Vector3.Lerp(from, to, k));
            yield return null;
            // Unscaled time keeps the glide at its length whatever the game's time scale is.
            t += Time.unscaledDeltaTime;
        }
        // The loop ends before t reaches the full time, so the window is put exactly on the end
        // point; it stops early if the window is gone.
        if (w != null) DwPlace(w, rec, to);
    }

    /// A filmed demo of dowsing with a treasure map: the paper is walked in from far outside the
    /// range to the treasure, sized to the land on the way, until the treasure is found and marked.
    static IEnumerator TmapDowseDemoStep(Player p)
    {
        // acBad is zeroed so the summary at the end counts only this run's problems.
        ErrStart(); acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        // The items are copied to an array first, so removing maps does not disturb the loop over
        // the inventory.
        foreach (var it in p.GetInventory().GetAllItems().ToArray())
            if (TreasureMaps.IsMap(it)) p.GetInventory().RemoveItem(it);
        p.m_customData.Remove("pt.tmap.open");
        DwSweep(p);
        yield return W(0.5f);

        TreasureMapDowseFx.ShakeAlways = true;
        // The shake's peak is reset here and read after the walk.
        TreasureMapDowseFx.ShakePeak = 0f;
        // A fresh hex id each run, taken from the tick count as unsigned so it has no minus sign.
        // It starts with "dd" so a later DwSweep recognises it.
        string id = "dd" + ((uint)System.Environment.TickCount).ToString("x");
        Vector3 at = p.transform.position, fw = Fw(p), side = Vector3.Cross(fw, Vector3.up);
        // The treasure lies 40 m ahead of the player. The fixed seed makes whatever the record
        // draws from it the same on every run.
        var rec = TreasureMaps.ServerMakeAt(id + "a", at + fw * 40f, new System.Random(21), null);
        var made = new List<string> { rec.Id };
        p.GetInventory().AddItem(TreasureMaps.ItemFor(rec));

        var map = Minimap.instance;
        // Without a minimap the created record is still taken back out before stopping.
        if (map == null) { Finish(p, made); yield break; }
        float range = TreasureMapDowse.Range, slack = TreasureMapDowse.ScaleSlack;
        map.SetMapMode(Minimap.MapMode.Large);
        // The large map zoomed in close.
        AccessTools.Field(typeof(Minimap), "m_largeZoom")?.SetValue(map, 0.06f);
        yield return W(1.2f);
        TreasureMapPins.Toggle(rec.Id);
        yield return W(0.8f);
        var w = TreasureMapPins.WindowOf(rec.Id);
        // A missing window counts as a failure, and the map is returned to small before stopping.
        if (w == null) { Ac(false, "the paper lies over the world map"); map.SetMapMode(Minimap.MapMode.Small); Finish(p, made); yield break; }
        w.SetAlpha(0.75f);

        // The paper starts oversized and well outside the range.
        Vector3 dir = (fw + side * 0.4f).normalized;
        // The paper starts larger than the land's scale; with a slack of 0.25 the ratio is 1.6.
        DwSize(w, rec, 1f + slack * 2.4f);
        // The start lies 120 m beyond the range along a heading tilted slightly sideways from
        // forward, so the approach is not straight on.
        DwPlace(w, rec, rec.Pos + dir * (range + 120f));

        // A tap on the listener records the game's sound alongside the film.
        var listener = Object.FindObjectOfType<AudioListener>();
        DwTap tap = null;
        if (listener != null) { tap = listener.gameObject.AddComponent<DwTap>(); tap.On = true; }

        // dwFilming must be set before DwFilm starts, because its loop tests it first and would
        // end at once.
        dwFilming = true;
        Host.StartCoroutine(DwFilm(ntBase + "-demo"));
        yield return W(1.5f);
        // Far out: the paper alone is readable and the ring is nothing.
        yield return DwGlide(w, rec, rec.Pos + dir * (range + 120f), rec.Pos + dir * (range * 0.5f), 3f);
        yield return W(2.2f);
        yield return DwGlide(w, rec, rec.Pos + dir * (range * 0.5f), rec.Pos + dir * 3f, 2.5f);
        yield return W(3.2f);
        Line($"  wrong size x{w.Seek.Scale:0.00} on the place: step {w.Seek.Band}, {w.Seek.Pings} pings, ring {w.Seek.Charge:0.00}");

        // Back off the place and shrink the paper toward the land's scale.
        yield return DwGlide(w, rec, rec.Pos + dir * 3f, rec.Pos + dir * (range * 0.55f), 2f);
        // Up to nine wheel steps are taken while the scale stays above 1.06. The window is
        // re-placed after each one, because its width enters DwCentreFor, and resizing moves the
        // cross off the ground.
        for (int i = 0; i < 9 && w.Seek.Scale > 1.06f; i++)
        {
            // Each step is -1, or -1/3.8 when running on macOS.
            w.Wheel(-1f / (Application.platform == RuntimePlatform.OSXPlayer ? 3.8f : 1f));
            DwPlace(w, rec, rec.Pos + dir * (range * 0.55f));
            yield return W(0.28f);
        }
        Line($"  sized to the land: x{w.Seek.Scale:0.00}, fits {w.Seek.Fit}");
        yield return W(2.4f);

        // Then in to the place, step by step.
        yield return DwGlide(w, rec, rec.Pos + dir * (range * 0.55f), rec.Pos + dir * (range * 0.28f), 2f);
        yield return W(2.6f);
        yield return DwGlide(w, rec, rec.Pos + dir * (range * 0.28f), rec.Pos + dir * (range * 0.12f), 2f);
        yield return W(2.4f);
        yield return DwGlide(w, rec, rec.Pos + dir * (range * 0.12f), rec.Pos + dir * 16f, 1.6f);
        yield return W(2.2f);
        Line($"  just off the place: step {w.Seek.Band}, {w.Seek.Pings} pings, shake peak {TreasureMapDowseFx.ShakePeak:0.0}");
        yield return DwGlide(w, rec, rec.Pos + dir * 16f, rec.Pos + dir * 1.5f, 1.2f);
        // The wait for the find lasts at most 5 seconds of real time.
        float w2 = 0f; while (!TreasureMapDowse.Found(rec.Id) && w2 < 5f) { w2 += Time.unscaledDeltaTime; yield return null; }
        Ac(TreasureMapDowse.Found(rec.Id), "the treasure is found");
        // The effect is then given at most 8 seconds to finish before the mark is checked.
        w2 = 0f; while (TreasureMapDowseFx.Playing(rec.Id) && w2 < 8f) { w2 += Time.unscaledDeltaTime; yield return null; }
        yield return W(2f);
        Ac(TreasureMapDowse.Marked(rec.Id), $"the mark stands (shake peak {TreasureMapDowseFx.ShakePeak:0.0})");
        // Filming stops only after both checks, so the find and the mark are on film.
        dwFilming = false;

        // Clean up: the sound saved, the map closed, the keys and the map taken back out.
        yield return W(0.3f);
        if (tap != null)
        {
            // A failed save is logged, and the rest of the clean-up still runs.
            try { tap.Save(ntBase + "-demo.wav"); } catch (System.Exception e) { Line("  sound not saved: " + e.Message); }
            Object.Destroy(tap);
        }
        // The map keys and the open-map entry are removed again, so the demo leaves nothing found
        // or open behind.
        map.SetMapMode(Minimap.MapMode.Small);
        WorldKeys.Remove("pov_tmapview_" + rec.Id);
        WorldKeys.Remove("pov_tmapfound_" + rec.Id);
        p.m_customData.Remove("pt.tmap.open");
        Finish(p, made);
        yield return W(0.5f);
        // ShakeAlways is turned off only after every step, including clean-up, has run.
        TreasureMapDowseFx.ShakeAlways = false;
        Line($"  tmapdowsedemo: {(acBad == 0 ? "OK" : "" + acBad + " problem(s)")}");
        Line("  errors: " + ErrStop());
    }
}
