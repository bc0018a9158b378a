using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    // Blue rune stones placed as persistent world objects. The server settles the count once per world
    // and records the finished layout in the per-world keys.
    public static class MonolithPrefab
    {
        public const string Name = "PT_RuneMonolith";
        private const float Water = 30f;
        private const float Edge = 9000f;
        private static GameObject shelf;
        private static GameObject prefab;

        private static Transform Shelf()
        {
            // The shelf is inactive, so the copied prefab under it never wakes as a live object.
            // It also survives scene loads, so the copy made once stays usable.
            if (shelf == null) { shelf = new GameObject("PT_Monolith_shelf"); shelf.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(shelf); }
            return shelf.transform;
        }

        // ----- the spawned blue rune stones themselves (the neutral world frame) ---------------

        public static readonly int ManualKey = "pt_mono_manual".GetStableHashCode();
        private static readonly ZdoSweep sweep = new ZdoSweep(Name);

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake { private static void Postfix(ZNetScene __instance) => Register(__instance); }

        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        private static class ZNetScene_CreateDestroyObjects { private static void Prefix(ZNetScene __instance) { if (prefab == null) Register(__instance); ServerTick(); } }

        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        private static class ZoneSystem_Start
        {
            private static void Postfix()
            {
                // A new world clears the retry timer and the settled flag, and stops any sweep
                // from the previous world.
                nextSettle = 0f;
                settledOnce = false;
                sweep.Cancel();
                Register(ZNetScene.instance);
                ServerTick();
            }
        }

        // Per-world save flag naming the number the current layout was built for.
        public const string PlacedKey = "pov_monolith_placed_2";

        /// <summary>
        /// For example, 12 stones at 600 m give "pov_monolith_placed_2_12_600". A change to either
        /// value makes a new key.
        /// </summary>
        public static string PlacementKey(int count, int apart) => PlacedKey + "_" + count + "_" + apart;

        // Persistent layout for the visible bottom map, rebuilt from the stones standing in the world.
        private const string LayoutKeyPrefix = "pov_monolith_layout_1_";
        // Existing worlds with the old 500 m or 250 m clearance keep that set. New worlds use 200 m.
        private const string LegacyStartClearanceKey = "pov_monolith_start_clearance_1";
        private const string StartClearance250Key = "pov_monolith_start_clearance_2";
        private const string StartClearanceKey = "pov_monolith_start_clearance_3";
        // A world that already holds a placement stamp but no clearance marker keeps its layout
        // without the start clearance, so already-seen rune stones are not reshuffled.
        private static bool StartClearanceLayout()
        {
            // With no zone system, the clearance is assumed on.
            if (ZoneSystem.instance == null) return true;
            if (WorldKeys.Has(StartClearanceKey)
                || WorldKeys.Has(StartClearance250Key)
                || WorldKeys.Has(LegacyStartClearanceKey)) return true;
            // Any placement stamp without a clearance marker means the layout came from before the
            // clearance was used.
            foreach (string key in WorldKeys.Lines())
                if (key.StartsWith(PlacedKey, StringComparison.Ordinal)) return false;
            return true;
        }

        private static float nextSettle;
        private static float nextWaitLog;
        private static string waitReason;

        // The server retries quietly until the live stones are loaded and the start location has a
        // real position. Each placement opens a short, one-shot scan for unloaded saved stones.
        public static void ServerTick()
        {
            if (sweep.Running)
            {
                // Step returns true when the scan has finished, and only then is its result
                // settled.
                if (sweep.Step()) Settle(sweep.Found);
                return;
            }
            // Settling or starting a sweep happens at most every 10 seconds. A running sweep is
            // stepped on every tick.
            if (Time.unscaledTime < nextSettle) return;
            nextSettle = Time.unscaledTime + 10f;
            // The first settle of a session, or one without ZDOMan, counts directly instead of
            // sweeping.
            if (!settledOnce || ZDOMan.instance == null) { Settle(null); return; }
            sweep.Begin();
        }

        private static bool settledOnce;

        // How long to accept there being no start location. The game places that temple with the
        // first world, and the first player must not reach it on top of a freshly placed stone.
        private const float StartGrace = 60f;
        private static float missSince = -1f;
        private static ZoneSystem missFor;
        private static bool saidCentre;

        private static void Settle(List<ZDO> swept = null)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
            // This is called before InWorld is read, so the count reflects the current world.
            Monoliths.ResetWorld();
            int want = Monoliths.InWorld;
            // A count of zero or less never places, trims or publishes anything.
            if (want <= 0) return;
            // Stamped with the distance too, so changing it re-spreads them.
            string stamp = MonolithPrefab.PlacementKey(want, Monoliths.Apart);

            if (Register(ZNetScene.instance) == null) { Waiting("префаб синего камня ещё не зарегистрирован"); return; }
            if (ZDOMan.instance == null) { Waiting("ZDOMan ещё не готов"); return; }
            if (WorldGenerator.instance == null) { Waiting("генератор мира ещё не готов"); return; }
            // The waiting message is held back through the grace period, so a first world that is
            // still building stays quiet.
            if (!TryStart(out Vector3 start)) { if (StartMissing() >= StartGrace) Waiting("стартовый храм ещё не появился в таблице локаций"); return; }
            waitReason = null;

            int live = swept != null ? Count(swept) : CountInWorld();
            // A sweep that disagrees with the wanted count is not trusted. The count is redone
            // over every saved stone, and the layout is then read from the full set.
            if (swept != null && live != want) { swept = null; live = CountInWorld(); }
            // From here on, ServerTick uses the cheaper sweep instead of settling directly.
            settledOnce = true;

            // More stones stand than wanted: the surplus that sits off the current spots is removed.
            if (live > want)
            {
                int removed = Trim(want);
                // After a trim the live count is lowered, and the layout is republished before the
                // stamp check.
                if (removed > 0) { live -= removed; PublishLayout(); }
            }

            // With a stamp for this count and distance, nothing is placed while enough stones
            // stand. Only the layout is refreshed.
            if (WorldKeys.Get(stamp, out _))
            {
                if (live >= want) { PublishLayout(swept); return; }
                // Stamped for this count but fewer actually standing: somebody cut them down, and a
                // stamp that kept them from coming back would make the setting a lie.
                // A layout from before the start clearance keeps its stamp, so its spots are drawn as before.
                if (StartClearanceLayout()) WorldKeys.Remove(stamp);
                // The warning is used only when none are standing.
                if (live == 0) Plugin.Log?.LogWarning($"[Монолит] отметка расстановки устарела: в мире {live} из {want}; достраиваю");
                else Plugin.Log?.LogInfo($"[Монолит] в мире {live} камней из {want}: недостающие ставятся на свои места");
            }

            // Worlds with no older clearance marker are recorded as using the current 200 m clearance.
            if (StartClearanceLayout()
                && !WorldKeys.Has(StartClearance250Key)
                && !WorldKeys.Has(LegacyStartClearanceKey))
            {
                WorldKeys.Set(StartClearanceKey);
            }

            // Existing stones are kept; only the missing spots get a new stone.
            Place(want, out int put, out int held);
            // Stamped only once every spot is filled, so a world left short is retried.
            if (put + held >= want) WorldKeys.Set(stamp);
            // Otherwise the missing ones are retried in five minutes.
            else nextSettle = Time.unscaledTime + 300f;
            PublishLayout();
            Plugin.Log?.LogInfo($"[Монолит] разовая расстановка: поставлено {put}, уже стояло {held}, по сиду положено {want}");
        }

        private static void Waiting(string reason)
        {
            // The same reason is logged at most once every 30 seconds. A new reason is logged at
            // once.
            if (waitReason == reason && Time.unscaledTime < nextWaitLog) return;
            waitReason = reason;
            nextWaitLog = Time.unscaledTime + 30f;
            Plugin.Log?.LogWarning($"[Монолит] расстановка ждёт: {reason}");
        }

        private static float StartMissing()
        {
            var now = ZoneSystem.instance;
            // A new ZoneSystem instance means a new world session, so the grace timer and the
            // centre notice start over.
            if (missFor != now) { missFor = now; missSince = -1f; saidCentre = false; }
            // The clock starts at the first call with the start missing. It returns seconds since
            // then; for example, 61 seconds means the 60-second grace has run out.
            if (missSince < 0f) missSince = Time.unscaledTime;
            return Time.unscaledTime - missSince;
        }

        // Where the stones keep their distance from. Normally that is the start temple; in a world
        // whose settings have nothing at all there, the centre of the world stands in for it, which
        // is the same point the game puts an arriving player at.
        private static bool TryStart(out Vector3 start)
        {
            start = Vector3.zero;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            string want = Game.instance != null && !string.IsNullOrEmpty(Game.instance.m_StartLocation)
                ? Game.instance.m_StartLocation
                : "StartTemple";
            // Finding the start clears the missing-since clock, so a later loss waits a full grace
            // again.
            if (zs.GetLocationIcon(want, out start)) { if (missFor == zs) missSince = -1f; return true; }
            // The location's name can have been rewritten, so read the actual table instances as well.
            if (zs.m_locationInstances == null) return false;
            foreach (var kv in zs.m_locationInstances.Values)
            {
                var loc = kv.m_location;
                bool match = loc != null && (loc.m_prefabName == want || (loc.m_prefab.IsValid && loc.m_prefab.Name == want));
                if (!match) continue;
                start = kv.m_position;
                if (missFor == zs) missSince = -1f;
                return true;
            }
            // Absent, or not placed yet: wait a while in case it appears (the first world is the usual
            // case). Until the grace runs out the stones simply do not settle.
            if (zs.LocationsGenerated && zs.m_locationInstances.Count > 0 && StartMissing() >= StartGrace)
            {
                // This is the world centre.
                start = Vector3.zero;
                if (!saidCentre)
                {
                    saidCentre = true;
                    Plugin.Log?.LogInfo($"[Монолит] в мире нет стартовой локации {want} (локации сгенерированы): расстановка считается от центра мира, как и точка появления игры");
                }
                return true;
            }
            return false;
        }

        public static GameObject Register(ZNetScene scene)
        {
            if (scene == null) return null;
            // Once the prefab exists, later calls only re-announce it. This matters for a fresh
            // ZNetScene in a new session.
            if (prefab != null) { Remember(scene); return prefab; }

            GameObject source = Source(scene);
            if (source == null) return null;

            // Because it is instantiated under the inactive shelf, the copy's components do not
            // start while they are being stripped below.
            prefab = UnityEngine.Object.Instantiate(source, Shelf());
            prefab.name = Name;

            // The source's own rune text and location behaviour are taken off, so each stone acts
            // only through the components added here.
            foreach (var rs in prefab.GetComponentsInChildren<RuneStone>(true)) UnityEngine.Object.DestroyImmediate(rs);
            foreach (var loc in prefab.GetComponentsInChildren<Location>(true)) UnityEngine.Object.DestroyImmediate(loc);
            // Each of these stones lowers its own little patch of ground when it is placed, which on
            // a handful of free-standing stones reads as a crevice and leaves a hole in the wall
            // whenever one is cleared. The stone stands on ordinary ground, so it asks none.
            foreach (var tm in prefab.GetComponentsInChildren<TerrainModifier>(true)) UnityEngine.Object.DestroyImmediate(tm);
            // Surface setup of the source stone, done once at registration.
            MonolithSurface.Apply(prefab);
            // Dressing beneath the stone, identical for every stone and built once at registration.
            SpirePreview.Dress(prefab);

            var znv = prefab.GetComponent<ZNetView>() ?? prefab.AddComponent<ZNetView>();
            // The stone is persistent, so it is saved with the world. Non-distant means it loads
            // with its zone like ordinary objects.
            znv.m_persistent = true;
            znv.m_distant = false;
            // This is active in itself but still hidden by the inactive shelf.
            prefab.SetActive(true);
            if (prefab.GetComponent<RuneMonolith>() == null) prefab.AddComponent<RuneMonolith>();
            if (prefab.GetComponent<MonolithRunes>() == null) prefab.AddComponent<MonolithRunes>();

            Remember(scene);
            return prefab;
        }

        private static GameObject Source(ZNetScene scene)
        {
            GameObject source = scene.GetPrefab("PT_BlueRunestone");
            // If the blue stone is missing, its prefabs are ensured once and the lookup is retried
            // before falling back to the black-forest stone.
            if (source == null) { BlueStonePrefabs.Ensure(scene); source = scene.GetPrefab("PT_BlueRunestone"); }
            if (source != null) return source;
            // The fallbacks read the zone system's tables, so without them there is no source yet,
            // and Settle keeps waiting.
            if (ZoneSystem.instance == null || ZoneSystem.instance.m_locations == null) return null;

            // The world's own black-forest runestone.
            GameObject own = scene.GetPrefab("Runestone_BlackForest");
            if (own != null) return own;

            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem != null)
                foreach (var loc in zoneSystem.m_locations)
                {
                    if (!loc.m_prefab.IsValid) continue;
                    if (loc.m_prefabName != "Runestone_BlackForest" && loc.m_prefab.Name != "Runestone_BlackForest") continue;
                    GameObject prefab = GameAssets.Keep<GameObject>(loc.m_prefab);
                    if (prefab != null) return prefab;
                }

            // Last resort: any loaded runestone object of that name.
            foreach (GameObject candidate in Resources.FindObjectsOfTypeAll<GameObject>())
                if (candidate.name == "Runestone_BlackForest" && candidate.GetComponentInChildren<RuneStone>(true) != null) return candidate;
            return null;
        }

        private static void Remember(ZNetScene scene) => Content.Prefab(prefab);

        // ----- where they stand --------------------------------------------------------------

        // Deterministic linear congruential step, uniform in [0, 1).
        private static float Rnd(ref uint state)
        {
            state = state * 1664525u + 1013904223u;
            // The top 24 bits of the state divided by 2^24 (16777216) give a value from 0 up to
            // (2^24 - 1) / 2^24, so the result never reaches 1.
            return (state >> 8) / 16777216f;
        }

        private static ZoneSystem.ZoneLocation rules;

        // The black-forest runestone rules (exterior radius, altitude, slope, distance from its own
        // kind), which the wander follows rather than inventing new ones.
        private static ZoneSystem.ZoneLocation Rules()
        {
            if (rules != null) return rules;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || zs.m_locations == null) return null;
            foreach (var z in zs.m_locations)
                if (z != null && z.m_prefabName == "Runestone_BlackForest") return rules = z;
            return null;
        }

        private static uint cachedSeed;
        private static int cachedFor = -1;
        private static int cachedApart;
        private static bool cachedClearance;
        private static float cachedBuffer;
        private static Vector3 cachedStart;
        private static Vector3[] cached;

        // Every placed location with the gap a stone must keep from it.
        private static List<KeyValuePair<Vector3, float>> Busy()
        {
            var busy = new List<KeyValuePair<Vector3, float>>();
            ZoneSystem zs = ZoneSystem.instance;
            if (zs?.m_locationInstances == null) return busy;
            foreach (var kv in zs.m_locationInstances.Values)
            {
                // Each location keeps at least 8 m, and 16 m when its definition is missing.
                float gap = kv.m_location != null ? Mathf.Max(kv.m_location.m_exteriorRadius, 8f) : 16f;
                // Trader camps get the wider configured gap.
                string prefab = kv.m_location != null ? kv.m_location.m_prefabName ?? "" : "";
                if (prefab.StartsWith("Vendor_") || prefab.StartsWith("Hildir_camp") || prefab.StartsWith("BogWitch_"))
                    gap = Mathf.Max(gap, Tunables.Of("monolith.trader.gap"));
                busy.Add(new KeyValuePair<Vector3, float>(kv.m_position, gap));
            }
            return busy;
        }

        private static uint Seed()
        { var world = ZNet.World; return (uint)((world?.m_seed ?? 0) * 747796405 + -1640531527 | 1); }

        // Candidate spots drawn from the world seed; cached until the count, seed, distance or start changes.
        public static Vector3[] Spots(int count)
        {
            uint seed = Seed();

            ZoneSystem zs = ZoneSystem.instance;
            WorldGenerator world = WorldGenerator.instance;
            if (zs == null || world == null || count <= 0) return new Vector3[0];
            if (!TryStart(out Vector3 start)) return new Vector3[0];
            // Clearance from the start: 500 m or 250 m for worlds recorded with the older markers,
            // otherwise 200 m.
            bool clearStart = StartClearanceLayout();
            // The oldest marker wins only while neither newer marker is present, and 250 m only
            // while the 200 m marker is absent. With none of the markers, the buffer is 200 m.
            float buffer = WorldKeys.Has(LegacyStartClearanceKey) && !WorldKeys.Has(StartClearance250Key) && !WorldKeys.Has(StartClearanceKey) ? 500f
                            : WorldKeys.Has(StartClearance250Key) && !WorldKeys.Has(StartClearanceKey) ? 250f
                            : 200f;

            // The spots are rebuilt whenever any input that shaped them changes: the count, seed,
            // distance, clearance mode, buffer or start. A moved start or a new clearance marker
            // therefore gives a fresh set.
            if (cached != null && cachedFor == count && cachedSeed == seed && cachedApart == Monoliths.Apart
                && cachedBuffer == buffer && cachedClearance == clearStart && cachedStart == start) return cached;

            ZoneSystem.ZoneLocation rule = Rules();
            float minA = rule != null ? rule.m_minAltitude : 1f;
            float maxA = rule != null ? rule.m_maxAltitude : 1000f;
            float delta = rule != null ? rule.m_maxTerrainDelta : 2f;
            float deltaMin = rule != null ? rule.m_minTerrainDelta : 0f;
            float reach = rule != null && rule.m_exteriorRadius > 0f ? rule.m_exteriorRadius : 8f;
            float vegMin = rule != null ? rule.m_minimumVegetation : 0f;
            float vegMax = rule != null ? rule.m_maximumVegetation : 1f;
            // The configured distance only ever adds to the rule's own minimum.
            float apart = Mathf.Max(rule != null ? rule.m_minDistanceFromSimilar : 0f, Monoliths.Apart);
            // The outer radius is capped at 9000 m.
            float span = rule != null && rule.m_maxDistance > 0f ? Mathf.Min(rule.m_maxDistance, Edge) : Edge;
            // Nothing is placed closer than 300 m to the world centre, even when the rule allows
            // less.
            float minimum = Mathf.Max(rule != null ? rule.m_minDistance : 0f, 300f);
            var busy = Busy();

            // Starting from the same seed gives the same sequence of draws, so every server run of
            // the same world and settings produces the same spots in the same order.
            uint state = seed;
            var standing = new List<Vector3>(count);
            // Each wanted stone gets 400 draws; for example, 12 stones allow 4800 tries. If the
            // rules reject too many draws, the result holds fewer spots than were asked for, and
            // callers must cope with a short array.
            int tries = 0, limit = count * 400;
            while (standing.Count < count && tries < limit)
            {
                tries++;
                float angle = Rnd(ref state) * Mathf.PI * 2f;
                // The square root spreads the draws evenly over the disc's area rather than
                // bunching them at the centre. For example, a draw of 0.25 lands at half the span,
                // and 0.81 at nine tenths of it.
                float radius = Mathf.Sqrt(Rnd(ref state)) * span;
                if (radius < minimum) continue;
                Vector3 spot = new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);

                if (clearStart && !MonolithZones.ClearsStart(spot, start, buffer)) continue;

                float h = world.GetHeight(spot.x, spot.z, out Color paint);

                // Altitude is measured above the 30 m water height, and it must be at least 1 m
                // even when the rule allows lower.
                float alt = h - Water;
                if (alt < Mathf.Max(minA, 1f) || alt > maxA) continue;
                // The paint's alpha is taken as vegetation density. Each bound applies only when
                // the rule narrows the full 0 to 1 range.
                if (vegMin > 0f && paint.a <= vegMin) continue;
                if (vegMax < 1f && paint.a >= vegMax) continue;

                spot.y = h;
                world.GetTerrainDelta(spot, reach, out float worst, out _);
                // The terrain variation across the stone's reach must lie within the rule's band.
                if (worst > delta || worst < deltaMin) continue;

                bool tight = false;
                foreach (Vector3 other in standing)
                {
                    float dx = other.x - spot.x, dz = other.z - spot.z;
                    if (dx * dx + dz * dz < apart * apart) { tight = true; break; }
                }
                if (tight) continue;

                foreach (var kv in busy)
                {
                    float dx = kv.Key.x - spot.x, dz = kv.Key.z - spot.z;
                    // The stone's own reach is added to the location's gap, so their footprints do
                    // not meet.
                    float need = kv.Value + reach;
                    if (dx * dx + dz * dz < need * need) { tight = true; break; }
                }
                if (tight) continue;

                standing.Add(spot);
            }
            cachedFor = count; cachedSeed = seed; cachedApart = Monoliths.Apart;
            cachedClearance = clearStart; cachedBuffer = buffer; cachedStart = start;
            return cached = standing.ToArray();
        }

        // Missing ones only, server side. Stones already standing are never moved to match a
        // different number.
        public static void Place(int count, out int put, out int skipped)
        {
            put = skipped = 0;
            GameObject def = Register(ZNetScene.instance);
            if (def == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            // Every candidate is checked against the live starting location; this is also an early
            // exit for a world whose temple cannot be found yet.
            if (ZoneSystem.instance == null || !TryStart(out Vector3 start)) return;
            if (StartClearanceLayout()
                && !WorldKeys.Has(LegacyStartClearanceKey)
                && !WorldKeys.Has(StartClearance250Key))
                WorldKeys.Set(StartClearanceKey);

            List<Vector3> standing = Standing();
            foreach (Vector3 spot in Spots(count))
            {
                // Occupied means within 25 m of a saved stone. Such a spot counts as already held,
                // so no second stone is put next to it.
                if (Occupied(standing, spot)) { skipped++; continue; }
                // No new stone inside the 200 m start clearance.
                if (!MonolithZones.ClearsStart(spot, start, 200f)) continue;
                Vector3 pos = spot; pos.y = Ground(pos);
                ZDO created = ZDOMan.instance.CreateNewZDO(pos, Name.GetStableHashCode());
                if (created == null) continue;
                created.Persistent = true;
                created.Type = def.GetComponent<ZNetView>().m_type;
                created.Distant = false;
                created.SetPrefab(Name.GetStableHashCode());
                // The heading comes from Unity's shared random, not from the seed. Spots are
                // reproducible, but a rebuilt stone's facing is not.
                created.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                put++;
                // The new stone is added to the list straight away, so a later spot within 25 m of
                // it is treated as held in this same pass.
                standing.Add(pos);
            }
            PublishLayout();
        }

        // Removes surplus stones that stand off the current spots, down to the wanted count.
        // Mist-owned and hand-placed stones are left alone.
        private static int Trim(int want)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null || want <= 0) return 0;
            // When no spots can be drawn, nothing is trimmed, because any stone would look off its
            // spot.
            var keep = new List<Vector3>(Spots(want));
            if (keep.Count == 0) return 0;

            List<ZDO> all = new List<ZDO>();
            int cursor = 0;
            // The iterative call returns false until it has walked every saved stone. The loop
            // repeats until the list is complete, whether those stones are loaded or not.
            while (!zdoMan.GetAllZDOsWithPrefabIterative(Name, all, ref cursor)) { }
            // Stones carrying either flag are dropped before the surplus is counted, so they are
            // neither counted nor removed.
            all.RemoveAll(z => z != null && (z.GetBool(BlightMist.OwnKey, false) || z.GetBool(ManualKey, false)));

            int surplus = 0;
            foreach (ZDO z in all)
                if (z != null && z.IsValid()) surplus++;
            // If no more valid stones stand than are wanted, this is zero or negative, and the
            // loop below stops at once.
            surplus -= want;

            int removed = 0;
            foreach (ZDO z in all)
            {
                if (removed >= surplus) break;
                // Stones on a current spot are kept even when they are surplus. The removed count
                // can therefore end below the surplus.
                if (z == null || !z.IsValid() || Occupied(keep, z.GetPosition())) continue;
                // A stone owned by another peer is skipped. Only unowned stones or stones this
                // server already owns are destroyed, after it takes ownership of the unowned ones.
                if (z.HasOwner() && !z.IsOwner()) continue;
                if (!z.HasOwner()) z.SetOwner(ZDOMan.GetSessionID());
                zdoMan.DestroyZDO(z);
                removed++;
            }
            if (removed > 0) Plugin.Log?.LogInfo($"[Монолит] лишние камни сняты: {removed}, по настройке {want}");
            return removed;
        }

        private static List<Vector3> Positions(List<ZDO> list)
        {
            var positions = new List<Vector3>(list.Count);
            foreach (ZDO z in list)
                if (z != null && z.IsValid()) positions.Add(z.GetPosition());
            return positions;
        }

        // Positions of every saved stone in the world, loaded or not.
        private static List<Vector3> Standing()
        {
            var positions = new List<Vector3>();
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null) return positions;
            List<ZDO> all = new List<ZDO>();
            int cursor = 0;
            while (!zdoMan.GetAllZDOsWithPrefabIterative(Name, all, ref cursor)) { }
            foreach (ZDO z in all)
                if (z != null && z.IsValid()) positions.Add(z.GetPosition());
            return positions;
        }

        // Records the standing stones' rounded positions as the single layout key; any other layout
        // key is removed.
        private static void PublishLayout(List<ZDO> swept = null)
        {
            ZNet net = ZNet.instance;
            ZoneSystem zs = ZoneSystem.instance;
            if (net == null || !net.IsServer() || zs == null) return;

            List<Vector3> spots = swept != null ? Positions(swept) : Standing();
            spots.Sort((a, b) =>
            {
                // Sorting by rounded x, then rounded z, gives the same string for the same set of
                // stones, so an unchanged world does not churn the layout key.
                int order = Mathf.RoundToInt(a.x).CompareTo(Mathf.RoundToInt(b.x));
                return order != 0 ? order : Mathf.RoundToInt(a.z).CompareTo(Mathf.RoundToInt(b.z));
            });
            var strings = new List<string>(spots.Count);
            foreach (Vector3 spot in spots)
                strings.Add(Mathf.RoundToInt(spot.x).ToString(CultureInfo.InvariantCulture) + ","
                            + Mathf.RoundToInt(spot.z).ToString(CultureInfo.InvariantCulture));
            // With no stones standing there is no wanted key, so every layout key is removed
            // below.
            string wanted = strings.Count > 0 ? LayoutKeyPrefix + string.Join(";", strings.ToArray()) : null;

            bool changed = false;
            // The keys are copied first because entries are removed while the copy is walked.
            foreach (string key in new List<string>(WorldKeys.Lines()))
                if (key != null && key.StartsWith(LayoutKeyPrefix, StringComparison.Ordinal) && key != wanted)
                {
                    WorldKeys.Remove(key);
                    changed = true;
                }
            if (wanted != null && !WorldKeys.Has(wanted))
            {
                WorldKeys.Set(wanted);
                changed = true;
            }
            // Listeners hear about a change only when a key was actually removed or added.
            if (changed) MonolithZones.WorldChanged();
        }

        public static bool Filled() => Monoliths.InWorld > 0 && ConfirmedSpots().Length > 0;

        // All layout keys in a stable order, for noticing a changed layout.
        public static string LayoutStamp()
        {
            if (ZoneSystem.instance == null) return "";
            var keys = new List<string>();
            foreach (string key in WorldKeys.Lines())
                if (key != null && key.StartsWith(LayoutKeyPrefix, StringComparison.Ordinal)) keys.Add(key);
            keys.Sort(StringComparer.Ordinal);
            return string.Join("|", keys.ToArray());
        }

        public static Vector3[] ConfirmedSpots()
        {
            if (ZoneSystem.instance == null) return new Vector3[0];
            var spots = new List<Vector3>();
            foreach (string key in WorldKeys.Lines())
            {
                if (key == null || !key.StartsWith(LayoutKeyPrefix, StringComparison.Ordinal)) continue;
                foreach (string item in key.Substring(LayoutKeyPrefix.Length).Split(';'))
                {
                    string[] pair = item.Split(',');
                    // Malformed pairs are skipped silently. Coordinates are read invariantly to
                    // match how PublishLayout wrote them.
                    if (pair.Length != 2 || !int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                        || !int.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int z)) continue;
                    Vector3 spot = new Vector3(x, 0f, z);
                    // Pairs within 25 m of one already read collapse into one spot, even across
                    // several layout keys.
                    if (!Occupied(spots, spot)) spots.Add(spot);
                }
            }
            return spots.ToArray();
        }

        // What the bottom map shows: the recorded layout.
        public static Vector3[] MapSpots(int count) => ConfirmedSpots();

        private static bool Occupied(List<Vector3> standing, Vector3 at)
        {
            foreach (Vector3 pos in standing)
            { float dx = pos.x - at.x, dz = pos.z - at.z; if (dx * dx + dz * dz < 625f) return true; }
            return false;
        }

        // The loaded zones' ground is used where it is loaded and above the water; elsewhere the
        // generator is sampled directly.
        private static float Ground(Vector3 at)
        {
            ZoneSystem zs = ZoneSystem.instance;
            // Loaded ground is used only above the water height. Otherwise the generator's height
            // is used, and without a generator the given y is kept.
            if (zs != null && zs.IsZoneLoaded(at) && zs.GetGroundHeight(at, out float y) && y > Water) return y;
            WorldGenerator world = WorldGenerator.instance;
            return world != null ? world.GetHeight(at.x, at.z) : at.y;
        }

        // The count comes from every saved stone in the world, not only from the loaded ones.
        public static int CountInWorld()
        {
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null) return 0;
            List<ZDO> all = new List<ZDO>();
            int cursor = 0;
            while (!zdoMan.GetAllZDOsWithPrefabIterative(Name, all, ref cursor)) { }
            return Count(all);
        }

        // Mist-owned and hand-placed stones are not counted.
        private static int Count(List<ZDO> list)
        {
            int live = 0;
            foreach (ZDO z in list)
                if (z != null && z.IsValid() && !z.GetBool(BlightMist.OwnKey, false) && !z.GetBool(ManualKey, false)) live++;
            return live;
        }

        // Where that spread actually reaches: the biomes the set covers.
        public static string Spread(int count)
        {
            WorldGenerator world = WorldGenerator.instance;
            if (world == null) return "";
            (Heightmap.Biome biome, string name)[] shown =
            {
                (Heightmap.Biome.Meadows, "луга"), (Heightmap.Biome.BlackForest, "лес"), (Heightmap.Biome.Swamp, "болото"),
                (Heightmap.Biome.Mountain, "горы"), (Heightmap.Biome.Plains, "равнины"), (Heightmap.Biome.Mistlands, "мгла"),
                (Heightmap.Biome.AshLands, "пепел"), (Heightmap.Biome.DeepNorth, "север"), (Heightmap.Biome.Ocean, "океан"),
            };
            var tally = new Dictionary<Heightmap.Biome, int>();
            foreach (Vector3 spot in Spots(count))
            {
                Heightmap.Biome biome = world.GetBiome(spot);
                // Biomes that are not in the shown list are counted but never printed.
                tally[biome] = tally.TryGetValue(biome, out int have) ? have + 1 : 1;
            }
            var text = new System.Text.StringBuilder();
            foreach ((Heightmap.Biome biome, string name) in shown)
                if (tally.TryGetValue(biome, out int howMany) && howMany > 0)
                {
                    if (text.Length > 0) text.Append(", ");
                    text.Append(name).Append(' ').Append(howMany);
                }
            return text.ToString();
        }

        public static float Nearest(Vector3 from, int count)
        {
            float best = -1f;
            foreach (Vector3 spot in Spots(count))
            {
                // Distance is measured on the ground plane. The result is -1 when there are no
                // spots.
                float d = Vector3.Distance(new Vector3(from.x, 0f, from.z), new Vector3(spot.x, 0f, spot.z));
                if (best < 0f || d < best) best = d;
            }
            return best;
        }

        // Removes the ones standing; the next setup restores them from the current spawn list.
        public static int Clear()
        {
            int removed = 0;
            ZNetScene scene = ZNetScene.instance;
            foreach (RuneMonolith mark in UnityEngine.Object.FindObjectsOfType<RuneMonolith>())
            {
                ZNetView view = mark.GetComponent<ZNetView>();
                // Ownership is claimed first, so the networked destroy goes through. Views that
                // are not valid are destroyed only locally.
                if (view != null && view.IsValid()) { view.ClaimOwnership(); scene?.Destroy(mark.gameObject); removed++; }
                else UnityEngine.Object.Destroy(mark.gameObject);
            }
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan != null)
            {
                List<ZDO> all = new List<ZDO>();
                int cursor = 0;
                while (!zdoMan.GetAllZDOsWithPrefabIterative(Name, all, ref cursor)) { }
                foreach (ZDO z in all)
                {
                    if (z == null || !z.IsValid()) continue;
                    // Destroyed straight away, whoever is recorded as its owner.
                    zdoMan.DestroyZDO(z);
                    removed++;
                }
            }
            // The layout is republished so the map drops the cleared stones.
            PublishLayout();
            return removed;
        }
    }
}
