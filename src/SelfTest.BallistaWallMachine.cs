/*
 * Runs two scripted in-game checks as hand-written enumerators that advance one step per MoveNext
 * and expose through Current a value from W, ToArena or null for the caller to wait on. Both start
 * the same way. They reset SelfTest.acBad, bracket the run with ErrStart and ErrStop, clear zones
 * within 2000 units, spawn a corrupt zone, and move the player to the centre of the nearest live
 * one. bhg then checks that filling the zone removes its mist creatures and stops it affecting a
 * newcomer. bhe checks a ballista and a half wall placed inside the mist. bhc.uks restores shared
 * settings and bhh only holds fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Holds a resumable check. The state field picks the next case to run, and every step sets
        /// state to -1 before working so that a step that ends the run leaves nothing to resume.
        /// </summary>
        private sealed class bhg : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Values 0 to 8 select a step. The value -1 marks a finished run and -2 a disposed
            /// one, and both fall to the default case, which returns false.
            /// </summary>
            private int state;

            private object current;

            public Player p;

            /// <summary>
            /// Created only after the player is confirmed inside a zone. WatchFill and CheckQuiet
            /// read its uid and qts() on the assumption that this has happened.
            /// </summary>
            private SelfTest.aeu tally;

            private GameObject zoneObject;

            private string spawnNote;

            private CorruptZone zone;

            private Vector3 forward;

            /// <summary>
            /// Snapshot of tally.qts() taken before the fill request, so the later message can show
            /// the change from this value to the final one.
            /// </summary>
            private int mistCount;

            private Character foe;

            /// <summary>
            /// Seconds of polling counted in 0.5 steps rather than read from a clock, so the limit
            /// depends on how many polls run and not on frame timing.
            /// </summary>
            private float waited;

            [DebuggerHidden]
            public bhg(int a)
            {
                // The caller passes 0 to start at the first step. Any other value resumes at that
                // case.
                state = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Drops the references it holds and sets state to -2, so a later MoveNext hits the
                // default case and returns false.
                tally = null;
                zoneObject = null;
                spawnNote = null;
                zone = null;
                foe = null;
                state = -2;
            }

            /// <summary>
            /// Each case does one step, stores a value in current, sets the next state and returns
            /// true to ask to be called again. A break falls through to the shared tail, which
            /// waits 3 s and then runs case 5.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // ErrStart here pairs with ErrStop in Finish. Resetting acBad lets the
                        // summary line count only this run's failures.
                        SelfTest.ErrStart();
                        SelfTest.acBad = 0;
                        SelfTest.Clear(p);
                        SelfTest.Rows();
                        current = SelfTest.ToArena(p);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // Removes zones within 2000 units of the arena so that the zone spawned
                        // next is the one the later checks find.
                        CorruptZones.Clear(p.transform.position, 2000f);
                        current = SelfTest.W(2f);
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        // Tries the spawn with true first. A non-null result breaks straight to
                        // the 3 s wait and case 5 without moving the player.
                        zoneObject = CorruptZones.Spawn(p.transform.position, 0f, true, out spawnNote);
                        if (zoneObject == null)
                        {
                            // Only when both attempts return null does the code also break. Case 5
                            // then finds no zone at the player and ends the run.
                            zoneObject = CorruptZones.Spawn(p.transform.position, 0f, false, out spawnNote);
                            if (zoneObject != null)
                            {
                                current = SelfTest.W(3f);
                                state = 3;
                                return true;
                            }
                        }
                        // Reached after a successful first spawn, after a double failure, and from
                        // case 4. All three continue to the 3 s wait before case 5.
                        break;
                    case 3:
                        {
                            state = -1;
                            CorruptZone closest = null;
                            float best = float.MaxValue;
                            Vector3 origin = zoneObject.transform.position;
                            // Finds the live zone whose shape centre is closest to the spawned
                            // object. Zones that are null or have no Shape are skipped.
                            foreach (CorruptZone live in CorruptZones.Live)
                            {
                                if (live != null && live.Shape != null)
                                {
                                    // Compares squared distances, which keep the same order as
                                    // true distances. For example, centres 3 and 4 units away give
                                    // 9 and 16, so the first is chosen.
                                    float sqrMagnitude = (live.Shape.Center - origin).sqrMagnitude;
                                    if (sqrMagnitude < best)
                                    {
                                        best = sqrMagnitude;
                                        closest = live;
                                    }
                                }
                            }

                            // Falls back to the spawned object's own position when no live zone
                            // had a shape.
                            Vector3 pos = closest != null ? closest.Shape.Center : origin;
                            // Puts the player 0.3 units above the ground height at that point
                            // rather than at the zone centre's own height.
                            pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.3f;
                            SelfTest.Move(p, pos);
                            current = SelfTest.W(4f);
                            state = 4;
                            return true;
                        }
                    case 4:
                        state = -1;
                        break;
                    case 5:
                        state = -1;
                        // The zone is looked up again at the player's position, because the
                        // spawned object and the zone found here need not be the same.
                        zone = CorruptZones.At(p.transform.position);
                        SelfTest.Ac(zone != null && zone.Uid != "", $"the player stands inside a Blight Mist (zones {CorruptZones.Live.Count}; {spawnNote})");
                        // A missing zone or an empty Uid ends the run at once through Finish. The
                        // message passed to Ac still records the zone count and the spawn note.
                        if (zone == null || zone.Uid == "")
                        {
                            return Finish();
                        }

                        tally = new SelfTest.aeu();
                        tally.uid = zone.Uid;
                        forward = SelfTest.Fw(p);
                        // Four spawns at i*90 degrees around the vertical axis, each 20 units out
                        // along the rotated forward vector. At i=1 the offset is forward turned 90
                        // degrees. A null result from MistKin skips that slot.
                        for (int i = 0; i < 4; i++)
                        {
                            GameObject kin = BlightMist.MistKin(RunicBiomeKin.Slot.Common, 1f);
                            if (kin != null)
                            {
                                // Each creature is tagged with tally.uid, which is the zone's Uid.
                                // That is the value the fill request in case 6 targets.
                                BlightMist.Spawn(kin, SelfTest.Ground(p.transform.position + Quaternion.Euler(0f, i * 90f, 0f) * forward * 20f), Quaternion.identity, tally.uid, false, 1);
                            }
                        }

                        current = SelfTest.W(1f);
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        // Taken 1 s after spawning. The first check needs state 0 and at least
                        // four, the number spawned.
                        mistCount = tally.qts();
                        SelfTest.Ac(zone.State == 0 && mistCount >= 4, $"before the bar fills: state {zone.State}, mist creatures {mistCount}");
                        // Asks for the "fill" operation on this zone's uid. WatchFill then polls
                        // for its result.
                        BlightMist.RequestOp(tally.uid, "fill", 0);
                        waited = 0f;
                        return WatchFill();
                    case 7:
                        state = -1;
                        // Adds one poll's worth of time before checking again.
                        waited += 0.5f;
                        return WatchFill();
                    case 8:
                        state = -1;
                        return CheckQuiet();
                    default:
                        return false;
                }

                current = SelfTest.W(3f);
                state = 5;
                return true;
            }

            /// <summary>
            /// Keeps polling every 0.5 s while under 6 s and either the zone state is not 1 or
            /// creatures remain. From waited 0 this allows at most 12 waits before both checks run.
            /// </summary>
            private bool WatchFill()
            {
                if (waited < 6f && (zone.State != 1 || tally.qts() > 0))
                {
                    current = SelfTest.W(0.5f);
                    state = 7;
                    return true;
                }

                // Both checks run even when the loop stopped on time, so a timeout shows up as
                // failures rather than a hang.
                SelfTest.Ac(zone.State == 1, $"the bar is full: state {zone.State}");
                SelfTest.Ac(tally.qts() == 0, $"every mist creature dissolved: {mistCount} -> {tally.qts()}");
                // Places a Skeleton 15 units ahead after the fill. It stays null if ZNetScene has
                // no such prefab, and CheckQuiet then reports it as gone.
                GameObject prefab = ZNetScene.instance.GetPrefab("Skeleton");
                foe = prefab != null ? Object.Instantiate(prefab, SelfTest.Ground(p.transform.position + forward * 15f), Quaternion.identity).GetComponent<Character>() : null;
                current = SelfTest.W(8f);
                state = 8;
                return true;
            }

            private bool CheckQuiet()
            {
                SelfTest.Ac(tally.qts() == 0, $"8 s later the mist has spawned nothing: mist creatures {tally.qts()}");
                // Passes only if the Skeleton still exists and its ZDO does not have the
                // BlightMist.MobKey flag set to true after 8 s in the filled zone.
                SelfTest.Ac(foe != null && !foe.m_nview.GetZDO().GetBool(BlightMist.MobKey, false), "a creature walking in is not turned: " + (foe == null ? "gone" : foe.m_name));
                if (foe != null)
                {
                    ZNetScene.instance.Destroy(foe.gameObject);
                }

                tally = null;
                foe = null;
                return Finish();
            }

            private bool Finish()
            {
                // Shared teardown for both the early exit and the normal end. It clears zones
                // within 2000 units, then the player, then prints the result line.
                CorruptZones.Clear(p.transform.position, 2000f);
                SelfTest.Clear(p);
                SelfTest.Rows();
                // Prints OK when acBad is zero, otherwise the failure count, along with ErrStop's
                // result. Returning false ends the enumeration.
                SelfTest.Line("  blightsettle1120: " + (SelfTest.acBad == 0 ? "OK" : SelfTest.acBad + " FAIL(s)") + "; errors: " + SelfTest.ErrStop());
                return false;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Reset is not supported, so a run has to start again from a new instance.
                throw new NotSupportedException();
            }
        }

        private sealed partial class bhc : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Undoes settings for the run. It runs fib on each entry in ujs.mobs, calls
            /// UnpinSkillRoll and Link.Allow(ujw, ujx), and resets Rage and Berserker. If ujs.em is
            /// set it writes uju and ujv back into its debug time fields. It finishes with Clear
            /// and Rows for ujs.p.
            /// </summary>
            private void uks()
            {
                // Sets ujq to -1 before any of the restore calls.
                ujq = -1;
                foreach (Character item in ujs.mobs)
                {
                    SelfTest.fib(item);
                }

                SelfTest.UnpinSkillRoll();
                Link.Allow(ujw, ujx);
                ujs.pih();
                Rage.Reset();
                Berserker.Reset();
                ujs.pip(1f);
                if (ujs.em != null)
                {
                    ujs.em.m_debugTimeOfDay = uju;
                    ujs.em.m_debugTime = ujv;
                    ujs.em.SetForceEnvironment("");
                }

                SelfTest.Clear(ujs.p);
                SelfTest.Rows();
            }

            /// <summary>
            /// Both Current views return ujr.
            /// </summary>
            object IEnumerator<object>.Current {
                [DebuggerHidden]
                get
                {
                    return ujr;
                }
            }

            object IEnumerator.Current {
                [DebuggerHidden]
                get
                {
                    return ujr;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
        }

        private sealed partial class bhh : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int umv;

            private object umw;

            public Player p;

            private EnvMan umx;

            private GameObject umy;

            private CorruptZone umz;

            private List<ZDO> una;

            private List<ZDO> unb;

            private GameObject unc;

            private Character und;

            private int une;

            private Character unf;

            private Vector3 ung;

            private float unh;

            private int uni;

            private float unj;

            private string unk;

            [DebuggerHidden]
            public bhh(int a)
            {
                // Stores the starting value in umv.
                umv = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Drops every reference field and sets umv to -2. The value fields keep their
                // contents.
                umx = null;
                umy = null;
                umz = null;
                una = null;
                unb = null;
                unc = null;
                und = null;
                unf = null;
                unk = null;
                umv = -2;
            }
        }

        /// <summary>
        /// Shares its opening steps with bhg, then equips a crossbow and bolts, places a ballista 3
        /// units ahead and a half wall 3 units behind, and checks the ballista's health loss and
        /// shooting and whether the wall dissolves.
        /// </summary>
        private sealed class bhe : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Values 0 to 10 select a step, and -1 and -2 end the run as in bhg. The helper
            /// methods set the state themselves when they ask for another wait.
            /// </summary>
            private int state;

            private object current;

            public Player p;

            private SelfTest.aes scope;

            private SelfTest.aet site;

            private GameObject zoneObject;

            private string spawnNote;

            private ItemDrop.ItemData bolts;

            private Vector3 forward;

            private BallistaPiece ballista;

            private GameObject wallPrefab;

            private WearNTear wall;

            /// <summary>
            /// Health just before the 5 s wait in the mist, used to measure how much was lost.
            /// </summary>
            private float healthBefore;

            private float maxHealth;

            private Character foe;

            private int shotsBefore;

            /// <summary>
            /// Holds Time.time during the shot watch. WatchWall reuses it as a counter reset to 0
            /// and advanced by 0.25 per poll.
            /// </summary>
            private float clock;

            [DebuggerHidden]
            public bhe(int a)
            {
                state = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Drops all references and sets state to -2, so later calls return false.
                scope = null;
                site = null;
                zoneObject = null;
                spawnNote = null;
                bolts = null;
                ballista = null;
                wallPrefab = null;
                wall = null;
                foe = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // The player is copied into a new aes, and later lambdas read it through
                        // scope.p.
                        scope = new SelfTest.aes();
                        scope.p = p;
                        SelfTest.ErrStart();
                        SelfTest.acBad = 0;
                        SelfTest.Clear(scope.p);
                        SelfTest.Rows();
                        current = SelfTest.ToArena(scope.p);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        CorruptZones.Clear(scope.p.transform.position, 2000f);
                        current = SelfTest.W(2f);
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        // Same two-attempt spawn as bhg. Success on the first attempt skips the
                        // move to the zone centre.
                        zoneObject = CorruptZones.Spawn(scope.p.transform.position, 0f, true, out spawnNote);
                        if (zoneObject == null)
                        {
                            zoneObject = CorruptZones.Spawn(scope.p.transform.position, 0f, false, out spawnNote);
                            if (zoneObject != null)
                            {
                                current = SelfTest.W(3f);
                                state = 3;
                                return true;
                            }
                        }
                        // All paths that break here continue to the 3 s wait and case 5.
                        break;
                    case 3:
                        {
                            state = -1;
                            CorruptZone corruptZone = null;
                            float num = float.MaxValue;
                            Vector3 position = zoneObject.transform.position;
                            foreach (CorruptZone live in CorruptZones.Live)
                            {
                                if (live != null && live.Shape != null)
                                {
                                    float sqrMagnitude = (live.Shape.Center - position).sqrMagnitude;
                                    if (sqrMagnitude < num)
                                    {
                                        num = sqrMagnitude;
                                        corruptZone = live;
                                    }
                                }
                            }

                            // Uses the closest live zone's centre, or the spawned object's
                            // position if no zone had a shape, lifted 0.3 above the ground.
                            Vector3 pos = corruptZone != null ? corruptZone.Shape.Center : position;
                            pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.3f;
                            SelfTest.Move(scope.p, pos);
                            current = SelfTest.W(4f);
                            state = 4;
                            return true;
                        }
                    case 4:
                        state = -1;
                        break;
                    case 5:
                        {
                            state = -1;
                            // Unlike bhg, this asks only whether the position is inside a zone and
                            // never reads a Uid. Being outside ends the run through End, which
                            // skips Finish's cleanup of bolts.
                            bool inside = CorruptZones.Inside(scope.p.transform.position);
                            SelfTest.Ac(inside, $"the player stands inside a Blight Mist (zones {CorruptZones.Live.Count}; {spawnNote})");
                            if (!inside)
                            {
                                return End();
                            }

                            site = new SelfTest.aet();
                            Inventory inventory = scope.p.GetInventory();
                            // Removes ballistas this player built earlier so the one placed in
                            // case 6 is the one found. The loop walks a ToArray copy, so it is
                            // unaffected if destroying a piece changes BallistaPiece.All.
                            foreach (BallistaPiece ballistaPiece in BallistaPiece.All.ToArray())
                            {
                                if (ballistaPiece != null && ballistaPiece.Builder == scope.p.GetPlayerID())
                                {
                                    ZNetScene.instance.Destroy(ballistaPiece.gameObject);
                                }
                            }

                            // Strips every item whose ammo type is "$ammo_bolts" from the
                            // inventory, unequipping it first if it is the current ammo. ToList
                            // copies the matches so the removals don't change the sequence being
                            // walked.
                            foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => i.m_shared.m_ammoType == "$ammo_bolts").ToList())
                            {
                                if (scope.p.GetAmmoItem() == item)
                                {
                                    scope.p.UnequipItem(item, false);
                                }

                                inventory.RemoveItem(item);
                            }

                            // The crossbow goes on the hotbar. A stack of 100 BoltIron is added
                            // and equipped as ammo, and the step then waits 0.3 s.
                            ItemDrop.ItemData crossbow = SelfTest.Kit(SelfTest.Give(scope.p, "CrossbowArbalest"));
                            SelfTest.OnHotbar(scope.p, crossbow);
                            bolts = inventory.AddItem("BoltIron", 100, 1, 0, 0L, "", false, false);
                            scope.p.EquipItem(bolts, true);
                            current = SelfTest.W(0.3f);
                            state = 6;
                            return true;
                        }
                    case 6:
                        state = -1;
                        // Destroys every non-player character within 60 units, so the Skeleton
                        // spawned later is the only nearby target.
                        foreach (Character character in Character.GetAllCharacters().ToList())
                        {
                            if (character != null && !character.IsPlayer() && Vector3.Distance(character.transform.position, scope.p.transform.position) < 60f)
                            {
                                ZNetScene.instance.Destroy(character.gameObject);
                            }
                        }

                        forward = SelfTest.Fw(scope.p);
                        // The ballista site is 3 units along forward from the player. site.at is
                        // kept so the Skeleton can later be placed 12 units beyond it.
                        site.at = SelfTest.Ground(scope.p.transform.position + forward * 3f);
                        scope.p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), site.at, Quaternion.LookRotation(forward), false, false);
                        // Takes the last entry in BallistaPiece.All that site.qtr accepts. This is
                        // null if the placement produced nothing.
                        ballista = BallistaPiece.All.LastOrDefault(site.qtr);
                        wallPrefab = ZNetScene.instance.GetPrefab("wood_wall_half");
                        wall = null;
                        // Without a wood_wall_half prefab, wall stays null and the run skips the
                        // wall check. CheckWall sees the null prefab and goes to Finish.
                        if (wallPrefab == null)
                        {
                            return CheckBallista();
                        }

                        // The wall goes 3 units behind the player, opposite the ballista. It is
                        // searched for after a 0.3 s wait.
                        scope.p.PlacePiece(wallPrefab.GetComponent<Piece>(), SelfTest.Ground(scope.p.transform.position - forward * 3f), Quaternion.LookRotation(forward), false, false);
                        current = SelfTest.W(0.3f);
                        state = 7;
                        return true;
                    case 7:
                        state = -1;
                        // Picks one wood_wall_half WearNTear out of every one in the scene by
                        // ordering on scope.qtq and taking the first. This is null if none exist.
                        wall = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                            .Where(x => x != null && x.name.StartsWith("wood_wall_half"))
                            .OrderBy(scope.qtq)
                            .FirstOrDefault();
                        return CheckBallista();
                    case 8:
                        {
                            state = -1;
                            float health = ballista != null ? ballista.Health : 0f;
                            // Allowed loss is what the ballista's own lifetime would take in 5 s.
                            // With MaxHealth 1000 and Lifetime 500 that gives 1000*5/500 = 10, so
                            // a drop of up to 10*1.5+1 = 16 passes.
                            float expected = maxHealth * 5f / ballista.Lifetime;
                            SelfTest.Ac(ballista != null && health > 0f && healthBefore - health <= expected * 1.5f + 1f, $"5 s in the rain: health {healthBefore:0} -> {health:0} of {maxHealth:0} (its own lifetime takes about {expected:0})");
                            GameObject prefab = ZNetScene.instance.GetPrefab("Skeleton");
                            // A Skeleton placed 12 units past the ballista site gives it a target.
                            // It stays null without the prefab.
                            foe = prefab != null ? Object.Instantiate(prefab, SelfTest.Ground(site.at + forward * 12f), Quaternion.identity).GetComponent<Character>() : null;
                            // Shot count is recorded before watching, so any increase counts as
                            // firing at this target.
                            shotsBefore = ballista.ShotsFired;
                            clock = Time.time;
                            return WatchShots();
                        }
                    case 9:
                        state = -1;
                        return WatchShots();
                    case 10:
                        state = -1;
                        // Each wall poll adds 0.25 to clock.
                        clock += 0.25f;
                        return WatchWall();
                    default:
                        return false;
                }

                current = SelfTest.W(3f);
                state = 5;
                return true;
            }

            /// <summary>
            /// A missing ballista records a failure and goes straight to the wall check. Otherwise
            /// it records health and MaxHealth and waits 5 s for case 8.
            /// </summary>
            private bool CheckBallista()
            {
                SelfTest.Ac(ballista != null, "a ballista stands in the mist");
                if (ballista == null)
                {
                    return CheckWall();
                }

                healthBefore = ballista.Health;
                maxHealth = ballista.MaxHealth;
                current = SelfTest.W(5f);
                state = 8;
                return true;
            }

            private bool WatchShots()
            {
                // Yields null and checks again until a shot is fired, 8 s of Time.time pass, or
                // the ballista is gone.
                if (ballista != null && Time.time - clock < 8f && ballista.ShotsFired == shotsBefore)
                {
                    current = null;
                    state = 9;
                    return true;
                }

                string stateText = ballista != null ? ballista.CurrentState.ToString() : "gone";
                // Falls back to AgNone when the ballista has no LastRefusal, and to "-" when it is
                // gone.
                string refusal = ballista != null ? (ballista.LastRefusal ?? SelfTest.AgNone) : "-";
                string foeText = foe != null ? foe.m_name + " " + foe.GetHealth().ToString("0") : "gone";
                SelfTest.Line("  info state " + stateText + ", last refusal " + refusal + ", foe " + foeText);
                // Passes only if ShotsFired rose above the count taken before the watch. The
                // message reports the difference, or 0 when the ballista is gone.
                SelfTest.Ac(ballista != null && ballista.ShotsFired > shotsBefore, $"the ballista shoots a creature in the mist: shots {(ballista != null ? ballista.ShotsFired - shotsBefore : 0)}");
                if (foe != null)
                {
                    ZNetScene.instance.Destroy(foe.gameObject);
                }

                // Both the Skeleton and the ballista are destroyed before the wall check, so
                // neither affects it.
                if (ballista != null)
                {
                    ZNetScene.instance.Destroy(ballista.gameObject);
                }

                foe = null;
                return CheckWall();
            }

            /// <summary>
            /// No prefab ends the run. A prefab with no wall found goes straight to the result,
            /// which treats a missing wall as dissolved. Otherwise it polls from clock 0.
            /// </summary>
            private bool CheckWall()
            {
                if (wallPrefab == null)
                {
                    return Finish();
                }

                if (wall == null)
                {
                    return WallResult();
                }

                clock = 0f;
                return WatchWall();
            }

            private bool WatchWall()
            {
                // Polls every 0.25 s while under 4 s and the wall still has health, so at most 16
                // waits.
                if (clock < 4f && wall != null && wall.GetHealthPercentage() > 0f)
                {
                    current = SelfTest.W(0.25f);
                    state = 10;
                    return true;
                }

                return WallResult();
            }

            private bool WallResult()
            {
                // Passes when the wall is gone or at zero health. Otherwise it prints the
                // remaining health as a percentage, for example 0.4 prints 40%.
                SelfTest.Ac(wall == null || wall.GetHealthPercentage() <= 0f, "a player-built wall in the mist still dissolves: " + (wall == null ? "gone" : (wall.GetHealthPercentage() * 100f).ToString("0") + "%"));
                if (wall != null)
                {
                    ZNetScene.instance.Destroy(wall.gameObject);
                }

                return Finish();
            }

            private bool Finish()
            {
                // Unequips the bolts only if they are still the current ammo, then drops the run's
                // references before End.
                if (scope.p.GetAmmoItem() == bolts)
                {
                    scope.p.UnequipItem(bolts, false);
                }

                site = null;
                bolts = null;
                ballista = null;
                wallPrefab = null;
                wall = null;
                return End();
            }

            private bool End()
            {
                // Final teardown for every path. It prints the blightballista1119 line with
                // acBad's failure count and ErrStop's result, then returns false to end the
                // enumeration.
                CorruptZones.Clear(scope.p.transform.position, 2000f);
                SelfTest.Clear(scope.p);
                SelfTest.Rows();
                SelfTest.Line("  blightballista1119: " + (SelfTest.acBad == 0 ? "OK" : SelfTest.acBad + " FAIL(s)") + "; errors: " + SelfTest.ErrStop());
                return false;
            }

            object IEnumerator<object>.Current {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
        }
    }
}
