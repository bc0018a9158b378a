/*
 * Self-test coroutines that check item categories, resource stack boxes, ammo refund rows,
 * disenchant timing, smite radius and bomb bounces. Each coroutine opens error capture with
 * ErrStart and creates a tally. It passes that tally by ref to its Check helper and prints OK only
 * when the tally's bad count is still zero. It then closes with the ErrStop report. Steps that
 * change game state are followed by a W wait, so the later checks read settled values, and a
 * runner has to drive these coroutines to completion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Jotunn;
using Jotunn.Utils;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Ore, bar and stone categories, and the stone and bar stack boxes.
        static IEnumerator Tasks1027a(Player p)
        {
            ErrStart();
            var tally = new Tally1027a { bad = 0 };
            Check1027a(MineItems.IsOre("GoldOre"), "t1658 petrified tissue (GoldOre) is ore", ref tally);
            Check1027a(MineItems.IsBar("Gold"), "t1658 blood gold (Gold) is a bar", ref tally);
            Check1027a(MineItems.IsStone("Ice"), "t1639 ice is stone", ref tally);
            Check1027a(Logging.IsOre(Template("GoldOre")) && Logging.IsOre(Template("Gold")) && Logging.IsOre(Template("Ice")), "t1639/t1658 ore-weight bonus takes GoldOre, Gold, Ice", ref tally);
            Check1027a(GameItems.Is("SealBlubber"), "t1639 seal blubber is Game (raw meat)", ref tally);
            Check1027a(!GameItems.Is("CookedMeat") && !MineItems.IsMined("Wood") && !MineItems.IsMined("Amber"), "no false positives: CookedMeat, Wood, Amber", ref tally);
            // The boxes are looked up before Reset and Tick, and the later checks read Items from
            // these same references. A box that is not found stays null, and its check then fails
            // rather than throwing.
            ResourceCells.Box stone = ResourceCells.All.Find(b => b.Id == "stone");
            ResourceCells.Box bars = ResourceCells.All.Find(b => b.Id == "bars");
            ResourceCells.Reset();
            ResourceCells.Tick(p);
            // This gives the Tick results time to settle before the box contents are inspected.
            yield return W(0.3f);
            Check1027a(stone != null && Array.IndexOf(stone.Items, "GoldOre") >= 0 && Array.IndexOf(stone.Items, "Ice") >= 0, "t1658 stone/ore stack box has GoldOre and Ice", ref tally);
            Check1027a(bars != null && Array.IndexOf(bars.Items, "Gold") >= 0, "t1658 bar stack box has Gold", ref tally);
            Line("  tasks1027a: " + (tally.bad == 0 ? "OK" : tally.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // Ammo refund rows: their text, and which weapons they apply to.
        static IEnumerator Tasks1027d()
        {
            ErrStart();
            var tally = new Tally1027d { bad = 0 };
            // Each row is built from a refund mod with a different subject list. This checks that
            // the text names the ammo being saved instead of the weapon subject.
            string bowRow = StatText.DescribeMod(RefundMod(new Subject[] { Subject.Shooting, Subject.Bows }));
            string crossbowRow = StatText.DescribeMod(RefundMod(new Subject[] { Subject.Shooting, Subject.Crossbows }));
            string shootingRow = StatText.DescribeMod(RefundMod(new Subject[] { Subject.Shooting }));
            string bombRow = StatText.DescribeMod(RefundMod(new Subject[] { Subject.Bombs, Subject.Throwing }));
            // The check is a plain substring test, so any "bow" in the row fails it, including
            // inside a longer word such as "bows".
            Check1027d(bowRow.Contains("arrow on shot") && !bowRow.Contains("bow"), "t1645 bow row: «" + bowRow + "»", ref tally);
            Check1027d(crossbowRow.Contains("bolt on shot") && !crossbowRow.Contains("crossbow"), "t1645 crossbow row: «" + crossbowRow + "»", ref tally);
            Check1027d(shootingRow.Contains("arrow or bolt on shot") && !shootingRow.Contains("shooting"), "t1645 shooting row: «" + shootingRow + "»", ref tally);
            Check1027d(bombRow.Contains("bomb on bomb throw") && !bombRow.Contains("throwing"), "t1645 bomb row: «" + bombRow + "»", ref tally);
            ItemDrop.ItemData bow = FindItem("BowFineWood");
            ItemDrop.ItemData crossbow = FindItem("CrossbowArbalest");
            // This installs a single flat 100% refund row scoped to Shooting and Bows. After the
            // wait, the bow should save ammo every time and the crossbow never. The 0.99 and 0.01
            // thresholds leave room for float error.
            Rows(new Mod[] { new Mod(Stat.RefundChance, 1f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Shooting, Subject.Bows } } });
            yield return W(0.3f);
            float bowChance = ProjectileMods.AmmoSaveChance(bow);
            float crossbowChance = ProjectileMods.AmmoSaveChance(crossbow);
            // If either item is not found, this check fails, although the chance is still read
            // from the null item before the check.
            Check1027d(bow != null && crossbow != null && bowChance > 0.99f && crossbowChance < 0.01f, string.Format("t1645 bow-only 100% row: bow {0:P0}, crossbow {1:P0} (expected 100%, 0%)", bowChance, crossbowChance), ref tally);
            // Replacing the row with a Shooting-only scope should reach both weapons, so both are
            // expected near 100%.
            Rows(new Mod[] { new Mod(Stat.RefundChance, 1f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Shooting } } });
            yield return W(0.3f);
            bowChance = ProjectileMods.AmmoSaveChance(bow);
            crossbowChance = ProjectileMods.AmmoSaveChance(crossbow);
            Check1027d(bowChance > 0.99f && crossbowChance > 0.99f, string.Format("t1645 shooting 100% row: bow {0:P0}, crossbow {1:P0} (expected 100%, 100%)", bowChance, crossbowChance), ref tally);
            // The rows are cleared so that the injected refund mod does not carry over into later
            // tests.
            Rows(Array.Empty<Mod>());
            yield return W(0.2f);
            Line("  tasks1027d: " + (tally.bad == 0 ? "OK" : tally.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // Crops and their stack box, disenchant timing, smite radius and bomb bounces.
        static IEnumerator Tasks1028(Player p)
        {
            ErrStart();
            var tally = new Tally1028 { bad = 0 };
            Check1028(CropItems.Is("Kale") && CropItems.Is("Poteitr") && CropItems.Is("KaleSeeds") && CropItems.Is("PoteitrSeeds"), "t1661 Kale, Poteitr and their seeds are crops", ref tally);
            Check1028(CropItems.Is("Carrot") && CropItems.Is("Barley") && !CropItems.Is("BarleyFlour") && !CropItems.Is("Raspberry"), "t1661 Carrot/Barley crops, flour and wild berries not", ref tally);
            // The full crop list is printed so that unexpected members show up in the log even
            // when the checks pass.
            Line("  t1661 crops found: " + string.Join(AgComma, CropItems.All));
            ResourceCells.Box crops = ResourceCells.All.Find(b => b.Id == "crops");
            ResourceCells.Reset();
            ResourceCells.Tick(p);
            yield return W(0.3f);
            Check1028(crops != null && Array.IndexOf(crops.Items, "Kale") >= 0 && Array.IndexOf(crops.Items, "Poteitr") >= 0, "t1661 Harvest stack box has Kale and Poteitr", ref tally);
            InventoryGui gui = InventoryGui.instance;
            // The disenchant check is skipped when no inventory GUI exists.
            if (gui != null)
            {
                float step = CraftSalvage.DisenchantStep(gui, p, 0.1f);
                float duration = gui.m_craftDuration;
                // Only a lower bound is checked: 0.1 × duration × (1 − max skill decrease) / 0.5,
                // less 0.001. For example, with duration 3 and decrease 0.5, that gives 0.1 × 3 ×
                // 0.5 / 0.5 = 0.3, so the step must be at least 0.299.
                Check1028(step >= 0.1f * duration * (1f - gui.m_craftDurationSkillMaxDecrease) / 0.5f - 0.001f, string.Format("t1662 disenchant step for 0.1 s: {0:0.###} (window duration {1} s, target {2} s)", step, duration, 0.5f), ref tally);
            }
            // Stats are null when there is no current progress, and both SmiteArea and AreaFactor
            // receive that null as is.
            StatSet stats = Progress.Current?.Stats;
            float radius = Sceptres.SmiteArea(stats, null);
            float baseRadius = 2.5f;
            float factor = Blasts.AreaFactor(stats, Subjects.Of(new Subject[] { Subject.Strike, Subject.Area, Subject.Spell }).Slotted());
            // The smite radius must equal 2.5 m times the area factor for the Strike, Area and
            // Spell subjects. For example, a factor of 1.2 means a 3.0 m radius, within 0.001.
            Check1028(Mathf.Abs(radius - baseRadius * factor) < 0.001f, string.Format("t1660 smite radius {0:0.##} m = {1} x area factor {2:0.###}", radius, baseRadius, factor), ref tally);
            ZNetScene scene = ZNetScene.instance;
            GameObject rock = scene?.GetPrefab("rock4_copper");
            // If the roof wall prefab is missing, the lookup falls back to "woodwall". Each bounce
            // check below runs only when its prefab exists.
            GameObject wall = scene?.GetPrefab("wood_wall_roof") ?? scene?.GetPrefab("woodwall");
            if (rock != null)
            {
                Check1028(ProjectileMods.BombBouncesOff(rock), "t1659 bomb bounces off a copper deposit (and explodes on the touch)", ref tally);
            }
            if (wall != null)
            {
                Check1028(ProjectileMods.BombBouncesOff(wall), "t1659 bomb bounces off a wall piece", ref tally);
            }
            // Passing null stands for hitting the ground.
            Check1028(ProjectileMods.BombBouncesOff(null), "t1659 bomb bounces off the ground", ref tally);
            // This expects a copy power of 0.85 without Impact Detonation and full power with it.
            // Mathf.Approximately is used to tolerate float rounding.
            Check1028(Mathf.Approximately(ProjectileMods.BombCopyPower(false), 0.85f) && Mathf.Approximately(ProjectileMods.BombCopyPower(true), 1f), string.Format("t1659 bounce copy power (every touch explodes at full power): without Impact Detonation x{0:0.##}, with it x{1:0.##} (expected x0.85, x1)", ProjectileMods.BombCopyPower(false), ProjectileMods.BombCopyPower(true)), ref tally);
            Line("  tasks1028: " + (tally.bad == 0 ? "OK" : tally.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
