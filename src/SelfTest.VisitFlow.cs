/*
 * Drives a full visit of the trader Sigrid through the game, as one coroutine that builds the
 * scene, steps the director by hand and checks each stage with Ac. The order of the stages
 * matters. Bed placement makes a base, day keys control the roll, Arrive places the stall, and her
 * shop is then opened, bought from and closed before her departure is forced. The world keys it
 * changes are read first and put back by the local Stop, which also deletes every bed and record
 * it made. Stop runs on each early exit as well as at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The sigrid visit check: claimed beds side by side make one base, the day roll and its
        /// pause, her arrival near the base, her shop, a purchase by two buyers at once, a refused
        /// one, and her leaving the next day.
        /// </summary>
        private static IEnumerator VisitFlow(Player p)
        {
            ErrStart();
            // acBad is what the closing line reports as the number of failures, so it starts at
            // zero for this check alone.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            // Stays set for the whole check and is cleared only in Stop, so the director moves
            // just at the explicit Step and SweepNow calls below.
            SigridDirector.Paused = true;
            // The current values of the five director keys, kept so that Stop can put them back as
            // they were; a null means the key was absent.
            var kVisit = KeyOf("pov_sig_visit");
            var kDay = KeyOf("pov_sig_day");
            var kWait = KeyOf("pov_sig_wait");
            var kOwed = KeyOf("pov_sig_owed");
            var kSerial = KeyOf("pov_sig_serial");
            var spawned = new List<GameObject>();

            // Bed merge: the arena is the base. A few of its beds are claimed by the player and
            // lie side by side. Every other bed near the arena is removed first: a claimed one
            // that was never used would otherwise decide what this test finds.
            var made = new List<ZDOID>();
            var me = p.GetPlayerID();
            var zid = ZDOID.None;
            int dFw = EncounterWorld.Day;
            var fw = Fw(p);
            var side = Vector3.Cross(Vector3.up, fw);
            var home = p.transform.position + fw * 6f;
            int old = 0;
            // Any bed within 130 m of the base point is deleted, through its scene object when one
            // is loaded, otherwise through its stored record.
            foreach (var z0 in EncounterWorld.ZdosNear(home, 130f))
            {
                var pre = EncounterWorld.PrefabOf(z0);
                if (pre == null || pre.GetComponent<Bed>() == null) continue;
                var zn = ZNetScene.instance.FindInstance(z0);
                if (zn != null) ZNetScene.instance.Destroy(zn.gameObject);
                else EncounterWorld.Destroy(z0);
                ++old;
            }
            if (old > 0) { Line("  removed " + old + " beds left near the test base"); yield return W(0.6f); }
            // Six claimed beds in a row across the facing direction, 2.2 m apart: i = 0 puts one
            // at -5.5 m and i = 5 at +5.5 m.
            for (int i = 0; i < 6; i++) Pov(home + side * ((i - 2.5f) * 2.2f), true);
            // A seventh claimed bed 30 m ahead, and below that an unclaimed one behind and to the
            // side. The checks expect the far claimed bed to merge into the same base and the
            // unclaimed one to count nowhere.
            Pov(home + fw * 30f, true);
            Pov(home - fw * 16f - side * 12f, false);
            yield return W(0.6f);
            var all = Bases.Scan(Tunables.Of("sigrid.bed-merge"), 3);
            var base7 = all.Where(b => b.Beds == 7).ToList();
            // Seven is the six-bed row plus the far bed; exactly one base may have that count.
            Ac(base7.Count == 1 && base7[0].Beds == 7, "seven claimed beds side by side are one base (" + base7.Count + " bases, " + (base7.Count > 0 ? base7[0].Beds : 0) + " beds)");
            Ac(base7.Count == 1 && base7[0].Active && base7[0].Online, "the base is active: its sleeper is here");
            Ac(all.Sum(b => b.Beds) == 7, "the unclaimed bed makes no base and joins none");
            var big = base7.FirstOrDefault();
            if (big == null) { Stop(); yield break; }

            // A waiting visit and an elapsed pause, then a hit and a miss, all stepped by hand.
            WorldKeys.Remove("pov_sig_visit"); WorldKeys.Remove("pov_sig_owed");
            // Day key set to yesterday and the pause key to tomorrow: the day is unrolled, but the
            // pause has not ended, so Step must leave both the roll count and the day key
            // unchanged.
            WorldKeys.Set("pov_sig_day " + (dFw - 1));
            WorldKeys.Set("pov_sig_wait " + (dFw + 1));   // back inside the pause
            var rolls0 = SigridDirector.Rolls;
            SigridDirector.Step();
            Ac(SigridDirector.Rolls == rolls0 && KeyOf("pov_sig_day") == (dFw - 1).ToString(),
                "inside the pause: no roll");
            // With the pause ending today and the chance at zero, Step has to roll once, miss, and
            // write today into the day key.
            WorldKeys.Set("pov_sig_wait " + dFw);
            Tunables.TestSet("sigrid.chance", 0.0f);
            SigridDirector.Step();
            Ac(SigridDirector.Rolls == rolls0 + 1 && KeyOf("pov_sig_day") == dFw.ToString() && SigridDirector.Read() == null,
                "after the pause: one roll today (a miss), the day written");
            // More clear places and a sure chance change nothing once today is rolled: the keys decide.
            for (int i = 0; i < 5; i++) Pov(home + Quaternion.Euler(0, i * 72f, 0) * fw * 90f, true);
            yield return W(0.4f);
            Tunables.TestSet("sigrid.chance", 1.0f);
            for (int i = 0; i < 4; i++) SigridDirector.Step();
            Ac(SigridDirector.Rolls == rolls0 + 1 && SigridDirector.Read() == null, "the same day never rolls again - more bases, a sure chance and a restart (the keys decide) change nothing");
            // spawned held eight beds before the ring (six, the far one and the unclaimed one), so
            // skipping eight removes just the five ring beds.
            foreach (var extra in spawned.Skip(8).ToList()) { ZNetScene.instance.Destroy(extra); spawned.Remove(extra); }
            yield return W(0.4f);

            // Moving the day key back to yesterday allows one new roll; with the chance at one it
            // hits. It either makes a visit or leaves a waiting key when no place is found.
            WorldKeys.Set("pov_sig_day " + (dFw - 1));
            SigridDirector.Step();
            var v = SigridDirector.Read();
            Ac(SigridDirector.Rolls == rolls0 + 2 && (v != null || KeyOf("pov_sig_owed") != null),
                "a hit: a visit is made at an active base " + (v != null ? v.Id : "(waiting for a place)"));
            // Any visit made here is deleted and its keys cleared, since the visit checked below
            // is created directly with Arrive.
            if (v != null) { var o = ZDOMan.instance.GetZDO(v.Zdo); if (o != null) EncounterWorld.Destroy(o); }
            WorldKeys.Remove("pov_sig_visit"); WorldKeys.Remove("pov_sig_owed");
            // A waiting visit for a base that no longer exists is dropped quietly.
            WorldKeys.Set("pov_sig_owed no-such-base");
            SigridDirector.Step();
            Ac(KeyOf("pov_sig_owed") == null, "a waiting visit to a base that no longer exists is dropped");
            // The place has to be dry ground. Search rings out from the base for the first spot
            // of deep ocean.
            Vector3? icy = null;
            // Rings 150 m apart from 300 m to 6000 m, twelve bearings each, until a point is open
            // ocean more than 15 m below the water level. The break leaves only the inner loop;
            // the outer condition stops the rest.
            for (int r = 300; r <= 6000 && !icy.HasValue; r += 150)
                for (int a = 0; a < 360; a += 30)
                {
                    var q = home + Quaternion.Euler(0, a, 0) * Vector3.forward * r;
                    if (WorldGenerator.instance.GetBiome(q) == Heightmap.Biome.Ocean
                        && WorldGenerator.instance.GetHeight(q.x, q.z) < ZoneSystem.instance.m_waterLevel - 15f)
                    { icy = q; break; }
                }
            if (icy.HasValue)
            {
                string whyIce = null;
                // A made-up one-bed base out at sea must get no stall and a non-empty reason.
                Ac(SigridDirector.Arrive(new Bases.Base { Center = icy.Value, Beds = 1, Id = "test-sea", Active = true, Online = true, Owners = { me } }, out whyIce) == null
                    && whyIce.Length > 0, "a base with no dry ground around: the visit waits (" + whyIce + ")");
            }
            else Line("  (no open sea found near the arena - the waiting case not shown)");
            string why;
            var arch = SigridDirector.Arrive(big, out why);
            Ac(arch != null, "a visit at the base " + (arch == null ? "failed: " + why : ""));
            if (arch == null) { Stop(); yield break; }
            // Recorded in made so that Stop deletes the stall record even if a later check ends
            // the run early.
            made.Add(arch.m_uid); zid = arch.m_uid;
            var at = arch.GetPosition();
            float gap = Utils.DistanceXZ(at, big.Center);
            // The stall must stand 30 to 60 m from the base centre, measured on the ground plane.
            Ac(gap >= 30f && gap <= 60f, "she stands " + gap.ToString("0.0") + " m from the base (30-60)");
            float lvl;
            // Checks a 2.5 m patch against the arena's flatness limit and that no player-built
            // piece or fire lies within 8 m of her spot.
            Ac(EncounterWorld.Land(at, 2.5f, ArenaFlat, out lvl)
               && !EncounterWorld.ZdosNear(at, 8f).Any(z => EncounterWorld.PlayerPiece(z) || EncounterWorld.Fire(z)),
                "on dry gentle ground, no piece or fire within 8 m");
            Ac(arch.GetInt("pt.enc.lvl", 0) == Mathf.Max(EncounterWorld.PlaceLevel(at), WorldReach.Level), "her level " + arch.GetInt("pt.enc.lvl", 0) + " = the higher of her stop and the world's reach (v2 §5)");

            // Find her object in the world.
            Sigrid act = null;
            // Her scene object can appear some time after the record, so the loop polls every 0.25
            // s for up to 6 s, matching on the record id.
            for (float t = 0; t < 6f && act == null; t += 0.25f)
            {
                act = Sigrid.All.FirstOrDefault(s => s.View != null && s.View.IsValid() && s.View.GetZDO().m_uid == zid);
                yield return W(0.25f);
            }
            Ac(act != null, "her object is in the world");
            if (act == null) { Stop(); yield break; }
            // Beside her, facing her from the base's side, so the shot shows her.
            var go = ((Component)act).transform.position;
            // The player stands 4 m from her toward the base centre, half a metre above her feet,
            // and looks at a point one metre above her.
            var stand = go + ((big.Center - ((Component)act).transform.position).normalized * 4f);
            stand.y = ((Component)act).transform.position.y + 0.5f;
            Move(p, stand);
            p.SetLookDir((((Component)act).transform.position + Vector3.up - stand).normalized, 0f);
            var cam = GameCamera.instance;
            if (cam != null) cam.m_distance = 4f;
            yield return W(1.6f);
            Line("  standing " + Utils.DistanceXZ(p.transform.position, ((Component)act).transform.position).ToString("0.0") + " m from her");

            // The mark on the minimap.
            string id = act.Id; bool marked;
            Ac(Pins.Has(id, out marked), "the base's sleeper got her mark at once");
            yield return Shot("sigrid-npc", 0.3f);

            var stock = act.Stock();
            var prices = Sigrid.ReadPrices(arch);
            // The nine slots are laid out in fixed groups: 0-2 gear of magic rarity or higher, 3-5
            // runes or currency, 6-7 stacks of more than one material, and slot 8 the map.
            Ac(stock.Count == 9 && stock.Take(3).All(i => i != null && Rarity.CanHave(i) && Rarity.Of(i) >= ItemRarity.Magic),
               "three pieces of gear, magic or better: " + string.Join(AgComma, stock.Take(3).Select(i => i != null ? i.m_dropPrefab.name + " " + Rarity.Of(i) : "-")));
            Ac(stock.Skip(3).Take(3).All(i => i != null), "three runes or currency: " + string.Join(AgComma, stock.Skip(3).Take(3).Select(i => i == null ? "-" : i.m_dropPrefab.name + " x" + i.m_stack)));
            Ac(stock.Skip(6).Take(2).All(i => i != null && i.m_stack > 1), "two stacks of materials: " + string.Join(AgComma, stock.Skip(6).Take(2).Select(i => i == null ? "-" : i.m_dropPrefab.name + " x" + i.m_stack)));
            // Passes unless slot 8 holds an item while MapMaker is null: a map can only appear
            // when a map maker exists, and an empty slot is always accepted.
            Ac((stock[8] != null) == (EncounterLoot.MapMaker != null && stock[8] != null),
                "the map slot: " + (stock[8] != null ? stock[8].m_dropPrefab.name
                    : EncounterLoot.MapMaker == null ? "empty (no map maker in this build)" : "empty (no map this visit)"));
            Ac(Enumerable.Range(0, 9).All(i => prices[i] > 0), "every position has a price: " + string.Join(AgComma, prices));

            // The shop window: her wares, then with recipes known the crafting grid stays hidden.
            act.OpenWindow();
            yield return W(0.8f);
            // Items that cannot carry a rarity are expected as rows of their own, so the window
            // must show at least that many.
            var recipeRows = stock.Count(i => i != null && !Rarity.CanHave(i));
            Ac(HallMapShopWindow.IsOpen && HallMapShopWindow.TestRows >= recipeRows, "the shop window shows her wares: " + HallMapShopWindow.TestRows);
            Ac(HallMapShopWindow.Source.RenewTarget != null, "her stock answers the rune");
            yield return Shot("sigrid-window", 0.2f);
            HallMapShopWindow.Close();
            yield return W(0.3f);

            // Full stacks of these basics are given and marked as known items so that recipes
            // become available while the shop is open.
            var raws = new[] { "Wood", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide" };
            foreach (var raw in raws)
            {
                var it = GiveRaw(p, raw);
                if (it != null) it.m_stack = it.m_shared.m_maxStackSize;
                p.AddKnownItem(it);
            }
            act.OpenWindow();
            yield return W(1f);
            // The grid is looked up as a direct child first, then anywhere below, inactive objects
            // included; finding no grid counts as hidden.
            Transform grid = InventoryGui.instance.m_crafting.Find("PT_CraftGrid");
            if (grid == null)
                grid = InventoryGui.instance.m_crafting.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(t => t.name == "PT_CraftGrid");
            Ac(HallMapShopWindow.IsOpen && (grid == null || !grid.gameObject.activeInHierarchy),
                "with recipes known the crafting grid stays hidden behind the shop: grid " + (grid == null ? AgNone : grid.gameObject.activeInHierarchy ? "VISIBLE" : "hidden"));
            yield return Shot("sigrid-window-recipes", 0.2f);
            // The basics are taken back out so they do not count against the coin and item checks
            // that follow.
            foreach (var raw in raws)
                foreach (var it in p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == raw).ToList())
                    p.GetInventory().RemoveItem(it);
            var shopBefore = ShopText();
            HallMapShopWindow.Close();
            yield return W(0.3f);
            act.OpenWindow();
            yield return W(0.6f);
            // The shop text read before closing must match after reopening, so reopening does not
            // reroll her stock.
            Ac(shopBefore == ShopText(), "the stock is the same after reopening");

            // A purchase through the checkout, step by step: two buyers, one copy, too few coins.
            var inv = ((Humanoid)p).GetInventory();
            var price = prices[0];
            // Forty coins over the slot 0 price: enough for one copy and a check that exactly the
            // price is taken.
            inv.AddItem("Coins", price + 40, 1, 0, 0L, "", false, false);
            var coinsAtStart = Sigrid.CoinsOf(p);
            var c1 = EncounterDesk.Code.No;
            var c2 = EncounterDesk.Code.No;
            bool a1 = false, a2 = false;
            // Two buy requests for slot 0 in one frame, the first as this player (AsPlayer 0) and
            // the second under another player id. AsPlayer is reset to 0 so later requests are
            // this player's again.
            EncounterDesk.AsPlayer = 0L;
            EncounterDesk.Send(zid, EncounterDesk.Op.Buy, 0, (code, _) => { c1 = code; a1 = true; });
            EncounterDesk.AsPlayer = 88888L;
            EncounterDesk.Send(zid, EncounterDesk.Op.Buy, 0, (code, _) => { c2 = code; a2 = true; });
            EncounterDesk.AsPlayer = 0L;
            // Waits in 0.1 s steps for up to 3 s, until both callbacks have run.
            for (float t = 0; t < 3f && !(a1 && a2); t += 0.1f)
                yield return W(0.1f);
            Ac(c1 == EncounterDesk.Code.Ok && c2 == EncounterDesk.Code.Taken,
                "two buyers of one copy: one sale (me " + c1 + ", other " + c2 + ")");
            act.Complete(0);
            yield return W(0.5f);

            var item0 = stock[0].m_dropPrefab.name;
            var coins = Sigrid.CoinsOf(p);
            var got = inv.GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item0);
            // With 40 coins over the price at the start, one sale leaves exactly 40 coins, and one
            // copy of the slot 0 item must be in the bag.
            Ac(coinsAtStart - coins == price && got == 1, "paid once: " + coinsAtStart + " -> " + coins + " coins (price " + price + "), " + got + " x " + item0);
            Ac(Sigrid.ReadSold(arch)[0] == "d" + me, "the record says delivered to this buyer");
            var c3 = EncounterDesk.Code.Ok;
            EncounterDesk.Send(zid, EncounterDesk.Op.Buy, 0, (code, _) => c3 = code);
            yield return W(0.3f);
            Ac(c3 == EncounterDesk.Code.Taken && Sigrid.CoinsOf(p) == coins, "buying the sold copy again is refused (" + c3 + "), no coins taken");
            // All coins are removed, so the buy of slot 1 fails for lack of coins and its sold
            // entry stays empty.
            inv.RemoveItem(Sigrid.CoinName, Sigrid.CoinsOf(p), -1, true);
            act.Buy(1);
            yield return W(0.4f);
            Ac(Sigrid.ReadSold(arch)[1] == "", "too few coins: position 1 stays for sale");
            yield return W(0.4f);
            yield return Shot("sigrid-bought", 0.2f);

            // Her stay and her leaving.
            HallMapShopWindow.Close();
            // Two steps 2.3 s apart on the day she arrived must leave the visit in place with
            // state 0.
            SigridDirector.Step();
            yield return W(2.3f);
            SigridDirector.Step();
            var now = ZDOMan.instance.GetZDO(zid);
            Ac(SigridDirector.Read() != null && now != null && now.GetInt("pt.enc.state", 0) == 0, "the day she came: she stays");
            // A second stall record that no visit owns, 12 m from hers; the sweep must delete it
            // and keep hers.
            var stray = EncounterWorld.Create("PoV_Sigrid", at + Vector3.right * 12f, 0f);
            var strayId = stray.m_uid;
            SigridDirector.SweepNow();
            yield return W(0.3f);
            Ac(ZDOMan.instance.GetZDO(strayId) == null && ZDOMan.instance.GetZDO(zid) != null, "a stall no visit owns is removed, the current one stays");
            var rec = ZDOMan.instance.GetZDO(zid);
            // Moves her stored arrival time back by one day length, scaled by 1e7 to the unit that
            // value is kept in, so the next steps treat her day as over.
            rec.Set("pt.sig.arrive", rec.GetLong("pt.sig.arrive", 0L) - (long)(EncounterWorld.DayLength * 1e7));
            Line(string.Format("  buyer at {0:0} m", EncounterWorld.NearestPlayer(at)));
            SigridDirector.Step();
            yield return W(2.3f);
            SigridDirector.Step();
            yield return W(1.5f);
            // She leaves even though a buyer stands near, and her record goes with her.
            Ac(SigridDirector.Read() == null && ZDOMan.instance.GetZDO(zid) == null, "the next day: she left though a buyer is near, her record is gone");
            // The new pause ends the given number of days after today: with a pause of 3 days, the
            // wait key becomes dFw + 3.
            Ac(KeyOf("pov_sig_wait") == (dFw + Mathf.RoundToInt(Tunables.Of("sigrid.pause-days"))).ToString(), "the pause starts again: " + KeyOf("pov_sig_wait"));
            Ac(!Pins.Has(id, out marked), "her mark is removed");
            var c4 = EncounterDesk.Code.Ok;
            // A buy of slot 2 after she left must answer Gone, not Taken.
            EncounterDesk.Send(zid, EncounterDesk.Op.Buy, 2, (code, _) => c4 = code);
            yield return W(0.3f);
            Ac(c4 == EncounterDesk.Code.Gone, "nothing can be bought from a visit that ended (" + c4 + ")");
            Move(p, home - fw * 6f + Vector3.up);
            Stop();
            Line("  sigrid: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());

            // A bed at the given place, claimed by the player or left unclaimed.
            void Pov(Vector3 place, bool claimed)
            {
                // The bed faces the player's facing direction, so the row and its sides follow fw.
                var bed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), place, Quaternion.LookRotation(fw));
                if (claimed)
                {
                    var bz = bed.GetComponent<ZNetView>().GetZDO();
                    bz.Set(ZDOVars.s_owner, me);
                    bz.Set(ZDOVars.s_ownerName, p.GetPlayerName());
                }
                spawned.Add(bed);
            }

            // Everything the test built goes, and the keys it found are put back.
            void Stop()
            {
                foreach (var obj in spawned) if (obj != null) ZNetScene.instance.Destroy(obj);
                foreach (var uid in made)
                {
                    var mz = ZDOMan.instance.GetZDO(uid);
                    if (mz != null) EncounterWorld.Destroy(mz);
                }
                Tunables.TestSet("sigrid.chance", null);
                Restore("pov_sig_visit", kVisit);
                Restore("pov_sig_day", kDay);
                Restore("pov_sig_wait", kWait);
                Restore("pov_sig_owed", kOwed);
                Restore("pov_sig_serial", kSerial);
                SigridDirector.Paused = false;
            }

            // A key is stored as one string of the name, a space and the value, so it is removed
            // first and set again only if it existed before.
            void Restore(string key, string was)
            {
                WorldKeys.Remove(key);
                if (was != null) WorldKeys.Set(key + " " + was);
            }
        }
    }
}
