using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using PassiveTree.Gear;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Two screen rects are the same when each of the four components matches within 1e-6.
        internal static bool SameRect(Rect a, Rect b) =>
            Mathf.Abs(a.x - b.x) < 1e-6f && Mathf.Abs(a.y - b.y) < 1e-6f
            && Mathf.Abs(a.width - b.width) < 1e-6f && Mathf.Abs(a.height - b.height) < 1e-6f;

        // The soak's per-minute set of cycle steps already run, and whether PerfDeep timing is on
        // (from 360 s); SoakStep resets both at the start of every run.
        static HashSet<string> done;
        static bool deepMine;

        // True only on the first call for a key within the current soak minute.
        static bool Once(string key) => done.Add(key);

        // A soak setup or cycle step that threw: reported once per minute for each what.
        static void ErrWorldInit(string what, Exception e)
        {
            if (done == null || done.Add("threw:" + what)) Line($"  ! {what} threw {e.GetType().Name}: {e.Message}");
        }

        // Minutes that count towards the soak trend: with hooks timed, only those before 360 s.
        static bool InTrend(SoakMinute m, int i) => !deepMine || i * 60f < 360f;

        // From SelfTest.MirrorVowCardsToMirrorJewel2.cs (out for good for its other steps): the anvil step MirrorFacetStep yields.
        /// <summary>
        /// Spawns a station two metres ahead of the player, facing back at them, and drives
        /// InventoryGui through its own selection and drag entry points. After each action it
        /// checks that both Vows stay in the bag while ordinary gear still moves in and out. The
        /// items are given before the try, so the finally removes only what was actually granted.
        /// </summary>
        private static IEnumerator VerifyVowAnvil(Player p, Action<bool, string> verify)
        {
            GameObject anvil = UnityEngine.Object.Instantiate(RunicCraft.Anvil.Prefab, p.transform.position + p.transform.forward * 2f, Quaternion.LookRotation(-p.transform.forward));
            yield return W(1.3f);
            Container container = anvil.GetComponent<Container>();
            InventoryGui gui = InventoryGui.instance;
            Inventory bag = p.GetInventory();
            // Container grid cell (0,0) is the drop cell used for every drag onto the station.
            Vector2i slot = new Vector2i(0, 0);
            ItemDrop.ItemData[] vows = new ItemDrop.ItemData[] {
                Give(p, "PT_Jewel_MirrorFacet"),
                Give(p, "PT_Jewel_MirrorPerfection")
            };
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            try
            {
                // Give can return null when the bag is full, and the gui calls below dereference
                // these items, so a miss is reported first.
                verify(vows.All(vow => vow != null) && sword != null, "Anvil test items fit in the bag");
                gui.Show(container, 1);
                yield return W(0.5f);
                verify(RunicCraft.Anvil.Open(container), "Runic Anvil is open for the test");
                foreach (ItemDrop.ItemData vow in vows)
                {
                    // Move on the player grid is a quick transfer; the Vow must neither become the
                    // station's target nor leave the bag.
                    gui.OnSelectedItem(gui.m_playerGrid, vow, vow.m_gridPos, InventoryGrid.Modifier.Move);
                    verify(RunicCraft.Anvil.Target(container) == null && bag.ContainsItem(vow),
                        "Quick transfer refuses " + vow.m_dropPrefab.name);
                    // The Vow is then held as the drag item and dropped on cell (0,0); a refused
                    // drop leaves it still held, which the check expects.
                    gui.SetupDragItem(vow, bag, 1);
                    gui.OnSelectedItem(gui.m_containerGrid, null, slot, InventoryGrid.Modifier.Select);
                    verify(RunicCraft.Anvil.Target(container) == null && bag.ContainsItem(vow) && gui.m_dragItem == vow,
                        "Dragging to the anvil refuses " + vow.m_dropPrefab.name);
                    // Clears the held item so the next Vow, and the sword move after the loop,
                    // start with nothing held.
                    gui.SetupDragItem(null, null, 1);
                }
                // Control case: the sword takes the same quick-transfer path and must land in the
                // station, which shows the refusals above apply to the Vows alone.
                gui.OnSelectedItem(gui.m_playerGrid, sword, sword.m_gridPos, InventoryGrid.Modifier.Move);
                ItemDrop.ItemData target = RunicCraft.Anvil.Target(container);
                verify(target?.m_dropPrefab?.name == "SwordIron", "Ordinary gear can still be put in the anvil");
                // Picks the sword up out of the station and clicks a Vow in the bag with Select,
                // the swap gesture; the sword must stay the target and the Vow must stay in the
                // bag.
                gui.SetupDragItem(target, container.GetInventory(), 1);
                gui.OnSelectedItem(gui.m_playerGrid, vows[0], vows[0].m_gridPos, InventoryGrid.Modifier.Select);
                verify(RunicCraft.Anvil.Target(container) == target && bag.ContainsItem(vows[0]),
                    "Swapping from the anvil cannot insert a Vow");
                gui.SetupDragItem(null, null, 1);
                // With the drag cleared, a Move click on the station cell must empty it, so gear
                // can always be taken back out.
                gui.OnSelectedItem(gui.m_containerGrid, target, slot, InventoryGrid.Modifier.Move);
                verify(RunicCraft.Anvil.Target(container) == null, "Anvil gear can still be taken out");
                // Bypasses the GUI and moves the Facet straight into the container inventory,
                // giving the station a Vow that the refusals above would not let in, so that
                // retrieval can be tested.
                container.GetInventory().MoveItemToThis(bag, vows[0]);
                target = RunicCraft.Anvil.Target(container);
                verify(target?.m_dropPrefab?.name == "PT_Jewel_MirrorFacet", "Legacy Vow in the anvil fixture is present");
                gui.OnSelectedItem(gui.m_containerGrid, target, slot, InventoryGrid.Modifier.Move);
                // Retrieval is checked by prefab name anywhere in the bag, not by the vows[0]
                // reference.
                verify(RunicCraft.Anvil.Target(container) == null
                    && bag.GetAllItems().Any(i => i.m_dropPrefab?.name == "PT_Jewel_MirrorFacet"),
                    "A Vow already in the anvil can be retrieved");
                Line("mirrorVowAnvil: OK, both Vows blocked on entry; legacy Vow can be retrieved");
            }
            finally
            {
                // The finally runs when the iterator completes, throws or is disposed. It drops
                // any held item before hiding the gui, then removes the granted items and destroys
                // the station through ZNetScene so its network object goes too.
                gui.SetupDragItem(null, null, 1);
                gui.Hide();
                foreach (ItemDrop.ItemData vow in vows.Where(vow => vow != null))
                {
                    bag.RemoveItem(vow);
                }
                if (sword != null)
                {
                    bag.RemoveItem(sword);
                }
                ZNetScene.instance.Destroy(anvil);
            }
        }

        // From SelfTest.OldTriage.cs (out for good for its other steps): a step of Triage1104bStep.
        private static IEnumerator T1787Ring(Player p)
        {
            GameObject ringPf = ObjectDB.instance.m_items.FirstOrDefault(g =>
                g != null && g.GetComponent<ItemDrop>() != null
                && State.IsRingItem(g.GetComponent<ItemDrop>().m_itemData));
            if (ringPf == null) { Ac(false, "t1787 no ring item"); yield break; }
            Inventory inv = p.GetInventory();
            var given = inv.AddItem(ringPf.name, 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            State.Assign(p, Slot.Ring0, given); yield return null;
            // The row lookup is preferred because the slot may hold a different instance than the
            // one just added; the added item is the fallback.
            ItemDrop.ItemData ring = EquipRows.At(p, Slot.Ring0) ?? given;
            // Polls in 0.2 s waits for up to about 6 s. The ring may reach the utility cell some
            // frames after the assignment, so one check right away could miss it.
            for (float w = 0f; w < 6f
                && !UtilitySlots.Rings(p).Contains(ring); w += 0.2f) yield return W(0.2f);
            bool inUtility = UtilitySlots.Rings(p).Contains(ring);
            bool real      = inv.GetEquippedItems().Contains(ring);
            // The ring has to sit in its utility cell and be listed among equipped items, while
            // the game's own equipped flag stays false.
            Ac(inUtility && real && !ring.m_equipped,
                $"t1787 {ringPf.name} in its cell {inUtility}, listed as worn {real}, "
              + $"game flag still off {!ring.m_equipped}");
            // a second reader must still count it ONCE - our own
            int counted = GearEvaluatorCount(p, ring);
            Ac(counted == 1, $"t1787 our own gear stats count the ring once: {counted}");
            // The slot is cleared and a short wait follows before the item is taken out of the
            // bag, so that nothing still refers to a removed item.
            State.Clear(p, Slot.Ring0); yield return W(0.2f); inv.RemoveItem(ring);
        }

        // From SelfTest.OldSigils.cs (out for good: SgTips): the boar and hit the sigil steps (SgMechanics, SgRetort) use.
        private static Character SgBoar(Player p, float ahead, float side = 0f, float hp = 10000f) =>
            RaMob("Boar", p.transform.position + Fw(p) * ahead + p.transform.right * side, hp);
        private static HitData SgHit(Player p, Character target, float slash, Skills.SkillType skill = Skills.SkillType.Swords)
        {
            var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = Fw(p), m_skill = skill,
                m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(p);
            return hit;
        }
    }
}
