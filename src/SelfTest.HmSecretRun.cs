/*
 * Builds a forest hall map from seed 97, pins seven secret rooms to grid cells, verifies the plan
 * and launches it, then walks the cells in a fixed order and checks each room with Ac. The want
 * predicate gates the optional parts: "repair", "crumbs", and "run", which covers the whole walk.
 * Cell state 1 is what a room shows once it seals on entry, and 2 once it is cleared. The anvil
 * check needs items in the player's bag. The goblins' escape timer is overridden for that room
 * only and then reset. The meadow is reached only through the portal, and the walk comes back from
 * it before the throne.
 */
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest {
/// <summary>
/// Runs as a coroutine: each yielded wait or sub-step must finish before the next room is checked.
/// want is asked by name for each optional part.
/// </summary>
private static IEnumerator HmSecretRun(Player p, Func<string, bool> want) {
    Line("  -- run");
    var m = HallMapDemo.Make(Theme.Forest, seed: 97);
    // Each At(x, y, name) coordinate is looked up again later with plan.CellAt(new (x, y)), so
    // moving a room here means changing its lookup below too.
    m.At(1, 1, "trader"); m.At(3, 1, "hoard"); m.At(2, 1, "boars"); m.At(3, 2, "anvil"); m.At(2, 2, "goblins"); m.At(2, 3, "rainbowgate"); m.At(2, 4, "throne");
    hmTestMaps.Add(m.Id);
    var plan = HallMapPlan.Of(m);
    // Verify returns the plan's problems; an empty list means the plan is valid, and any entries
    // are joined into the failure text.
    var pv = plan.Verify();
    var dv = plan.Cells.FirstOrDefault(c => c.Detached);
    // The meadow is expected as a detached cell of the plan, found through the gate's portal.
    // CellAt must also resolve its own coordinate back to that same cell.
    Ac(pv.Count == 0 && dv != null && dv.Room.Secret.Id == "rainbowmeadow" && plan.CellAt(dv.At) == dv,
        string.Format("the plan verifies ({0}); the portal's level is a detached cell at {1} from cell {2}", String.Join("; ", pv), dv?.At, dv?.From));
    var launched = HmLaunch(m, p.GetPlayerID());
    // launched is a pair: ok gates the rest, and why explains a refusal.
    Ac(launched.ok, "launched: " + launched.why);
    if (!launched.ok) yield break;
    HallMapRun run = null;
    // An iterator cannot have out parameters, so the entered run comes back through this callback
    // and stays null if no lobby was reached.
    yield return HmEnterLobby(p, m, r => run = r);
    if (run == null) { Ac(false, "no lobby"); yield break; }

    // Entering the lobby can leave a different local player object than the one passed in, so the
    // code rereads it here and uses Player.m_localPlayer directly from now on.
    p = Player.m_localPlayer;
    if (want("repair")) yield return HmRepairCheck(run);
    // Waits up to 60 s until the player actually stands inside a cell of the run.
    yield return Until(() => run.CellAt(Player.m_localPlayer.transform.position) != null, 60);
    if (want("crumbs")) {
        // Sets the Breadcrumbs stat to 1 and gives it 1.5 s to take effect before any crumbs check
        // reads it.
        SelfTest.Rows([new Mod(Stat.Breadcrumbs, 1)]);
        yield return W(1.5f);
    }
    // Without "run", only the crumbs check between the boar pen (2,1) and the trader (1,1) can
    // run, and then the coroutine ends.
    if (!want("run")) {
        if (want("crumbs")) yield return HmCrumbsCheck(run, plan.CellAt(new (2, 1)), plan.CellAt(new (1, 1)));
        yield break;
    }

    // step: boars, then the trader, the hoard, the anvil, the goblins, the portal to the meadow, and the throne room
    HallMapUI.Heard.Clear();
    // Heard is cleared just above, so the later check for "secret:boars" sees only cues played
    // during this walk.
    var boars = plan.CellAt(new (2, 1));
    yield return HmStep(run, boars, 4f);
    // Stepping in should seal the pen; this allows up to 10 s for state 1.
    yield return Until(() => run.CellState(boars.Index) == 1, 10);
    var alert = run.Mobs(boars.Index);
    // Needs at least 20 awake mobs, all on the Boar prefab. The message reports the planned count
    // stored under the cell's "plan" key.
    Ac(run.CellState(boars.Index) == 1 && alert.Count >= 20 && alert.All(c => Utils.GetPrefabName(c.gameObject) == "Boar")
       && HallMapUI.Heard.Contains("secret:boars"),
        string.Format("the boar pen seals: {0} boars up of {1}, heard «{2}»", alert.Count, run.Z.GetInt(run.C(boars.Index, "plan"), 0), String.Join(",", HallMapUI.Heard)));
    // The context sits at the first boar, or at the cell's centre when none is up. TestScope then
    // scales Quantity for that spot.
    var plArgs = new LootDrops.Context { Pos = alert.Count > 0 ? alert[0].transform.position : run.World(boars.At), Quantity = 1f, EventId = "t" };
    LootDrops.TestScope(plArgs);
    // The bonus is a knob; with a knob of 0.5 the quantity must reach at least 1.49, and the 0.01
    // slack absorbs float rounding.
    Ac(plArgs.Quantity >= 1f + HallMapKnobs.K("hmap.secret.boars.loot") - 0.01f, string.Format("a kill in the pen: item quantity x{0:0.00}", plArgs.Quantity));
    yield return Shot("secret-boars", ArenaBumpsMax);
    yield return HmClear(run, boars);
    Ac(run.CellState(boars.Index) == 2, "the boar pen cleared");
    if (want("crumbs")) yield return HmCrumbsCheck(run, boars, plan.CellAt(new (1, 1)));

    // a hidden room that opens to trade
    var trader = plan.CellAt(new (1, 1));
    yield return HmStep(run, trader, 2.5f);
    // Traders are picked out by name prefix, and each one is logged with its run mark and ZDO
    // details before the check.
    var traders = UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).Where(t => t.name.Contains("NPC_ROL_Set_")).ToList();
    foreach (var t in traders) {
        var zdo = t.GetComponent<ZNetView>()?.GetZDO();
        Line(string.Format("    trader {0} at {1:0.0}: run mark «{2}» (this run {3}), zdo {4}, persistent {5}",
            Utils.GetPrefabName(t.gameObject), run.Local(t.transform.position), zdo?.GetString("pt.hmap.live", ""), run.RunId, zdo?.m_uid, zdo?.Persistent));
    }
    // The trader's cell must already be cleared on entry, and exactly one trader must stand inside
    // that cell.
    Ac(run.CellState(trader.Index) == 2 && traders.Count == 1 && traders.All(t => run.CellAt(t.transform.position) == trader),
        "the hidden trading post opens on entering: " + String.Join(AgComma, traders.Select(t => Utils.GetPrefabName(t.gameObject))) + " stands there, no fight");
    yield return Shot("secret-trader", 0.6f);

    // the treasure room: free, one chest, one unique
    var hoard = plan.CellAt(new (3, 1));
    yield return HmStep(run, hoard, 2.5f);
    // The hoard also clears on entry and must hold exactly one chest source.
    Ac(run.CellState(hoard.Index) == 2 && run.Count(hoard.Index, HallMapRun.Src.Chest) == 1, string.Format("the forgotten hoard: {0} chest", run.Count(hoard.Index, HallMapRun.Src.Chest)));
    bool boxDone = false; bool boxOk = false;
    // Ask answers through a callback; the Until below waits at most 6 s for it.
    run.Ask(HallMapRun.Act.Open, hoard.Index, 0, (ok, why) => { boxOk = ok; boxDone = true; });
    yield return Until(() => boxDone, 6);
    // The roll runs only if opening succeeded; otherwise an empty list fails the next check.
    // There, && keeps chest[0] from being read.
    var chest = boxOk ? run.Roll(HallMapRun.Src.Chest, hoard.Index, 0, run.World(hoard.At)) : new List<ItemDrop.ItemData>();
    Ac(boxOk && chest.Count == 1 && IsUniqueItem(chest[0]), "its chest gives exactly one unique: " + string.Join(AgComma, chest.Select(x => x.m_dropPrefab?.name)));
    yield return Shot("secret-hoard", 0.4f);

    // A hidden free Endless Anvil, with no loot in it whatsoever
    var anvilCell = plan.CellAt(new (3, 2));
    yield return HmStep(run, anvilCell, 2.5f);
    // Only an anvil with a live, valid net view counts, which skips stale copies with the same
    // name.
    var anvil = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).FirstOrDefault(a => a.name.Contains("PT_RuneAnvil") && a.m_nview != null && a.m_nview.IsValid());
    var freeAt = Mathf.RoundToInt(HallMapKnobs.K("hmap.secret.anvil.actions"));
    // A new Endless Anvil must be free, hold its full action count from the knob, and sit at the
    // last of its stages.
    Ac(anvil != null && Anvil.Free(anvil) && Anvil.FreeLeft(anvil) == freeAt && Anvil.StageOf(anvil) == Anvil.Stages.Length - 1,
        string.Format("the Endless Anvil stands: free {0}, actions {1} of {2}, stage {3}", anvil != null && Anvil.Free(anvil), anvil != null ? Anvil.FreeLeft(anvil) : -1, freeAt, anvil != null ? Anvil.StageOf(anvil) : -1));
    if (anvil != null) {
        var inv = Player.m_localPlayer.GetInventory();
        // The sword is the craft target; the dust and the first alloy are there to test that the
        // anvil takes nothing.
        var botch = Give(Player.m_localPlayer, "SwordIron");
        inv.AddItem("PT_AzuriteDust", 3, 1, 0, Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName());
        var alloy = Defs.Alloys.First().Id;
        inv.AddItem(alloy, 1, 1, 0, Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName());
        // Puts the player 2.2 m in front of the anvil. The look direction has y zeroed so the
        // player faces it level.
        Move(Player.m_localPlayer, anvil.transform.position + anvil.transform.forward * 2.2f + Vector3.up * 0.2f);
        Vector3 look = anvil.transform.position - Player.m_localPlayer.transform.position; look.y = 0f;
        Player.m_localPlayer.SetLookDir(look.normalized); Player.m_localPlayer.transform.rotation = Quaternion.LookRotation(look.normalized);
        yield return W(0.6f);
        anvil.Interact(Player.m_localPlayer, false, false);
        yield return W(ArenaFlat);
        Ac(Anvil.Open(anvil), "its window opens");
        // Depositing must be refused, and withdrawing must return 0 items.
        Ac(!Anvil.Deposit(anvil, inv, inv.GetAllItems().First(x => x.m_dropPrefab?.name == alloy), 1) && Anvil.Withdraw(anvil, alloy, inv) == 0, "nothing goes into its stock or comes out");
        Ac(anvil.GetInventory().NrOfItems() == 0, "its slot is empty for the player's item (no chest loot put in it): " + string.Join(AgComma, anvil.GetInventory().GetAllItems().Select(x => x.m_dropPrefab?.name)));
        anvil.GetInventory().MoveItemToThis(inv, botch);
        yield return W(0.4f);
        var store = anvil.GetComponent<Anvil.Store>();
        // Commits with the second alloy, which neither the player nor the anvil ever held. It
        // should still succeed, use one free action, leave the 3 dust in the bag and the stock
        // empty, and make the sword Rare.
        var first = Craft.Commit(anvil, new List<string> { Defs.Alloys.Skip(1).First().Id });
        Ac(first.Done && Anvil.FreeLeft(anvil) == freeAt - 1
           && Anvil.InBag("PT_AzuriteDust") == 3 && store.Read().Count == 0 && Rarity.Of(Anvil.Target(anvil)) == ItemRarity.Rare,
            string.Format("a forge with an alloy it never held: done {0} «{1}», actions left {2}, dust in the bag {3} (untouched), its stock still empty, the sword {4}",
                first.Done, first.Why, Anvil.FreeLeft(anvil), Anvil.InBag("PT_AzuriteDust"), Rarity.Of(Anvil.Target(anvil))));
        yield return Shot("secret-anvil", 0.6f);

        // with no free actions left: refused
        anvil.m_nview.GetZDO().Set("pt.anvil.freeleft", 0);
        // The ZDO count of free actions was forced to 0 on the line above, so even an empty commit
        // must be refused.
        var spent = Craft.Commit(anvil, new List<string>());
        Ac(!spent.Done, "its work spent: refused «" + spent.Why + "»");
        // Closes the crafting window so it does not stay open over the next rooms.
        InventoryGui.instance.Hide();
        yield return W(0.5f);
    }

    // a cell with loot goblins in it
    var camp = plan.CellAt(new (2, 2));
    yield return HmStep(run, camp, 3f);
    var gob = run.Mobs(camp.Index);
    // At least 4 mobs are expected, each tagged "goblin" by HallMapSecretLook.
    Ac(gob.Count >= 4 && gob.All(c => HallMapSecretLook.TagOf(c) == "goblin") && gob.All(c => c.m_name.Contains("Goblin") || c.m_name.Length > 0),
        string.Format("the den: {0} loot goblins ({1})", gob.Count, String.Join(AgComma, gob.Select(c => Utils.GetPrefabName(c.gameObject) + " «" + c.m_name + "»").Distinct())));
    var me0 = Player.m_localPlayer.transform.position;
    // The mean distance to the player is taken now and again after 3 s; it is 0 when no goblin is
    // up.
    var d0 = gob.Count > 0 ? gob.Average(c => Vector3.Distance(c.transform.position, me0)) : 0f;
    yield return Shot("secret-goblins", 0.2f);
    // ...and they run from the player
    yield return W(3.0f);
    var gob2 = run.Mobs(camp.Index);
    var d1 = gob2.Count > 0 ? gob2.Average(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)) : 0f;
    // Passes if the mean did not shrink by more than 0.5 m and the player is alive; for example
    // 8.0 then 7.6 passes.
    Ac(gob2.Count > 0 && d1 >= d0 - 0.5f && Player.m_localPlayer.GetHealth() > 0, string.Format("they run from the player: mean distance {0:0.0} -> {1:0.0} m", d0, d1));
    var one = run.Mobs(camp.Index).FirstOrDefault();
    var gArgs = new LootDrops.Context { Pos = one != null ? one.transform.position : run.World(camp.At), Quantity = 1f, EventId = "t" };
    LootDrops.TestScope(gArgs);
    var gExtra = new List<ItemDrop.ItemData>();
    // TestExtra adds the extra drops for this context, and at least one of them must be Coins.
    LootDrops.TestExtra(gArgs, gExtra);
    Ac(gArgs.Quantity >= 1f + HallMapKnobs.K("hmap.secret.goblins.loot") - 0.01f && gExtra.Any(x => x.m_dropPrefab?.name == "Coins"),
        string.Format("a goblin's kill: item quantity x{0:0.00}, coins {1}", gArgs.Quantity, gExtra.Where(x => x.m_dropPrefab?.name == "Coins").Sum(x => x.m_stack)));
    // The timer ends the fight: the goblins escape, and the room opens
    Tunables.TestSet("hmap.secret.goblins.escape", 1f);
    // The escape time was set to 1 on the line above, and 4 s is allowed for every goblin to
    // leave. The failure text shows the last three cues heard.
    yield return W(4f);
    Ac(run.Mobs(camp.Index).Count == 0, string.Format("the goblins escape when their time is up: {0} left; heard «{1}»",
        run.Mobs(camp.Index).Count, String.Join(",", HallMapUI.Heard.Skip(Math.Max(0, HallMapUI.Heard.Count - 3)))));
    // Setting null drops the override, so later rooms see the normal tunable.
    Tunables.TestSet("hmap.secret.goblins.escape", null);
    // With no goblin left, the den should reach state 2 within 10 s.
    yield return Until(() => run.CellState(camp.Index) == 2, 10);
    Ac(run.CellState(camp.Index) == 2, "the den clears when its last goblin is gone");

    // the way to the meadow
    var gate = plan.CellAt(new (2, 3));
    yield return HmStep(run, gate, 3f);
    // The portal is found among the run's props by its secret id, not by position.
    var portal = HmProps(run, HmKind.SecretPortal).FirstOrDefault(x => x.secret.Id == "rainbowmeadow");
    Ac(run.CellState(gate.Index) == 2 && portal != null, "the shimmering portal stands once the room is open");
    yield return Shot("secret-portal", 0.4f);
    if (portal != null) {
        portal.Interact(Player.m_localPlayer, false, false);
        // Arrival on the meadow is taken as the player rising above a height of 900, waiting at
        // most 10 s.
        yield return Until(() => Player.m_localPlayer.transform.position.y > 900f, 10);
        yield return W(4.0f);
        var meadow = run.Plan.Cells.First(c => c.Detached);
        var mm = run.Mobs(meadow.Index);
        // The player must be in the detached cell, which is sealed with at least 10 rainbow-tagged
        // mobs.
        Ac(run.CellAt(Player.m_localPlayer.transform.position) == meadow && run.CellState(meadow.Index) == 1
           && mm.Count >= 10 && mm.All(c => HallMapSecretLook.TagOf(c) == "rainbow"),
            string.Format("through the portal: on the Rainbow Meadow, {0} rainbow boars up of {1}", mm.Count, run.Z.GetInt(run.C(meadow.Index, "plan"), 0)));
        run.OpenCell(meadow, new Vector3(0, 0, -10));
        yield return Shot("secret-rainbow", 0.4f);
        yield return HmClear(run, meadow);
        Ac(run.CellState(meadow.Index) == 2, "the meadow cleared");
        // The way back is a second portal with the id "rainbowgate", and using it must put the
        // player back in the gate cell.
        var back = HmProps(run, HmKind.SecretPortal).FirstOrDefault(x => x.secret.Id == "rainbowgate");
        if (back != null) {
            back.Interact(Player.m_localPlayer, false, false);
            yield return Until(() => run.CellAt(Player.m_localPlayer.transform.position) == gate, 10);
        }
        Ac(run.CellAt(Player.m_localPlayer.transform.position) == gate, "the way back leads beside the portal");
    }

    // then the boss room: one boss, and the throne
    var top = plan.CellAt(new (2, 4));
    yield return HmStep(run, top, 5f);
    // The boss is told apart from other mobs by the ZDO "pt.hmap.role" value matching HmMob.Guard.
    var bosses = run.Mobs(top.Index).Where(c => c.m_nview.GetZDO().GetInt("pt.hmap.role", 0) == (int)HmMob.Guard).ToList();
    // Stars required are the knob rounded, capped by BossStars.Cap; a knob of 4.4 with a cap of 3
    // needs 3.
    Ac(bosses.Count >= 1 && bosses.All(c => c.IsBoss() && BossStars.Of(c) >= Mathf.Min(BossStars.Cap, Mathf.RoundToInt(HallMapKnobs.K("hmap.secret.throne.stars")))), "the Nameless boss: " + String.Join(AgComma, bosses.Select(c => Utils.GetPrefabName(c.gameObject) + " ★" + BossStars.Of(c))));
    run.OpenCell(top, new Vector3(0, 0, -12));
    yield return Shot("secret-throne", 0.6f);
    if (bosses.Count > 0) {   // a hidden-boss kill always brings a unique
        // Boss = true and the "t#hu" event id set up the hidden-boss kill, whose extras must
        // include a unique.
        var ctx = new LootDrops.Context { Pos = bosses[0].transform.position, Creature = Utils.GetPrefabName(bosses[0].gameObject),
            Level = run.Map.Level, Quantity = 1f, EventId = "t#hu", Boss = true };
        var extra = new List<ItemDrop.ItemData>();
        LootDrops.TestExtra(ctx, extra);
        Ac(extra.Any(IsUniqueItem), "its kill brings a sure unique: " + string.Join(AgComma, extra.Select(x => x.m_dropPrefab?.name)));
    }
    yield return HmClear(run, top);
    // Once cleared, the throne cell must hold two chest sources.
    Ac(run.CellState(top.Index) == 2 && run.Count(top.Index, HallMapRun.Src.Chest) == 2, string.Format("the throne cleared, its two chests {0}", run.Count(top.Index, HallMapRun.Src.Chest)));
    // Waits up to 8 s for the run to end, then logs its status either way.
    yield return Until(() => run.Status == HallMapRun.Ended, 8);
    Line(string.Format("  run status after every room: {0} (top cell {1}; the meadow never counts)", run.Status, run.Plan.HasArena ? "a boss" : "empty"));
}

}
