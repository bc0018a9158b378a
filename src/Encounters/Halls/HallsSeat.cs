/*
 * Chooses where a halls entrance stands and levels the ground under it. Fit tries points on rings
 * around a site, each at 24 yaws, and scores them with Judge. Judge reads heights from one cached
 * Land grid and counts trees and rocks inside the doorway box. The lowest cost wins. Seat and
 * CheckStanding then place the pad and edge terrain modifiers, cut the growth in the doorway and
 * record the outcome under SeatKey on the gate's ZDO. The pad templates exist only after the
 * ZNetScene.Awake postfix has run, and Judge and WildAround share static scratch lists that each
 * call clears first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Halls {
    // Seats an entrance on level ground. It measures the whole site - mound, doorway,
    // corridor, ground behind - and picks the nearby spot and yaw with the least earth
    // to shift.
    public static class HallsSeat {
        public const string PadPrefabId = "PoV_HallsPad";
        public const string EdgePrefabId = "PoV_HallsPadEdge";
        /// <summary>
        /// ZDO int key for the seat outcome. Zero, the unset default, means not yet handled:
        /// CheckStanding skips any gate whose value is non-zero.
        /// </summary>
        internal const string SeatKey = "h.gseat";
        /// <summary>
        /// Seat writes Seated by default. CheckStanding writes Repaired, LeftBroken or Fine, taken
        /// from Inspect or overridden when a building stands near.
        /// </summary>
        internal const int Seated = 1;
        internal const int Repaired = 2;
        internal const int LeftBroken = 3;
        internal const int Fine = 4;

        // The model in entrance local space (z forward, 0 at the gate's centre): core
        // x -4.5..+4.5 z -7.5..2.5; the approach runs 8 m further out in front. The pads
        // are circles of 4.4 m at z -1 and -5.5, sunk 0.08 m; the edge smooths 9.5 m
        // around z -4.5 and again at the foot of the approach.
        private const float CoreHalfW = 4.5f, CoreFront = -7.5f, CoreBack = 2.5f;
        /// <summary>
        /// Judge samples one row per metre in front of the core, from CoreFront-1 down to
        /// CoreFront-8.
        /// </summary>
        private const float ApproachLen = 8f;
        /// <summary>
        /// PadAt puts every pad and edge this far below the gate's own height, whatever the ground
        /// there is.
        /// </summary>
        private const float Sink = 0.08f;
        private const float PadR = 4.4f;
        private static readonly float[] PadZ = { -1.0f, -5.5f };
        private const float EdgeZ = -4.5f, EdgeR = 9.5f, EdgePower = 2.5f;

        /// <summary>
        /// The second edge modifier's local z. PadAt places one here and Unseat looks for one here.
        /// </summary>
        private const float RampZ = -12f;

        /// <summary>
        /// Used as the ClearArea radius in KeepClear and as the building-check radius in
        /// CheckStanding.
        /// </summary>
        public const float GrowR = 14f;

        // Trees and rocks inside this box - the doorway, the corridor and its mouth - are
        // cut down when the entrance is seated.
        private const float ClearHalfW = 6.5f, ClearFront = -16f, ClearBack = 3.5f;

        // Keep clear of the other doorways.
        private const float GateGap = 60f;

        /// <summary>
        /// Templates built by Register.Postfix. While they are null, PadAt's Put skips them and
        /// places nothing.
        /// </summary>
        private static GameObject pad, edge;
        /// <summary>
        /// Inactive, DontDestroyOnLoad parent of the templates, so the template objects are not
        /// active in a scene.
        /// </summary>
        private static Transform shelf;
        /// <summary>
        /// Stable hashes of the prefabs in ZoneSystem's vegetation list, filled on the first IsWild
        /// call made while ZoneSystem exists.
        /// </summary>
        private static HashSet<int> grown;

        // ---- where it stands -------------------------------------------

        // One candidate, with the geometry judged from one sampling: the snap and the
        // earth readings under the core, the ground of the approach and behind, and the
        // growth in the way. Lower is better.
        private static Spot Judge(Land land, Vector3 origin, float yaw, float floor, List<Vector3> wild) {
            // r and its axes turn local (lx right, lz forward) into world x,z; H reads the
            // interpolated ground there.
            Quaternion r = Quaternion.Euler(0f, yaw, 0f);
            Vector3 fw = r * Vector3.forward, rt = r * Vector3.right;
            float H(float lx, float lz) => land.At(origin.x + rt.x * lx + fw.x * lz, origin.z + rt.z * lx + fw.z * lz);

            core.Clear();
            // 9 rows (z -7.5 to 2.5 by 1.25) times 7 columns (x -4.5 to 4.5 by 1.5) give 63 core
            // samples.
            for (float z = CoreFront; z <= CoreBack + 0.01f; z += 1.25f)
                for (float x = -CoreHalfW; x <= CoreHalfW + 0.01f; x += 1.5f)
                    core.Add(H(x, z));
            core.Sort();
            // With no floor given, snap is the 40th-percentile height: index round(62*0.4)=25 of
            // 63 sorted samples, below the median at index 31. Inspect passes the gate's own
            // height instead.
            float snap = float.IsNaN(floor) ? core[Mathf.RoundToInt((core.Count - 1) * 0.4f)] : floor;
            float earth = 0f, worstEarth = 0f;
            // earth sums the absolute gap between every core sample and snap; worstEarth keeps the
            // largest single gap.
            foreach (float zc in core) { float e = Mathf.Abs(zc - snap); earth += e; worstEarth = Mathf.Max(worstEarth, e); }

            // Pos keeps the candidate's x,z at the snapped height. Spread is highest minus lowest
            // core sample, and Earth is the mean gap.
            Spot s = new Spot {Pos = new Vector3(origin.x, snap, origin.z), Yaw = yaw,
                Spread = core[core.Count - 1] - core[0], Worst = worstEarth, Earth = earth / core.Count};

            // Under the approach, outside the doorway: a rise or a drop beyond what a slope
            // of that length allows, an uneven step between metres and water near the door
            // all cost; the far half of the approach counts less.
            float wl = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float front = 0f, prev = snap;
            for (int i = 1; i <= Mathf.RoundToInt(ApproachLen); i++) {
                float z = CoreFront - i;
                // Each approach row is the mean of three points 1.5 m apart across the centre
                // line.
                float zc = (H(-1.5f, z) + H(0f, z) + H(1.5f, z)) / 3f;
                float wgt = i <= 4 ? 1f : 0.5f;
                // A rise is free up to 0.33 m per metre plus 0.3. At i=3, ground 1.29 m above snap
                // costs nothing, while 2 m above costs 0.71*1.2.
                float rise = Mathf.Max(0f, zc - snap - 0.33f * i - 0.3f);
                // A drop is free up to 0.7 m per metre plus 0.4, so at i=3 up to 2.5 m below snap
                // is free.
                float drop = Mathf.Max(0f, snap - zc - 0.7f * i - 0.4f);
                // prev starts at snap, so the first row is compared against the floor itself; any
                // step over 0.8 m between rows costs.
                float shift = Mathf.Max(0f, Mathf.Abs(zc - prev) - 0.8f);
                // Rows within 0.2 m above the water level or below it add 1.5, or 0.75 on the far
                // half.
                front += (rise * 1.2f + drop * 0.8f + shift * 0.8f) * wgt + (zc < wl + 0.2f ? 1.5f * wgt : 0f);
                prev = zc;
            }
            // Either side of the approach, two metres out from the mound: a rise there is
            // charged lightly. Behind the doorway a drop is charged, a rise earns a little.
            for (int side = -1; side <= 1; side += 2) {
                // side*ClearBack puts the two samples 3.5 m either side of the centre line, at z
                // -9.5; ground more than 1.5 m above snap costs 0.4 per metre.
                float zc = H(side * ClearBack, CoreFront - 2f);
                front += Mathf.Max(0f, zc - snap - 1.5f) * 0.4f;
            }
            float chamber = 0f;
            // Three rows (z 3.5, 5.5, 7.5) by three columns (x -4, 0, 4) behind the gate. The rise
            // bonus is capped at 3 m per point, so chamber can go as low as -0.81.
            for (float z = ClearBack; z <= CoreBack + 5f + 0.1f; z += 2f)
                for (float x = -4f; x <= 4f + 0.1f; x += 4f) {
                    float zc = H(x, z);
                    chamber += Mathf.Max(0f, snap - zc - 0.8f) * 0.25f - Mathf.Clamp(zc - snap, 0f, 3f) * 0.03f;
                }
            s.Front = front;
            s.Back = chamber;

            if (wild != null) foreach (Vector3 p in wild) {
                // Each growth position is turned into local space and counted when it falls inside
                // the ClearHalfW/ClearFront/ClearBack box.
                Vector3 d = Quaternion.Inverse(r) * (p - origin);
                if (Mathf.Abs(d.x) <= ClearHalfW && d.z >= ClearFront && d.z <= ClearBack) s.Wild++;
            }
            // The last term charges a floor less than 1.5 m above water: 1 m above adds 0.5*0.8 =
            // 0.4.
            s.Cost = s.Earth + worstEarth * 0.3f + front + chamber + s.Wild * 0.3f
                   + Mathf.Max(0f, wl + 1.5f - snap) * 0.8f;
            return s;
        }

        /// <summary>
        /// Returns the cheapest Spot among rings around site. It returns null when ZoneSystem or
        /// WorldGenerator is missing, or when every candidate is blocked or flooded.
        /// </summary>
        public static Spot Fit(Vector3 site, float maxShift, Vector2s? genZone, Heightmap.Biome biome,
            float reach, Vector3? yawHint = null, Vector2s? except = null, string why = null) {
            if (ZoneSystem.instance == null || WorldGenerator.instance == null) return null;
            // Margin of 18 m: the farthest Judge sample, at the approach end (z -15.5, x ±1.5),
            // lies about 15.6 m from a candidate, and Land.At clamps anything past the grid.
            Land land = new Land(site, maxShift + 18f);
            // The trees and rocks around are counted only outside a prepared zone.
            List<Vector3> wild = genZone.HasValue ? null
                : WildAround(site, maxShift + 20f).ConvertAll(z => z.GetPosition());
            // zc is the zone centre for Allowed and the yaw bound; without a zone it is zero and
            // unused.
            Vector3 zc = genZone.HasValue ? ZoneSystem.GetZonePos(genZone.Value) : Vector3.zero;
            List<Vector3> gates = OtherGates();
            // The hint's horizontal direction is negated into a yaw, which puts local -z, the
            // approach side, along the hint. Hints shorter than 0.1 m give NaN and add no cost.
            float yh = yawHint.HasValue && new Vector2(yawHint.Value.x, yawHint.Value.z).sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(-new Vector3(yawHint.Value.x, 0f, yawHint.Value.z)).eulerAngles.y
                : float.NaN;

            Spot best = null;
            int n = 0, blocked = 0;
            // Rings every 3 m. Ring 0 is the site alone; the others have max(8, round(2πr/3))
            // points, so r=3 gives 8 and r=9 gives 19.
            for (float r = 0f; r <= maxShift + 0.01f; r += 3f) {
                int steps = r < 0.5f ? 1 : Mathf.Max(8, Mathf.RoundToInt(2f * Mathf.PI * r / 3f));
                for (int i = 0; i < steps; i++) {
                    float a = i * Mathf.PI * 2f / steps;
                    Vector3 cand = site + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    if (!Allowed(cand, genZone, zc, reach, except, gates)) { blocked++; continue; }
                    // 24 yaws, 0 to 345 in steps of 15.
                    for (float yaw = 0f; yaw < 359f; yaw += 15f) {
                        Spot s;
                        if (genZone.HasValue) {
                            // In a prepared zone, the point 4 m back along local -z must stay
                            // within 24 m of the zone centre on both axes.
                            Vector3 p = cand + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, -4f);
                            if (Mathf.Abs(p.x - zc.x) > 24f || Mathf.Abs(p.z - zc.z) > 24f) continue;
                        } else {
                            // Outside a zone, the corridor mouth at ClearFront must lie in loaded
                            // ground.
                            Vector3 p = cand + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, ClearFront);
                            if (!ZoneSystem.instance.IsZoneLoaded(p)) continue;
                        }
                        s = Judge(land, cand, yaw, float.NaN, wild);
                        n++;
                        // n counts every judged spot, even those dropped here for a floor within
                        // 0.4 m of water.
                        if (s.Pos.y < ZoneSystem.instance.m_waterLevel + 0.4f) continue;
                        s.Shift = r;
                        // Moving costs 0.05 per metre, so ring 9 adds 0.45. A yaw opposite the
                        // hint adds 0.6, and one at 90° adds 0.3.
                        s.Cost += r * 0.05f;
                        if (!float.IsNaN(yh)) s.Cost += 0.3f * (1f - Mathf.Cos(Mathf.DeltaAngle(yaw, yh) * Mathf.Deg2Rad));
                        // Strict less-than keeps the earlier of equal costs, so a smaller ring
                        // wins, and within a point a lower yaw.
                        if (best == null || s.Cost < best.Cost) best = s;
                    }
                }
            }
            Plugin.Log?.LogInfo($"[Чертоги] место входа{(why == null ? "" : " " + why)} у {site.x:0},{site.z:0}: " + (best == null ? "нет" : best.ToString()) + $"; вариантов {n}, точек отвергнуто {blocked}");
            return best;
        }

        // A candidate point stays inside the prepared zone (or in loaded ground), away from
        // locations, buildings and the other gates.
        private static bool Allowed(Vector3 o, Vector2s? genZone, Vector3 zc, float reach, Vector2s? except, List<Vector3> gates) {
            // Both axes are bounded separately, so the allowed area is a 60 m square around the
            // zone centre.
            if (genZone.HasValue && (Mathf.Abs(o.x - zc.x) > 30f || Mathf.Abs(o.z - zc.z) > 30f)) return false;
            if (!genZone.HasValue && !ZoneSystem.instance.IsZoneLoaded(o)) return false;
            if (Encounter.NearLocation(o, reach, except)) return false;
            // Any building within 20 m of the point rejects it.
            if (Encounter.Built(o, 20f)) return false;
            foreach (Vector3 g in gates)
                if (HallsRooms.Flat(g, o) < GateGap) return false;
            return true;
        }

        // The gates already raised in this world, read from the world keys.
        private static List<Vector3> OtherGates() {
            List<Vector3> list = new List<Vector3>();
            // Only keys with this prefix whose value parses as a position are returned; the rest
            // are skipped.
            foreach (string n in WorldKeys.Names("pov_hallsgate_"))
                if (Pos(n, out Vector3 p)) list.Add(p);
            return list;
        }

        /// <summary>
        /// The value must be "x_z" with invariant-culture floats; parts after the second are
        /// ignored and y is always 0.
        /// </summary>
        private static bool Pos(string key, out Vector3 p) {
            p = Vector3.zero;
            if (!WorldKeys.Get(key, out string v) || string.IsNullOrEmpty(v)) return false;
            string[] xz = v.Split('_');
            if (xz.Length < 2
                || !float.TryParse(xz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(xz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return false;
            p = new Vector3(x, 0f, z);
            return true;
        }

        // ---- the seat --------------------------------------------------

        internal static void Seat(GameObject gate, ZoneSystem.SpawnMode mode, List<GameObject> spawned, int how = Seated) {
            Transform t = gate.transform;
            float yaw = t.eulerAngles.y;
            PadAt(t.position, yaw, mode, spawned);
            int cut = ClearWild(t.position, yaw);
            ZNetView nv = gate.GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null) nv.GetZDO().Set(SeatKey, how);
            if (cut > 0) Plugin.Log?.LogInfo($"[Чертоги] вход у {t.position.x:0},{t.position.z:0}: убрано деревьев и камней на пути {cut}");
        }

        /// <summary>
        /// Puts four objects: pads at z -1 and -5.5, and edges at -4.5 and -12. All share the
        /// gate's yaw and sit at its height minus Sink.
        /// </summary>
        private static void PadAt(Vector3 at, float yaw, ZoneSystem.SpawnMode mode, List<GameObject> spawned) {
            Quaternion r = Quaternion.Euler(0f, yaw, 0f);
            void Put(GameObject pf, float lz) {
                if (pf == null) return;
                Vector3 p = at + r * new Vector3(0f, 0f, lz);
                p.y = at.y - Sink;
                // Ghost spawning needs a list to collect into; with spawned null the objects are
                // instantiated plainly, even in Ghost mode.
                bool ghost = mode == ZoneSystem.SpawnMode.Ghost && spawned != null;
                if (ghost) ZNetView.StartGhostInit();
                GameObject o = UnityEngine.Object.Instantiate(pf, p, r);
                if (ghost) { spawned.Add(o); ZNetView.FinishGhostInit(); }
            }
            foreach (float z in PadZ) Put(pad, z);
            Put(edge, EdgeZ);
            Put(edge, RampZ);
        }

        /// <summary>
        /// Caches the IsWild verdict for each prefab hash, false verdicts included.
        /// </summary>
        private static readonly Dictionary<int, bool> wildKind = new Dictionary<int, bool>();

        /// <summary>
        /// True for a known prefab that is no piece, character, item or PoV_ prefab. It must also
        /// be zone vegetation or carry a tree, rock or destructible component, and have a solid
        /// collider. An unknown hash gives false.
        /// </summary>
        internal static bool IsWild(int hash) {
            if (wildKind.TryGetValue(hash, out bool cached)) return cached;
            if (grown == null && ZoneSystem.instance != null) {
                grown = new HashSet<int>();
                foreach (ZoneSystem.ZoneVegetation v in ZoneSystem.instance.m_vegetation)
                    if (v != null && v.m_prefab != null) grown.Add(v.m_prefab.name.GetStableHashCode());
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            cached = prefab != null
                     && prefab.GetComponent<Piece>() == null
                     && prefab.GetComponent<Character>() == null
                     && prefab.GetComponent<ItemDrop>() == null
                     && !prefab.name.StartsWith("PoV_")
                     && ((grown != null && grown.Contains(hash))
                         || prefab.GetComponent<TreeLog>() != null
                         || prefab.GetComponent<TreeBase>() != null
                         || prefab.GetComponent<MineRock5>() != null
                         || prefab.GetComponent<MineRock>() != null
                         || prefab.GetComponent<Destructible>() != null)
                     && HasSolid(prefab);
            wildKind[hash] = cached;
            return cached;
        }

        private static bool HasSolid(GameObject prefab) {
            // Inactive children count too. Any collider that is not a trigger makes the prefab
            // solid.
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger) return true;
            return false;
        }

        /// <summary>
        /// Returns ZDOs of wild prefabs within radius horizontally of at. The list is empty when
        /// ZDOMan or ZNetScene is missing.
        /// </summary>
        private static List<ZDO> WildAround(Vector3 at, float radius) {
            List<ZDO> found = new List<ZDO>();
            ZDOMan zm = ZDOMan.instance;
            if (zm == null || ZNetScene.instance == null) return found;
            near.Clear();
            zm.FindSectorObjects(ZoneSystem.GetZone(at),
                new SimulationDistance(Mathf.CeilToInt(radius / 64f) + 1, 0, false), near, null);
            foreach (ZDO z in near) {
                if (z == null || !z.IsValid()) continue;
                Vector3 d = z.GetPosition() - at; d.y = 0f;
                if (d.sqrMagnitude > radius * radius) continue;
                if (!IsWild(z.GetPrefab())) continue;
                found.Add(z);
            }
            return found;
        }

        /// <summary>
        /// Destroys wild objects inside the doorway box and returns how many.
        /// </summary>
        private static int ClearWild(Vector3 at, float yaw) {
            Quaternion q = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
            int cut = 0;
            foreach (ZDO z in WildAround(at, 20f)) {
                Vector3 d = q * (z.GetPosition() - at);
                if (Mathf.Abs(d.x) > ClearHalfW || d.z < ClearFront || d.z > ClearBack) continue;
                // A loaded object is destroyed through its view after claiming ownership. An
                // unloaded ZDO is taken over for this session and destroyed directly.
                ZNetView nv = ZNetScene.instance.FindInstance(z);
                if (nv != null) {
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(nv.gameObject);
                } else {
                    if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(z);
                }
                cut++;
            }
            return cut;
        }

        // No vegetation grows within GrowR of a gate when a zone near it is built.
        internal static void KeepClear(Vector3 zoneCenter, List<ZoneSystem.ClearArea> areas) {
            // A null list is ignored.
            if (areas == null) return;
            foreach (string n in WorldKeys.Names("pov_hallsgate_")) {
                if (!Pos(n, out Vector3 p)) continue;
                // Only gates within 46 m of the zone centre on both axes clear growth for that
                // zone.
                if (Mathf.Abs(p.x - zoneCenter.x) > 46f
                    || Mathf.Abs(p.z - zoneCenter.z) > 46f) continue;
                areas.Add(new ZoneSystem.ClearArea(p, GrowR));
            }
        }

        // ---- gates already standing ------------------------------------

        // Looks over the world-placed gates not yet seated, once their ground is loaded:
        // fine ones are marked, bad ones get a pad and a cleared doorway where they stand,
        // or are left as they are when that can't help.
        internal static void CheckStanding(List<ZDO> gates) {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return;
            foreach (ZDO z in gates) {
                // Any non-zero SeatKey means the gate was already handled, so each gate is judged
                // once.
                if (z == null || !z.IsValid() || z.GetInt(SeatKey, 0) != 0) continue;
                // Only gates whose h.gsite reads as two integers are inspected.
                string site = z.GetString("h.gsite", "");
                if (!IsWorldSite(site)) continue;
                Vector3 at = z.GetPosition();
                float yaw = z.GetRotation().eulerAngles.y;
                Quaternion r = Quaternion.Euler(0f, yaw, 0f);
                // Three spots must be loaded before judging: the gate, the corridor mouth at -16
                // and 9 m behind it.
                if (!zs.IsZoneLoaded(at) || !zs.IsZoneLoaded(at + r * new Vector3(0f, 0f, ClearFront))
                    || !zs.IsZoneLoaded(at + r * new Vector3(0f, 0f, 9f))) continue;
                int how = Inspect(at, yaw, out Spot s, out string why);
                if (how == Fine) {
                    z.Set(SeatKey, Fine);
                    continue;
                }
                // A gate that could be repaired is left as is when a building stands within GrowR.
                if (how == Repaired && Encounter.Built(at, GrowR)) {
                    how = LeftBroken;
                    why += ", a building stands by it";
                }
                if (how == LeftBroken) {
                    z.Set(SeatKey, LeftBroken);
                    Plugin.Log?.LogWarning(string.Format("[Чертоги] вход {0} у {1:0}: {2} - выровнять на месте нельзя ({3}), оставлен как есть", site, at, why, s));
                    continue;
                }
                // A pad is added only when none is found at the first pad point; the doorway is
                // cleared either way.
                if (!HasPad(at, yaw)) PadAt(at, yaw, ZoneSystem.SpawnMode.Full, null);
                int cut = ClearWild(at, yaw);
                z.Set(SeatKey, Repaired);
                Plugin.Log?.LogInfo(string.Format("[Чертоги] вход {0} у {1:0}: {2} - выровнен на месте (площадка, убрано {3}), не сдвинут; {4}", site, at, why, cut, s));
            }
        }

        /// <summary>
        /// Looks through every pad ZDO in the world for one within 0.5 m of the gate's first pad
        /// point.
        /// </summary>
        private static bool HasPad(Vector3 at, float yaw) {
            Vector3 want = at + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, PadZ[0]);
            List<ZDO> pads = new List<ZDO>();
            int index = 0;
            // The iterative call is repeated until it reports that every pad ZDO has been
            // collected.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(PadPrefabId, pads, ref index)) { }
            return pads.Any(z => HallsRooms.Flat(z.GetPosition(), want) < 0.5f);
        }

        // снимает площадку убираемого входа, если на том же месте не стоит другой вход из gates
        internal static void Unseat(ZDO gate, List<ZDO> gates) {
            if (gate == null || !gate.IsValid() || ZDOMan.instance == null) return;
            Vector3 at = gate.GetPosition();
            if (gates != null && gates.Any(g => g != null && g != gate && g.IsValid() && HallsRooms.Flat(g.GetPosition(), at) < 0.5f)) return;
            Quaternion r = Quaternion.Euler(0f, gate.GetRotation().eulerAngles.y, 0f);
            // The four points PadAt uses; any pad or edge ZDO within 0.5 m of one of them is
            // dropped.
            List<Vector3> spots = PadZ.Concat(new[] { EdgeZ, RampZ }).Select(lz => at + r * new Vector3(0f, 0f, lz)).ToList();
            foreach (string id in new[] { PadPrefabId, EdgePrefabId }) {
                List<ZDO> pads = new List<ZDO>();
                int index = 0;
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(id, pads, ref index)) { }
                foreach (ZDO z in pads)
                    if (spots.Any(p => HallsRooms.Flat(z.GetPosition(), p) < 0.5f)) HallsGate.DropZdo(z);
            }
        }

        /// <summary>
        /// "12_-3" passes; "12_-3_1" and "a_b" fail.
        /// </summary>
        internal static bool IsWorldSite(string site) {
            string[] xz = site.Split('_');
            return xz.Length == 2 && int.TryParse(xz[0], out int v) && int.TryParse(xz[1], out v);
        }

        // How a standing gate fares: earth in the corridor, trees or rocks in the way, a drop
        // right in front. Fine when none; repairable in place unless the ground is too far off.
        internal static int Inspect(Vector3 at, float yaw, out Spot s, out string why) {
            Land land = new Land(at, 20f);
            List<Vector3> wild = WildAround(at, 20f).ConvertAll(z => z.GetPosition());
            // The gate's own height is the floor, so s measures earth against where the gate
            // really stands.
            s = Judge(land, at, yaw, at.y, wild);
            Quaternion r = Quaternion.Euler(0f, yaw, 0f);
            Vector3 fw = r * Vector3.forward, rt = r * Vector3.right;
            float H(float lx, float lz) => land.At(at.x + rt.x * lx + fw.x * lz, at.z + rt.z * lx + fw.z * lz);

            List<string> faults = new List<string>();
            float dirt = 0f;
            int count = 0;
            // 11 rows (z -1 to -11) times 3 columns give 33 samples; the mean earth above the
            // gate's height must stay at or below 0.7 m.
            for (float z = -1f; z >= -11.5f; z--)
                for (float x = -1.5f; x <= 1.6f; x += 1.5f) {
                    dirt += Mathf.Max(0f, H(x, z) - at.y);
                    count++;
                }
            dirt /= count;
            if (dirt > 0.7f) faults.Add(string.Format("door faces into the ground ({0:0.0} m of earth in the corridor and before it)", dirt));

            Quaternion q = Quaternion.Inverse(r);
            int blocking = 0;
            foreach (Vector3 p in wild) {
                Vector3 d = q * (p - at);
                // This box (x ±3, z -11.5..1) is narrower than the one ClearWild cuts.
                if (Mathf.Abs(d.x) <= 3f && d.z <= 1f && d.z >= -11.5f) blocking++;
            }
            if (blocking > 0) faults.Add(string.Format("{0} rock(s)/tree(s) in the corridor or right in front", blocking));

            float drop = 0f;
            // Rows at z -7.5 to -10.5 are allowed to fall 0.6 m per metre: ground 3 m lower at i=1
            // gives 2.4, which exceeds 2 and is a fault.
            for (int i = 0; i <= 3; i++)
                drop = Mathf.Max(drop, at.y - (H(-1f, CoreFront - i) + H(1f, CoreFront - i)) / 2f - 0.6f * i);
            if (drop > 2f) faults.Add(string.Format("a drop of {0:0.0} m right in front", drop));

            why = string.Join(", ", faults);
            if (faults.Count == 0) return Fine;
            // Repair in place only when no core sample is more than 5 m from the gate's height.
            return s.Worst <= 5f ? Repaired : LeftBroken;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Register {
            /// <summary>
            /// Postfix on ZNetScene.Awake. The templates are built once, on the first run, and
            /// registered through Content.Prefab on every run; any exception is logged as a
            /// warning.
            /// </summary>
            private static void Postfix() {
                try {
                    if (pad == null) {
                        if (shelf == null) {
                            GameObject on = new GameObject("PoV_HallsPad_Templates");
                            on.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(on);
                            shelf = on.transform;
                        }
                        pad = Make(PadPrefabId, m => {
                            // Pad: a round level of radius PadR, painted dirt at 0.7, with the
                            // lower sort order of the two.
                            m.m_level = true; m.m_levelRadius = PadR; m.m_square = false;
                            m.m_paintCleared = true; m.m_paintType = TerrainModifier.PaintType.Dirt;
                            m.m_paintRadius = PadR; m.m_paintStrength = 0.7f; m.m_sortOrder = 0;
                        });
                        edge = Make(EdgePrefabId, m => {
                            // Edge: a round smooth of radius EdgeR and power EdgePower, with no
                            // paint.
                            m.m_smooth = true; m.m_smoothRadius = EdgeR; m.m_smoothPower = EdgePower;
                            m.m_square = false; m.m_paintCleared = false; m.m_sortOrder = 1;
                        });
                    }
                    Content.Prefab(pad);
                    Content.Prefab(edge);
                } catch (Exception e) {
                    Plugin.Log?.LogWarning("[Чертоги] префаб площадки входа: " + e.Message);
                }
            }

            /// <summary>
            /// Builds a template under the inactive shelf, with a persistent ZNetView and a
            /// non-player TerrainModifier whose level and smooth start off. set then switches on
            /// what each kind needs.
            /// </summary>
            private static GameObject Make(string id, Action<TerrainModifier> set) {
                GameObject o = new GameObject(id);
                o.transform.SetParent(shelf, false);
                ZNetView nv = o.AddComponent<ZNetView>();
                nv.m_persistent = true;
                nv.m_type = ZDO.ObjectType.Default;
                TerrainModifier m = o.AddComponent<TerrainModifier>();
                m.m_level = false;
                m.m_smooth = false;
                m.m_playerModifiction = false;
                m.m_useTerrainCompiler = false;
                m.m_levelOffset = 0f;
                set(m);
                return o;
            }
        }

        /// <summary>
        /// Scratch lists shared by Judge (core) and WildAround (near); each call clears its list
        /// first.
        /// </summary>
        private static readonly List<float> core = new List<float>();
        private static readonly List<ZDO> near = new List<ZDO>();

        // The ground heights around a site on a square grid, read once and interpolated.
        private sealed class Land {
            private readonly float x0, z0, step;
            private readonly int n;
            private readonly float[] h;

            /// <summary>
            /// n points per side: radius 20 at step 1 gives 41. Each point uses ZoneSystem's ground
            /// height when it answers, then the generator height, then 0.
            /// </summary>
            public Land(Vector3 c, float radius, float step = 1f) {
                this.step = step;
                n = Mathf.CeilToInt(radius * 2f / step) + 1;
                x0 = c.x - radius;
                z0 = c.z - radius;
                h = new float[n * n];
                ZoneSystem zs = ZoneSystem.instance;
                WorldGenerator wg = WorldGenerator.instance;
                for (int j = 0; j < n; j++)
                    for (int i = 0; i < n; i++) {
                        float x = x0 + i * step, z = z0 + j * step;
                        h[j * n + i] = zs != null && zs.GetGroundHeight(new Vector3(x, 0f, z), out float y) ? y
                            : wg != null ? wg.GetHeight(x, z) : 0f;
                    }
            }

            public float At(float x, float z) {
                // Clamping keeps ix+1 and iz+1 inside the grid; points past the edge take the edge
                // values.
                float fx = Mathf.Clamp((x - x0) / step, 0f, n - 1.001f);
                float fz = Mathf.Clamp((z - z0) / step, 0f, n - 1.001f);
                int ix = (int)fx, iz = (int)fz;
                float tx = fx - ix, tz = fz - iz;
                float h00 = h[iz * n + ix];
                float h10 = h[iz * n + ix + 1];
                float h01 = h[(iz + 1) * n + ix];
                float h11 = h[(iz + 1) * n + ix + 1];
                // Bilinear blend of the four grid points around x,z.
                return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), tz);
            }
        }

        /// <summary>
        /// Holds one scored candidate. Shift, and the ring and yaw-hint costs in Cost, are set only
        /// by Fit.
        /// </summary>
        public sealed class Spot {
            public Vector3 Pos;
            public float Yaw;
            public float Cost;
            public float Spread;
            public float Worst;
            public float Earth;
            public float Front;
            public float Back;
            public float Shift;
            public int Wild;

            public override string ToString() {
                return string.Format(CultureInfo.InvariantCulture,
                    "{0:0.0},{1:0.0},{2:0.0} yaw {3:0} score {4:0.00} (under the entrance spread {5:0.0} m, worst {6:0.0} m, mean {7:0.00} m; approach {8:0.00}; behind {9:0.00}; shift {10:0} m; trees/rocks in the way {11})",
                    Pos.x, Pos.y, Pos.z, Yaw, Cost, Spread, Worst, Earth, Front, Back, Shift, Wild);
            }
        }
    }
}
