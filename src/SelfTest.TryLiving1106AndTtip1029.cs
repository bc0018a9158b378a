/*
 * Two coroutine steps of the self-test, each yielding waits between game actions and counting
 * failed checks through a local Ok helper that wraps Check. The first builds a class with
 * LivingSteelTryBuild, then checks the class, notables, weapons and rooms. It then gives back
 * every class node and takes another class at the altar. The second gives and equips gear and
 * forces the equipment window into wide mode. While a Harmony prefix on UITooltip.LateUpdate holds
 * tooltips still, it measures where cell tooltips land against the equipment preview and the
 * screen. Both open with ErrStart, close with ErrStop and undo what they changed before printing a
 * summary line.
 */
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Gear;
using Module = PassiveTree.Gear.Module;
using PassiveTree.UI;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        ///     The Living Steel build at the dungeon altar: the build is made, its class, notables, weapons
        ///     and rooms are checked, then every node is given back, the altar offers the classes again and
        ///     a new class is taken.
        /// </summary>
        private static IEnumerator TryLiving1106Step(Player p)
        {
            // bad counts failed checks; the closing summary prints OK only while it stays zero.
            var bad = 0;
            void Ok(bool ok, string what)
            {
                Check(ok, what);
                if (!ok)
                {
                    bad++;
                }
            }

            ErrStart();
            Clear(p);
            Rows();
            var said = "";
            // The callback gathers the build's messages into one newline-joined string, which is
            // then split and indented; the trailing newline leaves one empty last line.
            yield return LivingSteelTryBuild.Run(p, 5, s => said += s + "\n");
            foreach (var line in said.Split('\n'))
            {
                Line("    " + line);
            }

            yield return W(3f);
            // p is read again from Player.m_localPlayer after the build, so every check below uses
            // the current local player rather than the one passed in.
            p = Player.m_localPlayer;

            //  (1) wait until the teleport into the halls is done.
            for (var t = 0f; t < 20f && p.IsTeleporting(); t += .25f)
            {
                // The loop gives up after 20 seconds in 0.25 second steps, which is at most 80
                // polls, so a teleport that never ends falls through to the checks instead of
                // hanging the step.
                yield return W(.25f);
            }

            // def is the asc-forge-master tree and mine the nodes of it the player has chosen;
            // both feed the checks and the refund below.
            var def = ClassTrees.Of("asc-forge-master");
            var mine = ClassTrees.Choices(p, def);
            // Level and spent points must both exceed 100; a null TreePaths.Chosen fails the check
            // rather than throwing.
            Ok(TreePaths.Chosen?.Key == "warden" && Progress.Current.Level > 100
                                                 && Progress.Current.SpentPoints > 100,
                $"Warden, level {Progress.Current.Level}, {Progress.Current.SpentPoints} tree points");
            // Exactly 8 points must be spent in the tree, not merely at least 8.
            Ok(Subclasses.Active?.Key == "asc-forge-master"
               && ClassTrees.Spent(def, mine) == 8 && ClassTrees.Playable("asc-forge-master"),
                $"class {Subclasses.Active?.Key}, {ClassTrees.Spent(def, mine)} points: {string.Join(AgComma, mine)}");
            Ok(new[] { Stat.ForgeHost, Stat.ForgeOrder, Stat.ForgeGuard, Stat.ForgeRally }.All(Progress.Current.Stats.Has), "the four notables of the living road count");

            //  (2) the weapons in the last four cells of the top row and the rooms in the bag.
            var inv = p.GetInventory();
            // The four cells are the last four columns of row 0: on a grid 8 wide, x runs 4, 5, 6,
            // 7. An empty cell gives null, which fails the rarity check and shows as "-" in the
            // message.
            var rings = Enumerable.Range(inv.GetWidth() - 4, 4).Select(x => inv.GetItemAt(x, 0)).ToList();
            Ok(rings.All(i => i is not null && Rarity.Of(i) == ItemRarity.Rare),
                "weapons in the right cells: " + string.Join(AgComma, rings.Select(i => i?.m_dropPrefab?.name ?? "-")));
            // The weapons may wake after the build returns, so this waits up to 8 seconds for four
            // of them; the check after still needs exactly 4.
            for (var t = 0f; t < 8f && ForgeHost.AliveCount < 4; t += .25f)
            {
                yield return W(.25f);
            }

            Ok(ForgeHost.AliveCount == 4,
                $"living weapons awake: {ForgeHost.AliveCount}");
            // The check counts item entries matching HallMapItems.IsRoom, while the message sums
            // their stacks, so the two numbers can differ.
            Ok(p.GetInventory().GetAllItems().Count(Encounters.HallMaps.HallMapItems.IsRoom) >= 6,
                $"rooms in the bag: {p.GetInventory().GetAllItems().Where(Encounters.HallMaps.HallMapItems.IsRoom).Sum(i => i.m_stack)}");

            //  (3) at the halls gate; with nodes taken the altar offers no class.
            var gate = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None).OrderBy(g => Vector3.Distance(g.transform.position, p.transform.position)).FirstOrDefault();
            // The nearest HallsGate must lie within 30 metres; with no gate the message shows -1.
            Ok(gate != null && Vector3.Distance(gate.transform.position, p.transform.position) < 30f, $"at the entrance: {(gate != null ? Vector3.Distance(gate.transform.position, p.transform.position) : -1f):0} m");
            // While nodes are taken, Offers must be false; the refund below is what should turn it
            // true.
            Ok(!HallsClassWindow.Offers(p), "with nodes taken the altar offers no class");

            //  (4) give the nodes back.
            foreach (var n in def.Nodes.Where(n => mine.Contains(n.Local)).Reverse().ToList())
            {
                // Nodes go back in reverse tree order, and each is toggled only if Choices still
                // lists it, so a node that is no longer chosen when its turn comes is not toggled
                // back on.
                if (ClassTrees.Choices(p, def).Contains(n.Local))
                {
                    ClassTrees.Toggle(def, n);
                }
            }

            yield return W(ArenaBumpsMax);

            //  (5) everything given back, the altar offers the classes again and a new class is taken.
            Ok(ClassTrees.Spent(def, ClassTrees.Choices(p, def)) == 0, $"all nodes given back, {Progress.Current.Purse()} left to pay with");
            var offered = HallsClassWindow.ClassesForTest.Select(c => c.Key).ToList();
            // Both the new class and the class just refunded must be among the offered keys.
            Ok(HallsClassWindow.Offers(p) && offered.Contains("asc-link-warden") && offered.Contains("asc-forge-master"), "the altar offers: " + string.Join(AgComma, offered));
            var linkWarden = Subclasses.Find("asc-link-warden");
            // Activate must return true and the active class must then be asc-link-warden.
            Ok(Subclasses.Activate(p, linkWarden) && Subclasses.Active?.Key == linkWarden.Key, "a new class taken: " + Subclasses.Active?.Key);
            // The saved tree choices, the active class key and Subclasses.Bypass are cleared, so
            // later steps do not start with this class.
            p.m_customData.Remove(ClassTrees.SaveKey(def.Key));
            p.m_customData.Remove("pt.sub.active");
            Subclasses.Bypass.Clear();
            Clear(p);
            Rows();
            if (gate != null)
            {
                // The gate is removed through its ZDO so it does not stay in the world after the
                // step.
                EncounterWorld.Destroy(gate.GetComponent<ZNetView>().GetZDO());
            }

            Line("  tryliving1106: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator Ttip1029Step(Player p)
        {
            var bad = 0;
            // The type is looked up by name at run time, so the step also runs without Epic Loot;
            // api is then null and epic below is false.
            var api = AccessTools.TypeByName("EpicLoot.API");
            ItemDrop.ItemData probe = null;
            InventoryGrid grid = null;
            void Ok(bool ok, string what)
            {
                Check(ok, what);
                if (!ok)
                {
                    bad++;
                }
            }

            bool EpicMark(ItemDrop.ItemData item)
            {
                // EpicMark runs only when epic is true, which needs a non-null api. A missing
                // IsMagic gives null, and only a boxed true counts as magic.
                return item is not null && api.GetMethod("IsMagic", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, new object[] { item }) is true;
            }

            IEnumerator Snap(string tag)
            {
                // Snap reads probe and grid from the step, so it runs only after both are set. It
                // finds the probe's cell element by grid position and starts a hover on its
                // tooltip, then screenshots after 0.6 seconds.
                var element = grid.GetElement(probe.m_gridPos.x, probe.m_gridPos.y, grid.GetInventory().GetWidth());
                if (element?.m_tooltip is { } tip)
                {
                    tip.OnHoverStart(element.m_go);
                }

                yield return W(.6f);
                yield return Shot("ttip1029-" + tag, ArenaBumpsMax);
            }

            ErrStart();
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return W(ArenaBumpsMax);

            // Epic Loot counts as present only when the API type is found and
            // EpicLootBridge.Present is also true.
            var epic = api != null && EpicLootBridge.Present;
            Line($"  screen {Screen.width}x{Screen.height}; Epic Loot present: {epic}");

            //  A worn sword, a second sword to hover, a helmet and a trinket for the equipment cells.
            var sword = GiveRaw(p, "SwordIron");
            // GiveRaw may return null, so each piece is equipped only when given; probe stays
            // unequipped so it can be hovered.
            if (sword is not null)
            {
                p.EquipItem(sword);
            }

            probe = GiveRaw(p, "SwordSilver");
            var helmet = GiveRaw(p, "HelmetBronze");
            if (helmet is not null)
            {
                p.EquipItem(helmet);
            }

            var ring = GiveRaw(p, "TrinketBronzeHealth");
            if (ring is not null)
            {
                p.EquipItem(ring);
            }

            yield return W(.8f);
            //  Put the second sword into the top left cell.
            var inv = p.GetInventory();
            if (probe is not null)
            {
                var atCorner = inv.GetItemAt(0, 0);
                // Whatever item already sits in cell (0,0) takes the probe's old position, so the
                // two swap and no cell holds two items; Changed then refreshes the inventory.
                if (atCorner is not null && !ReferenceEquals(atCorner, probe))
                {
                    atCorner.m_gridPos = probe.m_gridPos;
                }
                probe.m_gridPos = new Vector2i(0, 0);
                inv.Changed(false, false);
            }

            //  Lock the equipment window in the wide mode for the measurement.
            var wasCompact = Module.Compact;
            // The old value in wasCompact is put back in the finally block.
            Module.Compact = false;
            InventoryGui.instance?.Show(null);
            // Polls every 0.2 seconds for up to 4 seconds until the inventory shows and its player
            // grid has elements.
            for (var t = 0f; t < 4f && (!InventoryGui.IsVisible() || InventoryGui.instance.m_playerGrid == null || InventoryGui.instance.m_playerGrid.m_elements.Count <= 0); t += .2f)
            {
                yield return W(.2f);
            }

            yield return W(1f);

            grid = InventoryGui.instance.m_playerGrid;
            // A Harmony instance with its own id lets UnpatchSelf remove only this prefix;
            // sgFreeze is set only when patching succeeds, otherwise the step continues with
            // tooltips free.
            var pf = new Harmony("pov.selftest.ttip1029");
            try
            {
                pf.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                sgFreeze = true;
            }
            catch (Exception e)
            {
                Line("  ! patch: " + e.Message);
            }

            try
            {
                // A missing sword or grid counts one failure and skips the screenshots, but the
                // equipment window checks still run.
                if (probe is null || sword is null || grid == null)
                {
                    Ok(false, "t1903 no swords or grid");
                }
                else
                {
                    yield return Snap("plain-left-edge");

                    if (!epic)
                    {
                        Line("  t1903 epic-left-edge: SKIP (Epic Loot is not installed)");
                    }
                    else
                    {
                        var probeMagic = EpicMark(probe);
                        var swordMagic = EpicMark(sword);
                        Ok(probeMagic & swordMagic, $"t1903 Epic Loot rolled magic on both swords: probe {probeMagic}, worn {swordMagic}");
                        yield return W(ArenaBumpsMax);
                        yield return Snap("epic-left-edge");
                    }
                }

                //  The tooltips of the equipment cells must stand beside the preview and on the screen.
                var sheet = Module.CurrentSheet;
                // A missing or inactive preview area skips the equipment checks instead of failing
                // them.
                if (sheet == null || sheet.PortraitArea == null || !sheet.PortraitArea.gameObject.activeInHierarchy)
                {
                    Line("  t1903 equipment window: SKIP (our equipment window is off or folded)");
                }
                else
                {
                    var tab = TooltipBeside.ScreenRect(sheet.PortraitArea);
                    Line("  equipment preview " + jsp(tab));
                    foreach (var (slot, item) in new[] { (Slot.Helmet, helmet), (Slot.Trinket, ring) })
                    {
                        // Hides any earlier tooltip and waits one frame before each cell.
                        UITooltip.HideTooltip();
                        yield return null;
                        var tip = sheet.CellTooltip(slot);
                        var c = sheet.CellRect(slot);
                        if (tip == null || c == null || item is null)
                        {
                            Ok(false, $"t1903 {slot}: no cell tooltip");
                            continue;
                        }

                        // The private CreateItemTooltip fills tip with the item through
                        // reflection. The shared tooltip is then shown at the cell centre, its
                        // first child clamped to the screen and refreshed, and read 0.6 seconds
                        // later.
                        AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip").Invoke(grid, new object[] { item, tip });
                        tip.OnHoverStart(tip.gameObject);
                        UITooltip.m_tooltip.SetActive(true);
                        var cheq = TooltipBeside.ScreenRect(c);
                        UITooltip.m_tooltip.transform.position = TooltipBeside.Bounds(c).center;
                        Utils.ClampUIToScreen(UITooltip.m_tooltip.transform.GetChild(0) as RectTransform);
                        ItemTooltip.RefreshCurrent();
                        yield return W(.6f);
                        var ts = TooltipBeside.ScreenRect(UITooltip.m_tooltip.transform.GetChild(0) as RectTransform);
                        var side = TooltipBeside.Side(tip);
                        // With a preview spanning x 800 to 1100, a left cell needs the tooltip's
                        // xMax at most 801 to count as beside, and has room only if 800 is at
                        // least the tooltip's width; each edge allows one pixel.
                        var left = cheq.center.x < tab.center.x;
                        var beside = left ? ts.xMax <= tab.xMin + 1 : ts.xMin >= tab.xMax - 1;
                        var onScreen = ts.xMin >= -1 && ts.yMin >= -1 && ts.xMax <= Screen.width + 1 && ts.yMax <= Screen.height + 1;
                        var roomOnThatSide = left ? tab.xMin >= ts.width : Screen.width - tab.xMax >= ts.width;
                        Line($"    {slot}: cell {jsp(cheq)} ({(left ? "left" : "right")} of the preview centre), side {side}, tooltip {jsp(ts)}, room on that side {roomOnThatSide}");
                        //  The side follows the cell's side of the preview, and the tooltip stays on the screen;
                        //  the screen edge only wins where there is no room on that side.
                        Ok(side == (left ? -1 : 1), $"t1903 {slot}: placement side {side} (expected {(left ? -1 : 1)})");
                        Ok(onScreen && (beside || !roomOnThatSide),
                            $"t1903 {slot}: tooltip {(left ? "left" : "right")} of the equipment window {beside}, on screen {onScreen} (expected True, True; screen edge wins only without room: {!roomOnThatSide})");
                        yield return Shot("ttip1029-equip-" + slot, ArenaBumpsMax);
                    }
                }
            }
            finally
            {
                // The finally block clears ForceShift and the freeze flag, hides the tooltip,
                // removes the patch and restores Compact, also when a check throws.
                ItemTooltip.Compare.ForceShift = false;
                sgFreeze = false;
                UITooltip.HideTooltip();
                pf.UnpatchSelf();
                Module.Compact = wasCompact;
            }

            // The inventory is closed only after the window mode is restored.
            InventoryGui.instance?.Hide();
            yield return W(ArenaBumpsMax);
            Clear(p);
            Rows();
            Line("  ttip1029: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
