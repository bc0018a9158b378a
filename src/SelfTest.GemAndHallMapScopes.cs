/*
 * Holds the state that the self-test routines share with the predicates and callbacks they hand to
 * wait loops. Each nested class keeps fields that a test step fills in, such as players, hall
 * runs, gates, ground patches, captured answers and camera backups, and small methods that read or
 * record that state. A loop can then poll a condition, such as a door opening, a gem lying near
 * the player or a run ending. Fields must be assigned before the matching method runs. Several
 * scopes point at one another (VoteScope to NodeScope to HallsRunScope to PointsScope), so one
 * predicate can reach values set by an earlier step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Gems;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using HallMaps = PassiveTree.Encounters.HallMaps;

namespace PassiveTree {
public static partial class SelfTest {

#pragma warning disable IDE0060

        private sealed partial class GemScope {
            /// <summary>
            /// Must be set before CountGem runs; both the inventory lookup and
            /// GemAScope.IsDroppedGemANear read it.
            /// </summary>
            public Player p;

            /// <summary>
            /// Counts one gem instance in two places: bag items whose "pt.gem.iid" custom data
            /// equals iid, and gems sitting in GemPlayer.State.Cells with that Iid. Items with null
            /// custom data are skipped. A gem held in the bag and not socketed gives 1 + 0 = 1, so
            /// any total above 1 shows the same instance in two places.
            /// </summary>
            internal int CountGem(string iid) {
                return
                    ((Humanoid)(object)p).GetInventory().GetAllItems().Count((ItemDrop.ItemData i) => i.m_customData != null && i.m_customData.TryGetValue("pt.gem.iid", out var value) && value == iid) + GemPlayer.State.Cells.Values.Count((GemInstance g) => g.Iid == iid);
            }
        }

        /// <summary>
        /// Tracks one gem instance id, iidA, and borrows the player from the linked GemScope to
        /// check distances.
        /// </summary>
        private sealed class GemAScope {
            /// <summary>
            /// Every predicate here compares against this value, so it must be set before any of
            /// them are polled.
            /// </summary>
            public string iidA;

            public SelfTest.GemScope gems;

            /// <summary>
            /// GemItems.InstanceOf yields null for items that are not gems; the null-conditional
            /// then gives a null Iid, which never matches a non-null iidA.
            /// </summary>
            internal bool IsGemA(ItemDrop.ItemData i) {
                return GemItems.InstanceOf(i)?.Iid == iidA;
            }

            /// <summary>
            /// Same test as IsGemA, checking whether an item carries gem instance iidA.
            /// </summary>
            internal bool IsGemA2(ItemDrop.ItemData i) {
                return GemItems.InstanceOf(i)?.Iid == iidA;
            }

            internal bool IsGemA3(ItemDrop.ItemData i) {
                return GemItems.InstanceOf(i)?.Iid == iidA;
            }

            internal bool IsGemA4(ItemDrop.ItemData i) {
                return GemItems.InstanceOf(i)?.Iid == iidA;
            }

            /// <summary>
            /// True only for a live drop that carries gem iidA and lies less than 6 units from
            /// gems.p. For example, 5.9 units gives true and 6.0 gives false. A destroyed or null
            /// drop is rejected by the Unity null check before its item data is read.
            /// </summary>
            internal bool IsDroppedGemANear(ItemDrop d) {
                if ((UnityEngine.Object)d != (UnityEngine.Object)null) {
                    if (GemItems.InstanceOf(d.m_itemData)?.Iid == iidA) {
                        return Vector3.Distance(((Component)d).transform.position, ((Component)gems.p).transform.position) < 6f;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Matches a renderer to one patch by Unity object equality, so a destroyed renderer or
        /// patch never matches.
        /// </summary>
        private sealed class ShownPatchScope {
            public GroundPatch shown;

            /// <summary>
            /// Returns false for a null or destroyed renderer instead of reading its Patch.
            /// </summary>
            internal bool ShowsPatch(GroundPatchRenderer r) {
                if ((UnityEngine.Object)r != (UnityEngine.Object)null) {
                    return (UnityEngine.Object)r.Patch == (UnityEngine.Object)shown;
                }
                return false;
            }
        }

        /// <summary>
        /// Holds everything a ground-patch test needs: the caster, the staff profile, counters, the
        /// camera pieces it takes over, and the layout frame (A, fwd, right) for placing casts.
        /// </summary>
        private sealed class PatchScope {
            public Mod[] creates;

            public Player p;

            public WeaponProfile staff;

            /// <summary>
            /// Running count of cast attempts. Cast passes the value it had before the increment.
            /// </summary>
            public int impact;

            /// <summary>
            /// Counts casts that produced no patch.
            /// </summary>
            public int bad;

            public GameCamera gc;

            public GameObject hud;

            public Camera cam;

            /// <summary>
            /// gcWas, fov0 and hudWas are the values RestoreCamera writes back; they have to be
            /// recorded before Aim changes them.
            /// </summary>
            public bool gcWas;

            public float fov0;

            public bool hudWas;

            public Vector3 A;

            public Vector3 fwd;

            public Vector3 right;

            /// <summary>
            /// One slot per entry in the first four kinds; CastRow fills it and Describe reads it,
            /// so it needs at least four elements.
            /// </summary>
            public GroundPatch[] row;

            /// <summary>
            /// Sideways offsets paired index by index with kinds, used as the s argument of Spot.
            /// </summary>
            public float[] sides;

            /// <summary>
            /// Label and damage pairs. Item1 is the text Describe prints and Item2 is the damage
            /// CastRow casts.
            /// </summary>
            public (string, HitData.DamageTypes)[] kinds;

            public GroundPatch mixed;

            public GroundPatch onSlope;

            /// <summary>
            /// When null, CastRow skips the slope cast and leaves onSlope null.
            /// </summary>
            public Vector3? slope;

            /// <summary>
            /// Returns a new array with creates first and then extra; creates must not be null.
            /// </summary>
            internal Mod[] WithCreates(params Mod[] extra) {
                return creates.Concat(extra).ToArray();
            }

            /// <summary>
            /// Passes the pre-increment impact value as both of the two integer arguments, then
            /// advances it. For example, impact 3 sends 3 and 3 and leaves impact at 4. A null
            /// result raises bad by one and logs the position to one decimal together with
            /// GroundEffects.LastImpact.
            /// </summary>
            internal GroundPatch Cast(Vector3 at, HitData.DamageTypes d) {
                Player caster = p;
                Vector3 center = at;
                HitData.DamageTypes kind = d;
                WeaponProfile profile = staff;
                int a = impact;
                int count = impact;
                impact = count + 1;
                GroundPatch groundPatch = GroundEffects.FromSpell(caster, center, kind, null, profile, a, count, true, null);
                if ((UnityEngine.Object)groundPatch == (UnityEngine.Object)null) {
                    count = bad;
                    bad = count + 1;
                }
                if ((UnityEngine.Object)groundPatch == (UnityEngine.Object)null) {
                    SelfTest.Line("  ! no patch at " + at.ToString("F1") + ": " + GroundEffects.LastImpact);
                }
                return groundPatch;
            }

            /// <summary>
            /// Disabling the game camera component stops its per-frame updates, which could
            /// otherwise move the camera away from the pose set here. The HUD is hidden as well.
            /// Position is set before LookAt so the rotation is worked out from the new spot. This
            /// method does not save the old state itself.
            /// </summary>
            internal void Aim(Vector3 from, Vector3 at, float fov = 55f) {
                if ((UnityEngine.Object)gc != (UnityEngine.Object)null) {
                    gc.enabled = false;
                }
                if ((UnityEngine.Object)hud != (UnityEngine.Object)null) {
                    hud.SetActive(false);
                }
                if (!((UnityEngine.Object)cam == (UnityEngine.Object)null)) {
                    cam.fieldOfView = fov;
                    ((Component)cam).transform.position = from;
                    ((Component)cam).transform.LookAt(at);
                }
            }

            /// <summary>
            /// Restores the enabled state, field of view and HUD state saved in gcWas, fov0 and
            /// hudWas. The camera position is left where Aim put it.
            /// </summary>
            internal void RestoreCamera() {
                if ((UnityEngine.Object)gc != (UnityEngine.Object)null) {
                    gc.enabled = gcWas;
                }
                if ((UnityEngine.Object)cam != (UnityEngine.Object)null) {
                    cam.fieldOfView = fov0;
                }
                if ((UnityEngine.Object)hud != (UnityEngine.Object)null) {
                    hud.SetActive(hudWas);
                }
            }

            /// <summary>
            /// Maps forward and sideways distances to a world point 0.4 above the frame. With
            /// A=(0,0,0), fwd=(0,0,1) and right=(1,0,0), Spot(8, -2) gives (-2, 0.4, 8).
            /// </summary>
            internal Vector3 Spot(float f, float s) {
                return A + fwd * f + right * s + new Vector3(0f, 0.4f, 0f);
            }

            /// <summary>
            /// Coroutine that waits 0.3 s, then casts a row of four patches 8 units ahead at
            /// sides[i] using kinds[i] damage. Next comes one mixed-damage patch 13 units straight
            /// ahead, then an optional patch on the slope point. It ends with a 0.8 s wait before
            /// the caller inspects the results.
            /// </summary>
            internal IEnumerator CastRow() {
                SelfTest.fuc();
                yield return SelfTest.W(0.3f);
                for (int i = 0; i < 4; i++) {
                    row[i] = Cast(Spot(8f, sides[i]), kinds[i].Item2);
                }
                mixed = Cast(Spot(13f, 0f), SelfTest.fub(60f, 0f, SweepRadius, 0f));
                // The slope point gets the same 0.4 lift that Spot adds.
                onSlope = (slope.HasValue ? Cast(slope.Value + new Vector3(0f, 0.4f, 0f), SelfTest.fub(100f, 0f, 0f, 0f)) : null);
                yield return SelfTest.W(0.8f);
            }

            /// <summary>
            /// Builds one report line from a kind label and its patch, for example "fire r 2.5 life
            /// 12", or "fire none" when the cast failed. The radius is shown with up to two
            /// decimals and the life with up to one.
            /// </summary>
            internal string Describe((string, HitData.DamageTypes) k, int i) {
                string arg = k.Item1;
                string arg2;
                // A destroyed patch also counts as missing here because of the Unity null check.
                if (!((UnityEngine.Object)row[i] != (UnityEngine.Object)null)) {
                    arg2 = " none";
                }
                else {
                    object[] args = new object[2] {
                        row[i].Radius,
                        row[i].Life
                    };
                    arg2 = string.Format(" r {0:0.##} life {1:0.#}", args);
                }
                return arg + arg2;
            }
        }

        /// <summary>
        /// Same reference match as ShownPatchScope, against the patch held in g.
        /// </summary>
        private sealed class PatchRendererScope {
            public GroundPatch g;

            internal bool Renders(GroundPatchRenderer x) {
                if ((UnityEngine.Object)x != (UnityEngine.Object)null) {
                    return (UnityEngine.Object)x.Patch == (UnityEngine.Object)g;
                }
                return false;
            }
        }

        /// <summary>
        /// made lists run objects already claimed by earlier steps, so queries here skip them.
        /// </summary>
        private sealed class GateRunScope {
            public List<ZDO> made;

            public HallsGate beside;

            /// <summary>
            /// Picks, from all "PoV_HallMapRun" objects tied to this gate and not yet in made, the
            /// one with the largest "hm.made" value; a missing value counts as 0. Returns null when
            /// none is left. It does not add the result to made. On equal values the earlier
            /// registry entry wins, because OrderByDescending keeps input order on ties.
            /// </summary>
            internal ZDO NewestRun(string gate) {
                return (from z in (from x in ZdoRegistry.Of("PoV_HallMapRun")
                                   where x.GetString("hm.gateid", "") == gate && !made.Contains(x)
                                   select x).OrderByDescending((ZDO z) => z.GetLong("hm.made", 0L))
                        select z).FirstOrDefault();
            }

            /// <summary>
            /// A null ward counts as far. Otherwise the distance HallsRooms.Flat reports between
            /// ward and gate must be at least the ward radius plus 20. For example, radius 32 needs
            /// 52 or more.
            /// </summary>
            internal bool FarFromWard(PrivateArea pa) {
                if ((UnityEngine.Object)pa != (UnityEngine.Object)null) {
                    return HallsRooms.Flat(((Component)pa).transform.position, ((Component)beside).transform.position) >= pa.m_radius + 20f;
                }
                return true;
            }
        }

        private sealed class NewGateScope {
            /// <summary>
            /// Snapshot of the gates that existed before the step, so IsNew picks out only gates
            /// added afterwards.
            /// </summary>
            public HashSet<HallsGate> before;

            /// <summary>
            /// Reference point for ranking new gates by distance.
            /// </summary>
            public Vector3 c0;

            public HallMaps.HallMapRun run;

            public ZDO hr;

            internal bool IsNew(HallsGate g) {
                return !before.Contains(g);
            }

            internal float DistanceToStart(HallsGate g) {
                return Vector3.Distance(((Component)g).transform.position, c0);
            }

            internal bool IsNew2(HallsGate g) {
                return !before.Contains(g);
            }

            internal float DistanceToStart2(HallsGate g) {
                return Vector3.Distance(((Component)g).transform.position, c0);
            }

            internal void SetRun(HallMaps.HallMapRun x) {
                run = x;
            }

            /// <summary>
            /// True only when Door equals 2 and the grid is built. run must be assigned through
            /// SetRun first.
            /// </summary>
            internal bool IsOpenAndBuilt() {
                HallMaps.HallMapRun hallMapRun = run;
                if (hallMapRun.Door == 2) {
                    return hallMapRun.gridBuilt;
                }
                return false;
            }

            /// <summary>
            /// Reads run without a null check, so SetRun must have been called.
            /// </summary>
            internal bool IsFinished() {
                return run.Status == 3;
            }

            /// <summary>
            /// A null or invalid hr gives false instead of reading "hm.finish".
            /// </summary>
            internal bool HasFinishFlag() {
                if (hr != null && hr.IsValid()) {
                    return hr.GetBool("hm.finish");
                }
                return false;
            }

            internal bool HasFinishFlag2() {
                return HasFinishFlag();
            }
        }

        /// <summary>
        /// Captures run-ended notifications while still passing each one to the handler that was
        /// registered before.
        /// </summary>
        private sealed class EndedScope {
            public List<(string, bool)> ended;

            /// <summary>
            /// The earlier handler, invoked after each record; it may be null.
            /// </summary>
            public Action<string, bool> endedWas;

            public List<ZDO> made;

            /// <summary>
            /// Records the pair first and then forwards it, so the list holds the event even if the
            /// forwarded handler throws.
            /// </summary>
            internal void OnEnded(string id, bool v) {
                ended.Add((id, v));
                endedWas?.Invoke(id, v);
            }

            /// <summary>
            /// Same query as GateRunScope.NewestRun, but it adds the result to made, so repeated
            /// calls walk from newest to older. With two unclaimed runs, the first call returns the
            /// newer one and the second returns the other.
            /// </summary>
            internal ZDO TakeNewestRun(string gate) {
                ZDO item = (from z in (from x in ZdoRegistry.Of("PoV_HallMapRun")
                                       where x.GetString("hm.gateid", "") == gate && !made.Contains(x)
                                       select x).OrderByDescending((ZDO x) => x.GetLong("hm.made", 0L))
                            select z).FirstOrDefault();
                if (item != null) {
                    made.Add(item);
                }
                return item;
            }
        }

        /// <summary>
        /// Matches ended-run records against mapA or the current map m. The two Func fields cache
        /// their predicates on first use so repeated polls reuse one delegate.
        /// </summary>
        private sealed class MapEndScope {
            public string mapA;

            public HallMaps.HallMapRun run;

            public HallMaps.HallMap m;

            public EndedScope endedScope;

            public Func<(string, bool), bool> endedA;

            public Func<(string, bool), bool> endedM;

            internal bool HasEndedA() {
                // endedScope must be set. The predicate reads mapA each time it runs, so it picks
                // up later changes to mapA.
                return endedScope.ended.Any(endedA ?? (endedA = ((((string, bool) e) => e.Item1 == mapA))));
            }

            internal bool IsMapA((string, bool) e) {
                return e.Item1 == mapA;
            }

            internal bool IsMapA2((string, bool) e) {
                return e.Item1 == mapA;
            }

            internal bool IsMapA3((string, bool) e) {
                return e.Item1 == mapA;
            }

            internal void SetRun(HallMaps.HallMapRun x) {
                run = x;
            }

            /// <summary>
            /// The cached predicate reads m.Id each time it runs, so reassigning m later changes
            /// what it matches.
            /// </summary>
            internal bool HasEndedM() {
                return endedScope.ended.Any(endedM ?? (endedM = ((((string, bool) e) => e.Item1 == m.Id))));
            }

            internal bool IsMap((string, bool) e) {
                return e.Item1 == m.Id;
            }

            internal bool IsMap2((string, bool) e) {
                return e.Item1 == m.Id;
            }

            internal bool IsMap3((string, bool) e) {
                return e.Item1 == m.Id;
            }
        }

        /// <summary>
        /// Holds the player, the current hall map run and a forge slot for a forge test; most
        /// checks read run and need SetRun first.
        /// </summary>
        private sealed class ForgeRunScope {
            public Player p;

            public HallMaps.HallMapRun run;

            public ForgeHost.Slot sl;

            internal float DistanceToPlayer(HallsGate g) {
                return Vector3.Distance(((Component)g).transform.position, ((Component)p).transform.position);
            }

            internal void SetRun(HallMaps.HallMapRun x) {
                run = x;
            }

            internal bool IsBuilt() {
                return run.gridBuilt;
            }

            /// <summary>
            /// Creates the prefab 4 units in front of p and side units to its right, with no
            /// rotation, and returns its Character component. The result is null when the prefab
            /// has no Character.
            /// </summary>
            internal Character SpawnAhead(string id, float side) {
                return UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab(id), ((Component)p).transform.position + ((Component)p).transform.forward * 4f + ((Component)p).transform.right * side, Quaternion.identity).GetComponent<Character>();
            }

            /// <summary>
            /// Returns 999 when the slot has no blade, which keeps BladeNear false. The distance is
            /// measured to the local player, not to p.
            /// </summary>
            internal float BladeDistance() {
                if (!((UnityEngine.Object)sl.Blade != (UnityEngine.Object)null)) {
                    return 999f;
                }
                return Vector3.Distance(((Component)sl.Blade).transform.position, ((Component)Player.m_localPlayer).transform.position);
            }

            internal bool BladeNear() {
                return BladeDistance() < 6f;
            }

            internal bool BladeNear2() {
                return BladeDistance() < 6f;
            }

            /// <summary>
            /// Door value 2 here matches the open test in NewGateScope and BuiltRunScope.
            /// </summary>
            internal bool IsDoorOpen() {
                return run.Door == 2;
            }

            /// <summary>
            /// The boss prop is the one whose Cell equals the plan's BossIndex.
            /// </summary>
            internal bool IsBossProp(HallMaps.HallMapProp x) {
                return x.Cell == run.Plan.BossIndex;
            }

            /// <summary>
            /// False when there is no local player, instead of reading its position.
            /// </summary>
            internal bool PlayerInLobby() {
                if ((UnityEngine.Object)Player.m_localPlayer != (UnityEngine.Object)null) {
                    return run.InLobby(((Component)Player.m_localPlayer).transform.position);
                }
                return false;
            }

            /// <summary>
            /// Accepts either Door 3 or Door 0 as done.
            /// </summary>
            internal bool IsDoorDone() {
                if (run.Door != 3) {
                    return run.Door == 0;
                }
                return true;
            }

            internal bool IsClosed() {
                return run.Closed;
            }
        }

        /// <summary>
        /// now may hold no run yet, or a run for another map, while the second map starts.
        /// </summary>
        private sealed class SecondMapScope {
            public HallMaps.HallMapRun now;

            public HallMaps.HallMap m2;

            /// <summary>
            /// Requires a live run whose MapId equals m2.Id; only then does it report gridBuilt.
            /// </summary>
            internal bool IsSecondBuilt() {
                if (!((UnityEngine.Object)now != (UnityEngine.Object)null) || now.MapId != m2.Id) {
                    return false;
                }
                return now.gridBuilt;
            }

            /// <summary>
            /// Any Door value other than 0 counts as moved; a missing run gives false.
            /// </summary>
            internal bool IsDoorMoved() {
                if ((UnityEngine.Object)now != (UnityEngine.Object)null) {
                    return now.Door != 0;
                }
                return false;
            }
        }

        private sealed class PartFilterScope {
            public HashSet<string> parts;

            /// <summary>
            /// An empty set selects every part. {} gives true for "x", while {"shop"} gives false
            /// for "x".
            /// </summary>
            internal bool Wants(string k) {
                if (parts.Count != 0) {
                    return parts.Contains(k);
                }
                return true;
            }
        }

        private sealed class HallMapScope {
            /// <summary>
            /// Room kind names; RoomId wraps over them, so the array must be non-empty.
            /// </summary>
            public string[] kinds;

            public Player p;

            /// <summary>
            /// Column and row of the cell that IsSide looks for.
            /// </summary>
            public (int, int) side;

            public bool gotAns;

            public bool okAns;

            public int calls;

            public HallMaps.HallMap got;

            public List<long> partyGot;

            /// <summary>
            /// The index wraps with modulo. With three kinds, i = 4 selects kinds[1], giving
            /// "PT_HallRoom_" + kinds[1] + "_Ash".
            /// </summary>
            internal string RoomId(int i) {
                return "PT_HallRoom_" + kinds[i % kinds.Length] + "_Ash";
            }

            /// <summary>
            /// Builds the same item id pattern as RoomId and asks SelfTest.Have how many the player
            /// holds.
            /// </summary>
            internal int HaveRoom(string k) {
                return SelfTest.Have(p, "PT_HallRoom_" + k + "_Ash");
            }

            internal int HaveRoom2(string k) {
                return SelfTest.Have(p, "PT_HallRoom_" + k + "_Ash");
            }

            internal int HaveRoom3(string k) {
                return SelfTest.Have(p, "PT_HallRoom_" + k + "_Ash");
            }

            /// <summary>
            /// Item1 of side is compared with the cell column C and Item2 with the row R.
            /// </summary>
            internal bool IsSide(HallMaps.MapCell x) {
                if (x.C == side.Item1) {
                    return x.R == side.Item2;
                }
                return false;
            }

            internal int HaveRoom4(string k) {
                return SelfTest.Have(p, "PT_HallRoom_" + k + "_Ash");
            }

            internal int HaveRoom5(string k) {
                return SelfTest.Have(p, "PT_HallRoom_" + k + "_Ash");
            }

            /// <summary>
            /// Keeps only the success flag. gotAns marks that an answer arrived at all, so a false
            /// okAns can be told apart from no answer yet.
            /// </summary>
            internal void OnAnswer(bool ok, string why, HallMaps.BuildSession ss) {
                gotAns = true;
                okAns = ok;
            }

            internal bool HasAnswer() {
                return gotAns;
            }

            /// <summary>
            /// Applies one item of the given id to the window's current Session from p's inventory,
            /// then waits for SelfTest.Settled. A session must already be open.
            /// </summary>
            internal IEnumerator ApplyRune(string id) {
                HallMaps.HallMapWindow.ApplyRune(HallMaps.HallMapWindow.Session, ((Humanoid)p).GetInventory(), SelfTest.One(p, id));
                yield return SelfTest.Settled(p);
            }

            /// <summary>
            /// Counts calls, keeps the map and party it was given, and calls done at once with
            /// success and "testrun-1", before returning.
            /// </summary>
            internal void FakeStart(HallMaps.HallMap map, List<long> party, Action<bool, string> done) {
                int count = calls;
                calls = count + 1;
                got = map;
                partyGot = party;
                done(true, "testrun-1");
            }
        }

        private sealed class HealthScope {
            /// <summary>
            /// Health values recorded earlier, indexed the same way as the characters passed to
            /// Describe.
            /// </summary>
            public List<float> before;

            /// <summary>
            /// Produces lines such as "boar0 200-&gt;150", or "boar0 200-&gt;dead" once the
            /// character is destroyed. Values are rounded to whole numbers.
            /// </summary>
            internal string Describe(Character d, int i) {
                return "boar" + i.ToString() + " " + before[i].ToString("0") + "->" + ((UnityEngine.Object)d != (UnityEngine.Object)null ? d.GetHealth().ToString("0") : "dead");
            }
        }

        private sealed class ShopScope {
            /// <summary>
            /// Needs at least two entries, because IsSecondRoom reads defs[1].
            /// </summary>
            public List<HallMaps.RoomDef> defs;

            /// <summary>
            /// Shop period seen before the renew step; HasRenewed waits for a larger one.
            /// </summary>
            public int period;

            public ZDO hz;

            /// <summary>
            /// Matches items by their drop prefab name against the second room definition; items
            /// without a prefab never match.
            /// </summary>
            internal bool IsSecondRoom(ItemDrop.ItemData i) {
                if ((UnityEngine.Object)i.m_dropPrefab != (UnityEngine.Object)null) {
                    return ((UnityEngine.Object)i.m_dropPrefab).name == defs[1].Id;
                }
                return false;
            }

            /// <summary>
            /// False while no shop view is open; otherwise true once the view's Period exceeds the
            /// recorded one.
            /// </summary>
            internal bool HasRenewed() {
                if (HallMaps.HallMapShopWindow.View != null) {
                    return HallMaps.HallMapShopWindow.View.Period > period;
                }
                return false;
            }

            /// <summary>
            /// hz must be non-null; the flag counts as set only when "pt.merch.renew" equals 1.
            /// </summary>
            internal bool IsRenewFlagged() {
                return hz.GetInt("pt.merch.renew") == 1;
            }
        }

        private sealed partial class BoardScope {
            public string g;

            public string A;

            public HallMaps.HallMap bb;

            public string gLow;

            public Func<HallMaps.MapCell, bool> roomCheck;

            public Func<HallMaps.MapCell, bool> roomCheck2;

            /// <summary>
            /// True only while a map window session is open for gate g.
            /// </summary>
            internal bool IsGateSession() {
                if (HallMaps.HallMapWindow.Session != null) {
                    return HallMaps.HallMapWindow.Session.Gate == g;
                }
                return false;
            }

            /// <summary>
            /// The null-conditional gives a null name for items with no drop prefab, which never
            /// equals a non-null A.
            /// </summary>
            internal bool IsRoomA(ItemDrop.ItemData i) {
                return ((UnityEngine.Object)i.m_dropPrefab)?.name == A;
            }

            internal bool CellIsA(HallMaps.MapCell x) {
                return x.Room == A;
            }

            internal bool CellIsA2(HallMaps.MapCell x) {
                return x.Room == A;
            }

            /// <summary>
            /// Scans row by row (h outer, w inner) and returns the first match as (column, row), or
            /// null. On a 3×2 board with matches at w=2,h=0 and w=0,h=1, it returns (2, 0).
            /// </summary>
            internal (int, int)? FindKind(HallMaps.HallMapBoard.CellKind kind) {
                for (int h = 0; h < bb.H; h++) {
                    for (int w = 0; w < bb.W; w++) {
                        if (HallMaps.HallMapBoard.KindOf(bb, w, h) == kind) {
                            return (w, h);
                        }
                    }
                }
                return null;
            }

            internal bool IsRoomA2(ItemDrop.ItemData i) {
                return ((UnityEngine.Object)i.m_dropPrefab)?.name == A;
            }

            /// <summary>
            /// Same check as IsGateSession, but for gate gLow.
            /// </summary>
            internal bool IsLowGateSession() {
                if (HallMaps.HallMapWindow.Session != null) {
                    return HallMaps.HallMapWindow.Session.Gate == gLow;
                }
                return false;
            }

            internal bool IsGateSession2() {
                if (HallMaps.HallMapWindow.Session != null) {
                    return HallMaps.HallMapWindow.Session.Gate == g;
                }
                return false;
            }
        }

        /// <summary>
        /// Exposes p both for point checks and, through HallsRunScope, for VoteScope's vote lookup.
        /// </summary>
        private sealed class PointsScope {
            public Player p;

            internal bool HasPoint(int k) {
                return HallsPoints.Has(p, k);
            }
        }

        /// <summary>
        /// Shared state for a halls run test. The Func fields cache predicates built from the
        /// methods below.
        /// </summary>
        private sealed class HallsRunScope {
            public HallsRun run;

            /// <summary>
            /// Multiplier for PointsGranted; the run must grant at least twice this many points.
            /// </summary>
            public int fl;

            public ZDOID runZid;

            public PointsScope points;

            public Func<bool> inRoomCheck;

            public Func<HallsProp, bool> sameNodeCheck;

            public Func<bool> inLobbyCheck;

            public Func<HallsProp, bool> propOutsideCheck;

            public Func<Character, bool> characterOutsideCheck;

            /// <summary>
            /// Reads the local player without a null check. A player still teleporting does not
            /// count as in the room, even if the position already matches.
            /// </summary>
            internal bool PlayerInRoom() {
                Player local = Player.m_localPlayer;
                if (run.InRoom(((Component)local).transform.position) && !local.IsTeleporting()) {
                    return true;
                }
                return false;
            }

            internal bool IsSameNode(HallsProp c) {
                return c.Node == run.Node;
            }

            /// <summary>
            /// Same rule as PlayerInRoom: the position must be in the lobby and no teleport may be
            /// in progress.
            /// </summary>
            internal bool PlayerInLobby() {
                Player local = Player.m_localPlayer;
                if (run.InLobby(((Component)local).transform.position) && !local.IsTeleporting()) {
                    return true;
                }
                return false;
            }

            internal bool PropOutsideLobby(HallsProp x) {
                return !run.InLobby(((Component)x).transform.position);
            }

            internal bool CharacterOutsideLobby(Character m) {
                return !run.InLobby(((Component)m).transform.position);
            }

            internal bool PlayerInTreasury() {
                Player local = Player.m_localPlayer;
                if (run.InTreasury(((Component)local).transform.position) && !local.IsTeleporting()) {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// With fl = 3, at least 6 granted points are needed.
            /// </summary>
            internal bool PointsGranted() {
                return HallsPoints.Granted(Player.m_localPlayer) >= 2 * fl;
            }

            internal bool PropInTreasury(HallsProp x) {
                return run.InTreasury(((Component)x).transform.position);
            }

            /// <summary>
            /// A run object that can no longer be found counts as ended. Otherwise "h.status" must
            /// equal 2.
            /// </summary>
            internal bool RunEnded() {
                if (ZDOMan.instance.GetZDO(runZid) != null) {
                    return ZDOMan.instance.GetZDO(runZid).GetInt("h.status") == 2;
                }
                return true;
            }
        }

        private sealed class NodeScope {
            public bool start;

            public int nodeWas;

            public HallsRunScope runScope;

            /// <summary>
            /// Matches doors whose StartHall flag equals start.
            /// </summary>
            internal bool IsStartDoor(HallsProp d) {
                return d.StartHall == start;
            }

            /// <summary>
            /// Needs both a node change from nodeWas and Phase 1, so a node change seen in another
            /// phase does not count yet.
            /// </summary>
            internal bool HasMoved() {
                HallsRun hallsRun = runScope.run;
                if (hallsRun.Node != nodeWas) {
                    return hallsRun.Phase == 1;
                }
                return false;
            }
        }

        private sealed class VoteScope {
            public bool sworn;

            public int pick;

            public NodeScope nodeScope;

            /// <summary>
            /// Looks up p's player id in the run's vote table and requires the first value to equal
            /// pick. The result is also stored in sworn for later steps.
            /// </summary>
            internal bool HasSworn() {
                (int, int) value;
                return sworn = nodeScope.runScope.run.Votes().TryGetValue(nodeScope.runScope.points.p.GetPlayerID(), out value) && value.Item1 == pick;
            }
        }

        private sealed class NearGateScope {
            public Player p;

            internal float DistanceToPlayer(HallsGate g) {
                return Vector3.Distance(((Component)g).transform.position, ((Component)p).transform.position);
            }
        }

        private sealed class RunByIdScope {
            public string id;

            public HallsRun run;

            /// <summary>
            /// Prefers the run found by id and falls back to the stored run when the lookup returns
            /// null.
            /// </summary>
            internal HallsRun Current() {
                return HallsRun.ById(id) ?? run;
            }

            /// <summary>
            /// Only counts while the current run is in Phase 1 and the local player is not
            /// teleporting.
            /// </summary>
            internal bool PlayerInRoom() {
                HallsRun hallsRun = Current();
                if (hallsRun.Phase == 1) {
                    Player local = Player.m_localPlayer;
                    if (hallsRun.InRoom(((Component)Player.m_localPlayer).transform.position) && !((Character)local).IsTeleporting()) {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// A null run gives false. TombInStartLobby2 below does the same test without this
            /// guard.
            /// </summary>
            internal bool TombInStartLobby(TombStone t) {
                if ((UnityEngine.Object)run != (UnityEngine.Object)null) {
                    return run.InStartLobby(((Component)t).transform.position);
                }
                return false;
            }

            internal bool PropInStartLobby(HallsProp x) {
                return run.InStartLobby(((Component)x).transform.position);
            }

            internal bool IsFinished() {
                return run.Status == 3;
            }

            internal bool TombInStartLobby2(TombStone t) {
                return run.InStartLobby(((Component)t).transform.position);
            }

            internal bool TombOutsideStartLobby(TombStone t) {
                return !run.InStartLobby(((Component)t).transform.position);
            }

            internal bool PropInStartLobby2(HallsProp x) {
                return run.InStartLobby(((Component)x).transform.position);
            }
        }

        /// <summary>
        /// Collects problems while capping the stored messages.
        /// </summary>
        private sealed class ProblemScope {
            public int bad;

            public List<string> problems;

            public int[] bonusSeen;

            public int[] hazardSeen;

            /// <summary>
            /// bad counts every report, but only the first 12 messages are kept. Starting from
            /// zero, 15 reports leave bad at 15 and 12 stored lines.
            /// </summary>
            internal void Report(string s) {
                int count = bad;
                bad = count + 1;
                if (problems.Count < 12) {
                    problems.Add(s);
                }
            }

            /// <summary>
            /// Indexes bonusSeen by the numeric value of the bonus Id, so the array must cover
            /// every id.
            /// </summary>
            internal string DescribeBonus(BonusDef b) {
                return b.Id.ToString() + " " + bonusSeen[(int)b.Id].ToString();
            }

            /// <summary>
            /// Same scheme as DescribeBonus, indexing hazardSeen by the hazard Id.
            /// </summary>
            internal string DescribeHazard(HazardDef h) {
                return h.Id.ToString() + " " + hazardSeen[(int)h.Id].ToString();
            }
        }

        private sealed class ResetScope {
            /// <summary>
            /// The run every spatial predicate here tests against.
            /// </summary>
            public HallsRun run;

            public Func<Ragdoll, bool> ragdollCheck;

            public Func<ItemDrop, bool> dropCheck;

            public Func<Character, bool> characterCheck;

            public Func<HallsProp, bool> backCheck;

            public Func<bool> lobbyCheck;

            public Func<HallsProp, bool> propCheck;

            public Func<bool> waitCheck;

            public Func<HallsProp, bool> lobbyPropCheck;

            public Func<HallsProp, bool> treasuryCheck;

            public Func<HallsProp, bool> treasuryCheck2;

            internal bool PropInStartLobby(HallsProp x) {
                return run.InStartLobby(((Component)x).transform.position);
            }

            internal bool RagdollInRoom(Ragdoll r) {
                if ((UnityEngine.Object)r != (UnityEngine.Object)null) {
                    return run.InRoom(((Component)r).transform.position);
                }
                return false;
            }

            internal bool DropInRoom(ItemDrop d) {
                if ((UnityEngine.Object)d != (UnityEngine.Object)null) {
                    return run.InRoom(((Component)d).transform.position);
                }
                return false;
            }

            /// <summary>
            /// A character with no "pt.halls.node" value reads -9 and so counts as on another node,
            /// unless run.Node is itself -9.
            /// </summary>
            internal bool OnOtherNode(Character c) {
                return !(c.m_nview.GetZDO().GetInt("pt.halls.node", -9) == run.Node);
            }

            /// <summary>
            /// Caches the in-room predicate in backCheck on first call, then asks whether any Back
            /// prop of the run lies in the room.
            /// </summary>
            internal bool BackInRoom() {
                return HProps(run, PropKind.Back).Any(backCheck ?? (backCheck = (HallsProp x) => run.InRoom(((Component)x).transform.position)));
            }

            internal bool PropInRoom(HallsProp x) {
                return run.InRoom(((Component)x).transform.position);
            }

            internal bool PropInRoom2(HallsProp x) {
                return run.InRoom(((Component)x).transform.position);
            }

            /// <summary>
            /// Reads the local player without a null check, and excludes a player who is
            /// teleporting.
            /// </summary>
            internal bool PlayerInLobby() {
                Player local = Player.m_localPlayer;
                if (run.InLobby(((Component)local).transform.position) && !((Character)local).IsTeleporting()) {
                    return true;
                }
                return false;
            }

            internal bool PropInLobby(HallsProp x) {
                return run.InLobby(((Component)x).transform.position);
            }

            internal bool PropInTreasury(HallsProp x) {
                return run.InTreasury(((Component)x).transform.position);
            }

            internal bool PropInTreasury2(HallsProp x) {
                return run.InTreasury(((Component)x).transform.position);
            }
        }

        private sealed class BitsScope {
            public int gBits;

            /// <summary>
            /// Tests bit i of gBits. With gBits = 0b1010, i = 3 gives true and i = 0 gives false.
            /// </summary>
            internal bool HasBit(int i) {
                return (gBits & (1 << i)) != 0;
            }
        }

        private sealed class AnswerPairScope {
            /// <summary>
            /// a and b hold the two answers, while ra and rb mark that each answer arrived, so a
            /// false answer can be told apart from none.
            /// </summary>
            public bool a;

            public bool ra;

            public bool b;

            public bool rb;

            /// <summary>
            /// The string argument is ignored; only the flag and its arrival are kept.
            /// </summary>
            internal void OnA(bool y, string c) {
                a = y;
                ra = true;
            }

            internal bool HasA() {
                return ra;
            }

            internal void OnB(bool y, string c) {
                b = y;
                rb = true;
            }

            internal bool HasB() {
                return rb;
            }
        }

        /// <summary>
        /// Has no arrival flags, so a false value can mean either a negative answer or no answer
        /// yet.
        /// </summary>
        private sealed class ResultPairScope {
            public bool r1;

            public bool r2;

            internal void OnFirst(bool y, string a) {
                r1 = y;
            }

            internal void OnSecond(bool y, string a) {
                r2 = y;
            }
        }

        /// <summary>
        /// Keeps the answer flags from two callbacks and ignores their strings.
        /// </summary>
        private sealed class ResultScope {
            public bool a;

            public bool c2;

            internal void OnA(bool y, string b) {
                a = y;
            }

            internal void OnC2(bool y, string b) {
                c2 = y;
            }
        }

        /// <summary>
        /// run must be assigned through SetRun before IsOpenAndBuilt is polled.
        /// </summary>
        private sealed class BuiltRunScope {
            public HallMaps.HallMapRun run;

            internal void SetRun(HallMaps.HallMapRun x) {
                run = x;
            }

            /// <summary>
            /// Same open-and-built rule as NewGateScope: Door equals 2 and the grid is built.
            /// </summary>
            internal bool IsOpenAndBuilt() {
                HallMaps.HallMapRun hallMapRun = run;
                if (hallMapRun.Door == 2) {
                    return hallMapRun.gridBuilt;
                }
                return false;
            }
        }


#pragma warning restore IDE0060
    }
}
