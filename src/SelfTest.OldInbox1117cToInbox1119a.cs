/*
 * Three hand-written coroutine state machines run in-game self-checks. Each MoveNext runs one
 * step, and Pause stores a wait object as Current along with the number of the next step. The
 * machine keeps returning true until a closing step logs a summary and returns false. bsl checks
 * that an Ice Shards board hurts nearby creatures, that food stamps stack, that cooking-station
 * slots are counted on a station another peer owns, and that minimap marks survive a round trip.
 * bsm checks crown fleeing, a door plug and indoor flyers. bsn holds only fields, a constructor
 * and Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private class axg { public float floorTop; public float ceilBottom; public System.Func<float, bool> sjn; }
        private sealed partial class bsl : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Picks a step from zpi. Every case sets zpi to -1 before doing its work, so if a step
            /// throws, any later call falls to default and the run stops instead of repeating the
            /// step.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (zpi)
                {
                    case 0:
                        // Step 0 resets the error capture and the failure count that the final
                        // summary reports, then clears the player and turns on god mode before the
                        // arena move.
                        zpi = -1;
                        ErrStart();
                        acBad = 0;
                        Clear(p);
                        p.SetGodMode(true);
                        // The object returned by ToArena becomes the wait, and the machine resumes
                        // at step 1 once the runner is done with it.
                        return Pause(ToArena(p), 1);

                    case 1:
                        zpi = -1;
                        // Flattens the facing onto the ground plane. For example, a forward of
                        // (0.6, 0.8, 0) becomes (0.6, 0, 0) and then (1, 0, 0) after normalising.
                        zpk.fwd = p.transform.forward;
                        zpk.fwd.y = 0f;
                        zpk.fwd.Normalize();
                        // The raw board is saved here so RestoreBoard can put it back. If it is
                        // null, RestoreBoard uses a fresh board.
                        zpl = GemPlayer.Raw;
                        // Adds a flat 100 to CapacityFlat over the SkillBoard subject while the
                        // check runs. Step 9 clears it again with an empty Rows call.
                        Rows(new Mod[] { new Mod(Stat.CapacityFlat, 100f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.SkillBoard } } });
                        return Pause(W(0.3f), 2);

                    case 2:
                    {
                        zpi = -1;
                        // zpm is the horizontal right-hand side of the facing. For a forward of
                        // (0, 0, 1), up × forward gives (1, 0, 0).
                        zpm = Vector3.Cross(Vector3.up, zpk.fwd);
                        // Searches for a clear spot. There are 16 candidates: forward, back, right
                        // and left, each at 3, 10, 18 and 26 m, with nearer ones first. The first
                        // spot where all three fwy tests pass against these solid layers wins, and
                        // the facing is turned to that direction.
                        var probe = new axf { solids = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "Default_small") };
                        // Fallback when no candidate passes: 3 m straight ahead, keeping the
                        // original facing.
                        zpn = p.transform.position + zpk.fwd * 3f;
                        bool found = false;
                        foreach (Vector3 dir in new[] { zpk.fwd, -zpk.fwd, zpm, -zpm })
                        {
                            foreach (float reach in new[] { 3f, 10f, 18f, 26f })
                            {
                                Vector3 spot = p.transform.position + dir * reach;
                                // The two flank points lie 3 m past the spot and 2.5 m to each
                                // side, the same places where step 3 spawns the two side
                                // creatures.
                                Vector3 left = spot + dir * 3f - Vector3.Cross(Vector3.up, dir) * 2.5f;
                                Vector3 right = spot + dir * 3f + Vector3.Cross(Vector3.up, dir) * 2.5f;
                                // The sight lines start 0.3 m above the fwx point at the spot and
                                // run to each flank. A third test runs from 3 m to 12 m ahead
                                // along the same direction.
                                Vector3 eye = fwx(spot) + Vector3.up * 0.3f;
                                if (fwy(eye, fwx(left), ref probe) && fwy(eye, fwx(right), ref probe) && fwy(fwx(spot + dir * 3f), fwx(spot + dir * 12f), ref probe))
                                {
                                    zpn = spot;
                                    zpk.fwd = dir;
                                    zpm = Vector3.Cross(Vector3.up, dir);
                                    found = true;
                                    break;
                                }
                            }
                            // Leaves the outer direction loop as well once a spot is found, so the
                            // first match is kept.
                            if (found)
                                break;
                        }
                        Line(string.Format("  info t2268 a spot clear of props: {0}, {1:0} m from the character", found ? "found" : "NOT found", Vector3.Distance(zpn, p.transform.position)));
                        // The nearby list is copied with ToArray before Gone4 removes anything.
                        // Every non-player within 16 m of the spot is removed, so only the
                        // creatures spawned in step 3 stand there.
                        foreach (Character near in RarityMods2.Around(zpn, 16f).ToArray())
                        {
                            if (!(near is Player))
                                Gone4(near);
                        }
                        return Pause(W(0.2f), 3);
                    }

                    case 3:
                        zpi = -1;
                        // Spawns three creatures: zpo at the spot and zpp and zpq at the two flank
                        // points. fwz takes zpk by reference. Step 4 treats any null result as a
                        // failed spawn.
                        zpo = fwz(zpn, ref zpk);
                        zpp = fwz(zpn + zpk.fwd * 3f - zpm * 2.5f, ref zpk);
                        zpq = fwz(zpn + zpk.fwd * 3f + zpm * 2.5f, ref zpk);
                        return Pause(W(0.6f), 4);

                    case 4:
                    {
                        zpi = -1;
                        // If any creature is missing, the check fails and the run jumps through
                        // RestoreBoard to step 7, so the later checks still run.
                        if (zpo == null || zpp == null || zpq == null)
                        {
                            Ac(false, "t2268 no greydwarfs");
                            return RestoreBoard();
                        }
                        // Cell (0, 0) gets the activate-hit gem and cell (1, 0) gets ice-shards.
                        // zpr is kept so step 5 can look up the Ice Shards node by its id.
                        var hitCell = GbAt(0, 0);
                        zpr = GbAt(1, 0);
                        GemPlayer.TestSet(GbBoard(new (string, string)[] { (hitCell.Id, "activate-hit"), (zpr.Id, "ice-shards") }));
                        GemPlayer.Invalidate();
                        return Pause(W(0.2f), 5);
                    }

                    case 5:
                    {
                        zpi = -1;
                        // The node lookup yields null when the scheme has no node for that cell.
                        // The log then shows AgNone; otherwise it shows the node state and any
                        // reasons joined by semicolons.
                        var shards = GemPlayer.Scheme.Nodes.TryGetValue(zpr.Id, out var node) ? node : null;
                        Line("  info t2268 Ice Shards node: " + (shards == null ? AgNone : shards.State.ToString() + (shards.Why.Count > 0 ? " (" + string.Join("; ", shards.Why) + ")" : "")));
                        // Health, shot and impact baselines are taken before the hit, so step 6
                        // judges only what this hit caused.
                        zps = zpp.GetHealth();
                        zpt = zpq.GetHealth();
                        zpu = GemRuntime.Shots;
                        zpv = GemHits.Impacts;
                        // ForceProc is on only around this single Damage call and is turned off
                        // right after, so no later hit is forced.
                        GemRuntime.ForceProc = true;
                        // A 10-point blunt club hit from the player, aimed at zpo's centre and
                        // pointing along the facing.
                        var hit = new HitData
                        {
                            m_skill = Skills.SkillType.Clubs,
                            m_point = zpo.GetCenterPoint(),
                            m_dir = zpk.fwd,
                            m_damage = new HitData.DamageTypes { m_blunt = 10f }
                        };
                        hit.SetAttacker(p);
                        zpo.Damage(hit);
                        GemRuntime.ForceProc = false;
                        // Waits 1.6 s so the shards have time to fly before they are counted.
                        return Pause(W(1.6f), 6);
                    }

                    case 6:
                        zpi = -1;
                        Line(string.Format("  info t2268 volley: {0}; last shot: {1}; impacts {2}, last: {3}", GemRuntime.LastShards, GemRuntime.LastShotFlight, GemHits.Impacts - zpv, GemHits.LastImpact));
                        // Passes when at least one new shot was fired and the last shot still
                        // carried some damage above zero.
                        Ac(GemRuntime.Shots > zpu && GemRuntime.LastShotCarried > 0f, string.Format("t2268 the shards carry their damage after Setup: shots {0}, built {1:0.#}, carried {2:0.#}", GemRuntime.Shots - zpu, GemRuntime.LastShotDamage, GemRuntime.LastShotCarried));
                        // Passes if either flank creature lost health. For example, zpp going from
                        // 50 to 42 passes even if zpq is untouched.
                        Ac(zpp.GetHealth() < zps || zpq.GetHealth() < zpt, string.Format("t2268 hit -> Ice Shards hurt the others: {0:0.0} -> {1:0.0}, {2:0.0} -> {3:0.0} ({4})", zps, zpp.GetHealth(), zpt, zpq.GetHealth(), GemRuntime.Last));
                        zpr = null;
                        // Both the success path and the missing-creature path of step 4 go through
                        // RestoreBoard, which leads on to step 7.
                        return RestoreBoard();

                    case 7:
                    {
                        zpi = -1;
                        zpl = null;
                        zpo = null;
                        zpp = null;
                        zpq = null;
                        // The null-conditional chain yields null if the item prefab or its
                        // ItemDrop is missing, and that case is reported as a failure.
                        ItemDrop.ItemData meat = ObjectDB.instance.GetItemPrefab("CookedLoxMeat")?.GetComponent<ItemDrop>()?.m_itemData;
                        if (meat == null)
                        {
                            Ac(false, "t2306 no cooked lox meat");
                        }
                        else
                        {
                            // Three clones differ only in their pt.food stamp. The check needs
                            // 0.66 and 0.6600001 to count as the same data and 0.5 not to, which
                            // tests how close two stamps may be and still stack.
                            ItemDrop.ItemData exact = meat.Clone();
                            ItemDrop.ItemData close = meat.Clone();
                            ItemDrop.ItemData other = meat.Clone();
                            exact.m_customData["pt.food"] = "0.66";
                            close.m_customData["pt.food"] = "0.6600001";
                            other.m_customData["pt.food"] = "0.5";
                            Ac(StackRules.SameData(exact, close) && !StackRules.SameData(exact, other), string.Format("t2306 the cook's stamp 0.66 and 0.6600001 are one stack ({0}), 0.66 and 0.5 are not ({1})", StackRules.SameData(exact, close), !StackRules.SameData(exact, other)));
                        }
                        GameObject ovenPrefab = ZNetScene.instance.GetPrefab("piece_oven");
                        if (ovenPrefab == null)
                        {
                            Ac(false, "t2306 no stone oven prefab");
                            // Without the oven prefab there is nothing to measure, so the run goes
                            // straight to the minimap step.
                            return ToMinimap();
                        }
                        // The oven is placed 2.5 m to the player's right.
                        zpw = UnityEngine.Object.Instantiate(ovenPrefab, p.transform.position + p.transform.right * 2.5f, Quaternion.identity);
                        return Pause(W(0.4f), 8);
                    }

                    case 8:
                    {
                        zpi = -1;
                        CookingStation oven = zpw.GetComponentInChildren<CookingStation>();
                        // A ZDO is taken only when the station, its view and a valid view all
                        // exist. Otherwise the check fails but the oven is still destroyed.
                        ZDO zdo = oven != null && oven.m_nview != null && oven.m_nview.IsValid() ? oven.m_nview.GetZDO() : null;
                        if (zdo == null)
                        {
                            Ac(false, "t2306 the oven has no ZDO");
                        }
                        else
                        {
                            int slots = oven.m_slots.Length;
                            // Setting owner 999 makes the station belong to another peer. foreign
                            // records that the local side is then no longer the owner.
                            zdo.SetOwner(999L);
                            bool foreign = !oven.m_nview.IsOwner();
                            // One portion is sent for each slot, so all slots are reserved. The
                            // check wants pending to equal the slot count and GetFreeSlot to
                            // return -1.
                            for (int i = 0; i < slots; i++)
                                CraftCook.Sending(oven);
                            int pending = CraftCook.Pending(oven);
                            int free = oven.GetFreeSlot();
                            // Writing slot0 stands for one portion arriving. Pending should drop
                            // by one, and there should still be no free slot.
                            zdo.Set("slot0", "LoxPie");
                            int pendingSeen = CraftCook.Pending(oven);
                            int freeSeen = oven.GetFreeSlot();
                            // After the station is owned locally again, the free slot should be 1,
                            // since slot 0 holds LoxPie.
                            oven.m_nview.ClaimOwnership();
                            int freeOwned = oven.GetFreeSlot();
                            Ac(foreign && pending == slots && free == -1 && pendingSeen == slots - 1 && freeSeen == -1 && freeOwned == 1, string.Format("t2306 {0} portions on their way to a station another machine owns: pending {1}, free slot {2} (want -1); one seen in a slot: pending {3}, free {4} (want -1); owned again: free slot {5} (want 1)", slots, pending, free, pendingSeen, freeSeen, freeOwned));
                            // Slot 0 is emptied before the oven is destroyed.
                            zdo.Set("slot0", "");
                        }
                        ZNetScene.instance.Destroy(zpw);
                        zpw = null;
                        return ToMinimap();
                    }

                    case 9:
                    {
                        zpi = -1;
                        Minimap map = Minimap.instance;
                        if (map == null)
                        {
                            Ac(false, "t2341 no minimap");
                        }
                        else
                        {
                            Vector3 spot = p.transform.position + zpk.fwd * 30f;
                            // One mark 30 m ahead: its position on the x–z plane, an icon key, a
                            // label and a count of 3.
                            var marks = new List<(Vector2, string, string, int)> { (new Vector2(spot.x, spot.z), "ore-copper", "Copper deposit", 3) };
                            byte[] plain = map.GetSharedMapData(null);
                            byte[] withMarks = QuickMark.WithTrailer(plain, marks);
                            List<(Vector2, string, string, int)> readBack = QuickMark.TrailerOf(withMarks);
                            // The read-back must hold exactly one mark with the same key and
                            // count. A squared distance under 0.01 means the position is within
                            // 0.1 m.
                            bool readOk = readBack.Count == 1 && readBack[0].Item2 == "ore-copper" && readBack[0].Item4 == 3 && (readBack[0].Item1 - marks[0].Item1).sqrMagnitude < 0.01f;
                            // The Pins tail count must be the same with and without the trailer,
                            // so adding marks leaves the Halls pin data as it was.
                            bool tailOk = Encounters.Pins.TailOf(withMarks).Count == Encounters.Pins.TailOf(plain).Count;
                            Ac(readOk && tailOk, string.Format("t2341 the trailer reads back ({0}: {1} mark(s)), the Halls tail is untouched ({2})", readOk, readBack.Count, tailOk));
                            // Import should report one added mark. The pin added next carries the
                            // mark's label with ×3, and IconAt should return the ore-copper icon
                            // for it.
                            int added = QuickMark.Import(withMarks);
                            Minimap.PinData pin = map.AddPin(spot, Minimap.PinType.Icon3, "Copper deposit ×3", true, false, 0L, default(Splatform.PlatformUserID));
                            string icon = QuickMark.IconAt(pin);
                            Ac(added == 1 && icon == "ore-copper", string.Format("t2341 a received mark is noted and its pin wears the icon: added {0}, icon {1}", added, icon ?? AgNone));
                            // The test pin is removed so it does not stay on the map.
                            map.RemovePin(pin);
                        }
                        // Teardown turns off god mode and clears the Rows modifiers. The summary
                        // reports acBad along with whatever ErrStop returns.
                        p.SetGodMode(false);
                        Rows(Array.Empty<Mod>());
                        Line("  inbox1117c: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
                        return false;
                    }

                    default:
                        return false;
                }
            }

            /// <summary>
            /// Stores the wait as Current and the next step in zpi. Returning true tells the runner
            /// to call MoveNext again once the wait is over.
            /// </summary>
            private bool Pause(object wait, int next)
            {
                zpj = wait;
                zpi = next;
                return true;
            }

            /// <summary>
            /// Kills the three creatures, then restores the saved board, or a fresh one when
            /// nothing was saved. It invalidates the gem player and clears the player before going
            /// to step 7.
            /// </summary>
            private bool RestoreBoard()
            {
                GbKill(new Character[] { zpo, zpp, zpq });
                GemPlayer.TestSet(zpl != null ? BoardState.Parse(zpl) : BoardState.Fresh());
                GemPlayer.Invalidate();
                Clear(p);
                return Pause(W(0.3f), 7);
            }

            private bool ToMinimap()
            {
                return Pause(W(0.2f), 9);
            }

            object IEnumerator<object>.Current => zpj;

            /// <summary>
            /// The machine cannot be rewound. A new instance is needed to run the checks again.
            /// </summary>
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current => zpj;
        }

        /// <summary>
        /// Runs the crown, door and flyer checks as states 0 to 9. The two watch loops and the door
        /// wait poll by pausing and returning to an earlier step until a time limit is reached.
        /// </summary>
        private sealed class bsm : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// -1 while a step runs, -2 after Dispose, and otherwise the next step to run.
            /// </summary>
            private int state;
            private object current;

            public Player p;

            private axg room;
            private Vector3 fwd;
            private Character worldMob;
            private Character hallsMob;
            private MonsterAI worldAi;
            private MonsterAI hallsAi;
            private float crownedAt;
            private float worldStart;
            private float hallsStart;
            private float hallsClosest;
            private float worldFarthest;
            private float elapsed;
            private GameObject doorRoot;
            private HallsProp door;
            private HallsDoor doorPlug;
            private float doorWait;
            private GameObject floor;
            private GameObject ceiling;
            private GameObject flyerPrefab;
            private Character flyer;
            private float highest;
            private float flying;
            private float watched;

            public bsm(int state)
            {
                this.state = state;
            }

            /// <summary>
            /// Drops every object reference and sets the state to -2, so any later MoveNext falls
            /// to default and returns false.
            /// </summary>
            void IDisposable.Dispose()
            {
                room = null;
                worldMob = null;
                hallsMob = null;
                worldAi = null;
                hallsAi = null;
                doorRoot = null;
                door = null;
                doorPlug = null;
                floor = null;
                ceiling = null;
                flyerPrefab = null;
                flyer = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        ErrStart();
                        acBad = 0;
                        Clear(p);
                        Rows(Array.Empty<Mod>());
                        return Pause(ToArena(p), 1);

                    case 1:
                    {
                        state = -1;
                        p.SetGodMode(true);
                        fwd = Fw(p);
                        // Every non-player within 60 m is destroyed. The list is copied with
                        // ToList first because destroying objects changes the character list.
                        foreach (Character c in Character.GetAllCharacters().ToList())
                        {
                            if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, p.transform.position) < 60f)
                                ZNetScene.instance.Destroy(c.gameObject);
                        }
                        GameObject skeleton = ZNetScene.instance.GetPrefab("Skeleton");
                        Vector3 side = Vector3.Cross(Vector3.up, fwd);
                        // Two skeletons are placed 10 m ahead, 6 m to either side. They start the
                        // same distance from the player so the two results can be compared.
                        worldMob = UnityEngine.Object.Instantiate(skeleton, Ground(p.transform.position + fwd * 10f + side * 6f), Quaternion.identity).GetComponent<Character>();
                        hallsMob = UnityEngine.Object.Instantiate(skeleton, Ground(p.transform.position + fwd * 10f - side * 6f), Quaternion.identity).GetComponent<Character>();
                        return Pause(W(0.3f), 2);
                    }

                    case 2:
                        state = -1;
                        // Tagging the ZDO with pt.halls.run marks this skeleton as a Halls
                        // creature. Unshaken must be true for it and false for the untagged world
                        // skeleton.
                        hallsMob.m_nview.GetZDO().Set("pt.halls.run", "inbox1119a");
                        Ac(HallsCrown.Unshaken(hallsMob) && !HallsCrown.Unshaken(worldMob), string.Format("a Halls creature does not see the crown, a world one does: {0} / {1}", HallsCrown.Unshaken(hallsMob), HallsCrown.Unshaken(worldMob)));
                        p.SetCrownMode(true);
                        worldAi = worldMob.GetComponent<MonsterAI>();
                        hallsAi = hallsMob.GetComponent<MonsterAI>();
                        // Both AIs are alerted and set to hunt the player, so a flee counts only
                        // if it overrides an active chase.
                        foreach (MonsterAI ai in new[] { worldAi, hallsAi })
                        {
                            if (ai != null)
                            {
                                ai.Alert();
                                ai.SetHuntPlayer(true);
                                ai.m_targetCreature = p;
                            }
                        }
                        // crownedAt is the cutoff: a flee counts only if m_lastFlee is later than
                        // it.
                        crownedAt = Time.time;
                        worldStart = Vector3.Distance(worldMob.transform.position, p.transform.position);
                        hallsStart = Vector3.Distance(hallsMob.transform.position, p.transform.position);
                        hallsClosest = hallsStart;
                        worldFarthest = worldStart;
                        elapsed = 0f;
                        return WatchCrown();

                    case 3:
                        state = -1;
                        foreach (MonsterAI ai in new[] { worldAi, hallsAi })
                        {
                            // A skeleton that lost its target is pointed back at the player before
                            // each sample.
                            if (ai != null && ai.m_targetCreature == null)
                                ai.m_targetCreature = p;
                        }
                        if (hallsMob != null)
                            hallsClosest = Mathf.Min(hallsClosest, Vector3.Distance(hallsMob.transform.position, p.transform.position));
                        if (worldMob != null)
                            worldFarthest = Mathf.Max(worldFarthest, Vector3.Distance(worldMob.transform.position, p.transform.position));
                        // Each sample adds 0.25 s to match the wait, so WatchCrown takes 16
                        // samples before the 4 s limit is reached.
                        elapsed += 0.25f;
                        return WatchCrown();

                    case 4:
                        state = -1;
                        worldMob = null;
                        hallsMob = null;
                        worldAi = null;
                        hallsAi = null;
                        doorRoot = new GameObject("PT_Inbox1119a_Door");
                        doorRoot.transform.position = Ground(p.transform.position + fwd * 6f);
                        doorRoot.transform.rotation = Quaternion.LookRotation(fwd);
                        // The door frame is 2.8 × 3 × 0.25 m and its aperture is set to 2 × 3 m.
                        // The plug is then built around that opening.
                        door = HallsProp.Make(null, doorRoot.transform, PropKind.Back, 0, 0, Vector3.zero, 0f, null, new Vector3(2.8f, 3f, 0.25f), 1f);
                        doorPlug = door.GetComponent<HallsDoor>();
                        doorPlug.Aperture = new Vector3(2f, 3f, 0f);
                        doorWait = 0f;
                        return WaitForDoor();

                    case 5:
                        state = -1;
                        // Polls every 0.1 s for up to 4 s, about 40 polls, or stops as soon as the
                        // plug reports that it is built.
                        doorWait += 0.1f;
                        return WaitForDoor();

                    case 6:
                    {
                        state = -1;
                        Bounds? plug = doorPlug.PlugBounds;
                        Ac(doorPlug.Built && plug.HasValue, string.Format("the opening is measured and plugged: built {0}, plug {1}", doorPlug.Built, plug.HasValue));
                        if (plug.HasValue)
                        {
                            // A plug at least 3.65 m tall reaches 0.65 m or more above the 3 m
                            // opening.
                            Ac(plug.Value.size.y >= 3.65f, string.Format("the plug reaches over the lintel: {0:0.00} m for a 3 m opening", plug.Value.size.y));
                            Transform frame = door.transform;
                            int pieces = LayerMask.GetMask("piece");
                            // The ray starts 2 m in front of the frame and casts forward 4 m, 1.5
                            // m to the right of centre. With a 2 m aperture the edge is 1 m from
                            // centre, so the ray passes 0.5 m beyond the jamb. It must hit a
                            // collider inside the door's hierarchy.
                            bool jambShut = Physics.Raycast(frame.position + frame.right * 1.5f + Vector3.up * ArenaFlat - frame.forward * 2f, frame.forward, out RaycastHit jambHit, 4f, pieces, QueryTriggerInteraction.Ignore) && jambHit.collider.transform.IsChildOf(frame);
                            Ac(jambShut, "0.5 m past the jamb the way is shut: " + (jambShut ? jambHit.collider.name : "open"));
                            Ac(Physics.Raycast(frame.position + Vector3.up * ArenaFlat - frame.forward * 2f, frame.forward, out RaycastHit middleHit, 4f, pieces, QueryTriggerInteraction.Ignore) && middleHit.collider.transform.IsChildOf(frame), "the middle of the opening is shut");
                        }
                        UnityEngine.Object.Destroy(doorRoot);
                        return Pause(W(0.2f), 7);
                    }

                    case 7:
                    {
                        state = -1;
                        doorRoot = null;
                        door = null;
                        doorPlug = null;
                        room = new axg();
                        // The room is built 3500 m above the player. Both slabs are 1 m thick, so
                        // the floor top is 0.5 m above sky and the ceiling bottom is 7 m above it,
                        // giving a 6.5 m room.
                        Vector3 sky = p.transform.position + Vector3.up * 3500f;
                        floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        floor.name = "PT_Inbox1119a_Floor";
                        floor.transform.position = sky;
                        floor.transform.localScale = new Vector3(SweepRadius, 1f, SweepRadius);
                        ceiling = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        ceiling.name = "PT_Inbox1119a_Ceiling";
                        ceiling.transform.position = sky + Vector3.up * 7.5f;
                        ceiling.transform.localScale = new Vector3(SweepRadius, 1f, SweepRadius);
                        room.floorTop = sky.y + 0.5f;
                        room.ceilBottom = sky.y + 7f;
                        flyerPrefab = null;
                        // Uses the first of the two prefabs that exists. If neither does, the
                        // check fails and Finish tears the room down.
                        foreach (string name in new[] { "Bat", "Deathsquito" })
                        {
                            flyerPrefab = ZNetScene.instance.GetPrefab(name);
                            if (flyerPrefab != null)
                                break;
                        }
                        if (flyerPrefab == null)
                        {
                            Ac(false, "no flyer prefab");
                            return Finish();
                        }
                        // The flyer spawns 3 m above the floor centre, which is 2.5 m over the
                        // floor top.
                        flyer = UnityEngine.Object.Instantiate(flyerPrefab, sky + Vector3.up * 3f, Quaternion.identity).GetComponent<Character>();
                        return Pause(W(0.5f), 8);
                    }

                    case 8:
                    {
                        state = -1;
                        BaseAI ai = flyer.GetComponent<BaseAI>();
                        var heights = new List<float>();
                        // Twenty heights are asked for, each with a random target up to 8 m away
                        // on each horizontal axis. Every one must pass sjn.
                        for (int i = 0; i < 20; i++)
                        {
                            heights.Add(InteriorFlyers.Height(ai, flyer.transform.position, flyer.transform.position + new Vector3(UnityEngine.Random.Range(-8f, 8f), 0f, UnityEngine.Random.Range(-8f, 8f))));
                        }
                        Ac(heights.All(room.sjn), string.Format("an indoor spot lies between floor and ceiling: {0:0.0}-{1:0.0} m over a {2:0} m room", heights.Min() - room.floorTop, heights.Max() - room.floorTop, room.ceilBottom - room.floorTop));
                        highest = flyer.transform.position.y;
                        flying = 0f;
                        watched = 0f;
                        return WatchFlyer();
                    }

                    case 9:
                        state = -1;
                        if (flyer != null)
                        {
                            // Tracks the highest point reached and the seconds spent flying, in
                            // 0.25 s steps while the flyer exists.
                            highest = Mathf.Max(highest, flyer.transform.position.y);
                            if (flyer.IsFlying())
                                flying += 0.25f;
                            watched += 0.25f;
                        }
                        return WatchFlyer();

                    default:
                        return false;
                }
            }

            private bool Pause(object wait, int next)
            {
                current = wait;
                state = next;
                return true;
            }

            private bool WatchCrown()
            {
                // Keeps sampling until 4 s have passed, then compares each AI's last flee time
                // with crownedAt.
                if (elapsed < 4f)
                    return Pause(W(0.25f), 3);
                bool worldFled = worldAi != null && worldAi.m_lastFlee > crownedAt;
                bool hallsFled = hallsAi != null && hallsAi.m_lastFlee > crownedAt;
                // Crown mode is turned off before the results are logged. Both skeletons are
                // destroyed whether or not their checks passed.
                p.SetCrownMode(false);
                Line(string.Format("  info crown: world skeleton {0:0.0} -> farthest {1:0.0} m, Halls skeleton {2:0.0} -> closest {3:0.0} m", worldStart, worldFarthest, hallsStart, hallsClosest));
                Ac(worldFled, string.Format("crowned: a world skeleton flees (its AI ran Flee: {0})", worldFled));
                Ac(!hallsFled, string.Format("crowned: a Halls skeleton does not flee (its AI ran Flee: {0})", hallsFled));
                if (worldMob != null)
                    ZNetScene.instance.Destroy(worldMob.gameObject);
                if (hallsMob != null)
                    ZNetScene.instance.Destroy(hallsMob.gameObject);
                return Pause(W(0.3f), 4);
            }

            private bool WaitForDoor()
            {
                // Goes on to the checks once the plug is built or after 4 s, whichever comes
                // first.
                if (doorWait < 4f && !doorPlug.Built)
                    return Pause(W(0.1f), 5);
                return Pause(W(0.2f), 6);
            }

            private bool WatchFlyer()
            {
                // Watches for 12 s. A flyer that disappears ends the watch early and fails the
                // check.
                if (watched < 12f && flyer != null)
                    return Pause(W(0.25f), 9);
                // Passes if the flyer flew more than 2 s and its highest point stayed at least 0.3
                // m below the ceiling.
                Ac(flyer != null && flying > 2f && highest < room.ceilBottom - 0.3f, string.Format("an idle {0} flies under the ceiling for 12 s: highest {1:0.0} m of {2:0} (flying {3:0} s)", flyerPrefab.name, highest - room.floorTop, room.ceilBottom - room.floorTop, flying));
                if (flyer != null)
                    ZNetScene.instance.Destroy(flyer.gameObject);
                flyer = null;
                return Finish();
            }

            /// <summary>
            /// Removes the floor and ceiling, turns off god mode and clears the player and
            /// modifiers. It then checks that no Halls roster lists Hatchling, logs the summary and
            /// returns false to end the run.
            /// </summary>
            private bool Finish()
            {
                UnityEngine.Object.Destroy(floor);
                UnityEngine.Object.Destroy(ceiling);
                room = null;
                floor = null;
                ceiling = null;
                flyerPrefab = null;
                p.SetGodMode(false);
                Clear(p);
                Rows(Array.Empty<Mod>());
                // Looks in both the full prefab list and the Mountain theme's common roster.
                Ac(!HallMapSpawns.AllPrefabs().Contains("Hatchling") && !HallMapSpawns.Of(Encounters.Halls.Theme.Mountain).Common.Contains("Hatchling"), "no drakes in the Halls rosters (owner 19.11)");
                Line("  inbox1119a: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
                return false;
            }

            object IEnumerator<object>.Current => current;

            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current => current;
        }

        private sealed partial class bsn : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Step number: set by the constructor and set to -2 by Dispose.
            /// </summary>
            private int zqq;
            private object zqr;

            public Player p;

            private axh zqs;
            private Inventory zqt;
            private ItemDrop.ItemData zqu;
            private StatusEffect zqv;
            private float zqw;
            private float zqx;
            private int zqy;
            private float zqz;
            private bool zra;
            private Vector3 zrb;
            private BallistaPiece zrc;
            private Rigidbody zrd;
            private Character zre;
            private int zrf;
            private float zrg;
            private float zrh;
            private float zri;
            private GameObject zrj;
            private Container zrk;
            private ZDO zrl;

            public bsn(int state)
            {
                zqq = state;
            }

            /// <summary>
            /// Drops every object reference and sets the step to -2, so the machine ends.
            /// </summary>
            void IDisposable.Dispose()
            {
                zqs = null;
                zqt = null;
                zqu = null;
                zqv = null;
                zrc = null;
                zrd = null;
                zre = null;
                zrj = null;
                zrk = null;
                zrl = null;
                zqq = -2;
            }
        }
    }
}
