/*
 * Test helpers for the map checks, all on one partial class. FreeCamera and DoorSeen work as a
 * pair: the first picks a camera spot that sees the door, and the second checks a frame taken from
 * there, writing the frame's size and pixels into the class's fields before sampling. HmPurgeMine
 * and HmCleanup find map records by owner or by test map, take ownership of each, and destroy it.
 * HmLaunch, HmRecords and HmRandom run a launch, count records per map and build random layouts
 * for it.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>These notes sit in the corner of the screen and in the middle of it, the one the
    /// arrival moment is held with.</summary>
    private static void ShowMessages(bool on)
    {
        MessageHud hud = MessageHud.instance;
        if (hud == null) return;
        if (hud.m_messageText != null) hud.m_messageText.gameObject.SetActive(on);
        if (hud.m_messageCenterText != null) hud.m_messageCenterText.gameObject.SetActive(on);
        // The stinger is only ever switched off here; showing messages again leaves it as it is.
        if (hud.m_biomeFoundStinger != null && !on) hud.m_biomeFoundStinger.SetActive(false);
    }

    /// <summary>
    /// The position the camera should stand in: around the point it looks at, nudged up where the ground
    /// is in the way, out of the geometry, and still in line of sight of the door. The search may also
    /// move it out a little and sideways, and says in <paramref name="why"/> which position it settled on.
    /// </summary>
    private static Vector3? FreeCamera(Transform gate, BoxCollider own, Vector3 want, Vector3 look, Vector3 door, out string why)
    {
        // The mask is built once and kept in camMask for later calls.
        if (camMask == 0) camMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        // Each candidate keeps the wanted height, scales the horizontal reach by pull, turns it by
        // sway about the vertical and lifts it by rise. For example, offset (0, 3, -6) with pull
        // 1.2 and rise 4 gives (0, 7, -7.2). Rise is the outer loop, so a lower spot always wins
        // over a wider arc.
        Vector3 offset = want - look;
        foreach (float rise in new[] { 0f, 2f, 4f, 7f, 10f })
        {
            foreach (float pull in new[] { 1.0f, 1.2f, 1.45f, 1.75f, 2.1f })
            {
                foreach (float sway in new[] { 0f, 12f, -12f, 25f, -25f, 40f, -40f })
                {
                    Vector3 p = look + Quaternion.Euler(0f, sway, 0f) * (new Vector3(offset.x * pull, offset.y, offset.z * pull)) + Vector3.up * rise;
                    // p is in the gate's local space; this turns it into a world position.
                    Vector3 world = gate.position + gate.rotation * p;
                    float ground;
                    // Spots less than 1.2 m above the ground are skipped when the ground height is
                    // known.
                    if (ZoneSystem.instance.GetGroundHeight(world, out ground) && world.y < ground + 1.2f) continue;
                    if (Physics.CheckSphere(world, 0.4f, camMask, QueryTriggerInteraction.Ignore)) continue;
                    Vector3 d = door - world;
                    float length = d.magnitude;
                    bool hidden = false;
                    // Hits on the record's own collider, or within the last 1.2 m before the door,
                    // do not count as blocking.
                    foreach (RaycastHit hit in Physics.RaycastAll(world, d / length, length, camMask, QueryTriggerInteraction.Ignore))
                    {
                        if (hit.collider != own && hit.distance < length - 1.2f) { hidden = true; break; }
                    }
                    if (hidden) continue;
                    // The first candidate, with no rise, pull 1 and no sway, is the wanted spot
                    // itself and is reported as agreed.
                    why = (rise == 0f && pull == 1 && sway == 0f ? "as agreed " : "moved to ") +
                          $"({p.x:0.0}, {p.y:0.0}, {p.z:0.0})" + (rise == 0f && pull == 1 && sway == 0f ? "" : $" (arc {sway:+0;-0}°, x{pull:0.00} out, +{rise:0} m up)");
                    return world;
                }
            }
        }
        // All 175 candidates (5 rises × 5 pulls × 7 sways) were rejected.
        why = "no free spot within the arc";
        return null;
    }

    /// <summary>
    /// Removes every room-map record of this character. Each record is made the session's before it is
    /// removed, so the removal runs on the simulating peer.
    /// </summary>
    private static void HmPurgeMine(Player p)
    {
        try
        {
            long mine = p.GetPlayerID();
            int n = 0;

            var all = new System.Collections.Generic.List<ZDO>();
            int after = 0;
            // The iterative call returns false until it has gathered every record, so the empty
            // loop runs it to the end.
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_HallMapRun", all, ref after));
            foreach (ZDO z in all)
            {
                // A record matches when the id is in its party list or its digits appear in its
                // names string.
                if (!PassiveTree.Encounters.HallMaps.HallMapRun.Ids(z.GetString("hm.party", "")).Contains(mine)
                    && !z.GetString("hm.names", "").Contains(mine.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                    continue;
                // Ownership is taken first so the removal runs on this peer.
                if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                PassiveTree.Encounters.HallMaps.HallMapRun.RemoveLive(z);
                // A live object is destroyed through the scene; a record with no object is
                // destroyed directly.
                var inst = ZNetScene.instance.FindInstance(z);
                if (inst != null) ZNetScene.instance.Destroy(inst.gameObject);
                else ZDOMan.instance.DestroyZDO(z);
                n++;
            }
            if (n > 0) { Line($"  removed {n} earlier room-map record(s) of this character"); }
        }
        catch (Exception ex) { Line("  ! purge: " + ex.Message); }
    }

    /// <summary>Removes the map record of every map a test launched.</summary>
    private static void HmCleanup()
    {
        try
        {
            int n = 0;
            // hmTestMaps is emptied afterwards, including maps that no longer have a record.
            foreach (string map in hmTestMaps)
            {
                ZDO z = PassiveTree.Encounters.HallMaps.HallMapDemo.FindRecord(map);
                if (z == null) continue;
                if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                PassiveTree.Encounters.HallMaps.HallMapRun.RemoveLive(z);
                var inst = ZNetScene.instance.FindInstance(z);
                if (inst != null) ZNetScene.instance.Destroy(inst.gameObject);
                else ZDOMan.instance.DestroyZDO(z);
                n++;
            }
            hmTestMaps.Clear();
            if (n > 0) Line($"  cleanup: {n} test record(s) removed");
        }
        catch (Exception ex) { Line("  ! cleanup: " + ex.Message); }
    }

    /// <summary>Runs one launch of a map for a character and reports what the callback said — and how
    /// many times it was called.</summary>
    private static (bool ok, string reason, int calls) HmLaunch(PassiveTree.Encounters.HallMaps.HallMap m, long pid)
    {
        bool ok = false; string why = null; int calls = 0;
        // The tuple holds whatever the callback set by the time ServerLaunch returns, and calls
        // counts how often it ran.
        PassiveTree.Encounters.HallMaps.HallMapRun.ServerLaunch(m, new System.Collections.Generic.List<long> { pid }, (a, s) => { ok = a; why = s; calls++; });
        return (ok, why, calls);
    }

    /// <summary>How many map records the map has in the world.</summary>
    private static int HmRecords(string mapId)
    {
        var all = new System.Collections.Generic.List<ZDO>();
        int after = 0;
        do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_HallMapRun", all, ref after));
        // Only records whose hm.mapid equals mapId exactly are counted.
        return all.Count(z => z.GetString("hm.mapid", "") == mapId);
    }

    /// <summary>A random map of the defined rooms: a path from the entry column towards the boss column,
    /// with up to five dead ends off it, each cell a random room.</summary>
    private static PassiveTree.Encounters.HallMaps.HallMap HmRandom(System.Random rng)
    {
        // Width and height are each 3 to 8, so at most 64 cells, which fits the 64-bit mask.
        int w = rng.Next(3, 9), h = rng.Next(3, 9);
        var m = new PassiveTree.Encounters.HallMaps.HallMap
        {
            Id = "rnd" + rng.Next(),
            W = w, H = h,
            Biome = PassiveTree.Encounters.HallMaps.HallMapDefs.Biomes[rng.Next(7)],
            Level = 300,
            EntryC = rng.Next(w), BossC = rng.Next(w),
        };
        for (int rr = 0; rr < h; rr++) for (int c = 0; c < w; c++) m.Mask |= 1UL << (rr * w + c);
        var def = PassiveTree.Encounters.HallMaps.HallMapDefs.Rooms;
        // A path down the rows, stepping across towards the boss column.
        var path = new System.Collections.Generic.HashSet<(int, int)>();
        int x = m.EntryC;
        // step is the row and x the column. The walk goes down when rows remain and it is already
        // at the boss column, or on a one-in-three roll; otherwise it steps one column towards the
        // boss. It ends at row h-2 in the boss column. For example, with w 5, h 4, entry 1 and
        // boss 3, one walk gives (1,1), (2,1), (3,1), (3,2).
        for (int step = 0; step < h - 2 || x != m.BossC;)
        {
            bool across = step < h - 2 && (x == m.BossC || rng.Next(3) == 0);
            if (across) step++; else x += x < m.BossC ? 1 : -1;
            if (step >= h - 1) break;
            // The entry cell at row 0 is never added to the path.
            if (step == 0 && x == m.EntryC) continue;
            path.Add((x, step));
        }
        // Up to five dead ends, each one step off the path.
        for (int d = rng.Next(0, 6); d > 0; d--)
        {
            // With an empty path the dead end grows from the entry cell.
            var leaf = path.Count > 0 ? path.ElementAt(rng.Next(path.Count)) : (m.EntryC, 0);
            var dir = PassiveTree.Encounters.HallMaps.HallMap.Delta((PassiveTree.Encounters.HallMaps.Side)rng.Next(4));
            var nx = (leaf.Item1 + dir.Item1, leaf.Item2 + dir.Item2);
            // Targets must lie in the grid, above the last row and off the entry cell. The set
            // drops repeats, so there may be fewer than d dead ends.
            if (nx.Item1 >= 0 && nx.Item1 < w && nx.Item2 >= 0 && nx.Item2 < h - 1 && nx != (m.EntryC, 0)) path.Add(nx);
        }
        // Each path cell gets a room drawn at random from the defined rooms.
        foreach (var c in path) m.Cells.Add(new PassiveTree.Encounters.HallMaps.MapCell { C = c.Item1, R = c.Item2, Room = def[rng.Next(def.Count)].Id });
        return m;
    }
}
