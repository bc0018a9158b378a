/*
 * Runs a renewal rune against a plundered Charred Fortress, then against three other place types,
 * reporting each expectation through FCheck and progress through Line. The player travels to each
 * place with GoToPlace, and ScanPlace snapshots it before and after plunder. Player-owned objects
 * are placed beside the fortress, and the rune is used. The code waits for
 * DungeonReawaken.Renewing to go up and then down, rescans, and compares object counts, chest
 * contents, ZDO ids and the location registry with the earlier snapshots. Every spawned object
 * goes into one list, so the mid-run cleanup and the finally block can both destroy it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// The finally block runs when this iterator finishes, leaves through a yield break, or is
    /// disposed, so every early exit below still restores auto pickup and clears the player.
    /// </summary>
    private static IEnumerator Fortress1111Body(Player p)
    {
        // Plunder a Charred Fortress, spend a rune on it and check that it comes back whole, with new
        // loot and a new garrison, while the player's own things around it stay; then the same for
        // a few other places.
        Clear(p);
        // God mode keeps the player alive while standing among the garrison through the long waits
        // below.
        p.SetGodMode(true);
        // With auto pickup off, the dropped wood, the altar's drops and any loot stay on the
        // ground. Otherwise the player would collect them, which would change the ground
        // comparisons and the dropped-item check. The old value is restored in finally.
        var wasAutoPickup = Player.m_enableAutoPickup; Player.m_enableAutoPickup = false;
        // Runes are matched by the shared item name, because both Runes and Rune look them up by
        // that name.
        var runeName = ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        // Refused uses leave the rune in the bag, so at most four are spent: one on the fortress
        // and one on each of the three other places.
        for (var i = 0; i < 6; i++)
            Give(p, "PT_GreatRuneOfAwakening");
        var made = new List<GameObject>();
        // Counts inventory entries carrying the rune name with a positive stack; stack sizes are
        // not summed.
        int Runes() => p.GetInventory().m_inventory.Count(i => i.m_shared.m_name == runeName && i.m_stack > 0);
        ItemDrop.ItemData Rune() => p.GetInventory().GetItem(runeName);
        // Returns null when ZNetScene has no such prefab. Each created instance is recorded in
        // made so the cleanup can destroy it.
        GameObject Spawn(string prefabName, Vector3 at)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return null;
            var o = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            made.Add(o);
            return o;
        }
        // Only objects with a Piece get the player as creator; the wolf is never passed here.
        void Own(GameObject o)
        {
            var piece = o != null ? o.GetComponent<Piece>() : null;
            if (piece != null) piece.SetCreator(p.GetPlayerID());
        }
        // Yields ZDOID.None for a null object or an invalid view, which later fails the IsNone
        // test in the untouched check.
        ZDOID Id(GameObject o)
        {
            var view = o != null ? o.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
        }

        try
        {
            // Checked only when the test starts away from every place and entrance: a rune used
            // there must be refused.
            if (DungeonReawaken.PlaceNear(p) == null && DungeonReawaken.EntranceNear(p) == null)
            { var was = Runes(); ((Humanoid)p).UseItem(null, Rune(), false); FCheck(Runes() == was, "nowhere near a place: the rune stays"); }

            var place = NearestPlace(p, "CharredFortress");
            if (!place.HasValue) { Line("  SKIP no Charred Fortress in this world"); yield break; }
            Line($"  Charred Fortress at {place.Value.m_position}, {Utils.DistanceXZ(place.Value.m_position, p.transform.position):0} m away");
            // The registry size is saved so the rebuild can be shown to add no location instance.
            var preLocations = ZoneSystem.instance.m_locationInstances.Count;

            DungeonReawaken.Place placed = null;
            // Ground reads placed, which the callback on the next line assigns. It must therefore
            // only run once placed is known, and it keeps valid drops within 64 m horizontally of
            // the place.
            IEnumerable<ItemDrop> Ground() => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d != null && d.m_nview != null && d.m_nview.IsValid() && Utils.DistanceXZ(d.transform.position, placed.Pos) < 64f);
            // GoToPlace is itself a coroutine, so the loaded place comes back through the callback
            // rather than as a return value.
            yield return GoToPlace(p, place.Value, d => placed = d);
            FCheck(placed != null, "the fortress loaded around the player");
            if (placed == null) yield break;
            FCheck(DungeonReawaken.PlaceNear(p) == placed.Proxy, "the fortress is found from the bag");
            // The proxy's ZDO id and seed are kept so the rebuilt fortress can be shown to reuse
            // the same proxy and seed.
            var proxyUid = placed.View.GetZDO().m_uid;
            var seed = placed.Seed;
            var before = DungeonReawaken.ScanPlace(placed);
            Line($"  before: {before.Natural.Count} objects of the fortress, {before.Chests} chests ({before.EmptyChests} empty), altars missing {before.AltarsMissing}, {before.Creatures.Count} of its creatures here, {before.FarCreatures.Count} away");
            FCheck(before.Natural.Count > 300 && before.Chests >= 2, "the fortress's own objects and chests are recognised");

            // A fortress already spent before this run would accept a rune, so the refusal check
            // only runs on an untouched one.
            if (!before.Spent)
            {
                var runesBefore = Runes(); ((Humanoid)p).UseItem(null, Rune(), false); yield return W(ArenaBumpsMax);
                // Passing requires both that the rune is still in the bag and that no renewal has
                // started on the proxy.
                FCheck(Runes() == runesBefore && !DungeonReawaken.Renewing(placed.View), "untouched fortress: refused, the rune stays");
            }
            else Line("  (the fortress was plundered before this run)");

            // Plunder it: empty one chest, break the altar and kill some of its creatures.
            var chests = before.Natural.Select(v => v.GetComponent<Container>()).Where(c => c != null).ToList();
            // Loot is keyed by chest position, because the rebuilt chests are new objects that can
            // only be matched by where they stand.
            var lootBefore = chests.ToDictionary(c => c.transform.position, Contents);
            var chest = chests[0];
            var emptiedAt = chest.transform.position;
            // Claiming ownership first makes this client the owner of the chest's ZDO before its
            // inventory is cleared.
            chest.m_nview.ClaimOwnership();
            chest.GetInventory().RemoveAll();
            // Item names from the chests left full. If any of these names later turns up among new
            // ground items, old loot was dropped instead of deleted.
            var oldLoot = new HashSet<string>(chests.Skip(1).SelectMany(c => c.GetInventory().GetAllItems())
                .Select(i => i.m_dropPrefab?.name).Where(n => n != null));
            var untouchedLootCount = chests.Skip(1).Sum(c => c.GetInventory().NrOfItems());
            FCheck(untouchedLootCount > 0, $"untouched chests keep their old loot before the rune ({untouchedLootCount} stacks: {string.Join(",", oldLoot.OrderBy(x => x))})");
            var altar = before.Natural.Select(v => v.GetComponent<Destructible>()).FirstOrDefault(
                d => d != null && Utils.GetPrefabName(d.gameObject) == "Charred_altar_bellfragment");
            FCheck(altar != null, "the Bell Fragment altar stands in the fortress");
            var fragments = 0;
            // The altar is destroyed and, after a wait for drops, its Bell Fragments within
            // GbClear are destroyed on the ground. The player is given the same count, as if they
            // had been picked up.
            if (altar != null)
            {
                var altarPosition = altar.transform.position;
                altar.m_nview.ClaimOwnership();
                altar.Destroy();
                yield return W(1.5f);
                foreach (var dropped in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (dropped != null && dropped.m_itemData?.m_dropPrefab?.name == "BellFragment"
                        && Vector3.Distance(dropped.transform.position, altarPosition) < GbClear)
                    { fragments += dropped.m_itemData.m_stack; dropped.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(dropped.gameObject); }
                for (var i = 0; i < fragments; i++)
                    Give(p, "BellFragment");
                FCheck(fragments > 0, $"the broken altar gave {fragments} Bell Fragment(s) - taken");
            }
            var killed = 0;
            // At most three living creatures are killed, so part of the garrison survives into the
            // rebuild. ToList fixes the set before the damage changes their state.
            foreach (var c in before.Creatures.Where(c => c != null && !c.IsDead()).Take(3).ToList())
            { var hit = new HitData(); hit.m_damage.m_damage = 10000000; hit.m_point = c.transform.position; c.Damage(hit); killed++; }
            Line($"  killed {killed} of its creatures");
            yield return W(1f);

            var plundered = DungeonReawaken.ScanPlace(placed);
            // The altar-missing count must be exactly 1 only when an altar was actually broken.
            FCheck(plundered.Spent && plundered.EmptyChests >= 1 && (altar == null || plundered.AltarsMissing == 1),
                $"plundered: {plundered.EmptyChests} empty chest(s), altar missing {plundered.AltarsMissing}");

            // The player's own things around the fortress, which the renewal must leave alone.
            var wallSource = plundered.Natural.FirstOrDefault(v => v.GetComponent<Piece>() != null && v.GetComponent<WearNTear>() != null);
            var wall = wallSource != null ? Spawn(Utils.GetPrefabName(wallSource.gameObject), wallSource.transform.position + Vector3.up * ArenaBumpsMax) : null;
            Own(wall);
            // The chest goes 3 m ahead of the player, the cart 4 m to its right, and the wolf 4 m
            // to its left.
            var spot = p.transform.position + p.transform.forward * 3f;
            var playerChest = Spawn("piece_chest_wood", spot);
            Own(playerChest);
            playerChest?.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
            var cart = Spawn("Cart", spot + p.transform.right * 4f);
            Own(cart);
            var wolf = Spawn("Wolf", spot - p.transform.right * 4f);
            var tamed = wolf?.GetComponent<Character>();
            if (tamed != null)
            {
                // Tamed and given a huge health pool so the wolf survives any fighting with the
                // garrison before the check.
                tamed.SetTamed(true);
                tamed.SetMaxHealth(1e6f);
                tamed.SetHealth(1e6f);
            }
            var wood = Give(p, "Wood");
            // One wood is dropped into the world, then the stack given to the player is removed,
            // so only the ground copy remains.
            var droppedWood = ItemDrop.DropItem(wood, 1, spot + Vector3.up, Quaternion.identity);
            p.GetInventory().RemoveItem(wood);
            // ZDO ids are stored rather than objects, so after the rebuild ZDOMan and ZNetScene
            // can be asked whether those exact objects still exist.
            var playerThings = new Dictionary<string, ZDOID>
            {
                { "wall", Id(wall) },
                { "chest", Id(playerChest) },
                { "cart", Id(cart) },
                { "tamed wolf", Id(wolf) },
                { "dropped item", Id(droppedWood != null ? droppedWood.gameObject : null) },
            };
            // The small forward term keeps the look vector non-zero when the player stands at the
            // place's horizontal position.
            p.transform.rotation = Quaternion.LookRotation(new Vector3(placed.Pos.x - p.transform.position.x, 0f, placed.Pos.z - p.transform.position.z)
                + p.transform.forward * 0.01f);
            yield return Shot("fortress-before", 0.5f);

            // The old garrison's ids are saved, so it can later be checked that every one of them
            // was removed.
            var oldGarrison = plundered.Creatures.Where(c => c != null).Select(c => c.GetComponent<ZNetView>().GetZDO().m_uid).ToList();
            // Ground drops are snapshotted before the rune, so only items that appear afterwards
            // count as new.
            var groundBefore = new HashSet<ZDOID>(Ground().Select(d => d.m_nview.GetZDO().m_uid));
            var plunderedRunes = Runes(); ((Humanoid)p).UseItem(null, Rune(), false);
            FCheck(Runes() == plunderedRunes - 1, $"plundered fortress: one rune spent on the request ({plunderedRunes} -> {Runes()})");
            var renewing = false;
            // Waits up to six frames for the renewal lease to appear, then up to 120 × 0.25 s = 30
            // s for it to clear, then 2 s more.
            for (var i = 0; i < 6 && !renewing; i++) { yield return null; renewing = DungeonReawaken.Renewing(placed.View); }
            for (var i = 0; i < 120 && DungeonReawaken.Renewing(placed.View); i++) yield return W(0.25f);
            yield return W(2f);
            // The lease flag is only reported in the message; the check itself rests on the rune
            // count.
            FCheck(Runes() == plunderedRunes - 1, $"the rebuild ran (lease seen {renewing}) and the rune was not refunded ({Runes()})");

            // A rebuild that created a second fortress would show two proxies or two locations at
            // this position.
            FCheck(ProxiesAt("CharredFortress", place.Value.m_position) == 1
                && LocationsAt("CharredFortress", place.Value.m_position) == 1, "no second fortress: one location proxy, one location");
            var proxy = ProxyAt("CharredFortress", place.Value.m_position);
            FCheck(proxy != null && proxy.m_nview.GetZDO().m_uid == proxyUid && proxy.m_nview.GetZDO().GetInt(ZDOVars.s_seed, 0) == seed,
                "the same location proxy, the same seed");

            var zone = ZoneSystem.GetZone(place.Value.m_position);
            // The zone's registry entry must still be the placed Charred Fortress, and the total
            // count must equal the one saved before travelling.
            FCheck(ZoneSystem.instance.m_locationInstances.TryGetValue(zone, out var entry)
                && entry.m_location?.m_prefabName == "CharredFortress" && entry.m_placed
                && ZoneSystem.instance.m_locationInstances.Count == preLocations, "the location registry is unchanged (entry placed, count the same)");

            // The place is resolved again from the proxy, because the earlier Place may describe
            // objects the rebuild replaced.
            var renewedPlace = DungeonReawaken.PlaceOf(proxy);
            var after = DungeonReawaken.ScanPlace(renewedPlace);
            Line($"  after: {after.Natural.Count} objects, {after.Chests} chests ({after.EmptyChests} empty), altars missing {after.AltarsMissing}");
            // The object count may not drop below the plundered count or exceed the original by
            // more than five. For example, 400 originally and 380 plundered allows 380 to 405.
            FCheck(after.Natural.Count >= plundered.Natural.Count && after.Natural.Count <= before.Natural.Count + 5,
                $"the fortress stands whole again ({plundered.Natural.Count} -> {after.Natural.Count}, first {before.Natural.Count})");
            FCheck(after.Chests == before.Chests && after.EmptyChests == 0 && !after.Spent, "every chest is back and full");
            FCheck(after.AltarsMissing == 0 && after.Natural.Any(v => Utils.GetPrefabName(v.gameObject) == "Charred_altar_bellfragment"), "the Bell Fragment altar is back");

            var newChests = after.Natural.Select(v => v.GetComponent<Container>()).Where(c => c != null).ToList();
            // The new chest nearest the emptied one's old position must lie within 2 m (squared
            // distance under 4) and hold items.
            var refilled = newChests.OrderBy(c => (c.transform.position - emptiedAt).sqrMagnitude).First();
            FCheck((refilled.transform.position - emptiedAt).sqrMagnitude < 4f && refilled.GetInventory().NrOfItems() > 0,
                "the emptied chest is full again: " + Contents(refilled));
            var differing = 0;
            foreach (var c in newChests)
            {
                // Each new chest is compared with the old contents of the nearest saved position.
                // A single differing chest is enough to pass the reroll check.
                var id = lootBefore.Keys.OrderBy(x => (x - c.transform.position).sqrMagnitude).First();
                if (lootBefore[id] != Contents(c)) differing++;
                Line($"    chest {lootBefore[id]} -> {Contents(c)}");
            }

            FCheck(differing > 0, $"loot rolled anew ({differing} of {newChests.Count} chests differ from before)");
            // A null ZDO for every saved id means the whole old garrison was removed, including
            // the survivors.
            FCheck(oldGarrison.All(id => ZDOMan.instance.GetZDO(id) == null), $"the old garrison is gone ({oldGarrison.Count})");
            var garrison = 0;
            // The new garrison may spawn late, so the place is rescanned every 0.5 s for up to 30
            // s.
            for (var i = 0; i < 60 && garrison == 0; i++)
            { yield return W(0.5f); garrison = DungeonReawaken.ScanPlace(renewedPlace).Creatures.Count; }
            FCheck(garrison > 0, $"the garrison comes back: {garrison} of its creatures");

            // An object counts as untouched only if it has a real id, its ZDO still exists, and a
            // live instance is found.
            foreach (var kv in playerThings)
                FCheck(!kv.Value.IsNone() && ZDOMan.instance.GetZDO(kv.Value) != null && ZNetScene.instance.FindInstance(kv.Value) != null,
                    "the player's " + kv.Key + " is untouched");
            var chestAfter = playerChest != null ? playerChest.GetComponent<Container>() : null;
            // The chest was filled with five wood at spawn; exactly five must remain.
            FCheck(chestAfter != null && chestAfter.GetInventory().CountItems("$item_wood", -1, true) == 5, "the player's chest still holds its wood");
            // New ground items are named by their drop prefab, falling back to the object's prefab
            // name.
            var newOnGround = Ground().Where(d => !groundBefore.Contains(d.m_nview.GetZDO().m_uid))
                .Select(d => d.m_itemData?.m_dropPrefab?.name ?? Utils.GetPrefabName(d.gameObject)).ToList();
            Line($"  new items on the ground around the fortress: {newOnGround.Count} ({string.Join(",", newOnGround.OrderBy(x => x))})");
            var oldOnGround = newOnGround.Count(n => oldLoot.Contains(n));
            // The check also requires old loot to have existed, so an empty name set cannot pass
            // it trivially.
            FCheck(untouchedLootCount > 0 && oldOnGround == 0, $"the old chests' loot is deleted, not dropped ({oldOnGround} of it on the ground)");
            yield return Shot("fortress-after", 0.5f);

            // A freshly rebuilt fortress counts as untouched again, so the rune must be refused.
            var renewedRunes = Runes(); ((Humanoid)p).UseItem(null, Rune(), false); yield return W(ArenaBumpsMax);
            FCheck(Runes() == renewedRunes, "the new fortress is untouched: the rune is refused and stays");
            // The spawned objects are destroyed before moving on, and the list is cleared so the
            // finally block does not destroy them again.
            foreach (var o in made)
                if (o != null && o.GetComponent<ZNetView>()?.IsValid() == true)
                { o.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(o); }
            made.Clear();

            foreach (var name in new[] { "FortressRuins", "Mistlands_GuardTower1_ruined_new", "Hildir_plainsfortress" })
            {
                // Each other place is tested independently; a missing or unloaded one is reported
                // and skipped.
                var other = NearestPlace(p, name);
                if (!other.HasValue) { Line("  SKIP no " + name + " in this world"); continue; }
                var location = other.Value;
                DungeonReawaken.Place otherPlace = null;
                yield return GoToPlace(p, location, d => otherPlace = d);
                if (otherPlace == null) { FCheck(false, name + " loaded around the player"); continue; }
                var scan = DungeonReawaken.ScanPlace(otherPlace);
                var ownChests = scan.Natural.Select(v => v.GetComponent<Container>()).Where(c => c != null).ToList();
                Line($"  {name}: {scan.Natural.Count} objects, {scan.Chests} chests, {scan.Creatures.Count} creatures");
                if (ownChests.Count == 0) { Line("  SKIP " + name + ": no chest of its own to plunder"); continue; }
                // Every chest belonging to the place is emptied, which is the plunder for these
                // places.
                foreach (var c in ownChests)
                {
                    c.m_nview.ClaimOwnership();
                    c.GetInventory().RemoveAll();
                }
                yield return W(0.5f);

                var otherRunes = Runes(); ((Humanoid)p).UseItem(null, Rune(), false);
                FCheck(Runes() == otherRunes - 1, name + ": rune spent on the plundered place");
                // Uses the same lease wait as the fortress, but without recording whether the
                // lease was seen.
                for (var i = 0; i < 6 && !DungeonReawaken.Renewing(otherPlace.View); i++) yield return null;
                for (var i = 0; i < 120 && DungeonReawaken.Renewing(otherPlace.View); i++) yield return W(0.25f);
                yield return W(2f);

                var otherProxy = ProxyAt(name, location.m_position);
                var rescan = otherProxy != null ? DungeonReawaken.ScanPlace(DungeonReawaken.PlaceOf(otherProxy)) : null;
                FCheck(Runes() == otherRunes - 1 && rescan != null && rescan.Chests == scan.Chests && rescan.EmptyChests == 0,
                    $"{name}: chests back and full ({scan.Chests} -> {rescan?.Chests}, empty {rescan?.EmptyChests})");
                // Bounds allow small differences between rolls. For example, 40 objects before
                // gives an allowed 38 to 65 after.
                FCheck(rescan != null && rescan.Natural.Count >= scan.Natural.Count - 2 && rescan.Natural.Count <= scan.Natural.Count * 1.5f + 5f,
                    $"{name}: whole again, no second copy ({scan.Natural.Count} -> {rescan?.Natural.Count})");
                FCheck(ProxiesAt(name, location.m_position) == 1 && LocationsAt(name, location.m_position) == 1, name + ": no second copy");
                // Dungeon generators in the place's zone are only counted and reported, not
                // checked.
                var generators = Registry.Live<DungeonGenerator>(Registry.Dungeons, new List<DungeonGenerator>())
                    .Count(g => ZoneSystem.GetZone(g.transform.position).Equals(ZoneSystem.GetZone(location.m_position)));
                Line($"  {name}: surface room generators here: {generators}");
                yield return Shot("place-" + name, ArenaBumpsMax);
            }
        }
        finally
        {
            // Ownership is claimed before destroying, so this client is the one removing each
            // spawned object.
            foreach (var o in made)
                if (o != null && o.GetComponent<ZNetView>()?.IsValid() == true)
                { o.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(o); }
            Player.m_enableAutoPickup = wasAutoPickup;
            // Clear runs last, after the spawned objects are gone and auto pickup is restored.
            Clear(p);
        }
    }
}
