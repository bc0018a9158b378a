/*
 * Runs two dungeon checks. First, four dungeon treasure chests and one player-built wood chest are
 * placed in a box ahead of the player and emptied. DungeonReawaken.ReawakenSteps is then driven by
 * hand, one step per frame, while each step is timed and the changed chests and elapsed frames are
 * counted. Second, the native hole_room03 is placed by a reflected PlaceRoom call on an inactive
 * generator high above the player, and its Destructibles are recorded. RestoreRooms must then add
 * nothing to the intact room, rebuild exactly the destroyed piles, and add nothing on a repeat
 * call. Finally blocks destroy every spawned object except players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        // E2E dungeon reawakening: loot chests refill step by step while a player chest stays
        // untouched; a native room's destroyed trash piles come back exactly once.
        static IEnumerator AdminDungeon1024Step(Player p)
        {
            ErrStart();
            int bad = 0;
            var before = new List<GameObject>();
            // Chests sit up to 3 m from the centre, so they fall inside the cube only while
            // GbClear exceeds 6.
            var box = new Bounds(p.transform.position + Vector3.forward * 4f, new Vector3(GbClear, GbClear, GbClear));
            try
            {
                for (int i = 0; i < 4; i++)
                    before.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("TreasureChest_blackforest"), box.center + Vector3.right * i, Quaternion.identity));
                var ownedHome = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), box.center - Vector3.right * 2f, Quaternion.identity);
                before.Add(ownedHome);
                // Owning this chest makes it the control that reawakening has to leave empty.
                ownedHome.GetComponent<Piece>().SetCreator(p.GetPlayerID(), default(Splatform.PlatformUserID));
                yield return W(0.5f);
                // Every container starts empty, so a later NrOfItems above zero can only come from
                // the refill.
                foreach (var o in before) o.GetComponent<Container>().GetInventory().RemoveAll();
                int changedChests = 0, refillFrames = 0;
                double worstChestMs = 0;
                // Enumerated by hand rather than with foreach, so each MoveNext can be timed alone
                // and separated by a frame yield.
                var refillSteps = DungeonReawaken.ReawakenSteps(box).GetEnumerator();
                try
                {
                    while (true)
                    {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        bool more = refillSteps.MoveNext();
                        sw.Stop();
                        // The final MoveNext that returns false is timed as well, so the slowest
                        // step includes the enumerator's closing work.
                        worstChestMs = Math.Max(worstChestMs, sw.Elapsed.TotalMilliseconds);
                        if (!more) break;
                        changedChests += refillSteps.Current;
                        // One small refill batch per Unity frame.
                        int lastRefillFrame = Time.frameCount;
                        yield return null;
                        // A frame is counted only if Unity actually advanced the frame counter
                        // across the yield; four or more frames for four chests shows the refill
                        // was spread out.
                        if (Time.frameCount > lastRefillFrame) refillFrames++;
                    }
                }
                finally { refillSteps.Dispose(); }
                // Take(4) selects only the treasure chests, because the owned chest was added
                // fifth.
                Ok(changedChests >= 4 && refillFrames >= 4 &&
                    before.Take(4).All(go => go.GetComponent<Container>().GetInventory().NrOfItems() > 0),
                    "t1680 chest refill yields between objects: changed=" + changedChests +
                    ", frames=" + refillFrames + ", slowest step=" + worstChestMs.ToString("0.00") + " ms", ref bad);
                Ok(ownedHome.GetComponent<Container>().GetInventory().NrOfItems() == 0, "t1680 player chest remains untouched", ref bad);
            }
            finally
            {
                // The null check skips objects Unity has already destroyed, which compare equal to
                // null.
                foreach (var o in before) if (o != null) ZNetScene.instance.Destroy(o);
            }

            // The room's prefab is a soft reference, so it is matched by name through SoftRefName.
            var c = DungeonDB.GetRooms().Find(r => SoftRefName.PrefabName(r.m_prefab) == "hole_room03"); // native trash
            Ok(c != null, "t1663 native hole_room03 exists", ref bad);
            if (c != null)
            {
                // Raised 1500 m and shifted 60 m so the synthetic room and its 100 m box stay
                // clear of the arena.
                var origin = p.transform.position + new Vector3(60f, 1500f, 0);
                box = new Bounds(origin, new Vector3(100f, 100f, 100f));
                // Players are spared; all other networked leftovers go, so every Destructible
                // later found in the box belongs to the placed room.
                foreach (ZNetView z in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    if (z != null && z.IsValid() && box.Contains(z.transform.position) && z.GetComponent<Player>() == null) ZNetScene.instance.Destroy(z.gameObject);
                yield return W(0.5f); // clear leftovers inside the test box
                // Minimal pure synthetic room generator; PlaceRoom then instantiates its exact
                // DungeonDB prefab. The assertions below stay prefab-specific.
                var gen = new GameObject("PT_TestDungeonReplay");
                // Unity does not call Awake on components added to an inactive object, so only the
                // reflected PlaceRoom call acts.
                gen.SetActive(false);
                gen.transform.position = origin;
                var generator = gen.AddComponent<DungeonGenerator>();
                c.m_prefab.Load(); // soft-referenced asset, loaded on demand
                try
                {
                    // The generator takes its themes from the room's own Room component, so the
                    // room matches the generator's theme.
                    generator.m_themes = c.m_prefab.Asset.GetComponent<Room>().m_theme;
                    generator.m_useCustomInteriorTransform = true;
                    generator.m_addBaseSeedToRandomSpawn = true;
                    // The fixed seed with the seed flag set gives the generator a known seed, and
                    // that seed is added to random spawns.
                    generator.m_generatedSeed = 2846;
                    generator.m_hasGeneratedSeed = true;
                    var roomPos = origin + new Vector3(7f, 0, 9f);
                    var roomRot = Quaternion.Euler(0, 90f, 0);
                    // PlaceRoom is non-public, so it is looked up with its exact parameter list to
                    // pick the right overload.
                    var placeRoom = AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom",
                        new Type[] { typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode) });
                    placeRoom.Invoke(generator, new object[] {
                        c, roomPos, roomRot, null, ZoneSystem.SpawnMode.Full });
                    yield return W(0.4f); // freshly generated room loot is the baseline
                    // Because the box was cleared, every Destructible inside counts as this room's
                    // trash.
                    var originalTrash = UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None)
                        .Where(d => box.Contains(d.transform.position)).ToList();
                    // Positions are copied now because the piles are destroyed below.
                    var originalPositions = originalTrash.Select(d => d.transform.position).ToList();
                    Ok(originalTrash.Count > 0, "t1663 native room selected trash piles: " + originalTrash.Count, ref bad);
                    // One entry of room hash, position and rotation, exactly as the room was
                    // placed.
                    var set = new List<(int Hash, Vector3 Position, Quaternion Rotation)> { (c.Hash, roomPos, roomRot) };
                    Ok(DungeonReawaken.RestoreRooms(set, box, generator) == 0, "t1663 awakening intact native room adds nothing", ref bad);
                    foreach (Destructible d in originalTrash) ZNetScene.instance.Destroy(d.gameObject);
                    yield return W(ArenaBumpsMax);
                    int added = DungeonReawaken.RestoreRooms(set, box, generator);
                    yield return W(ArenaBumpsMax);
                    var after = UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None)
                        .Where(d => box.Contains(d.transform.position)).ToList();
                    // Contains on Vector3 uses exact equality, so every restored pile must land on
                    // exactly its original position.
                    Ok(added == originalPositions.Count && after.Count == originalPositions.Count && originalPositions.All(pos => after.Select(d => d.transform.position).Contains(pos)),
                        "t1663 restores exactly the original trash positions: " + added, ref bad);
                    Ok(DungeonReawaken.RestoreRooms(set, box, generator) == 0, "t1663 second awakening creates no duplicates", ref bad);
                    // A pile without the component or drops yields null, and null > 0 is false, so
                    // it fails the check.
                    Ok(after.All(d => d.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed?.m_drops?.Count > 0), "t1663 restored piles retain their native drop tables", ref bad);
                }
                finally
                {
                    foreach (ZNetView z in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                        if (z != null && box.Contains(z.transform.position) && z.IsValid() && z.GetComponent<Player>() == null) ZNetScene.instance.Destroy(z.gameObject);
                    UnityEngine.Object.Destroy(gen);
                    // Pairs with the Load above so the soft-referenced asset is released.
                    c.m_prefab.Release();
                }
            }

            Line("  admindungeon1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
