/*
 * Runs an in-game self-test of dungeon renewal on a real DungeonGenerator built 5000 units above
 * the player. It places real rooms through the generator's private PlaceRoom, writes a matching
 * layout blob into the generator's ZDO, and then sets up player possessions and removes part of
 * the room content. It then drives DungeonReawaken.RebuildSteps frame by frame and checks the
 * results: refusal while occupied, restored positions, fresh loot, untouched player items,
 * unchanged saved bytes and unchanged static generator lists. Last, it calls the private Request
 * twice, with and without an active lease, and counts runes. Failures are tallied and printed, and
 * a finally block tears everything down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree;
public static partial class SelfTest
{
    /// <summary>The real dungeon generator must own and replay its save, refuse
    /// while anyone is in the dungeon, preserve the saved restoration bytes,
    /// refuse a concurrent renewal, preserve player possessions and release its
    /// prefab references.</summary>
    private static IEnumerator<object> DungeonFull(Player p)
    {
        // Paired with ErrStop at the end, whose result is printed on the closing errors line.
        ErrStart();
        var bad = 0;
        // Records a failure without stopping the coroutine, so every later check still runs; the
        // summary line reads bad.
        void Check(bool ok, string what)
        {
            if (ok) return;
            bad++;
            Line("  FAIL " + what);
        }
        Clear(p);
        Rows(Array.Empty<Mod>());
        p.SetGodMode(true);
        yield return ToArena(p);
        // The previous auto-pickup setting is saved here and written back in the finally block.
        var autoPickup = Player.m_enableAutoPickup;
        Player.m_enableAutoPickup = false;
        // The box is centred on the zone's x/z centre at the test height; a size of 64 by 250 by
        // 64 gives extents of 32, 125 and 32. Every count and every cleanup is limited to this
        // volume.
        var at = p.transform.position + new Vector3(0, 5000, 0);
        var zonePosition = ZoneSystem.GetZonePos(ZoneSystem.GetZone(at));
        var box = new Bounds(new Vector3(zonePosition.x, at.y, zonePosition.z), new Vector3(64, 250, 64));
        // The object starts inactive so the generator's fields can be set before Unity runs its
        // Awake on activation.
        var owner = new GameObject("PT_TestDungeonFull534");
        owner.SetActive(false);
        owner.transform.position = at;
        owner.AddComponent<ZNetView>();
        var gen = owner.AddComponent<DungeonGenerator>();
        gen.m_zoneSize = box.size;
        gen.m_useCustomInteriorTransform = true;
        gen.m_addBaseSeedToRandomSpawn = true;
        // Fixes the generator's seed at a known value and marks it as already set.
        gen.m_generatedSeed = 2846;
        gen.m_hasGeneratedSeed = true;
        var created = new List<GameObject>();
        var selected = new List<DungeonDB.RoomData>();
        // One entry per placed room; the same entries are serialized into the saved layout blob.
        var layout = new List<(int hash, Vector3 position, Quaternion rotation)>();
        try
        {
            // Select real fixtures: at least one container, one spawner and one
            // gatherable.
            owner.SetActive(true);
            yield return W(0.3f);
            bool chest = false, spawner = false, pickable = false;
            // Scans at most 100 rooms, skipping one named prefab, and loads each candidate's asset
            // to inspect it.
            foreach (var candidate in DungeonDB.GetRooms().Where(r => r.m_prefab.Name != "tombstone_blueprints_static_var").Take(100))
            {
                candidate.m_prefab.Load();
                var asset = candidate.m_prefab.Asset;
                var hasChest = asset.GetComponentInChildren<Container>(true) != null;
                var hasSpawner = asset.GetComponentInChildren<CreatureSpawner>(true) != null;
                var hasPickable = asset.GetComponentInChildren<Pickable>(true) != null;
                // The first room is always kept, and each later room only if it adds a fixture
                // kind not yet seen, so at most four stay loaded until the finally block. Example:
                // a spawner-only room is kept, and a second spawner-only room is released.
                if ((hasChest && !chest) || (hasSpawner && !spawner) ||
                    (hasPickable && !pickable) || selected.Count == 0)
                {
                    selected.Add(candidate);
                    chest |= hasChest; spawner |= hasSpawner; pickable |= hasPickable;
                    Line("  real room " + candidate.m_prefab.Name + " chest=" + hasChest +
                         " spawner=" + hasSpawner + " pickable=" + hasPickable);
                }
                else candidate.m_prefab.Release();
                if (chest && spawner && pickable) break;
            }
            Check(selected.Count > 0 && chest && spawner && pickable,
                "t1857 real room fixtures cover chests/spawners/gatherables");
            // Reflection looks up the private overload by its exact five parameter types.
            var place = AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom", new[] {
                typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion),
                typeof(RoomConnection), typeof(ZoneSystem.SpawnMode)});
            for (var i = 0; i < selected.Count; i++)
            {
                // Lays rooms on a two-column grid 14 units apart: i=0 gives (-7,-7), i=1 gives
                // (7,-7), i=2 gives (-7,7) and i=3 gives (7,7). Yaw steps 90 degrees per room.
                var position = at + new Vector3((i % 2) * 14 - 7, 0, (i / 2) * 14 - 7);
                var rotation = Quaternion.Euler(0, 90 * i, 0);
                layout.Add((selected[i].Hash, position, rotation));
                // A per-iteration copy, because a C# for-loop variable is shared by every lambda
                // that captures it.
                var index = i;
                // Each placement is wrapped in a delegate passed to DungeonReawaken's private
                // NativeScratch, with spawn mode Client.
                AccessTools.Method(typeof(DungeonReawaken), "NativeScratch").Invoke(null,
                    new object[] { new Action(() => place.Invoke(gen,
                        new object[] { selected[index], position, rotation, null, ZoneSystem.SpawnMode.Client })) });
            }
            byte[] saved;
            using (var disk = new MemoryStream())
            using (var writer = new BinaryWriter(disk))
            {
                // Format: an int count, then per room an int hash and six floats (position xyz,
                // Euler xyz). That is 4 + 28n bytes, so three rooms give 88.
                writer.Write(layout.Count);
                foreach (var row in layout)
                {
                    writer.Write(row.hash);
                    writer.Write(row.position.x); writer.Write(row.position.y); writer.Write(row.position.z);
                    writer.Write(row.rotation.eulerAngles.x); writer.Write(row.rotation.eulerAngles.y); writer.Write(row.rotation.eulerAngles.z);
                }
                saved = disk.ToArray();
            }
            // The later byte-for-byte check compares the ZDO's value with this same array.
            gen.m_nview.GetZDO().Set(ZDOVars.s_roomData, saved);
            yield return W(0.5f);
            // Re-queried after each step: every valid networked object inside the box except
            // players.
            Func<ZNetView[]> netRooms = () => Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v != null && v.IsValid() && box.Contains(v.transform.position)
                    && v.GetComponent<Player>() == null).ToArray();
            var before = netRooms();
            // Snapshot of prefab name and position, used later to require each original object
            // back within 0.1 units.
            var positions = before.Select(v => (v.GetPrefabName(), v.transform.position)).ToArray();
            Check(before.Length > 0, "t1857 native initial room network content: " + before.Length);
            // The first natural container is emptied and given a tagged bronze sword; if no
            // container exists, both calls are skipped.
            var seededChest = before.Select(v => v.GetComponent<Container>()).FirstOrDefault(c => c != null);
            var sentinel = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData.Clone();
            sentinel.m_dropPrefab = ObjectDB.instance.GetItemPrefab("SwordBronze");
            sentinel.m_customData["pt.selftest.keep"] = "sentinel";
            seededChest?.GetInventory().RemoveAll();
            seededChest?.GetInventory().AddItem(sentinel);
            // A player-built chest, a loose drop and a tamed wolf are the possessions the rebuild
            // must leave intact.
            var playerChest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest"),
                at + Vector3.right * ArenaRadius, Quaternion.identity);
            created.Add(playerChest);
            playerChest.GetComponent<Piece>().SetCreator(p.GetPlayerID(), new Splatform.PlatformUserID());
            playerChest.GetComponent<Container>().GetInventory().AddItem(sentinel.Clone());
            var loose = ItemDrop.DropItem(sentinel, 1, at + Vector3.left * ArenaRadius, Quaternion.identity);
            created.Add(loose.gameObject);
            var pet = RcSpawn("Wolf", at + Vector3.forward * ArenaRadius, Vector3.forward);
            pet.SetTamed(true);
            created.Add(pet.gameObject);
            var removed = 0;
            // Destroys every networked room object except containers, so natural chests survive
            // partly occupied; removed is used in the refusal check.
            foreach (var child in before.Where(v => v.GetComponent<Container>() == null))
            {
                child.ClaimOwnership();
                ZNetScene.instance.Destroy(child.gameObject);
                removed++;
            }
            yield return W(0.3f);
            // Copies of the generator's static lists, compared after the rebuild.
            var originalRooms = DungeonGenerator.m_placedRooms.ToArray();
            var originalOpen = DungeonGenerator.m_openConnections.ToArray();
            var originalDoors = DungeonGenerator.m_doorConnections.ToArray();
            var originalPosition = p.transform.position;
            var guarded = false;
            // With the player moved to the test point, only the first step is taken. An
            // InvalidOperationException counts as refusal, and the count check below confirms
            // nothing was destroyed first.
            try
            {
                p.transform.position = at;
                using (var probe = DungeonReawaken.RebuildSteps(gen, box).GetEnumerator())
                    probe.MoveNext();
            }
            catch (InvalidOperationException) { guarded = true; }
            finally { p.transform.position = originalPosition; }
            Check(guarded && netRooms().Length == before.Length - removed,
                "t1857 occupied dungeon refuses reset before removing content");
            var total = 0;
            var steps = 0;
            // steps counts only yields after which the frame number actually advanced; at least
            // one per layout row is required.
            foreach (var count in DungeonReawaken.RebuildSteps(gen, box))
            {
                total += count;
                var frame = Time.frameCount;
                yield return null;
                if (Time.frameCount > frame) steps++;
            }
            yield return W(0.5f);
            var after = netRooms();
            Check(positions.All(p0 => after.Any(row => row.GetPrefabName() == p0.Item1
                    && Vector3.Distance(p0.position, row.transform.position) < 0.1f)),
                "t1857 every original network object restored at its original position, removed=" + removed + ", after=" + after.Length);
            Check(after.Select(v => v.GetComponent<Container>()).Where(c => c != null)
                .All(c => c.GetInventory().NrOfItems() > 0),
                "t1857 even partly occupied natural chests receive fresh native loot");
            Check(playerChest != null && playerChest.GetComponent<Container>().GetInventory().GetAllItems()
                .Any(i => i.m_customData.TryGetValue("pt.selftest.keep", out var v) && v == "sentinel")
                && loose != null && pet != null && pet.IsTamed(),
                "t1857 player's chest, stored gear, loose item and pet preserved");
            // Requires at least two ItemDrop objects that have no ZNetView of their own.
            Check(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Count(d => d.GetComponent<ZNetView>() == null) >= 2,
                "t1857 gear previously in natural chest is safely dropped, not deleted");
            Check(steps >= layout.Count
                && gen.m_nview.GetZDO().GetByteArray(ZDOVars.s_roomData).SequenceEqual(saved),
                "t1857 reset yields and saved room layout bytes remain identical");
            Check(DungeonGenerator.m_placedRooms.SequenceEqual(originalRooms)
                && DungeonGenerator.m_openConnections.SequenceEqual(originalOpen)
                && DungeonGenerator.m_doorConnections.SequenceEqual(originalDoors),
                "t1857 native shared generation context preserved");

            // Concurrent request: refused without consuming a rune.
            var rune = Give(p, "PT_GreatRuneOfAwakening");
            int before2 = p.GetInventory().CountItems(rune.m_shared.m_name);
            // A lease 30 seconds in the future makes a renewal appear in progress, so this Request
            // must leave the rune count unchanged.
            gen.m_nview.GetZDO().Set("pt.dungeon.renew-until", (float)ZNet.instance.GetTimeSeconds() + 30);
            AccessTools.Method(typeof(DungeonReawaken), "Request").Invoke(null, new object[] {
                p, gen, box, "busy534", p.transform.position });
            Check(p.GetInventory().CountItems(rune.m_shared.m_name) == before2, "t1857 concurrent request refuses without consuming a rune");
            // Clearing the lease lets the next Request proceed; after 5 seconds, exactly one rune
            // must be gone and Renewing must report false.
            gen.m_nview.GetZDO().Set("pt.dungeon.renew-until", 0f);
            AccessTools.Method(typeof(DungeonReawaken), "Request").Invoke(null, new object[] {
                p, gen, box, "test534", p.transform.position });
            yield return W(5f);
            Check(p.GetInventory().CountItems(rune.m_shared.m_name) == before2 - 1
                && !DungeonReawaken.Renewing(gen), "t1857 real owner RPC consumes one rune and completes without a stuck lease");
            yield return Shot("full-dungeon-restored", 0.2f);
        }
        finally
        {
            // Releases the loaded room prefabs, then destroys every non-player networked object
            // left in the box, including the restored rooms.
            foreach (var r in selected) r.m_prefab.Release();
            foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                if (view != null && view.IsValid() && box.Contains(view.transform.position)
                    && view.GetComponent<Player>() == null) { view.ClaimOwnership(); ZNetScene.instance.Destroy(view.gameObject); }
            if (owner != null)
            {
                // Network-aware destruction is used only while the owner's view is valid;
                // otherwise a plain Unity destroy is used.
                if (gen.m_nview != null && gen.m_nview.IsValid()) ZNetScene.instance.Destroy(owner);
                else Object.Destroy(owner);
            }
            Player.m_enableAutoPickup = autoPickup;
            Clear(p); Rows(Array.Empty<Mod>());
        }
        // Prints OK or the number of failed checks.
        Line("  dungeonfull534: " + (bad != 0 ? bad + " problem(s)" : "OK"));
        Line("  errors: " + ErrStop());
    }
}
