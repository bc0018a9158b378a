using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Checks that pov_* progress keys live only in the mod store (WorldKeys) and never in
    /// ZoneSystem.m_globalKeys; every failed check adds one to bad, and the step ends by reporting
    /// bad and the errors logged since ErrStart.
    /// </summary>
    private static System.Collections.IEnumerator Fix1283Step(Player p)
    {
        ErrStart();
        var bad = 0;
        var zs = ZoneSystem.instance;
        Line(
            $"  t1283 start: global keys {zs.m_globalKeys.Count} (ours among them {PovGlobal(zs)}), mod world keys {WorldKeys.Count}, migrated at load {WorldKeys.Migrated}");
        if (PovGlobal(zs) > 0)
        {
            ++bad;
            Line("  ! FAIL: pov_* keys still in the game's global keys: " +
                 string.Join(AgComma, zs.m_globalKeys.Where(WorldKeys.Owns).Take(8).ToArray()));
        }

        // --- 1. A crate marked sunk, and then emptied, keeps its key in the mod store and leaves the world's global
        //        keys alone.
        var g0 = zs.m_globalKeys.Count;
        var sends0 = fullKeySends;
        var sent0 = WorldKeys.Sent;
        var pos = p.transform.position + p.transform.forward * 3f + Vector3.up;
        var prefab = ZNetScene.instance.GetPrefab("CargoCrate");
        Container crate = null;
        if (prefab != null)
        {
            crate = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity).GetComponent<Container>();
        }

        // Built from the crate position rounded to whole metres, e.g. x 12.6, z -3.4 gives
        // pov_sunk_13_-3.
        var sunk = $"pov_sunk_{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";
        if (crate == null)
        {
            ++bad;
            Line("  ! FAIL: no CargoCrate prefab");
        }
        else
        {
            crate.m_width = 1;
            crate.m_height = 1;
            crate.GetInventory().m_width = 1;
            crate.GetInventory().m_height = 1;
            var pref = ObjectDB.instance.GetItemPrefab("Wood");
            var item = pref.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = pref;
            item.m_stack = 1;
            crate.GetInventory().AddItem(item);
            crate.Save();
            SalvageFloat.MarkSunk(crate, pos);
            yield return new WaitForSecondsRealtime(0.5f);
            var marked = WorldKeys.Has(sunk);
            var g1 = zs.m_globalKeys.Count;
            crate.GetInventory().RemoveAll();
            // Waits up to 30 frames for the key to go after emptying, and stops early once it has
            // gone or the crate has been destroyed.
            for (var i = 0; i < 30 && crate != null && WorldKeys.Has(sunk); i++)
            {
                yield return null;
            }

            yield return new WaitForSecondsRealtime(0.3f);
            var emptied = !WorldKeys.Has(sunk);
            var g2 = zs.m_globalKeys.Count;
            // Passes only if the key was in the store and then left it, the global key count never
            // moved and no full key list was broadcast.
            var ok = marked && emptied && g1 == g0 && g2 == g0 && fullKeySends == sends0;
            if (!ok)
            {
                ++bad;
            }

            // The "after emptying" column prints !emptied so that it reads as "key still present";
            // the expected values are True then False.
            Line(
                $"  t1283 salvage crate: key in mod store {marked} -> after emptying {!emptied}, global keys {g0} -> {g1} -> {g2}, full key broadcasts {fullKeySends - sends0}, deltas sent {WorldKeys.Sent - sent0} (expected True -> False, unchanged, 0, 2){(ok ? "" : "  ! FAIL")}");
            // The crate may already have been destroyed while waiting, so it is only removed while
            // its network view is still valid.
            if (crate != null && crate.m_nview != null && crate.m_nview.IsValid())
            {
                ZNetScene.instance.Destroy(crate.gameObject);
            }
        }

        // --- 2. Sixteen fake exploration keys (five runestones, five dungeons, five dungeon kinds, one power) are set
        //        the way the mods set them, and the game's world keys and its broadcasts stay untouched.
        g0 = zs.m_globalKeys.Count;
        sends0 = fullKeySends;
        var found0 = Runestones.Found;
        var cleared0 = Dungeons.Cleared;
        var fake = new List<string>();
        for (var i = 0; i < 5; i++)
        {
            // The coordinates are far off the map so they cannot clash with real progress, e.g. i
            // = 2 gives 90074, -90082.
            int ex = 90000 + (i * 37), ez = -90000 - (i * 41);
            fake.Add($"pov_rune_{ex}_{ez}");
            fake.Add($"pov_dng_{ex}_{ez}");
            fake.Add($"pov_dngk_{ex}_{ez}");
            WorldKeys.Set($"pov_rune_{ex}_{ez}");
            WorldKeys.Set($"pov_dng_{ex}_{ez}");
            // The dungeon kind key carries its kind as a value after a space, while the fake list
            // stores the bare key so that Remove can find it at cleanup.
            WorldKeys.Set($"pov_dngk_{ex}_{ez} crypt");
        }

        // Set through the game's own SetGlobalKey on purpose, so the check shows the call is sent
        // to the mod store instead of m_globalKeys.
        zs.SetGlobalKey("pov_power_at_91111_-91111");
        fake.Add("pov_power_at_91111_-91111");
        // Gives time for any delayed sync or broadcast to happen before the counters are read.
        yield return new WaitForSecondsRealtime(2.2f);
        var found1 = Runestones.Found;
        var cleared1 = Dungeons.Cleared;
        var powerSeen = WorldKeys.Has("pov_power_at_91111_-91111") && zs.GetGlobalKey("pov_power_at_91111_-91111") &&
                        !zs.m_globalKeys.Contains("pov_power_at_91111_-91111");
        // The runestone count is logged but left out of the check, because runestones set off the
        // map may not count.
        var ok2 = zs.m_globalKeys.Count == g0 && fullKeySends == sends0 &&
                  cleared1 == cleared0 + 5 && powerSeen;
        if (!ok2)
        {
            ++bad;
        }

        Line(
            $"  t1283 exploration: 16 keys set, global keys {g0} -> {zs.m_globalKeys.Count}, full broadcasts {fullKeySends - sends0}, dungeons cleared {cleared0} -> {cleared1}, runestones found {found0} -> {found1} (off-map ones may not count), old-style SetGlobalKey diverted and readable {powerSeen} (expected unchanged, 0, +5, True){(ok2 ? "" : "  ! FAIL")}");
        foreach (var k in fake)
        {
            WorldKeys.Remove(k);
        }

        yield return new WaitForSecondsRealtime(0.3f);
        Line($"  t1283 cleanup: fake keys left {fake.Count(WorldKeys.Has)} (expected 0)");

        // --- 3. Save migration: keys an older release put in the world's save arrive in the mod store, the game's own
        //        keys stay put and the old pov_* keys leave its list.
        var oldWorld = new List<string>
        {
            "pov_sunk_123_-456", "pov_sunk_789_10", "pov_rune_55_66", "pov_dng_1_2", "pov_dngk_1_2 crypt",
            "pov_mono_gen_7_8 3", "pov_mpower_2 4"
        };
        // Feeds the fake old world list plus the current save line into a test load, so migrated
        // and live keys arrive together.
        var loaded = WorldKeys.TestLoad(zs, oldWorld.Concat(new[] { WorldKeys.Encode() }));
        // These keys only look close to ours, and Owns must leave them to the game.
        var stayed = !WorldKeys.Owns("pov_vcombat") && !WorldKeys.Owns("defeated_eikthyr") &&
                     !WorldKeys.Owns("pt_loot_first_x");
        // Keys with a value, such as "pov_mono_gen_7_8 3", must split into the key and its tag;
        // the count must be at least the live keys plus the 7 migrated ones.
        var ok3 = loaded.ContainsKey("pov_sunk_123_-456") && loaded.ContainsKey("pov_sunk_789_10") &&
                  loaded.TryGetValue("pov_mono_gen_7_8", out var tag) && tag == "3" &&
                  loaded.TryGetValue("pov_dngk_1_2", out var kind) && kind == "crypt" && stayed &&
                  !oldWorld.Where(WorldKeys.Owns).Any(k => zs.m_globalKeys.Contains(k)) &&
                  loaded.Count >= WorldKeys.Count + 7;
        if (!ok3)
        {
            ++bad;
        }

        Line(
            $"  t1283 migration: fake old world {oldWorld.Count} keys + save line -> mod store {loaded.Count} (live {WorldKeys.Count} + 7 moved), pov_vcombat/boss/loot keys stay game keys {stayed}, old pov_* left in the game's list {oldWorld.Where(WorldKeys.Owns).Count(k => zs.m_globalKeys.Contains(k))}{(ok3 ? "" : "  ! FAIL")}");

        // --- 4. The world's save round trip, and the copy the game writes to the save.
        var roundTrip = WorldKeys.Decode(WorldKeys.Encode());
        // Every decoded pair must match the live store, so any key lost or changed by
        // Encode/Decode fails here.
        var ok4 = roundTrip.Count == WorldKeys.Count &&
                  roundTrip.All(kv => WorldKeys.Get(kv.Key, out var v) && v == kv.Value);
        zs.PrepareSave();
        var clone = zs.m_tempGlobalKeysSaveClone;
        // The save copy must hold exactly one pov_worldkeys_v1 line when the store has keys and
        // none when it is empty, and no bare pov_* keys.
        var ok5 = ok4 && clone != null &&
                  clone.Count(l => l.StartsWith("pov_worldkeys_v1 ")) ==
                  (WorldKeys.Count > 0 ? 1 : 0) && !clone.Any(WorldKeys.Owns);
        if (!ok5)
        {
            ++bad;
        }

        Line(
            $"  t1283 save line: round trip {ok4} ({roundTrip.Count} keys, {WorldKeys.Encode().Length} chars), save copy has our line {clone?.Count(l => l.StartsWith("pov_worldkeys_v1 "))}, pov_* in save copy {clone?.Count(WorldKeys.Owns)}{(ok5 ? "" : "  ! FAIL")}");

        // --- 5. The open inventory must not catch clicks below its panel, neither itself nor through an invisible
        //        graphic (issue 1284).
        var gui = InventoryGui.instance;
        gui.Show((Container)null, 1);
        yield return new WaitForSecondsRealtime(0.8f);
        var panel = gui.m_player;
        var canvas = panel.GetComponentInParent<Canvas>().rootCanvas;
        // In an overlay canvas, screen conversion must use a null camera; otherwise it uses the
        // canvas camera.
        var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        var corners = new Vector3[4];
        panel.GetWorldCorners(corners);
        // Corner 0 is the bottom left and corner 2 the top right, so lo.y is the panel's bottom
        // edge on screen.
        var lo = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
        var hi = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
        var gcorners = new Vector3[4];
        gui.m_playerGrid.m_gridRoot.GetWorldCorners(gcorners);
        var gridLo = RectTransformUtility.WorldToScreenPoint(cam, gcorners[0]);
        Line(
            $"  t1284 inventory panel on screen x {lo.x:0}..{hi.x:0}, y {lo.y:0}..{hi.y:0}; grid root bottom y {gridLo.y:0}; screen {Screen.width}x{Screen.height}");
        var es = EventSystem.current;
        var hits = new List<RaycastResult>();
        var samples = 0;
        var leaks = 0;
        var tally = new Dictionary<string, int>();
        // Samples rows every 45 px, starting 15 px below the panel and going down up to 700 px,
        // and never below y = 10.
        for (var y = lo.y - 15f; y > Mathf.Max(10f, lo.y - 700f); y -= 45f)
        {
            for (var i = 0; i <= 6; i++)
            {
                // Seven points spread across the panel width, kept 10 px in from each side.
                var pt = new Vector2(Mathf.Lerp(lo.x + 10f, hi.x - 10f, i / 6f), y);
                hits.Clear();
                es.RaycastAll(new PointerEventData(es) { position = pt }, hits);
                samples++;
                if (hits.Count == 0)
                {
                    tally["(nothing)"] = tally.TryGetValue("(nothing)", out var c1) ? c1 + 1 : 1;
                    continue;
                }

                // RaycastAll returns hits sorted, so hits[0] is the object that would get the
                // click.
                var top = hits[0].gameObject;
                var graph = top.GetComponent<Graphic>();
                var drop = gui.m_dropButton != null && top.transform.IsChildOf(gui.m_dropButton.transform);
                var insideIt = top.transform.IsChildOf(panel);
                // A nearly transparent graphic that still blocks rays counts as a leak; the drop
                // button is left out of this rule.
                var invisible = graph != null && graph.color.a < 0.01f && !drop;
                // Tally key is the hit's path plus its alpha, so the log shows which catcher took
                // the clicks and how often.
                var key = P69Path(top.transform, 4) + (graph != null ? " a=" + graph.color.a.ToString("0.##") : "");
                tally[key] = tally.TryGetValue(key, out var cn) ? cn + 1 : 1;
                if (insideIt || invisible)
                {
                    leaks++;
                }
            }
        }

        var ok6 = leaks == 0;
        if (!ok6)
        {
            ++bad;
        }

        Line(
            $"  t1284 raycast below the inventory: {samples} points, caught by the inventory or an invisible catcher {leaks} (expected 0){(ok6 ? "" : "  ! FAIL")}");
        foreach (var kv2 in tally.OrderByDescending(kv => kv.Value))
        {
            Line($"    hit {kv2.Value}x: {kv2.Key}");
        }

        yield return Shot("fix1284-inventory", 0.25f);
        gui.Hide();
        Line("  fix1283: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    private static float FcPeak(GameObject go, Vector3 centre, List<float> samples)
    {
        var reach = AreaLook.Reach(go, centre);
        samples?.Add(reach);
        return reach;
    }

    private static IEnumerator FcMeasure(GameObject go, Vector3 centre, Action<float> done)
    {
        var best = 0f;
        var t0 = Time.time;
        // Measures the reach at fixed times after the start and keeps the largest, because the
        // effect may grow over the first second or so.
        foreach (var at in new[] { 0.1f, 0.25f, 0.45f, 0.7f, 1f, 1.4f })
        {
            while (Time.time - t0 < at)
            {
                yield return null;
            }

            // The object can be destroyed while waiting; the best value seen so far is then
            // reported.
            if (go == null)
            {
                break;
            }

            best = Mathf.Max(best, AreaLook.Reach(go, centre));
        }

        done(best);
    }

    private static GameObject FcRing(Vector3 at, float radius, Color c)
    {
        var ring = new GameObject("PT_TestRing");
        var line = ring.AddComponent<LineRenderer>();
        var shader = GameShaders.Find(new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended" });
        if (shader != null)
        {
            line.sharedMaterial = new Material(shader);
        }

        line.loop = true;
        line.useWorldSpace = true;
        // 72 points, one every 5 degrees; loop closes the last point back to the first.
        line.positionCount = 72;
        line.widthMultiplier = 0.12f;
        line.startColor = c;
        line.endColor = c;
        for (var i = 0; i < 72; i++)
        {
            var angle = i * Mathf.PI * 2f / 72f;
            // Each point is placed on the ground under the circle, then raised 0.25 m so the line
            // is not hidden inside the terrain.
            var point = Floor.Under(at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius, 3f, 8f);
            line.SetPosition(i, point + Vector3.up * 0.25f);
        }

        return ring;
    }

    private static IEnumerator FcCam(Vector3 from, Vector3 at, string name, float delay)
    {
        var gc = GameCamera.instance;
        if (gc == null)
        {
            yield return Shot(name, delay);
            yield break;
        }

        var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
        var hudWas = hud != null && hud.activeSelf;
        var was = gc.enabled;
        // The game camera is turned off so it does not move itself back before the shot is taken.
        gc.enabled = false;
        gc.transform.position = from;
        gc.transform.LookAt(at);
        if (hud != null)
        {
            hud.SetActive(false);
        }

        // Waits at least 0.1 s, so the moved camera and the hidden HUD have been drawn before the
        // shot.
        yield return Shot(name, Mathf.Max(0.1f, delay));
        if (hud != null)
        {
            // Restores the HUD and camera to the state they were in before, not simply turned on.
            hud.SetActive(hudWas);
        }

        gc.enabled = was;
    }

    private static IEnumerator FixUiKeyDown(string button, Key key)
    {
        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.enabled)
        {
            // Queues a full keyboard state with only this key down; the four frames below give the
            // input system time to process it.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(key), -1);
        }

        for (var i = 0; i < 4; i++)
        {
            yield return null;
        }

        // If the game still does not see the button, it is pressed straight on the game's button
        // definition, and FixUiKeyUp must release it the same way.
        fixUiForced = !ZInput.GetButton(button);
        if (fixUiForced)
        {
            ZInput.instance.GetButtonDef(button).Press();
            yield return null;
            yield return null;
        }

        Line("  key " + key + " for " + button + ": " +
             (fixUiForced
                 ? "pressed on the game's button (window drops keyboard events)"
                 : "through the real keyboard device"));
    }

    private static IEnumerator FixUiKeyUp(string button)
    {
        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.enabled)
        {
            // An empty KeyboardState releases every key.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(), -1);
        }

        if (fixUiForced)
        {
            ZInput.instance.GetButtonDef(button).Release();
        }

        for (var i = 0; i < 4; i++)
        {
            yield return null;
        }
    }

    private static IEnumerator FortitudeStep(Player p)
    {
        ErrStart();
        // The first pass only reads max health with the flat bonus in place, so the thresholds
        // below can be 30% and 80% of it.
        Rows(new[] { new Mod(Stat.MaxHealthFlat, 300f, false) { Form = Form.Flat } });
        yield return W(0.6f);
        var max = p.GetMaxHealth();
        foreach (var share in new[] { 0.3f, 0.8f })
        {
            Rows(new[]
            {
                new Mod(Stat.MaxHealthFlat, 300f, false) { Form = Form.Flat },
                new Mod(Stat.SteadfastThresholdFlat, max * share, false) { Form = Form.Flat }
            });
            yield return W(0.6f);
            p.SetHealth(p.GetMaxHealth());
            yield return W(1f);
            yield return Shot("fortitude-" + (int)(share * 100f) + "-full", 0.2f);
            // Sets health to 60% of the threshold share, e.g. share 0.3 gives 18% of max, which is
            // below the threshold.
            p.SetHealth(p.GetMaxHealth() * share * 0.6f);
            yield return W(1f);
            yield return Shot("fortitude-" + (int)(share * 100f) + "-below", 0.2f);
            p.SetHealth(p.GetHealth() - 5f);
            yield return W(0.08f);
            yield return Shot("fortitude-" + (int)(share * 100f) + "-hit", 0f);
            Line(
                $"  threshold {Endurance.Threshold(Progress.Current.Stats):0} of max {p.GetMaxHealth():0}, health {p.GetHealth():0}");
        }

        // An empty row set removes the test modifiers, and health is then refilled.
        Rows(Array.Empty<Mod>());
        p.SetHealth(p.GetMaxHealth());
        Line("  fortitude: shots taken");
        Line("  errors: " + ErrStop());
    }

    private static void FCheck(bool ok, string t)
    {
        if (!ok)
        {
            fbad++;
        }

        Line("  " + t + (ok ? " PASS" : " ! FAIL"));
    }

    private static ZoneSystem.LocationInstance? NearestPlace(Player p, string name)
    {
        ZoneSystem.LocationInstance? best = null;
        var bestDist = float.MaxValue;
        foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
        {
            if (li.m_location?.m_prefabName != name)
            {
                continue;
            }

            // Only horizontal distance counts, so height differences do not change which location
            // is nearest.
            var dist = Utils.DistanceXZ(li.m_position, p.transform.position);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = li;
            }
        }

        return best;
    }

    private static LocationProxy ProxyAt(string name, Vector3 at)
    {
        return Location.s_allLocations
            .Where(l => l != null && Utils.GetPrefabName(l.gameObject) == name &&
                        Utils.DistanceXZ(l.transform.position, at) < SweepRadius)
            .Select(l => l.GetComponentInParent<LocationProxy>())
            .FirstOrDefault(x => x != null);
    }

    private static int ProxiesAt(string name, Vector3 at)
    {
        var hash = name.GetStableHashCode();
        // Matches on the location hash stored in the ZDO, so proxies are found even when the
        // location itself is not loaded.
        return UnityEngine.Object.FindObjectsByType<LocationProxy>(FindObjectsSortMode.None).Count(x =>
            x != null && x.m_nview != null && x.m_nview.IsValid() &&
            x.m_nview.GetZDO().GetInt(ZDOVars.s_location, 0) == hash &&
            Utils.DistanceXZ(x.transform.position, at) < SweepRadius);
    }

    private static int LocationsAt(string name, Vector3 at)
    {
        return Location.s_allLocations.Count(l =>
            l != null && Utils.GetPrefabName(l.gameObject) == name &&
            Utils.DistanceXZ(l.transform.position, at) < SweepRadius);
    }

    private static IEnumerator GoToPlace(Player p, ZoneSystem.LocationInstance li, Action<DungeonReawaken.Place> done)
    {
        p.TeleportTo(li.m_position + Vector3.up * 1.5f, p.transform.rotation, true);
        DungeonReawaken.Place place = null;
        // Waits up to 240 half-second polls, about 2 minutes, for the teleport to end and for the
        // dungeon scan to finish with natural entries.
        for (var i = 0; i < 240; i++)
        {
            yield return W(0.5f);
            if (p.IsTeleporting())
            {
                continue;
            }

            var proxy = ProxyAt(li.m_location.m_prefabName, li.m_position);
            place = proxy != null ? DungeonReawaken.PlaceOf(proxy) : null;
            if (place == null)
            {
                continue;
            }

            var scan = DungeonReawaken.ScanPlace(place);
            if (scan != null && !scan.Loading && scan.Natural.Count > 0)
            {
                break;
            }

            // Cleared so that a place whose scan never finishes is reported as null.
            place = null;
        }

        if (place != null)
        {
            // Extra settle time after a usable place is found.
            yield return W(4f);
        }

        done(place);
    }
}
