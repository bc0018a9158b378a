/*
 * Runs a self-test of the wanderer encounter in the arena as a coroutine that yields between
 * steps, so game frames pass. It first checks how solid reach and obstruction work with rock and
 * beech prefabs, and checks the rule that decides when a wanderer can appear. It then opens up the
 * unique catalog, makes one wanderer record in front of the player and follows it through its
 * offers, the window, the stored state and a full bag. Two choices sent at once must yield one
 * winner, the gift must be delivered only once, and the director must later move the wanderer
 * elsewhere. The director pause flag, the catalog edits and the created records are shared across
 * all steps, and Cleanup undoes them before each exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        public static IEnumerator TestWanderer(Player p)
        {
            ErrStart();
            // The closing summary reports acBad as OK or as a failure count, so it starts from
            // zero here.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            // The director stays paused until the lingering check near the end, so it cannot act
            // on the wanderer that the test places itself.
            WandererDirector.Paused = true;
            var kActive = KeyOf("pov_wand_at");
            var kLast = KeyOf("pov_wand_last");
            var kSerial = KeyOf("pov_wand_serial");
            // These three lists record what Cleanup must undo: added catalog entries, lowered
            // minimum levels with their old values, and created records.
            var injected = new List<LootCatalog.EntryDef>();
            var lowered = new List<(LootCatalog.EntryDef, int)>();
            var made = new List<ZDOID>();

            // Removes the injected uniques, restores each saved MinLevel and destroys any listed
            // record that still exists. The null check matters because the director may already
            // have removed the old wanderer's record. It then clears the linger tunable and
            // unpauses the director.
            void Cleanup()
            {
                foreach (LootCatalog.EntryDef def in injected)
                    LootCatalog.Uniques.Remove(def);
                foreach (var (def, minLevel) in lowered)
                    def.MinLevel = minLevel;
                foreach (ZDOID id in made)
                {
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    if (z != null)
                        ZDOMan.instance.DestroyZDO(z);
                }
                Tunables.TestSet("wanderer.linger", null);
                WandererDirector.Paused = false;
            }

            // Each pair is a prefab and its lowest accepted solid reach. The upper bound is 3 m
            // for the beech and SweepRadius for the rest, so Rock_7 must fall within 0.3 m up to
            // SweepRadius.
            foreach (var (name, minReach) in new[] { ("rock1_mountain", 3f), ("rock3_mountain", 3f), ("Rock_7", 0.3f), ("Beech1", 0f) })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    Line("  " + name + ": no prefab");
                    continue;
                }
                float reach = Encounter.SolidReach(prefab);
                float maxReach = name.StartsWith("Beech") ? 3f : SweepRadius;
                Ac(reach >= minReach && reach < maxReach, string.Format("{0}: solid reach {1:0.0} m from its centre (want {2}..{3})", name, reach, minReach, maxReach));
                // The placement check below runs only for prefabs that reach at least 3 m.
                if (reach < 3f)
                    continue;
                Vector3 spot = p.transform.position + p.transform.forward * 60f;
                int hash = prefab.name.GetStableHashCode();
                // The record's centre is reach − 1 m to the right of the spot, so its solid part
                // covers the spot by about 1 m. With a reach of 4 m, the centre sits 3 m away.
                // Only the blocked result is asserted; clearFurther is just reported.
                ZDO zdo = ZDOMan.instance.CreateNewZDO(spot + Vector3.right * (reach - 1f), hash);
                zdo.SetPrefab(hash);
                bool blocked = Encounter.Obstructed(spot, 3f, false);
                bool clearFurther = !Encounter.Obstructed(spot + Vector3.left * 5f, 3f, false);
                ZDOMan.instance.DestroyZDO(zdo);
                Ac(blocked, string.Format("{0}: a spot {1:0.0} m from its centre is obstructed ({2}); one 5 m further: clear {3} (other things of the arena may stand there)", name, reach - 1f, blocked, clearFurther));
            }

            GameObject beech = ZNetScene.instance.GetPrefab("Beech1");
            Vector3 wood = p.transform.position - p.transform.forward * 60f;
            // The wood check runs only on a spot that is free to begin with; otherwise the "free"
            // result below would mean nothing.
            if (beech != null && !Encounter.Obstructed(wood, 3f, false))
            {
                int hash = beech.name.GetStableHashCode();
                var trunks = new List<ZDO>();
                for (int i = 0; i < 6; i++)
                {
                    // Six trunks stand at 60° steps on a 4.5 m ring around the spot, outside the 3
                    // m check radius.
                    ZDO trunk = ZDOMan.instance.CreateNewZDO(wood + Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * 4.5f, hash);
                    trunk.SetPrefab(hash);
                    trunks.Add(trunk);
                }
                bool free = !Encounter.Obstructed(wood, 3f, false);
                // A seventh trunk 2 m off the centre lies within the check radius and must block
                // the spot.
                ZDO near = ZDOMan.instance.CreateNewZDO(wood + Vector3.right * 2f, hash);
                near.SetPrefab(hash);
                trunks.Add(near);
                bool blocked = Encounter.Obstructed(wood, 3f, false);
                foreach (ZDO trunk in trunks)
                    ZDOMan.instance.DestroyZDO(trunk);
                Ac(free & blocked, string.Format("a beech wood: six trunks 4.5 m around leave the spot free ({0}), a trunk 2 m off blocks it ({1})", free, blocked));
            }
            else
            {
                Line("  a beech wood: skipped (no prefab or the spot is taken already)");
            }

            // This runs before the minimum levels are lowered, so it sees the real catalog. For
            // each level in the Plains, CanAppear must be true exactly when the pool holds at
            // least six uniques.
            foreach (int level in new[] { 1, 25, 60, 100, 200, 300 })
            {
                List<LootCatalog.EntryDef> pool = Encounters.Wanderer.Pool(level, Heightmap.Biome.Plains);
                bool appears = Encounters.Wanderer.CanAppear(level, Heightmap.Biome.Plains);
                Ac(appears == (pool.Count >= 6), string.Format("real pool at level {0}: {1} global uniques ({2}) - appears: {3}", level, pool.Count, string.Join(AgComma, pool.Select(e => e.Id)), appears));
            }

            // Ensure runs before Uniques is read. Every entry with no sources, or with "global"
            // among them, gets MinLevel 0, and its old value is saved for Cleanup.
            LootCatalog.Ensure();
            foreach (LootCatalog.EntryDef def in LootCatalog.Uniques)
            {
                if (def.Sources == null || def.Sources.Length == 0 || def.Sources.Contains("global"))
                {
                    lowered.Add((def, def.MinLevel));
                    def.MinLevel = 0;
                }
            }
            // A test unique is added only when the catalog lacks it and its item prefab exists,
            // with weight 10 as a global entry.
            foreach (string uid in WandTestUniques)
            {
                if (!LootCatalog.Uniques.Exists(u => u.Id == uid) && LootDrops.ItemPrefab(uid) != null)
                {
                    var def = new LootCatalog.EntryDef
                    {
                        Id = uid,
                        Weight = 10f,
                        MinLevel = 0,
                        Sources = new[] { "global" }
                    };
                    LootCatalog.Uniques.Add(def);
                    injected.Add(def);
                }
            }

            // The wanderer's spot is 5 m ahead, dropped to solid ground when a height is found;
            // otherwise it keeps the player's height.
            Vector3 forward = Fw(p);
            Vector3 at = p.transform.position + forward * 5f;
            if (ZoneSystem.instance.GetSolidHeight(at, out float height, 1000))
                at.y = height;
            int placeLevel = EncounterWorld.PlaceLevel(at);
            Heightmap.Biome biome = EncounterWorld.BiomeAt(at);
            List<LootCatalog.EntryDef> testPool = Encounters.Wanderer.Pool(placeLevel, biome);
            int kinds = testPool.Select(e => Encounters.Wanderer.Kind(e.Id)).Distinct().Count();
            Line(string.Format("  test pool at level {0} ({1}): {2} uniques, {3} kinds", placeLevel, biome, testPool.Count, kinds));
            // Yaw from LookRotation(-forward) turns him toward the player. The third argument is
            // drawn from 900000..909998, and the fixed seed 4242 is passed as the random source.
            ZDO record = WandererDirector.Make(at, Quaternion.LookRotation(-forward).eulerAngles.y, 900000 + UnityEngine.Random.Range(0, 9999), placeLevel, new System.Random(4242));
            // The expected offer count comes from the size of the pool at the same level and biome
            // that Make is given.
            int offers = Encounters.Wanderer.OffersFor(testPool.Count);
            Ac(record != null, string.Format("a wanderer is made with {0} offers", offers));
            if (record == null)
            {
                Cleanup();
                yield break;
            }
            made.Add(record.m_uid);
            ZDOID wid = record.m_uid;

            Encounters.Wanderer wanderer = null;
            // Polls up to 24 times at 0.25 s for a live Wanderer whose network view carries the
            // new record's id.
            for (float waited = 0f; waited < 6f && wanderer == null; waited += 0.25f)
            {
                wanderer = Encounters.Wanderer.All.FirstOrDefault(w =>
                {
                    ZNetView nview = w.GetComponent<ZNetView>();
                    return nview != null && nview.IsValid() && nview.GetZDO().m_uid == wid;
                });
                yield return W(0.25f);
            }
            Ac(wanderer != null, "his object is in the world near the player");
            if (wanderer == null)
            {
                Cleanup();
                yield break;
            }
            string pinId = wanderer.Id;
            // The level must match both the place level used at creation and the level at his
            // current position.
            Ac(wanderer.Level == placeLevel && wanderer.Level == Encounter.LevelAt(wanderer.transform.position), string.Format("level {0} = the level of his place ({1})", wanderer.Level, Encounter.LevelAt(wanderer.transform.position)));
            List<ItemDrop.ItemData> offerList = wanderer.OfferList();
            List<string> ids = offerList.Where(o => o != null).Select(o => o.m_dropPrefab.name).ToList();
            // All offers must be non-null, their count must equal the expected number and no
            // definition may repeat.
            Ac(offerList.Count == offers && ids.Count == offers && ids.Distinct().Count() == offers, string.Format("{0} offers, {1} different definitions: ", offers, offers) + string.Join(AgComma, ids));
            int kindCount = ids.Select(id => Encounters.Wanderer.Kind(id)).Distinct().Count();
            // Kinds are spread as far as the pool allows: a pool with 4 kinds must yield 4
            // distinct kinds among the offers, and larger pools must yield 6.
            Ac(kindCount == Mathf.Min(6, kinds), string.Format("different kinds where the pool allows: {0} of {1} ({2})", kindCount, kinds, string.Join(AgComma, ids.Select(id => Encounters.Wanderer.Kind(id)))));
            Ac(offerList.All(o => o != null && Rarity.Of(o) == ItemRarity.Unique && !Identify.Unidentified(o)), "every offer is unique and identified (properties shown)");
            Ac(ids.All(id => testPool.Exists(e => e.Id == id)), "every offer from the global pool of the place's level");
            foreach (ItemDrop.ItemData offer in offerList)
                Line("    " + offer.m_dropPrefab.name + ": " + string.Join(" | ", LootAffixes.Of(offer).Select(r => r.Def?.Line(r, false) ?? r.Id)));

            // A short camera distance and a look toward his chest, 1 m up, frame the screenshot.
            // The 1.6 s wait gives discovery time to place an active mark.
            GameCamera cam = GameCamera.instance;
            if (cam != null)
                cam.m_distance = 4f;
            p.SetLookDir((wanderer.transform.position + Vector3.up - p.transform.position).normalized, 0f);
            yield return W(1.6f);
            Ac(Pins.Has(pinId, out bool inactive) && !inactive, "discovered within 500 m: an active mark");
            yield return Shot("wanderer-npc", 0.3f);

            wanderer.OpenWindow();
            yield return W(0.8f);
            Ac(HallMapShopWindow.IsOpen && HallMapShopWindow.TestRows == offers, string.Format("the merchants' window shows {0} offers", offers));
            ShopRow row = HallMapShopWindow.TestRow(0);
            Ac(row != null && row.Cost == 0 && row.Item != null && row.Button != null, "an offer: free, the item's tooltip, its own button (" + row?.Price + ", «" + row?.Button + "»)");
            yield return Shot("wanderer-window", 0.2f);

            // The signature of the first six window rows is taken on first open, after a close and
            // reopen, and from a fresh ReadOffers on the stored record; all three must match.
            string firstSig = Sig(Enumerable.Range(0, 6).Select(i => HallMapShopWindow.TestRow(i).Item).ToList());
            HallMapShopWindow.Close();
            yield return W(0.3f);
            wanderer.OpenWindow();
            yield return W(0.6f);
            string againSig = Sig(Enumerable.Range(0, 6).Select(i => HallMapShopWindow.TestRow(i).Item).ToList());
            string readSig = Sig(Encounters.Wanderer.ReadOffers(ZDOMan.instance.GetZDO(wid)));
            Ac(firstSig == againSig && firstSig == readSig, "the offers are the same after reopening and after a fresh read of the record (relog, another character)");
            HallMapShopWindow.Close();

            Inventory inv = p.GetInventory();
            // Stone stacks are added, at most 200 times, until the first offer no longer fits.
            for (int i = 0; i < 200 && inv.CanAddItem(offerList[0], -1); i++)
                inv.AddItem("Stone", 50, 1, 0, 0L, "", false, false);
            // With no room, choosing must leave the state at 0 and put none of the offered items
            // in the bag.
            wanderer.Choose(0);
            yield return W(0.6f);
            Ac(wanderer.StateNow == 0 && !inv.GetAllItems().Any(o => o.m_dropPrefab != null && ids.Contains(o.m_dropPrefab.name)), string.Format("a full bag: no choice made (state {0})", wanderer.StateNow));
            yield return Shot("wanderer-full", 0.1f);

            Clear(p);
            EncounterDesk.Code first = EncounterDesk.Code.No;
            EncounterDesk.Code other = EncounterDesk.Code.No;
            int firstIndex = -1;
            int otherIndex = -1;
            bool firstAnswered = false;
            bool otherAnswered = false;
            // AsPlayer sets the sender's identity: 0 for this player, then 77777 for a second one.
            // Both gift requests are sent before either answer arrives, and it is reset to 0
            // afterwards.
            EncounterDesk.AsPlayer = 0L;
            EncounterDesk.Send(wid, EncounterDesk.Op.Gift, 2, (code, index) =>
            {
                first = code;
                firstIndex = index;
                firstAnswered = true;
            });
            EncounterDesk.AsPlayer = 77777L;
            EncounterDesk.Send(wid, EncounterDesk.Op.Gift, 4, (code, index) =>
            {
                other = code;
                otherIndex = index;
                otherAnswered = true;
            });
            EncounterDesk.AsPlayer = 0L;
            // Waits up to 3 s, checking every 0.1 s, for both callbacks.
            for (float waited = 0f; waited < 3f && !(firstAnswered & otherAnswered); waited += 0.1f)
                yield return W(0.1f);
            Ac(first == EncounterDesk.Code.Ok && other == EncounterDesk.Code.Taken, string.Format("two choices at once: one winner (me {0}, other {1})", first, other));

            ZDO rec = ZDOMan.instance.GetZDO(wid);
            // Before delivery the record must hold state 1, choice 2 and this player as the
            // receiver, with done false. The default for done is true, so a missing key fails the
            // check.
            Ac(rec.GetInt("pt.enc.state", 0) == 1 && rec.GetInt("pt.wand.choice", -1) == 2 && rec.GetLong("pt.enc.by", 0L) == p.GetPlayerID() && !rec.GetBool("pt.wand.done", true), "the record holds the gift, its receiver and «not yet delivered» before the delivery");
            EncounterDesk.Code again = EncounterDesk.Code.No;
            int againIndex = -1;
            // A repeated request from the winner asks for index 5 but must get Ok with the already
            // chosen index 2.
            EncounterDesk.Send(wid, EncounterDesk.Op.Gift, 5, (code, index) =>
            {
                again = code;
                againIndex = index;
            });
            yield return W(0.3f);
            Ac(again == EncounterDesk.Code.Ok && againIndex == 2, string.Format("asked again before delivery: the same gift ({0}, {1})", again, againIndex));

            // firstIndex comes from the winning callback, so delivery uses the index the desk
            // confirmed.
            wanderer.Deliver(firstIndex);
            yield return W(0.6f);
            // Exactly one copy of offer 2 must be in the bag, and the record must be marked done.
            string gift = offerList[2].m_dropPrefab.name;
            int got = p.GetInventory().GetAllItems().Count(o => o.m_dropPrefab != null && o.m_dropPrefab.name == gift);
            Ac(got == 1 && rec.GetBool("pt.wand.done", false), string.Format("delivered once: {0} x {1}, done {2}", got, gift, rec.GetBool("pt.wand.done", false)));
            EncounterDesk.Code late = EncounterDesk.Code.Ok;
            // After delivery any further request must be answered Taken.
            EncounterDesk.Send(wid, EncounterDesk.Op.Gift, 3, (code, index) => late = code);
            yield return W(0.3f);
            Ac(late == EncounterDesk.Code.Taken, string.Format("after the gift every request is refused ({0})", late));

            wanderer.OpenWindow();
            yield return W(0.6f);
            Ac(!HallMapShopWindow.IsOpen, "the window does not stay open after the gift");
            // The expected text is looked up through L.Id with its English fallback, so the check
            // follows the active language.
            Ac(wanderer.GetHoverText().Contains(L.Id("enc.wand.given", "The gift has already been given")), "hover: the gift has already been given");
            p.SetLookDir((wanderer.transform.position + Vector3.up - p.transform.position).normalized, 0f);
            yield return W(1.3f);
            // Here the out value must be true, meaning the mark still exists but is inactive.
            Ac(Pins.Has(pinId, out bool given) & given, "the mark is inactive after the gift");
            yield return Shot("wanderer-given", 0.2f);

            // A linger of 1 with the director running lets it try to remove him. With the player a
            // few metres away he must stay, in state 1, after 7 s.
            Tunables.TestSet("wanderer.linger", 1f);
            WandererDirector.Paused = false;
            yield return W(7f);
            Ac(ZDOMan.instance.GetZDO(wid) != null && wanderer.StateNow == 1, "a player within 80 m: he does not vanish");
            Vector3 oldPos = wanderer.transform.position;
            int oldSerial = WandererDirector.Read()?.Serial ?? -1;
            // The player is moved 130 m back, 0.5 m above solid ground, or above the generated
            // terrain height when no solid height is found.
            Vector3 away = oldPos - forward * 130f;
            away.y = (ZoneSystem.instance.GetSolidHeight(away, out float ground, 1000) ? ground : WorldGenerator.instance.GetHeight(away.x, away.z)) + 0.5f;
            Move(p, away);
            yield return W(0.5f);
            Line(string.Format("  moved away: {0:0} m from him, nearest player for the server {1:0} m", Utils.DistanceXZ(p.transform.position, oldPos), EncounterWorld.NearestPlayer(oldPos)));
            // Waits up to 25 s, in 0.5 s steps, until the director reports an active wanderer
            // whose serial differs from the old one.
            for (float waited = 0f; waited < 25f && (WandererDirector.Read() == null || WandererDirector.Read().Serial == oldSerial); waited += 0.5f)
                yield return W(0.5f);

            // The director is paused again, so the new state stays fixed while it is checked.
            WandererDirector.Paused = true;
            WandererDirector.Active next = WandererDirector.Read();
            Ac(ZDOMan.instance.GetZDO(wid) == null, "everyone farther than 80 m: he vanished (his record is gone)");
            Ac(next != null && next.Serial != oldSerial, "one new wanderer is active: " + (next != null ? next.Id : AgNone));
            if (next != null)
            {
                float dist = Utils.DistanceXZ(next.Pos, oldPos);
                // The new place must be at least 2000 m from the old one on the horizontal plane.
                Ac(dist >= 2000f, string.Format("the new place is {0:0} m from the last (>= 2000)", dist));
                ZDO nextRecord = ZDOMan.instance.GetZDO(next.Zdo);
                // The expected count uses the new record's stored level, or 1 when the record is
                // missing, and the biome at the new position.
                int nextOffers = Encounters.Wanderer.OffersFor(Encounters.Wanderer.Pool(nextRecord != null ? nextRecord.GetInt("pt.enc.lvl", 1) : 1, EncounterWorld.BiomeAt(new Vector3(next.Pos.x, 0f, next.Pos.z))).Count);
                bool waiting = nextRecord != null
                    && Encounters.Wanderer.ReadOffers(nextRecord).Count(o => o != null) == nextOffers
                    && nextRecord.GetInt("pt.enc.state", -1) == 0;
                Ac(waiting, string.Format("the new wanderer has his own {0} offers, waiting", nextOffers));
                // Valid is called with the same inputs the director uses: the old position, bases
                // within SweepRadius and the wards.
                Ac(WandererDirector.Valid(new Vector3(next.Pos.x, 0f, next.Pos.z), oldPos, Bases.Scan(SweepRadius, 100000), Bases.Wards(), out float _), "the new place is valid (land, away from bases, wards and locations)");
                // The new record is listed so that Cleanup destroys it.
                if (nextRecord != null)
                    made.Add(nextRecord.m_uid);
                yield return W(1.5f);
                Ac(!Pins.Has(pinId, out bool _), "the old mark is removed");
                Ac(!Pins.Has(next.Id, out bool _), "the new place is not marked until discovered");
            }

            EncounterDesk.Code old = EncounterDesk.Code.Ok;
            // A request to the removed record must now get Gone.
            EncounterDesk.Send(wid, EncounterDesk.Op.Gift, 1, (code, index) => old = code);
            yield return W(0.3f);
            Ac(old == EncounterDesk.Code.Gone, string.Format("the old place gives nothing again ({0})", old));
            // The player is returned to 5 m behind the old spot, 1 m up, before Cleanup runs.
            Move(p, oldPos - forward * 5f + Vector3.up);
            Cleanup();
            Line("  wanderer: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
