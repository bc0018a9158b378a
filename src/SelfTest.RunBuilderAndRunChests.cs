/*
 * Two coroutine self-tests spawn real pieces, a creature, a chest and a workbench near the player,
 * then drive the game's damage and crafting code directly, including private methods reached
 * through Harmony's AccessTools. Each test opens with ErrStart, Clear and Rows, and counts
 * failures in a local bad through a local Check that also writes an ok or FAIL line. Each test
 * waits between actions before reading results. A finally block destroys what was spawned and
 * resets the player and rows. A summary line and the ErrStop result then close the run.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// Careful builder: player hits on owned pieces are blocked on both the
        /// sender and the owning peer path, creatures still do damage, and
        /// dropping the mastery restores player damage.
        public static IEnumerator RunBuilder(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);

            // These are declared outside the try so the finally can destroy whatever was spawned
            // before an exception; null means not spawned yet.
            GameObject obj = null;
            GameObject other = null;
            GameObject wild = null;
            Character boar = null;

            // A failed check only increments bad, so the remaining checks still run and the
            // summary reports the total.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok    " : "  FAIL  ") + what);
            }
            // Every hit is 20 blunt at obj's position, so it may only be called once obj is
            // assigned; the attacker alone separates the player case from the creature case.
            HitData Hit(Character attacker)
            {
                var hit = new HitData();
                hit.m_damage.m_blunt = 20f;
                hit.m_point = obj.transform.position;
                hit.SetAttacker(attacker);
                return hit;
            }

            try
            {
                obj = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), p.transform.position + Vector3.right * 4f, Quaternion.identity);
                Piece piece = obj.GetComponent<Piece>();
                WearNTear wear = obj.GetComponent<WearNTear>();
                ZDO zdo = obj.GetComponent<ZNetView>().GetZDO();
                // This reads health from the ZDO and falls back to the prefab's m_health while no
                // value is stored, so a fresh piece reports full health.
                float Health() => zdo.GetFloat(ZDOVars.s_health, wear.m_health);

                // The local player is made the creator so this piece counts as owned by the
                // attacker.
                piece.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                float before = Health();
                wear.Damage(Hit(p));
                yield return W(0.2f);
                Check(Health() < before, "t1712 ordinary player attacks still damage buildings without mastery");

                Rows(new[] { new Mod(Stat.CarefulBuilder, 1f, false) });
                yield return W(0.2f);
                // The baseline is taken after the first, unblocked hit, so the blocked checks
                // compare against already reduced health.
                before = Health();
                wear.Damage(Hit(p));
                yield return W(0.2f);
                Check(Health() == before, "t1712 mastery blocks damage on sender path");

                // The private RPC_Damage is invoked with sender 0 to test the receiving side
                // separately from wear.Damage; it is read immediately, without a wait.
                AccessTools.Method(typeof(WearNTear), "RPC_Damage").Invoke(wear, new object[] { 0L, Hit(p) });
                Check(Health() == before, "t1712 owning peer RPC path also blocks damage");

                other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), p.transform.position + Vector3.right * 6f, Quaternion.identity);
                // Offsetting the creator id by 123 gives a different owner; this case is judged by
                // CarefulBuilder.Blocks alone, not by applied damage.
                other.GetComponent<Piece>().SetCreator(p.GetPlayerID() + 123L, PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                Check(CarefulBuilder.Blocks(other.GetComponent<WearNTear>(), Hit(p)), "t1712 other players' buildings are protected too");

                wild = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), p.transform.position + Vector3.right * 10f, Quaternion.identity);
                // SetCreator is never called on wild, so the check first confirms its creator is 0
                // before expecting no block.
                Check(wild.GetComponent<Piece>().GetCreator() == 0L && !CarefulBuilder.Blocks(wild.GetComponent<WearNTear>(), Hit(p)), "t1712 natural unowned pieces remain damageable");

                boar = RcSpawn("Boar", p.transform.position + Vector3.right * 8f, Vector3.forward);
                // The mastery is still active here, and before still holds the baseline the
                // blocked hits left unchanged, so any drop means creature damage went through.
                wear.Damage(Hit(boar));
                yield return W(0.2f);
                Check(Health() < before, "t1712 creature damage remains enabled");

                before = Health();
                // Calling Rows with no mods stands for dropping the mastery in the final check.
                Rows();
                wear.Damage(Hit(p));
                yield return W(0.2f);
                Check(Health() < before, "t1712 removing mastery restores player damage");
            }
            finally
            {
                if (obj != null) ZNetScene.instance.Destroy(obj);
                if (other != null) ZNetScene.instance.Destroy(other);
                if (wild != null) ZNetScene.instance.Destroy(wild);
                if (boar != null) ZNetScene.instance.Destroy(boar.gameObject);
                Clear(p);
                Rows();
            }

            Line("  adminbuilder1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// Consumables mastery: wooden arrows are crafted through the hidden
        /// vanilla crafting path and paid from a nearby chest; equipment is not.
        public static IEnumerator RunChests(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            Rows(new[] { new Mod(Stat.ChestsAmmo, 1f, false) });

            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok    " : "  FAIL  ") + what);
            }
            // All containers in the scene are summed, not just the spawned chest, and null
            // inventories count as 0; a chest paying from anywhere shows up here.
            static int ChestTotal() => UnityEngine.Object.FindObjectsOfType<Container>().Sum(c => c.GetInventory() == null ? 0 : c.GetInventory().GetAllItems().Sum(i => i.m_stack));

            InventoryGui gui = InventoryGui.instance;
            // GUI recipe, placement-cost flag and crafting station are saved so the finally can
            // restore them.
            Recipe oldRecipe = gui.m_craftRecipe;
            bool oldNoCost = p.m_noPlacementCost;
            CraftingStation oldStation = p.GetCurrentCraftingStation();
            GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + p.transform.right * 2f, Quaternion.identity);
            GameObject bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), p.transform.position - p.transform.right * 2f, Quaternion.identity);
            try
            {
                yield return W(1f);
                Container container = chest.GetComponent<Container>();
                Inventory inv = container.GetInventory();
                Recipe recipe = ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData);
                // The chest is stocked with three crafts' worth of each requirement; for example 8
                // needed at quality 1 puts 24 in. Entries without an item are skipped.
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req.m_resItem != null)
                        inv.AddItem(req.m_resItem.gameObject.name, req.GetAmount(1) * 3, 1, 0, 0L, "", false, false);
                }
                container.Save();
                p.SetCraftingStation(bench.GetComponent<CraftingStation>());
                // This is turned off so the craft really charges materials.
                p.m_noPlacementCost = false;
                // The recipe is set directly with no upgrade item and multi-crafting off, so
                // DoCrafting makes one quality-1 craft.
                gui.Hide();
                gui.m_craftRecipe = recipe;
                gui.m_craftUpgradeItem = null;
                gui.m_multiCrafting = false;

                int loadedBefore = ChestTotal();
                int chestBefore = inv.GetAllItems().Sum(i => i.m_stack);
                // One craft's total cost is the amount the chests must lose for a pass.
                int expected = recipe.m_resources.Sum(r => r.GetAmount(1));
                Check(CraftAttributes.ChestsFor(recipe), "t1717 consumables mastery includes wooden arrows");
                Check(!CraftAttributes.ChestsFor(ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData)), "t1717 consumables mastery excludes equipment");

                // The private DoCrafting is called through reflection with the player, with the
                // GUI hidden.
                AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
                int chestAfter = inv.GetAllItems().Sum(i => i.m_stack);
                int arrows = p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "ArrowWood").Sum(i => i.m_stack);
                // This diagnostic line is never counted as a failure.
                Line(string.Format("  t1717 all loaded chest wood spent={0}, station={1}, crafting={2}", loadedBefore - ChestTotal(), p.GetCurrentCraftingStation()?.name, Crafting.crafting));
                // A pass needs arrows in the player inventory and a scene-wide chest drop equal to
                // one craft; the message shows only this chest's drop, which differs if another
                // container paid.
                Check(arrows > 0 && loadedBefore - ChestTotal() == expected, string.Format("t1717 hidden vanilla inventory crafting: arrows={0}, chest spent={1}, expected={2}", arrows, chestBefore - chestAfter, expected));
                yield return W(0.2f);
            }
            finally
            {
                gui.m_craftRecipe = oldRecipe;
                p.SetCraftingStation(oldStation);
                p.m_noPlacementCost = oldNoCost;
                ZNetScene.instance.Destroy(chest);
                ZNetScene.instance.Destroy(bench);
                Clear(p);
                Rows();
            }

            Line("  adminchests1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
