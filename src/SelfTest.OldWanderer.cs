/*
 * A coroutine that runs an end-to-end check of the wandering merchant against the live world and
 * records each result through SelfTest.Ac, whose failures are reported at the end through acBad.
 * First it probes where the wanderer may stand among real rock and tree prefabs. Then it loosens
 * the unique catalog so a pool exists and spawns one wanderer through WandererDirector.Make. It
 * then drives his window, a full bag, two simultaneous requests, a delayed delivery, lingering and
 * relocation, in that order, because each stage relies on the record state the previous one left.
 * The director stays paused except where the test wants it to act, and the local restore function
 * undoes catalog changes, keys and spawned records on every exit path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PassiveTree
{
    /// <summary>
    /// The wandering merchants, end to end: the place and its mark, the
    /// window and its offers (and after a fresh read of the record), a full
    /// bag, two choices at once, the gift (and that it is given once, even
    /// when the two press together), leaving and the new place.
    /// </summary>
    public static partial class SelfTest
    {
        // ----------------------------------------------------- the wanderer

        private static IEnumerator WandererStep(Player p)
        {
            // Paired with ErrStop in the summary line, which reports the errors counted between
            // the two calls.
            SelfTest.ErrStart();
            SelfTest.acBad = 0;
            SelfTest.Clear(p);
            p.SetGodMode(true);
            yield return SelfTest.ToArena(p);

            // Stops the director from moving or removing the wanderer while the test sets things
            // up; it is unpaused only for the lingering and relocation stages and paused again
            // right after each.
            bool wasPaused = PassiveTree.Encounters.WandererDirector.Paused;
            PassiveTree.Encounters.WandererDirector.Paused = true;
            // The three keys are reset to an empty value in restore, so the test leaves no active,
            // last or serial wanderer behind.
            var kActive = SelfTest.KeyOf("pov_wand_at");
            var kLast = SelfTest.KeyOf("pov_wand_last");
            var kSerial = SelfTest.KeyOf("pov_wand_serial");
            // Catalog entries the test adds; restore removes exactly these and no others.
            List<PassiveTree.Loot.LootCatalog.EntryDef> injected =
                new List<PassiveTree.Loot.LootCatalog.EntryDef>();
            // Each lowered entry paired with its original MinLevel, so restore can put the true
            // gate back.
            List<ValueTuple<PassiveTree.Loot.LootCatalog.EntryDef, int>> lowered =
                new List<ValueTuple<PassiveTree.Loot.LootCatalog.EntryDef, int>>();
            // Record ids of every wanderer the test creates; restore destroys both the live object
            // and the record for each.
            List<ZDOID> made = new List<ZDOID>();

            // The places of the rocks and trees (Encounter.SolidReach,
            // Obstructed): the reaches are read from the real prefabs, and a
            // spot one metre inside the reach is taken.
            foreach ((string name, float atLeast) in new[]
            {
                ("rock1_mountain", 3f), ("rock3_mountain", 3f), ("Rock_7", ArenaBumpsMax),
                ("Beech1", 0f),
            })
            {
                // A missing prefab only logs a line and skips that entry, so the check count
                // varies with the installed content.
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) { SelfTest.Line("  " + name + ": no prefab"); continue; }
                float reach = Encounter.SolidReach(prefab);
                // The accepted range is [atLeast, beyond): for rock1_mountain, a reach of 2.9 m or
                // 40 m fails, while 12 m passes; beeches must stay under 3 m.
                float beyond = name.StartsWith("Beech") ? 3f : 40f;
                SelfTest.Ac(reach >= atLeast && reach < beyond,
                    name + ": solid reach " + reach.ToString("0.0") + " m from its centre (want "
                    + atLeast + ".." + beyond + ")");
                // Only reaches of at least 3 m are probed; a beech normally stays below that and
                // is covered by the wood test instead.
                if (reach >= 3f)
                {
                    Vector3 ahead = p.transform.position + p.transform.forward * 60f;
                    // The probe centre is put reach - 1 m to the right of ahead, so ahead lies one
                    // metre inside the solid reach; with reach 6 the probe sits 5 m away.
                    Vector3 inside = ahead + Vector3.right * (reach - 1f);
                    ZDO probe = ZDOMan.instance.CreateNewZDO(inside,
                        prefab.name.GetStableHashCode());
                    probe.SetPrefab(prefab.name.GetStableHashCode());
                    bool blocked = Encounter.Obstructed(ahead, 3f);
                    // free is only printed, not checked, because other arena objects may occupy
                    // the spot 5 m to the left.
                    bool free = !Encounter.Obstructed(ahead + Vector3.left * 5f, 3f);
                    // The probe record is destroyed before the check so a failing check cannot
                    // leave it in the world.
                    ZDOMan.instance.DestroyZDO(probe);
                    SelfTest.Ac(blocked, name + ": a spot " + (reach - 1f).ToString("0.0") + " m"
                        + " from its centre is obstructed (" + blocked + "); one 5 m"
                        + " further: clear " + free + " (other things of the arena may stand there)");
                }
            }

            // a forest: six trunks set around a spot as a beech wood stands
            // them (4.5 m from the wood's centre) leave the spot free; one
            // more 2 m off takes it.
            GameObject beech = ZNetScene.instance.GetPrefab("Beech1");
            // The wood is built 60 m behind the player, on the side opposite the rock probes.
            Vector3 woodSpot = p.transform.position - p.transform.forward * 60f;
            // If the spot is already obstructed, the test could not tell whether the trees caused
            // it, so it is skipped.
            if (beech != null && !Encounter.Obstructed(woodSpot, 3f))
            {
                int beechHash = beech.name.GetStableHashCode();
                List<ZDO> wood = new List<ZDO>();
                for (int i = 0; i < 6; i++)
                {
                    // Trunks go at 0, 60, ..., 300 degrees on a 4.5 m circle, spaced as in a beech
                    // wood.
                    ZDO tree = ZDOMan.instance.CreateNewZDO(
                        woodSpot + Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * 4.5f,
                        beechHash);
                    tree.SetPrefab(beechHash);
                    wood.Add(tree);
                }
                // Measured before the seventh trunk is added, so clear reflects the ring alone.
                bool clear = !Encounter.Obstructed(woodSpot, 3f);
                // The seventh trunk, 2 m to the right, must be enough on its own to block the
                // spot.
                ZDO btrunk = ZDOMan.instance.CreateNewZDO(woodSpot + Vector3.right * 2f,
                    beechHash);
                btrunk.SetPrefab(beechHash);
                wood.Add(btrunk);
                bool blocked0 = Encounter.Obstructed(woodSpot, 3f);
                // All seven records are removed before the check, whatever its outcome.
                foreach (ZDO z in wood) { ZDOMan.instance.DestroyZDO(z); }
                SelfTest.Ac(clear && blocked0,
                    "a beech wood: six trunks 4.5 m around leave the spot free (" + clear
                    + "), a trunk 2 m off blocks it (" + blocked0 + ")");
            }
            else SelfTest.Line("  a beech wood: skipped (no prefab or the spot is taken already)");

            // the real pool: global uniques can already appear
            foreach (int lvl in new[] { 1, 25, 60, 100, 200, 300 })
            {
                List<PassiveTree.Loot.LootCatalog.EntryDef> pool =
                    PassiveTree.Encounters.Wanderer.Pool(lvl, Heightmap.Biome.Plains);
                bool can = PassiveTree.Encounters.Wanderer.CanAppear(lvl, Heightmap.Biome.Plains);
                // C# compares as can == (pool.Count >= 6): the wanderer may appear exactly when
                // the pool holds six or more uniques, at every listed level.
                SelfTest.Ac(can == pool.Count >= 6,
                    "real pool at level " + lvl + ": " + pool.Count + " global uniques ("
                    + string.Join(AgComma, pool.Select(e => e.Id)) + ") - appears: " + can);
            }

            // the pool needs at least six, so the test loads some global
            // uniques - remembering the true ones
            PassiveTree.Loot.LootCatalog.Ensure();
            // Every unique with no sources or with "global" gets MinLevel 0 so that low levels
            // have a pool; the original level is kept in lowered first.
            foreach (PassiveTree.Loot.LootCatalog.EntryDef u in PassiveTree.Loot.LootCatalog.Uniques)
            {
                if (u.Sources == null || u.Sources.Length == 0
                    || u.Sources.Contains("global"))
                {
                    lowered.Add(new ValueTuple<PassiveTree.Loot.LootCatalog.EntryDef, int>(u, u.MinLevel));
                    u.MinLevel = 0; // global ones gate at MinLevel too
                }
            }
            // Test uniques are added only when no entry with that id exists and the item prefab is
            // found, with weight 10 and the global source.
            foreach (string uid in WandTestUniques)
            {
                if (!PassiveTree.Loot.LootCatalog.Uniques.Exists(u => u.Id == uid)
                    && PassiveTree.Loot.LootDrops.ItemPrefab(uid) != null)
                {
                    PassiveTree.Loot.LootCatalog.EntryDef d =
                        new PassiveTree.Loot.LootCatalog.EntryDef();
                    d.Id = uid;
                    d.Weight = 10f;
                    d.MinLevel = 0;
                    d.Sources = new[] { "global" };
                    PassiveTree.Loot.LootCatalog.EntryDef ed = d;
                    PassiveTree.Loot.LootCatalog.Uniques.Add(ed);
                    injected.Add(ed);
                }
            }

            Vector3 fwd = SelfTest.Fw(p);
            // The wanderer's spot is 5 m ahead, dropped onto solid ground when a height is found;
            // otherwise the player's own height is kept.
            Vector3 spot = p.transform.position + fwd * 5f;
            float sh;
            if (ZoneSystem.instance.GetSolidHeight(spot, out sh, 1000)) spot.y = sh;
            int place = PassiveTree.Encounters.EncounterWorld.PlaceLevel(spot);
            Heightmap.Biome biome = PassiveTree.Encounters.EncounterWorld.BiomeAt(spot);
            List<PassiveTree.Loot.LootCatalog.EntryDef> testPool = Wanderer.Pool(place, biome);
            // The number of distinct kinds in the pool, which bounds how many different kinds the
            // offers can show.
            int kinds = testPool.Select(e => Wanderer.Kind(e.Id)).Distinct().Count();
            SelfTest.Line("  test pool at level " + place + " (" + biome + "): "
                + testPool.Count + " uniques, " + kinds + " kinds");

            // The yaw faces him back toward the player; the id falls in 900000..909998 because the
            // int Range excludes its maximum; the seeded System.Random fixes the draw.
            ZDO rec = PassiveTree.Encounters.WandererDirector.Make(spot,
                Quaternion.LookRotation(-fwd).eulerAngles.y,
                900000 + Random.Range(0, 9999), place, new System.Random(4242));
            // The expected offer count is derived from the pool size, the same way the wanderer
            // derives it.
            int want = Wanderer.OffersFor(testPool.Count);
            SelfTest.Ac(rec != null, "a wanderer is made with " + want + " offers");
            // restore runs on each early exit too, so the lowered levels and injected entries
            // never outlive the test.
            if (rec == null) { restore(); yield break; }
            made.Add(rec.m_uid);
            ZDOID wid = rec.m_uid;
            Wanderer w = null;
            // Polls up to 6 s in 0.25 s steps for the object spawned from the record.
            for (float t = 0f; t < 6f && w == null; t += 0.25f)
            {
                w = PassiveTree.Encounters.Wanderer.All.FirstOrDefault(x => x.ZdoId == wid);
                yield return SelfTest.W(0.25f);
            }
            SelfTest.Ac(w != null, "his object is in the world near the player");
            if (w == null) { restore(); yield break; }
            string id = w.Id;
            SelfTest.Ac(w.Level == place && w.Level == Encounter.LevelAt(w.transform.position),
                "level " + w.Level + " = the level of his place ("
                + Encounter.LevelAt(w.transform.position) + ")");

            List<ItemDrop.ItemData> offers = w.OfferList();
            // Null offers are dropped here, so requiring ids.Count == want also proves that no
            // offer is null.
            List<string> ids = offers.Where(o => o != null)
                .Select(o => o.m_dropPrefab.name).ToList();
            SelfTest.Ac(offers.Count == want && ids.Count == want
                && ids.Distinct().Count() == want,
                want + " offers, " + want + " different definitions: "
                + string.Join(AgComma, ids));
            // Offers must cover as many different kinds as the pool has, up to six: a pool with 4
            // kinds needs 4 distinct kinds among the offers, one with 9 kinds needs 6.
            int needKinds = Mathf.Min(6, kinds);
            int shown = ids.Select(Wanderer.Kind).Distinct().Count();
            SelfTest.Ac(shown == needKinds,
                "different kinds where the pool allows: " + shown + " of "
                + kinds + " (" + string.Join(AgComma, ids.Select(Wanderer.Kind)) + ")");
            SelfTest.Ac(offers.All(o => o != null && Rarity.Of(o) == ItemRarity.Unique
                && !Identify.Unidentified(o)), "every offer is unique and identified (properties shown)");
            SelfTest.Ac(ids.All(id2 => testPool.Any(d => d.Id == id2)),
                "every offer from the global pool of the place's level");
            foreach (ItemDrop.ItemData o in offers)
                SelfTest.Line("    " + o.m_dropPrefab.name + ": "
                    + string.Join(" | ", LootAffixes.Of(o).Select(r => r.Def?.Line(r, false) ?? r.Id)));

            GameCamera cam = GameCamera.instance;
            // A short camera distance and a look at his chest frame him for the screenshot; the
            // 1.6 s wait gives discovery time to run.
            if (cam != null) cam.m_distance = 4f;
            p.SetLookDir((w.transform.position + Vector3.up - p.transform.position).normalized, 0f);
            yield return SelfTest.W(1.6f);
            // The check expects a pin for his id with the out flag false, which this test treats
            // as the active mark.
            SelfTest.Ac(PassiveTree.Encounters.Pins.Has(id, out bool ourMark) && !ourMark,
                "discovered within 500 m: an active mark");
            yield return SelfTest.Shot("wanderer-npc", ArenaBumpsMax);

            // the merchants' window: free offers, the same after reopening
            // and after a fresh read of the record
            w.OpenWindow();
            yield return SelfTest.W(0.8f);
            // The window must be open and list exactly want rows.
            SelfTest.Ac(HallMapShopWindow.IsOpen && HallMapShopWindow.TestRows == want,
                "the merchants' window shows " + want + " offers");
            ShopRow r0 = HallMapShopWindow.TestRow(0);
            SelfTest.Ac(r0 != null && r0.Cost == 0 && r0.Item != null && r0.Button != null,
                "an offer: free, the item's tooltip, its own button ("
                + r0?.Price + ", «" + r0?.Button + "»)");
            yield return SelfTest.Shot("wanderer-window", 0.2f);
            // The signature of the shown rows is compared with the one after reopening and with
            // ReadOffers on a freshly fetched record, which stands in for a relog or another
            // character.
            string sig = SelfTest.Sig(Enumerable.Range(0, 6)
                .Select(i => HallMapShopWindow.TestRow(i).Item).ToList());
            HallMapShopWindow.Close();
            yield return SelfTest.W(ArenaBumpsMax);
            w.OpenWindow();
            yield return SelfTest.W(0.6f);
            string sigAgain = SelfTest.Sig(Enumerable.Range(0, 6)
                .Select(i => HallMapShopWindow.TestRow(i).Item).ToList());
            string sigRead = SelfTest.Sig(Wanderer.ReadOffers(ZDOMan.instance.GetZDO(wid)));
            SelfTest.Ac(sig == sigAgain && sig == sigRead,
                "the offers are the same after reopening and after a fresh read of the record"
                + " (relog, another character)");
            HallMapShopWindow.Close();

            // a full bag: no choice
            Inventory inv = p.GetInventory();
            // Stones are added until the first offer no longer fits, capped at 200 adds so an
            // ever-accepting bag cannot loop forever.
            for (int f = 0; f < 200 && inv.CanAddItem(offers[0], -1); f++)
                inv.AddItem("Stone", 50, 1, 0, 0L, "", false);
            w.Choose(0);
            yield return SelfTest.W(0.6f);
            // The choice must be refused: state stays 0 and no offered item reaches the bag.
            SelfTest.Ac(w.StateNow == 0 && !inv.GetAllItems().Any(z => ids.Contains(z.m_dropPrefab.name)),
                "a full bag: no choice made (state " + w.StateNow + ")");
            yield return SelfTest.Shot("wanderer-full", 0.1f);
            // Empties the bag so the following requests have room.
            SelfTest.Clear(p);

            EncounterDesk.Code c1 = EncounterDesk.Code.No;
            EncounterDesk.Code c2 = EncounterDesk.Code.No;
            int i1 = -1, i2 = -1;
            bool a1 = false, a2 = false;
            // Both requests are sent before any wait, so they race; the first is sent as the real
            // player (0) and the second under an id no player holds.
            EncounterDesk.AsPlayer = 0L;
            EncounterDesk.Send(wid, EncounterDesk.Op.Gift, 2,
                (code, choice) => { c1 = code; i1 = choice; a1 = true; });
            EncounterDesk.AsPlayer = 77777L; // an impossible id - never yours
            EncounterDesk.Send(wid, EncounterDesk.Op.Gift, 4,
                (code, choice) => { c2 = code; i2 = choice; a2 = true; });
            EncounterDesk.AsPlayer = 0L;
            // Waits up to 3 s for both answers; a missing answer leaves its code at No and fails
            // the check.
            for (float t = 0f; t < 3f && !(a1 && a2); t += 0.1f) yield return SelfTest.W(0.1f);
            SelfTest.Ac(c1 == EncounterDesk.Code.Ok && c2 == EncounterDesk.Code.Taken,
                "two choices at once: one winner (me " + c1 + ", other " + c2 + ")");
            ZDO grec = ZDOMan.instance.GetZDO(wid);
            // The done flag is read with a default of true, so an absent key fails the check just
            // as a set one does.
            SelfTest.Ac(grec.GetInt("pt.enc.state", 0) == 1
                && grec.GetInt("pt.wand.choice", -1) == 2
                && grec.GetLong("pt.enc.by", 0L) == p.GetPlayerID()
                && !grec.GetBool("pt.wand.done", true),
                "the record holds the gift, its receiver and «not yet delivered» before the delivery");
            // asked again before delivery - the same record, the same answer
            EncounterDesk.Code c3 = EncounterDesk.Code.No;
            int i3 = -1;
            // A different index (5) is asked for, yet the answer must repeat the stored choice 2
            // with Ok.
            EncounterDesk.Send(wid, EncounterDesk.Op.Gift, 5,
                (code, choice) => { c3 = code; i3 = choice; });
            yield return SelfTest.W(ArenaBumpsMax);
            SelfTest.Ac(c3 == EncounterDesk.Code.Ok && i3 == 2, "asked again before delivery: the same gift (" + c3 + ", " + i3 + ")");
            // the receiver's bag is full at the delivery - the gift waits:
            // no item, no «done»
            string owedGift = offers[i1].m_dropPrefab.name;
            for (int f = 0; f < 200 && inv.CanAddItem(offers[i1], -1); f++)
                inv.AddItem("Stone", 50, 1, 0, 0L, "", false);
            // Delivery into a full bag must neither give the item nor set the done flag.
            w.Deliver(i1);
            yield return SelfTest.W(0.4f);
            SelfTest.Ac(!grec.GetBool("pt.wand.done", true)
                && !inv.GetAllItems().Any(z => z.m_dropPrefab.name == owedGift),
                "a full bag at the delivery: the gift waits (not delivered, not done)");

            // everyone gone with the gift owed: he waits for its receiver
            Tunables.TestSet("wanderer.linger", 1f);
            PassiveTree.Encounters.WandererDirector.Paused = false;
            Vector3 backPos = p.transform.position;
            Vector3 far = w.transform.position - fwd * 130f;
            float wh;
            // Height comes from solid ground when found, else from the generated terrain, plus 0.5
            // m so the player does not land inside the ground.
            far.y = (ZoneSystem.instance.GetSolidHeight(far, out wh, 1000)
                ? wh : WorldGenerator.instance.GetHeight(far.x, far.z)) + 0.5f;
            SelfTest.Move(p, far);
            yield return SelfTest.W(9f);
            ZDO waiting = ZDOMan.instance.GetZDO(wid);
            SelfTest.Ac(waiting != null
                && waiting.GetInt("pt.enc.state", -1) == 1,
                "everyone " + EncounterWorld.NearestPlayer(grec.GetPosition()).ToString("0")
                + " m away with the gift owed: he waits for its receiver (state "
                + waiting?.GetInt("pt.enc.state", -1) + ")");
            PassiveTree.Encounters.WandererDirector.Paused = true;
            // A null value clears the test override of the tunable.
            Tunables.TestSet("wanderer.linger", null);
            SelfTest.Move(p, backPos);
            yield return SelfTest.W(2f);

            // the receiver comes back: the gift arrives
            SelfTest.Clear(p);
            // The player, inventory and wanderer object are fetched again after the move instead
            // of reusing the earlier references.
            p = Player.m_localPlayer;
            inv = p.GetInventory();
            w = null;
            for (float t = 0f; t < 6f && w == null; t += 0.25f)
            {
                w = PassiveTree.Encounters.Wanderer.All.FirstOrDefault(x => x.ZdoId == wid);
                yield return SelfTest.W(0.25f);
            }
            if (w == null) { SelfTest.Ac(false, "his object back near the player"); restore(); yield break; }
            // With the gift owed to this player, the hover must offer to take the waiting gift.
            SelfTest.Ac(w.GetHoverText().Contains(L.Id("enc.wand.take-waiting", "Take your gift")),
                "back at him: «Take your gift»");
            w.Deliver(i1);
            yield return SelfTest.W(0.6f);
            string gift = offers[2].m_dropPrefab.name;
            // Exactly one copy must arrive and the done flag must now be set.
            int n = p.GetInventory().GetAllItems().Count(z => z.m_dropPrefab.name == gift);
            SelfTest.Ac(n == 1 && grec.GetBool("pt.wand.done", false),
                "delivered once: " + n + " x " + gift + ", done " + grec.GetBool("pt.wand.done", false));

            // after the gift every request is refused and the window stays shut
            EncounterDesk.Code c4 = EncounterDesk.Code.Ok;
            EncounterDesk.Send(wid, EncounterDesk.Op.Gift, 3,
                (code, choice) => { c4 = code; });
            yield return SelfTest.W(ArenaBumpsMax);
            SelfTest.Ac(c4 == EncounterDesk.Code.Taken,
                "after the gift every request is refused (" + c4 + ")");
            w.OpenWindow();
            yield return SelfTest.W(0.6f);
            // Opening must not leave the window open once the gift is given.
            SelfTest.Ac(!HallMapShopWindow.IsOpen, "the window does not stay open after the gift");
            SelfTest.Ac(w.GetHoverText().Contains(
                L.Id("enc.wand.given", "The gift has already been given")),
                "hover: the gift has already been given");

            // the mark stays inactive after the gift
            p.SetLookDir((w.transform.position + Vector3.up - p.transform.position).normalized, 0f);
            yield return SelfTest.W(1.3f);
            SelfTest.Ac(PassiveTree.Encounters.Pins.Has(id, out bool stillOurs) & stillOurs,
                "the mark is inactive after the gift");
            yield return SelfTest.Shot("wanderer-given", 0.2f);

            // after the gift, with a player near: he does not vanish
            Tunables.TestSet("wanderer.linger", 1f);
            PassiveTree.Encounters.WandererDirector.Paused = false;
            yield return SelfTest.W(7f);
            SelfTest.Ac(ZDOMan.instance.GetZDO(wid) != null && w.StateNow == 1,
                "a player within 80 m: he does not vanish");

            // the player leaves: everyone more than 80 m away - he goes, and a
            // new place comes up, unmarked
            Vector3 oldPos = w.transform.position;
            // -1 when nothing is active, so any new serial counts as a change.
            int oldSerial = PassiveTree.Encounters.WandererDirector.Read()?.Serial ?? -1;
            Vector3 farWalk = oldPos - fwd * 130f;
            farWalk.y = (ZoneSystem.instance.GetSolidHeight(farWalk, out float wh2, 1000)
                ? wh2 : WorldGenerator.instance.GetHeight(farWalk.x, farWalk.z)) + 0.5f;
            SelfTest.Move(p, farWalk);
            yield return SelfTest.W(0.5f);
            SelfTest.Line("  moved away: " + Utils.DistanceXZ(p.transform.position, oldPos).ToString("0")
                + " m from him, nearest player for the server "
                + PassiveTree.Encounters.EncounterWorld.NearestPlayer(oldPos).ToString("0") + " m");
            // Waits up to 25 s, in 0.5 s steps, until the director reports an active wanderer
            // whose serial differs from the old one.
            for (float t = 0f; t < 25f && !(PassiveTree.Encounters.WandererDirector.Read() is PassiveTree.Encounters.WandererDirector.Active a0 && a0.Serial != oldSerial); t += 0.5f)
                yield return SelfTest.W(0.5f);
            // Paused again before checking, so the director cannot move on while the new place is
            // inspected.
            PassiveTree.Encounters.WandererDirector.Paused = true;
            PassiveTree.Encounters.WandererDirector.Active now = PassiveTree.Encounters.WandererDirector.Read();
            SelfTest.Ac(ZDOMan.instance.GetZDO(wid) == null, "everyone farther than 80 m: he vanished (his record is gone)");
            SelfTest.Ac(now != null && now.Serial != oldSerial, "one new wanderer is active: " + (now != null ? now.Id : AgNone));
            if (now != null)
            {
                float dd = Utils.DistanceXZ(now.Pos, oldPos);
                // The new place must lie at least 2000 m, horizontally, from the old one.
                SelfTest.Ac(dd >= 2000f, "the new place is " + dd.ToString("0")
                    + " m from the last (>= 2000)");
                ZDO nrec = ZDOMan.instance.GetZDO(now.Zdo);
                // The expected count uses the level stored in the new record (1 if absent) and the
                // biome at his flat position.
                int nCount = Wanderer.OffersFor(Wanderer.Pool(nrec?.GetInt("pt.enc.lvl", 1) ?? 1,
                    PassiveTree.Encounters.EncounterWorld.BiomeAt(new Vector3(now.Pos.x, 0f, now.Pos.z))).Count);
                SelfTest.Ac(nrec != null && Wanderer.ReadOffers(nrec).Count(o => o != null) == nCount && nrec.GetInt("pt.enc.state", -1) == 0,
                    "the new wanderer has his own " + nCount + " offers, waiting");
                // The new place is rechecked against a fresh scan of bases and wards, with the old
                // position as the last place.
                SelfTest.Ac(PassiveTree.Encounters.WandererDirector.Valid(
                    new Vector3(now.Pos.x, 0f, now.Pos.z), oldPos,
                    PassiveTree.Encounters.Bases.Scan(40f, 100000),
                    PassiveTree.Encounters.Bases.Wards(), out _),
                    "the new place is valid (land, away from bases, wards and locations)");
                // The new record joins made so restore removes it as well.
                if (nrec != null) made.Add(nrec.m_uid);
                yield return SelfTest.W(1.5f);
                // The old pin must be gone, and the new id must have none until discovered.
                SelfTest.Ac(!PassiveTree.Encounters.Pins.Has(id, out _), "the old mark is removed");
                SelfTest.Ac(!PassiveTree.Encounters.Pins.Has(now.Id, out _),
                    "the new place is not marked until discovered");
            }

            // the old place gives nothing again
            EncounterDesk.Code c5 = EncounterDesk.Code.Ok;
            EncounterDesk.Send(wid, EncounterDesk.Op.Gift, 1,
                (code, choice) => { c5 = code; });
            yield return SelfTest.W(ArenaBumpsMax);
            SelfTest.Ac(c5 == EncounterDesk.Code.Gone, "the old place gives nothing again (" + c5 + ")");
            // Brings the player back near the old place before cleaning up.
            SelfTest.Move(p, oldPos - fwd * 5f + Vector3.up);
            restore();
            SelfTest.Line("  wanderer: " + (SelfTest.acBad == 0 ? "OK" : SelfTest.acBad + " FAIL(s)")
                + "; errors: " + SelfTest.ErrStop());
            yield break;

            // The undo shared by every exit: removes only the injected entries, puts each lowered
            // MinLevel back, clears the three keys when found, destroys every live object and
            // record the test made, empties the bag and ends god mode.
            void restore()
            {
                foreach (PassiveTree.Loot.LootCatalog.EntryDef u in injected)
                    PassiveTree.Loot.LootCatalog.Uniques.Remove(u);
                foreach (ValueTuple<PassiveTree.Loot.LootCatalog.EntryDef, int> lw in lowered)
                    lw.Item1.MinLevel = lw.Item2;
                kActive.Key?.Set("");
                kLast.Key?.Set("");
                kSerial.Key?.Set("");
                foreach (ZDOID placed in made)
                {
                    GameObject live = Encounter.FindPrefab(placed);
                    if (live != null) ZNetScene.instance.Destroy(live);
                    ZDO z = ZDOMan.instance.GetZDO(placed);
                    if (z != null) ZDOMan.instance.DestroyZDO(z);
                }
                SelfTest.Clear(p);
                p.SetGodMode(false);
                Tunables.TestSet("wanderer.linger", null);
                PassiveTree.Encounters.WandererDirector.Paused = wasPaused;
            }
        }
    }
}
