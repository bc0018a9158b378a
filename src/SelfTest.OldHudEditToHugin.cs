/*
 * Two coroutine checks that run inside the game. Each counts failures in a local tally, logs a
 * verdict, and prints what ErrStop returns for the span opened by ErrStart. The hud check saves
 * the three group places, moves the food group to a screen fraction and then past the edge,
 * toggles edit mode from the equipment sheet, resets, and writes the saved places back in a
 * finally block. The Hugin check empties every socket and places the jewel in a socket reached by
 * allocating a route from the player's start. It then drives kills of marked creatures and
 * compares move speed, attack speed and armour before and after. Short waits follow each change so
 * the UI and status effects settle before values are read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Moving the hud groups: a saved place, one past the screen's edge, the
    /// edit mode of the equipment window, and the reset.
    /// </summary>
    private static IEnumerator HudEditCheck(Player p)
    {
        ErrStart();
        int bad = 0;
        // A passing check prints nothing; only a failing one adds to bad and logs its message.
        void expect(bool cond, string what) { if (!cond) { bad++; Line("    ! " + what); } }
        Clear(p);
        Rows();
        yield return W(0.3f);

        // The three group places are snapshotted here so the finally block can put the player's
        // own layout back even if a step throws.
        Vector2?[] saved = new Vector2?[3];
        for (int i = 0; i < 3; i++)
            saved[i] = PassiveTree.Gear.HudCells.SavedPlace(i);
        try
        {
            // The message at the default place reports FoodCount, so a zero-width food group can
            // be traced to no open food cells.
            ItemDrop.ItemData belt = GiveRaw(p, "BeltStrength");
            p.EquipItem(belt, true);
            yield return W(0.8f);

            // Reset first so home is the default rect that later steps compare against.
            PassiveTree.Gear.HudCells.ResetPositions();
            yield return W(0.6f);
            Rect home = PassiveTree.Gear.HudCells.GroupScreenRect(0);
            // A rect with zero width is taken to mean the group is not shown.
            expect(home.width > 0f, $"food group shown at its default place {home} (food cells open {PassiveTree.Gear.State.FoodCount(p)})");

            // The corner of the food group at the middle of the screen.
            PassiveTree.Gear.HudCells.SetPlace(0, new Vector2(0.5f, 0.5f));
            yield return W(0.6f);
            Rect moved = PassiveTree.Gear.HudCells.GroupScreenRect(0);
            yield return Shot("hud-food-moved", 0.2f);
            // SetPlace takes screen fractions, so on a 1920x1080 screen the corner must land
            // within 57.6 px of x 960 and within 32.4 px of y 540.
            expect(Mathf.Abs(moved.xMin - Screen.width * 0.5f) < Screen.width * 0.03f && Mathf.Abs(moved.yMin - Screen.height * 0.5f) < Screen.height * 0.03f,
                $"food group at the saved place: {moved} (screen {Screen.width}x{Screen.height}; expected its corner at the middle)");
            Rect potions = PassiveTree.Gear.HudCells.GroupScreenRect(1);
            // Passes if the potion group is hidden, or if its left edge is still within 4 px of
            // food's default x, so moving one group must not drag the others.
            expect(potions.width <= 0f || Mathf.Abs(potions.xMin - home.xMin) < 4f, $"potion group stays at its default place: x {potions.xMin:0} vs food's old x {home.xMin:0}");

            // A place past the screen's edge.
            PassiveTree.Gear.HudCells.SetPlace(0, new Vector2(ArenaFlat, -0.3f));
            yield return W(0.6f);
            Rect pulled = PassiveTree.Gear.HudCells.GroupScreenRect(0);
            expect(pulled.xMax <= Screen.width + 2f && pulled.yMin >= -2f, $"a place past the screen's edge is pulled back: {pulled}");

            // The equipment sheet only exists while the inventory is open, so CurrentSheet is read
            // after opening it and waiting.
            InventoryGui.instance.Show((Container)null, 1);
            yield return W(1.5f);
            PassiveTree.Gear.Sheet sheet = PassiveTree.Gear.Module.CurrentSheet;
            if (sheet == null)
            {
                // A missing sheet is logged as a skip and does not add to bad.
                Line("  edit mode: SKIP, no equipment window");
            }
            else
            {
                sheet.SetHudEditing(true);
                yield return W(0.5f);
                // Frames are checked before Hide because closing the inventory is expected to
                // switch editing off.
                bool framed = PassiveTree.Gear.HudCells.Editing && PassiveTree.Gear.HudCells.FrameShown(0);
                yield return Shot("hud-edit-mode", 0.3f);
                InventoryGui.instance.Hide();
                yield return W(0.8f);
                expect(framed && !PassiveTree.Gear.HudCells.Editing && !PassiveTree.Gear.HudCells.FrameShown(0),
                    $"edit mode: on with frames {framed}, off after closing the inventory {!PassiveTree.Gear.HudCells.Editing} (expected True, True)");
            }

            PassiveTree.Gear.HudCells.ResetPositions();
            yield return W(0.6f);
            Rect back = PassiveTree.Gear.HudCells.GroupScreenRect(0);
            // The reset must clear the stored place, not just write the default, and the group
            // must come back within 2 px of home.
            expect(!PassiveTree.Gear.HudCells.SavedPlace(0).HasValue && Mathf.Abs(back.xMin - home.xMin) < 2f && Mathf.Abs(back.yMin - home.yMin) < 2f,
                $"reset: food group back at {back} (default {home})");
        }
        finally
        {
            // Each snapshot is written back, including null entries, so groups that had no saved
            // place are given that same value again.
            for (int i = 0; i < 3; i++)
                PassiveTree.Gear.HudCells.SetPlace(i, saved[i]);
        }
        Clear(p);
        Rows();
        Line("  hudedit: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Hugin's memory: a rare kill grants one of its mods for a while, a magic
    /// kill grants nothing, an allocated notable in the radius disarms it, and
    /// the granted stat goes back when the window closes.
    /// </summary>
    private static IEnumerator HuginCheck(Player p)
    {
        ErrStart();
        var pr = Progress.Current;
        int bad = 0;
        // Every socket is emptied so no earlier gem affects arming or the radius search.
        foreach (Node s in Tree.Nodes.Values)
            if (s.Size == NodeSize.Socket && Jewels.GemIn(p, s.Id) != null)
                Jewels.TakeOut(p, s.Id);
        HuginsMemory.Clear();

        ItemDrop.ItemData jewel = Give(p, "PT_Jewel_HuginsMemory");
        if (jewel == null) { Line("  ! hugin: no item PT_Jewel_HuginsMemory"); Line("  errors: " + ErrStop()); yield break; }
        // Dropping pt.unid makes the jewel count as identified, so its affix lines can be read.
        if (Identify.Unidentified(jewel)) jewel.m_customData.Remove("pt.unid");
        Jewels.Kind kind = Jewels.Find("PT_Jewel_HuginsMemory");
        // This line is for a human to compare against the expected values; it never adds to bad.
        Line($"  hugin item: rarity {Rarity.Of(jewel)}, radius {Jewels.RadiusOf(Jewels.Gem.Of(jewel)):0} (expected Unique, 500 = Medium), lines '"
            + string.Join(" | ", LootAffixes.Of(jewel).Select(r => r.Def?.Line(r, false) ?? r.Id).ToArray())
            + "', global weight " + kind.GlobalWeight.ToString());

        // A path must be chosen before GateOf can name a start gate.
        if (TreePaths.Chosen == null)
        {
            TreePaths.Choose(TreePaths.All[0]);
            yield return W(0.3f);
        }
        // An already allocated gate is preferred; otherwise the chosen path's gate is used.
        string own = Tree.Gates.FirstOrDefault(g => pr.Allocated.Contains(g)) ?? TreePaths.GateOf(TreePaths.Chosen);
        if (own == null) { Line("  ! hugin: no own start"); p.GetInventory().RemoveItem(jewel); Line("  errors: " + ErrStop()); yield break; }

        // A socket whose radius holds a free notable and no allocated one.
        Jewels.Gem gem = Jewels.Gem.Of(jewel);
        // HashSet.Add returns false for nodes already allocated, so added holds only what this
        // test allocates and cleanup leaves the player's own nodes.
        HashSet<string> added = new HashSet<string>();
        string socket = null;
        Node notable = null;
        // Tries at most the eight shortest routes from the start to a socket. Count > 1 drops the
        // case where the socket is the start itself.
        foreach (List<string> route in Tree.Nodes.Values
            .Where(n => n.Size == NodeSize.Socket)
            .Select(n => Tree.Route(own, n.Id))
            .Where(r => r.Count > 1)
            .OrderBy(r => r.Count)
            .Take(8))
        {
            // The first route node is the start, which is already allocated.
            foreach (string id in route.Skip(1))
                if (pr.Allocated.Add(id)) added.Add(id);
            // AfterChange runs after each allocation edit, before placing the jewel and reading
            // areas.
            pr.AfterChange();
            Jewels.Place(p, route.Last(), gem, false);
            yield return W(0.3f);
            TreeAreas.Area area = TreeAreas.Jewels_(pr, true).FirstOrDefault(a => a.Socket == route.Last());
            List<Node> inside = area != null ? TreeAreas.Members(area) : new List<Node>();
            Node free = inside.FirstOrDefault(n => n.Kind == NodeKind.Notable && !pr.Allocated.Contains(n.Id));
            // A socket is accepted only if no allocated notable lies in its radius and a free
            // notable exists there for the disarm check.
            if (!inside.Any(n => n.Kind == NodeKind.Notable && pr.Allocated.Contains(n.Id)) && free != null)
            {
                socket = route.Last();
                notable = free;
                break;
            }
            // Otherwise the jewel and this route's allocations are undone before trying the next
            // route.
            Jewels.TakeOut(p, route.Last());
            foreach (string id in added) pr.Allocated.Remove(id);
            added.Clear();
            pr.AfterChange();
        }
        if (socket == null) { Line("  ! hugin: no socket with a free notable and no allocated notable in radius"); p.GetInventory().RemoveItem(jewel); Line("  errors: " + ErrStop()); yield break; }
        Line($"  hugin socket {socket}, armed {HuginsMemory.Armed(pr)} (expected True), notable for the off check {notable.Id} '{notable.Name}'");
        if (!HuginsMemory.Armed(pr)) bad++;

        // Rare kills: one of the three mods for about 20 seconds.
        List<Character> made = new List<Character>();
        RarityMods.Mod mods = RarityMods.Mod.Swift | RarityMods.Mod.Furious | RarityMods.Mod.Armored;
        float move0 = MoveSpeed();
        float attack0 = AttackSpeed();
        float armour0 = Armour();
        yield return Kill(4, ItemRarity.Rare, mods);
        List<RarityMods.Mod> gained = HuginsMemory.Active().ToList();
        // The bitwise AND confirms the single granted mod is one of the three flags.
        bool one = gained.Count == 1 && (mods & gained[0]) != 0;
        float left = one ? HuginsMemory.Left(gained[0]) : 0f;
        SEMan se = p.GetSEMan();
        // The status is looked up by the stable hash of PassiveTree_hugin: plus the mod id.
        bool status = one && se.GetStatusEffect(("PassiveTree_hugin:" + RarityMods.IdOf(gained[0])).GetStableHashCode()) != null;
        // Each mod is checked against its own stat: move speed up by more than 0.1, attack speed
        // by more than 0.1, or armour by more than 0.2.
        bool up = one && (gained[0] == RarityMods.Mod.Swift ? MoveSpeed() > move0 + 0.1f
            : gained[0] == RarityMods.Mod.Furious ? AttackSpeed() > attack0 + 0.1f
            : Armour() > armour0 + 0.2f);
        // The remaining time must lie in (18, 20]; for example, 19.3 s passes and 17.9 s fails.
        bool ok = (one && left > 18f && left <= 20f) & status & up;
        if (!ok) bad++;
        Line(string.Format("  hugin rare kill: gained [{0}], left {1:0.#} s, status {2}, move speed {3:0.##} -> {4:0.##}, attack speed {5:0.##} -> {6:0.##}, armour {7:0.##} -> {8:0.##} ",
                string.Join(AgComma, gained.Select(RarityMods.IdOf).ToArray()), left, status, move0, MoveSpeed(), attack0, AttackSpeed(), armour0, Armour())
            + "(expected one of swift/furious/armored, ~20 s, status True, its stat up)" + (ok ? "" : "  ! FAIL"));
        yield return Shot("hugin-status", 0.4f);
        // The grant is cleared so the magic phase starts with nothing active.
        HuginsMemory.Clear();
        yield return W(0.3f);

        // Magic kills grant nothing.
        yield return Kill(2, ItemRarity.Magic, RarityMods.Mod.Swift);
        int magic = HuginsMemory.Active().Count();
        if (magic != 0) bad++;
        Line($"  hugin magic kill: gained {magic} (expected 0){(magic == 0 ? "" : "  ! FAIL")}");

        // An allocated notable in the radius disarms the jewel.
        pr.Allocated.Add(notable.Id);
        pr.AfterChange();
        yield return W(0.3f);
        bool armed = HuginsMemory.Armed(pr);
        yield return Kill(4, ItemRarity.Rare, mods);
        int blocked = HuginsMemory.Active().Count();
        // A single problem is counted whether the jewel stays armed, a mod is granted, or both.
        if (blocked != 0 | armed) bad++;
        Line($"  hugin with notable {notable.Id} allocated in radius: armed {armed}, gained {blocked} (expected False, 0){(blocked == 0 && !armed ? "" : "  ! FAIL")}");
        pr.Allocated.Remove(notable.Id);
        pr.AfterChange();
        yield return W(0.3f);

        // A short window: the stat goes up, then back.
        float before = MoveSpeed();
        // The 1.5 s window is read at 0.3 s, inside it, and again at 2.3 s, past it.
        HuginsMemory.Gain(RarityMods.Mod.Swift, 1.5f);
        yield return W(0.3f);
        float during = MoveSpeed();
        yield return W(2f);
        float after = MoveSpeed();
        // After the window, speed must be back within 0.001 of the starting value.
        bool closes = !HuginsMemory.Active().Any() && Mathf.Abs(after - before) < 0.001f && during > before + 0.1f;
        if (!closes) bad++;
        Line($"  hugin window closes: move speed {before:0.##} -> {during:0.##} -> {after:0.##}, active {HuginsMemory.Active().Count()} (expected up by 0.15 then back, 0){(closes ? "" : "  ! FAIL")}");

        // The tooltip of the item in the inventory.
        ItemDrop.ItemData shown = Give(p, "PT_Jewel_HuginsMemory");
        if (shown != null && Identify.Unidentified(shown)) shown.m_customData.Remove("pt.unid");
        InventoryGui.instance?.Show((Container)null, 1);
        yield return W(1f);
        InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
        // This Harmony id is used only for the tooltip shot, and UnpatchSelf in the finally block
        // removes it.
        Harmony harmony = new Harmony("pov.selftest.hugin");
        try
        {
            // The flag is set only if patching succeeds; on failure the error is logged and the
            // shot still runs.
            harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), new HarmonyMethod(typeof(SelfTest), "SgFreezeTip"));
            sgFreeze = true;
        }
        catch (Exception e)
        {
            Line("  ! patch: " + e.Message);
        }
        try
        {
            yield return SgShow(grid, shown);
            yield return Shot("hugin-tip", 0.4f);
        }
        finally
        {
            // The flag, tooltip and patch are undone even if showing the tooltip fails.
            sgFreeze = false;
            UITooltip.HideTooltip();
            harmony.UnpatchSelf();
        }
        InventoryGui.instance?.Hide();
        yield return W(0.5f);

        // The zone and the socket in the tree window.
        PassiveTree.UI.TreeWindow window = PassiveTree.UI.TreeWindow.Instance;
        if (window != null)
        {
            // Waits up to 60 × 0.5 s = 30 s while the window is still building.
            for (int i = 0; i < 60 && window.Building; i++)
                yield return W(0.5f);
            if (!PassiveTree.UI.TreeWindow.IsOpen) window.Toggle();
            yield return W(1f);
            window.TestFocus(Tree.Nodes[socket].Pos, 0.5f);
            yield return Shot("hugin-zone", 2f);
            window.TestFocus(Tree.Nodes[socket].Pos, LumShare);
            yield return W(0.8f);
            window.ShowTooltip(Tree.Nodes[socket]);
            yield return Shot("hugin-socket", 0.6f);
            if (PassiveTree.UI.TreeWindow.IsOpen) window.Toggle();
        }

        // Cleanup removes the jewel and only the nodes this test allocated, then the second jewel.
        Jewels.TakeOut(p, socket);
        foreach (string id in added) pr.Allocated.Remove(id);
        pr.AfterChange();
        if (shown != null) p.GetInventory().RemoveItem(shown);
        HuginsMemory.Clear();
        // made collects every creature spawned through the local Kill, so all of them are removed
        // here.
        Gone(made);
        Line(bad == 0 ? "  hugin's memory: OK" : $"  hugin's memory: {bad} problem(s)");
        Line("  errors: " + ErrStop());

        float MoveSpeed()
        {
            // Starts from 1 and lets status effects scale it, so a Swift grant shows as a value
            // above 1.1.
            float speed = 1f;
            p.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.zero);
            return speed;
        }
        float AttackSpeed() => Effects.AttackSpeed(p);
        float Armour() => p.GetBodyArmor();
        // Routes every kill through KillMarked with the shared made list.
        IEnumerator Kill(int count, ItemRarity rarity, RarityMods.Mod with) => KillMarked(p, made, count, rarity, with);
    }
}
