/*
 * Runs three test steps as coroutines for a given player and logs an OK or problem count for each.
 * Each step opens with ErrStart and ends by logging ErrStop. Failed checks are counted in a local
 * passed by reference to that step's check helper. Before reading stack box contents, the steps
 * reset ResourceCells, tick it with the player and wait W(ArenaBumpsMax). The ammo step installs
 * temporary rows with Rows, waits, reads the save chances, then calls Rows() to clear them.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Tasks 10.27: mining/logging item tables and resource cells.
        private static IEnumerator Tasks1027aStep(Player p)
        {
            // ErrStart pairs with the ErrStop call at the end of the step, whose result becomes
            // the logged errors line.
            ErrStart();
            // Counts failed checks; every check helper takes it by ref, and the summary prints OK
            // only when it is still 0.
            int b = 0;
            Check1027a(MineItems.IsOre("GoldOre"), "t1658 petrified tissue (GoldOre) is ore", ref b);
            Check1027a(MineItems.IsBar("Gold"), "t1658 blood gold (Gold) is a bar", ref b);
            Check1027a(MineItems.IsStone("Ice"), "t1639 ice is stone", ref b);
            // Logging.IsOre works on item templates rather than names, so each name goes through
            // Template first.
            Check1027a(Logging.IsOre(Template("GoldOre")) && Logging.IsOre(Template("Gold")) && Logging.IsOre(Template("Ice")),
                "t1639/t1658 ore-weight bonus takes GoldOre, Gold, Ice", ref b);
            Check1027a(GameItems.Is("SealBlubber"), "t1639 seal blubber is Game (raw meat)", ref b);
            Check1027a(!GameItems.Is("CookedMeat") && !MineItems.IsMined("Wood") && !MineItems.IsMined("Amber"),
                "no false positives: CookedMeat, Wood, Amber", ref b);
            // A box missing from ResourceCells.All gives null here; the null tests below then
            // count a failure instead of throwing.
            ResourceCells.Box stone = ResourceCells.All.Find(x => x.Id == "stone");
            ResourceCells.Box bars = ResourceCells.All.Find(x => x.Id == "bars");
            ResourceCells.Reset();
            ResourceCells.Tick(p);
            // The wait gives the reset and tick time to fill the boxes before their Items arrays
            // are searched.
            yield return W(ArenaBumpsMax);
            Check1027a(stone != null && Array.IndexOf(stone.Items, "GoldOre") >= 0 && Array.IndexOf(stone.Items, "Ice") >= 0,
                "t1658 stone/ore stack box has GoldOre and Ice", ref b);
            Check1027a(bars != null && Array.IndexOf(bars.Items, "Gold") >= 0,
                "t1658 bar stack box has Gold", ref b);
            Line("  tasks1027a: " + (b == 0 ? "OK" : b + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // Tasks 10.27 (t1645): ammo return by ammo.
        private static IEnumerator Tasks1027dStep(Player p)
        {
            ErrStart();
            int b = 0;
            // Which rows the sheets print:
            string bow = StatText.DescribeMod(RefundMod(Subject.Shooting, Subject.Bows));
            string crossbow = StatText.DescribeMod(RefundMod(Subject.Shooting, Subject.Crossbows));
            string shooting = StatText.DescribeMod(RefundMod(Subject.Shooting));
            string bomb = StatText.DescribeMod(RefundMod(Subject.Bombs, Subject.Throwing));
            // Each row must name the ammo and not the weapon subject. For example, the bow row
            // must contain "arrow on shot" and must not contain "bow" anywhere.
            Check1027d(bow.Contains("arrow on shot") && !bow.Contains("bow"), "t1645 bow row: «" + bow + "»", ref b);
            Check1027d(crossbow.Contains("bolt on shot") && !crossbow.Contains("crossbow"), "t1645 crossbow row: «" + crossbow + "»", ref b);
            Check1027d(shooting.Contains("arrow or bolt on shot") && !shooting.Contains("shooting"), "t1645 shooting row: «" + shooting + "»", ref b);
            Check1027d(bomb.Contains("bomb on bomb throw") && !bomb.Contains("throwing"), "t1645 bomb row: «" + bomb + "»", ref b);
            ItemDrop.ItemData bowItem = ItemOf("BowFineWood");
            ItemDrop.ItemData crossbowItem = ItemOf("CrossbowArbalest");
            // A bow-only row.
            Rows(new Mod(Stat.RefundChance, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Shooting, Subject.Bows } });
            yield return W(ArenaBumpsMax);
            float savedBow = ProjectileMods.AmmoSaveChance(bowItem);
            float savedCrossbow = ProjectileMods.AmmoSaveChance(crossbowItem);
            // The 0.99 and 0.01 bounds leave room for float rounding around the expected 100% and
            // 0%.
            Check1027d(bowItem != null && crossbowItem != null && savedBow > 0.99f && savedCrossbow < 0.01f,
                $"t1645 bow-only 100% row: bow {savedBow:P0}, crossbow {savedCrossbow:P0} (expected 100%, 0%)", ref b);
            // A row for all shooting:
            Rows(new Mod(Stat.RefundChance, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Shooting } });
            yield return W(ArenaBumpsMax);
            savedBow = ProjectileMods.AmmoSaveChance(bowItem);
            savedCrossbow = ProjectileMods.AmmoSaveChance(crossbowItem);
            Check1027d(savedBow > 0.99f && savedCrossbow > 0.99f,
                $"t1645 shooting 100% row: bow {savedBow:P0}, crossbow {savedCrossbow:P0} (expected 100%, 100%)", ref b);
            // Putting it back.
            Rows();
            yield return W(0.2f);
            Line("  tasks1027d: " + (b == 0 ? "OK" : b + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // Tasks 10.28 (t1659-t1662).
        private static IEnumerator Tasks1028Step(Player p)
        {
            ErrStart();
            int b = 0;
            // t1661: the crop items, and what accumulates into the Harvest stack.
            Check1028(CropItems.Is("Kale") && CropItems.Is("Poteitr") && CropItems.Is("KaleSeeds") && CropItems.Is("PoteitrSeeds"),
                "t1661 Kale, Poteitr and their seeds are crops", ref b);
            Check1028(CropItems.Is("Carrot") && CropItems.Is("Barley") && !CropItems.Is("BarleyFlour") && !CropItems.Is("Raspberry"),
                "t1661 Carrot/Barley crops, flour and wild berries not", ref b);
            Line("  t1661 crops found: " + string.Join(AgComma, CropItems.All));
            ResourceCells.Box harvest = ResourceCells.All.Find(x => x.Id == "crops");
            ResourceCells.Reset();
            ResourceCells.Tick(p);
            yield return W(ArenaBumpsMax);
            Check1028(harvest != null && Array.IndexOf(harvest.Items, "Kale") >= 0 && Array.IndexOf(harvest.Items, "Poteitr") >= 0,
                "t1661 Harvest stack box has Kale and Poteitr", ref b);
            // t1662: the disenchant step.
            InventoryGui giu = InventoryGui.instance;
            // Without an inventory GUI the t1662 check is skipped and adds nothing to the count.
            if (giu != null)
            {
                float step = CraftSalvage.DisenchantStep(giu, p, 0.1f);
                float duration = giu.m_craftDuration;
                // The step must be at least 0.1 × duration × (1 − max skill decrease) / 0.5, less
                // 1e-3 for rounding. For example, a 2 s duration with a 0.5 decrease needs 0.1 × 2
                // × 0.5 / 0.5 = 0.2.
                Check1028(step >= 0.1f * duration * (1f - giu.m_craftDurationSkillMaxDecrease) / 0.5f - 1e-3f,
                    $"t1662 disenchant step for 0.1 s: {step:0.###} (window duration {duration} s, target {0.5f} s)", ref b);
            }
            // t1660: the smite area.
            StatSet ss = Progress.Current?.Stats;
            // ss is null when there is no current progress; the same ss goes to AreaFactor, so
            // both sides of the check see the same stats.
            float area = Sceptres.SmiteArea(ss, null);
            // Smite radius 2.5 m, times the factor of the slotted Area row.
            float factor = Blasts.AreaFactor(ss, Subjects.Of(Subject.Strike, Subject.Area, Subject.Spell).Slotted());
            // For example, an area factor of 1.2 expects a radius of 3.0 m, within 0.001.
            Check1028(Mathf.Abs(area - 2.5f * factor) < 0.001f,
                $"t1660 smite radius {area:0.##} m = {2.5f} x area factor {factor:0.###}", ref b);
            // t1659: bombs bouncing off a copper deposit, a wall piece and the ground.
            ZNetScene sc = ZNetScene.instance;
            GameObject rock = sc?.GetPrefab("rock4_copper");
            // Falls back to woodwall when the first prefab is absent; if neither exists, the wall
            // check is skipped.
            GameObject wall = sc?.GetPrefab("wood_wall_roof") ?? sc?.GetPrefab("woodwall");
            if (rock != null)
            {
                Check1028(ProjectileMods.BombBouncesOff(rock), "t1659 bomb bounces off a copper deposit (and explodes on the touch)", ref b);
            }
            if (wall != null)
            {
                Check1028(ProjectileMods.BombBouncesOff(wall), "t1659 bomb bounces off a wall piece", ref b);
            }
            // Passing null stands for hitting the ground, with no object.
            Check1028(ProjectileMods.BombBouncesOff(null), "t1659 bomb bounces off the ground", ref b);
            // The power of the bounce copy, without and with Impact Detonation.
            Check1028(Mathf.Approximately(ProjectileMods.BombCopyPower(false), 0.85f) && Mathf.Approximately(ProjectileMods.BombCopyPower(true), 1f),
                $"t1659 bounce copy power (every touch explodes at full power): without Impact Detonation x{ProjectileMods.BombCopyPower(false):0.##}, with it x{ProjectileMods.BombCopyPower(true):0.##} (expected x0.85, x1)", ref b);
            Line("  tasks1028: " + (b == 0 ? "OK" : b + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // A Flat ammo-return row over the given subjects.
        private static Mod RefundMod(params Subject[] overs)
            => new Mod(Stat.RefundChance, 0.08f, false) { Form = Form.Flat, Overs = overs };

        private static void Check1027a(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void Check1027d(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void Check1028(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }
    }
}
