/*
 * A coroutine self-test of renewing plundered fortress locations with a Great Rune. It first
 * checks that the rune is kept when used away from any place, then takes the player to the nearest
 * Charred Fortress. There it plunders the fortress, places objects the player owns, spends a rune,
 * waits for the renewal and compares scans from before and after. The same plunder-and-renew pass
 * then runs on three other fortress prefabs. God mode, the saved auto-pickup flag, the rune name
 * and the list of spawned objects go to Finish in the finally block, so Finish runs however the
 * run ends.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The fortress restoration, end to end: the Charred Fortress plundered and
        /// renewed by a Great Rune, then every other fortress prefab the world holds.
        /// </summary>
        static IEnumerator Fortress(Player p)
        {
            Clear(p);
            p.SetGodMode(true);
            // The auto-pickup setting is saved before being switched off, and the saved value is
            // handed to Finish at the end; while it is off, drops near the player stay on the
            // ground as ItemDrop objects for the fragment count and the ground checks.
            bool ap = Player.m_enableAutoPickup;
            Player.m_enableAutoPickup = false;

            // The rune's shared display name is read from the prefab here because Finish needs it
            // for cleanup.
            GameObject runeprefab = ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening");
            string runeName = runeprefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // A full run can spend four runes (one on the Charred Fortress, one for each of the
            // three other prefabs) and also makes uses that must be refused, so six leaves a
            // margin.
            for (int i = 0; i < 6; i++) Give(p, "PT_GreatRuneOfAwakening");
            var made = new List<GameObject>();

            try
            {
                // Nothing near.
                if (DungeonReawaken.PlaceNear(p) == null && DungeonReawaken.EntranceNear(p) == null)
                {
                    int before = Rune(p);
                    p.UseItem(null, RuneItem(p), false);
                    FCheck(Rune(p) == before, "nowhere near a place: the rune stays");
                }

                // NearestPlace returns a nullable instance; with no Charred Fortress the coroutine
                // ends early, and the finally block still runs.
                ZoneSystem.LocationInstance? fort = NearestPlace(p, "CharredFortress");
                if (!fort.HasValue)
                {
                    Line("  SKIP no Charred Fortress in this world");
                    yield break;
                }
                ZoneSystem.LocationInstance loc = fort.Value;
                Line("  Charred Fortress at " + loc.m_position + ", "
                    + Utils.DistanceXZ(loc.m_position, p.transform.position).ToString("0")
                    + " m away");

                // The fortress settles.
                int locationsbefore = ZoneSystem.instance.m_locationInstances.Count;
                DungeonReawaken.Place place = null;
                // GoToPlace is run as a nested coroutine and reports the loaded place through the
                // callback; place stays null if the fortress never loaded.
                yield return GoToPlace(p, loc, pl => place = pl);
                FCheck(place != null, "the fortress loaded around the player");
                if (place == null) yield break;
                FCheck(DungeonReawaken.PlaceNear(p) == place.Proxy, "the fortress is found from the bag");
                // The proxy's network id and seed are kept so step 4 can require that renewal
                // reuses the same proxy with the same seed rather than making a new one.
                ZDOID habitationid = place.View.GetZDO().m_uid;
                int habitationseed = place.Seed;
                DungeonReawaken.PlaceScan native = DungeonReawaken.ScanPlace(place);
                Line("  before: " + native.Natural.Count + " objects of the fortress, "
                    + native.Chests + " chests (" + native.EmptyChests + " empty), altars missing "
                    + native.AltarsMissing + ", " + native.Creatures.Count + " of its creatures here, "
                    + native.FarCreatures.Count + " away");
                // The bounds of 300 objects and 2 chests are lower limits showing that the scan
                // actually recognised the fortress's own objects.
                FCheck(native.Natural.Count > 300 && native.Chests >= 2,
                    "the fortress's own objects and chests are recognised");

                // A fortress that is already spent would accept the rune, so the refusal check
                // only runs on an untouched one.
                if (native.Spent)
                {
                    Line("  (the fortress was plundered before this run)");
                } else {
                    // 1. Untouched: no renewal, no rune spent.
                    int before = Rune(p);
                    p.UseItem(null, RuneItem(p), false);
                    // The 0.3 s wait gives a wrongly started renewal time to show up in Renewing
                    // before the check.
                    yield return W(0.3f);
                    FCheck(Rune(p) == before && !DungeonReawaken.Renewing(place.View),
                        "untouched fortress: refused, the rune stays");
                }

                // 2. Plunder it: one chest emptied, the altar broken, a few creatures killed.
                List<Container> chests = native.Natural.Select(v => v.GetComponent<Container>())
                    .Where(c => c != null).ToList();
                // Old contents are keyed by chest position, because renewal may replace the chest
                // objects; step 6 matches each new chest to the nearest old position. ToDictionary
                // throws if two chests share exactly the same position.
                var beforeLoot = chests.ToDictionary(c => c.transform.position, Contents);

                Container emptied = chests[0];
                Vector3 emptiedAt = emptied.transform.position;
                // Ownership of the chest's network object is claimed before its inventory is
                // cleared.
                emptied.m_nview.ClaimOwnership();
                emptied.GetInventory().RemoveAll();

                // Only the chests left untouched feed oldLoot (item prefab names) and
                // oldLootStacks; step 8 uses both to show that this loot was deleted rather than
                // dropped.
                HashSet<string> oldLoot = new HashSet<string>(chests.Skip(1)
                    .SelectMany(c => c.GetInventory().GetAllItems())
                    .Select(i => i.m_dropPrefab?.name).Where(n => n != null));
                int oldLootStacks = chests.Skip(1).Sum(c => c.GetInventory().NrOfItems());
                FCheck(oldLootStacks > 0,
                    "untouched chests keep their old loot before the rune ("
                    + oldLootStacks + " stacks: " + string.Join(",", oldLoot.OrderBy(x => x)) + ")");

                // The Bell Fragment altar: broken, its fragments taken into the bag.
                Destructible altar = native.Natural.Select(v => v.GetComponent<Destructible>())
                    .FirstOrDefault(d => d != null
                        && Utils.GetPrefabName(d.gameObject) == "Charred_altar_bellfragment");
                FCheck(altar != null, "the Bell Fragment altar stands in the fortress");
                int fragments = 0;
                if (altar != null)
                {
                    Vector3 altarAt = altar.transform.position;
                    altar.m_nview.ClaimOwnership();
                    // After the altar is destroyed, the 1.5 s wait lets its drops spawn before the
                    // scene is searched.
                    altar.Destroy(null);
                    yield return W(1.5f);
                    // Every ItemDrop in the scene is scanned; only Bell Fragments within 12 m of
                    // where the altar stood are counted by stack and removed. For example, stacks
                    // of 1 and 2 give fragments = 3, so three single Give calls follow.
                    foreach (ItemDrop d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    {
                        if (d != null && d.m_itemData?.m_dropPrefab?.name == "BellFragment"
                            && Vector3.Distance(d.transform.position, altarAt) < 12f)
                        {
                            fragments += d.m_itemData.m_stack;
                            d.m_nview.ClaimOwnership();
                            ZNetScene.instance.Destroy(d.gameObject);
                        }
                    }
                    for (int i = 0; i < fragments; i++) Give(p, "BellFragment");
                    FCheck(fragments > 0, "the broken altar gave " + fragments + " Bell Fragment(s) - taken");
                }

                int killed = 0;
                // At most three live creatures are taken; ToList fixes the selection before any
                // damage lands, so deaths do not change the sequence being enumerated.
                foreach (Character creature in native.Creatures
                    .Where(x => x != null && !x.IsDead()).Take(3).ToList())
                {
                    HitData hit = new HitData();
                    // The damage value of 1e7 is far above normal health, so each hit is meant to
                    // kill.
                    hit.m_damage.m_damage = 1e7f;
                    hit.m_point = creature.transform.position;
                    creature.Damage(hit);
                    killed++;
                }
                Line("  killed " + killed + " of its creatures");
                yield return W(1f);

                DungeonReawaken.PlaceScan plundered = DungeonReawaken.ScanPlace(place);
                // If no altar was found, any altar count is accepted; otherwise exactly one must
                // be missing.
                FCheck(plundered.Spent && plundered.EmptyChests >= 1
                    && (altar == null || plundered.AltarsMissing == 1),
                    "plundered: " + plundered.EmptyChests + " empty chest(s), altar missing "
                    + plundered.AltarsMissing);

                // A wall of the fortress's own kind, right above one of its pieces.
                ZNetView floor = plundered.Natural.FirstOrDefault(v =>
                    v.GetComponent<Piece>() != null && v.GetComponent<WearNTear>() != null);
                GameObject wall = floor != null
                    ? SpawnNative(Utils.GetPrefabName(floor.gameObject),
                        floor.transform.position + Vector3.up * 0.3f) : null;
                TagSpawned(wall);

                // A chest in the player's own keeping, to be left untouched.
                Vector3 spot = p.transform.position + p.transform.forward * 3f;
                GameObject playerchest = SpawnNative("piece_chest_wood", spot);
                TagSpawned(playerchest);
                playerchest?.GetComponent<Container>().GetInventory().AddItem(
                    ObjectDB.instance.GetItemPrefab("Wood"), 5);
                // ... and a cart, and a tamed wolf.
                GameObject cart = SpawnNative("Cart", spot + p.transform.right * 4f);
                TagSpawned(cart);
                GameObject wolfobj = SpawnNative("Wolf", spot - p.transform.right * 4f);
                Character wolf = wolfobj?.GetComponent<Character>();
                if (wolf != null)
                {
                    wolf.SetTamed(true);
                    // The wolf is tamed and given 1e6 health so it is still alive for the step 7
                    // check.
                    wolf.SetMaxHealth(1e6f);
                    wolf.SetHealth(1e6f);
                }
                // ... and an item lying on the ground at the fort.
                ItemDrop.ItemData bag = Give(p, "Wood");
                ItemDrop lying = ItemDrop.DropItem(bag, 1, spot + Vector3.up, Quaternion.identity);
                p.GetInventory().RemoveItem(bag);

                // Step 7 checks each of these ids for not being None, for still having a ZDO and
                // for still having a scene instance.
                var placed = new Dictionary<string, ZDOID>
                {
                    ["wall"] = Placed(wall), ["chest"] = Placed(playerchest),
                    ["cart"] = Placed(cart), ["tamed wolf"] = Placed(wolfobj),
                    ["dropped item"] = Placed(lying != null ? lying.gameObject : null),
                };

                // Stand at the foot of the fort facing the heart.
                p.transform.rotation = Quaternion.LookRotation(
                    new Vector3(place.Pos.x - p.transform.position.x, 0,
                        place.Pos.z - p.transform.position.z) + p.transform.forward * 0.01f);
                yield return Shot("fortress-before", 0.5f);

                // The garrison's ids are taken before the rune so step 6 can check that every one
                // of their ZDOs has been removed.
                List<ZDOID> garrison = plundered.Creatures.Where(c => c != null)
                    .Select(c => c.GetComponent<ZNetView>().GetZDO().m_uid).ToList();

                // 3. The plunder rune: one spent, the restoration runs.
                HashSet<ZDOID> groundBefore = new HashSet<ZDOID>(DroppedNear(place).Select(d => d.m_nview.GetZDO().m_uid));
                int runesBefore = Rune(p);
                p.UseItem(null, RuneItem(p), false);
                FCheck(Rune(p) == runesBefore - 1,
                    "plundered fortress: one rune spent on the request (" + runesBefore + " -> " + Rune(p) + ")");
                // Up to six frames are allowed for the renewal lease to appear, and rentid records
                // whether it did. The loop below then waits at most 120 × 0.25 s = 30 s while
                // renewal runs, followed by 2 s to settle.
                bool rentid = false;
                for (int i = 0; i < 6 && !rentid; i++) { yield return null;
                    rentid = DungeonReawaken.Renewing(place.View); }
                for (int i = 0; i < 120 && DungeonReawaken.Renewing(place.View); i++)
                    yield return W(0.25f);
                yield return W(2f);

                // 4. The renewal ran; the rune is not restored; no second copy.
                FCheck(Rune(p) == runesBefore - 1,
                    "the rebuild ran (lease seen " + rentid + ") and the rune was not refunded ("
                    + Rune(p) + ")");
                // Exactly one proxy and one location must stand at the fortress position after
                // renewal.
                FCheck(ProxiesAt("CharredFortress", loc.m_position) == 1
                       && LocationsAt("CharredFortress", loc.m_position) == 1,
                    "no second fortress: one location proxy, one location");
                LocationProxy p0 = ProxyAt("CharredFortress", loc.m_position);
                FCheck(p0 != null && p0.m_nview.GetZDO().m_uid == habitationid
                    && p0.m_nview.GetZDO().GetInt(ZDOVars.s_seed, 0) == habitationseed,
                    "the same location proxy, the same seed");
                // The registry is keyed by zone; the entry there must still be a placed
                // CharredFortress, and the total count must equal the count taken before renewal.
                FCheck(ZoneSystem.instance.m_locationInstances.TryGetValue(
                        ZoneSystem.GetZone(loc.m_position), out ZoneSystem.LocationInstance entry)
                    && entry.m_location?.m_prefabName == "CharredFortress" && entry.m_placed
                    && ZoneSystem.instance.m_locationInstances.Count == locationsbefore,
                    "the location registry is unchanged (entry placed, count the same)");

                // 5. The diff, by eye.
                DungeonReawaken.Place habitation = DungeonReawaken.PlaceOf(p0);
                DungeonReawaken.PlaceScan now = DungeonReawaken.ScanPlace(habitation);
                Line("  after: " + now.Natural.Count + " objects, " + now.Chests + " chests ("
                    + now.EmptyChests + " empty), altars missing " + now.AltarsMissing);
                // The object count must lie between the plundered count and the original count
                // plus 5; for example, original 412 and plundered 400 allow 400 to 417.
                FCheck(now.Natural.Count >= plundered.Natural.Count &&
                    now.Natural.Count <= native.Natural.Count + 5,
                    "the fortress stands whole again (" + plundered.Natural.Count + " -> "
                    + now.Natural.Count + ", first " + native.Natural.Count + ")");
                FCheck(now.Chests == native.Chests && now.EmptyChests == 0 && !now.Spent,
                    "every chest is back and full");
                FCheck(now.AltarsMissing == 0 && now.Natural.Any(v =>
                        Utils.GetPrefabName(v.gameObject) == "Charred_altar_bellfragment"),
                    "the Bell Fragment altar is back");

                // 6. The emptied chest is full again, and the loot is rolled anew.
                List<Container> nowChests = now.Natural
                    .Select(v => v.GetComponent<Container>()).Where(c => c != null).ToList();
                // The new chest nearest the emptied one's old position must be within 2 m (squared
                // distance < 4) and hold items.
                Container regenerated = nowChests
                    .OrderBy(c => (c.transform.position - emptiedAt).sqrMagnitude).First();
                FCheck((regenerated.transform.position - emptiedAt).sqrMagnitude < 4f
                    && regenerated.GetInventory().NrOfItems() > 0,
                    "the emptied chest is full again: " + Contents(regenerated));
                int rolledAnew = 0;
                foreach (Container c in nowChests)
                {
                    // Each new chest is compared with the old chest nearest to it; any difference
                    // in contents counts as a new roll.
                    Vector3 at = beforeLoot.Keys
                        .OrderBy(x => (x - c.transform.position).sqrMagnitude).First();
                    if (beforeLoot[at] != Contents(c)) rolledAnew++;
                    Line("    chest " + beforeLoot[at] + " -> " + Contents(c));
                }
                FCheck(rolledAnew > 0, "loot rolled anew (" + rolledAnew + " of "
                    + nowChests.Count + " chests differ from before)");
                FCheck(garrison.All(id => ZDOMan.instance.GetZDO(id) == null), "the old garrison is gone (" + garrison.Count + ")");

                // The new garrison stands.
                int born = 0;
                // The loop waits up to 60 × 0.5 s = 30 s for at least one creature of the place to
                // appear.
                for (int i = 0; i < 60 && born == 0; i++) { yield return W(0.5f);
                    born = DungeonReawaken.ScanPlace(habitation).Creatures.Count; }
                FCheck(born > 0, "the garrison comes back: " + born + " of its creatures");

                // 7. The player's things, after all of this.
                foreach (string id in placed.Keys)
                {
                    ZDOID box = placed[id];
                    FCheck(!box.IsNone() && ZDOMan.instance.GetZDO(placed[id]) != null
                        && ZNetScene.instance.FindInstance(placed[id]) != null,
                        "the player's " + id + " is untouched");
                }
                Container keep = playerchest != null ? playerchest.GetComponent<Container>() : null;
                // The five wood added to the chest earlier must all still be there.
                FCheck(keep != null && keep.GetInventory().CountItems("$item_wood", -1, true) == 5,
                    "the player's chest still holds its wood");

                // 8. What newly lies around the fort is not the old chests' loot.
                List<string> drops = DroppedNear(place)
                    .Where(d => !groundBefore.Contains(d.m_nview.GetZDO().m_uid))
                    .Select(d => d.m_itemData?.m_dropPrefab?.name ?? Utils.GetPrefabName(d.gameObject))
                    .ToList();
                Line("  new items on the ground around the fortress: " + drops.Count
                    + " (" + string.Join(",", drops.OrderBy(x => x)) + ")");
                int oldground = drops.Count(n => oldLoot.Contains(n));
                // Requiring oldLootStacks > 0 keeps this check from passing with nothing to test.
                FCheck(oldLootStacks > 0 && oldground == 0,
                    "the old chests' loot is deleted, not dropped (" + oldground + " of it on the ground)");
                yield return Shot("fortress-after", 0.5f);

                // 9. The restored fortress, standing whole: the rune is refused.
                int runesBeforeRenew = Rune(p);
                // After renewal the scan is no longer spent, so the rune must be refused and the
                // count must stay the same.
                p.UseItem(null, RuneItem(p), false);
                yield return W(0.3f);
                FCheck(Rune(p) == runesBeforeRenew,
                    "the new fortress is untouched: the rune is refused and stays");

                // Spawned objects still in the list are destroyed only if their network view is
                // valid, with ownership claimed first; the list is then cleared.
                foreach (GameObject g in made)
                    if (g != null && (g.GetComponent<ZNetView>()?.IsValid() ?? false))
                    {
                        g.GetComponent<ZNetView>().ClaimOwnership();
                        ZNetScene.instance.Destroy(g);
                    }
                made.Clear();

                // Every other fortress prefab that stands in this world: its chests
                // emptied, one rune, and it comes back whole, once.
                foreach (string prefab in new[] { "FortressRuins", "Mistlands_GuardTower1_ruined_new", "Hildir_plainsfortress" })
                {
                    ZoneSystem.LocationInstance? found = NearestPlace(p, prefab);
                    if (!found.HasValue) { Line("  SKIP no " + prefab + " in this world"); continue; }
                    ZoneSystem.LocationInstance oli = found.Value;
                    DungeonReawaken.Place op = null;
                    yield return GoToPlace(p, oli, pl => op = pl);
                    if (op == null) { FCheck(false, prefab + " loaded around the player"); continue; }
                    DungeonReawaken.PlaceScan then = DungeonReawaken.ScanPlace(op);
                    List<Container> all = then.Natural.Select(v => v.GetComponent<Container>())
                        .Where(c => c != null).ToList();
                    Line("  " + prefab + ": " + then.Natural.Count + " objects, " + then.Chests
                        + " chests, " + then.Creatures.Count + " creatures");
                    // A place with no chest of its own cannot be plundered, so it is skipped.
                    if (all.Count == 0) { Line("  SKIP " + prefab + ": no chest of its own to plunder"); continue; }
                    foreach (Container c in all) { c.m_nview.ClaimOwnership(); c.GetInventory().RemoveAll(); }
                    yield return W(0.5f);

                    int runesBeforePlace = Rune(p);
                    p.UseItem(null, RuneItem(p), false);
                    FCheck(Rune(p) == runesBeforePlace - 1, prefab + ": rune spent on the plundered place");
                    // This uses the same wait pattern as the Charred Fortress: up to six frames
                    // for the lease to start, then up to 30 s while it runs, then 2 s to settle.
                    for (int i = 0; i < 6 && !DungeonReawaken.Renewing(op.View); i++) yield return null;
                    for (int i = 0; i < 120 && DungeonReawaken.Renewing(op.View); i++) yield return W(0.25f);
                    yield return W(2f);

                    // The proxy is looked up again at the position, and the after-scan is built
                    // from it.
                    LocationProxy db = ProxyAt(prefab, oli.m_position);
                    DungeonReawaken.PlaceScan after = db != null
                        ? DungeonReawaken.ScanPlace(DungeonReawaken.PlaceOf(db)) : null;
                    // Renewal counts only if a rune was spent and the chest count matches with
                    // none empty.
                    bool renewed = Rune(p) == runesBeforePlace - 1 && after != null
                        && after.Chests == then.Chests && after.EmptyChests == 0;
                    FCheck(renewed, prefab + ": chests back and full (" + then.Chests + " -> "
                        + after?.Chests + ", empty " + after?.EmptyChests + ")");
                    // The object count may drop by 2 or grow to 1.5 times plus 5; for example, 100
                    // objects before allows 98 to 155.
                    bool whole = after != null && after.Natural.Count >= then.Natural.Count - 2
                        && after.Natural.Count <= then.Natural.Count * 1.5f + 5f;
                    FCheck(whole, prefab + ": whole again, no second copy (" + then.Natural.Count
                        + " -> " + after?.Natural.Count + ")");
                    FCheck(ProxiesAt(prefab, oli.m_position) == 1 && LocationsAt(prefab, oli.m_position) == 1,
                        prefab + ": no second copy");
                    // Dungeon generators within 64 m on the XZ plane are counted for the log only
                    // and are not checked.
                    int generators = Registry.Live(Registry.Dungeons, new List<DungeonGenerator>())
                        .Count(g => g != null && Utils.DistanceXZ(g.transform.position, oli.m_position) < 64f);
                    Line("  " + prefab + ": surface room generators here: " + generators);
                    yield return Shot("place-" + prefab, 0.3f);
                }
            }
            finally
            {
                // Finish always receives the player, the saved auto-pickup flag, the rune name and
                // any spawned objects that remain.
                Finish(p, ap, runeName, made);
            }
        }
    }
}
