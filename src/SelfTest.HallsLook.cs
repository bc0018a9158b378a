/*
 * Runs a visual self-test of the Halls dungeon sets and their light. HallsLookStep builds each set
 * at one fixed point, one after another, and checks it with physics rays and boxes. It reads the
 * screen's brightness through Lum in three lighting phases and takes screenshots. It then shows
 * each hall kit on a small lit floor. Lum hands its result back only through the shared lumLast
 * field, so the caller reads that field right after yielding to Lum. The per-key dictionaries and
 * counters gather results across all sets and feed the summary lines and Ac checks at the end.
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
        // Screen luminance read to the texture: capture the screen, shrink through a RenderTexture,
        // GetPixels32. Mean / p95 / % pure white; a failed capture is logged and leaves zeros.
        static IEnumerator Lum()
        {
            // The real-time wait lets the scene settle even if time is scaled. Waiting for the end
            // of the frame means the capture holds the fully rendered frame.
            yield return new WaitForSecondsRealtime(0.15f);
            yield return new WaitForEndOfFrame();
            Texture2D full = null, small = null;
            RenderTexture t = null;
            lumLast = Vector3.zero;
            try
            {
                full = ScreenCapture.CaptureScreenshotAsTexture();
                // The height is scaled to keep the aspect at a width of 256. For a 1920x1080
                // screen, 1080 * 256 / 1920 gives 144, so the read is 256x144.
                int w = 256, hcap = Mathf.Max(1, Mathf.RoundToInt(full.height * w / (float)full.width));
                t = RenderTexture.GetTemporary(w, hcap, 0);
                // The blit to a smaller RenderTexture does the shrinking on the GPU, so only about
                // 37k pixels are read back instead of the full screen.
                Graphics.Blit(full, t);
                // ReadPixels reads from whatever RenderTexture is active, so t is made active for
                // the read and the previous target is put back afterwards.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = t;
                small = new Texture2D(w, hcap, TextureFormat.RGB24, false);
                small.ReadPixels(new Rect(0f, 0f, w, hcap), 0, 0);
                small.Apply(false);
                RenderTexture.active = prev;
                var pix = small.GetPixels32();
                var luma = new float[pix.Length];
                double sum = 0;
                int white = 0;
                for (int i = 0; i < pix.Length; i++)
                {
                    var p = pix[i];
                    // These are the Rec. 709 luma weights, scaled to 0..1. Pure white gives 1, and
                    // pure green alone gives about 0.715.
                    float l = (0.2126f * p.r + 0.7152f * p.g + 0.0722f * p.b) / 255f;
                    luma[i] = l;
                    sum += l;
                    // A pixel counts as white only when all three channels are at 250 or above,
                    // which is near clipping.
                    if (p.r >= 250 && p.g >= 250 && p.b >= 250) white++;
                }
                // Sorting lets the 95th percentile be taken by index. With 36864 pixels the index
                // is (int)(36864 * 0.95) = 35020. The Min keeps that index inside the array.
                Array.Sort(luma);
                // lumLast packs mean luma into x, the p95 luma into y and the fraction of white
                // pixels (0..1) into z.
                lumLast = new Vector3((float)(sum / Mathf.Max(1, pix.Length)),
                    luma.Length > 0 ? luma[Mathf.Min(luma.Length - 1, (int)(luma.Length * 0.95f))] : 0f,
                    pix.Length > 0 ? white / (float)pix.Length : 0f);
            }
            catch (Exception ex) { Line("  ! light measure: " + ex.Message); }
            finally
            {
                // The captured and shrunk textures and the temporary RenderTexture are freed even
                // when the read throws. This matters because the test runs many times per set.
                if (full != null) Object.Destroy(full);
                if (small != null) Object.Destroy(small);
                if (t != null) RenderTexture.ReleaseTemporary(t);
            }
        }

        // Build every Halls set of every floor in turn: check walls, floor and doors by physics,
        // measure its light against the Crypt's and shoot each view (look-<name>-<view>);
        // then each hall kit on a small lit floor of its own (look-<kit>).
        static IEnumerator HallsLookStep(Player p)
        {
            // ErrStart pairs with ErrStop on the last line, and acBad counts the failed Ac checks;
            // both decide the final OK or problem count.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // Every set and kit is built at this one point, and each is destroyed before the next
            // is built, so only one root stands at a time.
            Vector3 slot = new Vector3(-2400f, 5450f, -2400f);
            // With no composed floors, floors is still 1 and composed is false. Layouts are then
            // asked for with floor 0, named by kind and trial, and counted as missing.
            int floors = Mathf.Max(1, HallsRooms.Floors);
            bool composed = HallsRooms.Floors > 0;
            // Every set of every floor: the lobby, each trial room, the boss and the treasury.
            var sets = new List<(int floor, HallsRooms.Kind k, Trial tr)>();
            // Each floor adds 3 sets plus one per trial in HallsDefs.Trials, in order: lobby,
            // rooms, boss, treasury.
            for (int f = 1; f <= floors; f++)
            {
                sets.Add((f, HallsRooms.Kind.Lobby, Trial.Watch));
                foreach (Trial tr in HallsDefs.Trials)
                    sets.Add((f, HallsRooms.Kind.Room, tr));
                sets.Add((f, HallsRooms.Kind.Boss, Trial.Boss));
                sets.Add((f, HallsRooms.Kind.Treasury, Trial.Treasury));
            }
            // A single interior is made 30 m ahead of the slot. Its EnvZone is what
            // HallsAtmosphere.Apply is given in every phase, and the interior is destroyed in the
            // finally block.
            var env = HallsRun.Interior(slot + new Vector3(0f, 0f, 30f));
            var envZone = env != null ? env.GetComponent<EnvZone>() : null;
            // These statics are shared with the summary at the end, so they are emptied before any
            // set is read.
            lumRef.Clear();
            lumBefore.Clear();
            lumAfter.Clear();
            lumDark = lumHot = 0;
            // Two reviewed rooms: every part must resolve to a prefab.
            var reviewed = new[] { "halls-room-gatekeeper-forest", "halls-room-vigil-forest" };
            foreach (string rn in reviewed)
            {
                var rl = Layout.Get(rn);
                if (rl == null) { Ac(false, rn + ": no layout"); continue; }
                // Each distinct prefab name that Decor.Resolve cannot find is listed once, however
                // many parts use it.
                var miss = rl.Parts.Where(x => Decor.Resolve(x.Prefab) == null).Select(x => x.Prefab).Distinct().ToList();
                // This counts parts that are not ZNetScene prefabs but do resolve as dungeon
                // rooms. The count is only reported; it does not fail the check.
                int dungeon = rl.Parts.Count(x => ZNetScene.instance.GetPrefab(x.Prefab) == null && Decor.DungeonRoom(x.Prefab) != null);
                Ac(miss.Count == 0, string.Format("{0}: {1} parts, {2} dungeon room shell(s), missing {3}",
                    rn, rl.Parts.Count, dungeon, miss.Count == 0 ? AgNone : string.Join(AgComma, miss)));
            }
            // The Halls atmosphere held on, with near-instant environment transitions.
            Tunables.TestSet("halls.atmosphere", 1f);
            HallsAtmosphere.Hold = true;
            var em0 = EnvMan.instance;
            // The old duration (2 if there is no EnvMan) is saved here and written back in the
            // finally block.
            float trans0 = em0 != null ? em0.m_transitionDuration : 2f;
            if (em0 != null) em0.m_transitionDuration = 0.05f;
            // The HUD hides for the run, so every capture below is the game's own image
            // with nothing drawn over it.
            bool hud0 = Hud.instance != null && Hud.instance.m_userHidden;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;
            // The camera's distance is the test's own, not the stance's.
            var cam = GameCamera.instance;
            // The old camera distance is put back after the finally block, near the end.
            float camWas = cam != null ? cam.m_distance : 4f;
            // Per set: wall holes are directions from the middle where no ray hits within
            // reach, floor misses are grid points with no ground under them, and a blocked
            // door is a collider standing in a corridor's lane. All of it lands in the log.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            bool first = true;
            int holesAll = 0, missing = 0, doorsBlocked = 0;
            // root is declared outside the try so the finally block can destroy whichever set or
            // kit is still standing.
            GameObject root = null;
            try
            {
            for (int si = 0; si < sets.Count; si++)
            {
                var (floor, kind, trial) = sets[si];
                // A non-composed run passes floor 0 here.
                var lay = HallsRooms.Get(kind, Theme.Forest, trial, composed ? floor : 0);
                string name = composed ? HallsRooms.FloorName(kind, floor, trial) : kind + "-" + trial;
                // A set counts as real only when floors are composed and this exact kind, theme,
                // trial and floor has a composed layout. Every other set raises missing.
                bool real = composed && HallsRooms.IsComposed(kind, Theme.Forest, trial, floor);
                if (!real) missing++;
                root = new GameObject("PT_HallsLook");
                root.transform.position = slot;
                var spawned = lay.Build(root.transform);
                foreach (var dgo in spawned) HallsProp.Gut(dgo);
                // Syncing transforms lets the rays and overlap boxes below see the colliders just
                // built, without waiting for the next physics step.
                Physics.SyncTransforms();
                Vector3 size = HallsRooms.Size(kind, lay);
                Vector3 entry = slot + lay.Anchor(kind == HallsRooms.Kind.Lobby ? "spawn-player" : "entry", new Vector3(0f, 0f, 1.6f))
                                + Vector3.forward * ArenaFlat + Vector3.up * 0.3f;
                // The player is teleported only before the first set. After that, Move places
                // them. p is re-read once the teleport settles, waiting up to 30 s.
                if (first)
                {
                    first = false;
                    p.TeleportTo(entry, Quaternion.identity, true);
                    yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting(), 30f);
                    p = Player.m_localPlayer;
                }
                yield return W(0.6f);
                // Physics ground truth: rays all round from the middle for wall holes, and a
                // grid down for ground missing under the room.
                Vector3 eyes = slot + new Vector3(0f, 1.6f, size.z * 0.5f);
                int holes = 0, falls = 0, probes = 0;
                // Reach is the longer side plus 12 m; a 20x30 room gives 42 m. A ray that hits
                // nothing within that counts as a hole.
                float reach = Mathf.Max(size.x, size.z) + 12f;
                // 36 rays, 10 degrees apart, cover the full circle.
                for (int d = 0; d < 36; d++)
                {
                    float ang = d * 10f * Mathf.Deg2Rad;
                    Vector3 dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                    if (!Physics.Raycast(eyes, dir, reach, mask, QueryTriggerInteraction.Ignore)) holes++;
                }
                // The grid keeps 1.5 m from the edges in 3 m steps. A 12x12 m room gives x at
                // -4.5, -1.5, 1.5, 4.5 and z at 1.5 to 10.5, so 16 probes. Each probe starts 3 m
                // up and reaches 3 m below the floor.
                for (float ox = -size.x / 2f + 1.5f; ox <= size.x / 2f - 1.5f; ox += 3f)
                for (float oz = 1.5f; oz <= size.z - 1.5f; oz += 3f)
                {
                    probes++;
                    if (!Physics.Raycast(slot + new Vector3(ox, 3f, oz), Vector3.down, 6f, mask, QueryTriggerInteraction.Ignore))
                        falls++;
                }
                holesAll += holes;
                // A collider standing in a corridor's box blocks its door.
                var doorBad = new List<string>();
                foreach (var c in HallsRooms.Corridors(lay, kind))
                {
                    // The box is turned to face the corridor's inward direction, so Half is
                    // measured along the corridor.
                    var hits = Physics.OverlapBox(slot + c.Centre, c.Half, Quaternion.LookRotation(c.In), mask, QueryTriggerInteraction.Ignore);
                    // The walking lane above the floor, so the ground itself is not counted.
                    float floorTop = slot.y + c.Centre.y - c.Half.y + 0.35f;
                    // Each hit collider is walked up to its ancestor directly under root, so a
                    // blocker is named by the built object. Distinct lists each object once.
                    var names = hits.Where(h => h.bounds.max.y > floorTop)
                                    .Select(h => { var t = h.transform; while (t.parent != null && t.parent != root.transform) t = t.parent; return t.name; })
                                    .Distinct().ToList();
                    if (names.Count > 0) doorBad.Add(c.Door + " at " + c.Centre.ToString("0") + ": " + string.Join(", ", names));
                }
                doorsBlocked += doorBad.Count;
                Line(string.Format("  {0}{1}: {2} parts, {3:0}x{4:0} m, wall holes {5}/36, floor misses {6}/{7}, doors blocked {8}",
                    name, real ? "" : " (stand-in)", lay.Parts.Count, size.x, size.z, holes, falls, probes, doorBad.Count)
                    + (doorBad.Count > 0 ? " [" + string.Join(" | ", doorBad) + "]" : ""));
                string kindStr = HallsAtmosphere.KindOf(kind, trial);
                HallsAtmosphere.Dress(root.transform, composed ? floor : 1, size, kindStr, lay);
                // The Monolith's glow, so its room is measured lit.
                UnityEngine.Light hot = null;
                // Only the Monolith trial gets the prop and its glow. hot stays null otherwise and
                // is skipped in the phase loop.
                if (trial == Trial.Monolith)
                {
                    var mono = HallsProp.Make(null, root.transform, PropKind.Monolith, 0, 0, lay.Anchor("monolith", new Vector3(0f, 0f, 20f)),
                        0f, new[] { "highstone", "Vegvisir_placeofmystery_3", "stone_pillar" }, new Vector3(2f, 4f, 2f), 1f);
                    if (mono != null) hot = mono.AddGlow(new Color(0.35f, 0.75f, 1f), 9f, 1.6f, 3f);
                }
                HallsLight.Tame(root.transform);
                // Each set is read in the Crypt's exposure, unlit (the first time per floor and
                // kind only), then with the light pass on.
                string key = floor + " " + kindStr;
                // The first set read for a floor-and-kind key also records the unlit "before"
                // phase and stores the reference values. Later sets with the same key reuse them.
                bool refSet = !lumRef.ContainsKey(key);
                // The wide view stands 2.5 m in from the near +x corner and looks toward a point
                // on the -x side deep in the room. y is zeroed to keep the look level. In a 20x30
                // room it stands at (7.5, 0.3, 2.5) and looks along (-13.5, 0, 21.5).
                Vector3 wideFrom = slot + new Vector3(size.x * 0.5f - 2.5f, 0.3f, 2.5f);
                Vector3 wideView = slot + new Vector3(-size.x * 0.3f, 0.3f, size.z * 0.8f) - wideFrom;
                wideView.y = 0f;
                var views = new (string n, Vector3 pos, Vector3 dir, float back)[]
                {
                    ("entry", entry, Vector3.forward, 6f),
                    ("middle", slot + new Vector3(0f, 0.3f, size.z * 0.5f), Vector3.back, 6f),
                    ("wide", wideFrom, wideView.normalized, 12f)
                };
                // A suite is viewed chamber by chamber instead: entry, middle and wide for each
                // (look-<name>-c<n>-...).
                var chambers = HallsSuite.Chambers(lay);
                if (chambers.Count > 0)
                {
                    var cviews = new List<(string n, Vector3 pos, Vector3 dir, float back)>();
                    for (int ci = 0; ci < chambers.Count; ci++)
                    {
                        var ch = chambers[ci];
                        string cn = "c" + (ci + 1) + "-";
                        Vector3 cwf = slot + ch.At(ch.Size.x * 0.5f - 2f, -ch.Size.z * 0.5f + 2f, 0.3f);
                        Vector3 cwv = slot + ch.At(-ch.Size.x * 0.3f, ch.Size.z * 0.3f, 0.3f) - cwf;
                        cwv.y = 0f;
                        cviews.Add((cn + "entry", slot + ch.At(0f, -ch.Size.z * 0.5f + 2f, 0.3f), ch.Forward, 6f));
                        cviews.Add((cn + "middle", slot + ch.At(0f, 0f, 0.3f), -ch.Forward, 6f));
                        // The wide view falls back to the chamber's forward when its aim is almost
                        // zero length, so a zero vector is never normalised.
                        cviews.Add((cn + "wide", cwf, cwv.sqrMagnitude > 0.01f ? cwv.normalized : ch.Forward, 12f));
                    }
                    views = cviews.ToArray();
                }
                // The order matters: "after" comes last, so its shots are taken with the light
                // pass on.
                var phases = refSet ? new[] { "crypt", "before", "after" } : new[] { "crypt", "after" };
                var got = new Dictionary<string, List<Vector3>>();
                foreach (string ph in phases)
                {
                    // "crypt" and "before" force the light pass off with 0. "after" passes null,
                    // which removes the test value.
                    Tunables.TestSet("halls.light-pass", ph == "after" ? (float?)null : 0f);
                    // The glow is stronger and shorter-ranged in the unlit phases than with the
                    // light pass on.
                    if (hot != null) { hot.intensity = ph == "after" ? 1.3f : 4.2f; hot.range = ph == "after" ? 13.5f : 9f; }
                    // "crypt" applies floor 0, the Crypt's own atmosphere, to every set.
                    HallsAtmosphere.Apply(null, envZone, ph == "crypt" ? 0 : composed ? floor : 1, kindStr);
                    yield return W(0.5f);
                    var list = got[ph] = new List<Vector3>();
                    foreach (var (v, pos, dir, back) in views)
                    {
                        if (cam != null) cam.m_distance = back;
                        Move(p, pos);
                        p.SetLookDir(dir);
                        yield return W(0.6f);
                        // Lum writes lumLast, which is copied into the phase list straight away,
                        // before the next view overwrites it.
                        yield return Lum();
                        list.Add(lumLast);
                        if (ph == "after") yield return Shot("look-" + name + "-" + v, 0.05f);
                    }
                }
                Tunables.TestSet("halls.light-pass", null);
                // The stored reference and "before" values are averages over the views of the
                // first set for this key.
                if (refSet) { lumRef[key] = Avg(got["crypt"]); lumBefore[key] = Avg(got["before"]); }
                var now = got["after"];
                // ny is the mean of the views' mean luma, and nw is the highest white fraction of
                // any single view.
                float ny = now.Average(x => x.x), nw = now.Max(x => x.z);
                float rx = Avg(got["crypt"]).x;
                // A set is dark when its mean falls below LumShare times the Crypt reading of this
                // same set, or when any one view's mean is under LumAbsFloor.
                bool dark = ny < rx * LumShare || now.Min(x => x.x) < LumAbsFloor;
                bool hotview = nw > LumClipMax;
                List<Vector3> kindRead;
                // lumAfter gathers every view of every set with this key, so the summary's "now"
                // covers all of them.
                if (!lumAfter.TryGetValue(key, out kindRead)) lumAfter[key] = kindRead = new List<Vector3>();
                kindRead.AddRange(now);
                // now[i] lines up with views[i] because both run through the views array in the
                // same order.
                Line("    light " + name + ": " + string.Join(", ", views.Select((x, i) => x.n + " " + L3(now[i])))
                    + (refSet ? " | before " + L3(lumBefore[key]) : "") + " | crypt " + L3(Avg(got["crypt"]))
                    + (dark ? " DARK" : "") + (hotview ? " CLIPS" : ""));
                if (dark) lumDark++;
                if (hotview) lumHot++;
                Move(p, entry);
                Object.Destroy(root);
                // root is cleared so the finally block does not destroy it a second time.
                root = null;
                yield return W(0.3f);
                hot = null;
            }
            // The hall kits, each on a small lit floor of its own: one shot apiece.
            var kits = new[]
            {
                "halls-kit-rockfall", "halls-kit-poolrot", "halls-kit-firelane", "halls-kit-mist",
                "halls-kit-shelter-floor1", "halls-kit-shelter-floor2", "halls-kit-shelter-floor3", "halls-kit-shelter-floor4", "halls-kit-shelter-floor5",
                "halls-kit-altar-floor1", "halls-kit-altar-floor2", "halls-kit-altar-floor3", "halls-kit-altar-floor4", "halls-kit-altar-floor5"
            };
            foreach (string kn in kits)
            {
                var kl = Layout.Get(kn);
                if (kl == null || kl.Parts.Count == 0) { Line("  ! " + kn + ": no layout"); continue; }
                root = new GameObject("PT_HallsLook");
                root.transform.position = slot;
                // A 5x5 grid of 2 m tiles gives a 10x10 m floor centred on the slot.
                for (int gx = -2; gx <= 2; gx++)
                for (int gz = -2; gz <= 2; gz++)
                {
                    var tile = Decor.Local("stone_floor_2x2", root.transform, new Vector3(gx * 2f, -0.5f, gz * 2f), Quaternion.identity, new Vector3(2f, 1f, 2f));
                    if (tile != null) HallsProp.Gut(tile);
                }
                var lamp = new GameObject("light");
                lamp.transform.SetParent(root.transform, false);
                lamp.transform.localPosition = new Vector3(0f, 4f, 0f);
                var lampLight = lamp.AddComponent<UnityEngine.Light>();
                lampLight.type = LightType.Point;
                lampLight.range = 14f;
                lampLight.intensity = ArenaFlat;
                // Rockfall is placed twice, as its "floor" part at ground level and as its "vault"
                // part 5 m up. Every other kit is placed once with no part name.
                if (kn == "halls-kit-rockfall")
                {
                    HallsKits.Place(kn, root.transform, Vector3.zero, Quaternion.identity, "floor", 1f, null);
                    HallsKits.Place(kn, root.transform, new Vector3(0f, 5f, 0f), Quaternion.identity, "vault", 1f, null);
                }
                else HallsKits.Place(kn, root.transform, Vector3.zero, Quaternion.identity, null, 1f, null);
                Physics.SyncTransforms();
                yield return W(0.5f);
                Move(p, slot + new Vector3(0f, 0.3f, 5f));
                HLook(p, slot + Vector3.up * ArenaFlat);
                if (cam != null) cam.m_distance = 5f;
                yield return W(0.5f);
                yield return Shot("look-" + kn, 0.2f);
                // The 25 floor tiles and the light are not the kit's.
                Line(string.Format("  {0}: {1} parts, {2} placed", kn, kl.Parts.Count, root.transform.childCount - 26));
                Object.Destroy(root);
                root = null;
                yield return W(0.2f);
            }
            }
            finally
            {
                // Everything changed for the run is put back here, whether the loops finish or the
                // coroutine ends early.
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
            // Every key in lumAfter also has lumBefore and lumRef entries, because the first set
            // for a key fills all three in the same pass.
            foreach (string ev in lumAfter.Keys.OrderBy(x => x))
                Line(string.Format("    {0,-16} before {1}   now {2} (darkest {3:0.000}, most white {4:0.0}%)   crypt {5}",
                    ev, L3(lumBefore[ev]), L3(Avg(lumAfter[ev])), lumAfter[ev].Min(x => x.x), lumAfter[ev].Max(x => x.z) * 100f, L3(lumRef[ev])));
            // The light check passes only when no set was dark and no view clipped.
            Ac(lumDark == 0 && lumHot == 0, string.Format("light: sets darker than {0:0.00} x the Crypt's (or a view under {1:0.00}) {2}, views with over {3:0.0}% white {4}",
                LumShare, LumAbsFloor, lumDark, LumClipMax * 100f, lumHot));
            // Only blocked doors fail this check. Wall holes and sets without a composed layout
            // are reported but do not fail it.
            Ac(doorsBlocked == 0, string.Format("{0} sets shot, {1} stand-ins (no composed layout), wall holes in total {2}, blocked doors {3}",
                sets.Count, missing, holesAll, doorsBlocked));
            // Player.m_localPlayer is used here, not p, in case the player object has been
            // replaced during the run.
            yield return ToArena(Player.m_localPlayer);
            Line("  hallslook: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
