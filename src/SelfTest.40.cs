/*
 * Runs the dungeon-halls self-test as a coroutine. HallsLookStep builds each floor's room layouts
 * one at a time under a shared root at a fixed slot. It probes each room with raycasts and overlap
 * boxes, then cycles the atmosphere and light-pass settings and calls Lum once per camera view to
 * record brightness. Lum writes its result into the shared lumLast field, so each reading must be
 * taken right after that yield and before the next Lum starts. Results are gathered per floor and
 * kind in lumRef, lumBefore and lumAfter and summarised after the decoration kits have been shot,
 * while changed global settings are restored in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Grabs the current frame, scales it down and stores mean / 95th percentile of the luminance
        // and the share of clipped (white) pixels in lumLast.
        private static IEnumerator Lum()
        {
            // The short real-time wait lets the view settle after the caller has moved the player.
            // Waiting for the end of the frame is needed because the screen capture is only
            // complete once the frame has been rendered.
            yield return new WaitForSecondsRealtime(0.15f);
            yield return new WaitForEndOfFrame();
            Texture2D cap = null;
            Texture2D px = null;
            RenderTexture rt = null;
            // Reset before anything can fail, so a failed measurement reports zeros rather than
            // the previous view's values.
            lumLast = Vector3.zero;
            try
            {
                cap = ScreenCapture.CaptureScreenshotAsTexture();
                var w = 256;
                // The capture is scaled to a fixed width of 256 with its aspect ratio kept: a
                // 1920x1080 frame gives h = round(1080 * 256 / 1920) = 144. Max(1, ...) keeps the
                // height at least one pixel.
                var h = Mathf.Max(1, Mathf.RoundToInt(cap.height * (float)w / cap.width));
                rt = RenderTexture.GetTemporary(w, h);
                // Blit does the downscale on the GPU into the temporary render texture; ReadPixels
                // below then copies it to the CPU.
                Graphics.Blit(cap, rt);
                var old = RenderTexture.active;
                // ReadPixels reads from whichever render texture is active, so rt is made active
                // here and the previous one is put back once the copy is done.
                RenderTexture.active = rt;
                px = new Texture2D(w, h, TextureFormat.RGB24, false);
                px.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                px.Apply(false);
                RenderTexture.active = old;
                var colors = px.GetPixels32();
                var lums = new float[colors.Length];
                double sum = 0;
                var clip = 0;
                for (var i = 0; i < colors.Length; i++)
                {
                    var c = colors[i];
                    // Relative luminance with the Rec. 709 weights, divided by 255 so each value
                    // lies in 0..1.
                    var l = (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
                    lums[i] = l;
                    sum += l;
                    // A pixel counts as clipped only when all three channels are at least 250, so
                    // a saturated single colour does not count.
                    if (c.r >= 250 && c.g >= 250 && c.b >= 250) clip++;
                }

                Array.Sort(lums);
                // The sorted array gives the 95th percentile by index. For 256x144 = 36864 pixels
                // the index is (int)(36864 * 0.95) = 35020, and Min keeps the index inside the
                // array.
                var p95 = lums.Length == 0 ? 0f : lums[Mathf.Min(lums.Length - 1, (int)(lums.Length * 0.95f))];
                // Packed as x = mean luminance, y = 95th percentile, z = share of clipped pixels
                // (0..1). Both divisions are guarded against an empty pixel array.
                lumLast = new Vector3((float)(sum / Mathf.Max(1, colors.Length)), p95,
                    colors.Length == 0 ? 0f : (float)clip / colors.Length);
            }
            catch (Exception e)
            {
                // On failure only a line is logged, and lumLast keeps the zeros set above.
                Line("  ! light measure: " + e.Message);
            }
            finally
            {
                // Runs whether or not the measurement failed, so neither texture nor the temporary
                // render texture outlives the call.
                if (cap != null) Object.Destroy(cap);
                if (px != null) Object.Destroy(px);
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
        }

        // Builds every room set of every floor in a slot high above the world, checks wall holes, floor gaps and
        // blocked corridors, measures the light of each view against the crypt and shoots the decoration kits.
        private static IEnumerator HallsLookStep(Player p)
        {
            // ErrStart here pairs with ErrStop in the closing line. acBad, zeroed here, is the
            // count that line reports as problems.
            ErrStart();
            acBad = 0;
            Clear(p);
            // God mode keeps the player alive while being teleported and moved around the unbuilt
            // slot.
            p.SetGodMode(true);
            yield return ToArena(p);
            var slot = new Vector3(-2400, 5450, -2400);
            // With Floors at 0 the loop still runs once, but composed is false: layouts are
            // fetched for floor 0, named kind-trial, and every set counts as missing.
            var n = Mathf.Max(1, HallsRooms.Floors);
            var composed = HallsRooms.Floors > 0;
            // every kind of room of one floor: lobby, one room per trial, the boss and the treasury
            var sets = new List<(int Floor, HallsRooms.Kind Kind, Trial Trial)>();
            for (var floor = 1; floor <= n; floor++)
            {
                // The lobby, boss and treasury are paired with fixed trials, so each floor yields
                // Trials.Count + 3 sets.
                sets.Add((floor, HallsRooms.Kind.Lobby, Trial.Watch));
                foreach (var t in HallsDefs.Trials)
                    sets.Add((floor, HallsRooms.Kind.Room, t));
                sets.Add((floor, HallsRooms.Kind.Boss, Trial.Boss));
                sets.Add((floor, HallsRooms.Kind.Treasury, Trial.Treasury));
            }

            // interior beside the slot, its environment zone is the one the atmosphere is applied with
            var env = HallsRun.Interior(slot + new Vector3(0, 0, 30));
            var envZone = env != null ? env.GetComponent<EnvZone>() : null;
            // All luminance tables and counters start empty, so the final summary covers only this
            // run.
            lumRef.Clear();
            lumBefore.Clear();
            lumAfter.Clear();
            lumDark = lumHot = 0;
            foreach (var id in new[] { "halls-room-gatekeeper-forest", "halls-room-vigil-forest" })
            {
                var lay = Layout.Get(id);
                if (lay == null)
                {
                    Ac(false, id + ": no layout");
                    continue;
                }

                // Collects the distinct prefabs of this layout that Decor.Resolve cannot resolve.
                // The check below passes only when this list is empty.
                var nodeco = lay.Parts.Where(x => Decor.Resolve(x.Prefab) == null).Select(x => x.Prefab)
                    .Distinct().ToList();
                // Counts the parts that ZNetScene does not know as a prefab but Decor resolves as
                // a dungeon room, for the report only.
                var dung = lay.Parts.Count(x =>
                    ZNetScene.instance.GetPrefab(x.Prefab) == null && Decor.DungeonRoom(x.Prefab) != null);
                Ac(nodeco.Count == 0,
                    $"{id}: {lay.Parts.Count} parts, {dung} dungeon room shell(s), missing {(nodeco.Count == 0 ? AgNone : string.Join(AgComma, nodeco))}");
            }

            // atmosphere forced on and held while the sets are measured
            Tunables.TestSet("halls.atmosphere", 1f);
            HallsAtmosphere.Hold = true;
            var em0 = EnvMan.instance;
            // The old transition time is saved first so it can be put back. The 2 is used only
            // when no EnvMan exists, and then nothing is changed or restored.
            var trans0 = em0 != null ? em0.m_transitionDuration : 2f;
            if (em0 != null) em0.m_transitionDuration = 0.05f; // no fade between the phases
            // The HUD's hidden flag is saved and set so screenshots and brightness readings
            // exclude the HUD.
            var hud0 = Hud.instance != null && Hud.instance.m_userHidden;
            if (Hud.instance != null) Hud.instance.m_userHidden = true; // player view without the HUD and texts
            var cam = GameCamera.instance;
            // Camera distance is changed per view, so the original is kept and restored after the
            // run.
            var camWas = cam != null ? cam.m_distance : 4f;
            // One mask for all physics queries below: a ray or box that hits nothing on these
            // layers counts as a hole, a miss or free space.
            var layer = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
                "vehicle");
            var first = true;
            var holesAll = 0;
            var missing = 0;
            var doorsBlocked = 0;
            GameObject root = null;
            try
            {
                foreach (var (floor, kind, trial) in sets)
                {
                    // Without composed floors, 0 is passed as the floor to both HallsRooms.Get and
                    // the atmosphere.
                    var lay = HallsRooms.Get(kind, Theme.Forest, trial, composed ? floor : 0);
                    var name = composed
                        ? HallsRooms.FloorName(kind, floor, trial)
                        : kind + "-" + trial;
                    // Sets with no composed layout for this floor are still built and measured,
                    // but are counted in missing and tagged in their report line.
                    var real = composed && HallsRooms.IsComposed(kind, Theme.Forest, trial, floor);
                    if (!real) ++missing;
                    root = new GameObject("PT_HallsLook");
                    root.transform.position = slot;
                    // Each built object goes through HallsProp.Gut before any probing happens.
                    foreach (var go in lay.Build(root.transform))
                        HallsProp.Gut(go);
                    // Makes the freshly placed colliders visible to the raycasts and overlap boxes
                    // in the same frame.
                    Physics.SyncTransforms();
                    var size = HallsRooms.Size(kind, lay);
                    // spawn point, a little forward and up so the view does not start in the wall
                    var entry = slot + lay.Anchor(kind == HallsRooms.Kind.Lobby ? "spawn-player" : "entry",
                                    new Vector3(0, 0, 1.6f)) +
                                Vector3.forward * ArenaFlat + Vector3.up * ArenaBumpsMax;
                    // Only the first set teleports the player; later sets just move them, since
                    // every room is built at the same slot.
                    if (first)
                    {
                        first = false;
                        p.TeleportTo(entry, Quaternion.identity, true);
                        yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting(),
                            30);
                        // p is re-read from Player.m_localPlayer after the teleport, so later
                        // moves and look directions act on the current local player.
                        p = Player.m_localPlayer;
                    }

                    yield return W(.6f);
                    // wall holes: 36 horizontal rays every 10 degrees from the room middle at eye height
                    var eye = slot + new Vector3(0, 1.6f, size.z * 0.5f);
                    var holes = 0;
                    for (var b = 0; b < 36; b++)
                    {
                        var a = b * 10f * Mathf.Deg2Rad;
                        var dir = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                        // A ray counts as a hole only if it travels the room's larger side plus
                        // GbClear without hitting anything.
                        if (!Physics.Raycast(eye, dir, Mathf.Max(size.x, size.z) + GbClear, layer,
                                QueryTriggerInteraction.Ignore))
                            ++holes;
                    }

                    // floor gaps: probes straight down every 3 m
                    var nofloor = 0;
                    var probes = 0;
                    // The grid starts 1.5 m inside each edge with 3 m steps. A 20x30 m room gives
                    // x at -8.5, -5.5, -2.5, 0.5, 3.5, 6.5 and ten z rows from 1.5 to 28.5, so 60
                    // probes.
                    for (var fx = -size.x / 2 + 1.5f; fx <= size.x / 2 - 1.5f; fx += 3)
                    for (var fz = 1.5f; fz <= size.z - 1.5f; fz += 3)
                    {
                        ++probes;
                        // Each probe starts 3 m above the slot level and reaches 6 m down, so
                        // floors up to 3 m below the slot still count.
                        if (!Physics.Raycast(slot + new Vector3(fx, 3, fz), Vector3.down, 6f, layer,
                                QueryTriggerInteraction.Ignore))
                            ++nofloor;
                    }

                    holesAll += holes;
                    // corridor openings: what stands in the box of each corridor
                    var block = new List<string>();
                    foreach (var corr in HallsRooms.Corridors(lay, kind))
                    {
                        // The box is turned to face the corridor's inward direction, so corr.Half
                        // is measured in the corridor's own axes.
                        var rot = Quaternion.LookRotation(corr.In);
                        var overlap =
                            Physics.OverlapBox(slot + corr.Centre, corr.Half, rot, layer, QueryTriggerInteraction.Ignore);
                        // only what rises above the walking level blocks
                        const float floorBand = 0.35f;
                        // Anything whose top stays within 0.35 m of the box bottom counts as
                        // floor.
                        var floorTop = slot.y + corr.Centre.y - corr.Half.y + floorBand;
                        var blocked = overlap.Where(h => h.bounds.max.y > floorTop).Select(h =>
                        {
                            var t = h.transform;
                            while (t.parent != null && t.parent != root.transform) t = t.parent;
                            return t.name;
                        }).Distinct().ToList();
                        if (blocked.Count > 0)
                            block.Add($"{corr.Door} at {corr.Centre:0}: {string.Join(AgComma, blocked)}");
                    }

                    doorsBlocked += block.Count;
                    Line(
                        $"  {name}{(real ? "" : " (stand-in)")}: {lay.Parts.Count} parts, {size.x:0}x{size.z:0} m, wall holes {holes}/36, floor misses {nofloor}/{probes}, doors blocked {block.Count}" +
                        (block.Count > 0 ? " [" + string.Join(" | ", block) + "]" : ""));
                    var kindStr = HallsAtmosphere.KindOf(kind, trial);
                    // Dress runs only after the probes, so the measured geometry is the bare
                    // layout without the atmosphere dressing.
                    HallsAtmosphere.Dress(root.transform, composed ? floor : 1, size, kindStr, lay);
                    // the Monolith room gets its stone with a glow
                    var mono = trial == Trial.Monolith
                        ? HallsProp.Make(null, root.transform, PropKind.Monolith, 0, 0,
                            lay.Anchor("monolith", new Vector3(0, 0, 20)), 0,
                            new[] { "highstone", "Vegvisir_placeofmystery_3", "stone_pillar" }, new Vector3(2f, 4f, 2f), 1f)
                        : null;
                    // The glow exists only in the Monolith room; its light is retuned for each
                    // phase below.
                    var hot = mono != null ? mono.AddGlow(new Color(0.35f, 0.75f, 1f), 9, 1.6f, 3) : null;
                    HallsLight.Tame(root.transform);
                    var key = floor + " " + kindStr;
                    // the first set of a floor and kind is also measured before the light pass
                    var refSet = !lumRef.ContainsKey(key);
                    var wideBase = slot + new Vector3(size.x * 0.5f - 2.5f, ArenaBumpsMax, 2.5f);
                    // The wide view starts near the side of the entry end and looks across the
                    // room; y is zeroed so the look direction stays horizontal.
                    var wideTo = (slot + new Vector3(-size.x * ArenaBumpsMax, ArenaBumpsMax, size.z * 0.8f) - wideBase);
                    wideTo.y = 0;
                    var views = new[]
                    {
                        ("entry", entry, Vector3.forward, 6f),
                        ("middle", slot + new Vector3(0, ArenaBumpsMax, size.z * 0.5f), Vector3.back, 6f),
                        ("wide", wideBase, wideTo.normalized, GbClear)
                    };
                    var chambers = HallsSuite.Chambers(lay);
                    // Layouts with chambers replace the three room-wide views with three per
                    // chamber, prefixed c1-, c2- and so on.
                    if (chambers.Count > 0)
                    {
                        var vs = new List<(string, Vector3, Vector3, float)>();
                        for (var ci = 0; ci < chambers.Count; ci++)
                        {
                            var ch = chambers[ci];
                            var pre = "c" + (ci + 1) + "-";
                            var base2 = slot + ch.At(ch.Size.x * 0.5f - 2f, -ch.Size.z * 0.5f + 2f, ArenaBumpsMax);
                            var to2 = slot + ch.At(-ch.Size.x * ArenaBumpsMax, ch.Size.z * ArenaBumpsMax, ArenaBumpsMax);
                            to2 = to2 - base2;
                            to2.y = 0;
                            vs.Add((pre + "entry", slot + ch.At(0, -ch.Size.z * 0.5f + 2f, ArenaBumpsMax), ch.Forward,
                                6f));
                            vs.Add((pre + "middle", slot + ch.At(0, 0, ArenaBumpsMax), -ch.Forward, 6f));
                            vs.Add((pre + "wide", base2,
                                to2.sqrMagnitude > .01f ? to2.normalized : ch.Forward, GbClear));
                        }

                        views = vs.ToArray();
                    }

                    // crypt applies the atmosphere at level 0 with the light pass off, before
                    // keeps the floor's atmosphere with the light pass off, and after clears the
                    // override.
                    var phases = refSet ? new[] { "crypt", "before", "after" } : new[] { "crypt", "after" };
                    var got = new Dictionary<string, List<Vector3>>();
                    foreach (var ph in phases)
                    {
                        Tunables.TestSet("halls.light-pass", ph == "after" ? null : (float?)0);
                        if (hot != null)
                        {
                            // The Monolith glow is bright and short-ranged (4.2 over 9 m) until
                            // the after phase, which softens and widens it (1.3 over 13.5 m).
                            hot.intensity = ph == "after" ? 1.3f : 4.2f;
                            hot.range = ph == "after" ? 13.5f : 9;
                        }

                        HallsAtmosphere.Apply(null, envZone, ph == "crypt" ? 0 : (composed ? floor : 1), kindStr);
                        yield return W(.5f);
                        var l = got[ph] = new List<Vector3>();
                        foreach (var (v, at, dir, dist) in views)
                        {
                            if (cam != null) cam.m_distance = dist;
                            Move(p, at);
                            p.SetLookDir(dir, 0f);
                            yield return W(.6f);
                            // lumLast is read right after Lum finishes. Screenshots are taken only
                            // in the after phase.
                            yield return Lum();
                            l.Add(lumLast);
                            if (ph == "after") yield return Shot("look-" + name + "-" + v, .05f);
                        }
                    }

                    // The light-pass override is cleared before the next set so it does not carry
                    // over.
                    Tunables.TestSet("halls.light-pass", null);
                    if (refSet)
                    {
                        lumRef[key] = Avg(got["crypt"]);
                        lumBefore[key] = Avg(got["before"]);
                    }

                    // dark: mean under LumShare of the crypt's or a view under LumAbsFloor; clips: too much white
                    var now = got["after"];
                    // Only the after readings are judged. lr is their mean brightness, and here is
                    // the largest share of clipped pixels among the views.
                    var lr = now.Average(z => z.x);
                    var here = now.Max(z => z.z);
                    var refAvg = Avg(got["crypt"]).x;
                    // Dark when the mean falls below LumShare of this set's own crypt mean, or
                    // when any single view's mean is under LumAbsFloor.
                    var dark = lr < refAvg * LumShare || now.Min(z => z.x) < LumAbsFloor;
                    var hot2 = here > LumClipMax;
                    // lumAfter collects every view of every set sharing this floor-and-kind key,
                    // for the summary below.
                    if (!lumAfter.TryGetValue(key, out var aft))
                        lumAfter[key] = aft = new List<Vector3>();
                    aft.AddRange(now);
                    Line("    light " + name + ": " +
                         string.Join(AgComma,
                             views.Select((x, i) => x.Item1 + " " + L3(now[i]))) +
                         (refSet ? " | before " + L3(lumBefore[key]) : "") + " | crypt " + L3(Avg(got["crypt"])) +
                         (dark ? " DARK" : "") + (hot2 ? " CLIPS" : ""));
                    if (dark) ++lumDark;
                    if (hot2) ++lumHot;
                    // The player steps back to the entry before the root is destroyed, then the
                    // next set is built in its place.
                    Move(p, entry);
                    Object.Destroy(root);
                    root = null;
                    yield return W(.3f);
                    hot = null;
                }


                // the decoration kits, each on a small stone floor with a light of its own
                var kits = new[]
                {
                    "halls-kit-rockfall", "halls-kit-poolrot", "halls-kit-firelane", "halls-kit-mist",
                    "halls-kit-shelter-floor1", "halls-kit-shelter-floor2", "halls-kit-shelter-floor3",
                    "halls-kit-shelter-floor4", "halls-kit-shelter-floor5",
                    "halls-kit-altar-floor1", "halls-kit-altar-floor2", "halls-kit-altar-floor3",
                    "halls-kit-altar-floor4", "halls-kit-altar-floor5"
                };
                // Here floor is just the index into kits, not a dungeon floor.
                for (var floor = 0; floor < kits.Length; floor++)
                {
                    var key = kits[floor];
                    var lay = Layout.Get(key);
                    if (lay == null || lay.Parts.Count == 0)
                    {
                        Line("  ! " + key + ": no layout");
                        continue;
                    }

                    root = new GameObject("PT_HallsLook");
                    root.transform.position = slot;
                    // A 5x5 grid of 2 m tiles gives a 10x10 m stone floor centred on the slot.
                    for (var fx = -2; fx <= 2; fx++)
                    for (var fz = -2; fz <= 2; fz++)
                    {
                        var floorPiece = Decor.Local("stone_floor_2x2", root.transform,
                            new Vector3(fx * 2, -0.5f, fz * 2), Quaternion.identity, new Vector3(2, 1, 2));
                        if (floorPiece != null) HallsProp.Gut(floorPiece);
                    }

                    // a point light of its own, so the shot shows the kit
                    var lightGo = new GameObject("light");
                    lightGo.transform.SetParent(root.transform, false);
                    lightGo.transform.localPosition = new Vector3(0, 4, 0);
                    var lg = lightGo.AddComponent<Light>();
                    lg.type = LightType.Point;
                    lg.range = 14;
                    lg.intensity = ArenaFlat;
                    // The rockfall kit is placed twice, its floor half at ground level and its
                    // vault half 5 m up, so both show in the shot.
                    if (key == "halls-kit-rockfall")
                    {
                        HallsKits.Place(key, root.transform, Vector3.zero, Quaternion.identity, "floor");
                        // the vault half is placed higher up
                        HallsKits.Place(key, root.transform, new Vector3(0, 5, 0),
                            Quaternion.identity, "vault");
                    }
                    else
                        HallsKits.Place(key, root.transform, Vector3.zero, Quaternion.identity);

                    Physics.SyncTransforms();
                    yield return W(.5f);
                    Move(p, slot + new Vector3(0, ArenaBumpsMax, 5));
                    HLook(p, slot + Vector3.up * ArenaFlat);
                    if (cam != null) cam.m_distance = 5;
                    yield return W(.5f);
                    yield return Shot("look-" + key, .2f);
                    // The 26 subtracted are the 25 floor tiles and the light, leaving the count of
                    // objects the kit placed under root.
                    Line(string.Format("  {0}: {1} parts, {2} placed", key, lay.Parts.Count, root.transform.childCount - 26));
                    Object.Destroy(root);
                    root = null;
                    yield return W(.2f);
                }
            }
            finally
            {
                // Runs even if the run stops early: it removes any root still built and the
                // interior, clears both tunables, releases the atmosphere hold, and restores the
                // transition time and HUD.
                if (root != null) Object.Destroy(root);
                if (env != null) Object.Destroy(env);
                Tunables.TestSet("halls.light-pass", null);
                Tunables.TestSet("halls.atmosphere", null);
                HallsAtmosphere.Hold = false;
                HallsAtmosphere.Release();
                if (em0 != null) em0.m_transitionDuration = trans0;
                if (Hud.instance != null) Hud.instance.m_userHidden = hud0;
            }

            if (cam != null) cam.m_distance = camWas;
            Line("  light per floor and kind (mean / p95 / % white; now = all sets of the kind):");
            // One line per floor-and-kind key in sorted order. Every key in lumAfter was first
            // seen with refSet true, so lumBefore and lumRef both hold it.
            foreach (var k in lumAfter.Keys.OrderBy(x => x))
                Line(
                    $"    {k,-16} before {L3(lumBefore[k])}   now {L3(Avg(lumAfter[k]))} (darkest {lumAfter[k].Min(x => x.x):0.000}, most white {lumAfter[k].Max(x => x.z) * 100:0.0}%)   crypt {L3(lumRef[k])}");
            Ac(lumDark == 0 && lumHot == 0,
                $"light: sets darker than {LumShare:0.00} x the Crypt's (or a view under {LumAbsFloor:0.00}) {lumDark}, views with over {2f:0.0}% white {lumHot}");
            Ac(doorsBlocked == 0,
                $"{sets.Count} sets shot, {missing} stand-ins (no composed layout), wall holes in total {holesAll}, blocked doors {doorsBlocked}");
            // Player.m_localPlayer is passed rather than p, since the player was re-read after the
            // teleport.
            yield return ToArena(Player.m_localPlayer);
            Line("  hallslook: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }

        // One-floor route: the given trials as the first layer, all leading to a boss (unless the boss is the only one).
        private static Route HRoute(int floor, params Trial[] first)
        {
            // All nodes sit on the given floor: the given trials form layer 1 with ids 0, 1, and
            // so on, and each id is added to Start.
            var route = new Route { Length = 1, Floors = 1 };
            foreach (var t in first)
            {
                var node = new Route.Node { Id = route.Nodes.Count, Layer = 1, Floor = floor, Trial = t };
                route.Nodes.Add(node);
                route.Start.Add(node.Id);
            }

            // A route made of the boss alone needs no extra node.
            if (first.Length == 1 && first[0] == Trial.Boss)
                return route;

            // The boss takes the next free id in layer 2. For HRoute(3, A, B), nodes 0 and 1 start
            // the route and each gets Next = [2], the boss. With no trials, the route holds only
            // the boss node, which is not in Start.
            var boss = new Route.Node { Id = route.Nodes.Count, Layer = 2, Floor = floor, Trial = Trial.Boss };
            route.Nodes.Add(boss);
            foreach (var node in route.Nodes)
                if (!ReferenceEquals(node, boss))
                    node.Next.Add(boss.Id);
            return route;
        }
    }
}
