/*
 * Two coroutine self-tests run against a live player. Each opens with ErrStart, counts failed
 * Expect checks in a local bad counter, and ends by printing a summary and ErrStop's result. The
 * first spawns a wooden chest and a workbench, stocks the chest with an arrow recipe's materials,
 * and calls the game's private DoCrafting through reflection to check that chest wood pays the
 * cost. The second checks that the ward badge tracks the ward and clears, that felled trees leave
 * no Destructible nearby under two TimberLuck values, and that a rune-applied staff upgrades at
 * spawned workbenches. Both restore the GUI fields and crafting station they change in finally
 * blocks, which also run if the iterator throws or is disposed early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator AdminChests1024Step(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            Rows(new Mod(Stat.ChestsAmmo, 1f));
            InventoryGui gui = InventoryGui.instance;
            // These three values are captured before anything changes so the finally block can put
            // them back.
            Recipe oldRecipe = gui.m_craftRecipe;
            bool oldNoCost = p.m_noPlacementCost;
            CraftingStation oldStation = p.GetCurrentCraftingStation();
            // The chest and the workbench go on opposite sides of the player, each two units away.
            GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + p.transform.right * 2f, Quaternion.identity);
            GameObject workbench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), p.transform.position - p.transform.right * 2f, Quaternion.identity);

            try
            {
                yield return W(1f);
                Container container = chest.GetComponent<Container>();
                Inventory inv = container.GetInventory();
                Recipe arrow = ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData);
                // Each requirement that has an item is stocked at three times its quantity-1
                // amount. A requirement of 8 puts 24 in the chest. Requirements with a null item
                // are skipped.
                foreach (Piece.Requirement r in arrow.m_resources)
                    if (r.m_resItem != null) inv.AddItem(r.m_resItem.gameObject.name, r.GetAmount(1) * 3, 1, 0, 0, "", false);
                // Save is called once, after all the adds.
                container.Save();
                p.SetCraftingStation(workbench.GetComponent<CraftingStation>());
                // The flag is forced off so crafting charges materials instead of skipping the
                // cost.
                p.m_noPlacementCost = false;
                // Clearing the upgrade item and multi-crafting makes DoCrafting do one plain craft
                // of the arrow recipe rather than an upgrade or a batch.
                gui.Hide(); gui.m_craftRecipe = arrow; gui.m_craftUpgradeItem = null; gui.m_multiCrafting = false;
                int woodBefore = WoodInStore();
                int chestBefore = inv.GetAllItems().Sum(i => i.m_stack);
                // Expected cost is the sum of every requirement's quantity-1 amount, the same
                // basis used to stock the chest.
                int expected = arrow.m_resources.Sum(r => r.GetAmount(1));
                Expect(CraftAttributes.ChestsFor(arrow), "t1717 consumables mastery includes wooden arrows", ref bad);
                Expect(!CraftAttributes.ChestsFor(ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData)), "t1717 consumables mastery excludes equipment", ref bad);
                // DoCrafting is not public, so it is looked up by name and invoked with the player
                // as its only argument.
                AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
                int chestAfter = inv.GetAllItems().Sum(i => i.m_stack);
                int arrows = p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "ArrowWood").Sum(i => i.m_stack);
                Line("  t1717 all loaded chest wood spent=" + (woodBefore - WoodInStore()) + ", station=" + p.GetCurrentCraftingStation()?.name + ", crafting=" + Crafting.crafting);
                // Passing needs at least one arrow in the player's inventory and a drop in
                // ChestsWood equal to the expected cost. The drop in the chest's own stack total
                // is only reported.
                Expect(arrows > 0 && woodBefore - WoodInStore() == expected, "t1717 hidden vanilla inventory crafting: arrows=" + arrows + ", chest spent=" + (chestBefore - chestAfter) + ", expected=" + expected, ref bad);
                yield return W(0.2f);
            }
            finally
            {
                // The restore runs whether the checks passed, failed or threw.
                gui.m_craftRecipe = oldRecipe; p.SetCraftingStation(oldStation); p.m_noPlacementCost = oldNoCost;
                ZNetScene.instance.Destroy(chest); ZNetScene.instance.Destroy(workbench);
                Clear(p); Rows();
            }
            Line("  adminchests1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator AdminCraft1024Step(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            // Rows is given an empty array before the ward checks, while the felling loop later
            // passes CleanFelling and TimberLuck.
            Rows(System.Array.Empty<Mod>());
            SE_Shield wardBadgeTemplate = StarterStaves.VanillaShield(null);
            if (wardBadgeTemplate != null)
            {
                AppliedWard.Grant(p, wardBadgeTemplate, 100f, 5f);
                yield return W(1f);
                AppliedWard duration = AppliedWard.Of(p);
                StatusEffect badge = p.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("PassiveTree_AppliedWard"));
                // The badge's remaining time is m_ttl minus m_time, and it must be within half a
                // second of the ward's SecondsLeft. With a ttl of 5, an elapsed time of 1.2 and
                // 3.6 seconds left, the gap is 0.2 and the check passes.
                Expect(badge != null && badge.m_icon != null && Mathf.Abs(badge.m_ttl - badge.m_time - duration.SecondsLeft) < .5f,
                    string.Format("t1708 shield duration badge: {0:0.0}s, actual {1:0.0}s, icon {2}", badge?.m_ttl - badge?.m_time, duration.SecondsLeft, badge?.m_icon != null), ref bad);
                yield return Shot("t1708-shield", ArenaBumpsMax);
                // The hit carries 1000 blunt damage, ten times the 100 passed to Grant.
                HitData ward_hit = new HitData { m_damage = { m_blunt = 1000f } };
                duration.Absorb(ward_hit, p);
                yield return W(.4f);
                Expect(duration.Left == 0f && p.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("PassiveTree_AppliedWard")) == null,
                    "t1708 breaking shield removes duration badge", ref bad);
                // The check after this regrant yields one second and expects the ward gone, so the
                // 0.5 passed here is meant to run out within that wait.
                AppliedWard.Grant(p, wardBadgeTemplate, 100f, .5f);
                yield return W(1f);
                Expect(duration.Left == 0f && p.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("PassiveTree_AppliedWard")) == null,
                    "t1708 expiring shield removes duration badge", ref bad);
            }
            else Expect(false, "t1708 shield template exists", ref bad);
            // FindObjectsOfTypeAll also returns inactive objects. Registered prefab roots are
            // excluded, so only other non-player characters are logged, each with up to five
            // parent names prefixed to its path.
            foreach (Character actor in Resources.FindObjectsOfTypeAll<Character>())
                if (actor != null && !actor.IsPlayer() && !ZNetScene.instance.m_prefabs.Contains(actor.gameObject))
                {
                    string path = actor.name; Transform cur = actor.transform.parent;
                    for (int depth = 0; cur != null && depth < 5; depth++, cur = cur.parent) path = cur.name + "/" + path;
                    Line("  embedded actor " + path + ": " + actor.m_name + ", health " + actor.m_health + ", faction " + actor.m_faction + ", components " + string.Join(",", actor.GetComponents<Component>().Where(x => x != null).Select(x => x.GetType().Name)));
                }
            // Both TimberLuck values, 0 and 1, are tested. The second round's trees stand five
            // units further right.
            for (int luck = 0; luck < 2; luck++)
            {
                Rows(new Mod(Stat.CleanFelling, 1f), new Mod(Stat.TimberLuck, luck));
                yield return W(.4f);
                string[] trees = { "Beech1", "Pinetree_01", "YggaShoot1" };
                for (int ti = 0; ti < trees.Length; ti++)
                {
                    string treeName = trees[ti];
                    GameObject treePrefab = ZNetScene.instance.GetPrefab(treeName);
                    if (treePrefab == null || treePrefab.GetComponent<TreeBase>() == null) { Line("  tree unavailable: " + treeName); continue; }
                    // Within one round all three trees use the same spot, which is why each tree's
                    // leftovers are cleared before the next one spawns.
                    Vector3 at = p.transform.position + p.transform.forward * 8f + p.transform.right * luck * 5f;
                    // If no ground height is found, the tree keeps the player's height.
                    if (ZoneSystem.instance.GetGroundHeight(at, out float treeGround)) at.y = treeGround;
                    GameObject tree = UnityEngine.Object.Instantiate(treePrefab, at, Quaternion.identity);
                    yield return W(.5f);
                    TreeBase treeComponent = tree.GetComponent<TreeBase>();
                    HitData hit = new HitData();
                    hit.m_point = at;
                    hit.m_dir = p.transform.forward;
                    // A tool tier of 100 and a million chop damage are there so a single hit fells
                    // any of the listed trees.
                    hit.m_toolTier = 100;
                    hit.m_damage.m_chop = 1000000f;
                    hit.SetAttacker(p);
                    treeComponent.Damage(hit);
                    yield return W(4f);
                    // Any Destructible closer than GbClear on the horizontal plane counts as a
                    // stump. Passing needs the tree object destroyed and that count at zero.
                    Destructible[] stumps = UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None)
                        .Where(x => x != null && Utils.DistanceXZ(x.transform.position, at) < GbClear).ToArray();
                    Expect(tree == null && stumps.Length == 0,
                        string.Format("t1731 {0}, Timber Luck {1}: tree felled {2}, stumps left {3}", treeName, luck, tree == null, stumps.Length), ref bad);
                    // Tree, stumps and logs near the spot are removed so they cannot be counted
                    // against the next tree.
                    if (tree != null) ZNetScene.instance.Destroy(tree);
                    foreach (Destructible stump in stumps) ZNetScene.instance.Destroy(stump.gameObject);
                    foreach (TreeLog log in UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
                        if (log != null && Utils.DistanceXZ(log.transform.position, at) < GbClear) ZNetScene.instance.Destroy(log.gameObject);
                }
            }
            Clear(p); Rows();
            ItemDrop.ItemData bone = Give(p, "PT_StaffBoneCall");
            yield return W(.2f);
            // The rune's failure reason is kept for the message below.
            bool applied = RuneActions.Apply("PT_BrandEikthyr", bone, out string reason, out _, null);
            Recipe recipe = ItemAscension.UpgradeRecipe(bone);
            Expect(applied && recipe != null,
                string.Format("t1741 ascended Bone Call {0}, ref {1}, recipe {2}, reason {3}", applied, ItemAscension.Of(bone)?.Ref, recipe?.name, reason), ref bad);
            if (recipe != null)
            {
                Line(string.Format("  t1741 station {0}/{1}, level q2 {2}, max quality {3}, enabled {4}",
                    recipe.m_craftingStation?.name, recipe.m_craftingStation?.m_name, recipe.GetRequiredStationLevel(2), bone.m_shared.m_maxQuality, recipe.m_enabled));
                foreach (Piece.Requirement req in recipe.m_resources)
                    Line(string.Format("  t1741 q2 requires {0} x{1}", req.m_resItem?.name, req.GetAmount(2)));
                List<GameObject> stations = new List<GameObject>();
                InventoryGui gui = InventoryGui.instance;
                Recipe oldRecipe = gui.m_craftRecipe;
                ItemDrop.ItemData oldUpgradeItem = gui.m_craftUpgradeItem;
                CraftingStation oldStation = p.GetCurrentCraftingStation();
                try
                {
                    foreach (string stationName in new[] { "piece_workbench", "piece_workbench_ext1", "piece_workbench_ext2" })
                    {
                        GameObject stationPrefab = ZNetScene.instance.GetPrefab(stationName);
                        if (stationPrefab == null) continue;
                        // Stations are spaced 1.5, 2.0 and 2.5 units ahead. A missing prefab is
                        // skipped without adding to the count, so the next station takes its place
                        // in the spacing.
                        Vector3 pos = p.transform.position + p.transform.forward * (1.5f + stations.Count * 0.5f);
                        pos.y = TgGround(pos);
                        stations.Add(UnityEngine.Object.Instantiate(stationPrefab, pos, Quaternion.identity));
                    }
                    yield return W(1f);
                    // Only the first spawned station becomes the player's station. The others are
                    // only placed nearby.
                    CraftingStation station = stations.Count > 0 ? stations[0].GetComponent<CraftingStation>() : null;
                    if (station != null)
                    {
                        // Roof and fire checks are turned off so the open test spot does not block
                        // crafting.
                        station.m_craftRequireRoof = false;
                        station.m_craftRequireFire = false;
                    }
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        if (req.m_resItem == null || req.GetAmount(2) <= 0) continue;
                        // The quality-2 amount is handed out in stacks no larger than the item's
                        // maximum. Needing 30 with a maximum of 20 gives one stack of 20 and one
                        // of 10. A null from GiveRaw ends that requirement early.
                        int left = req.GetAmount(2);
                        while (left > 0)
                        {
                            ItemDrop.ItemData given = GiveRaw(p, req.m_resItem.name);
                            if (given == null) break;
                            given.m_stack = Mathf.Min(left, given.m_shared.m_maxStackSize);
                            left -= given.m_stack;
                        }
                    }
                    // AddKnownRecipe is not public and is invoked by name so the player knows the
                    // recipe before the GUI lists it.
                    AccessTools.Method(typeof(Player), "AddKnownRecipe").Invoke(p, new object[] { recipe });
                    p.SetCraftingStation(station);
                    gui.Show(null, 3);
                    yield return W(.8f);
                    // The station is set again after Show, before the upgrade tab is opened.
                    p.SetCraftingStation(station);
                    gui.OnTabUpgradePressed();
                    yield return W(.8f);
                    // The match needs both this recipe and this exact item instance, not just any
                    // Bone Call.
                    int index = gui.m_availableRecipes.FindIndex(x => x.Recipe == recipe && x.ItemData == bone);
                    Expect(index >= 0,
                        string.Format("t1741 actual upgrade tab contains ascended Bone Call: {0}, station level {1}, needs {2}", index, station?.GetLevel(true), recipe.GetRequiredStationLevel(2)), ref bad);
                    if (index >= 0)
                    {
                        // SetRecipe is not public. It selects the found entry in the GUI so the
                        // screenshot shows it.
                        AccessTools.Method(typeof(InventoryGui), "SetRecipe").Invoke(gui, new object[] { index, false });
                        yield return Shot("t1741-upgrade", ArenaBumpsMax);
                        Expect(p.HaveRequirements(recipe, false, 2, 1), "t1741 actual quality-2 requirements satisfied", ref bad);
                        // The craft fields are assigned directly so DoCrafting upgrades this
                        // instance, with variant 0 and no multi-craft.
                        gui.m_craftRecipe = recipe;
                        gui.m_craftUpgradeItem = bone;
                        gui.m_craftVariant = 0;
                        gui.m_multiCrafting = false;
                        AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
                        yield return W(.5f);
                        // The staff is looked up again by drop prefab name, and the check needs
                        // quality 2 with ascension still present.
                        ItemDrop.ItemData liveStaff = p.GetInventory().GetAllItems().FirstOrDefault(it => it.m_dropPrefab?.name == "PT_StaffBoneCall");
                        Expect(liveStaff != null && liveStaff.m_quality == 2 && ItemAscension.Has(liveStaff),
                            "t1741 actual crafting upgrades Bone Call and preserves ascension", ref bad);
                    }
                }
                finally
                {
                    // The GUI is hidden and the craft fields and station restored before the spawned
                    // stations are destroyed, and null entries are skipped.
                    gui.Hide();
                    gui.m_craftRecipe = oldRecipe;
                    gui.m_craftUpgradeItem = oldUpgradeItem;
                    p.SetCraftingStation(oldStation);
                    foreach (GameObject s in stations)
                        if (s != null) ZNetScene.instance.Destroy(s);
                }
            }
            Clear(p); Rows();
            Line("  admincraft1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
