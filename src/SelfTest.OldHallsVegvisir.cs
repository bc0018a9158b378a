/*
 * Four coroutine state machines that run in-game self-tests. bqk checks that vegvisir readings
 * mark Halls entrance sites on the map. bql photographs the player's body and hands from fixed
 * camera angles. bqm times burst effect lookups and display, and bqn checks when comfort is kept
 * near a fire. Each MoveNext moves an integer state to its next case, exposes a wait object
 * through Current, and picks up at that case on the following call. Checks are counted through Ac
 * or fvz and reported through Line, between ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
        // Closure state of the local checks below, as the decompiler split them out.
        private class avx { public int bad; }
    private sealed partial class bqk : IEnumerator<object>, IEnumerator, IDisposable
    {
        /// <summary>
        /// Three steps: case 0 resets the counters and yields the arena move, case 1 runs every
        /// map-reading check and then uses a real vegvisir, and case 2 checks that vegvisir's
        /// result and the mark, command and respawn paths.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            switch (yra)
            {
                default: return false;
                case 0:
                {
                    yra = -1;
                    yrc = new avp();
                    ErrStart();
                    acBad = 0;
                    // The object from ToArena is yielded through Current, so case 1 runs only
                    // after the caller has finished waiting on it.
                    yrb = ToArena(p);
                    yra = 1;
                    return true;
                }

                case 1:
                {
                    yra = -1;
                    // Every Reveal call below reads from this one recorded position, so player
                    // movement during the test does not change which entrance counts as nearest.
                    yrc.at = p.transform.position;
                    yrc.sites = HallsGate.KnownSites();
                    // Prints, for example, "BlackForest 4 (2 placed)": how many sites each biome
                    // has and how many of them have Exact set.
                    Line($"  sites: {yrc.sites.Count} - " + string.Join(AgComma, yrc.sites.GroupBy(s => s.Biome)
                            .Select(g => $"{g.Key} {g.Count()} ({g.Count(s => s.Exact)} placed)")));
                    Ac(yrc.sites.Count > 0, "the world has entrance sites");
                    // This loop runs again before each group of checks (see 96, 129 and 141), so
                    // every group starts with the same pin state for every site.
                    foreach (HallsGate.EntranceSite s in yrc.sites)
                        Pins.Note(Pins.Kind.Halls, s.Key, s.Pos);
                    yrc.zs = ZoneSystem.instance;
                    yrc.bf = Heightmap.Biome.BlackForest;
                    // yrd is the number of Black Forest readings this step expects. When it is 0,
                    // the first check passes on its own and the loop at 67 does nothing.
                    yrd = yrc.sgd(yrc.bf);
                    HallsGate.EntranceSite site =
                        HallsVegvisir.Reveal("GDKing", yrc.at);
                    // The site Reveal should have picked: known sites filtered by yrc.sge, sorted
                    // by yrc.sgf, first one taken, or null if none remain.
                    HallsGate.EntranceSite nearest = yrc.sites.Where(yrc.sge).OrderBy(yrc.sgf)
                        .FirstOrDefault();
                    // && binds tighter than ||, so this passes when yrd is 0, or when the revealed
                    // site is the nearest one and both yrc.sgb(bf) and yrc.sgc() read exactly 1.
                    bool one = yrd == 0 || site != null
                                       && nearest != null
                                       && site.Key == nearest.Key
                                       && yrc.sgb(yrc.bf) == 1
                                       && yrc.sgc() == 1;
                    Ac(one,
                        $"GDKing: the nearest Black Forest entrance is marked ({site?.Key} at {site?.Pos}, nearest {nearest?.Key}), only it ({yrc.sgc()} on the map)");
                    if (site != null)
                    {
                        // Reads back where the pin for the site's key actually sits. The check
                        // allows less than 1 unit of difference on the ground plane, ignoring
                        // height.
                        Pins.Where(site.Key, out Vector3 pos);
                        Ac(Utils.DistanceXZ(pos, site.Pos) < 1f,
                            $"the mark stands at the site ({pos}), exact {site.Exact}, label «{HallsGate.PinLabel(p, site.Level)}»");
                    }

                    // Starts at 1 because one reading has already been taken, so yrd readings are
                    // made in all. For example, yrd = 3 makes two more calls here.
                    for (int i = 1; i < yrd; i++)
                        HallsVegvisir.Reveal("GDKing", yrc.at);
                    Ac(yrc.sgb(yrc.bf) == yrd && yrc.sgc() == yrd,
                        $"more readings: every Black Forest entrance one by one ({yrc.sgb(yrc.bf)}/{yrd}), nothing of other biomes");
                    // Once every Black Forest entrance has been read, one more reading must return
                    // null instead of marking a site again.
                    Ac(HallsVegvisir.Reveal("GDKing", yrc.at) == null,
                        "all of them on the map: nothing new");
                    // Eikthyrnir is checked against Meadows when the world has Meadows sites, and
                    // against Black Forest otherwise.
                    Heightmap.Biome other =
                        yrc.sites.Any(s => s.Biome == Heightmap.Biome.Meadows) ? Heightmap.Biome.Meadows : Heightmap.Biome.BlackForest;
                    // Each location key is paired with the biome whose entrance its reading should
                    // reveal.
                    foreach ((string key, Heightmap.Biome biome) in new (string, Heightmap.Biome)[]
                     {
                         ("Eikthyrnir", other),
                         ("Bonemass", Heightmap.Biome.Swamp),
                         ("Dragonqueen", Heightmap.Biome.Mountain),
                         ("GoblinKing", Heightmap.Biome.Plains),
                         ("Mistlands_DvergrBossEntrance1", Heightmap.Biome.Mistlands),
                         ("FaderLocation", Heightmap.Biome.AshLands),
                         ("DN_Bossroom", Heightmap.Biome.DeepNorth)
                     })
                    {
                        // The count is taken before the reading, so the check can require exactly
                        // one new mark from this call.
                        int before = yrc.sgc();
                        HallsGate.EntranceSite site2 = HallsVegvisir.Reveal(key, yrc.at);
                        // When yrc.sgd(biome) is 0, no site may be returned. Otherwise the
                        // returned site must belong to that biome and yrc.sgc() must have grown by
                        // exactly one.
                        Ac(yrc.sgd(biome) == 0
                               ? site2 == null
                               : site2 != null
                                 && site2.Biome == biome
                                 && yrc.sgc() == before + 1,
                            $"{key}: one {biome} entrance marked ({(object)site2?.Key ?? AgNone}; sites of the biome {yrc.sgd(biome)})");
                    }

                    foreach (HallsGate.EntranceSite s in yrc.sites)
                        Pins.Note(Pins.Kind.Halls, s.Key, s.Pos);
                    // Runs right after the reset above, so yrc.sgc() must still read 0 after two
                    // readings of locations that are not entrances.
                    Ac(HallsVegvisir.Reveal("PlaceofMystery1", yrc.at) == null
                       && HallsVegvisir.Reveal("Hildir_crypt", yrc.at) == null
                       && yrc.sgc() == 0,
                        "other locations (a place of mystery, Hildir's crypt) mark no entrance");
                    // The same GDKing reading taken from 200 units east of the recorded position
                    // must find nothing and mark nothing.
                    Ac(HallsVegvisir.Reveal("GDKing", yrc.at + new Vector3(200f, 0f, 0f)) == null
                       && yrc.sgc() == 0, "a reading 200 m away from the player marks nothing");
                    // A real Vegvisir component is built 2 units in front of the player and given
                    // only the GDKing location, with m_showMap off. This runs the game's own
                    // Interact path instead of calling Reveal directly.
                    yre = new GameObject("PT_TestVegvisir_GDKing");
                    yre.transform.position = yrc.at + p.transform.forward * 2f;
                    Vegvisir vegvisir = yre.AddComponent<Vegvisir>();
                    vegvisir.m_locations.Add(new Vegvisir.VegvisrLocation
                        { m_locationName = "GDKing", m_pinName = "$enemy_gdking", m_pinType = Minimap.PinType.Boss, m_showMap = false });
                    // The Interact result is kept in yrf for case 2, and the 1.5 s wait gives the
                    // reading time to place its mark before it is checked.
                    yrf = vegvisir.Interact(p, false, false);
                    yrb = W(1.5f);
                    yra = 2;
                    return true;
                }

                case 2:
                {
                    yra = -1;
                    // Passes when Interact reported use and, if the world has Black Forest sites,
                    // exactly one of them is now on the map.
                    Ac(yrf && (yrd == 0 || yrc.sgb(yrc.bf) == 1),
                        $"a vegvisir of the Elder read by the player (Vegvisir.Interact): used {yrf}, Black Forest entrances on the map {yrc.sgb(yrc.bf)}");
                    // The field is cleared after Destroy so it holds no reference to the destroyed
                    // object.
                    Object.Destroy(yre);
                    yre = null;
                    // Places a test mark "vegtest" at the recorded position, then notes it again
                    // 30 units east and 10 north with different arguments. The check needs the
                    // second call to move the existing mark to within 0.6 units of the new spot.
                    Pins.Note(Pins.Kind.Halls, "vegtest", yrc.at, 1e9f, "t", false, false);
                    Pins.Note(Pins.Kind.Halls, "vegtest", yrc.at + new Vector3(30, 0, 10), 1f, "t", false, false,
                        Pins.Overlay.None, true);
                    Pins.Where("vegtest", out Vector3 moved);
                    Ac(Utils.DistanceXZ(moved, yrc.at + new Vector3(30, 0, 10)) < 0.6f,
                        $"a known mark takes the entrance's own position ({moved})");
                    // Notes "vegtest" again at the recorded position using the short overload.
                    Pins.Note(Pins.Kind.Halls, "vegtest", yrc.at);
                    foreach (HallsGate.EntranceSite s in yrc.sites)
                        Pins.Note(Pins.Kind.Halls, s.Key, s.Pos);
                    // The first MarkMine must mark every known site, with yrc.sgc() matching the
                    // site count. A second call right after must return 0.
                    int marked = HallsCommands.MarkMine();
                    Ac(marked == yrc.sites.Count && yrc.sgc() == yrc.sites.Count
                       && HallsCommands.MarkMine() == 0,
                        $"pt_halls mark: every entrance on the map ({marked}/{yrc.sites.Count}), a second time nothing new");
                    // The placed count is taken before ServerRespawn, so the check can require
                    // that respawning does not reduce the number of sites with Exact set.
                    int exactBefore = yrc.sites.Count(s => s.Exact);
                    string report = HallsGate.ServerRespawn();
                    // Only the first line of the report is printed. The check needs that line to
                    // start with "Halls of Oaths: N sites", where N is the current site count.
                    Line("  " + report.Split(new[] { '\n' })[0]);
                    Ac(report.StartsWith("Halls of Oaths: " + yrc.sites.Count + " sites")
                       && HallsGate.KnownSites().Count(s => s.Exact) >= exactBefore,
                        "pt_halls respawn: every site reported, every placed entrance kept");
                    foreach (HallsGate.EntranceSite s in yrc.sites)
                        Pins.Note(Pins.Kind.Halls, s.Key, s.Pos);
                    // Prints OK when no check failed, otherwise the failure count, followed by
                    // whatever ErrStop returns.
                    Line("  hallsvegvisir: " + (acBad == 0 ? "OK" : acBad + " problem(s)")
                                             + "; errors: " + ErrStop());
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns whatever the last step yielded: the arena move or the 1.5 s wait.
        /// </summary>
        object IEnumerator<object>.Current => yrb;

        void IEnumerator.Reset() => throw new NotSupportedException();
        object IEnumerator.Current => yrb;
    }

    /// <summary>
    /// Screenshot rig. It hides the HUD and clutter, takes one full-body shot, then three close-ups
    /// of each hand. Every camera and scene setting it changes is restored once the last shot is
    /// done.
    /// </summary>
    private sealed class bql : IEnumerator<object>, IEnumerator, IDisposable
    {
        private int state;
        private object current;
        public Player p;
        public string bas;
        private GameCamera gameCamera;
        private Camera camera;
        private GameObject hudRoot;
        private bool hudWasActive;
        private ClutterSystem clutter;
        /// <summary>
        /// The saved clutter distance and field of view are written back when MoveNext finishes its
        /// last pass.
        /// </summary>
        private float savedClutterDistance;
        private float savedFieldOfView;
        private string[] handNames;
        /// <summary>
        /// handIndex and viewIndex are fields, not locals, because the hand and view loop is paused
        /// at every yield and resumed in case 4.
        /// </summary>
        private int handIndex;
        private string handName;
        private Transform hand;
        private Transform ring;
        private string[] viewNames;
        private Vector3[] viewDirections;
        private int viewIndex;

        [DebuggerHidden]
        public bql(int state)
        {
            this.state = state;
        }

        /// <summary>
        /// Drops the references and sets state to -2, so any later MoveNext falls through to the
        /// default case and returns false.
        /// </summary>
        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            gameCamera = null;
            camera = null;
            hudRoot = null;
            clutter = null;
            handNames = null;
            handName = null;
            hand = null;
            ring = null;
            viewNames = null;
            viewDirections = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            switch (state)
            {
                default: return false;
                case 0:
                {
                    state = -1;
                    gameCamera = GameCamera.instance;
                    camera = Camera.main;
                    // Without a main camera the routine ends before changing anything, so there is
                    // nothing to restore.
                    if (camera == null)
                        return false;
                    // The game camera is disabled so it does not move the camera back while the
                    // shots are being framed.
                    if (gameCamera != null)
                        gameCamera.enabled = false;
                    hudRoot = Hud.instance != null
                                  ? Hud.instance.m_rootObject
                                  : null;
                    // The HUD's current active flag is saved so it can be put back as it was,
                    // rather than always switched on.
                    hudWasActive = hudRoot != null && hudRoot.activeSelf;
                    if (hudRoot != null)
                        hudRoot.SetActive(false);
                    clutter = ClutterSystem.instance;
                    savedClutterDistance = clutter != null ? clutter.m_distance : 0f;
                    if (clutter != null)
                    {
                        // Setting clutter distance to 0 and clearing existing clutter keeps grass
                        // out of the close-ups.
                        clutter.m_distance = 0f;
                        clutter.ClearAll();
                    }

                    savedFieldOfView = camera.fieldOfView;
                    camera.fieldOfView = SweepRadius;
                    // Aims at the Spine2 bone, or at the player root if there is none. The camera
                    // sits 1.9 units in front and looks 0.25 units below that point.
                    Transform chest =
                        Utils.FindChild(p.transform, "Spine2") ?? p.transform;
                    camera.transform.position = chest.position + p.transform.forward * 1.9f;
                    camera.transform.LookAt(chest.position + Vector3.down * 0.25f);
                    // A real-time wait, not affected by game time scale, lets the new camera pose
                    // render before the capture in case 1.
                    current = new WaitForSecondsRealtime(0.4f);
                    state = 1;
                    return true;
                }

                case 1:
                {
                    state = -1;
                    // Writes the body shot to the base path with "-body.png" added.
                    ScreenCapture.CaptureScreenshot(bas + "-body.png");
                    current = new WaitForSecondsRealtime(0.4f);
                    state = 2;
                    return true;
                }

                case 2:
                {
                    state = -1;
                    // A narrow 4 degree field of view, so each hand fills the frame at 2.5 units
                    // away.
                    camera.fieldOfView = 4f;
                    handNames = new[] { "LeftHand", "RightHand" };
                    handIndex = 0;
                    break;
                }

                case 3:
                {
                    state = -1;
                    // For example, the first view of the left hand is saved to the base path plus
                    // "-LeftHand-out.png".
                    ScreenCapture.CaptureScreenshot(
                        bas + "-" + handName + "-" + viewNames[viewIndex] + ".png");
                    current = new WaitForSecondsRealtime(0.4f);
                    state = 4;
                    return true;
                }

                case 4:
                {
                    state = -1;
                    // Moves to the next view and drops into the loop below, which frames it or
                    // moves on to the next hand.
                    viewIndex++;
                    break;
                }
            }

            // While a hand is selected and views remain, the loop frames the next view and yields.
            // After the third view it clears that hand and selects the next one, skipping hands
            // whose bone is missing, and leaves once both hands are done.
            while (true)
            {
                if (hand != null)
                {
                    if (viewIndex < 3)
                    {
                        // Aims at the ring bone when the hand has one, otherwise at the hand
                        // itself.
                        Vector3 focus = ring != null ? ring.position : hand.position;
                        camera.transform.position = focus + viewDirections[viewIndex] * 2.5f;
                        camera.transform.LookAt(focus);
                        current = new WaitForSecondsRealtime(0.3f);
                        state = 3;
                        return true;
                    }

                    hand = null;
                    ring = null;
                    viewNames = null;
                    viewDirections = null;
                    handName = null;
                    handIndex++;
                }

                // When both hand names have been used, the loop exits and the restore steps below
                // run.
                if (handIndex >= handNames.Length)
                    break;

                handName = handNames[handIndex];
                hand = Utils.FindChild(p.transform, handName);
                if (hand == null)
                {
                    handIndex++;
                    continue;
                }

                // The ring bone name comes from the hand name, for example "LeftHand" becomes
                // "LeftHandRing1".
                ring = Utils.FindChild(hand, handName.Replace("Hand", "HandRing1"));
                // The player's right vector is flipped for the left hand, so the "out" view always
                // looks from the side away from the body.
                Vector3 right = p.transform.right
                                * (handName == "LeftHand" ? -1f : 1f);
                viewNames = new[] { "out", "front", "top" };
                // The three views, in order: mostly sideways, mostly from the front, and from
                // above the front. Each leans slightly toward the hand's outer side and is
                // normalized before the 2.5 unit offset is applied.
                viewDirections = new[]
                {
                    (right + p.transform.forward * 0.3f).normalized,
                    (p.transform.forward + right * 0.3f).normalized,
                    (p.transform.forward + Vector3.up * 0.8f + right * 0.4f)
                    .normalized
                };
                viewIndex = 0;
            }

            // Puts back the field of view, clutter distance, HUD state and game camera that case 0
            // changed.
            handNames = null;
            camera.fieldOfView = savedFieldOfView;
            if (clutter != null)
                clutter.m_distance = savedClutterDistance;
            if (hudRoot != null)
                hudRoot.SetActive(hudWasActive);
            if (gameCamera != null)
                gameCamera.enabled = true;
            return false;
        }

        object IEnumerator<object>.Current => current;

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current => current;
    }

    private sealed class bqm : IEnumerator<object>, IEnumerator, IDisposable
    {
        private int state;
        private object current;
        public Player p;
        /// <summary>
        /// Shared with fvz by reference, so every failed check adds to checks.bad, which is
        /// reported at the end.
        /// </summary>
        private avx checks;
        private Stopwatch watch;
        private Vector3 spot;
        private long showMs;

        [DebuggerHidden]
        public bqm(int i)
        {
            state = i;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            watch = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            switch (state)
            {
                default: return false;
                case 0:
                {
                    state = -1;
                    ErrStart();
                    checks.bad = 0;
                    string[] burstNames = BlightHare.BurstNames;
                    // Each burst effect name must resolve to a non-null effect.
                    foreach (string n in burstNames)
                        fvz(WaveFx.Resolve(n) != null,
                            "burst effect " + n + " found", ref checks);
                    watch = Stopwatch.StartNew();
                    WaveFx.Resolve("pt_no_such_effect");
                    // The first lookup of an unknown name is timed alone and only printed. Ten
                    // more lookups must then take no more than 2 ms in total, because a miss
                    // should be remembered after the first time.
                    long bad = watch.ElapsedMilliseconds;
                    watch.Restart();
                    for (int j = 0; j < 10; j++)
                        WaveFx.Resolve("pt_no_such_effect");
                    long restMs = watch.ElapsedMilliseconds;
                    fvz(restMs <= 2,
                        $"unknown effect: first lookup {bad} ms, ten more {restMs} ms (expected the misses cached, ~0 ms)",
                        ref checks);
                    // The effects are shown 4 units in front of the player.
                    spot = p.transform.position + p.transform.forward * 4f;
                    // This first show warms up the effects. Cases 1 and 2 then wait two frames,
                    // yielding null, before a second show is timed.
                    BlightHare.ShowForTest(spot);
                    current = null;
                    state = 1;
                    return true;
                }

                case 1:
                {
                    state = -1;
                    current = null;
                    state = 2;
                    return true;
                }

                case 2:
                {
                    state = -1;
                    watch.Restart();
                    BlightHare.ShowForTest(spot);
                    // ElapsedMilliseconds is whole milliseconds, so the 30 ms limit checked in
                    // case 3 applies to the truncated value.
                    showMs = watch.ElapsedMilliseconds;
                    // The half-second wait lets the shown copies appear in the scene before they
                    // are counted.
                    current = W(0.5f);
                    state = 3;
                    return true;
                }

                case 3:
                {
                    state = -1;
                    fvz(showMs < 30,
                        $"burst effects shown in {showMs} ms (expected < 30)", ref checks);
                    int effects = 0;
                    int webbed = 0;
                    // Counts root objects within 0.5 units of the point 0.4 units above the spot
                    // whose name is a burst name. Copies with a ZNetView anywhere below them,
                    // inactive children included, are counted as networked, and the check expects
                    // at least one copy and none networked.
                    foreach (Transform t in Object.FindObjectsByType<Transform>(
                                 FindObjectsSortMode.None))
                    {
                        if (t.parent != null
                            || !(Vector3.Distance(t.position, spot + Vector3.up * 0.4f) <= 0.5f)
                            || Array.IndexOf(BlightHare.BurstNames, t.name) < 0)
                            continue;
                        effects++;
                        if (t.GetComponentInChildren<ZNetView>(true) != null)
                            webbed++;
                    }

                    fvz(effects > 0 && webbed == 0,
                        $"burst effect copies at the spot: {effects}, with a network view {webbed} (expected >0, 0)",
                        ref checks);
                    // Prints the check result, then the ErrStop output on its own line.
                    Line("  hare1021: " + (checks.bad == 0 ? "OK" : checks.bad + " problem(s)"));
                    Line("  errors: " + ErrStop());
                    return false;
                }
            }
        }

        object IEnumerator<object>.Current => current;

        void IEnumerator.Reset() => throw new NotSupportedException();
        object IEnumerator.Current => current;
    }

    private sealed class bqn : IEnumerator<object>, IEnumerator, IDisposable
    {
        private int state;
        private object current;
        public Player p;
        private awa scope;
        /// <summary>
        /// Seconds spent waiting away from the fire, added to in 0.1 s steps in case 7.
        /// </summary>
        private float waited;

        [DebuggerHidden]
        public bqn(int state)
        {
            this.state = state;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            // State -3 marks a step that is running, and states 2 to 7 mark a pause after changes
            // were made. In either case stat rows or burning and wet effects may still be active,
            // so they are removed.
            if (state == -3 || state >= 2 && state <= 7)
                Cleanup();
            scope = null;
            state = -2;
        }

        /// <summary>
        /// Sets state to -1 so Cleanup cannot run twice through Dispose. It then calls Rows() with
        /// no arguments, as at the start, stops the emote and removes burning and wet.
        /// </summary>
        private void Cleanup()
        {
            state = -1;
            Rows();
            scope.p.StopEmote();
            scope.sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            scope.sem.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
        }

        bool IEnumerator.MoveNext()
        {
            // done is set only on the normal path. If a step throws, the finally block disposes,
            // and because state is -3 at that point, Cleanup runs.
            bool result = false;
            bool done = false;
            try
            {
                bool away = false;
                switch (state)
                {
                    default:
                        result = false;
                        break;
                    case 0:
                        state = -1;
                        scope = new awa();
                        scope.p = p;
                        ErrStart();
                        acBad = 0;
                        // The player is cleared and Rows() is called with no arguments before the
                        // arena move, so only the Wandering Hearth row added in case 3 is active
                        // during the checks.
                        Clear(scope.p);
                        Rows();
                        current = ToArena(scope.p);
                        state = 1;
                        result = true;
                        break;
                    case 1:
                        state = -1;
                        scope.sem = scope.p.GetSEMan();
                        // State -3 while running, so a failure during this step still triggers
                        // Cleanup. It becomes 2 just before the yield.
                        state = -3;
                        current = scope.sha(2f);
                        state = 2;
                        result = true;
                        break;
                    case 2:
                        state = -3;
                        // Only logged, not checked, because the game can refuse resting for
                        // reasons the test does not control.
                        Line($"  by the fire without the jewel: resting {scope.sgz()}, sitting {scope.p.IsSitting()}, shelter {scope.p.InShelter()} (the game may still refuse: cold, enemies near)");
                        scope.sem.AddStatusEffect(SEMan.s_statusEffectBurning, true);
                        current = scope.sha(1f);
                        state = 3;
                        result = true;
                        break;
                    case 3:
                        state = -3;
                        // With no row added yet, burning must end comfort. This is the baseline
                        // the following steps compare against.
                        Ac(!scope.sgz(),
                            "without the jewel burning switches comfort off (the game's rule)");
                        scope.sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                        // Adds the jewel's effect as a single flat RestedHeld row of 1. The
                        // following steps check that comfort survives burning, wetness and damage.
                        Rows(new Mod[1]
                        {
                            new Mod(Stat.RestedHeld, 1f)
                            {
                                Form = Form.Flat
                            }
                        });
                        current = scope.sha(1.5f);
                        state = 4;
                        result = true;
                        break;
                    case 4:
                        state = -3;
                        Ac(scope.sgz(),
                            "with Wandering Hearth comfort is gathered as usual");
                        scope.sem.AddStatusEffect(SEMan.s_statusEffectBurning, true);
                        scope.sem.AddStatusEffect(SEMan.s_statusEffectWet, true);
                        current = scope.sha(1.5f);
                        state = 5;
                        result = true;
                        break;
                    case 5:
                    {
                        state = -3;
                        Ac(scope.sgz(), "burning and wet do not switch it off");
                        // A 5 point blunt hit at the player's own position, to check that taking
                        // damage does not end comfort either.
                        HitData obj = new HitData();
                        HitData.DamageTypes damage = default(HitData.DamageTypes);
                        damage.m_blunt = 5f;
                        obj.m_damage = damage;
                        obj.m_point = scope.p.transform.position;
                        HitData hit = obj;
                        scope.p.Damage(hit);
                        current = scope.sha(1f);
                        state = 6;
                        result = true;
                        break;
                    }
                    case 6:
                        state = -3;
                        Ac(scope.sgz(), "damage does not switch it off");
                        scope.sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                        scope.sem.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                        scope.p.StopEmote();
                        // Stops the emote and resets waited before the polling below starts.
                        waited = 0f;
                        away = true;
                        break;
                    case 7:
                        state = -3;
                        waited += 0.1f;
                        away = true;
                        break;
                }

                if (away)
                {
                    // Polls in 0.1 s waits, through case 7, until waited reaches 1.5 s, roughly
                    // fifteen waits. It then checks that comfort has ended, cleans up and reports.
                    if (waited < 1.5f)
                    {
                        current = W(0.1f);
                        state = 7;
                        result = true;
                    }
                    else
                    {
                        Ac(!scope.sgz(),
                            "away from the fire there is no comfort to keep: it ends as usual");
                        Cleanup();
                        Line("  hearthcomfort: " + ((acBad != 0) ? (acBad + " problem(s)") : "OK")
                                                 + "; errors: " + ErrStop());
                        result = false;
                    }
                }

                done = true;
            }
            finally
            {
                // Reached only when a step threw before done was set. Disposing then removes the
                // effects, because state is -3.
                if (!done)
                    ((IDisposable)this).Dispose();
            }

            return result;
        }

        object IEnumerator<object>.Current => current;

        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current => current;
    }
}
