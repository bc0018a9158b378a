/*
 * Runs two coroutine self-test steps on a live player, each logging its checks with Line, counting
 * failures in a local tally and ending with a summary and the error text from ErrStop. The Hugin
 * step empties every socket, then allocates routes to find a socket whose radius holds a free
 * notable and no allocated one. It then checks gains after rare and magic kills, after allocating
 * that notable, and after a direct short gain, and takes screenshots of the item tooltip and the
 * tree window. Every node the step allocates is recorded, and pr.AfterChange follows each edit of
 * pr.Allocated, so cleanup can undo exactly those allocations. The item-level step compares
 * stamped craft levels with biome levels, then applies runes to a fresh rag tunic and to one given
 * an item level of 246.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Hugin's Memory on a live character: a socket with a free notable in its
        /// radius and no allocated one arms the jewel, rare kills then roll one of
        /// swift, furious or armored for about 20 s, magic kills roll nothing, an
        /// allocated notable in the radius disarms it, and a short gain closes again with
        /// the stat back where it was. The item tooltip and the socket in the tree
        /// window are captured as screenshots.</summary>
        private static IEnumerator HuginStep(Player p)
        {
            // ErrStart here and ErrStop at the end bracket the step, and the last line prints
            // whatever ErrStop returns.
            ErrStart();
            var pr = Progress.Current;
            // Each check adds at most one to bad, and the summary says OK only when it is still
            // zero.
            int bad = 0;

            // whatever a socket holds is taken back first
            foreach (Node s in Tree.Nodes.Values)
                if (s.Size == NodeSize.Socket && Jewels.GemIn(p, s.Id) != null) Jewels.TakeOut(p, s.Id);

            // Clearing before the jewel is given keeps gains left over from earlier steps out of
            // the checks below.
            HuginsMemory.Clear();
            var wisp = Give(p, "PT_Jewel_HuginsMemory");
            if (wisp == null) { Line("  ! hugin: no item PT_Jewel_HuginsMemory"); Line("  hugin's memory: 1 problem(s)"); Line("  errors: " + ErrStop()); yield break; }
            // Removing the "pt.unid" entry is how an unidentified copy is made identified before
            // its rarity, radius and lines are logged.
            if (Identify.Unidentified(wisp)) wisp.m_customData.Remove("pt.unid");
            var kind = Jewels.Find("PT_Jewel_HuginsMemory");
            Line($"  hugin item: rarity {Rarity.Of(wisp)}, radius {Jewels.RadiusOf(Jewels.Gem.Of(wisp)):0} (expected Unique, 500 = Medium), lines '" + string.Join(" | ", LootAffixes.Of(wisp).Select(r => r.Def?.Line(r, false) ?? r.Id).ToArray()) + "', global weight " + kind.GlobalWeight);

            // A gate can only be taken from a chosen path, so the first path in TreePaths.All is
            // chosen when there is none.
            if (TreePaths.Chosen == null)
            {
                TreePaths.Choose(TreePaths.All[0]);
                yield return W(ArenaBumpsMax);
            }

            // The first gate whose chain passes ChainOk is used, else the chosen path's gate, and
            // a null from both ends the step.
            string own = Tree.Gates.FirstOrDefault(g => TreePaths.ChainOk(pr, g)) ?? TreePaths.GateOf(TreePaths.Chosen);
            if (own == null) { Line("  ! hugin: no own start"); p.GetInventory().RemoveItem(wisp); Line("  hugin's memory: 1 problem(s)"); Line("  errors: " + ErrStop()); yield break; }

            // the shortest routes to a socket are tried until one has a free notable in
            // its radius and no allocated one
            var gem = Jewels.Gem.Of(wisp);
            // Only ids for which Allocated.Add returned true are recorded, so cleanup never
            // removes a node the character already had.
            var added = new HashSet<string>();
            string firing = null;
            Node deadNotable = null;
            // Each route is computed on a copy of the allocation set. Routes with one entry or
            // fewer are dropped, and the eight shortest are tried. OrderBy buffers the whole
            // sequence on the first step of the foreach, so every route reflects the allocation
            // before any candidate was tried.
            var routes = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket)
                .Select(n => PathTo.Route(pr, n.Id, new HashSet<string>(pr.Allocated)))
                .Where(r => r.Count > 1)
                .OrderBy(r => r.Count)
                .Take(8);
            foreach (List<string> route in routes)
            {
                // Skip(1) leaves out the route's first entry; for a route [a, b, c], b and c are
                // allocated.
                foreach (string rid in route.Skip(1))
                    if (pr.Allocated.Add(rid)) added.Add(rid);
                pr.AfterChange();
                // The last route entry is the socket itself.
                Jewels.Place(p, route.Last(), gem, false);
                yield return W(ArenaBumpsMax);
                // With no jewel area containing the socket, the notable list is empty, and free is
                // null, so the candidate is rejected.
                var inRadius = TreeAreas.Jewels_(pr, true).FirstOrDefault(a => a.Tiles.Contains(route.Last()));
                var notables = inRadius != null ? TreeAreas.Members(inRadius) : new List<Node>();
                var free = notables.FirstOrDefault(n => pr.Free(n.Id));
                // The free notable is kept because allocating it later is what should disarm the
                // jewel.
                if (!notables.Any(n => pr.Allocated.Contains(n.Id)) && free != null)
                {
                    firing = route.Last();
                    deadNotable = free;
                    break;
                }
                // A rejected candidate is fully undone, and added is emptied so the next route
                // starts from the original allocation.
                Jewels.TakeOut(p, route.Last());
                foreach (string rid in added) pr.Allocated.Remove(rid);
                added.Clear();
                pr.AfterChange();
            }
            // firing stays null when there is no usable route or all eight candidates fail.
            if (firing == null)
            {
                Line("  ! hugin: no socket with a free notable and no allocated notable in radius");
                p.GetInventory().RemoveItem(wisp);
                Line("  hugin's memory: 1 problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }
            Line($"  hugin socket {firing}, armed {HuginsMemory.Armed(pr)} (expected True), notable for the off check {deadNotable.Id} '{deadNotable.Name}'");
            // Not being armed counts as one problem, but the step goes on.
            if (!HuginsMemory.Armed(pr)) bad++;

            // the roll: rare kills give one of the three mods
            var made = new List<Character>();
            // The flags are combined with |, so (statusMods & mod) != 0 tests whether a mod is one
            // of the three.
            RarityMods.Mod statusMods = RarityMods.Mod.Swift | RarityMods.Mod.Furious | RarityMods.Mod.Armored;
            // Baselines are read before the kills so a gain shows as a difference.
            float moveBefore = MoveSpeed(p);
            float attackSpeedBefore = AttackSpeed(p);
            float armorBefore = Armour(p);
            yield return SpawnKills(p, made, 4, ItemRarity.Rare, statusMods);
            {
                var gained = HuginsMemory.Active().ToList();
                // More than one gain, none, or a mod outside the three all fail.
                bool one = gained.Count == 1 && (statusMods & gained[0]) != 0;
                float left = one ? HuginsMemory.Left(gained[0]) : 0f;
                var se = p.GetSEMan();
                // The effect name is "PassiveTree_hugin:" plus the mod id, hashed with
                // GetStableHashCode.
                bool status = one && se.GetStatusEffect(("PassiveTree_hugin:" + RarityMods.IdOf(gained[0])).GetStableHashCode()) != null;
                // Swift must raise move speed by more than 0.1 and Furious must raise attack speed
                // by more than 0.1. Any other mod must raise armour by more than 0.2.
                bool statUp = one && (gained[0] == RarityMods.Mod.Swift ? MoveSpeed(p) > moveBefore + 0.1f : gained[0] == RarityMods.Mod.Furious ? AttackSpeed(p) > attackSpeedBefore + 0.1f : Armour(p) > armorBefore + 0.2f);
                // left must lie in (18, 20], so 19.4 passes while 17.9 or 20.5 fails.
                bool ok2 = one && left > 18f && left <= 20f && status && statUp;
                if (!ok2) bad++;
                Line($"  hugin rare kill: gained [{string.Join(AgComma, gained.Select(RarityMods.IdOf).ToArray())}], left {left:0.#} s, status {status}, move speed {moveBefore:0.##} -> {MoveSpeed(p):0.##}, attack speed {attackSpeedBefore:0.##} -> {AttackSpeed(p):0.##}, armour {armorBefore:0.##} -> {Armour(p):0.##} " + "(expected one of swift/furious/armored, ~20 s, status True, its stat up)" + (ok2 ? "" : "  ! FAIL"));
                yield return Shot("hugin-status", 0.4f);
            }

            // Magic kills roll nothing
            HuginsMemory.Clear();
            yield return W(ArenaBumpsMax);
            // Gains were cleared just before, so anything active after these two magic kills
            // counts as a failure.
            yield return SpawnKills(p, made, 2, ItemRarity.Magic, RarityMods.Mod.Swift);
            int magicGained = HuginsMemory.Active().Count();
            if (magicGained != 0) bad++;
            Line($"  hugin magic kill: gained {magicGained} (expected 0){(magicGained == 0 ? "" : "  ! FAIL")}");

            // an allocated notable in the radius disarms the jewel
            pr.Allocated.Add(deadNotable.Id);
            // Allocating the kept notable puts an allocated notable inside the jewel's radius.
            pr.AfterChange();
            yield return W(ArenaBumpsMax);
            // armed is read before the kills; being armed or gaining anything counts as one
            // problem together.
            bool armed = HuginsMemory.Armed(pr);
            yield return SpawnKills(p, made, 4, ItemRarity.Rare, statusMods);
            int allocatedGained = HuginsMemory.Active().Count();
            if (allocatedGained != 0 || armed) bad++;
            Line($"  hugin with notable {deadNotable.Id} allocated in radius: armed {armed}, gained {allocatedGained} (expected False, 0){(allocatedGained == 0 && !armed ? "" : "  ! FAIL")}");
            // The notable is dropped again so the window check and cleanup start from the
            // allocation the search left.
            pr.Allocated.Remove(deadNotable.Id);
            pr.AfterChange();
            yield return W(ArenaBumpsMax);

            // the window closes and the stat goes back
            float speedBefore = MoveSpeed(p);
            // The reading after the first wait must be over 0.1 above the baseline. After a
            // further 2 s wait, move speed must be within 0.001 of the baseline with nothing
            // active.
            HuginsMemory.Gain(RarityMods.Mod.Swift, 1.5f);
            yield return W(ArenaBumpsMax);
            float speedDuring = MoveSpeed(p);
            yield return W(2f);
            float speedAfter = MoveSpeed(p);
            bool closed = !HuginsMemory.Active().Any() && Mathf.Abs(speedAfter - speedBefore) < 0.001f && speedDuring > speedBefore + 0.1f;
            if (!closed) bad++;
            Line($"  hugin window closes: move speed {speedBefore:0.##} -> {speedDuring:0.##} -> {speedAfter:0.##}, active {HuginsMemory.Active().Count()} (expected up by 0.15 then back, 0){(closed ? "" : "  ! FAIL")}");

            // the tooltip of the item in the inventory
            var tipItem = Give(p, "PT_Jewel_HuginsMemory");
            if (tipItem != null && Identify.Unidentified(tipItem)) tipItem.m_customData.Remove("pt.unid");
            InventoryGui.instance?.Show(null, 1);
            yield return W(1f);
            // grid is null when there is no inventory UI instance.
            InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            // A dedicated id lets UnpatchSelf remove only this step's patch.
            var harmony = new Harmony("pov.selftest.hugin");
            try
            {
                // SgFreezeTip is a prefix on UITooltip.LateUpdate, and sgFreeze is set only if
                // patching succeeded; a failed patch is logged and the capture still runs.
                harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), new HarmonyMethod(typeof(SelfTest), "SgFreezeTip"));
                sgFreeze = true;
            }
            catch (Exception e)
            {
                Line("  ! patch: " + e.Message);
            }
            try
            {
                yield return SgShow(grid, tipItem);
                yield return Shot("hugin-tip", 0.4f);
            }
            finally
            {
                // The flag, tooltip and patch are reset here so they do not outlast the capture
                // when the code in the try throws.
                sgFreeze = false;
                UITooltip.HideTooltip();
                harmony.UnpatchSelf();
            }
            InventoryGui.instance?.Hide();
            yield return W(0.5f);

            // the socket's zone and tooltip in the tree window
            var window = TreeWindow.Instance;
            if (window != null)
            {
                // The wait lasts at most 60 steps of 0.5 while the window is building, then goes
                // on anyway.
                for (int i = 0; i < 60 && window.Building; i++)
                    yield return W(0.5f);
                // The window is toggled only when closed here, and only when open below, so it
                // always ends closed.
                if (!TreeWindow.IsOpen) window.Toggle();
                yield return W(1f);
                window.TestFocus(Tree.Nodes[firing].Pos, 0.5f);
                yield return Shot("hugin-zone", 2f);
                window.TestFocus(Tree.Nodes[firing].Pos, LumShare);
                yield return W(0.8f);
                window.ShowTooltip(Tree.Nodes[firing]);
                yield return Shot("hugin-socket", 0.6f);
                if (TreeWindow.IsOpen) window.Toggle();
            }

            // Only this step's allocations, the socketed jewel and the tooltip copy are taken
            // back.
            Jewels.TakeOut(p, firing);
            foreach (string rid in added) pr.Allocated.Remove(rid);
            pr.AfterChange();
            if (tipItem != null) p.GetInventory().RemoveItem(tipItem);
            HuginsMemory.Clear();
            Gone(made);
            Line(bad == 0 ? "  hugin's memory: OK" : $"  hugin's memory: {bad} problem(s)");
            Line("  errors: " + ErrStop());
        }

        /// <summary>ilvl1021 on a live character: crafted gear is stamped with the level
        /// of its biome, a rune on a fresh piece keeps that level, and a piece stamped
        /// 246 by an older build ends at 1 after a Rune of Weaving.</summary>
        private static IEnumerator Ilvl1021Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // Check counts a failure and marks its log line with FAIL.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line("  " + what + (ok ? "" : "  ! FAIL"));
            }

            // Each expected level comes from BiomeLevels.Of for the item's biome, not from a
            // literal.
            foreach ((string prefab, int biomeLevel) in new[] { ("ArmorRagsChest", BiomeLevels.Of(Heightmap.Biome.Meadows)), ("ArmorLeatherChest", BiomeLevels.Of(Heightmap.Biome.Meadows)), ("ArmorBronzeChest", BiomeLevels.Of(Heightmap.Biome.BlackForest)), ("ArmorWolfChest", BiomeLevels.Of(Heightmap.Biome.Mountain)), ("ArmorMageChest_Ashlands", BiomeLevels.Of(Heightmap.Biome.AshLands)), ("HelmetBerserkerHood", BiomeLevels.Of(Heightmap.Biome.BlackForest)), ("AxeBronze", BiomeLevels.Of(Heightmap.Biome.BlackForest)), ("CrossbowArbalest", BiomeLevels.Of(Heightmap.Biome.Mistlands)) })
            {
                // A missing prefab is logged as skipped and is not counted as a failure.
                if (ObjectDB.instance.GetItemPrefab(prefab) == null) { Line($"  {prefab}: no such item, skipped"); continue; }
                int stamped = CraftLevel.OfPrefab(prefab);
                Check(stamped == biomeLevel, $"craft level {prefab}: {stamped} (expected {biomeLevel})");
            }

            // a rune on a fresh piece keeps the crafting level
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);
            var fresh = GiveRaw(p, "ArmorRagsChest");
            yield return W(0.2f);
            string reason = null;
            // The && short-circuit skips Apply when fresh is null, leaving reason null in the log.
            bool applied = fresh != null && RuneActions.Apply("PT_RuneOfSpark", fresh, out reason, out _);
            GearEnvelope envelope = fresh != null ? GearEnvelope.Of(fresh) : null;
            Check(applied && envelope != null && envelope.ItemLevel == BiomeLevels.Of(Heightmap.Biome.Meadows), $"Rune of Spark on a fresh rag tunic: {applied} ({reason}), item level {envelope?.ItemLevel} (expected 1)");

            // a piece stamped by an older build
            var branded = GiveRaw(p, "ArmorRagsChest");
            yield return W(0.2f);
            if (branded != null)
            {
                // A new envelope with a fresh 32-hex-digit guid ("N" format), origin "craft" and
                // item level 246 overwrites the tunic's envelope. The tunic is then made Magic
                // before the rune is applied.
                var kept = new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = 246 };
                kept.Write(branded);
                Rarity.Set(branded, ItemRarity.Magic);
                bool woven = RuneActions.Apply("PT_RuneOfWeaving", branded, out string wovenReason, out _);
                GearEnvelope after = GearEnvelope.Of(branded);
                // Only the final item level is checked; whether Weaving applied is just logged.
                Check(after != null && after.ItemLevel == 1, $"rag tunic stamped 246 by the old build, after a Rune of Weaving ({woven}, {wovenReason}): item level {after?.ItemLevel} (expected 1)");
            }
            Clear(p);
            Rows();
            Line($"  ilvl1021: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line("  errors: " + ErrStop());
        }
    }
}
