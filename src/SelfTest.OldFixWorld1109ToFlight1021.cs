/*
 * Runs in-game self-tests as hand-written enumerators: each nested class keeps a state field, and
 * MoveNext switches on it, runs one step, stores the next value to yield and sets the state to
 * resume at. bng checks that exploring the map during the intro flight leaves fsq unchanged while
 * a later exploration raises it. It then checks that a vein object follows its ZDO record when the
 * record moves. Next it finds the nearest Crypt2/3/4 location, waits for its interior, runs a
 * dungeon census check and three ballista cases, then calls rgt with the saved start. bnh checks
 * the Hugin flight camera under a floor piece, the workbench reach warning and the distant
 * placement ghost. Private helpers share the state fields and return MoveNext's result, so they
 * can end the run or jump ahead to a later state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class bng : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
    {
        /// <summary>
        /// Both Current views return xek, the value stored by the latest step; a step that hands
        /// straight on to another step leaves the earlier value in place.
        /// </summary>
        object System.Collections.Generic.IEnumerator<object>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return xek;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return xek;
            }
        }

        /// <summary>
        /// Each case first sets xej to -1, so a step that throws cannot run again. A step then
        /// either stores a value to yield in xek and its next state in xej and returns true, or
        /// returns the result of a helper that does the same or ends the run.
        /// </summary>
        bool System.Collections.IEnumerator.MoveNext()
        {
            switch (xej)
            {
                // Unlisted states end the enumeration. These include -1, which is the state left
                // once Finish has run.
                default:
                    return false;
                case 0:
                    {
                        xej = -1;
                        // xel carries the player; the later holders reach it through chains such
                        // as xen.rgw.rgu.p.
                        xel = new aly();
                        xel.p = p;
                        // ErrStart pairs with ErrStop in Finish, and acBad is zeroed so Finish
                        // reports only this run's count.
                        SelfTest.ErrStart();
                        SelfTest.acBad = 0;
                        SelfTest.Clear(xel.p);
                        SelfTest.Rows();
                        xel.p.SetGodMode(godMode: true);
                        // Explore is looked up by reflection with the exact (Vector3, float)
                        // parameter list and is invoked below on Minimap.instance.
                        MethodInfo method = AccessTools.Method(typeof(Minimap), "Explore", new Type[2]
                        {
                            typeof(Vector3),
                            typeof(float)
                        }, null);
                        // xeo is the start position. It is the centre for both explorations, the
                        // reference point for the chamber search and the point ReturnHome passes
                        // to rgt.
                        xeo = xel.p.transform.position;
                        xel.p.SetIntro(intro: true);
                        // Three readings bracket two explorations 4000 m away on opposite x sides.
                        // The check passes only if the exploration made with intro set leaves fsq
                        // unchanged and the one made after SetIntro(false) raises it; for example,
                        // readings of 10, 10 and 12 pass.
                        double before = SelfTest.fsq();
                        method.Invoke(Minimap.instance, new object[2]
                        {
                            xeo + new UnityEngine.Vector3(4000f, 0f, 4000f),
                            300f
                        });
                        double inFlight = SelfTest.fsq();
                        xel.p.SetIntro(false);
                        method.Invoke(Minimap.instance, new object[2]
                        {
                            xeo + new UnityEngine.Vector3(-4000f, 0f, 4000f),
                            300f
                        });
                        double after = SelfTest.fsq();
                        SelfTest.Ac(inFlight == before && after > inFlight, $"t2162 exploring in the intro flight gives no experience: in the flight {inFlight - before:0.###}, after it (control) {after - inFlight:0.###} craft experience (expected 0 and more than 0)");
                        xek = SelfTest.W(0.5f);
                        xej = 1;
                        return true;
                    }
                case 1:
                    {
                        xej = -1;
                        // Without the vein prefab, the vein check is marked failed and control
                        // goes straight on to the chamber search.
                        UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab("PT_VeinThunderCopper");
                        if (prefab == null)
                        {
                            SelfTest.Ac(false, "t2170 no vein prefab");
                            return FindChamber();
                        }
                        // The vein is placed 8 units along the vector RcOpen returns, measured
                        // from the saved start, at the height Ground gives for that point.
                        UnityEngine.Vector3 open = SelfTest.RcOpen(xel.p, 15f);
                        UnityEngine.Vector3 ground = SelfTest.Ground(xeo + open * 8f);
                        xeq = UnityEngine.Object.Instantiate(prefab, ground, UnityEngine.Quaternion.identity);
                        ZNetView view = xeq.GetComponent<ZNetView>();
                        xer = view.GetZDO();
                        xer.Set(PassiveTree.RunicCraft.Veins.SeededKey, true);
                        xer.Set(PassiveTree.RunicCraft.Veins.SettledKey, true);
                        xek = SelfTest.W(2.2f);
                        xej = 2;
                        return true;
                    }
                case 2:
                    xej = -1;
                    // Only the ZDO record is moved, by (8, 0, 3), which is sqrt(64 + 9) ≈ 8.5 m
                    // horizontally. The GameObject is left alone so that case 3 can see whether
                    // its transform catches up.
                    xes = xer.GetPosition() + new UnityEngine.Vector3(8f, 0f, 3f);
                    xer.SetPosition(xes);
                    xek = SelfTest.W(2.5f);
                    xej = 3;
                    return true;
                case 3:
                    {
                        xej = -1;
                        // The horizontal and vertical gaps are checked separately, and each must
                        // be under 0.05 m for the check to pass.
                        float across = Utils.DistanceXZ(xeq.transform.position, xes);
                        float height = UnityEngine.Mathf.Abs(xeq.transform.position.y - xer.GetPosition().y);
                        SelfTest.Ac(across < 0.05f && height < 0.05f, $"t2170 the vein's copy followed its record 8.5 m aside: {across:0.000} m across, {height:0.000} m in height from it (expected 0)");
                        ZNetScene.instance.Destroy(xeq);
                        xek = SelfTest.W(0.5f);
                        xej = 4;
                        return true;
                    }
                case 4:
                    xej = -1;
                    // xeq is cleared because case 9 reuses it for the blade.
                    xeq = null;
                    xer = null;
                    return FindChamber();
                // xeu counts interior polls; it starts at 0 here and case 6 adds one before each
                // retry.
                case 5:
                    xej = -1;
                    xeu = 0;
                    return AwaitInterior();
                case 6:
                    xej = -1;
                    xeu++;
                    return AwaitInterior();
                case 7:
                    xej = -1;
                    xek = SelfTest.W(3f);
                    xej = 8;
                    return true;
                case 8:
                    {
                        xej = -1;
                        // The player's position after the door call to rgt is taken as the inside
                        // point that later placements are measured from.
                        xen.inside = xen.rgw.rgu.p.transform.position;
                        SelfTest.Line($"  interior: {xep.m_location.m_prefabName}, height {xen.inside.y:0}, in the box {xen.rgw.box.Contains(xen.inside)}");
                        // Every SpawnArea whose position lies inside the interior box is destroyed
                        // before the census creatures are placed.
                        foreach (SpawnArea item in UnityEngine.Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None))
                        {
                            if (item != null && xen.rgw.box.Contains(item.transform.position))
                            {
                                ZNetScene.instance.Destroy(item.gameObject);
                            }
                        }
                        xek = SelfTest.W(1f);
                        xej = 9;
                        return true;
                    }
                case 9:
                    {
                        xej = -1;
                        UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab("PT_ForgeBlade");
                        if (prefab == null)
                        {
                            SelfTest.Ac(false, "t2177 no living steel prefab");
                            return StartBallista();
                        }
                        // The blade is placed 1.5 m and the skeleton 2.5 m along the flattened
                        // door direction, both 0.2 m up. Their MonsterAI, where present, is
                        // disabled, because case 10 requires both to be alive and still inside the
                        // box.
                        xeq = UnityEngine.Object.Instantiate(prefab, xen.inside + xen.fwd * 1.5f + UnityEngine.Vector3.up * 0.2f, UnityEngine.Quaternion.identity);
                        // The ZDO ids are kept in xex and xez because Dungeons.TestCounted is
                        // queried by id.
                        xex = xeq.GetComponent<ZNetView>().GetZDO().m_uid;
                        ZDO zDO = xeq.GetComponent<ZNetView>().GetZDO();
                        zDO.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
                        zDO.Set("pt_minion_life", 1E+12f);
                        zDO.Set("pt_minion_keeper", xen.rgw.rgu.p.GetPlayerID());
                        zDO.Set("pt_tamer", xen.rgw.rgu.p.GetPlayerID());
                        MonsterAI bladeAI = xeq.GetComponent<MonsterAI>();
                        if (bladeAI != null)
                        {
                            bladeAI.enabled = false;
                        }
                        UnityEngine.GameObject skeletonPrefab = ZNetScene.instance.GetPrefab("Skeleton");
                        xey = UnityEngine.Object.Instantiate(skeletonPrefab, xen.inside + xen.fwd * 2.5f + UnityEngine.Vector3.up * 0.2f, UnityEngine.Quaternion.identity).GetComponent<Character>();
                        xez = xey.GetComponent<ZNetView>().GetZDO().m_uid;
                        MonsterAI skeletonAI = xey.GetComponent<MonsterAI>();
                        if (skeletonAI != null)
                        {
                            skeletonAI.enabled = false;
                        }
                        xek = SelfTest.W(1.5f);
                        xej = 10;
                        return true;
                    }
                case 10:
                    {
                        xej = -1;
                        // TestCleared is called for the box first; LastLiving and LastWhy are read
                        // after it and only printed.
                        Dungeons.TestCleared(xen.rgw.box);
                        bool bladeInBox = xeq != null && !xeq.GetComponent<Character>().IsDead() && xen.rgw.box.Contains(xeq.transform.position);
                        bool skeletonInBox = xey != null && !xey.IsDead() && xen.rgw.box.Contains(xey.transform.position);
                        bool bladeCounted = Dungeons.TestCounted(xex);
                        bool skeletonCounted = Dungeons.TestCounted(xez);
                        SelfTest.Line($"  t2177 census: living {Dungeons.LastLiving}, why '{Dungeons.LastWhy}', blade in the box {bladeInBox} and counted {bladeCounted}, skeleton in the box {skeletonInBox} and counted {skeletonCounted}");
                        // The check passes only when both creatures are alive in the box, so a
                        // miss cannot come from one having left. The blade must not be counted,
                        // while the skeleton serves as the counted control.
                        SelfTest.Ac(bladeInBox && skeletonInBox && !bladeCounted && skeletonCounted, $"t2177 Living Steel in the dungeon is not counted, a skeleton (control) is: weapon counted {bladeCounted}, skeleton counted {skeletonCounted} (expected False, True; both in the box {bladeInBox && skeletonInBox})");
                        if (xey != null)
                        {
                            ZNetScene.instance.Destroy(xey.gameObject);
                        }
                        if (xeq != null)
                        {
                            ZNetScene.instance.Destroy(xeq);
                        }
                        xek = SelfTest.W(0.5f);
                        xej = 11;
                        return true;
                    }
                case 11:
                    xej = -1;
                    xeq = null;
                    xey = null;
                    return StartBallista();
                // The three ballista cases call rha with the flag pairs (false, false), (false,
                // true) and (true, false) in turn, yielding each result before the next call.
                case 12:
                    xej = -1;
                    xek = xen.rha("t2171 awake skeleton in the burial chamber", false, true);
                    xej = 13;
                    return true;
                case 13:
                    xej = -1;
                    xek = xen.rha("t2171 ally nearer than the enemy", true, false);
                    xej = 14;
                    return true;
                case 14:
                    xej = -1;
                    return EndBallista();
                // Reached after rgt is called with the start position; the holders are dropped
                // before Finish prints the summary.
                case 15:
                    xej = -1;
                    xem = null;
                    xet = null;
                    return Finish();
            }
        }

        /// <summary>
        /// Picks the Crypt2, Crypt3 or Crypt4 location nearest to xeo by XZ distance; for crypts
        /// 300 m and 900 m away, the 300 m one wins. A location with no m_location gets the name ""
        /// and is skipped.
        /// </summary>
        private bool FindChamber()
        {
            ZoneSystem zoneSystem = ZoneSystem.instance;
            xep = default(ZoneSystem.LocationInstance);
            float nearest = float.MaxValue;
            bool found = false;
            foreach (ZoneSystem.LocationInstance location in zoneSystem.m_locationInstances.Values)
            {
                string name = location.m_location?.m_prefabName ?? "";
                if (name == "Crypt2" || name == "Crypt3" || name == "Crypt4")
                {
                    float distance = Utils.DistanceXZ(location.m_position, xeo);
                    if (distance < nearest)
                    {
                        nearest = distance;
                        xep = location;
                        found = true;
                    }
                }
            }
            // If no chamber is found, nothing has been moved yet, so the run ends through Finish
            // directly instead of through ReturnHome.
            if (!found)
            {
                SelfTest.Ac(false, "no burial chamber in this world");
                return Finish();
            }
            xem = new alz();
            xem.rgu = xel;
            // rgt gets a point 2 m above the location's position, and its result is the next
            // yielded value. The third argument is true here and in ReturnHome but false for the
            // door call.
            xek = xem.rgu.rgt(xep.m_position + UnityEngine.Vector3.up * 2f, UnityEngine.Quaternion.identity, true);
            xej = 5;
            return true;
        }

        /// <summary>
        /// Retries while no interior is found, storing W(0.5f) each time, up to xeu reaching 80.
        /// After that, the second InteriorOf call runs regardless and fills xem.box and xet, and a
        /// null result fails the check.
        /// </summary>
        private bool AwaitInterior()
        {
            if (xeu < 80 && Dungeons.InteriorOf(xep.m_position, out UnityEngine.Bounds _, out string _) == null)
            {
                xek = SelfTest.W(0.5f);
                xej = 6;
                return true;
            }
            DungeonGenerator generator = Dungeons.InteriorOf(xep.m_position, out xem.box, out xet);
            Teleport door = (generator != null) ? UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None).FirstOrDefault(xem.rgv) : null;
            // A missing interior or door fails the check but still goes through ReturnHome,
            // because rgt has already been called with the chamber position.
            if (generator == null || door == null)
            {
                SelfTest.Ac(false, $"no interior or door (generator {generator != null}, door {door != null})");
                return ReturnHome();
            }
            xen = new ama();
            xen.rgw = xem;
            // xev records whether the world key xet existed before the key is removed for the
            // tests; EndBallista uses xev to put the key back.
            xev = WorldKeys.Has(xet);
            if (xev)
            {
                WorldKeys.Remove(xet);
            }
            // The door's forward vector is flattened to horizontal and normalized. rgt then gets a
            // point 1.5 m in front of the door and 0.3 m up, with the door's rotation.
            xen.fwd = door.transform.forward;
            xen.fwd.y = 0f;
            xen.fwd.Normalize();
            xek = xen.rgw.rgu.rgt(door.transform.position + xen.fwd * 1.5f + UnityEngine.Vector3.up * 0.3f, door.transform.rotation, false);
            xej = 7;
            return true;
        }

        /// <summary>
        /// Saves Ballista.TestNoDrain in xew before forcing it true; EndBallista restores it. This
        /// path also runs when the blade prefab is missing, and a missing ballista prefab skips to
        /// EndBallista so the restores still happen.
        /// </summary>
        private bool StartBallista()
        {
            xen.view = UnityEngine.LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
            xew = Ballista.TestNoDrain;
            Ballista.TestNoDrain = true;
            if (Ballista.PiecePrefab == null)
            {
                SelfTest.Ac(false, "t2171 no ballista prefab");
                return EndBallista();
            }
            xek = xen.rha("t2171 standing skeleton in sight in the burial chamber", false, false);
            xej = 12;
            return true;
        }

        private bool EndBallista()
        {
            // The flag is restored before ReturnHome, so the ballista setting goes back to normal
            // even when the ballista cases were skipped.
            Ballista.TestNoDrain = xew;
            // Removing the key when it did not exist before the test clears any key the test
            // itself set. A key that already existed was removed earlier and is set again here.
            if (xev)
            {
                WorldKeys.Set(xet);
            }
            else
            {
                WorldKeys.Remove(xet);
            }
            xen = null;
            return ReturnHome();
        }

        /// <summary>
        /// Calls rgt with a point 1 m above the saved start and resumes in case 15, which ends the
        /// run.
        /// </summary>
        private bool ReturnHome()
        {
            xek = xem.rgu.rgt(xeo + UnityEngine.Vector3.up * 1f, UnityEngine.Quaternion.identity, true);
            xej = 15;
            return true;
        }

        /// <summary>
        /// Turns god mode off, clears the player and prints the summary, for example "2 FAIL(s)"
        /// when acBad is 2. Returning false ends the enumeration.
        /// </summary>
        private bool Finish()
        {
            xel.p.SetGodMode(godMode: false);
            SelfTest.Clear(xel.p);
            SelfTest.Line("  fixworld3: " + ((SelfTest.acBad == 0) ? "OK" : (SelfTest.acBad + " FAIL(s)")) + "; errors: " + SelfTest.ErrStop());
            return false;
        }

        /// <summary>
        /// Reset is unsupported, so a new instance is needed to run the test again.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void System.Collections.IEnumerator.Reset()
        {
            throw new System.NotSupportedException();
        }
    }

    private sealed class bnh : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
    {
        /// <summary>
        /// state is 0 at start, -1 while a step runs and -2 after Dispose.
        /// </summary>
        private int state;

        private object current;

        public Player p;

        /// <summary>
        /// tally holds this run's failure count in its bad field; fsr updates it by ref, and case
        /// 13 reports it.
        /// </summary>
        private SelfTest.amd tally;

        private UnityEngine.Vector3 forward;

        private UnityEngine.GameObject floorPrefab;

        private UnityEngine.Vector3 spot;

        private UnityEngine.GameObject floor;

        /// <summary>
        /// lowest, highest and the two biggest values are running extremes over the flight frames.
        /// Case 5 seeds them so that the first frame replaces the seeds.
        /// </summary>
        private float lowest;

        private float highest;

        private float biggestJump;

        private float biggestOffset;

        private UnityEngine.Vector3 lastCamera;

        private int frame;

        private UnityEngine.GameObject workbench;

        private float buildRange;

        /// <summary>
        /// These three fields hold the reach warning read in case 8 and the two cost settings that
        /// case 11 puts back.
        /// </summary>
        private bool warnedOutside;

        private bool hadNoPlacementCost;

        private bool hadNoBuildCost;

        private int ghostShown;

        private int ghostChecked;

        private UnityEngine.Vector3 eye;

        /// <summary>
        /// elapsed adds up Time.deltaTime within one frame loop and is reset to 0 before each loop.
        /// </summary>
        private float elapsed;

        object System.Collections.Generic.IEnumerator<object>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }

        [System.Diagnostics.DebuggerHidden]
        public bnh(int initialState)
        {
            state = initialState;
        }

        /// <summary>
        /// Dispose only drops the references and sets state to -2; case 13 is the step that
        /// destroys the floor and workbench objects.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void System.IDisposable.Dispose()
        {
            floorPrefab = null;
            floor = null;
            workbench = null;
            state = -2;
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            switch (state)
            {
                default:
                    return false;
                case 0:
                    state = -1;
                    ErrStart();
                    tally.bad = 0;
                    Clear(p);
                    p.SetGodMode(godMode: true);
                    // HuginSway must be absent from Plugin, and hugin.size must lie strictly
                    // between 0.69 and 0.71, which allows for float rounding around 0.7.
                    // hugin.mallet is only printed.
                    fsr(AccessTools.Field(typeof(Plugin), "HuginSway") == null && Tunables.Of("hugin.size") > 0.69f && Tunables.Of("hugin.size") < 0.71f, $"t1490 sway setting gone {AccessTools.Field(typeof(Plugin), "HuginSway") == null}, hugin.size {Tunables.Of("hugin.size"):0.##} (expected True, 0.7), hugin.mallet {Tunables.Of("hugin.mallet"):0.##}", ref tally);
                    // Rows is called with one HuginsFlight modifier here and with none in case 13.
                    Rows(new Mod(Stat.HuginsFlight, 1f, false));
                    current = SelfTest.W(0.4f);
                    state = 1;
                    return true;
                case 1:
                    {
                        state = -1;
                        ItemDrop.ItemData hammer = SelfTest.Give(p, "Hammer");
                        if (hammer != null)
                        {
                            p.EquipItem(hammer, true);
                        }
                        current = SelfTest.W(0.8f);
                        state = 2;
                        return true;
                    }
                case 2:
                    {
                        state = -1;
                        // The floor goes 4 m ahead of the player, at the solid height found there
                        // if any, and 3.2 m up. FlightFrame uses the same 3.2 m as the roof
                        // height.
                        forward = SelfTest.Fw(p);
                        floorPrefab = ZNetScene.instance.GetPrefab("wood_floor");
                        spot = p.transform.position + forward * 4f;
                        if (ZoneSystem.instance.GetSolidHeight(spot, out float height, 1000))
                        {
                            spot.y = height;
                        }
                        floor = (floorPrefab != null) ? UnityEngine.Object.Instantiate(floorPrefab, spot + UnityEngine.Vector3.up * 3.2f, UnityEngine.Quaternion.identity) : null;
                        current = SelfTest.W(0.6f);
                        state = 3;
                        return true;
                    }
                case 3:
                    state = -1;
                    // HuginFlight.Start is invoked by reflection as a static method, with the
                    // player as its only argument.
                    AccessTools.Method(typeof(HuginFlight), "Start", null, null).Invoke(null, new object[1] { p });
                    current = SelfTest.W(0.5f);
                    state = 4;
                    return true;
                case 4:
                    state = -1;
                    // The raven is placed 1.5 m above the ground spot, which leaves it 1.7 m below
                    // the 3.2 m floor.
                    HuginFlight.PutRavenForTest(spot + UnityEngine.Vector3.up * 1.5f);
                    current = SelfTest.W(0.4f);
                    state = 5;
                    return true;
                case 5:
                    state = -1;
                    lowest = float.MaxValue;
                    highest = float.MinValue;
                    biggestJump = 0f;
                    biggestOffset = 0f;
                    lastCamera = (GameCamera.instance != null) ? GameCamera.instance.transform.position : UnityEngine.Vector3.zero;
                    frame = 0;
                    elapsed = 0f;
                    return FlightFrame();
                case 6:
                    state = -1;
                    // Case 6 runs once per frame, because FlightFrame yields null; each run adds
                    // that frame's time before sampling again.
                    elapsed += UnityEngine.Time.deltaTime;
                    return FlightFrame();
                case 7:
                    {
                        state = -1;
                        CraftingStation station = (workbench != null) ? workbench.GetComponent<CraftingStation>() : null;
                        // The station's build range is used when the workbench has a
                        // CraftingStation, with 20 m as the fallback. With a range of 20 and
                        // hugin.range at 30, the raven goes min(26, 29) = 26 m ahead, which is 28
                        // m from the bench placed 2 m behind the player.
                        buildRange = (station != null) ? station.GetStationBuildRange() : 20f;
                        HuginFlight.PutRavenForTest(p.transform.position + forward * UnityEngine.Mathf.Min(buildRange + 6f, Tunables.Of("hugin.range") - 1f) + UnityEngine.Vector3.up * 2f);
                        current = SelfTest.W(1f);
                        state = 8;
                        return true;
                    }
                case 8:
                    {
                        state = -1;
                        // The out-of-reach flag is read after the 1 s wait that follows the far
                        // placement; case 12 compares it with the value read after the raven is
                        // placed near the player.
                        warnedOutside = HuginFlight.LastOutOfReach;
                        hadNoPlacementCost = p.m_noPlacementCost;
                        hadNoBuildCost = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
                        // The placement-cost flag and the NoBuildCost key are saved and then
                        // turned off for the ghost check; case 11 restores both from the saved
                        // values.
                        p.m_noPlacementCost = false;
                        ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
                        Piece piece = floorPrefab.GetComponent<Piece>();
                        p.SetSelectedPiece(piece);
                        SelfTest.RcLook(p, UnityEngine.Vector3.forward + UnityEngine.Vector3.down);
                        current = SelfTest.W(1f);
                        state = 9;
                        return true;
                    }
                case 9:
                    state = -1;
                    ghostShown = 0;
                    ghostChecked = 0;
                    eye = p.m_eye.position;
                    elapsed = 0f;
                    return GhostFrame();
                case 10:
                    state = -1;
                    // Case 10 resumes after WaitForEndOfFrame, so each ghost sample is taken after
                    // that frame's LateUpdate.
                    ghostChecked++;
                    if (p.m_placementGhost != null && p.m_placementGhost.activeSelf)
                    {
                        ghostShown++;
                    }
                    elapsed += UnityEngine.Time.deltaTime;
                    return GhostFrame();
                case 11:
                    state = -1;
                    // NoBuildCost is set again only if it was present before, since case 8 removed
                    // it either way.
                    p.m_noPlacementCost = hadNoPlacementCost;
                    if (hadNoBuildCost)
                    {
                        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
                    }
                    // Placing the raven 2 m above the player puts it back in reach, so the warning
                    // should clear.
                    HuginFlight.PutRavenForTest(p.transform.position + UnityEngine.Vector3.up * 2f);
                    current = SelfTest.W(1f);
                    state = 12;
                    return true;
                case 12:
                    {
                        state = -1;
                        // The check passes only if the far placement raised the warning and the
                        // near one cleared it.
                        bool quiet = !HuginFlight.LastOutOfReach;
                        fsr(warnedOutside && quiet, $"t1490 workbench reach (build range {buildRange:0.#} m): raven outside -> warned {warnedOutside}; back inside -> quiet {quiet} (expected True, True)", ref tally);
                        current = SelfTest.Shot("flight1021-under-roof", 0.2f);
                        state = 13;
                        return true;
                    }
                case 13:
                    state = -1;
                    HuginFlight.Stop(p, null);
                    if (floor != null)
                    {
                        ZNetScene.instance.Destroy(floor);
                    }
                    if (workbench != null)
                    {
                        ZNetScene.instance.Destroy(workbench);
                    }
                    Rows();
                    Clear(p);
                    Line("  flight1021: " + ((tally.bad == 0) ? "OK" : $"{tally.bad} problem(s)"));
                    Line("  errors: " + ErrStop());
                    return false;
            }
        }

        /// <summary>
        /// Samples every frame for 2.5 s of accumulated time. A frame is logged when the camera
        /// moved more than 0.5 m or on every 30th frame.
        /// </summary>
        private bool FlightFrame()
        {
            if (elapsed < 2.5f)
            {
                UnityEngine.Vector3 raven = HuginFlight.RavenForTest;
                lowest = UnityEngine.Mathf.Min(lowest, raven.y);
                highest = UnityEngine.Mathf.Max(highest, raven.y);
                if (GameCamera.instance != null)
                {
                    UnityEngine.Vector3 cameraPosition = GameCamera.instance.transform.position;
                    float moved = (cameraPosition - lastCamera).magnitude;
                    float offset = (cameraPosition - raven).magnitude;
                    biggestJump = UnityEngine.Mathf.Max(biggestJump, moved);
                    biggestOffset = UnityEngine.Mathf.Max(biggestOffset, offset);
                    lastCamera = cameraPosition;
                    if (moved > 0.5f || frame % 30 == 0)
                    {
                        SelfTest.Line($"    frame {frame}: raven y {raven.y - spot.y:0.00}, camera off the raven {offset:0.00} m, moved {moved:0.00} m");
                    }
                }
                frame++;
                current = null;
                state = 6;
                return true;
            }
            SelfTest.Line($"    camera stays at the raven: biggest offset {biggestOffset:0.00} m (the eye sits 0.14 m ahead)");
            // The roof is the floor height above the spot. For example, with spot.y = 10, a raven
            // peak of 13.3 fails because it is above 13.2, and a single camera step of 0.5 m or
            // more also fails.
            float roof = spot.y + 3.2f;
            fsr(HuginFlight.Active && highest < roof && biggestJump < 0.5f, $"t1490 raven under a floor piece {((floor != null) ? "placed" : "MISSING")} at {roof - spot.y:0.0} m: raven height {lowest - spot.y:0.00}..{highest - spot.y:0.00} m (expected below the roof), biggest camera jump in a frame {biggestJump:0.00} m (expected < 0.5), flying {HuginFlight.Active}", ref tally);
            UnityEngine.GameObject flightRaven = UnityEngine.GameObject.Find("PT_HuginFlight");
            UnityEngine.GameObject ravenPrefab = (Tutorial.instance != null) ? Tutorial.instance.m_ravenPrefab : null;
            Raven hugin = null;
            if (ravenPrefab != null)
            {
                // The first Raven found is taken, and each later one whose name contains "Hugin"
                // replaces it. The result is the last Hugin-named raven, or the first raven if
                // none is named so.
                foreach (Raven raven in ravenPrefab.GetComponentsInChildren<Raven>(true))
                {
                    if (hugin == null || raven.name.Contains("Hugin"))
                    {
                        hugin = raven;
                    }
                }
            }
            // Hugin's scale defaults to 1 and the drawn scale to 0, and the ratio is printed as 0
            // when Hugin's scale is not positive. These scale values are logged only, not checked.
            float huginScale = (hugin != null && hugin.m_visual != null) ? hugin.m_visual.transform.localScale.x : 1f;
            float drawnScale = (flightRaven != null) ? flightRaven.transform.localScale.x : 0f;
            SelfTest.Line($"  t1490 raven model {((flightRaven != null) ? "found" : "not drawn (own raven hidden through his eyes)")}: scale {drawnScale:0.###}, game's Hugin {huginScale:0.###}, ratio {((huginScale > 0f) ? (drawnScale / huginScale) : 0f):0.##}");
            UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab("piece_workbench");
            // The workbench is placed 2 m behind the player, so the reach test in case 7 measures
            // from a point on the opposite side of the player from the raven.
            workbench = (prefab != null) ? UnityEngine.Object.Instantiate(prefab, p.transform.position - forward * 2f, UnityEngine.Quaternion.identity) : null;
            current = SelfTest.W(1f);
            state = 7;
            return true;
        }

        /// <summary>
        /// Yields WaitForEndOfFrame for 1 s of accumulated time, then runs three checks. The raven
        /// must be more than 8 m away, with the ghost active in every sampled frame and at least
        /// one frame sampled. The eye must be within 0.5 m of its snapshot, and the placement
        /// status must not be Valid.
        /// </summary>
        private bool GhostFrame()
        {
            if (elapsed < 1f)
            {
                current = new UnityEngine.WaitForEndOfFrame();
                state = 10;
                return true;
            }
            UnityEngine.Vector3 toRaven = HuginFlight.RavenForTest - p.transform.position;
            fsr(toRaven.magnitude > 8f && ghostShown == ghostChecked && ghostChecked > 0, $"t1751 distant raven keeps placement ghost visible after LateUpdate: {ghostShown}/{ghostChecked} frames", ref tally);
            fsr(UnityEngine.Vector3.Distance(eye, p.m_eye.position) < 0.5f, "t1751 temporary raven eye restores body eye position", ref tally);
            fsr(p.m_placementStatus != Player.PlacementStatus.Valid, "t1751 unavailable distant placement remains invalid/red", ref tally);
            current = SelfTest.Shot("t1751-distant-preview", 0.2f);
            state = 11;
            return true;
        }

        [System.Diagnostics.DebuggerHidden]
        void System.Collections.IEnumerator.Reset()
        {
            throw new System.NotSupportedException();
        }
    }

    private sealed partial class bnj : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
    {
        /// <summary>
        /// xgh is the state value given to the constructor; Dispose sets it to -2.
        /// </summary>
        private int xgh;

        private object xgi;

        public Player p;

        private SelfTest.amg xgj;

        private bool xgk;

        private InventoryGui xgl;

        private PassiveTree.Gear.Sheet xgm;

        private UnityEngine.Rect xgn;

        private UnityEngine.Rect xgo;

        private UnityEngine.Rect xgp;

        private UnityEngine.UI.Button xgq;

        private UnityEngine.Rect xgr;

        [System.Diagnostics.DebuggerHidden]
        public bnj(int A_1)
        {
            xgh = A_1;
        }

        [System.Diagnostics.DebuggerHidden]
        void System.IDisposable.Dispose()
        {
            // Dispose drops the references to the inventory GUI, the sheet and the button.
            xgl = null;
            xgm = null;
            xgq = null;
            xgh = -2;
        }
    }
}
