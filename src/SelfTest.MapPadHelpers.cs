/*
 * Drives the restart stages and the gamepad checks for the hall-map drafting book. MapRestart runs
 * one stage per process. Each stage reads the dictionary the stage before it wrote with RsWrite
 * and compares the reopened session's version, cells, map encoding and bag against it. It then
 * records fresh values and ends either through QuitSaved or through Kill, so rs1 to rs5 must run
 * in that order. MapPad steers the book with PadSim presses: Press waits frames, ToGroup cycles
 * the inventory panes, PadPick sets the bag grid's cursor by reflection, and PadTo walks the
 * book's private selection with the D-pad. ClickCell sends a pointer click to one cell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// True when the active UI group's transform is the crafting panel, where the book is
        /// shown. The bounds test covers a negative ActiveGroup or one past the end of m_uiGroups.
        /// </summary>
        static bool CraftGroup()
        {
            var gui = InventoryGui.instance;
            int g = gui.ActiveGroup;
            return g >= 0 && g < gui.m_uiGroups.Length && gui.m_uiGroups[g].transform == gui.m_crafting;
        }

        /// <summary>
        /// Presses right tab until the crafting group is active, or left tab until group 1, the bag
        /// grid, is active. It stops after 8 presses without failing, which leaves the caller's
        /// checks to catch a pane that was never reached.
        /// </summary>
        static IEnumerator ToGroup(bool craft)
        {
            var gui = InventoryGui.instance;
            for (int i = 0; i < 8 && (craft ? !CraftGroup() : gui.ActiveGroup != 1); i++)
                yield return Press(craft ? "JoyTabRight" : "JoyTabLeft");
        }

        static IEnumerator PadPick(ItemDrop.ItemData it)
        {
            // To the bag grid with the triggers, then the grid's cursor set on the item.
            var gui = InventoryGui.instance;
            yield return ToGroup(false);
            // The grid's private m_selected is set by reflection to the item's grid position, so
            // the next A press acts on that item.
            AccessTools.Field(typeof(InventoryGrid), "m_selected").SetValue(gui.m_playerGrid, it.m_gridPos);
        }
    }
}
