/*
 * Two coroutine test steps run against a live player and print a summary line at the end,
 * bracketed by ErrStart and ErrStop. The combat step compares previewed hits of four weapons
 * before and after equipping a quiver. It then spawns a boss and a friendly skeleton and polls the
 * skeleton's AI for its target. The items step checks Death map pins after an icon refresh and the
 * identification marks of a unique item. It then builds a table, an anvil and a chest to see which
 * dust sources payments and recipe checks draw from.
 */
using System.Collections;
using System.Collections.Generic;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Failures are tallied in the local bad counter, passed by ref into every Check, and the
        /// closing Line reports OK only when it stayed zero.
        /// </summary>
        private static IEnumerator FixCombat2Step(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);
            ItemDrop.ItemData staff = GiveRaw(p, "StaffFireball");
            ItemDrop.ItemData bow = GiveRaw(p, "BowFineWood");
            ItemDrop.ItemData arrow = GiveRaw(p, "ArrowFire");
            ItemDrop.ItemData sword = GiveRaw(p, "SwordIron");
            ItemDrop.ItemData quiver = Give(p, "PoV_QuiverTroll");
            // The staff is wielded before the baseline, so both rounds of previews run with the
            // same weapon in hand and only the quiver differs.
            yield return Wield(p, staff, 4f);
            yield return W(0.4f);

            StatSet stats = Progress.Current.Stats;
            float staffBefore = Preview.Hit(staff, stats, null);
            float bowBefore = Preview.Hit(bow, stats, null);
            float arrowBefore = Preview.Hit(arrow, stats, null);
            float swordBefore = Preview.Hit(sword, stats, null);
            p.EquipItem(quiver, true);
            yield return W(0.6f);
            // The recompute is forced after the equip delay so the quiver's modifiers are in the
            // stats before the second round of previews.
            Progress.Current?.RecomputeStats();
            yield return W(ArenaBumpsMax);

            // Stats is fetched again rather than reusing the earlier reference, so the
            // after-values come from whatever the recompute left in Progress.Current.
            stats = Progress.Current.Stats;
            float staffAfter = Preview.Hit(staff, stats, null);
            float bowAfter = Preview.Hit(bow, stats, null);
            float arrowAfter = Preview.Hit(arrow, stats, null);
            float swordAfter = Preview.Hit(sword, stats, null);
            // Unaffected weapons must match within 0.01: 42.00 -> 42.005 passes, 42.00 -> 42.02
            // fails.
            Check(Mathf.Abs(staffAfter - staffBefore) < 0.01f, $"t2154 staff with the fire quiver: {staffBefore:0.##} -> {staffAfter:0.##} (expected the same)", ref bad);
            Check(Mathf.Abs(swordAfter - swordBefore) < 0.01f, $"t2154 sword with the fire quiver: {swordBefore:0.##} -> {swordAfter:0.##} (expected the same)", ref bad);
            Check(Mathf.Abs(bowAfter - bowBefore) < 0.01f, $"t2154 bow with the fire quiver: {bowBefore:0.##} -> {bowAfter:0.##} (expected the same: the ammunition grows)", ref bad);
            // The arrow must gain more than 0.5: 30 -> 30.4 fails, 30 -> 31 passes.
            Check(arrowAfter > arrowBefore + 0.5f, $"t2154 arrow with the fire quiver: {arrowBefore:0.##} -> {arrowAfter:0.##} (expected more)", ref bad);
            // The quiver comes off before the archer test, so it plays no part there.
            p.UnequipItem(quiver, false);
            yield return W(ArenaBumpsMax);

            Vector3 forward = p.transform.forward;
            // The boss spawns 20 m ahead facing the player and the skeleton 3 m ahead facing the
            // boss, so they start about 17 m apart.
            Character boss = RcSpawn("Bonemass", p.transform.position + forward * 20f, -forward);
            Character skeleton = RcSpawn("Skeleton_Friendly", p.transform.position + forward * 3f, forward);
            // If either spawn fails, one failure is recorded and the polling is skipped; the
            // cleanup below still destroys whichever one did spawn.
            if (boss == null || skeleton == null)
            {
                Check(false, "t2158 spawned boss and skeleton", ref bad);
            }
            else
            {
                MonsterAI bossAi = boss.GetComponent<MonsterAI>();
                if (bossAi != null)
                {
                    // With its AI off and 50000 health, the boss does not act and survives the
                    // whole poll, so only the archer's choice is measured.
                    bossAi.enabled = false;
                }
                boss.SetMaxHealth(50000f);
                boss.SetHealth(50000f);
                // The component is added only when missing, so a skeleton prefab that already
                // carries it does not get a second one.
                if (skeleton.GetComponent<MinionLife>() == null)
                {
                    skeleton.gameObject.AddComponent<MinionLife>();
                }
                // These ZDO fields set the skeleton's minion state directly: birth time in
                // network-time ticks, a lifetime of 120, and the player's ID as keeper and tamer.
                ZDO zdo = skeleton.m_nview.GetZDO();
                zdo.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
                zdo.Set("pt_minion_life", 120f);
                zdo.Set("pt_minion_q", 1);
                zdo.Set("pt_minion_keeper", p.GetPlayerID());
                zdo.Set("pt_tamer", p.GetPlayerID());
                zdo.Set("pt_skel_form", 1);
                MonsterAI archer = skeleton.GetComponent<MonsterAI>();
                Character target = null;
                float waited = 0f;
                // Polls every 0.25 s for at most 8 s, which is 32 tries, and stops at the first
                // target found, even a wrong one, which the check below then reports.
                while (waited < 8f && target == null)
                {
                    yield return W(0.25f);
                    target = archer.GetTargetCreature();
                    waited += 0.25f;
                }
                float distance = Vector3.Distance(skeleton.transform.position, boss.transform.position);
                // The report carries the distance, the boss radius, the target name or AgNone, and
                // the archer's weapon name, so a failure shows why.
                Check(target == boss, string.Format("t2158 archer {0:0.#} m from Bonemass (radius {1:0.#}): target {2}, weapon {3}", distance, boss.GetRadius(), target != null ? target.name : AgNone, (skeleton as Humanoid)?.GetCurrentWeapon()?.m_shared?.m_name), ref bad);
            }
            if (boss != null)
            {
                // The cleanup runs whether the check passed or not, so later steps start without
                // these creatures.
                ZNetScene.instance.Destroy(boss.gameObject);
            }
            if (skeleton != null)
            {
                ZNetScene.instance.Destroy(skeleton.gameObject);
            }
            yield return W(0.5f);

            // The slam effect is played 4 m ahead, and the screenshot is taken 0.45 s later.
            Vector3 slam = p.transform.position + p.transform.forward * 4f;
            WaveFx.Local(WaveFx.Cue.SlamImpact, slam, Vector3.up, 0.6f);
            yield return Shot("slam-dust-t2148", 0.45f);
            Line("fixcombat2: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // Drops the carried item in front of the local player, so the game's drop path (and what
        // the plug-in does on a drop) runs on it, and hands back the item as it lies in the world;
        // the dropped object is removed again. An item that does not drop comes back unchanged.
        private static ItemDrop.ItemData StripCarriedUsb(ItemDrop.ItemData it)
        {
            Player p = Player.m_localPlayer;
            ItemDrop dropped = ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            if (dropped == null) return it;
            ItemDrop.ItemData back = dropped.m_itemData;
            ZNetScene.instance.Destroy(dropped.gameObject);
            return back;
        }

        /// <summary>
        /// This step counts through the shared acBad field via Ac instead of a local counter, so
        /// the field is reset here first.
        /// </summary>
        private static IEnumerator FixItems2Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            yield return W(0.2f);
            Minimap mini = Minimap.instance;
            Vector3 feet = p.transform.position;
            // The stock Death sprite is the reference both pin checks compare against.
            Sprite death = mini.GetSprite(Minimap.PinType.Death);
            // The fourth argument is the save flag: the unsaved pin must keep the stock sprite
            // after MapIcons.Refresh, while the saved one 4 m further along must end up with
            // another icon.
            Minimap.PinData unsaved = mini.AddPin(feet + Vector3.right * 40f, Minimap.PinType.Death, "Cart", false, false);
            Minimap.PinData named = mini.AddPin(feet + Vector3.right * 44f, Minimap.PinType.Death, "test grave", true, false);
            MapIcons.Refresh();
            Ac(unsaved.m_icon == death, "t2147 unsaved Death pin keeps its icon after a refresh");
            Ac(named.m_icon != death, "t2147 saved Death pin is still dressed as our grave");
            mini.RemovePin(unsaved);
            mini.RemovePin(named);

            ItemDrop.ItemData forged = null;
            // Takes the first item prefab whose data is born locked and is not a jewel. The check
            // runs on a clone, and its drop prefab is set so the report can print the prefab's
            // name.
            foreach (GameObject obj in ObjectDB.instance.m_items)
            {
                ItemDrop d = obj != null ? obj.GetComponent<ItemDrop>() : null;
                if (d == null)
                {
                    continue;
                }
                ItemDrop.ItemData t = d.m_itemData.Clone();
                t.m_dropPrefab = obj;
                if (Identify.BornLocked(t) && !Jewels.Is(t))
                {
                    forged = t;
                    break;
                }
            }
            Ac(forged != null, "t2149 a fixed unique exists: " + (forged != null ? forged.m_dropPrefab?.name : null));
            if (forged != null)
            {
                // Each case starts from its own clone of forged, so marks written in one case
                // cannot leak into the next.
                ItemDrop.ItemData born = forged.Clone();
                Identify.Birth(born);
                Ac(Identify.Unidentified(born), "t2149 a unique born in a chest starts unidentified");

                ItemDrop.ItemData packed = forged.Clone();
                // An empty custom-data map stands for a carried unique with no marks. After
                // StripCarriedUsb it must stay usable and gain the pt.born key.
                packed.m_customData = new Dictionary<string, string>();
                packed.m_pickedUp = true;
                ItemDrop.ItemData shown = StripCarriedUsb(packed);
                Ac(!Identify.Unidentified(shown) && shown.m_customData.ContainsKey("pt.born"), "t2149 a carried unique with no mark stays usable after the drop");
                ItemDrop.ItemData locked = forged.Clone();
                Identify.Birth(locked);
                locked.m_pickedUp = true;
                Ac(Identify.Unidentified(StripCarriedUsb(locked)), "t2149 a locked unique stays locked after the drop");
                ItemDrop.ItemData clean = forged.Clone();
                Identify.Birth(clean);
                // After Birth, removing pt.unid leaves the unique identified, and the drop must
                // not lock it again.
                clean.m_customData.Remove("pt.unid");
                clean.m_pickedUp = true;
                Ac(!Identify.Unidentified(StripCarriedUsb(clean)), "t2149 an identified unique stays identified after the drop");
            }

            yield return ToArena(p);
            Clear(p);
            yield return W(0.2f);

            Vector3 outside = p.transform.forward;
            // The table stands 1.4 m ahead facing the player and the anvil 3 m behind, so they are
            // 4.4 m apart.
            GameObject table = Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"), p.transform.position + outside * 1.4f, Quaternion.LookRotation(-outside));
            GameObject anvil = Object.Instantiate(Anvil.Prefab, p.transform.position - outside * 3f, Quaternion.LookRotation(outside));
            yield return W(1f);
            CraftingStation tableCs = table.GetComponent<CraftingStation>();
            Container chest = anvil.GetComponent<Container>();
            Anvil.Store store = chest.GetComponent<Anvil.Store>();
            // The anvil's stock is written straight into its ZDO as 100 dust, so every count below
            // starts from 100.
            chest.m_nview.GetZDO().Set("pt.anvil.stock.v1", "PT_AzuriteDust=100");

            // With the roof and fire needs off, Interact can open the table in the open arena.
            tableCs.m_craftRequireRoof = false;
            tableCs.m_craftRequireFire = false;
            tableCs.Interact(p, false, false);
            yield return W(0.5f);
            Ac(Anvil.AtTable(p), "t2155 at the table");
            Ac(Anvil.NearDust(p, "PT_AzuriteDust") == 100, "t2155 anvil near the table counts: " + Anvil.NearDust(p, "PT_AzuriteDust"));
            // Enchants.Pay returns null when the cost is covered: with 100 dust, 90 gives null and
            // 150 does not. StationStock.Pay is the reverse: non-null means it paid.
            Ac(Enchants.Pay(90, 0) == null && Enchants.Pay(150, 0) != null, "t2155 enchant cost sees the anvil's dust");
            // Paying 30 from the anvil leaves 100 - 30 = 70.
            Ac(StationStock.Pay(p, new[] { ("PT_AzuriteDust", 30) }, StationStock.Near.Table, null) != null && store.Count("PT_AzuriteDust") == 70L, "t2155 enchant payment: " + store.Count("PT_AzuriteDust"));

            GameObject chestObj = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + p.transform.right * 2f, Quaternion.identity);
            yield return W(0.5f);
            Container chestCont = chestObj.GetComponent<Container>();
            // The chest gets 40 dust, and Save stores it before any count is taken.
            chestCont.GetInventory().AddItem("PT_AzuriteDust", 40, 1, 0, 0L, "", false, false);
            chestCont.Save();
            Rows();
            yield return W(ArenaFlat);
            // Without the CraftFromChests row, only the anvil's 70 counts, so a cost of 100 is not
            // covered.
            int withoutNode = StationStock.Have(p, "PT_AzuriteDust", StationStock.Near.Table, null);
            Ac(withoutNode == 70 && Enchants.Pay(100, 0) != null, "t2789 without the node the chest does not count: " + withoutNode + " (expected 70, the anvil)");

            // With the row on, the count is 70 + 40 = 110, so 100 is covered.
            Rows(new Mod(Stat.CraftFromChests, 1f, false));
            yield return W(ArenaFlat);
            int withNode = StationStock.Have(p, "PT_AzuriteDust", StationStock.Near.Table, null);
            Ac(withNode == 110 && Enchants.Pay(100, 0) == null, "t2789 with Nearby Chests the enchant cost sees the chest: " + withNode + " (expected 110)");
            // A bill of 50 takes all 40 from the chest, then 10 from the anvil, which leaves the
            // anvil at 60 and the chest empty.
            bool paid = StationStock.Pay(p, new[] { ("PT_AzuriteDust", 50) }, StationStock.Near.Table, null) != null;
            Ac(paid && chestCont.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab("PT_AzuriteDust").GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, true) == 0 && store.Count("PT_AzuriteDust") == 60L, $"t2789 enchant payment of 50: the chest first, then the anvil - paid {paid}, anvil {store.Count("PT_AzuriteDust")} (expected 60)");
            // With the chest empty, 61 exceeds the 60 left, so nothing may be spent and the anvil
            // stays at 60.
            Ac(StationStock.Pay(p, new[] { ("PT_AzuriteDust", 61) }, StationStock.Near.Table, null) == null && store.Count("PT_AzuriteDust") == 60L, "t2789 a bill past the stock spends nothing: anvil " + store.Count("PT_AzuriteDust"));
            Ac(StationStock.Pay(p, new[] { ("PT_AzuriteDust", 10) }, StationStock.Near.Table, null) != null && store.Count("PT_AzuriteDust") == 50L, "t2789 the anvil pays when the chest is empty: " + store.Count("PT_AzuriteDust"));
            // The row is removed and the chest is emptied and destroyed, so the recipe checks
            // below see only the anvil's 50.
            Rows();
            chestCont.GetInventory().RemoveAll();
            ZNetScene.instance.Destroy(chestObj);
            yield return W(0.2f);

            // A one-item recipe of 20 dust must pass the player's requirement check from the
            // anvil's 50, and 200 must fail.
            Piece.Requirement dust = new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab("PT_AzuriteDust").GetComponent<ItemDrop>(),
                m_amount = 20
            };
            Recipe burden = ScriptableObject.CreateInstance<Recipe>();
            burden.m_resources = new[] { dust };
            Ac(p.HaveRequirementItems(burden, false, 1, 1), "t2155 recipe of 20 dust can be paid from the anvil");
            dust.m_amount = 200;
            Ac(!p.HaveRequirementItems(burden, false, 1, 1), "t2155 recipe of 200 dust cannot");
            dust.m_amount = 20;
            // The flag is set only around ConsumeResources, and finally clears it even if the call
            // throws; consuming 20 of 50 leaves 30.
            Crafting.crafting = true;
            try
            {
                p.ConsumeResources(new[] { dust }, 1, -1, 1);
            }
            finally
            {
                Crafting.crafting = false;
            }
            Ac(store.Count("PT_AzuriteDust") == 30L, "t2155 crafting spends the anvil's dust: " + store.Count("PT_AzuriteDust"));
            // Hiding the inventory closes the table, so NearDust must then report 0 even though
            // the anvil still holds 30.
            InventoryGui.instance.Hide();
            yield return W(ArenaBumpsMax);

            Ac(Anvil.NearDust(p, "PT_AzuriteDust") == 0, "t2155 away from the table no anvil counts");
            ZNetScene.instance.Destroy(table);
            ZNetScene.instance.Destroy(anvil);
            Clear(p);
            yield return W(0.1f);
            Line("  fixitems2: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
