/*
 * A coroutine test round that drives a live game session and checks five behaviours in turn:
 * projectile chopping of trees, the raven flight reach warning near workbenches, rejecting a gate
 * inscription after its portal is destroyed, inventory overlays sorting above a raised panel, and
 * packed ships passing another mod's material gate. Each section spawns or grants what it needs,
 * yields so the game can tick, records results through Expect, then calls Clear and Rows before
 * the next section starts. The round ends with a summary built from state.bad and the text
 * returned by ErrStop, which pairs with the ErrStart call at the top.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Round533(Player p)
        {
            // Holds the player and the failure count; Expect and FlyTo take it by ref, so their
            // updates land in this one value.
            var state = new RoundState();
            state.p = p;
            ErrStart();
            // Reset to zero so the closing summary reports only failures from this round.
            state.bad = 0;
            Clear(state.p);
            Rows();
            state.p.SetGodMode(true);
            yield return ToArena(state.p);

            // Each tree type gets the same check: a projectile carrying the bronze axe's tool tier
            // and 2 chop damage must lower the tree's stored health.
            foreach (string treeName in new string[] { "Birch1", "Oak1" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(treeName);
                Vector3 at = state.p.transform.position + state.p.transform.forward * 7f;
                GameObject tree = UnityEngine.Object.Instantiate<GameObject>(prefab, at, Quaternion.identity);
                // Gives the spawned tree time to get its network view and ZDO before they are
                // read.
                yield return W(0.5f);
                TreeBase treeBase = tree.GetComponent<TreeBase>();
                ItemDrop.ItemData axe = GiveRaw(state.p, "AxeBronze");
                // The flint spear's secondary attack supplies the projectile object; the axe
                // supplies only tool tier and skill in the HitData.
                GameObject projectilePrefab = ObjectDB.instance.GetItemPrefab("SpearFlint").GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack.m_attackProjectile;
                Projectile projectile = UnityEngine.Object.Instantiate<GameObject>(projectilePrefab, at + Vector3.up, Quaternion.identity).GetComponent<Projectile>();
                HitData hit = new HitData()
                {
                    m_toolTier = (short)axe.m_shared.m_toolTier,
                    m_skill = axe.m_shared.m_skillType
                };
                hit.m_damage.m_chop = 2f;
                hit.SetAttacker(state.p);
                projectile.Setup(state.p, Vector3.forward, 0f, hit, axe, null);
                // With no spawn item and no respawn on hit, the projectile leaves nothing behind
                // to interfere with later sections.
                projectile.m_spawnItem = null;
                projectile.m_respawnItemOnHit = false;
                // First throws if the tree has no non-trigger collider.
                Collider solid = tree.GetComponentsInChildren<Collider>().First(c => !c.isTrigger);
                // Reads health from the ZDO, falling back to the component's m_health when the ZDO
                // has no stored value yet.
                float before = treeBase.m_nview.GetZDO().GetFloat(ZDOVars.s_health, treeBase.m_health);
                // OnHit is called directly rather than waiting for flight; the hit point is one
                // unit above the spawn point and the normal faces back toward the player.
                projectile.OnHit(solid, at + Vector3.up, false, -Vector3.forward);
                yield return W(0.6f);
                float after = treeBase.m_nview.GetZDO().GetFloat(ZDOVars.s_health, treeBase.m_health);
                Expect(after < before, string.Format("t1803 actual bronze axe projectile hits {0}: tier {1}, health {2:0.0}->{3:0.0}", treeName, hit.m_toolTier, before, after), ref state);
                // Unity's null check is false once the projectile object has been destroyed, so
                // Destroy runs only if the object still exists.
                if (projectile != null)
                    ZNetScene.instance.Destroy(projectile.gameObject);
                ZNetScene.instance.Destroy(tree);
                Clear(state.p);
            }

            Rows(new Mod(Stat.HuginsFlight, 1f, false));
            ItemDrop.ItemData hammer = GiveRaw(state.p, "Hammer");
            state.p.EquipItem(hammer, true);
            yield return W(0.6f);
            Vector3 origin = state.p.transform.position;
            GameObject nearBench = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("piece_workbench"), origin + Vector3.right * 2f, Quaternion.identity);
            // The near bench sits 2 units right of the player; the far one sits 45 units right.
            GameObject farBench = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("piece_workbench"), origin + Vector3.right * 45f, Quaternion.identity);
            yield return W(0.5f);
            try
            {
                // Start is invoked by reflection with a null target, so it is static, and the
                // player is its only argument.
                AccessTools.Method(typeof(HuginFlight), "Start").Invoke(null, new object[] { state.p });
                FlyTo(farBench.transform.position + Vector3.up * 2f, ref state);
                Expect(!HuginFlight.LastOutOfReach, "t1804 raven inside a different workbench is not out of reach", ref state);
                FlyTo(origin + Vector3.forward * 45f + Vector3.up * 2f, ref state);
                bool outside = HuginFlight.LastOutOfReach;
                // The cast throws unless the field holds a float; the value itself is discarded.
                _ = (float)AccessTools.Field(typeof(HuginFlight), "nextReachMsg").GetValue(null);
                // With the field at zero, a second flight to the same outside point must leave it
                // at zero, or the check below fails.
                AccessTools.Field(typeof(HuginFlight), "nextReachMsg").SetValue(null, 0f);
                FlyTo(origin + Vector3.forward * 45f + Vector3.up * 2f, ref state);
                Expect(outside && (float)AccessTools.Field(typeof(HuginFlight), "nextReachMsg").GetValue(null) == 0f, "t1804 remaining outside does not repeat warning", ref state);
            }
            finally
            {
                // Runs even if a check throws, so flight ends and both benches are removed before
                // the next section.
                HuginFlight.Stop(state.p, null);
                ZNetScene.instance.Destroy(nearBench);
                ZNetScene.instance.Destroy(farBench);
                Clear(state.p);
                Rows();
            }

            // Portal 10 units ahead of the origin, gate 6 units to its right.
            GameObject portal = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("portal_wood"), origin + Vector3.forward * 10f, Quaternion.identity);
            GameObject gate = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("PT_GoldlightGate"), origin + Vector3.right * 6f, Quaternion.identity);
            yield return W(0.6f);
            ZDO gateZdo = gate.GetComponent<ZNetView>().GetZDO();
            ZDO portalZdo = portal.GetComponent<ZNetView>().GetZDO();
            GoldlightGate.Inscribe(gateZdo.m_uid, portalZdo.m_uid);
            yield return W(0.4f);
            Expect(GoldlightGate.CheckedDestination(gateZdo, false).Valid, "t1807 live inscription destination accepted", ref state);
            ZNetScene.instance.Destroy(portal);
            yield return W(0.2f);
            // Only 0.2 seconds pass after the portal is destroyed, so both CheckedDestination and
            // LinkOf must already report the link as invalid.
            Expect(!GoldlightGate.CheckedDestination(gateZdo, false).Valid && !GoldlightGate.LinkOf(gateZdo).Valid, "t1807 demolished destination rejected immediately before 30-second refresh", ref state);
            ZNetScene.instance.Destroy(gate);
            Clear(state.p);
            Rows();

            ItemDrop.ItemData wood = GiveRaw(state.p, "Wood");
            wood.m_stack = 10;
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null, 1);
            yield return W(0.5f);
            // Reuses the panel's Canvas or adds one; the old sorting values are saved so the
            // finally block can restore them.
            Canvas panel = gui.m_player.gameObject.GetComponent<Canvas>() ?? gui.m_player.gameObject.AddComponent<Canvas>();
            bool hadOverride = panel.overrideSorting;
            int oldOrder = panel.sortingOrder;
            panel.overrideSorting = true;
            // The panel is raised to 1750, so both overlays must sort above that value to pass.
            panel.sortingOrder = 1750;
            try
            {
                gui.ShowSplitDialog(wood, state.p.GetInventory());
                yield return W(0.3f);
                // Refresh runs after the dialog opens so it sees the dialog it has to layer.
                PassiveTree.UI.InventoryOverlayLayers.Refresh(gui);
                Canvas split = gui.m_splitDialog.GetComponent<Canvas>();
                Expect(split != null && split.overrideSorting && split.sortingOrder > panel.sortingOrder, "t1806 split dialog above raised inventory panel", ref state);
                yield return Shot("round533-split-above-inventory", 0.3f);
                gui.HideSplitDialog();
                // Starts dragging 2 of the 10 wood.
                gui.SetupDragItem(wood, state.p.GetInventory(), 2);
                yield return W(0.3f);
                PassiveTree.UI.InventoryOverlayLayers.Refresh(gui);
                Canvas drag = gui.m_dragGo.GetComponent<Canvas>();
                Expect(drag != null && drag.overrideSorting && drag.sortingOrder > panel.sortingOrder, "t1806 dragged item above raised inventory panel", ref state);
            }
            finally
            {
                // A null item with a null inventory clears the drag before the UI is hidden.
                gui.SetupDragItem(null, null, 1);
                gui.HideSplitDialog();
                gui.Hide();
                panel.overrideSorting = hadOverride;
                panel.sortingOrder = oldOrder;
                Clear(state.p);
                Rows();
            }

            Clear(state.p);
            Rows(new Mod(Stat.ShipRemoveAnywhere, 1f, false));
            // Looked up by name, so this section needs no compile-time reference; if the type is
            // not found, the failure is recorded and the ship checks are skipped.
            Type service = AccessTools.TypeByName("BestAutoSort.Runtime.NearbyResourceService");
            Expect(service != null, "t1716 real BestAutoSort resource service loaded", ref state);
            if (service != null)
            {
                var probe = new ShipProbe();
                probe.method = AccessTools.Method(service, "HasStagedMatsForPiece", new Type[] { typeof(Player), typeof(Piece) });
                probe.shipPiece = ZNetScene.instance.GetPrefab("Karve").GetComponent<Piece>();
                // Kept so the check after staging can confirm the piece still holds this same
                // array.
                Piece.Requirement[] recipe = probe.shipPiece.m_resources;
                Expect(!HasStagedMats(ref state, ref probe), "t1716 ordinary ship still requires construction materials", ref state);
                ItemDrop.ItemData crate = GiveRaw(state.p, "PT_PackedShip_Karve");
                // The custom data value names the ship this crate stands for.
                crate.m_customData["pt.pack.ship"] = "Karve";
                state.p.EquipItem(crate, true);
                yield return W(0.5f);
                Expect(ShipCrate.Packed(state.p, probe.shipPiece) && HasStagedMats(ref state, ref probe), "t1716 packed ship passes actual BestAutoSort staging gate without materials", ref state);
                AccessTools.Method(service, "StageMissingForPiece").Invoke(null, new object[] { state.p, probe.shipPiece, false });
                // Reference equality proves staging did not replace the recipe array, and the
                // length check proves it was not emptied.
                Expect(recipe == probe.shipPiece.m_resources && probe.shipPiece.m_resources.Length != 0, "t1716 original ship recipe untouched by packed-ship compatibility", ref state);
                state.p.UnequipItem(crate, false);
                state.p.GetInventory().RemoveItem(crate);
                // Once the crate is unequipped and removed, the Karve must again need its
                // construction materials.
                Expect(!HasStagedMats(ref state, ref probe), "t1716 removing crate restores ordinary material gate", ref state);
            }

            Clear(state.p);
            Rows();
            // Reports OK when no check failed, otherwise the number of failed checks.
            Line("  round533: " + (state.bad == 0 ? "OK" : state.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
