/*
 * Runs two in-game self-test coroutines and holds a helper that adds worn items. uniqueRepair
 * takes a durable one-handed unique through three repair paths. The first is a rune-carver table,
 * paid from the bag or a nearby anvil's stock. The second is an ordinary workbench, which must
 * refuse the unique but still repair a normal club. The third is the anvil's own window, with the
 * unique in the bag or in the anvil's cell. unseenAnim spawns an Unseen creature and checks that
 * its animation keeps running while it is cloaked and that the prefab's culling mode comes back
 * once it is shown again. Each test brackets its work with ErrStart/ErrStop and ends by printing
 * one summary line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The stages run in a fixed order: table, then workbench, then anvil window, then anvil
        /// cell. Each stage reuses the worn unique `active` and changes its durability before the
        /// next stage's checks. Failures are counted in acBad and reported at the end.
        /// </summary>
        public static IEnumerator uniqueRepair(Player player)
        {
            ErrStart();
            // Reset here so the final line counts only this test's failed checks.
            acBad = 0;
            yield return ToArena(player);
            Clear(player);
            yield return W(0.2f);
            var gui = InventoryGui.instance;
            var bag = player.GetInventory();
            GameObject target = null;
            // Takes the first unique that has a prefab, uses durability and is a one-handed
            // weapon; target stays null when none qualifies.
            foreach (var d in UniqueGear.All)
            {
                var p = ObjectDB.instance.GetItemPrefab(d.Id); var c = p != null ? p.GetComponent<ItemDrop>() : null;
                if (c == null || !c.m_itemData.m_shared.m_useDurability) continue;
                if (c.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) continue;
                target = p; break;
            }
            Ac(target != null, "a durable unique exists: " + target?.name);
            var cost = UniqueRepair.Cost;
            Ac(cost == 5, "default cost 5: " + cost);
            var dust = ObjectDB.instance.GetItemPrefab("PT_AzuriteDust");
            // With a share of 0.4, an item with 200 max durability starts at 80. `full` caches the
            // maximum for every later "restored" comparison.
            var active = GiveWorn(target, 0.4f, ref bag);
            var full = active.GetMaxDurability();
            Ac(UniqueRepair.Worn(active), "the unique is worn");
            // The `?? ""` keeps the Contains check from throwing when the item has no hint.
            var hint = PassiveTree.UI.ItemTooltip.UseHintOf(active) ?? "";
            Ac(hint.Contains(cost.ToString()), "tooltip says where and how much: " + hint);

            var fwd = player.transform.forward;
            // The table stands 1.4 m ahead, facing the player. The anvil stands 3 m behind with
            // its forward pointing toward the player, which the later teleport relies on.
            var table = Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"), player.transform.position + fwd * 1.4f, Quaternion.LookRotation(-fwd));
            var anvilGo = Object.Instantiate(RunicCraft.Anvil.Prefab, player.transform.position - fwd * 3f, Quaternion.LookRotation(fwd));
            yield return W(1.0f);
            var tableStation = table.GetComponent<CraftingStation>();
            var store = anvilGo.GetComponent<Container>();
            var stock = store.GetComponent<RunicCraft.Anvil.Store>();
            // Roof and fire requirements are switched off so the open arena does not block use of
            // the table.
            tableStation.m_craftRequireRoof = false; tableStation.m_craftRequireFire = false;
            tableStation.Interact(player, false, false);
            yield return W(0.5f);

            Ac(RunicCraft.Anvil.AtTable(player), "at the table");
            bag.AddItem(dust, 20);

            // Clear emptied the bag before the 20 dust was added, so a paid repair should take it
            // from 20 to 15 at the default cost.
            var before = RunicCraft.Anvil.InBag("PT_AzuriteDust");
            Ac(gui.CanRepair(active) && gui.HaveRepairableItems(), "table: can repair with dust in the bag");
            gui.RepairOneItem();
            Ac(Mathf.Approximately(active.m_durability, full), "table: restored to full: " + active.m_durability + "/" + full);
            Ac(RunicCraft.Anvil.InBag("PT_AzuriteDust") == before - cost, "table: spent " + cost + " dust from the bag: " + before + " -> " + RunicCraft.Anvil.InBag("PT_AzuriteDust"));

            var after = RunicCraft.Anvil.InBag("PT_AzuriteDust");
            // A second repair on the now-full unique must not charge anything.
            gui.RepairOneItem();
            Ac(RunicCraft.Anvil.InBag("PT_AzuriteDust") == after, "table: a full item spends nothing");

            // Removes all dust; RemoveItem matches by the shared display name. Durability then
            // drops to 30% (60 of 200). LastSaid is cleared so the refusal check can only pass on
            // a freshly set message.
            bag.RemoveItem(ObjectDB.instance.GetItemPrefab("PT_AzuriteDust").GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 9999, -1, true);
            active.m_durability = full * 0.3f;
            UniqueRepair.LastSaid = null;
            Ac(!gui.CanRepair(active), "table: refused without dust");
            // CanRepair is false but HaveRepairableItems stays true, so pressing the button can
            // still show the reason.
            Ac(gui.HaveRepairableItems(), "table: button stays pressable to say why");
            gui.RepairOneItem();
            Ac(Mathf.Approximately(active.m_durability, full * 0.3f), "table: no dust leaves the durability: " + active.m_durability);
            Ac(UniqueRepair.LastSaid != null && UniqueRepair.LastSaid.Contains(cost.ToString()), "table: refusal says how much: " + UniqueRepair.LastSaid);

            // Writes the anvil stock straight into its ZDO as "name=count". With no dust in the
            // bag, the repair must draw on the anvil: 30 becomes 25. The key is reset to empty
            // afterward.
            store.m_nview.GetZDO().Set("pt.anvil.stock.v1", "PT_AzuriteDust=30");
            gui.RepairOneItem();
            Ac(Mathf.Approximately(active.m_durability, full) && stock.Count("PT_AzuriteDust") == 30 - cost, "table: paid from a near anvil: " + stock.Count("PT_AzuriteDust"));
            store.m_nview.GetZDO().Set("pt.anvil.stock.v1", "");
            // The non-unique sword (held in `club`) must be neither repaired nor charged at the
            // table, even with 20 dust in the bag.
            var club = GiveWorn(ObjectDB.instance.GetItemPrefab("SwordIron"), 0.4f, ref bag);
            var before2 = club.m_durability;
            bag.AddItem(dust, 20);
            var b2 = RunicCraft.Anvil.InBag("PT_AzuriteDust");
            Ac(!gui.CanRepair(club), "non-unique at the table: not repairable here, as before");
            gui.RepairOneItem();
            Ac(Mathf.Approximately(club.m_durability, before2) && RunicCraft.Anvil.InBag("PT_AzuriteDust") == b2, "non-unique at the table: untouched, no dust spent");
            bag.RemoveItem(club);
            InventoryGui.instance.Hide();
            yield return W(0.3f);

            // The workbench goes 3 m to the side. Its use distance is widened to 8 m so the player
            // can reach it.
            var bench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), player.transform.position + fwd * 1.4f + player.transform.right * 3f, Quaternion.LookRotation(-fwd));
            var other = GiveWorn(ObjectDB.instance.GetItemPrefab("Club"), 0.4f, ref bag);
            yield return W(0.8f);
            var benchStation = bench.GetComponent<CraftingStation>();
            benchStation.m_craftRequireRoof = false;
            benchStation.m_craftRequireFire = false;
            benchStation.m_useDistance = 8f;
            active.m_durability = full * 0.3f;
            // HintAt is set far negative so the `> 0` check proves the interaction itself set it.
            UniqueRepair.HintAt = -999f;
            benchStation.Interact(player, false, false);
            yield return W(0.5f);
            Ac(player.GetCurrentCraftingStation() == benchStation, "at the workbench");
            Ac(UniqueRepair.HintAt > 0f, "ordinary station says where uniques are repaired: " + UniqueRepair.LastSaid);
            Ac(!gui.CanRepair(active), "workbench: a unique is refused");

            var ob = RunicCraft.Anvil.InBag("PT_AzuriteDust");
            Ac(gui.CanRepair(other), "workbench: a club is repairable");
            // Called twice, so even after the club is repaired, a further press still leaves the
            // unique at 30% with no dust spent.
            gui.RepairOneItem();
            gui.RepairOneItem();
            Ac(Mathf.Approximately(other.m_durability, other.GetMaxDurability()), "workbench: non-unique repaired free");
            Ac(Mathf.Approximately(active.m_durability, full * 0.3f) && RunicCraft.Anvil.InBag("PT_AzuriteDust") == ob, "workbench: the unique untouched, no dust spent");
            InventoryGui.instance.Hide();
            yield return W(0.3f);
            // Clean up the extra club and both stations before the anvil stage.
            bag.RemoveItem(other);
            ZNetScene.instance.Destroy(bench);
            ZNetScene.instance.Destroy(table);

            // The nearest anvil and the Repair button, reached through its own window.
            player.transform.position = anvilGo.transform.position + anvilGo.transform.forward * 1.3f + Vector3.up * 0.1f;
            player.transform.rotation = Quaternion.LookRotation(-anvilGo.transform.forward);
            yield return W(0.5f);
            // Empties the bag of dust and gives the anvil 12. A paid repair should then leave 7 in
            // its stock.
            bag.RemoveItem(dust.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 9999, -1, true);
            store.m_nview.GetZDO().Set("pt.anvil.stock.v1", "PT_AzuriteDust=12");
            store.Interact(player, false, false);
            yield return W(1.0f);
            Ac(RunicCraft.Anvil.Viewing(store), "anvil window open");
            yield return W(0.3f);
            Ac(RunicAnvilWindow.RepairVisible, "anvil: Repair button shown for a worn unique");
            RunicAnvilWindow.OnRepair();
            yield return W(0.4f);
            Ac(Mathf.Approximately(active.m_durability, full) && stock.Count("PT_AzuriteDust") == 12 - cost, "anvil: restored, paid from its stock: " + stock.Count("PT_AzuriteDust") + AgComma + active.m_durability);
            // With the unique back at full, nothing is worn, so the window must hide the button.
            Ac(!RunicAnvilWindow.RepairVisible, "anvil: no button when nothing is worn");
            active.m_durability = full * 0.2f;
            // An empty dictionary is committed and the bag holds no dust. The next press is
            // expected to be refused, yet the button must still show.
            stock.Commit(new Dictionary<string, long>(), stock.Raw);
            yield return W(0.25f);
            UniqueRepair.LastSaid = null;
            Ac(RunicAnvilWindow.RepairVisible, "anvil: button still there without dust");
            RunicAnvilWindow.OnRepair();
            yield return W(0.4f);
            Ac(Mathf.Approximately(active.m_durability, full * 0.2f), "anvil: no dust leaves the durability");
            Ac(UniqueRepair.LastSaid != null && UniqueRepair.LastSaid.Contains(cost.ToString()), "anvil: refusal says how much: " + UniqueRepair.LastSaid);
            // Puts 8 dust in the bag. After repairing the cell item, b3 minus cost should remain
            // (3).
            bag.AddItem(dust, 8);
            var b3 = RunicCraft.Anvil.InBag("PT_AzuriteDust");

            // A unique stored in the cell: found in whichever bag holds it, and restored in place.
            var cell = store.GetInventory();
            // Moves the unique from the bag into the anvil's cell. Target(store) must now find it
            // there.
            bag.RemoveItem(active);
            cell.AddItem(active);
            var t = RunicCraft.Anvil.Target(store);
            Ac(t != null && UniqueGear.Is(t), "anvil: unique in the cell");
            t.m_durability = full * 0.25f;
            yield return W(0.25f);
            RunicAnvilWindow.OnRepair();
            yield return W(0.4f);
            Ac(Mathf.Approximately(RunicCraft.Anvil.Target(store).m_durability, full) && RunicCraft.Anvil.InBag("PT_AzuriteDust") == b3 - cost, "anvil: the cell item restored, bag paid: " + RunicCraft.Anvil.InBag("PT_AzuriteDust"));
            RunicAnvilWindow.OnRepair();
            yield return W(0.3f);
            Ac(RunicCraft.Anvil.InBag("PT_AzuriteDust") == b3 - cost, "anvil: a full item spends nothing");
            InventoryGui.instance.Hide();
            yield return W(0.3f);
            // Returns the unique to the bag if it is still in the cell, before the anvil is
            // destroyed.
            if (RunicCraft.Anvil.Target(store) != null) bag.MoveItemToThis(cell, RunicCraft.Anvil.Target(store));
            ZNetScene.instance.Destroy(anvilGo);
            Clear(player);
            yield return W(0.1f);
            Line("  uniquerepair: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// In a C# iterator, the finally block runs when the body ends, when it exits early through
        /// yield break, or when the enumerator is disposed. This restores the duration setting,
        /// destroys the spawned objects and clears the rows.
        /// </summary>
        public static IEnumerator unseenAnim(Player player)
        {
            ErrStart();
            int bad = 0;
            var spawned = new List<GameObject>();
            // Saves the current duration setting so it can be put back. It is set to 6 only when a
            // config entry backs it.
            var knob = ModifierTuning.UnseenLasts;
            var was = knob.Value;
            try
            {
                Clear(player);
                Rows(Array.Empty<Mod>());
                player.SetGodMode(true);
                yield return ToArena(player);
                EnvMan.instance?.SetForceEnvironment("Clear");
                var fwd = player.transform.forward;
                // The forward vector is flattened and normalised so the spawn point 14 m ahead
                // stays level with the player.
                fwd.y = 0f;
                fwd.Normalize();
                if (knob.Entry != null) knob.Entry.Value = 6f;
                var prefab = ZNetScene.instance.GetPrefab("Greydwarf");
                var proto = prefab.GetComponent<Character>();
                var mob = TgMob(spawned, "Greydwarf", player.transform.position + fwd * 14f, -fwd, RarityMods.Mod.Unseen);
                if (mob == null)
                {
                    // Leaves early when no creature could be spawned; the finally block still
                    // cleans up.
                    Check(false, "t2234: no creature", ref bad);
                    Line("  unseenanim: " + bad + " problem(s)" + "; errors: " + ErrStop());
                    yield break;
                }
                // Copies the prefab's speeds onto the spawned creature.
                mob.m_speed = proto.m_speed;
                mob.m_walkSpeed = proto.m_walkSpeed;
                mob.m_runSpeed = proto.m_runSpeed;
                var ai = mob.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    // Enabling the AI, targeting the player and alerting it makes the creature
                    // move and animate during the sampling.
                    ai.enabled = true;
                    ai.m_targetCreature = player;
                    ai.Alert();
                }
                var anim = mob.GetComponentInChildren<Animator>();
                // Reads the prefab's animator, including inactive children, as the baseline
                // culling mode to compare against after uncloaking.
                var own = prefab.GetComponentInChildren<Animator>(true);
                Line("  the creature's own animator culling: " + (own != null ? own.cullingMode.ToString() : AgNone));
                var start = Time.time;
                while (!RarityMods3.Cloaked.Contains(mob) && Time.time - start < 6f) yield return null;
                Check(RarityMods3.Cloaked.Contains(mob), "t2234: the Unseen creature hid its body", ref bad);

                // Picks the skinned mesh with the most bones while skipping "PT_"-named meshes, so
                // the creature's main body rig is sampled.
                var body = mob.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(r => !r.gameObject.name.StartsWith("PT_"))
                    .OrderByDescending(r => r.bones.Length)
                    .FirstOrDefault();
                var bones = body != null ? body.bones.Where(b => b != null).ToArray() : new Transform[0];
                float turned = 0f;
                var at = mob.transform.position;
                // Snapshots the rest rotations, then keeps the largest angle any bone turns over
                // 20 frames. A bone swinging 12° gives turned = 12, which passes the > 3 check.
                var rest = bones.Select(b => b.localRotation).ToArray();
                for (int frame = 0; frame < 20; frame++)
                {
                    yield return null;
                    for (int i = 0; i < bones.Length; i++)
                        turned = Mathf.Max(turned, Quaternion.Angle(rest[i], bones[i].localRotation));
                }
                // Walked distance appears only in the message; the pass condition depends on the
                // bone turn.
                var walked = Vector3.Distance(at, mob.transform.position);
                Check(anim != null && anim.cullingMode == AnimatorCullingMode.AlwaysAnimate, "t2234: while hidden its animator runs always: " + (anim != null ? anim.cullingMode.ToString() : AgNone), ref bad);
                Check(turned > 3f, string.Format("t2234: its bones move while hidden - the largest bone turn over 20 frames {0:0.0} deg ({1} bones), walked {2:0.0} m (expected more than 3)", turned, bones.Length, walked), ref bad);
                // Captures a camera shot from 2.5 m to the player's side, aimed at the hidden
                // creature.
                yield return MkCamAt(player.GetEyePoint() + Vector3.Cross(Vector3.up, fwd) * 2.5f, mob.GetCenterPoint(), "unseenanim-hidden", 0.1f);

                start = Time.time;
                while (RarityMods3.Cloaked.Contains(mob) && Time.time - start < 9f) yield return null;
                yield return W(0.6f);
                Check(!RarityMods3.Cloaked.Contains(mob) && anim != null && own != null && anim.cullingMode == own.cullingMode, "t2234: shown again, its own culling back: " + (anim != null ? anim.cullingMode.ToString() : AgNone), ref bad);
            }
            finally
            {
                // Restores the saved duration only when a config entry exists, the same condition
                // used when it was changed.
                if (knob.Entry != null) knob.Entry.Value = was;
                foreach (var go in spawned)
                {
                    if (go == null) continue;
                    var nview = go.GetComponent<ZNetView>();
                    // Only objects that still have a valid network view are destroyed through the
                    // scene.
                    if (nview != null && nview.IsValid()) ZNetScene.instance.Destroy(go);
                }
                Rows(Array.Empty<Mod>());
                Clear(player);
            }
            Line("  unseenanim: " + (bad == 0 ? "OK" : bad + " problem(s)") + "; errors: " + ErrStop());
        }

        /// <summary>Puts one of the prefab's item into the bag, worn down to <paramref name="share"/> of its
        /// durability; null when it could not be added.</summary>
        private static ItemDrop.ItemData GiveWorn(GameObject prefab, float share, ref Inventory bag)
        {
            // AddItem by name returns null when the item cannot be added, and that null is passed
            // to the caller. The worn durability is set as a share of the item's maximum.
            if (prefab == null) return null;
            var it = bag.AddItem(prefab.name, 1);
            if (it != null) it.m_durability = it.GetMaxDurability() * share;
            return it;
        }
    }
}
