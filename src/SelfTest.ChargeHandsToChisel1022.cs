/*
 * Three coroutine steps of the self-test run in the live game and write their findings to the log
 * through Line. Each step starts from a cleared player and a fresh set of rows, then builds its
 * case by giving items, spawning prefabs or changing settings. It waits in real time so equipping,
 * attacks and spawned objects can settle before it reads state back. The charge step only logs
 * what it sees. The chest and chisel steps count failures and finish with a summary line and the
 * errors collected since ErrStart. The chest step puts back the settings it changes in finally
 * blocks, which also run if the enumerator is disposed early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Grants a charge, then logs and screenshots how the held weapons look at each stage. The
        /// stages are one sword, two axes equipped in turn, and after one swing that should spend
        /// the charge. Nothing here is checked against an expected value.
        /// </summary>
        private static IEnumerator ChargeHandsStep(Player p)
        {
            Clear(p);
            // The FreeDualWield row comes before the weapons, so the second axe can be held
            // together with the first.
            Rows(new Mod(Stat.FreeDualWield, 1, false));
            var sword = Give(p, "SwordIron");
            ((Humanoid)p).EquipItem(sword, true);
            yield return new WaitForSecondsRealtime(0.4f);

            Line("  before charge: " + HandsState());
            // The charge is granted as if a hit had triggered it, and Ready is logged so the log
            // shows whether the grant took.
            ChargedAttacks.GrantFrom(Trigger.Hit);
            yield return new WaitForSecondsRealtime(0.5f);

            Line("  sword charged (ready " + ChargedAttacks.Ready + "): " + HandsState());
            yield return Shot("charge-sword", 0.6f);

            // A pair of axes, one after the other.
            var bronze = Give(p, "AxeBronze");
            var iron = Give(p, "AxeIron");
            ((Humanoid)p).EquipItem(bronze, true);
            yield return new WaitForSecondsRealtime(0.2f);

            ((Humanoid)p).EquipItem(iron, true);
            yield return new WaitForSecondsRealtime(0.6f);

            // Names both hands by drop prefab; each part goes through a null-conditional, so an
            // empty hand prints as an empty name instead of throwing.
            Line("  pair charged: " + HandsState() + " (right " + ((Humanoid)p).m_rightItem?.m_dropPrefab?.name + ", left " + ((Humanoid)p).m_leftItem?.m_dropPrefab?.name + ")");
            yield return Shot("charge-pair", 0.4f);

            // One swing at a boar spends the charge.
            var boars = Boars(p, 1, 1.5f, 1.4f);
            yield return new WaitForSecondsRealtime(ArenaFlat);

            // The boar is calmed and faced first so the primary attack below, with no target and
            // not secondary, lands on it.
            Calm(boars);
            Face(p, boars[0], true);
            p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(0.6f);

            Line("  after attack (ready " + ChargedAttacks.Ready + "): " + HandsState());
            yield return Shot("charge-spent", 0.1f);
            // The second ArenaFlat wait shows whether the charged look comes back or stays gone
            // after the swing.
            yield return new WaitForSecondsRealtime(ArenaFlat);

            Line("  later: " + HandsState());
            Gone(boars);
        }
        /// <summary>
        /// Checks chest reach for crafting and building around a spawned workbench, then the loot
        /// filter's ignore toggle. The global build reach is saved before the try and put back in
        /// finally. Every spawned object is destroyed there too.
        /// </summary>
        private static IEnumerator Chests1023Step(Player p)
        {
            ErrStart();
            var bad = 0;
            var made = new List<UnityEngine.GameObject>();
            // Saved value is 0 when the setting is missing, and finally writes it back only if the
            // setting exists.
            var radiusSetting = Plugin.ChestBuildReachStation != null ? Plugin.ChestBuildReachStation.Value : 0f;
            // Shadows the shared Check so that each failure adds to this step's bad count.
            void Check(bool good, string what)
            {
                if (!good) bad++;
                SelfTest.Check(good, what);
            }
            try
            {
                Clear(p);
                Rows(new Mod(Stat.CraftFromChests, 1, false));
                yield return W(0.4f);

                var fwd = Fw(p);
                var side = Vector3.Cross(Vector3.up, fwd).normalized;
                // Layout: the bench is 3 m ahead, one chest 6 m to one side of it with 10 wood,
                // the other 15 m to the opposite side with 20 wood, so a reach between 6 and 15 m
                // splits them.
                var at = p.transform.position + fwd * 3f;
                var bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), at, Quaternion.LookRotation(-fwd));
                made.Add(bench);
                var near = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at + side * 6f, Quaternion.identity);
                made.Add(near);
                var far = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at - side * 15f, Quaternion.identity);
                made.Add(far);
                yield return W(0.8f);

                var workbench = bench.GetComponent<CraftingStation>();
                var near2 = near.GetComponent<Container>();
                var far2 = far.GetComponent<Container>();
                near2.GetInventory().AddItem("Wood", 10, 1, 0, 0, "", false, false);
                far2.GetInventory().AddItem("Wood", 20, 1, 0, 0, "", false, false);
                var found = new List<Container>();

                // t1576: a bench that never had its radius set follows the global one;
                // wheel steps change its own.
                var station = ChestRadius.StationOf(p);
                var reach = ChestRadius.Reach(workbench);
                // With the global reach of 20 m both chests, at 6 and 15 m from the bench, count.
                Check(station == workbench && Mathf.Abs(reach - 20f) < 0.01f
                    && Count(reach) == 2,
                    $"t1576 bench without its own radius: station found {station == workbench}, reach {reach:0.#} m, chests in it {Count(reach)} (expected True, 20, 2)");
                // From 20 m, twelve steps down are expected to give 8 m, one metre per step, which
                // keeps only the near chest.
                for (var i = 0; i < 12; i++) ChestRadius.Step(workbench, -1f);
                var eight = ChestRadius.Reach(workbench);
                var eightBuild = ChestRadius.ReachForContext(workbench, true);
                foreach (var c in new[] { near2, far2 })
                    if (Vector3.Distance(c.transform.position, workbench.transform.position) <= eight) found.Add(c);
                Check(Mathf.Abs(eight - 8f) < 0.01f && Mathf.Abs(eightBuild - 8f) < 0.01f
                    && Count(eight) == 1 && found.Contains(near2),
                    $"t1576 twelve wheel steps down: craft reach {eight:0.#}, build reach {eightBuild:0.#}, chests {Count(eight)}, the near one {found.Contains(near2)} (expected 8, 8, 1, True)");
                // Sixty more steps down would go far below zero, and eighty up would pass 80 m, so
                // the expected 2 and 40 m show that Step clamps at both ends.
                for (var i = 0; i < 60; i++) ChestRadius.Step(workbench, -1f);
                var floor = ChestRadius.Reach(workbench);
                for (var i = 0; i < 80; i++) ChestRadius.Step(workbench, 1f);
                var roof = ChestRadius.Reach(workbench);
                Check(Mathf.Abs(floor - 2f) < 0.01f && Mathf.Abs(roof - 40f) < 0.01f,
                    $"t1576 radius limits: {floor:0} .. {roof:0} m (expected 2 .. 40)");

                // The display says it: hover at the bench shows the building's 8 m, not the global.
                bench.GetComponent<ZNetView>().GetZDO().Set("pt.chest.r", 8f);
                // Null hover text becomes empty so Contains cannot throw. The check accepts either
                // of two localized spellings of the unit.
                var hover = workbench.GetHoverText() ?? "";
                Check(hover.Contains("8 m") || hover.Contains("8 м"),
                    "t1576 bench hover: «" + hover.Replace("\n", " | ") + "» (expected the chest radius 8 m)");
                bench.GetComponent<ZNetView>().GetZDO().Set("pt.chest.r", 0f);   // back to following the global again

                // t1568: build reach can be set apart from craft reach.
                Plugin.ChestBuildReachStation.Value = 7f;
                var craftAfter = ChestRadius.ReachForContext(workbench, false);
                var buildAfter = ChestRadius.ReachForContext(workbench, true);
                Check(Mathf.Abs(craftAfter - 20f) < 0.01f && Mathf.Abs(buildAfter - 7f) < 0.01f,
                    $"t1568 build reach setting 7: craft {craftAfter:0.#} m, build {buildAfter:0.#} m (expected 20, 7)");

                var hammer = Give(p, "Hammer");
                if (hammer != null) ((Humanoid)p).EquipItem(hammer, true);
                yield return W(0.4f);

                var floorPrefab = ZNetScene.instance.GetPrefab("wood_floor")?.GetComponent<Piece>();
                // Read after the hammer is equipped and given time to settle, because the build
                // case depends on what is held.
                var isBuilding = ChestRadius.Building(p);
                yield return W(1.1f);

                // At build reach 7 m only the near chest (6 m from the bench, 10 wood) counts. -1
                // marks a missing floor prefab, so the check fails instead of throwing.
                var countBuild = floorPrefab != null ? Conveniences.CountForBuild(p, floorPrefab, "$item_wood") : -1;
                Plugin.ChestBuildReachStation.Value = 0f;                       // 0 = follow the craft radius again
                yield return W(1.1f);

                // After the build reach goes back to 0 it follows the craft reach of 20 m, so both
                // chests count: 10 + 20 = 30.
                var countCraft = floorPrefab != null ? Conveniences.CountForBuild(p, floorPrefab, "$item_wood") : -1;
                Check(isBuilding && countBuild == 10 && countCraft == 30,
                    $"t1568 building with the hammer: building {isBuilding}, wood for a floor at build reach 7 m {countBuild}, at 0 (= craft reach 20 m) {countCraft} (expected True, 10, 30)");

                if (hammer != null) ((Humanoid)p).UnequipItem(hammer, false);

                // t1575: loot filter shows ignored matter on the item, toggle off
                // survives a file reload. Restored in the finally block below.
                var resin = LootFilter.OfPrefab("Resin");
                // Both the Resin group and the On flag are kept so the inner finally can restore
                // them even if a yield below never resumes.
                var wasOn = LootFilter.On;
                try
                {
                    LootFilter.Set("Resin", LootFilter.Group.Ignore);
                    LootFilter.On = true;
                    var resinItem = Give(p, "Resin");
                    var ignoredOn = LootFilter.Ignored(resinItem);
                    LootFilter.On = false;
                    var ignoredOff = LootFilter.Ignored(resinItem);
                    var groupOff = LootFilter.OfPrefab("Resin");
                    // Clearing the private loaded field puts the filter into its not-yet-loaded
                    // state. Reading On right after shows whether off is kept across a reload.
                    HarmonyLib.Traverse.Create(typeof(LootFilter)).Field("loaded").SetValue(false);
                    var onAfterReload = !LootFilter.On;
                    LootFilter.On = true;
                    var ignoredAfter = LootFilter.Ignored(resinItem);
                    Check(ignoredOn && !ignoredOff
                          && groupOff == LootFilter.Group.Normal
                          && onAfterReload && ignoredAfter,
                        $"t1575 filter on: resin ignored {ignoredOn}; off: ignored {ignoredOff}, group {groupOff}; off survives a file reload {onAfterReload}; on again: ignored {ignoredAfter} (expected True, False, Normal, True, True)");
                    LootFilter.On = false;
                    // The window is opened with the filter off so the screenshot shows the ignored
                    // marking is absent.
                    PassiveTree.UI.LootFilterWindow.Toggle();
                    yield return W(0.6f);

                    yield return Shot("chests1023-lootfilter-off", ArenaBumpsMax);
                    PassiveTree.UI.LootFilterWindow.Hide();
                    LootFilter.On = true;
                    yield return W(0.2f);
                }
                finally
                {
                    LootFilter.On = wasOn;
                    LootFilter.Set("Resin", resin);
                }
            }
            finally
            {
                if (Plugin.ChestBuildReachStation != null) Plugin.ChestBuildReachStation.Value = radiusSetting;
                foreach (var go in made) if (go != null) ZNetScene.instance.Destroy(go);
                Clear(p);
                Rows();
            }
            Line("  chests1023: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        /// <summary>
        /// Checks which tools dig which rocks under the Quarrying mastery, and that the craft
        /// choice offers it. The last argument of each LeftAt call is the expected outcome. God
        /// mode is on for the whole step.
        /// </summary>
        private static IEnumerator Chisel1022Step(Player p)
        {
            {
            ErrStart();
            var bad = 0;
            var made = new List<UnityEngine.GameObject>();
            // Shadows the shared Check so that each failure adds to this step's bad count and
            // every line carries the t1022 prefix.
            void Check(bool good, string what)
            {
                if (!good) { bad++; Line("  t1022 " + what + ": WRONG"); }
                else Line("  t1022 " + what + ": OK");
            }
            Clear(p);
            Rows();
            p.SetGodMode(true);

            // Stand a few meters from the test spot ahead, with nothing on the
            // rows yet (the mastery alone decides the next case).
            var fwd = Fw(p);
            var side = Vector3.Cross(Vector3.up, fwd);
            var at = p.transform.position + fwd * 5f - side * 4f;
            // Clears the rows again so the first two cases run with no mastery at all, and both
            // are expected not to dig.
            Rows();
            yield return LeftAt("no mastery, copper deposit", "rock4_copper_frac", at, "PT_MagicChisel", false);
            yield return LeftAt("no mastery, small rock", "Rock_destructible", at, "PT_MagicChisel", false);

            Rows(new Mod(Stat.Quarrying, 1, false));
            // The null-conditional chain makes the value nullable, so GetValueOrDefault logs 0
            // when there is no current progress.
            var mastery = Progress.Current?.Stats?.Get(Stat.Quarrying);
            Line("  mastery rows: Quarrying " + mastery.GetValueOrDefault());
            yield return LeftAt("Chisel Quarrying, copper deposit, bronze chisel", "rock4_copper_frac", at, "PT_MagicChisel", true);
            yield return LeftAt("Chisel Quarrying, small rock, bronze chisel", "Rock_destructible", at, "PT_MagicChisel", true);
            // A bronze chisel is expected to fail on the tier 2 silver vein, while an iron chisel
            // digs it.
            yield return LeftAt("Chisel Quarrying, silver vein (tier 2), bronze chisel", "silvervein_frac", at, "PT_MagicChisel", false);
            yield return LeftAt("Chisel Quarrying, silver vein (tier 2), iron chisel", "silvervein_frac", at, "PT_IronChisel", true);
            yield return LeftAt("Chisel Quarrying, copper deposit, a knife is no chisel", "rock4_copper_frac", at, "KnifeFlint", false);
            // Quarrying limited to Ore is expected to dig the copper deposit but not the small
            // rock.
            Rows(Mod.Over_(Stat.Quarrying, 1, Subject.Ore));
            yield return LeftAt("Quarrying + Ore chip, copper deposit", "rock4_copper_frac", at, "PT_MagicChisel", true);
            yield return LeftAt("Quarrying + Ore chip, small rock", "Rock_destructible", at, "PT_MagicChisel", false);

            // The choice box offers the mastery on the chisel.
            var option = new NodeOption { Name = "Chisel Quarrying" };
            // The out variable is always assigned, so the message can print flag even when TryFlag
            // fails. Works is called again for the message because the && can skip it.
            Check(CraftMasteries.TryFlag(option, out var flag) && flag == Stat.Quarrying && CraftMasteries.Works(option),
                "craft option 'Chisel Quarrying' -> flag " + flag + ", works " + CraftMasteries.Works(option));
            Rows(new Mod(Stat.Quarrying, 1, false));

            // On the azurite vein the chisel digs and an iron pickaxe does not.
            var vein = LeftVeinNear("PT_AzuriteVein", at);
            yield return W(1f);
            var rock = vein as MineRock5;
            if (rock == null) Check(false, "azurite vein: none");
            else
            {
                // Vitality is read before and after each tool. The chisel must lower it, and the
                // iron pickaxe must leave it exactly the same.
                var before = Vitality(rock);
                yield return LeftOn(rock, "PT_MagicChisel");
                var after = Vitality(rock);
                yield return LeftOn(rock, "PickaxeIron");
                var later = Vitality(rock);
                Check(after < before && later == after,
                    $"azurite vein with the mastery: {before:0} -> bronze chisel {after:0} -> iron pickaxe {later:0} (expected the chisel to dig, the pickaxe not)");
            }

            // Clears made, then the rows and the player, and turns god mode off before the summary
            // lines.
            foreach (var go in made) { if (go != null) ZNetScene.instance.Destroy(go); }
            made.Clear();
            Rows();
            Clear(p);

            p.SetGodMode(false);
            Line("  chisel1022: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            }
        }
    }
}
