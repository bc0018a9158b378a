/*
 * Runs a coroutine self-test that builds a hidden dungeon generator high above the player and
 * places a few real rooms chosen so that together they hold a chest, a creature spawner and a
 * pickable. It records the rooms' layout as bytes in the generator's ZDO, adds player-owned items
 * nearby and removes some natural objects. It then drives DungeonReawaken's rebuild to check that
 * it refuses while the player is inside, that it restores the originals, and that it keeps player
 * property and the generator's static lists unchanged. Last, it checks that Request honours a
 * renew-until lease and consumes one rune. The finally block releases the room prefabs, destroys
 * everything networked in the box and restores auto-pickup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest {
  static IEnumerator DungeonFull534Step(Player p) {
    ErrStart();
    int bad = 0;
    // Every check is logged, and each false one increments bad, which the closing summary reports.
    void Y(bool ok, string what) {
      if (!ok) {
        bad++;
      }
      Line($"  {(ok ? "ok" : "FAIL")} {what}");
    }
    Clear(p);
    Rows();
    p.SetGodMode(true);
    yield return ToArena(p);
    // Auto-pickup is turned off so the player cannot collect the sentinel drops that later checks
    // count; the old value is put back in finally.
    bool oldPickup = Player.m_enableAutoPickup;
    Player.m_enableAutoPickup = false;
    // Origin sits 5000 units above the player, away from ground content.
    Vector3 origin = p.transform.position + new Vector3(0f, 5000f, 0f);
    // The box is centred on the zone's x and z at origin's height and spans 64 by 250 by 64. It
    // bounds every later object search and the final cleanup.
    Bounds box = new(new Vector3(ZoneSystem.GetZonePos(ZoneSystem.GetZone(origin)).x, origin.y,
        ZoneSystem.GetZonePos(ZoneSystem.GetZone(origin)).z), new Vector3(64f, 250f, 64f));
    var holder = new GameObject("PT_TestDungeonFull534");
    // The holder stays inactive while components are added, so they only wake at activation, after
    // the seed and zone size are set.
    holder.SetActive(false);
    holder.transform.position = origin;
    holder.AddComponent<ZNetView>();
    var gen = holder.AddComponent<DungeonGenerator>();
    gen.m_zoneSize = box.size;
    (gen.m_useCustomInteriorTransform, gen.m_addBaseSeedToRandomSpawn,
      gen.m_generatedSeed, gen.m_hasGeneratedSeed) = (true, true, 2846, true);
    var cleanup = new List<GameObject>();
    var selected = new List<DungeonDB.RoomData>();
    var layout = new List<(int hash, Vector3 position, Quaternion rotation)>();
    try {
      holder.SetActive(true);
      yield return W(ArenaBumpsMax);
      bool hasChest = false, hasSpawner = false, hasPickable = false;
      // At most 100 rooms whose prefab name hash is non-zero are scanned.
      foreach (DungeonDB.RoomData room in DungeonDB.GetRooms()
          .Where(r => r.Hash != 0).Take(100)) {
        room.m_prefab.Load();
        GameObject asset = room.m_prefab.Asset;
        bool chest = asset.GetComponentInChildren<Container>(true) != null;
        bool spawner = asset.GetComponentInChildren<CreatureSpawner>(true) != null;
        bool pickable = asset.GetComponentInChildren<Pickable>(true) != null;
        // A room is kept if it adds a feature not yet covered, or if none is kept yet. For
        // example, a first chest-only room is kept and a second chest-only room is released.
        if ((chest && !hasChest) || (spawner && !hasSpawner) || (pickable && !hasPickable)
            || selected.Count == 0) {
          selected.Add(room);
          hasChest |= chest;
          hasSpawner |= spawner;
          hasPickable |= pickable;
          Line($"  real room {SoftRefName.PrefabName(room.m_prefab)} chest={chest} spawner={spawner} pickable={pickable}");
        } else {
          // Rooms that are not kept are released at once, and kept ones stay loaded until finally.
          room.m_prefab.Release();
        }
        if (hasChest && hasSpawner && hasPickable) {
          break;
        }
      }
      Y(selected.Count > 0 && hasChest && hasSpawner && hasPickable, $"t1857 real room fixtures cover chests/spawners/gatherables");
      var place = AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom",
        new[] { typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion),
          typeof(RoomConnection), typeof(ZoneSystem.SpawnMode) });
      for (int i = 0; i < selected.Count; i++) {
        // Rooms go in a grid two wide with 14-unit spacing shifted by -7: i=0 at (-7,-7), i=1 at
        // (7,-7), i=2 at (-7,7). Each room is turned 90 degrees more than the one before.
        Vector3 pos = origin + new Vector3(i % 2 * 14 - 7, 0f, i / 2 * 14 - 7);
        Quaternion rotation = Quaternion.Euler(0f, 90 * i, 0f);
        layout.Add((selected[i].Hash, pos, rotation));
        // The local copy makes the closure capture this iteration's index rather than the loop
        // variable.
        int index = i;
        // Through reflection, the five-parameter PlaceRoom found above is run inside NativeScratch
        // in Full spawn mode.
        AccessTools.Method(typeof(DungeonReawaken), "NativeScratch").Invoke(null, new object[] { new Action(() => {
          place.Invoke(gen, new object[] { selected[index], pos, rotation, null, ZoneSystem.SpawnMode.Full });
        }) });
      }
      byte[] savedLayout;
      // The layout is written as a count, then per room its hash, position x, y, z and Euler
      // angles x, y, z. It is stored under s_roomData and later compared byte for byte.
      using (var ms = new MemoryStream()) {
        using (var bw = new BinaryWriter(ms)) {
          bw.Write(layout.Count);
          foreach (var item in layout) {
            bw.Write(item.hash);
            bw.Write(item.position.x);
            bw.Write(item.position.y);
            bw.Write(item.position.z);
            bw.Write(item.rotation.eulerAngles.x);
            bw.Write(item.rotation.eulerAngles.y);
            bw.Write(item.rotation.eulerAngles.z);
          }
          savedLayout = ms.ToArray();
        }
      }
      gen.m_nview.GetZDO().Set(ZDOVars.s_roomData, savedLayout);
      yield return W(0.5f);
      // Returns networked objects inside the box except players and the generator itself,
      // re-evaluated on each call.
      Func<ZNetView[]> interior = () => UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
          .Where(n => n.GetComponent<Player>() == null && n.transform != gen.transform
            && box.Contains(n.transform.position)).ToArray();
      var initial = interior();
      // Prefab names and positions are captured before any change, and the restore check later
      // matches them within 0.5 units.
      var original = initial.Select(n => (n.GetPrefabName(), n.transform.position)).ToArray();
      Y(initial.Length != 0, $"t1857 native initial room network content: {initial.Length}");
      // The first natural chest, if any, is emptied and given a sword tagged with a custom-data
      // key so the item can be found again after reset.
      Container seededChest = initial.Select(n => n.GetComponent<Container>()).FirstOrDefault(c => c != null);
      var sentinel = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData.Clone();
      sentinel.m_dropPrefab = ObjectDB.instance.GetItemPrefab("SwordBronze");
      sentinel.m_customData["pt.selftest.keep"] = "sentinel";
      seededChest?.GetInventory().RemoveAll();
      seededChest?.GetInventory().AddItem(sentinel);
      // Player property is placed ArenaRadius to the right, left and front of origin: a chest
      // built by the player holding a tagged copy, a loose tagged drop and a tamed wolf.
      var playerChest = UnityEngine.Object.Instantiate(
          ZNetScene.instance.GetPrefab("piece_chest"), origin + Vector3.right * ArenaRadius, Quaternion.identity);
      cleanup.Add(playerChest);
      playerChest.GetComponent<Piece>().SetCreator(p.GetPlayerID(), default);
      playerChest.GetComponent<Container>().GetInventory().AddItem(sentinel.Clone());
      var loose = ItemDrop.DropItem(sentinel, 1, origin + Vector3.left * ArenaRadius, Quaternion.identity);
      cleanup.Add(loose.gameObject);
      var pet = RcSpawn("Wolf", origin + Vector3.forward * ArenaRadius, Vector3.forward);
      pet.SetTamed(true);
      cleanup.Add(pet.gameObject);
      int removedNatural = 0;
      // Even-index natural objects are destroyed after claiming ownership, skipping containers.
      // The count lets later checks expect that many fewer objects.
      foreach (ZNetView n in initial.Where((n, i) => i % 2 == 0)) {
        if (n.GetComponent<Container>() != null) {
          continue;
        }
        n.ClaimOwnership();
        ZNetScene.instance.Destroy(n.gameObject);
        removedNatural++;
      }
      yield return W(ArenaBumpsMax);
      // These static generator lists are copied before the reset and compared in order afterwards.
      Room[] bounds = DungeonGenerator.m_placedRooms.ToArray();
      var openConnections = DungeonGenerator.m_openConnections.ToArray();
      var doorConnections = DungeonGenerator.m_doorConnections.ToArray();
      Vector3 saved = p.transform.position;
      bool refused = false;
      try {
        // With the player moved to origin the dungeon is occupied, so the first rebuild step is
        // expected to throw. The check below also requires the object count to be unchanged,
        // meaning nothing was removed before the refusal.
        p.transform.position = origin;
        foreach (object _ in DungeonReawaken.RebuildSteps(gen, box)) {
          break;
        }
      } catch (InvalidOperationException) {
        refused = true;
      } finally {
        // The player's position is restored even when the step throws.
        p.transform.position = saved;
      }
      Y(refused && interior().Length == original.Length - removedNatural
          + cleanup.Count(g => g != null && box.Contains(g.transform.position)),
          "t1857 occupied dungeon refuses reset before removing content");

      int yieldedInitFrames = 0;
      int yieldingFrames = 0;
      // The full rebuild is driven one step per frame. yieldingFrames counts steps after which a
      // frame really passed, and the check below requires at least one per placed room.
      foreach (int initDelta in DungeonReawaken.RebuildSteps(gen, box)) {
        yieldedInitFrames += initDelta;
        int frame = Time.frameCount;
        yield return null;
        if (Time.frameCount > frame) {
          yieldingFrames++;
        }
      }
      yield return W(0.5f);
      var after = interior();
      Y(original.All(o => after.Any(a => a.GetPrefabName() == o.Item1
          && Vector3.Distance(o.Item2, a.transform.position) < 0.5f)),
          $"t1857 every original network object restored at its original position, removed={removedNatural}, after={after.Length}");
      // Every container left in the box must hold items, including the natural chest that held the
      // sentinel.
      Y(after.Select(n => n.GetComponent<Container>()).Where(c => c != null)
          .All(c => c.GetInventory().GetAllItems().Count > 0),
          "t1857 even partly occupied natural chests receive fresh native loot");
      Y(playerChest != null && playerChest.GetComponent<Container>().GetInventory().GetAllItems()
          .Any(i => i.m_customData.ContainsKey("pt.selftest.keep")) && loose != null && pet != null && pet.IsTamed(),
          "t1857 player's chest, stored gear, loose item and pet preserved");
      // Two or more tagged drops must lie inside the box, so the sword from the natural chest was
      // dropped rather than deleted.
      Y(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
          .Count(i => box.Contains(i.transform.position)
              && i.m_itemData.m_customData.ContainsKey("pt.selftest.keep")) >= 2,
          "t1857 gear previously in natural chest is safely dropped, not deleted");
      Y(yieldingFrames >= layout.Count
          && gen.m_nview.GetZDO().GetByteArray(ZDOVars.s_roomData, null).SequenceEqual(savedLayout),
          "t1857 reset yields and saved room layout bytes remain identical");
      Y(bounds.SequenceEqual(DungeonGenerator.m_placedRooms)
          && openConnections.SequenceEqual(DungeonGenerator.m_openConnections)
          && doorConnections.SequenceEqual(DungeonGenerator.m_doorConnections),
          "t1857 native shared generation context preserved");
      var rune = Give(p, "PT_GreatRuneOfAwakening");
      int runes = p.GetInventory().CountItems(rune.m_shared.m_name);
      // A renew-until value 30 seconds ahead stands for a reset already in progress, so Request
      // must refuse and the rune count must stay the same.
      gen.m_nview.GetZDO().Set("pt.dungeon.renew-until", (float)ZNet.instance.GetTimeSeconds() + 30f);
      AccessTools.Method(typeof(DungeonReawaken), "Request").Invoke(null, new object[] { p, gen, box, "busy534", p.transform.position });
      Y(p.GetInventory().CountItems(rune.m_shared.m_name) == runes, "t1857 concurrent request refuses without consuming a rune");
      // Clearing the lease to zero lets the next Request proceed. After 5 seconds exactly one rune
      // must be gone and Renewing must report false.
      gen.m_nview.GetZDO().Set("pt.dungeon.renew-until", 0f);
      AccessTools.Method(typeof(DungeonReawaken), "Request").Invoke(null, new object[] { p, gen, box, "test534", p.transform.position });
      yield return W(5f);
      Y(p.GetInventory().CountItems(rune.m_shared.m_name) == runes - 1 && !DungeonReawaken.Renewing(gen),
          "t1857 real owner RPC consumes one rune and completes without a stuck lease");
      yield return Shot("full-dungeon-restored", 0.2f);
    } finally {
      // Each kept room prefab is released, matching its Load in the scan.
      foreach (DungeonDB.RoomData room in selected) {
        room.m_prefab.Release();
      }
      // Everything networked inside the box except players is destroyed, covering rebuilt rooms
      // and test props.
      foreach (ZNetView n in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) {
        if (n != null && n.IsValid() && box.Contains(n.transform.position) && n.GetComponent<Player>() == null) {
          n.ClaimOwnership();
          ZNetScene.instance.Destroy(n.gameObject);
        }
      }
      if (holder != null) {
        // A holder with a valid ZNetView is destroyed through ZNetScene, and otherwise through
        // plain Unity Destroy.
        if (gen.m_nview != null && gen.m_nview.IsValid()) {
          ZNetScene.instance.Destroy(holder);
        } else {
          UnityEngine.Object.Destroy(holder);
        }
      }
      Player.m_enableAutoPickup = oldPickup;
      Clear(p);
      Rows();
    }
    Line($"  dungeonfull534: {(bad != 0 ? $"{bad} problem(s)" : "OK")}");
    Line($"  errors: {ErrStop()}");
  }
}
