/*
 * Self-test coroutines run against a live player. Each one resets the player and the active stat
 * modifier rows, then spawns items, pieces or creatures. It waits in real time, so Time.timeScale
 * does not stretch the waits, and then checks the outcome, writing result lines and screenshots.
 * The chisel and chest runs bracket their work with ErrStart and ErrStop so that logged errors are
 * reported with the run. A local count of failed checks becomes the closing "OK" or problem line.
 * Each run removes what it spawned and clears the modifier rows again before it reports.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Charged attacks: a sword, then a dual-wielded axe pair, charged by a hit trigger and spent on a boar.
        public static IEnumerator RunChargedAttacks(Player p)
        {
            Clear(p);
            // FreeDualWield is granted before anything is equipped, so that the two axes equipped
            // below can be held as a pair.
            Rows(new Mod[] { new Mod(Stat.FreeDualWield, 1f, false) });
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            p.EquipItem(sword, true);
            yield return new WaitForSecondsRealtime(0.4f);
            Line("  before charge: " + ChargeState(p));
            // Grants the charge directly through the hit trigger, so no real hit is needed; the
            // half-second wait lets the charge show up before its state is logged.
            ChargedAttacks.GrantFrom(Trigger.Hit);
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  sword charged (ready " + ChargedAttacks.Ready + "): " + ChargeState(p));
            yield return Shot("charge-sword", 0.6f);
            ItemDrop.ItemData bronze = Give(p, "AxeBronze");
            ItemDrop.ItemData iron = Give(p, "AxeIron");
            // The bronze axe goes on first and the iron axe a moment later, so the log line can
            // show which axe ended up in each hand.
            p.EquipItem(bronze, true);
            yield return new WaitForSecondsRealtime(0.2f);
            p.EquipItem(iron, true);
            yield return new WaitForSecondsRealtime(0.6f);
            Line("  pair charged: " + ChargeState(p) + " (right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name + ")");
            yield return Shot("charge-pair", 0.4f);
            List<Character> boars = Boars(p, 1, 1.5f, 1.4f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            // The boar is calmed and faced before the attack, so the swing can land on it and
            // spend the charge. The later line then shows whether the charge stays spent after a
            // second wait.
            Calm(boars);
            Face(p, boars[0]);
            p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(0.6f);
            Line("  after attack (ready " + ChargedAttacks.Ready + "): " + ChargeState(p));
            yield return Shot("charge-spent", 0.1f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Line("  later: " + ChargeState(p));
            Gone(boars);
        }

        // Chisel mining with and without the Chisel Quarrying mastery, on copper, small rocks and veins.
        public static IEnumerator RunMastery1023(Player p)
        {
            // ChiselRun carries the player, the failure count, the spawned objects and the facing
            // direction for Case, Hit, Check and PlaceVein, so every case reports into the same
            // counter and cleanup list.
            ChiselRun run = new ChiselRun { p = p };
            ErrStart();
            // The counter and the list are set here before any case runs, because Case, Check and
            // the cleanup loop all read them.
            run.bad = 0;
            run.made = new List<GameObject>();
            Clear(run.p);
            Rows(Array.Empty<Mod>());
            run.p.SetGodMode(true);
            // The test spot is 5 m ahead and 4 m to the left of the player. Every case reuses it,
            // spawning its rock at the same place.
            run.fwd = Fw(run.p);
            Vector3 right = Vector3.Cross(Vector3.up, run.fwd);
            Vector3 at = run.p.transform.position + run.fwd * 5f - right * 4f;
            Rows(Array.Empty<Mod>());
            // The last argument is the expected outcome. Without the mastery, the magic chisel
            // must not dig copper or small rocks.
            yield return run.Case("no mastery, copper deposit", "rock4_copper_frac", at, "PT_MagicChisel", false);
            yield return run.Case("no mastery, small rock", "Rock_destructible", at, "PT_MagicChisel", false);
            Rows(new Mod[] { new Mod(Stat.Quarrying, 1f, false) });
            Line("  mastery rows: Quarrying " + (Progress.Current?.Stats?.Get(Stat.Quarrying) ?? 0f));
            yield return run.Case("Chisel Quarrying, copper deposit, bronze chisel", "rock4_copper_frac", at, "PT_MagicChisel", true);
            yield return run.Case("Chisel Quarrying, small rock, bronze chisel", "Rock_destructible", at, "PT_MagicChisel", true);
            // With the mastery, the bronze (magic) chisel is expected to fail on the tier-2 silver
            // vein while the iron chisel digs it, and a knife never counts as a chisel.
            yield return run.Case("Chisel Quarrying, silver vein (tier 2), bronze chisel", "silvervein_frac", at, "PT_MagicChisel", false);
            yield return run.Case("Chisel Quarrying, silver vein (tier 2), iron chisel", "silvervein_frac", at, "PT_IronChisel", true);
            yield return run.Case("Chisel Quarrying, copper deposit, a knife is no chisel", "rock4_copper_frac", at, "KnifeFlint", false);
            // Quarrying limited to the Ore subject should still dig the copper deposit but no
            // longer the plain small rock.
            Rows(new Mod[] { Mod.Over_(Stat.Quarrying, 1f, new Subject[] { Subject.Ore }) });
            yield return run.Case("Quarrying + Ore chip, copper deposit", "rock4_copper_frac", at, "PT_MagicChisel", true);
            yield return run.Case("Quarrying + Ore chip, small rock", "Rock_destructible", at, "PT_MagicChisel", false);

            NodeOption node = new NodeOption { Name = "Chisel Quarrying" };
            // An out variable is always assigned, so flag can be printed even when TryFlag returns
            // false.
            run.Check(CraftMasteries.TryFlag(node, out Stat flag) && flag == Stat.Quarrying && CraftMasteries.Works(node),
                string.Format("craft option 'Chisel Quarrying' -> flag {0}, works {1}", flag, CraftMasteries.Works(node)));

            Rows(new Mod[] { new Mod(Stat.Quarrying, 1f, false) });
            Component vein = run.PlaceVein("PT_AzuriteVein", at);
            yield return W(1f);
            // The cast yields null if no vein was placed or the placed component is not a
            // MineRock5. That case is counted as a failure instead of hitting anything.
            MineRock5 rock = vein as MineRock5;
            if (rock == null)
            {
                run.Check(false, "azurite vein: none");
            }
            else
            {
                float start = RockHealth(rock);
                yield return run.Hit(rock, "PT_MagicChisel");
                float afterChisel = RockHealth(rock);
                yield return run.Hit(rock, "PickaxeIron");
                float afterPickaxe = RockHealth(rock);
                // Passes only if the chisel lowered the vein's health and the iron pickaxe left it
                // exactly where the chisel did.
                run.Check(afterChisel < start && afterPickaxe == afterChisel,
                    string.Format("azurite vein with the mastery: {0:0} -> bronze chisel {1:0} -> iron pickaxe {2:0} (expected the chisel to dig, the pickaxe not)", start, afterChisel, afterPickaxe));
            }

            // Clean up and report.
            foreach (GameObject item in run.made) { if (item != null) { ZNetScene.instance.Destroy(item); } }
            run.made.Clear();
            Rows(Array.Empty<Mod>());
            Clear(run.p);
            run.p.SetGodMode(false);
            Line("  chisel1022: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private sealed partial class ChiselRun
        {
            public Player p;
            public int bad;
            public List<GameObject> made;
            public Vector3 fwd;
        }

        // Chest radius around a workbench, the build reach setting and the loot filter switch.
        public static IEnumerator RunChests1123(Player p)
        {
            ErrStart();
            int bad = 0;
            List<GameObject> made = new List<GameObject>();
            // The configured build reach is saved before it is changed to 7 and 0 below. The outer
            // finally writes it back even if a check throws.
            float savedBuildReach = Plugin.ChestBuildReachStation != null ? Plugin.ChestBuildReachStation.Value : 0f;
            try
            {
                Clear(p);
                Rows(new Mod[] { new Mod(Stat.CraftFromChests, 1f, false) });
                yield return W(0.4f);

                Vector3 fwd = Fw(p);
                Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
                // The bench stands 3 m ahead, facing the player. The near chest is 6 m to its
                // right and the far chest 15 m to its left. With the 20 m default reach both are
                // inside, and with 8 m only the near one.
                Vector3 at = p.transform.position + fwd * 3f;
                GameObject benchObject = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), at, Quaternion.LookRotation(-fwd));
                made.Add(benchObject);
                GameObject nearObject = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at + right * 6f, Quaternion.identity);
                made.Add(nearObject);
                GameObject farObject = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at - right * 15f, Quaternion.identity);
                made.Add(farObject);
                yield return W(0.8f);

                CraftingStation bench = benchObject.GetComponent<CraftingStation>();
                Container near = nearObject.GetComponent<Container>();
                Container far = farObject.GetComponent<Container>();
                // The chests hold 10 and 20 wood, so wood counts found through chests tell which
                // chests were in reach: 10 means only the near one, 30 means both.
                near.GetInventory().AddItem("Wood", 10, 1, 0, 0L, "", false, false);
                far.GetInventory().AddItem("Wood", 20, 1, 0, 0L, "", false, false);
                List<Container> list = new List<Container>();

                CraftingStation station = ChestRadius.StationOf(p);
                float reach = ChestRadius.Reach(bench);
                // ChestsInReach refills the shared list each call. It is called again inside the
                // message, and the list then holds the chests found at that reach.
                Expect(station == bench && Mathf.Abs(reach - 20f) < 0.01f && ChestsInReach(reach, bench, near, far, list) == 2,
                    string.Format("t1576 bench without its own radius: station found {0}, reach {1:0.#} m, chests in it {2} (expected True, 20, 2)", station == bench, reach, ChestsInReach(reach, bench, near, far, list)), ref bad);

                // Twelve steps down take the reach from 20 m to 8 m, as the expected values
                // require. With no build reach setting, the build context follows the same 8 m.
                for (int i = 0; i < 12; i++)
                {
                    ChestRadius.Step(bench, -1f);
                }
                float craftDown = ChestRadius.Reach(bench);
                float buildDown = ChestRadius.ReachForContext(bench, true);
                Expect(Mathf.Abs(craftDown - 8f) < 0.01f && Mathf.Abs(buildDown - 8f) < 0.01f && ChestsInReach(craftDown, bench, near, far, list) == 1 && list.Contains(near),
                    string.Format("t1576 twelve wheel steps down: craft reach {0:0.#}, build reach {1:0.#}, chests {2}, the near one {3} (expected 8, 8, 1, True)", craftDown, buildDown, ChestsInReach(craftDown, bench, near, far, list), list.Contains(near)), ref bad);

                // Sixty more steps down and eighty up overshoot both ends, so the readings must
                // sit at the clamps: 2 m and SweepRadius.
                for (int i = 0; i < 60; i++)
                {
                    ChestRadius.Step(bench, -1f);
                }
                float lowest = ChestRadius.Reach(bench);
                for (int i = 0; i < 80; i++)
                {
                    ChestRadius.Step(bench, 1f);
                }
                float highest = ChestRadius.Reach(bench);
                Expect(Mathf.Abs(lowest - 2f) < 0.01f && Mathf.Abs(highest - SweepRadius) < 0.01f,
                    string.Format("t1576 radius limits: {0:0} .. {1:0} m (expected {2:0} .. {3:0})", lowest, highest, 2f, SweepRadius), ref bad);

                // The radius is written straight to the bench's ZDO under "pt.chest.r". The hover
                // text must show 8 m in English or Russian, and the value is then set back to 0.
                benchObject.GetComponent<ZNetView>().GetZDO().Set("pt.chest.r", 8f);
                string hover = bench.GetHoverText() ?? "";
                Expect(hover.Contains("8 m") || hover.Contains("8 м"), "t1576 bench hover: «" + hover.Replace("\n", " | ") + "» (expected the chest radius 8 m)", ref bad);
                benchObject.GetComponent<ZNetView>().GetZDO().Set("pt.chest.r", 0f);

                // The build reach setting of 7 m must change only the build context. Since the ZDO
                // radius was set back to 0, crafting reach falls back to the 20 m default.
                Plugin.ChestBuildReachStation.Value = 7f;
                float craftReach = ChestRadius.ReachForContext(bench, false);
                float buildReach = ChestRadius.ReachForContext(bench, true);
                Expect(Mathf.Abs(craftReach - 20f) < 0.01f && Mathf.Abs(buildReach - 7f) < 0.01f,
                    string.Format("t1568 build reach setting 7: craft {0:0.#} m, build {1:0.#} m (expected 20, 7)", craftReach, buildReach), ref bad);

                ItemDrop.ItemData hammer = Give(p, "Hammer");
                if (hammer != null)
                {
                    p.EquipItem(hammer, true);
                }
                yield return W(0.4f);
                Piece floor = ZNetScene.instance.GetPrefab("wood_floor")?.GetComponent<Piece>();
                // Building is read while the hammer is equipped, and the wood cost of a wood floor
                // is counted through chests.
                bool building = ChestRadius.Building(p);
                yield return W(1.1f);
                int woodAtBuildReach = floor != null ? Conveniences.CountForBuild(p, floor, "$item_wood") : -1;
                // A setting of 0 makes building use the 20 m craft reach, so the count should rise
                // from 10 to 30.
                Plugin.ChestBuildReachStation.Value = 0f;
                yield return W(1.1f);
                int woodAtCraftReach = floor != null ? Conveniences.CountForBuild(p, floor, "$item_wood") : -1;
                Expect(building && woodAtBuildReach == 10 && woodAtCraftReach == 30,
                    string.Format("t1568 building with the hammer: building {0}, wood for a floor at build reach 7 m {1}, at 0 (= craft reach 20 m) {2} (expected True, 10, 30)", building, woodAtBuildReach, woodAtCraftReach), ref bad);
                if (hammer != null)
                {
                    p.UnequipItem(hammer, false);
                }

                // The filter's switch and Resin's group are saved and restored in the inner
                // finally, so the test leaves the user's filter as it found it.
                LootFilter.Group savedGroup = LootFilter.OfPrefab("Resin");
                bool savedOn = LootFilter.On;
                try
                {
                    LootFilter.Set("Resin", LootFilter.Group.Ignore);
                    LootFilter.On = true;
                    ItemDrop.ItemData resin = Give(p, "Resin");
                    bool ignoredOn = LootFilter.Ignored(resin);
                    // With the filter off, Resin must not be ignored and OfPrefab must report
                    // Normal, yet its stored Ignore group must come back once the filter is turned
                    // on again.
                    LootFilter.On = false;
                    bool ignoredOff = LootFilter.Ignored(resin);
                    LootFilter.Group groupOff = LootFilter.OfPrefab("Resin");
                    // Reflection clears the private "loaded" field, so the filter reads its file
                    // again on its next use. That checks that the off switch is kept through a
                    // reload.
                    Traverse.Create(typeof(LootFilter)).Field("loaded").SetValue(false);
                    bool offSurvives = !LootFilter.On;
                    LootFilter.On = true;
                    bool ignoredAgain = LootFilter.Ignored(resin);
                    Expect(ignoredOn && !ignoredOff && groupOff == LootFilter.Group.Normal && offSurvives && ignoredAgain,
                        string.Format("t1575 filter on: resin ignored {0}; off: ignored {1}, group {2}; off survives a file reload {3}; on again: ignored {4} (expected True, False, Normal, True, True)", ignoredOn, ignoredOff, groupOff, offSurvives, ignoredAgain), ref bad);
                    LootFilter.On = false;
                    // The window is opened with the filter off for the screenshot, then hidden
                    // before the filter is switched back on.
                    PassiveTree.UI.LootFilterWindow.Toggle();
                    yield return W(0.6f);
                    yield return Shot("chests1023-lootfilter-off", 0.3f);
                    PassiveTree.UI.LootFilterWindow.Hide();
                    LootFilter.On = true;
                    yield return W(0.2f);
                }
                finally
                {
                    LootFilter.On = savedOn;
                    LootFilter.Set("Resin", savedGroup);
                }
            }
            finally
            {
                if (Plugin.ChestBuildReachStation != null)
                {
                    Plugin.ChestBuildReachStation.Value = savedBuildReach;
                }
                foreach (GameObject item in made)
                {
                    if (item != null)
                    {
                        // Everything spawned is destroyed in the outer finally, including the
                        // bench and both chests. The modifier rows are emptied there too.
                        ZNetScene.instance.Destroy(item);
                    }
                }
                Clear(p);
                Rows(Array.Empty<Mod>());
            }

            // The summary counts the failed Expect checks, and ErrStop reports the errors logged
            // since ErrStart.
            Line("  chests1023: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
