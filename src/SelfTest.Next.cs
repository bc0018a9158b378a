/*
 * Runs one long in-game check of the travelling merchant as a coroutine, asserting each stage
 * through Ac and counting failures in acBad. It builds a bed cluster near the arena and drives
 * SigridDirector step by step to test the pause, the daily roll and waiting visits. It then places
 * a visit at the base and tests her position, level and stock. It goes on to test the shop window,
 * a sale contested by two buyers, the sweep of stray stalls and her departure on the next day. The
 * director is paused at the start, so only the explicit Step calls move it, and each early exit
 * goes through Stop.
 */
namespace PassiveTree;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Extensions;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
using Base = PassiveTree.Encounters.Bases.Base;

public static partial class SelfTest
{
    private static IEnumerator SigridStep(Player p)
    {
        ErrStart();
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        // With the director paused, nothing rolls or sweeps between the test's own Step calls, so
        // every roll count below is exact.
        SigridDirector.Paused = true;

        // The current values of the merchant's world keys are read into fields before the test
        // overwrites them.
        kVisit = KeyOf("pov_sig_visit");
        kDay = KeyOf("pov_sig_day");
        kWait = KeyOf("pov_sig_wait");
        kOwed = KeyOf("pov_sig_owed");
        kSerial = KeyOf("pov_sig_serial");
        spawned = new List<GameObject>();
        made = new List<ZDOID>();
        me = p.GetPlayerID();
        int day = EncounterWorld.Day;
        fw = Fw(p);
        Vector3 aside = Vector3.Cross(Vector3.up, fw);
        home = p.transform.position + fw * 6f;

        int stopMade = EncounterWorld.PlaceLevel(home);
        int boss = CreatureLevels.NextBossLevel();
        int had = WorldReach.Level;
        // Reach is raised to 400 only for the one VisitLevel call and set back at once; the check
        // then expects the level to be capped at the larger of the stop's level and the next boss
        // level, and the reach to be restored.
        WorldKeys.Set("pov_reach 400");
        int afar = Encounters.Sigrid.VisitLevel(home);
        WorldKeys.Set("pov_reach " + had);
        Ac(afar == Mathf.Max(stopMade, boss) && WorldReach.Level == had,
            $"a reach of 400 sells at the next boss's level, not beyond: {afar} (stop {stopMade}, next boss {boss}; reach back to {WorldReach.Level})");

        int hid = 0;
        // Beds already within 130 m are destroyed so leftovers from earlier runs cannot merge into
        // the test base and change the bed counts. A loaded instance is destroyed through the
        // scene, and an unloaded one by its ZDO.
        foreach (ZDO z in EncounterWorld.ZdosNear(home, 130f))
        {
            GameObject go = EncounterWorld.PrefabOf(z);
            if (go == null || go.GetComponent<Bed>() == null) continue;
            ZNetView v = ZNetScene.instance.FindInstance(z);
            if (v != null) ZNetScene.instance.Destroy(v.gameObject);
            else EncounterWorld.Destroy(z);
            hid++;
        }

        if (hid > 0)
        {
            Line($"  removed {hid} beds left near the test base");
            yield return W(0.6f);
        }

        // The six beds stand 2.2 m apart in a row across the facing direction: i = 0 gives an
        // offset of -5.5 m and i = 5 gives +5.5 m.
        for (int i = 0; i < 6; i++)
            Bed(home + aside * (i - 2.5f) * 2.2f);
        // The bed 30 m ahead is expected to merge into the same base (seven beds in all). The bed
        // behind, placed with false, is expected to form no base.
        Bed(home + fw * 30f);
        Bed(home - fw * 16f - aside * GbClear, false);
        yield return W(0.6f);

        List<Base> bases = Bases.Scan(Tunables.Of("sigrid.bed-merge"), 3);
        // Only bases within 50 m with at least six beds count as the test cluster.
        List<Base> blob = bases.Where(b => b.Center.DistanceTo(home) < 50f && b.Beds >= 6).ToList();
        Ac(blob.Count == 1 && blob[0].Beds == 7,
            $"seven claimed beds side by side are one base ({blob.Count} bases, {(blob.Count > 0 ? blob[0].Beds : 0)} beds)");
        Ac(blob.Count == 1 && blob[0].Active && blob[0].Online, "the base is active: its sleeper is here");
        // The check sums beds over every base near home, so a base formed by the unclaimed bed
        // would push the total past seven.
        Ac(bases.Sum(b => b.Center.DistanceTo(home) < 50f ? b.Beds : 0) == 7,
            "the unclaimed bed makes no base and joins none");

        Base good = blob.FirstOrDefault();
        // All later steps need this base, so without it the test stops.
        if (good == null)
        {
            Stop();
            yield break;
        }

        WorldKeys.Remove("pov_sig_visit");
        WorldKeys.Remove("pov_sig_owed");
        // The day key is set to yesterday and the pause to tomorrow: Step must neither roll nor
        // write today into the day key.
        WorldKeys.Set("pov_sig_day " + (day - 1));
        WorldKeys.Set("pov_sig_wait " + (day + 1));
        int rolls = SigridDirector.Rolls;
        SigridDirector.Step();
        Ac(SigridDirector.Rolls == rolls && KeyOf("pov_sig_day") == (day - 1) + "",
            "inside the pause: no roll");

        // Once the pause ends today, a zero chance forces a miss that still counts as a roll and
        // records today.
        WorldKeys.Set("pov_sig_wait " + day);
        Tunables.TestSet("sigrid.chance", 0f);
        SigridDirector.Step();
        Ac(SigridDirector.Rolls == rolls + 1 && KeyOf("pov_sig_day") == day + "" && SigridDirector.Read() == null,
            "after the pause: one roll today (a miss), the day written");

        // Five more beds on a 90 m ring at 72-degree steps add bases. With a certain chance, four
        // Steps must still add no roll, because the day key already holds today.
        for (int i = 0; i < 5; i++)
            Bed(home + Quaternion.Euler(0f, i * 72f, 0f) * fw * 90f);
        yield return W(0.4f);
        Tunables.TestSet("sigrid.chance", 1f);
        for (int i = 0; i < 4; i++)
            SigridDirector.Step();
        Ac(SigridDirector.Rolls == rolls + 1 && SigridDirector.Read() == null,
            "the same day never rolls again - more bases, a sure chance and a restart (the keys decide) change nothing");

        // Everything in spawned past the first eight objects is destroyed, which drops the ring
        // beds added above.
        foreach (GameObject o in spawned.Skip(8).ToList())
        {
            ZNetScene.instance.Destroy(o);
            spawned.Remove(o);
        }

        yield return W(0.4f);
        // The day key is rewound so the next Step rolls again with chance 1. That roll either
        // makes a visit or leaves the owed key set when no spot is found yet.
        WorldKeys.Set("pov_sig_day " + (day - 1));
        SigridDirector.Step();
        SigridDirector.Visit hit = SigridDirector.Read();
        Ac(SigridDirector.Rolls == rolls + 2 && (hit != null || KeyOf("pov_sig_owed") != null),
            "a hit: a visit is made at an active base " + (hit != null ? hit.Id : "(waiting for a place)"));

        if (hit != null)
        {
            // The visit made by the roll is removed, so the stall made later by Arrive is the only
            // one at the base.
            ZDO vz = ZDOMan.instance.GetZDO(hit.Zdo);
            if (vz != null) EncounterWorld.Destroy(vz);
        }

        WorldKeys.Remove("pov_sig_visit");
        WorldKeys.Remove("pov_sig_owed");
        // An owed key naming a base id that Scan cannot return must be cleared by the next Step.
        WorldKeys.Set("pov_sig_owed no-such-base");
        SigridDirector.Step();
        Ac(KeyOf("pov_sig_owed") == null, "a waiting visit to a base that no longer exists is dropped");

        Vector3? sea = null;
        // Rings from 300 to 6000 m in 150 m steps are searched at 30-degree steps for ocean more
        // than 15 m below water level. The inner break ends the ring, and the outer condition
        // stops on the first hit.
        for (int r = 300; r <= 6000 && !sea.HasValue; r += 150)
        {
            for (int a = 0; a < 360; a += 30)
            {
                Vector3 c = home + Quaternion.Euler(0f, a, 0f) * Vector3.forward * r;
                if (WorldGenerator.instance.GetBiome(c) == Heightmap.Biome.Ocean &&
                    WorldGenerator.instance.GetHeight(c.x, c.z) < ZoneSystem.instance.m_waterLevel - 15f)
                {
                    sea = c;
                    break;
                }
            }
        }

        if (sea.HasValue)
        {
            // A one-bed base out at sea must give no visit and a non-empty reason.
            Ac(SigridDirector.Arrive(new Base { Center = sea.Value, Beds = 1, Id = "test-sea", Active = true,
                Online = true, Owners = { me } }, out string seaWhy) == null && seaWhy.Length > 0,
                "a base with no dry ground around: the visit waits (" + seaWhy + ")");
        }
        else
        {
            Line("  (no open sea found near the arena - the waiting case not shown)");
        }

        ZDO visit = SigridDirector.Arrive(good, out string why);
        Ac(visit != null, "a visit at the base " + (visit == null ? "failed: " + why : ""));
        if (visit == null)
        {
            Stop();
            yield break;
        }

        made.Add(visit.m_uid);
        ZDOID zid = visit.m_uid;

        Vector3 spot = visit.GetPosition();
        float dist = Utils.DistanceXZ(spot, good.Center);
        // The distance is measured on the ground plane only, so terrain height does not move it
        // out of the 30 to 60 m band.
        Ac(dist >= 30f && dist <= 60f, $"she stands {dist:0.0} m from the base (30-60)");
        Ac(EncounterWorld.Land(spot, 2.5f, ArenaFlat, out float gr) && !EncounterWorld.ZdosNear(spot, 8f).Any(
                z => EncounterWorld.PlayerPiece(z) || EncounterWorld.Fire(z)),
            "on dry gentle ground, no piece or fire within 8 m");
        // The level stored on the stall must equal VisitLevel at her actual spot, not at the base
        // centre.
        Ac(visit.GetInt("pt.enc.lvl", 0) == Sigrid.VisitLevel(spot),
            $"her level {visit.GetInt("pt.enc.lvl", 0)} = the higher of her stop and the world's reach, the reach no further than the next boss (v2 §5, owner 09.12)");

        Encounters.Sigrid s = null;
        float t = 0f;
        // The ZDO exists at once, but her object appears only when the scene loads it, so the test
        // polls every 0.25 s for up to 6 s.
        while (t < 6f && s == null)
        {
            s = Encounters.Sigrid.All.FirstOrDefault(x => x.zid == visit.m_uid);
            yield return W(0.25f);
            t += 0.25f;
        }

        Ac(s != null, "her object is in the world");
        if (s == null)
        {
            Stop();
            yield break;
        }

        // The player is placed 4 m from her on the side toward the base, half a metre above her
        // feet, looking at a point 1 m above her, so the screenshot frames her.
        Vector3 spt = s.transform.position;
        Vector3 toward = good.Center - s.transform.position;
        Vector3 pose = spt + toward.normalized * 4f;
        pose.y = s.transform.position.y + 0.5f;
        Move(p, pose);
        p.SetLookDir((s.transform.position + Vector3.up - pose).normalized, 0f);
        GameCamera mov = GameCamera.instance;
        if (mov != null)
            mov.m_distance = 4f;
        yield return W(1.6f);
        Line($"  standing {Utils.DistanceXZ(p.transform.position, s.transform.position):0.0} m from her");
        string id = s.Id;
        Ac(Pins.Has(id, out bool pinned), "the base's sleeper got her mark at once");
        yield return Shot("sigrid-npc", ArenaBumpsMax);

        List<ItemDrop.ItemData> stock = s.Stock();
        List<int> prices = Encounters.Sigrid.ReadPrices(visit);
        // The nine slots are read by position: 0-2 gear of magic rarity or better, 3-5 runes or
        // currency, 6-7 material stacks larger than one, and 8 the map slot.
        Ac(stock.Count == 9 && stock.Take(3).All(i => i != null && Rarity.CanHave(i) && Rarity.Of(i) >= Rarity.T.Magic),
            "three pieces of gear, magic or better: " + string.Join(AgComma, stock.Take(3).Select(i => (i != null ? i.m_dropPrefab.name + " " + Rarity.Of(i) : "-"))));
        Ac(stock.Skip(3).Take(3).All(i => i != null),
            "three runes or currency: " + string.Join(AgComma, stock.Skip(3).Take(3).Select(i => i == null ? "-" : i.m_dropPrefab.name + " x" + i.m_stack)));
        Ac(stock.Skip(6).Take(2).All(i => i != null && i.m_stack > 1),
            "two stacks of materials: " + string.Join(AgComma, stock.Skip(6).Take(2).Select(i => i == null ? "-" : i.m_dropPrefab.name + " x" + i.m_stack)));
        // This compares (slot filled) with (map maker present and slot filled), so it fails only
        // when a map appears without a map maker. An empty slot always passes.
        Ac((stock[8] != null) == (EncounterLoot.MapMaker != null && stock[8] != null),
            "the map slot: " + (stock[8] != null ? stock[8].m_dropPrefab.name
                : EncounterLoot.MapMaker == null ? "empty (no map maker in this build)" : "empty (no map this visit)"));
        Ac(Enumerable.Range(0, 9).All(i => prices[i] >= 1), "every position has a price: " + string.Join(AgComma, prices));

        s.OpenWindow();
        yield return W(0.8f);
        // Items that cannot carry rarity are counted, and the window must list at least that many
        // rows.
        int pay = stock.Count(i => i != null && !Rarity.CanHave(i));
        Ac(HallMapShopWindow.IsOpen && HallMapShopWindow.TestRows >= pay,
            $"the shop window shows her wares: {HallMapShopWindow.TestRows}");
        Ac(HallMapShopWindow.Source.RenewTarget != null, "her stock answers the rune");
        yield return Shot("sigrid-window", 0.2f);
        HallMapShopWindow.Close();
        yield return W(ArenaBumpsMax);

        // Full stacks of common materials are given and learned so crafting recipes become
        // available, then the check confirms the shop still hides the crafting grid.
        string[] fill = { "Wood", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide" };
        foreach (string fm in fill)
        {
            ItemDrop.ItemData d = GiveRaw(p, fm);
            if (d != null) d.m_stack = d.m_shared.m_maxStackSize;
            p.AddKnownItem(d);
        }

        s.OpenWindow();
        yield return W(1f);
        // Find searches direct children only, so the fallback searches every descendant, inactive
        // ones included.
        Transform grid = InventoryGui.instance.m_crafting.Find("PT_CraftGrid") ??
                         InventoryGui.instance.m_crafting.GetComponentsInChildren<RectTransform>(true)
                             .FirstOrDefault(t => t.name == "PT_CraftGrid");
        Ac(HallMapShopWindow.IsOpen && (grid == null || !grid.gameObject.activeInHierarchy),
            "with recipes known the crafting grid stays hidden behind the shop: grid " +
            (grid == null ? AgNone : grid.gameObject.activeInHierarchy ? "VISIBLE" : "hidden"));
        yield return Shot("sigrid-window-recipes", 0.2f);
        foreach (string fm in fill)
        {
            foreach (ItemDrop.ItemData d in p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == fm).ToList())
                p.GetInventory().RemoveItem(d);
        }

        // The text of InventoryWords is taken before closing and compared after reopening.
        string inv = InventoryWords();
        HallMapShopWindow.Close();
        yield return W(ArenaBumpsMax);

        s.OpenWindow();
        yield return W(0.6f);
        Ac(inv == InventoryWords(), "the stock is the same after reopening");

        Inventory inv0 = p.GetInventory();
        int price0 = prices[0];
        // The player gets enough coins for slot 0 with 40 to spare.
        inv0.AddItem("Coins", price0 + 40, 1, 0, 0L, "", false, false);
        int before = Sigrid.CoinsOf(p);

        EncounterDesk.Code one = Encounters.EncounterDesk.Code.No;
        EncounterDesk.Code other = Encounters.EncounterDesk.Code.No;
        bool doneOne = false;
        bool doneOther = false;
        // Two buy requests for slot 0 are sent back to back, the second as player 88888. AsPlayer
        // is set back to 0 so later requests go out as the local player.
        EncounterDesk.AsPlayer = 0L;
        EncounterDesk.Send(zid, EncounterDesk.Op.Buy, 0, (c, _) => { one = c; doneOne = true; });
        EncounterDesk.AsPlayer = 88888L;
        EncounterDesk.Send(zid, EncounterDesk.Op.Buy, 0, (c, _) => { other = c; doneOther = true; });
        EncounterDesk.AsPlayer = 0L;
        t = 0f;
        // The test waits up to 3 s in 0.1 s steps for both replies.
        while (t < 3f && !(doneOne && doneOther))
        {
            yield return W(0.1f);
            t += 0.1f;
        }

        Ac(one == EncounterDesk.Code.Ok && other == EncounterDesk.Code.Taken,
            $"two buyers of one copy: one sale (me {one}, other {other})");
        // After the accepted sale, the coin difference must equal the slot-0 price exactly and one
        // copy must arrive, and the sold record for slot 0 must read "d" followed by this player's
        // id.
        s.Complete(0);
        yield return W(0.5f);
        string item0 = stock[0].m_dropPrefab.name;
        int after = Sigrid.CoinsOf(p);
        int bought = inv0.GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item0);
        Ac(before - after == price0 && bought == 1, $"paid once: {before} -> {after} coins (price {price0}), {bought} x {item0}");
        Ac(Sigrid.ReadSold(visit)[0] == "d" + me, "the record says delivered to this buyer");

        // The code starts as Ok, so a missing reply also fails the Taken check.
        EncounterDesk.Code again = EncounterDesk.Code.Ok;
        EncounterDesk.Send(zid, EncounterDesk.Op.Buy, 0, (c, _) => again = c);
        yield return W(ArenaBumpsMax);
        Ac(again == EncounterDesk.Code.Taken && Sigrid.CoinsOf(p) == after,
            $"buying the sold copy again is refused ({again}), no coins taken");

        // All coins are removed first, so buying slot 1 must leave its sold record empty.
        inv0.RemoveItem(Sigrid.CoinName, Sigrid.CoinsOf(p), -1, true);
        s.Buy(1);
        yield return W(0.4f);
        Ac(Sigrid.ReadSold(visit)[1] == "", "too few coins: position 1 stays for sale");
        yield return W(0.4f);
        yield return Shot("sigrid-bought", 0.2f);
        HallMapShopWindow.Close();

        // Two Steps on the day of arrival, 2.3 s apart, must leave the visit in place and her
        // state at 0.
        SigridDirector.Step();
        yield return W(2.3f);
        SigridDirector.Step();
        Ac(SigridDirector.Read() != null && ZDOMan.instance.GetZDO(zid)?.GetInt("pt.enc.state", 0) == 0, "the day she came: she stays");
        // A stall created by hand is owned by no visit, so SweepNow must remove it and keep the
        // current stall.
        ZDO stale = EncounterWorld.Create("PoV_Sigrid", spot + Vector3.right * (GbClear), 0f);
        ZDOID staleId = stale.m_uid;
        SigridDirector.SweepNow();
        yield return W(ArenaBumpsMax);
        Ac(ZDOMan.instance.GetZDO(staleId) == null && ZDOMan.instance.GetZDO(zid) != null,
            "a stall no visit owns is removed, the current one stays");

        ZDO stall = ZDOMan.instance.GetZDO(zid);
        // The arrival stamp is moved back one DayLength scaled by 1e7, the number of 100 ns ticks
        // in a second, so the stall looks a full day old.
        stall.Set("pt.sig.arrive", stall.GetLong("pt.sig.arrive", 0L) - (long)(EncounterWorld.DayLength * 1e7));
        float nd = EncounterWorld.NearestPlayer(spot);
        Line($"  buyer at {nd:0} m");
        SigridDirector.Step();
        yield return W(2.3f);
        SigridDirector.Step();
        yield return W(1.5f);
        // She must leave even though the player stands nearby, and both the visit record and the
        // stall must be gone.
        Ac(SigridDirector.Read() == null && ZDOMan.instance.GetZDO(zid) == null,
            "the next day: she left though a buyer is near, her record is gone");
        // The new pause must end pause-days after today, rounded to whole days.
        Ac(KeyOf("pov_sig_wait") == (day + Mathf.RoundToInt(Tunables.Of("sigrid.pause-days"))) + "",
            $"the pause starts again: {KeyOf("pov_sig_wait")}");
        Ac(!Pins.Has(id, out _), "her mark is removed");

        // The code starts as Ok, so only a Gone reply passes the check.
        EncounterDesk.Code left = Encounters.EncounterDesk.Code.Ok;
        EncounterDesk.Send(zid, EncounterDesk.Op.Buy, 2, (c, _) => left = c);
        yield return W(ArenaBumpsMax);
        Ac(left == EncounterDesk.Code.Gone,
            $"nothing can be bought from a visit that ended ({left})");

        // The player is moved back behind home before Stop, and the summary reports the failure
        // count and the errors logged since ErrStart.
        Move(p, home - fw * 6f + Vector3.up);
        Stop();
        Line("  sigrid: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
}
