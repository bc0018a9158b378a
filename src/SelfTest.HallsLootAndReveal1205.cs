/*
 * Self-test coroutines for the Halls feature, each run as one step that yields to waits, teleports
 * and camera shots. Every step starts the error log with ErrStart, sets acBad to zero, records
 * checks through Ac and ends with one summary line that reads acBad as the count of failed checks.
 * HallsLootStep and HallsSeatStep print that line in a finally block, so it still appears when the
 * step ends early. The loot step toggles the Halls test mode with HTests and undoes it in the same
 * finally. The seat helpers find terrain by sampling the world generator, teleport there, measure
 * a built gate and remove gates and pads by ZDO, loaded or not.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree;

public static partial class SelfTest
{
    private static System.Collections.IEnumerator HallsLootStep(Player p)
    {
        ErrStart();
        // acBad is zeroed here so the summary at the end counts only this step's failed checks.
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        HPurgeMine(p);
        HTests(true);
        // Declared outside the try so the finally block can remove the tombstone even when the
        // step stops early.
        GameObject tomb = null;
        try
        {
            HallsGate gate = HGate(p, 30);
            yield return W(1f);
            yield return HEnter(Player.m_localPlayer, gate, false);
            // The local player is read again after entering, and later checks read
            // Player.m_localPlayer afresh rather than relying on p.
            p = Player.m_localPlayer;
            HallsRun run = HallsRun.Mine;
            if (run == null)
            {
                Ac(false, "no run");
                // The yield break still runs the finally block, so test mode is turned off and the
                // summary is printed. The return-to-arena code after the finally is skipped.
                yield break;
            }

            run.TestStage(HRoute(1, Trial.Watch, Trial.Seals), 0, p.GetPlayerID(), p.GetPlayerName());
            yield return HIntoRoom(run, 25f);
            p = Player.m_localPlayer;
            yield return W(1f);

            Vector3 lobby = run.LobbySpawn;
            Vector3 here = p.transform.position;

            // Forgotten loot: in the room the player stands in (kept), in the lobby and under the run's slot
            // (taken out).
            for (int i = 0; i < 3; i++)
                HDrop("Wood", here + new Vector3(0.6f + 0.4f * i, 0.3f, 0.6f));
            // Three stones go in a row one metre apart, at x offsets 1, 2 and 3 and z offset 1.5
            // from the lobby spawn. All of them fall inside the 8 m lobby count below.
            for (int i = 0; i < 3; i++)
                HDrop("Stone", lobby + new Vector3(1f + i, 0f, 1.5f));
            // Dropped 30 m below the run's root, the same point the roomGone count looks at.
            HDrop("Resin", run.Root + Vector3.down * 30f);

            // A tombstone is someone's money: never counted, never removed.
            GameObject tombPrefab = ZNetScene.instance.GetPrefab("Player_tombstone");
            if (tombPrefab != null)
            {
                tomb = UnityEngine.Object.Instantiate(tombPrefab, lobby + new Vector3(-2f, 0.3f, 2f),
                    Quaternion.identity);
                tomb.GetComponent<Container>()?.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 5);
            }

            yield return W(1f); // let the drops come to rest before anyone measures
            // The three wood drops sit between 0.6 and 1.4 m from here, so a 6 m radius covers
            // them. The later count uses 8 m around wherever the player now stands.
            int roomBefore = HItemsNear(here, 6f);
            yield return W(8f);

            int roomAfter = HItemsNear(Player.m_localPlayer.transform.position, 8f);
            int roomGone = HItemsNear(run.Root + Vector3.down * 30f, 5f);
            // Passes only if at least three items are found both before and after the eight-second
            // wait.
            Ac(roomBefore >= 3 && roomAfter >= 3, $"loot in the room I stand in is kept: {roomBefore} -> {roomAfter}");
            Ac(roomGone == 0, $"loot fallen below the slot removed ({roomGone} left)");
            // The Keeper's hall: nobody can stand there, so a hoard set down inside is lost for good.
            int lobbyLeft = 0;
            var lobbyZdos = new System.Collections.Generic.List<ZDO>();
            // Counts ZDOs in the lobby's zone and its neighbours instead of loaded objects, so an
            // item gone from the world data counts as removed even if nothing was instantiated.
            // Only ZDOs within 8 m whose prefab carries an ItemDrop are counted.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(lobby), new SimulationDistance(1, 0, false), lobbyZdos, null);
            lobbyLeft = lobbyZdos.Count(o => Vector3.Distance(o.GetPosition(), lobby) < 8f
                && ZNetScene.instance.GetPrefab(o.GetPrefab())?.GetComponent<ItemDrop>() != null);
            Ac(lobbyLeft == 0, $"loot in the Keeper's hall nobody stands in removed ({lobbyLeft} left)");

            // Once the player has gone back out, nobody stands in the room any more.
            HallsProp back = HProps(run, PropKind.Back).FirstOrDefault(x => run.InRoom(x.transform.position));
            if (back != null)
                back.Interact(Player.m_localPlayer, false, false);
            yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position) && !Player.m_localPlayer.IsTeleporting(), 25f);
            yield return W(8f);
            int roomHand = 0;
            var roomHandZdos = new System.Collections.Generic.List<ZDO>();
            // The same ZDO count as for the lobby, now around the room point. After the player has
            // left, this count must reach zero, where the earlier count expected the loot to stay.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(here), new SimulationDistance(1, 0, false), roomHandZdos, null);
            roomHand = roomHandZdos.Count(o => Vector3.Distance(o.GetPosition(), here) < 8f
                && ZNetScene.instance.GetPrefab(o.GetPrefab())?.GetComponent<ItemDrop>() != null);
            Ac(roomHand == 0, $"the room's loot removed once nobody stands in it ({roomHand} left)");

            ZNetView tv = tomb != null ? tomb.GetComponent<ZNetView>() : null;
            // Passes only while the tombstone object and its ZNetView still exist and the view is
            // valid.
            Ac(tomb != null && tv != null && tv.IsValid(), "the tombstone in the hall is kept");
            Line($"  swept so far: {HallsSweep.ItemsRemoved} item(s), {HallsSweep.RunsRemoved} run(s), {HallsSweep.MobsRemoved} creature(s)");
        }
        finally
        {
            if (tomb != null)
            {
                // The tombstone is removed through HallsSweep.Remove, and only while its view is
                // still valid.
                ZNetView tv = tomb.GetComponent<ZNetView>();
                if (tv != null && tv.IsValid())
                    HallsSweep.Remove(tv.GetZDO());
            }

            HTests(false);
            HCleanup();
            // acBad of zero prints OK, otherwise the number of failed checks. ErrStop closes the
            // error log opened by ErrStart.
            Line($"  hallsloot: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
        }

        Player q = Player.m_localPlayer;
        // Reached only when the try block finished normally.
        if (q != null && q.transform.position.y > 3000f)
            yield return ToArena(q);
    }

    // The first Halls' map mark: moved from an old place, set when missing, shown by the Elder's vegvisir and by
    // each boss kill that has Halls of its own.
    private static System.Collections.IEnumerator HallsReveal1205Step(Player p)
    {
        ErrStart();
        acBad = 0;
        yield return ToArena(p);
        Vector3 at = p.transform.position;
        List<HallsGate.EntranceSite> sites = HallsGate.KnownSites();
        HallsGate.EntranceSite first = HallsVegvisir.First();
        Line($"  sites: {sites.Count}; first Halls: {first?.Key} at {first?.Pos} (exact {first?.Exact})");
        Ac(first != null, "the world knows its first Halls (the Black Forest's entrance nearest the start)");
        if (first == null)
        {
            // This step has no finally, so the early exit prints its own summary.
            Line($"  hallsreveal1205: {acBad} problem(s); errors: {ErrStop()}");
            yield break;
        }

        // Read before any pins are touched. The old-place check below is enforced only when the
        // world key pov_hallsplace holds "1".
        bool placeDone = WorldKeys.Get("pov_hallsplace", out string placed) && placed == "1";
        ClearHallsPins();
        // A fake old position 700 m along x and 300 m along z from the entrance, far outside the
        // 100 m radius used to look for leftovers.
        Vector3 old = first.Pos + new Vector3(700f, 0f, 300f);
        Pins.Note(Pins.Kind.Halls, first.Key, old, 1e9f, "old", false, false, Pins.Overlay.None, false);
        // A second mark under a made-up gate key at the old place gives the tidy-up two stale
        // marks to handle.
        Pins.Note(Pins.Kind.Halls, "pov_hallsgate_9997_9997", old + new Vector3(40f, 0f, 0f), 1e9f, "old", false, false,
            Pins.Overlay.None, false);
        HallsGate.TestTidyPins(p);
        yield return W(3f);
        // A negative offset means no mark. The checks require 0 to 1 m, the same limit used for
        // every mark below.
        float off = HallsPinOff(first.Key, first.Pos);
        // True if any Halls mark still lies within 100 m on the ground plane of the old position.
        bool leftOld = Pins.Ids(Pins.Kind.Halls).Any(id => Pins.Where(id, out Vector3 g) && Utils.DistanceXZ(g, old) < 100f);
        Ac(off >= 0f && off < 1f, $"older world: the first Halls' mark stands at the entrance now ({off:0.0} m off)");
        Ac(!placeDone || !leftOld, $"no mark left at the old place (the world moved onto the rule: {placeDone}; marks there: {leftOld})");

        // With every mark gone and a three-second wait, the first Halls must reappear without any
        // reading.
        ClearHallsPins();
        yield return W(3f);
        off = HallsPinOff(first.Key, first.Pos);
        Ac(off >= 0f && off < 1f, $"no mark at all: the first Halls are on the map by the next look ({off:0.0} m off)");

        List<HallsGate.EntranceSite> forestSites = sites.Where(s => s.Biome == Heightmap.Biome.BlackForest).ToList();
        HallsGate.EntranceSite reveal = HallsVegvisir.Reveal("GDKing", at);
        // Read twice in a row. Both readings must return a site, and the second must be one of the
        // Black Forest sites.
        HallsGate.EntranceSite r2 = HallsVegvisir.Reveal("GDKing", at);
        Ac(reveal != null && r2 != null && forestSites.Any(s => s.Key == r2.Key),
            "the Elder's vegvisir shows its Halls on every reading (" + reveal?.Key + ", again " + r2?.Key + ")");

        // Puts the first Halls' mark back at the old place so the reading must move it to the
        // entrance.
        Pins.Note(Pins.Kind.Halls, first.Key, old, 1e9f, "old", false, false, Pins.Overlay.None, true);
        HallsGate.EntranceSite again = HallsVegvisir.Reveal("GDKing", at);
        off = again != null ? HallsPinOff(again.Key, again.Pos) : -1f;
        Ac(again != null && off >= 0f && off < 1f,
            $"read again with the mark at an old place: the mark goes to the entrance ({off:0.0} m off)");

        // A real Vegvisir on a new object 2 m in front of the player exercises the game's own
        // Interact path. Its m_showMap is set to false.
        GameObject go = new GameObject("PT_TestVegvisir_GDKing");
        go.transform.position = at + p.transform.forward * 2f;
        Vegvisir vegvisir = go.AddComponent<Vegvisir>();
        vegvisir.m_locations.Add(new Vegvisir.VegvisrLocation
        {
            m_locationName = "GDKing",
            m_pinName = "$enemy_gdking",
            m_pinType = Minimap.PinType.Boss,
            m_showMap = false
        });
        Pins.Note(Pins.Kind.Halls, first.Key, old, 1e9f, "old", false, false, Pins.Overlay.None, true);
        // Used twice; both calls must report success, and the mark must sit at the first Halls'
        // entrance after half a second.
        bool used = vegvisir.Interact(p, false, false);
        bool used2 = vegvisir.Interact(p, false, false);
        yield return W(0.5f);
        off = HallsPinOff(first.Key, first.Pos);
        Ac(used && used2 && off >= 0f && off < 1f,
            $"the real path, read twice (Vegvisir.Interact): used {used}/{used2}, the mark at the entrance ({off:0.0} m off)");
        // Removed straight after its check. A failed check does not throw, so this line is always
        // reached.
        UnityEngine.Object.Destroy(go);

        // Each boss kill marks the nearest Halls of the biome that follows it.
        var kills = new (string key, Heightmap.Biome biome)[]
        {
            ("defeated_eikthyr", sites.Any(s => s.Biome == Heightmap.Biome.Meadows)
                ? Heightmap.Biome.Meadows
                : Heightmap.Biome.BlackForest),
            ("defeated_gdking", Heightmap.Biome.BlackForest),
            ("defeated_bonemass", Heightmap.Biome.Swamp),
            ("defeated_dragon", Heightmap.Biome.Mountain),
            ("defeated_goblinking", Heightmap.Biome.Plains),
            ("defeated_queen", Heightmap.Biome.Mistlands),
            ("defeated_fader", Heightmap.Biome.AshLands),
            (BossPhases.FinalKey("defeated_frozenking"), Heightmap.Biome.DeepNorth),
        };
        // Each kill starts from an empty set of marks. The expected site is the nearest site of
        // the kill's biome by ground-plane distance from the arena point. Eikthyr expects Meadows
        // only when the world has a Meadows site, otherwise Black Forest.
        foreach ((string key, Heightmap.Biome biome) in kills)
        {
            ClearHallsPins();
            HallsGate.EntranceSite site = sites.Where(s => s.Biome == biome)
                .OrderBy(s => Utils.DistanceXZ(s.Pos, at)).FirstOrDefault();
            // The Elder's kill goes through the boss reward code instead of RevealKill, so that
            // path is tested too.
            if (key == "defeated_gdking")
                ProgressAwards.TestBossReward(key, at);
            else
                HallsVegvisir.RevealKill(key, at);
            float siteOff = site != null ? HallsPinOff(site.Key, site.Pos) : -1f;
            // When the world has no site of that biome, the check passes only if no Halls mark
            // exists at all.
            Ac(site == null ? Pins.Ids(Pins.Kind.Halls).Count == 0 : siteOff >= 0f && siteOff < 1f,
                $"{key} -> {biome} Halls {(site != null ? site.Key + " marked (" + siteOff.ToString("0.0") + " m off)" : "(none in this world)")}{(key == "defeated_gdking" ? " - through the boss reward" : "")}");
        }

        ClearHallsPins();
        // Both calls must return null and leave no Halls mark behind.
        Ac(HallsVegvisir.RevealKill("defeated_mistmother", at) == null
            && HallsVegvisir.RevealKill("defeated_rungard", at) == null
            && Pins.Ids(Pins.Kind.Halls).Count == 0,
            "bosses without Halls of their own (the Mist Mother, Rungard) show none");
        ClearHallsPins();
        yield return W(3f);
        Line($"  hallsreveal1205: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
    }

    /// <summary>
    /// Searches rings from 300 m up to 5940 m in 60 m steps, with 36 angles 10 degrees apart: 95
    /// rings, or 3420 points at most. The first match is returned, so the nearest ring wins, and
    /// null means no point qualified.
    /// </summary>
    private static System.Nullable<Vector3> SeatFind(Vector3 near, Heightmap.Biome biome, float lo, float hi)
    {
        WorldGenerator wg = WorldGenerator.instance;
        float water = ZoneSystem.instance.m_waterLevel;
        for (float r = 300f; r < 6000f; r += 60f)
        {
            for (int ang = 0; ang < 36; ang++)
            {
                // For example, ang 9 gives a = π/2, a point r metres along +z from near.
                float a = ang * Mathf.PI / 18f;
                float x = near.x + Mathf.Cos(a) * r;
                float z = near.z + Mathf.Sin(a) * r;
                if (wg.GetBiome(x, z) != biome)
                    continue;
                float ground = wg.GetHeight(x, z);
                // Ground must stand at least 4 m above the water level.
                if (ground < water + 4f)
                    continue;
                // A forest spot must stand in the woods and not too high above the water.
                if (biome == Heightmap.Biome.BlackForest && (ground > water + 40f
                    || !WorldGenerator.InForest(new Vector3(x, ground, z))))
                    continue;
                // Relief is the spread between the highest and lowest of the centre and eight
                // points 8 m around it, 45 degrees apart. Heights of 100, 97 and 104 give 7 m,
                // which fits the hillside band but not the mountain band.
                float rmin = ground, rmax = ground;
                for (int k = 0; k < 8; k++)
                {
                    float b = k * Mathf.PI / 4f;
                    float h = wg.GetHeight(x + Mathf.Cos(b) * 8f, z + Mathf.Sin(b) * 8f);
                    rmin = Mathf.Min(rmin, h);
                    rmax = Mathf.Max(rmax, h);
                }
                // The lowest sample must also clear the water by 2 m, and no location may lie
                // within 30 m.
                if (rmax - rmin >= lo && rmax - rmin <= hi && rmin > water + 2f
                    && !Encounter.NearLocation(new Vector3(x, ground, z), 30f))
                    return new Vector3(x, ground, z);
            }
        }

        return null;
    }

    private static System.Collections.IEnumerator SeatGo(Player p, Vector3 at)
    {
        // Uses the loaded ground height when the zone provides one, otherwise the generator's
        // height, then lands the player 2 m above it.
        at.y = ZoneSystem.instance.GetGroundHeight(at, out float h) ? h : WorldGenerator.instance.GetHeight(at.x, at.z);
        p.TeleportTo(at + Vector3.up * 2f, p.transform.rotation, true);
        yield return W(1f);
        // Polls every 0.25 s, up to 240 times, while the player is still teleporting or the zone
        // is not loaded. The five-second wait after it lets the area settle.
        for (float t = 0f; t < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(at)); t += 0.25f)
            yield return W(0.25f);
        yield return W(5f);
    }

    private static System.Collections.IEnumerator SeatShot(Player p, Transform gate, string name,
        float side = 0f, float back = 17f)
    {
        Quaternion gr = gate.rotation;
        // Both points use the gate's rotation, so the camera looks along the gate's own axis. The
        // eye point is 2 m up and 2 m along the gate's local -z.
        Vector3 eye = gate.position + Vector3.up * 2f + gr * new Vector3(0f, 0f, -2f);
        Vector3 cam = gate.position + gr * new Vector3(side, 0f, -back);
        float g = ZoneSystem.instance.GetGroundHeight(cam);
        // The camera stands at least 5 m above the gate and 3 m above the ground under it. With
        // the gate at 50 and the ground at 52, both give 55.
        cam.y = Mathf.Max(gate.position.y + 5f, g + 3f);
        yield return FcCam(cam, eye, "seat-" + name, 0.8f);
    }

    // Every instance of a prefab the world knows.
    private static List<ZDO> SeatZdos(string prefab)
    {
        var zs = new List<ZDO>();
        int cursor = 0;
        // The empty body is intended. Each call adds a batch to zs and moves the cursor, and the
        // loop ends when the call returns true.
        do
        {
        } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zs, ref cursor));

        return zs;
    }

    private static int SeatPads(Vector3 at)
    {
        int n = 0;
        foreach (string prefab in new[] { "PoV_HallsPad", "PoV_HallsPadEdge" })
            n += SeatZdos(prefab).Count(z => HallsRooms.Flat(z.GetPosition(), at) < 14f);
        return n;
    }
}
