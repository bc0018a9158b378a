/*
 * A self-test coroutine that checks the halls' currency boons in a live arena. It first samples
 * the currency pool at level 200 and checks the promise multipliers without a run. Then it enters
 * a gate and stages single rooms with hand-set deals, solves them, and reads HallsBoons.Log and
 * the item drops on the ground to see what each finished room and the guardian paid. It ends by
 * calling HallsBoons.OnFail on staged rooms with and without a keep-on-death deal. Checks go
 * through Ac, and the finally block restores the tunables and test mode and prints the acBad tally
 * however the test ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
    // The boons of the halls: how often each currency is offered, the promise
    // multipliers, what a finished room and the guardian pay, and what a failed run keeps.
    private static IEnumerator HallsBoonsTest(Player p) {
      ErrStart();
      // Resetting acBad here means the summary printed in the finally block covers only this test.
      acBad = 0;
      Clear(p);
      p.SetGodMode(true);
      yield return ToArena(p);
      HPurgeMine(p);
      HTests(true);
      // Both tunables are forced to 1 for the test, and the finally block sets them back to null.
      Tunables.TestSet("halls.boon.key-per-room", 1f);
      Tunables.TestSet("halls.boon.keep-on-death", 1f);
      try {
        List<HallsBoons.Currency> pool = HallsBoons.Pool(200);
        // A fixed seed makes the 1000 draws repeatable, so the drawn counts printed below are the
        // same on every run.
        System.Random rng = new System.Random(4242);
        Dictionary<string, int> drawn = new Dictionary<string, int>();
        for (int i = 0; i < 1000; i++) {
          string id = HallsBoons.Draw(200, rng);
          int n;
          // For an id not seen yet, TryGetValue leaves n at 0, so the first draw stores 1.
          drawn.TryGetValue(id, out n);
          drawn[id] = n + 1;
        }
        // The total turns each weight into an expected share; for example, weight 50 out of a
        // total of 500 prints 10.0%.
        float total = pool.Sum(c => c.Weight);
        Line("  currency pool at level 200 (id, catalogue weight / tier = offer weight, expected share, drawn of 1000):");
        foreach (HallsBoons.Currency c in pool.OrderByDescending(c => c.Weight)) {
          int got;
          Line(string.Format("    {0,-30} tier {1}  weight {2,8:0.0}  share {3,5:0.0}%  drawn {4}  base stack {5}",
            c.Id, c.Tier, c.Weight, c.Weight / total * 100f, drawn.TryGetValue(c.Id, out got) ? got : 0, c.Base));
        }
        // The heaviest and lightest currencies are compared; on equal weights, the earlier entry
        // in the pool wins because the sort is stable.
        HallsBoons.Currency common = pool.OrderByDescending(c => c.Weight).First();
        HallsBoons.Currency rare = pool.OrderBy(c => c.Weight).First();
        int commonDrawn, rareDrawn;
        int commonCount = drawn.TryGetValue(common.Id, out commonDrawn) ? commonDrawn : 0;
        int rareCount = drawn.TryGetValue(rare.Id, out rareDrawn) ? rareDrawn : 0;
        // This needs at least 20 currencies, and the heaviest must be drawn more than five times
        // as often as the lightest; for example, if the rare one is drawn 4 times, the common one
        // needs at least 21.
        Ac(pool.Count >= 20 && commonCount > rareCount * 5,
          string.Format("rarer currencies are offered less: {0} {1} vs {2} {3} of 1000 ({4} currencies)",
            common.Id, commonCount, rare.Id, rareCount, pool.Count));
        // With a base of 1, the room, floor and halls promises must yield 1, 5 and 10.
        Ac(HallsBoons.Amount("PT_RuneOfInsight", Bonus.PromiseRoom, 1) == 1
            && HallsBoons.Amount("PT_RuneOfInsight", Bonus.PromiseFloor, 1) == 5
            && HallsBoons.Amount("PT_RuneOfInsight", Bonus.PromiseHalls, 1) == 10,
          string.Format("x1 / x5 / x10: {0} / {1} / {2}",
            HallsBoons.Amount("PT_RuneOfInsight", Bonus.PromiseRoom, 1),
            HallsBoons.Amount("PT_RuneOfInsight", Bonus.PromiseFloor, 1),
            HallsBoons.Amount("PT_RuneOfInsight", Bonus.PromiseHalls, 1)));

        HallsGate gate = HGate(p, 80);
        yield return W(1f);
        yield return HEnter(Player.m_localPlayer, gate, false);
        // HEnter can leave a different local player object, so p is read again before it is used.
        p = Player.m_localPlayer;
        HallsRun run = HallsRun.Mine;
        if (run == null) {
          Ac(false, "no run");
          // Because yield break is inside the try, the finally block still runs and restores the
          // tunables.
          yield break;
        }
        Action<Deal[]> setDeals = deals => run.TestDeals(deals);
        // This counts every vault-key drop in the scene, and it is compared before and after the
        // room.
        Func<int> keysOnGround = () => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
          .Count(d => HallsBoons.IsVaultKey(d));

        List<Deal> offers = Offers.Make(new Offers.Ctx {
          Route = run.Route, Node = run.Route.Start[0], Theme = run.Theme, Level = run.Level
        }, new System.Random(7));
        // With seed 7 at the route's first start node, there must be exactly three offers, all of
        // them promises, and every currency offer must name its item in Param.
        bool promisesOnly = offers.Count == 3
          && offers.All(o => HallsDefs.Of(o.Bonus).Promise)
          && offers.Where(o => HallsBoons.IsCurrency(o.Bonus)).All(o => o.Param.Length > 0);
        Ac(promisesOnly, "the Keeper offers promises only: " + string.Join("; ",
          offers.Select(o => o.Bonus.ToString() + (o.Param.Length > 0 ? "(" + o.Param + ")" : "") + " + " + o.Hazard.ToString())));

        long playerId = p.GetPlayerID();
        run.TestStage(HRoute(1, new[] { Trial.Watch, Trial.Seals }), 0, playerId, p.GetPlayerName());
        setDeals(new[] {
          new Deal { Bonus = Bonus.PromiseRoom, Hazard = Hazard.StoneFlesh, Param = "PT_RuneOfInsight" },
          new Deal { Bonus = Bonus.KeyPerRoom, Hazard = Hazard.SwiftShadows }
        });
        // The log is cleared so the check below sees only this room's payouts.
        HallsBoons.Log.Clear();
        int keysBefore = keysOnGround();
        yield return HIntoRoom(run, 25f);
        yield return HSolve(Player.m_localPlayer, run, 120f);
        yield return W(2f);
        int keysAfter = keysOnGround();
        Vector3 spot = HallsBoons.RoomSpot(run, 0);
        int runesAtSpot = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
          .Count(d => Utils.GetPrefabName(d.gameObject) == "PT_RuneOfInsight"
            && Vector3.Distance(d.transform.position, spot) < 3f);
        // This needs exactly one room payout of one rune and no new vault keys, even with a
        // KeyPerRoom deal in place, plus at least one rune within 3 units of the room's reward
        // spot.
        Ac(HallsBoons.Log.Count(x => x.Item1 == "room" && x.Item2 == "PT_RuneOfInsight" && x.Item3 == 1) == 1
            && keysAfter == keysBefore && runesAtSpot >= 1,
          string.Format("the finished room paid once for the party (no vault key from an old Key of the Threshold deal), on the ground at its reward spot: {0}, rune at the spot {1}, keys on the ground {2} -> {3}",
            string.Join(AgComma, HallsBoons.Log.Select(x => x.Item1 + ":" + x.Item2 + "x" + x.Item3.ToString())),
            runesAtSpot, keysBefore, keysAfter));

        // A boss room is staged so that the guardian settles the floor and halls promises
        // together.
        run.TestStage(HRoute(1, new[] { Trial.Boss }), 0, playerId, Player.m_localPlayer.GetPlayerName());
        setDeals(new[] {
          new Deal { Bonus = Bonus.PromiseFloor, Hazard = Hazard.StoneFlesh, Param = "PT_AzuriteDust" },
          new Deal { Bonus = Bonus.PromiseHalls, Hazard = Hazard.GrimOath, Param = "PT_RuneOfSpark" }
        });
        HallsBoons.Log.Clear();
        yield return HIntoRoom(run, 25f);
        yield return HSolve(Player.m_localPlayer, run, 120f);
        yield return W(2f);
        // The expected floor payout comes from Amount, while the halls payout is checked against a
        // fixed 10.
        int dust = HallsBoons.Amount("PT_AzuriteDust", Bonus.PromiseFloor, 1);
        Ac(HallsBoons.Log.Any(x => x.Item1 == "floor" && x.Item2 == "PT_AzuriteDust" && x.Item3 == dust)
            && HallsBoons.Log.Any(x => x.Item1 == "halls" && x.Item2 == "PT_RuneOfSpark" && x.Item3 == 10),
          string.Format("the guardian paid the floor (x{0}) and the halls (x10): {1}", dust,
            string.Join(AgComma, HallsBoons.Log.Select(x => x.Item1 + ":" + x.Item2 + "x" + x.Item3.ToString()))));

        run.TestStage(HRoute(1, new[] { Trial.Watch, Trial.Seals }), 0, playerId, Player.m_localPlayer.GetPlayerName());
        setDeals(new[] {
          new Deal { Bonus = Bonus.PromiseRoom, Hazard = Hazard.StoneFlesh, Param = "PT_RuneOfInsight" }
        });
        HallsBoons.Log.Clear();
        HallsBoons.OnFail(run);
        // With only a plain promise deal, a failed run must log nothing at all.
        bool lost = HallsBoons.Log.Count == 0;
        run.TestStage(HRoute(1, new[] { Trial.Watch, Trial.Seals }), 0, playerId, Player.m_localPlayer.GetPlayerName());
        setDeals(new[] {
          new Deal { Bonus = Bonus.PromiseRoom, Hazard = Hazard.StoneFlesh, Param = "PT_RuneOfInsight" },
          new Deal { Bonus = Bonus.KeepOnDeath, Hazard = Hazard.SwiftShadows }
        });
        run.Z.Set("h.paid", "");
        HallsBoons.Log.Clear();
        HallsBoons.OnFail(run);
        // With KeepOnDeath among the deals, OnFail must log at least one "fail" payout.
        bool kept = HallsBoons.Log.Any(x => x.Item1 == "fail");
        Ac(lost & kept, string.Format("a failed run loses its promises ({0}); Oath beyond Death keeps one ({1})", lost, kept));
      } finally {
        // Setting the value to null removes the test override.
        Tunables.TestSet("halls.boon.key-per-room", null);
        Tunables.TestSet("halls.boon.keep-on-death", null);
        HTests(false);
        HCleanup();
        Line("  hallsboons: " + (acBad == 0 ? "OK" : acBad.ToString() + " problem(s)") + "; errors: " + ErrStop());
      }
      Player local = Player.m_localPlayer;
      // After cleanup, a local player left above y 3000 is sent back to the arena.
      if (local != null && local.transform.position.y > 3000f)
        yield return ToArena(local);
    }
  }
}
