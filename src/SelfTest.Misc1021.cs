/*
 * Runs a staged self-test coroutine against the player's food cells and a strike sound. The stages
 * run in order: no belt in the utility slot, the same cells in the open inventory window, a worn
 * belt, a belt still referenced after leaving the inventory, and finally the sound's volume. Each
 * stage yields between steps and reports through the local Check. Check counts failures in bad,
 * and the closing lines print that count with the ErrStop result. Each stage relies on the one
 * before it having unequipped, hidden the window or cleared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator Misc1021Step(Player p)
    {
        ErrStart();
        int bad = 0;
        // Logs every label with OK or PROBLEM and bumps bad on failure, so one failed stage does
        // not stop later stages.
        void Check(bool ok, string label)
        {
            if (!ok)
            {
                bad++;
            }
            Line(ok ? "  " + label + ": OK" : "  " + label + ": PROBLEM");
        }

        Clear(p);
        Rows(Array.Empty<Mod>());
        yield return W(ArenaBumpsMax);

        // Empties the utility slot so the first stage runs without any belt worn.
        if (p.m_utilityItem != null)
        {
            p.UnequipItem(p.m_utilityItem, false);
        }
        yield return W(ArenaBumpsMax);

        ItemDrop.ItemData meat = Give(p, "CookedMeat");
        // put is false both when Give returns null and when Assign refuses; the check below
        // expects false either way.
        bool put = meat != null && State.Assign(p, Slot.Food0, meat);
        yield return W(ArenaBumpsMax);

        Check(State.FoodCount(p) == 0 && !State.Enabled(p, Slot.Food0) && !State.Enabled(p, Slot.Food1) && !State.Enabled(p, Slot.Food2) && !put && EquipRows.At(p, Slot.Food0) == null,
            string.Format("t1496 no belt: food cells {0}, open {1}/{2}/{3}, meat put {4}, cell {5} (expected 0, False x3, False, empty)",
                State.FoodCount(p), State.Enabled(p, Slot.Food0), State.Enabled(p, Slot.Food1), State.Enabled(p, Slot.Food2), put, EquipRows.At(p, Slot.Food0)?.m_shared.m_name ?? "empty"));
        // The window is opened before Module.CurrentSheet is read; a null sheet is counted as a
        // problem.
        InventoryGui.instance.Show(null, 1);
        yield return W(ArenaFlat);

        Sheet sheet = Module.CurrentSheet;
        if (sheet == null)
        {
            Check(false, "t1496 no equipment window");
        }
        else
        {
            // Per the label, the tuple holds padlock, hotkey caption, silhouette and dimmed, in
            // that order.
            var look = sheet.TestLook(Slot.Food0);
            Check(look.Item1 && !look.Item2 && !look.Item3 && look.Item4,
                string.Format("t1496 no belt, food cell 1 in the window: padlock {0}, hotkey caption {1}, silhouette {2}, dimmed {3} (expected True, False, False, True)",
                    look.Item1, look.Item2, look.Item3, look.Item4));
            ItemDrop.ItemData dragged = Give(p, "CookedMeat");
            // A drag is set up so TestDrop has an item to drop, and it is cleared afterwards so no
            // drag survives Hide.
            InventoryGui.instance.SetupDragItem(dragged, p.GetInventory(), 1);
            sheet.TestDrop(Slot.Food0);
            yield return W(ArenaBumpsMax);

            Check(EquipRows.At(p, Slot.Food0) == null, "t1496 no belt, meat dropped onto food cell 1: cell " + (EquipRows.At(p, Slot.Food0)?.m_shared.m_name ?? "empty") + " (expected empty)");
            InventoryGui.instance.SetupDragItem(null, null, 1);
        }
        InventoryGui.instance.Hide();
        yield return W(ArenaBumpsMax);

        {
            ItemDrop.ItemData belt = Give(p, "PT_BeltBlackForest");
            if (belt != null)
            {
                p.EquipItem(belt, true);
            }
            yield return W(0.5f);

            int cells = State.FoodCount(p);
            // Takes the first inventory item with a food value above zero, which may be meat given
            // earlier rather than the belt stage's own item.
            ItemDrop.ItemData food = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_food > 0f);
            bool putWorn = food != null && State.Assign(p, Slot.Food0, food);
            yield return W(ArenaBumpsMax);

            // Food2 must be open exactly when cells is 3 or more: a belt giving 2 cells must leave
            // Food2 shut, one giving 3 must open it.
            Check((cells >= 1 && State.Enabled(p, Slot.Food0) && State.Enabled(p, Slot.Food2) == cells >= 3) & putWorn,
                string.Format("t1496 belt worn {0}: food cells {1}, cell 1 open {2}, meat put {3} (expected >=1, True, True)",
                    belt != null && p.IsItemEquiped(belt), cells, State.Enabled(p, Slot.Food0), putWorn));
            InventoryGui.instance.Show(null, 1);
            yield return W(ArenaFlat);

            // The sheet is read again because the window was reopened; a null sheet here is
            // skipped, not counted.
            sheet = Module.CurrentSheet;
            if (sheet != null)
            {
                var look = sheet.TestLook(Slot.Food0);
                Check(!look.Item1 && look.Item2, string.Format("t1496 belt worn, food cell 1 in the window: padlock {0}, hotkey caption {1} (expected False, True)", look.Item1, look.Item2));
            }
            InventoryGui.instance.Hide();
            yield return W(ArenaBumpsMax);

            if (belt != null)
            {
                // Removing the belt while keeping it in m_utilityItem leaves a reference to an
                // item the inventory no longer holds; the check expects no cells.
                p.GetInventory().RemoveItem(belt);
                p.m_utilityItem = belt;
                yield return W(0.2f);

                Check(State.FoodCount(p) == 0 && !State.Enabled(p, Slot.Food0),
                    string.Format("t1496 belt gone from the inventory but still referenced: food cells {0}, cell 1 open {1} (expected 0, False)", State.FoodCount(p), State.Enabled(p, Slot.Food0)));
                // Drops the reference so the stale belt does not carry into Clear and later
                // stages.
                p.m_utilityItem = null;
            }
            Clear(p);
        }

        {
            // -1 marks LastVolume unset, so the check passes only if ShowForTest writes a fresh
            // value.
            Smite.LastVolume = -1f;
            Vector3 at = p.transform.position + p.transform.forward * 4f;
            Smite.ShowForTest(at);
            yield return W(0.5f);

            // Reset again so the checked value comes from this second call.
            Smite.LastVolume = -1f;
            Smite.ShowForTest(at);
            // Two null yields let two frames pass before the sounds are searched.
            yield return null;
            yield return null;

            // Only ZSFX objects within 3 units of the strike point are kept; the point itself lies
            // 4 units ahead of the player.
            List<ZSFX> sounds = UnityEngine.Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None).Where(z => Vector3.Distance(z.transform.position, at) < 3f).ToList();
            string seen = string.Join(AgComma, sounds.Select(z =>
            {
                AudioSource source = z.GetComponent<AudioSource>();
                float vol = Traverse.Create(z).Field("m_vol").GetValue<float>();
                return z.name + " mod " + z.GetVolumeModifier().ToString("0.00") + " vol " + (source ? source.volume : -1f).ToString("0.000") + "/" + vol.ToString("0.000");
            }));
            // An empty list fails, so a strike that spawned no sound cannot pass.
            bool allAtKnob = sounds.Count > 0 && sounds.All(z => Mathf.Abs(z.GetVolumeModifier() - 0.8f) < 0.001f);
            Check(allAtKnob && Mathf.Abs(Smite.LastVolume - 0.8f) < 0.001f && Mathf.Abs(Tunables.Of("smite.volume") - 0.8f) < 0.001f,
                string.Format("t1499 smite sound: knob {0:0.00}, sounds [{1}] (expected every modifier 0.80)", Tunables.Of("smite.volume"), seen));
        }

        // Prints the overall result, either OK or the number of failed checks.
        Line("  misc1021: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
