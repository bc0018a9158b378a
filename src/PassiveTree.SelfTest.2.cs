/*
 * Runs in-game checks as coroutines that yield waits, camera moves and screenshots, and record
 * each outcome through Ac and Line. SeatCase first spawns an older gate at a site, which may be
 * shifted onto a nearby boulder, and inspects and standing-checks it before removing it. It then
 * calls the placement rule, on a farther boulder when one exists, and verifies the seat flag, the
 * pad modifiers and the world-key record. SeatGen finds a zone not yet generated, registers a test
 * site in it, moves the player there until the game generates it, and verifies the gate that
 * appears. HmSecretBoard rolls boards directly, then drives the map window and client on two
 * temporary test gates, and restores tunables and removes the gates in a finally block.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BepInEx;
using Key = UnityEngine.InputSystem.Key;
using PassiveTree;
using PassiveTree.Loot;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using Halls = PassiveTree.Encounters.Halls;
using HallMaps = PassiveTree.Encounters.HallMaps;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // make and verify a gate entrance (HallsGate.TestPlace): an older gate is
        // spawned at the site, checked where it stands and repaired where it came out
        // wrong; then the rule places one of its own, on a farther boulder where one
        // was found, and its map record is checked.
        static System.Collections.IEnumerator SeatCase(Player p, string name, Vector3 site, Heightmap.Biome biome, bool boulder, List<GameObject> made)
        {
            Line($"  -- {name} ({biome}) at {site:F0}");
            // The player is set 20 m back along z from the site so the camera has something to
            // look at when the gate appears.
            yield return SeatGo(p, site + new Vector3(0, 0, -20));

            var z = ZoneSystem.instance;
            Vector3? ruleSite = null;
            if (boulder)
            {
                var zds = new List<ZDO>();
                // Only objects that FindSectorObjects returns for the site's zone become boulder
                // candidates; zds is reused below for the farther boulder.
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(site), new SimulationDistance(1, 0, false), zds, null);
                // A candidate must be a valid ZDO of a wild prefab whose lower-cased prefab name
                // contains "rock"; a prefab missing from ZNetScene gives an empty name and fails.
                bool Rock(ZDO o) => o != null && o.IsValid() && HallsSeat.IsWild(o.GetPrefab())
                    && (ZNetScene.instance.GetPrefab(o.GetPrefab())?.name ?? "").ToLowerInvariant().Contains("rock");
                // The nearest rock by flat distance wins, and every later step uses it.
                var rock = zds.Where((Func<ZDO, bool>)Rock).OrderBy(o => HallsRooms.Flat(o.GetPosition(), site)).FirstOrDefault();
                // site is reassigned here, so the 30 m test below measures from this first
                // boulder, not from the original site.
                if (rock != null) { site = rock.GetPosition(); Line($"    on the boulder {ZNetScene.instance.GetPrefab(rock.GetPrefab()).name} at {site:F0}"); }
                else Line("    ! no boulder near - the forest floor itself");
                // a boulder further away too, for the rule's own placement
                var worse = rock == null ? null : zds.Where(o => Rock(o) && HallsRooms.Flat(o.GetPosition(), site) > 30f).OrderBy(o => HallsRooms.Flat(o.GetPosition(), site)).FirstOrDefault();
                // ruleSite stays null when no rock lies more than 30 m flat from the first
                // boulder, and the rule then places at the same site.
                if (worse != null) { ruleSite = worse.GetPosition(); Line($"    the rule's boulder {ZNetScene.instance.GetPrefab(worse.GetPrefab()).name} at {ruleSite:F0}"); }
            }

            // The zone is taken after the site may have moved onto a boulder, so the yaw and the
            // zone record follow the boulder.
            var zone = ZoneSystem.GetZone(site);
            // If no ground height is found, the site's own y is kept.
            var pos = site; if (z.GetGroundHeight(pos, out var gh)) pos.y = gh;
            // Yaw is one of 16 steps of 22.5 degrees, and the double modulo keeps negative sums in
            // 0..15. Zone (2,-5) gives 74-55=19, 19%16=3, so 67.5 degrees. Zone (-1,0) gives
            // -37%16=-5, then 11, so 247.5.
            var oldYaw = (((zone.x * 37 + zone.y * 11) % 16 + 16) % 16) * 22.5f;

            var old = HallsGate.SpawnAt(pos, oldYaw);
            made.Add(old.gameObject);
            // The older gate is first set up under a throwaway id, not the zone's record, so its
            // screenshot and inspection happen before the zone-keyed setup.
            old.Setup(HallsDefs.ThemeOf(biome), 0, "t-old-" + name);
            yield return W(2.5f);
            yield return SeatShot(p, old.transform, name + "-old", 0f, 17f);
            var zdo = old.GetComponent<ZNetView>().GetZDO();
            var wasAt = zdo.GetPosition();
            // Inspect returns a code read as 4 fine, 2 broken but repairable, anything else broken
            // and left; it also returns detail text and a reason for the log.
            var oldCode = HallsSeat.Inspect(wasAt, oldYaw, out var oldW, out var why);
            Line($"    old placement: {(oldCode == 4 ? "fine" : (oldCode == 2 ? "broken, repairable" : "broken, left"))} - {why}; {oldW}");
            // the same gate under the zone's record, then checked where it stands
            old.Setup(HallsDefs.ThemeOf(biome), 0, (zone.x + 4000) + "_" + (zone.y + 4000));
            // CheckStanding gets only this one ZDO; it is expected to write the "h.gseat" int read
            // below.
            HallsSeat.CheckStanding(new List<ZDO> { zdo });
            // 0 means the gate was never checked; 2 is treated as the repaired case and gets a pad
            // check and a second screenshot.
            var seat = zdo.GetInt("h.gseat");
            Ac(seat != 0, $"{name}: the older entrance was checked once in place (seat {seat})");
            // The squared distance must stay under 1e-4, that is, within 0.01 units of where the
            // gate first stood.
            Ac((zdo.GetPosition() - wasAt).sqrMagnitude < 1e-4f, $"{name}: and never moved");
            if (seat == 2)
            {
                // SeatPads counts terrain modifiers at the gate position; at least 3 counts as a
                // laid pad.
                Ac(SeatPads(wasAt) >= 3, $"{name}: its pad was laid at its own height ({SeatPads(wasAt)} modifiers)");
                yield return W(3f);
                yield return SeatShot(p, old.transform, name + "-repaired", 0f, 17f);
            }

            // The older gate is removed and two seconds pass before the rule places its own,
            // possibly in the same zone.
            SeatWipe(old.gameObject);
            yield return W(2f);

            // the rule at a fresh place, for a site kind of its own
            if (ruleSite.HasValue) { site = ruleSite.Value; zone = ZoneSystem.GetZone(site); }
            // TestPlace returns the placed object and a description of the spot; a null object
            // means no spot, and the case ends after logging it.
            var placed = HallsGate.TestPlace(site, biome, zone);
            var go = placed.Item1;
            var spot = placed.Item2;
            Ac(go != null, $"{name}: the rule found a spot: {spot}");
            if (go == null) yield break;
            made.Add(go);
            // A gate placed by the rule itself must carry seat value 1, unlike the 2 of a repaired
            // older gate, plus at least 3 pad modifiers.
            Ac(go.GetComponent<ZNetView>().GetZDO().GetInt("h.gseat") == 1 && SeatPads(go.transform.position) >= 3,
                $"{name}: seated with its pad ({SeatPads(go.transform.position)} modifiers)");
            var key = HallsGate.TestKey(zone);
            // The record must begin with the rounded x and z and a trailing underscore; a gate at
            // (123.6, 40, -57.4) needs a value starting "124_-57_".
            Ac(WorldKeys.Get(key, out var word) && word.StartsWith(Mathf.RoundToInt(go.transform.position.x) + "_" + Mathf.RoundToInt(go.transform.position.z) + "_"),
                $"{name}: the map record points at the entrance itself ({word})");

            yield return W(3.5f);
            SeatMeasure(name, go);
            yield return SeatShot(p, go.transform, name + "-fitted", 0f, 17f);
            yield return SeatShot(p, go.transform, name + "-fitted-side", 11f, 13f);
            // The rule's gate, its world key and its map pin are all overwritten so the next case
            // starts without them.
            SeatWipe(go);
            WorldKeys.Set(key + " ");
            Pins.Note(Pins.Kind.Halls, key, Vector3.zero);
            yield return W(1f);
        }

        // a zone not made yet: the place is searched first, the zone is then made
        // through the game's own routine, and what came out is verified - the entrance
        // seated with its pad - and looked at up close.
        // replace: an unplaced crypt or cave site far from home; otherwise a mountain
        // zone away from home, high above the water.
        static System.Collections.IEnumerator SeatGen(Player p, Vector3 home, bool replace,
            List<GameObject> made, List<Vector2s> added)
        {
            var zs = ZoneSystem.instance;
            var wg = WorldGenerator.instance;
            // name labels every log line and screenshot of this run.
            var name = replace ? "gen-crypt" : "gen-mountain";
            Vector2s zone = default;
            var pos = Vector3.zero;
            var found = false;

            if (replace)
            {
                // Only these location prefab names qualify as crypt or cave sites.
                string[] keys = { "Crypt2", "Crypt3", "Crypt4", "TrollCave02" };
                // Instances are walked nearest to home first, so the first one passing every
                // filter is taken.
                foreach (var kv in zs.m_locationInstances.OrderBy(kv => HallsRooms.Flat(kv.Value.m_position, home)))
                {
                    var li = kv.Value;
                    // Skipped are instances already placed, zones already generated, instances
                    // with no location, and other prefabs.
                    if (li.m_placed || zs.IsZoneGenerated(kv.Key) || li.m_location == null
                        || !keys.Contains(li.m_location.m_prefabName)) continue;
                    // Sites closer than 500 m flat to home are skipped.
                    if (HallsRooms.Flat(li.m_position, home) < 500f) continue;
                    // no neighbouring zone may be made already
                    bool nb = false;
                    // The 3x3 block of zones around the site is checked, and any generated
                    // neighbour rejects it.
                    for (int nx = -1; nx <= 1; nx++) for (int ny = -1; ny <= 1; ny++)
                        if (zs.IsZoneGenerated(new Vector2s((short)(kv.Key.x + nx), (short)(kv.Key.y + ny)))) nb = true;
                    if (nb) continue;
                    zone = kv.Key; pos = li.m_position; found = true;
                    Line($"  -- {name}: {li.m_location.m_prefabName} in zone {zone.x},{zone.y} at {pos:F0}");
                    break;
                }
            }
            else
            {
                // Rings run from 600 m to under 6000 m in 64 m steps, each sampled in 48
                // directions 7.5 degrees apart; both loops stop on the first hit.
                for (var d = 600f; d < 6000f && !found; d += 64f)
                    for (var i = 0; i < 48 && !found; i++)
                    {
                        var a = i * Mathf.PI / 24f;
                        var z2 = ZoneSystem.GetZone(home + new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d));
                        var c = ZoneSystem.GetZonePos(z2);
                        // A zone that is already generated, or that already holds a location
                        // instance, is passed over.
                        if (zs.IsZoneGenerated(z2) || zs.m_locationInstances.ContainsKey(z2)) continue;
                        if (wg.GetBiome(c) != Heightmap.Biome.Mountain) continue;
                        // Heights at the zone centre and at 8 points 16 m out give the relief
                        // across a 32 m span.
                        var mn = wg.GetHeight(c.x, c.z); var mx = mn;
                        for (var j = 0; j < 8; j++)
                        {
                            var ang = j * Mathf.PI / 4f;
                            var h = wg.GetHeight(c.x + Mathf.Cos(ang) * 16f, c.z + Mathf.Sin(ang) * 16f);
                            mn = Mathf.Min(mn, h); mx = Mathf.Max(mx, h);
                        }
                        // The zone needs at least 8 m between lowest and highest sample, and its
                        // lowest sample at least 5 m above water level.
                        if (mx - mn < 8f || mn < zs.m_waterLevel + 5f) continue;
                        zone = z2; pos = c; found = true;
                        Line($"  -- {name}: zone {zone.x},{zone.y} at {pos:F0}, {mx - mn:0} m of height across 32 m");
                    }
            }
            Ac(found, $"{name}: a zone not made yet was found");
            if (!found) yield break;

            // The crypt site is registered as Black Forest and the mountain site as Mountain,
            // before the zone is generated.
            HallsGate.TestAddSite(zone, replace ? Heightmap.Biome.BlackForest : Heightmap.Biome.Mountain, replace);
            // The zone goes into the caller's list of added sites.
            added.Add(zone);
            yield return SeatGo(p, pos + new Vector3(0, 0, -28));
            // Polls every 0.5 s for at most 30 s, 60 polls, then goes on whether or not the zone
            // was made.
            for (var t = 0f; t < 30f && !zs.IsZoneGenerated(zone); t += 0.5f) yield return W(0.5f);
            Line($"    zone {zone.x},{zone.y} made: {zs.IsZoneGenerated(zone)}, loaded: {zs.IsZoneLoaded(pos)}; the player at {p.transform.position:F0}");

            yield return W(3f);
            // Of all gates in the scene, only those inside the zone or within 40 m flat of the
            // site are kept, and the nearest is taken.
            var near = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None)
                .Where(g => ZoneSystem.GetZone(g.transform.position) == zone || HallsRooms.Flat(g.transform.position, pos) < 40f)
                .OrderBy(g => HallsRooms.Flat(g.transform.position, pos)).FirstOrDefault();
            Ac(near != null, $"{name}: the zone was made with its entrance in it" + (near != null ? $" at {near.transform.position:F1}, {HallsRooms.Flat(near.transform.position, pos):0} m from the site's point" : ""));
            if (near == null) yield break;
            made.Add(near.gameObject);

            // the crypt's site is placed as part of laying the zone out
            if (replace)
            {
                // For a crypt run, the zone's location instance must now be marked placed.
                Ac(zs.m_locationInstances.TryGetValue(zone, out var cli) && cli.m_placed,
                    $"{name}: the dungeon of the zone was not made");
            }

            // seated by itself, with its pad
            Ac(near.GetComponent<ZNetView>().GetZDO().GetInt("h.gseat") == 1
                && SeatPads(near.transform.position) >= 3,
                $"{name}: seated with its pad ({SeatPads(near.transform.position)} modifiers)");

            // looked at up close, face on
            yield return SeatGo(p, near.transform.position + near.transform.rotation * new Vector3(0, 0, -20));
            // The gate is measured, then shot face on and from the side.
            SeatMeasure(name, near.gameObject);
            yield return SeatShot(p, near.transform, name, 0f, 17f);
            yield return SeatShot(p, near.transform, name + "-side", 11f, 13f);
        }

        // a unique item: marked as such, or dropped from a unique of the loot catalog
        static bool IsUniqueItem(ItemDrop.ItemData it) =>
            it != null && (UniqueGear.Is(it) ||
                it.m_dropPrefab != null && LootCatalog.Uniques.Any(u => u.Id == it.m_dropPrefab.name));

        // the ids of the secret rooms on a map, sorted
        static string Kinds(HallMaps.HallMap m) =>
            string.Join(",", m.Cells.Select(x => HallMaps.HallMapSecrets.Of(x.Room)?.Id)
                .Where((Func<string, bool>)(x => x != null)).OrderBy(x => x));

        // the secret rooms: 300 boards at chance 1, the same rooms on another board
        // seed, secret dungeons of just them, and in the book a secret room that
        // cannot be taken off, a new board that keeps them and a secret dungeon
        // that packs.
        static System.Collections.IEnumerator HmSecretBoard(Player p)
        {
            Line("  -- board");
            // Chance 1 makes every board roll secret rooms; the dungeon knob at 0 keeps these
            // boards ordinary.
            Tunables.TestSet("hmap.secret.chance", 1f);
            Tunables.TestSet("hmap.secret.more", 0.6f);
            Tunables.TestSet("hmap.secret.dungeon", 0f);

            var bad = 0; var got = 0; var same = 0;
            var kinds = new Dictionary<string, int>();
            // Levels cycle 19, 77, 181 across the 300 boards.
            for (var i = 0; i < 300; i++)
            {
                var lvl = new[] { 19, 77, 181 }[i % 3];
                var m = HallMaps.HallMapSecrets.NewBoard(1000 + i, 77 + i, lvl, out _);
                var m2 = HallMaps.HallMapSecrets.NewBoard(5000 + i, 77 + i, lvl, out _);
                foreach (var x in m.Cells)
                    if (HallMaps.HallMapSecrets.Of(x.Room) is HallMaps.HallMapSecrets.Kind k)
                    {
                        got++;
                        kinds.TryGetValue(k.Id, out var c); kinds[k.Id] = c + 1;
                        // Each secret cell must be open, not the entry, not on the bottom row, and
                        // marked Rolled.
                        if (!m.Open(x.C, x.R) || m.IsEntry(x.C, x.R) || x.R >= m.H - 1 || !k.Rolled) bad++;
                        // A null reason from WhyNotPlace means the first room could be placed over
                        // the secret cell, which counts as bad.
                        if (HallMaps.HallMapBoard.WhyNotPlace(m, x.C, x.R, HallMaps.HallMapDefs.Rooms[0]) == null) bad++;
                    }
                    else bad++;
                // A board must list between 1 and 3 cells; a cell without a secret room is already
                // counted bad by the else above.
                if (m.Cells.Count < 1 || m.Cells.Count > 3) bad++;
                if (Kinds(m) == Kinds(m2)) same++;
            }
            // got over 300 needs more than one secret room per board on average across the set.
            Ac(bad == 0 && got > 300, $"300 boards at chance 1: {got} secret rooms, all on open cells, none placeable over ({bad} bad); kinds {string.Join(AgComma, kinds.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + kv.Value))}");
            Ac(same == 300, $"the same book's dice on another board seed give the same secret rooms: {same} of 300 (New board fishes nothing)");
            Ac(!kinds.ContainsKey("rainbowmeadow"), "the Rainbow Meadow is never rolled: only its portal leads there");

            // the dungeon of just them
            Tunables.TestSet("hmap.secret.dungeon", 1f);
            // any keeps the first dungeon's shape as a sample for the summary line.
            var bad2 = 0; var any = "";
            foreach (var lvl in new[] { 19, 97, 246 })
                for (var i = 0; i < 20; i++)
                {
                    var m = HallMaps.HallMapSecrets.NewBoard(300 + i, 900 + i, lvl, out _);
                    // Biome and level are set before Validate and Verify read the board.
                    m.Biome = Halls.Theme.Forest; m.Level = lvl;
                    var ok = HallMaps.HallMapBoard.Validate(m);
                    var issues = HallMaps.HallMapPlan.Of(m).Verify();
                    // A secret dungeon must be flagged Secret, hold 2 up to the rounded knob of
                    // rooms, all secret, exactly one throne, no boss, and pass Validate with no
                    // Verify issues. A boss room placed at BossC on the last row must also be
                    // refused. Only the first three failures are logged.
                    if (!(m.Secret && m.Cells.Count >= 2 && m.Cells.Count <= Mathf.RoundToInt(HallMaps.HallMapKnobs.K("hmap.secret.dungeon-rooms"))
                        && m.Cells.All(x => HallMaps.HallMapSecrets.Is(x.Room))
                        && m.Cells.Count(x => HallMaps.HallMapSecrets.Of(x.Room).Id == "throne") == 1
                        && !m.HasBoss && ok.Ok && issues.Count == 0)
                        || HallMaps.HallMapBoard.WhyNotPlace(m, m.BossC, m.H - 1, HallMaps.HallMapDefs.Rooms.First(r => r.Type == HallMaps.RoomType.BossRoom)) == null)
                    { bad2++; if (bad2 < 4) Line($"    bad secret dungeon lvl {lvl}: {m.W}x{m.H} {m.Cells.Count} rooms [{Kinds(m)}] check «{ok.Why}» verify «{string.Join("; ", issues)}»"); }
                    if (any.Length == 0) any = $"{m.W}x{m.H}, {m.Cells.Count} rooms [{Kinds(m)}]";
                }
            Ac(bad2 == 0, $"60 secret dungeons at levels 19/97/246: at most {HallMaps.HallMapKnobs.K("hmap.secret.dungeon-rooms")} rooms, all secret, one Nameless Throne, no top boss, pack as they are, nothing placeable (e.g. {any})");
            // The dungeon knob goes back to 0 before the book part, which sets it again.
            Tunables.TestSet("hmap.secret.dungeon", 0f);

            // the book: a new board and a pack, through the client as the book
            // does them, on two test gates of their own
            {
                const string cat = "hmsecret";
                // Range with ints excludes the maximum, so the suffix is 10000..99998 and gate
                // names differ between runs.
                var v = UnityEngine.Random.Range(10000, 99999);
                var g = cat + v; var gs = g + "-s";
                // Both gates are marked found and set at the player, with different levels and
                // themes; the second is used for the secret dungeon.
                HallMaps.HallMapServer.TestGates[g] = new HallMaps.HallMapServer.GateInfo { Found = true, Level = 97, Biome = Halls.Theme.Plains, Pos = p.transform.position };
                HallMaps.HallMapServer.TestGates[gs] = new HallMaps.HallMapServer.GateInfo { Found = true, Level = 181, Biome = Halls.Theme.Mist, Pos = p.transform.position };
                // NoSave stays on until the finally block turns it off.
                HallMaps.HallMapClient.NoSave = true;
                try
                {
                HallMaps.HallMapWindow.Open(g);
                // Until waits at most 6 s, so a session that never opens is caught at the next
                // line.
                yield return Until(() => HallMaps.HallMapWindow.Session != null, 6f);
                yield return W(0.8f);
                var s = HallMaps.HallMapWindow.Session;
                // yield break inside the try still runs the finally block, which removes the test
                // gates.
                if (s == null) { Ac(false, "no session"); yield break; }
                var sec = s.Board.Cells.Where(x => HallMaps.HallMapSecrets.Is(x.Room)).ToList();
                Ac(sec.Count > 0, "the new board holds secret rooms: [" + Kinds(s.Board) + "]");
                yield return Shot("secret-board", 0.6f);
                if (sec.Count > 0)
                {
                    var done = false; var okTake = true; var why = "";
                    // Taking the first secret cell uses the session's current version; the
                    // callback records the result and the reason.
                    HallMaps.HallMapClient.Act(g, HallMaps.HallMapServer.Op.Take, s.Version, sec[0].C, sec[0].R,
                        (ok, w) => { okTake = ok; why = w; done = true; });
                    yield return Until(() => done, 6f);
                    // The take must be refused and the cell must still hold the same room.
                    Ac(!okTake && HallMaps.HallMapWindow.Session.Board.RoomAt(sec[0].C, sec[0].R) == sec[0].Room,
                        "a secret room cannot be taken off: «" + why + "»");
                }
                var before = Kinds(HallMaps.HallMapWindow.Session.Board);
                // Made is read before New board so an unchanged dice count can be checked.
                var made0 = HallMaps.HallMapWindow.Session.Made;
                var nd = false;
                HallMaps.HallMapClient.Act(g, HallMaps.HallMapServer.Op.NewBoard, HallMaps.HallMapWindow.Session.Version, 0, 0, (_, _) => nd = true);
                yield return Until(() => nd, 6f);
                yield return W(0.5f);
                var bs = HallMaps.HallMapWindow.Session;
                // New board must keep Made and the sorted secret ids, and owe no secret room back.
                Ac(bs.Made == made0 && Kinds(bs.Board) == before && !bs.Owing.Any(o => HallMaps.HallMapSecrets.Is(o.Room)),
                    "New board: the same secret rooms [" + Kinds(bs.Board) + "] (was [" + before + "]), none owed back as an item");
                HallMaps.HallMapWindow.Close();
                yield return W(0.4f);

                // a secret dungeon in the book (hmap.secret.dungeon), packed as it is
                Tunables.TestSet("hmap.secret.dungeon", 1f);
                HallMaps.HallMapWindow.Open(gs);
                // Waiting on the gate name as well keeps a lingering session of the first gate
                // from passing the wait.
                yield return Until(() => HallMaps.HallMapWindow.Session != null && HallMaps.HallMapWindow.Session.Gate == gs, 6f);
                yield return W(0.8f);
                var sd = HallMaps.HallMapWindow.Session;
                Ac(sd != null && sd.Board.Secret && HallMaps.HallMapBoard.Validate(sd.Board).Ok,
                    $"a secret dungeon in the book: {sd?.Board.Cells.Count} rooms [{(sd != null ? Kinds(sd.Board) : "")}], ready to pack «{(sd != null ? HallMaps.HallMapBoard.Validate(sd.Board).Why : "")}»");
                yield return Shot("secret-dungeon-board", 0.6f);
                if (sd != null)
                {
                    var pk = false; var pkOk = false;
                    // Pack uses the secret board's version and keeps only the success flag.
                    HallMaps.HallMapClient.Act(gs, HallMaps.HallMapServer.Op.Pack, sd.Version, 0, 0, (ok, w) => { pkOk = ok; pk = true; });
                    yield return Until(() => pk, 6f);
                    yield return W(0.5f);
                    var ms = HallMaps.HallMapWindow.Session;
                    // Packing must succeed into a secret map with the same room count, and Made
                    // must then be exactly 1.
                    Ac(pkOk && ms.Map != null && ms.Map.Secret && ms.Map.Cells.Count == sd.Board.Cells.Count && ms.Made == 1,
                        $"it packs as it is: map {ms.Map?.Cells.Count} rooms, secret {ms.Map?.Secret}, the book's dice moved ({ms.Made})");
                    yield return Shot("secret-dungeon-map", 0.5f);
                }
                }
                finally
                {
                    // The knob, window, save flag, server record, test gates and client sessions
                    // are all restored for both gates, whichever way the block was left.
                    Tunables.TestSet("hmap.secret.dungeon", 0f);
                    HallMaps.HallMapWindow.Close();
                    HallMaps.HallMapClient.NoSave = false;
                    foreach (var gg in new[] { g, gs })
                    {
                        HallMaps.HallMapServer.Forget(gg, Player.m_localPlayer.GetPlayerID());
                        HallMaps.HallMapServer.TestGates.Remove(gg);
                        HallMaps.HallMapClient.Sessions.Remove(gg);
                    }
                }
            }
        }
    }
}
