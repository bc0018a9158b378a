/*
 * Two coroutine test steps run inside the game against a live Player. The first gives four items
 * marked Rare and checks their labels and stat lines in English. It then forces Russian, checks
 * the Russian lines, and screenshots the sceptre tooltip while a temporary Harmony patch is in
 * place. Back in English, it checks that the equipment doll's focus follows a hovered helmet only
 * while the option is on. The second step runs developer kits in a set order, where each check
 * relies on the furniture or cleared bag left by the kit before it. Each step counts its own
 * failures and prints a one-line summary with the errors collected between ErrStart and ErrStop.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PassiveTree.Gear;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Failures are counted in the local bad through jab, not in the shared acBad counter, and
        /// the summary line at the end reports that count.
        /// </summary>
        static System.Collections.IEnumerator Kinds1022Step(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p); Rows();
            yield return W(2f);
            var son = GiveRaw(p, "PT_SceptrePious");
            var pax = GiveRaw(p, "PickaxeAntler");
            var spe = GiveRaw(p, "SpearFlint");
            var club = GiveRaw(p, "Club");
            foreach (var i in new[] { son, pax, spe, club }) if (i != null) Rarity.Set(i, ItemRarity.Rare);
            string sgLab = ItemTooltip.LabelProbe(son);
            jab(sgLab == "Rare Sceptre", $"t1509 en sceptre label: '{sgLab}' (expected 'Rare Sceptre'); club: '{ItemTooltip.LabelProbe(club)}'");
            // The forced language is saved before switching so the outer finally can restore it
            // even if a later step throws; the English checks after the try depend on that
            // restore.
            string was = L.Force;
            L.Force = "russian"; L.Reload();
            try
            {
                string sgRu = ItemTooltip.LabelProbe(son), pxRu = ItemTooltip.LabelProbe(pax), spRu = ItemTooltip.LabelProbe(spe), clRu = ItemTooltip.LabelProbe(club);
                jab(sgRu == "Редкий скипетр" && pxRu == "Редкая кирка" && spRu == "Редкое копьё" && clRu == "Редкая дубина",
                    $"t1509 ru labels: '{sgRu}', '{pxRu}', '{spRu}', '{clRu}' (expected the Russian Rare sceptre, Rare pickaxe, Rare spear, Rare club)");
                foreach (var (m, want) in new[] { (Mod.Over_(Stat.DamagePct, 0.04f, Subject.Frost), "4% увеличение урона от холода"), (Mod.Over_(Stat.AilmentDamagePct, 0.06f, Subject.Burning), "6% увеличение урона горения"), (Mod.Over_(Stat.AilmentBuildPct, 0.07f, Subject.Bleeding), "7% увеличение шанса кровотечения"), (Mod.Over_(Stat.DamagePct, 0.1f, Subject.Axes), "10% увеличение урона топоров"), (Mod.Over_(Stat.DamagePct, 0.08f, Subject.Physical), "8% увеличение физического урона") })
                {
                    string got = Untags(StatText.DescribeMod(m));
                    jab(got == want, $"t1509 ru line: '{got}' (expected '{want}')");
                }
                // the Russian tooltip of the sceptre, hovered in the backpack grid
                InventoryGui.instance?.Show(null, 1);
                // Polls in 0.2 steps, at most 20 times (about 4 seconds), until the inventory is
                // visible and the player grid has elements; if it never fills, the loop just ends
                // and the code goes on with the grid as it is.
                for (float waited = 0f; waited < 4f && (!InventoryGui.IsVisible() || InventoryGui.instance.m_playerGrid == null || InventoryGui.instance.m_playerGrid.m_elements.Count <= 0); waited += 0.2f)
                    yield return W(0.2f);
                yield return W(0.6f);
                var grid = InventoryGui.instance.m_playerGrid;
                // The Harmony id belongs to this step only, so UnpatchSelf in the finally removes
                // only the patch added here.
                var harmony = new Harmony("pov.selftest.kinds1022");
                try
                {
                    // SgFreezeTip is added as a prefix on UITooltip.LateUpdate and sgFreeze is
                    // raised only after patching succeeds; a failed patch is only logged and the
                    // screenshot is still taken.
                    harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), new HarmonyMethod(typeof(SelfTest), "SgFreezeTip"));
                    sgFreeze = true;
                }
                catch (Exception ex)
                {
                    Line("  ! patch: " + ex.Message);
                }
                try
                {
                    // Makes up to three hover attempts through SgShow and stops as soon as the
                    // tooltip object is active in the hierarchy, so a slow first show is retried
                    // before the screenshot.
                    for (int tries = 0; tries < 3 && (UITooltip.m_tooltip == null || !UITooltip.m_tooltip.activeInHierarchy); tries++)
                        yield return SgShow(grid, son);
                    yield return Shot("kinds1022-sceptre-ru", 0.4f);
                }
                finally
                {
                    // The freeze flag is dropped before the tooltip is hidden and the patch
                    // removed, so the prefix no longer acts while the tooltip closes.
                    sgFreeze = false;
                    UITooltip.HideTooltip();
                    harmony.UnpatchSelf();
                }
            }
            finally
            {
                L.Force = was;
                L.Reload();
            }
            string backLab = ItemTooltip.LabelProbe(son);
            // Tags are stripped inline the same way Untags does it; 0.04 frost damage must read
            // exactly "4% increased frost damage" once back in English.
            string backLine = Regex.Replace(StatText.DescribeMod(Mod.Over_(Stat.DamagePct, 0.04f, Subject.Frost)), "<[^>]+>", "");
            jab(backLab == "Rare Sceptre" && backLine == "4% increased frost damage", $"t1509 back in English: '{backLab}', '{backLine}' (expected 'Rare Sceptre', '4% increased frost damage')");
            // the gear camera follows an item hovered in the backpack only while the box is ticked
            var sheet = Module.CurrentSheet;
            var doll = sheet?.Doll;
            // Without a current sheet or doll, t1508 counts as one failure and the camera check is
            // skipped.
            if (doll == null)
            {
                jab(false, "t1508 no equipment window");
            }
            else
            {
                var helmet = GiveRaw(p, "HelmetLeather");
                // The player's own setting is saved here and written back after both samples are
                // taken.
                bool followWas = Module.CameraFollowsHoverOn;
                sheet.SetCameraFollowsHover(true);
                BackpackHoverFocus.TestItem = helmet;
                yield return W(0.6f);
                // Focus is sampled after each toggle and a 0.6 wait, and the check expects True
                // with the option on and False with it off.
                bool focusedOn = doll.Focused;
                yield return Shot("kinds1022-camera-on", 0.2f);
                sheet.SetCameraFollowsHover(false);
                yield return W(0.6f);
                bool focusedOff = doll.Focused;
                yield return Shot("kinds1022-camera-off", 0.2f);
                // The test item is cleared before the setting is restored, so the helmet is not
                // left set after the check.
                BackpackHoverFocus.TestItem = null;
                sheet.SetCameraFollowsHover(followWas);
                jab(focusedOn && !focusedOff, $"t1508 hover a helmet in the backpack: camera on the item with the box ticked {focusedOn}, unticked {focusedOff} (expected True, False)");
            }
            InventoryGui.instance?.Hide();
            yield return W(2f);
            Clear(p); Rows();
            Line($"  kinds1022: {(bad == 0 ? "OK" : $"{bad} problem(s)")}");
            Line($"  errors: {ErrStop()}");

            // Captures bad from the step; a passing check prints nothing, and a failing one adds
            // one to the count and prints its message.
            void jab(bool ok, string msg)
            {
                if (ok) return;
                bad++;
                Line("  scaled: " + msg);
            }

            // Removes anything between angle brackets, such as rich-text tags, so the comparison
            // is on plain text only.
            static string Untags(string s) => Regex.Replace(s, "<[^>]+>", "");
        }

        /// <summary>
        /// Resets the shared acBad counter that Ac adds to. The kits then run one after another on
        /// the same player, and some checks read furniture placed by an earlier kit.
        /// </summary>
        static System.Collections.IEnumerator KitSetup1105Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            yield return ToArena(p);
            var keys = DevKits.KitKeys.ToList();
            string[] mustKeys = { "alloys", "glyphs", "ores", "runes", "sigils", "jewels", "consumables", "uniques", "belts", "rings", "quivers", "maps", "keys" };
            // Every missing key is named in the message; if "maps" and "keys" were absent it would
            // end with "missing [maps, keys]".
            Ac(mustKeys.All(keys.Contains), "kits registered under the family keys: missing [" + string.Join(", ", mustKeys.Where(k => !keys.Contains(k)).ToArray()) + "]");
            // Stone is carried and a bronze axe equipped first, so the alloys check can show that
            // the kit removes both carried and worn items; wornBefore confirms the axe was really
            // equipped.
            Give(p, "Stone");
            var axeW = Give(p, "AxeBronze");
            if (axeW != null) yield return Wield(p, axeW, 2f);
            bool wornBefore = axeW != null && p.IsItemEquiped(axeW);
            var r = DevKits.RunKit(p, "alloys");
            yield return W(0.6f);
            Line("  alloys: " + r);
            // A null kit result is treated as an empty string so StartsWith and Split do not
            // throw, and the report shows only the first line of the result.
            Ac(wornBefore && (r ?? "").StartsWith("inventory cleared") && Num(Res(p, "Stone")) == 0 && Num(Res(p, "AxeBronze")) == 0 && !p.IsItemEquiped(axeW), $"the kit starts from a clean bag: first line «{(r ?? "").Split('\n')[0]}», stone {Num(Res(p, "Stone"))}, axe {Num(Res(p, "AxeBronze"))} (worn before {wornBefore})");
            // For these whole counts, !(x < 1) means at least one.
            Ac(HasFurn("PT_RunicAnvil") && Num(Res(p, "PT_AzuriteDust")) >= 50 && Num(Res(p, "PT_DivineAzuriteDust")) >= 30 && !(Num(Res(p, "SwordMistwalker")) < 1), $"alloys: anvil in front {HasFurn("PT_RunicAnvil")}, dust {Num(Res(p, "PT_AzuriteDust"))}/{Num(Res(p, "PT_DivineAzuriteDust"))}, Mistwalker {Num(Res(p, "SwordMistwalker"))}");
            var near0 = new List<Piece>(); Piece.GetAllPiecesInRadius(p.transform.position, 6f, near0);
            // First throws when no anvil is found within 6 units, so this line depends on the
            // alloys kit having placed one.
            var anvilObj = (near0.First(x => x != null && Utils.GetPrefabName(x.gameObject) == "PT_RunicAnvil")).GetComponent<Container>();
            int lastStage = Anvil.Stages.Length - 1;
            // The anvil passes only if it is at the last stage index, has no further upgrade cost
            // and has the slot count that Defs.SlotsByStage gives for that stage.
            Ac(Anvil.StageOf(anvilObj) == lastStage && Anvil.UpgradeCost(anvilObj) == null && Anvil.SlotsOf(anvilObj) == Defs.SlotsByStage[lastStage], $"the kit's anvil is at the last stage: {Anvil.StageOf(anvilObj)}, {Anvil.SlotsOf(anvilObj)} slots");
            // an anvil already standing is brought back up to the last stage by the next kit
            anvilObj.m_nview.GetZDO().Set("pt.anvil.stage", 0);
            Line("  glyphs: " + DevKits.RunKit(p, "glyphs"));
            yield return W(0.4f);
            Ac(Anvil.StageOf(anvilObj) == lastStage, $"an anvil already standing is raised too: stage {Anvil.StageOf(anvilObj)}");
            var near1 = new List<Piece>(); Piece.GetAllPiecesInRadius(p.transform.position, 6f, near1);
            // Exactly one anvil within 6 units must remain, which shows the glyphs kit reused the
            // standing anvil rather than placing another.
            Ac(near1.Count(x => x != null && Utils.GetPrefabName(x.gameObject) == "PT_RunicAnvil") == 1, "glyphs: the same anvil is used, no second one");
            // The same cleanup pair runs before each of the runes, ores and sigils kits.
            CleanForRunes(p); Clear(p); yield return W(0.4f);
            Line("  runes: " + DevKits.RunKit(p, "runes"));
            yield return W(0.6f);
            // Only MaceIron has to be present, and the sum of four weapon counts is just reported
            // in the message.
            Ac(HasFurn("PT_RuneCarverTable") && !(Num(Res(p, "MaceIron")) < 1), $"runes: Runecarver Table in front {HasFurn("PT_RuneCarverTable")}, items {Num(Res(p, "SwordIron")) + Num(Res(p, "AxeIron")) + Num(Res(p, "MaceIron")) + Num(Res(p, "SwordSilver"))}");
            CleanForRunes(p); Clear(p); yield return W(0.4f);
            Line("  ores: " + DevKits.RunKit(p, "ores"));
            yield return W(0.6f);
            Ac(HasFurn("smelter") && !(Num(Res(p, "Coal")) < 50), $"ores: smelter in front {HasFurn("smelter")}, coal {Num(Res(p, "Coal"))}");
            CleanForRunes(p); Clear(p); yield return W(0.4f);
            Line("  sigils: " + DevKits.RunKit(p, "sigils"));
            yield return W(2f);
            Ac(Num(Res(p, "PT_RunicPunch")) >= 5 && !(Num(Res(p, "ShieldSilver")) < 1), $"sigils: punches {Num(Res(p, "PT_RunicPunch"))}, items to punch {Num(Res(p, "SwordSilver")) + Num(Res(p, "ShieldSilver"))}");
            Clear(p);
            // GiveFamily hands out the jewels directly, without RunKit, so the roll check below
            // looks only at the given items.
            DevKits.GiveFamily(p, "jewels");
            yield return W(2f);
            var heldL = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_Jewel_HuginsMemory");
            // Lists jewels of Magic rarity or higher whose prefab has unique rows but whose item
            // rolled none; any name in this list fails the check.
            var held = p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_Jewel_") && Rarity.Of(i) >= ItemRarity.Magic && LootAffixes.HasUniqueRows(i.m_dropPrefab.name) && LootAffixes.Of(i).Count == 0).Select(i => i.m_dropPrefab.name).ToList();
            Ac(heldL != null && LootAffixes.Of(heldL).Count > 0 && held.Count == 0, $"kit jewels rolled: Hugin's Memory rows {(heldL != null ? LootAffixes.Of(heldL).Count : -1)}, unique jewels without rows [{string.Join(", ", held.ToArray())}]");
            Clear(p);
            var prog = Progress.Current;
            // Counts the allocated ids that are socket nodes; ids missing from Tree.Nodes are
            // skipped.
            int socksBefore = prog != null ? prog.Allocated.Count(id => Tree.Nodes.TryGetValue(id, out var n) && n.Size == NodeSize.Socket) : 0;
            // The allocated set and the bonus points are copied so the tree can be put back after
            // the kit.
            var keepP = prog != null ? new HashSet<string>(prog.Allocated) : null;
            int bonusBefore = prog != null ? prog.BonusPoints : 0;
            Line("  jewels: " + DevKits.RunKit(p, "jewels"));
            yield return W(2f);
            int socksAfter = prog != null ? prog.Allocated.Count(id => Tree.Nodes.TryGetValue(id, out var n) && n.Size == NodeSize.Socket) : 0;
            // Math.Min(3, socksBefore + 3) is never above 3, so together with the second test this
            // passes whenever socksAfter is 3 or more. For example, 0 before and 3 after passes,
            // and 5 before and 4 after also passes.
            Ac(prog != null && socksAfter >= Math.Min(3, socksBefore + 3) && !(socksAfter < 3), $"jewels: sockets held {socksBefore} -> {socksAfter} (3 or more)");
            // put the tree back as it was
            if (prog != null) { prog.Allocated.RemoveWhere(id => !keepP.Contains(id)); prog.BonusPoints = bonusBefore; prog.AfterChange(); }
            Clear(p);
            Line($"  kitsetup1105: {(acBad == 0 ? "OK" : $"{acBad} FAIL(s)")}; errors: {ErrStop()}");
        }
    }
}
