using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gear
{
    /// <summary>
    /// The five utility cells (wisp, wishbone, utility, tome, earring) and the six
    /// ring slots. While the module is active, what they hold gives its equip
    /// effects to the local player.
    /// </summary>
    internal static class UtilitySlots
    {
        private static Inventory primedFor;
        internal static bool Reequipping;

        private static readonly Slot[] cells = new[]
        {
            Slot.UtilityWisp, Slot.UtilityWishbone, Slot.Utility, Slot.Tome, Slot.Earring,
        };

        /// <summary>
        /// What each cell held at the last <see cref="Tick"/>; a reference comparison
        /// picks out the changes.
        /// </summary>
        private static readonly ItemDrop.ItemData[] seen = new ItemDrop.ItemData[5];

        private static readonly MethodInfo update =
            AccessTools.Method(typeof(Humanoid), "UpdateEquipmentStatusEffects");

        /// <summary>
        /// The worn items that count: the local player's, in its cells, accepted
        /// there and not pending.
        /// </summary>
        public static IEnumerable<ItemDrop.ItemData> Worn(Player p)
        {
            if (!Active(p)) yield break;

            foreach (Slot slot in cells)
            {
                ItemDrop.ItemData item = Cells.At(p, slot);
                if (item == null || !State.Accepts(slot, item)) continue;
                if (State.Pending.Contains(item)) continue;

                yield return item;
            }
        }

        /// <summary>
        /// The ring in a slot when it is a ring item, the slot is enabled and the
        /// ring is not pending; null otherwise.
        /// </summary>
        private static ItemDrop.ItemData EffectiveRing(Player p, Slot slot)
        {
            ItemDrop.ItemData item = Cells.At(p, slot);
            if (item == null || !State.IsRingItem(item) || !State.Enabled(p, slot)
                || State.Pending.Contains(item)) return null;
            return item;
        }

        /// <remarks>
        /// Only while <see cref="Active"/>.
        /// </remarks>
        public static IEnumerable<ItemDrop.ItemData> Rings(Player p)
        {
            if (!Active(p)) yield break;

            foreach (Slot slot in rings)
            {
                ItemDrop.ItemData item = EffectiveRing(p, slot);
                if (item != null) yield return item;
            }
        }

        /// <summary>
        /// The ring slots are the six Slot values from 48 to 53. This count must match the sizes of
        /// seenRings and seenRingData.
        /// </summary>
        private static readonly Slot[] rings = Enumerable.Range(48, 6).Select(i => (Slot)i).ToArray();
        private static readonly ItemDrop.ItemData[] seenRings = new ItemDrop.ItemData[6];

        /// <summary>
        /// The ring items' customData keys: a change under one of them refreshes the
        /// effects the same way a replaced ring does.
        /// </summary>
        private static readonly string[] ringKeys =
        {
            "pt.gear", "pt.implicit", "pt.loot", "PathOfSelnotix.ItemAffixes.v1",
            "pt.sigils",
        };
        /// <summary>
        /// The table is indexed [ring slot, key]. It holds the last value seen under each key for
        /// each ring slot.
        /// </summary>
        private static readonly string[,] seenRingData = new string[6, ringKeys.Length];

        /// <summary>
        /// Only for the local player, with the module on and its cells in this inventory.
        /// </summary>
        private static bool Active(Humanoid h) =>
            Module.On && h && h == Player.m_localPlayer && Cells.Owns(h.GetInventory());

        /// <summary>Whether rings equipped by this player go to the ring slots.</summary>
        internal static bool Routes(Player p) => Active(p);

        /// <summary>
        /// A pending ring is confirmed; a ring already in a ring slot is taken out;
        /// any other goes into the first free enabled ring slot.
        /// </summary>
        internal static bool PutRing(Player p, ItemDrop.ItemData item)
        {
            // Confirming a pending ring keeps it in its slot. The revision bump, the effect
            // refresh and the stats recompute all happen here, because Tick sees no reference
            // change for it.
            if (State.Pending.Remove(item))
            {
                State.Revision++;
                Refresh(p);
                Progress.Current?.RecomputeStats();
                return true;
            }

            // A ring already in a ring slot is taken out. Equipping it again acts as a toggle.
            foreach (Slot slot in rings)
            if (ReferenceEquals(Cells.At(p, slot), item))
            {
                bool moved = Cells.MoveOut(p, slot);
                if (moved) State.Revision++;
                Tick(p);
                return moved;
            }

            // Free means enabled and empty. The slots are tried in order from 48 to 53. With none
            // free the call returns false and nothing moves.
            foreach (Slot slot in rings)
            if (State.Enabled(p, slot) && Cells.At(p, slot) == null)
            {
                if (!Cells.MoveIn(p, slot, item)) return false;
                State.Revision++;
                Tick(p);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Has the game recompute the player's equipment status effects.
        /// </summary>
        public static void Refresh(Player p)
        {
            // The game method is called only when the player has a network view with a ZDO. If the
            // method is not found, `update` is null and nothing is called.
            if (p && p.m_nview && p.m_nview.GetZDO() != null) update?.Invoke(p, null);
        }

        /// <summary>
        /// Follows what the cells and ring slots hold and refreshes the effects and
        /// stats when it changes.
        /// </summary>
        public static void Tick(Player p)
        {
            if (!Active(p)) return;

            // A ring item worn as the utility item is taken off and goes to the ring
            // slots, unless it is already in one.
            ItemDrop.ItemData carried = p.m_utilityItem;
            // Ring items may not count as the utility item. They are unequipped first, then put
            // into a ring slot unless one already holds them.
            if (carried != null && State.IsRingItem(carried))
            {
                p.UnequipItem(carried, false);
                bool ring = false;
                foreach (Slot slot in rings) ring |= ReferenceEquals(Cells.At(p, slot), carried);
                if (!ring) PutRing(p, carried);
            }

            // The utility item goes back into its own cell only when that cell is empty. Otherwise
            // it stays worn as the game's utility item.
            Slot? last = State.UtilitySlotFor(carried);
            if (last != null && Cells.At(p, last.Value) == null)
            {
                p.UnequipItem(carried, false);
                Put(p, last.Value, carried);
            }

            bool changed = false;
            bool opened = false;

            // Only an item arriving in an inventory already seen last time opens the row.
            bool primed = ReferenceEquals(primedFor, p.GetInventory());

            for (int i = 0; i < cells.Length; i++)
            {
                ItemDrop.ItemData now = Cells.At(p, cells[i]);
                // The comparison is by reference, so a different but equal item still counts as a
                // change.
                if (ReferenceEquals(now, seen[i])) continue;

                if (now != null && primed) opened = true;
                seen[i] = now;
                changed = true;
            }

            // This is set after the loop, so the current Tick still compared against the previous
            // inventory.
            primedFor = p.GetInventory();

            // A pending item no longer in any cell or ring slot is gone.
            if (State.Pending.Count > 0)
                State.Pending.RemoveWhere(it => it == null
                    || !cells.Concat(rings).Any(sl => ReferenceEquals(Cells.At(p, sl), it)));

            // A ring slot whose effective ring or whose ring's customData changed
            // needs the stats and effects recomputed.
            bool dirtied = false;
            for (int i = 0; i < rings.Length; i++)
            {
                ItemDrop.ItemData now = EffectiveRing(p, rings[i]);
                if (!ReferenceEquals(now, seenRings[i]))
                {
                    seenRings[i] = now;
                    dirtied = true;
                }
                // customData is compared per key. Missing data and an absent ring both read as
                // null, so swapping one for the other only counts once.
                for (int k = 0; k < ringKeys.Length; k++)
                {
                    string value = null;
                    now?.m_customData?.TryGetValue(ringKeys[k], out value);
                    // This is string equality, so a rewrite with the same value does not dirty the
                    // slot.
                    if (value == seenRingData[i, k]) continue;
                    seenRingData[i, k] = value;
                    dirtied = true;
                }
            }
            if (dirtied)
            {
                changed = true;
                Progress.Current?.RecomputeStats();
                PassiveTree.Effects.Refresh(p);
                UI.TreeWindow.Instance?.Refresh();
            }

            if (opened && !Module.UtilityRowOpen)
            {
                Module.UtilityRowOpen = true;
                Module.Log("Utility row opened: an item went into its cell");
            }

            // The game's effects are rebuilt only once per Tick, after every check has run.
            if (changed) Refresh(p);
        }

        /// <summary>
        /// Puts a utility item into its cell: through <see cref="Cells"/> when the
        /// cells are external, otherwise at the cell's place in the inventory, moving
        /// whatever sits there to a free cell.
        /// </summary>
        internal static void Put(Player p, Slot slot, ItemDrop.ItemData item)
        {
            Inventory inv = p.GetInventory();
            // With external cells, the revision goes up only when MoveIn succeeds.
            if (Cells.External) { if (Cells.MoveIn(p, slot, item)) State.Revision++; return; }

            Vector2i parked = EquipRows.Pos(inv, slot);
            ItemDrop.ItemData there = inv.GetItemAt(parked.x, parked.y);

            // An item sitting in the cell's place is moved to a free cell first. If there is no
            // free cell, the method returns without changing anything.
            if (there != null && !ReferenceEquals(there, item))
            {
                Vector2i free = EquipRows.FreeCell(inv);
                if (free.x < 0) return;
                there.m_gridPos = free;
            }

            item.m_gridPos = parked;
            // The layout changed only through m_gridPos, so the inventory is told about it
            // explicitly.
            inv.Changed(false, false);
            State.Revision++;
        }

        /// <summary>
        /// Marks the game's pass that equips the inventory's items again.
        /// </summary>
        [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
        private static class LoadWear
        {
            /// <summary>
            /// The Finalizer clears the flag even when the game's method throws, so it never stays
            /// set.
            /// </summary>
            private static void Prefix() => Reequipping = true;
            private static void Finalizer() => Reequipping = false;
        }

        /// <summary>
        /// While <see cref="Active"/>, equipping a ring or utility item puts it into
        /// its slot instead; equipping the one already there takes it out.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class Equip
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Active(__instance)) return true;

                // While the game re-equips the inventory, an item already in a ring
                // slot or in its cell is left where it is.
                if (Reequipping)
                {
                    if (State.IsRingItem(item)
                        || State.UtilitySlotFor(item) != null)
                    {
                        Player rwp = (Player)__instance;
                        foreach (Slot ring in rings)
                        if (ReferenceEquals(Cells.At(rwp, ring), item))
                        {
                            item.m_equipped = false;
                            __result = true;
                            return false;
                        }
                        Slot? utility = State.UtilitySlotFor(item);
                        if (utility != null && ReferenceEquals(Cells.At(rwp, utility.Value), item))
                        {
                            item.m_equipped = false;
                            __result = true;
                            return false;
                        }
                    }
                }

                // A ring item in the inventory goes to the ring slots.
                if (State.IsRingItem(item))
                {
                    Player wp = (Player)__instance;
                    // Items outside the player's inventory fall through to the game's own equip.
                    if (!wp.GetInventory().ContainsItem(item)) return true;
                    __result = PutRing(wp, item);
                    return false;
                }

                Slot? slot = State.UtilitySlotFor(item);
                if (slot == null) return true;

                Player p = (Player)__instance;
                if (!p.GetInventory().ContainsItem(item)) return true;

                // The Remove runs only when the item is already in its cell, because of the &&
                // short-circuit. It confirms a pending item there, and the following branch
                // handles a non-pending item as a toggle.
                if (ReferenceEquals(Cells.At(p, slot.Value), item)
                    && State.Pending.Remove(item))
                {
                    State.Revision++;
                    Refresh(p);
                }
                else if (ReferenceEquals(Cells.At(p, slot.Value), item))
                {
                    // Wearing the item that is already in the cell takes it off again.
                    if (Cells.MoveOut(p, slot.Value)) State.Revision++;
                }
                else
                {
                    Put(p, slot.Value, item);
                }
                // Tick runs on every handled path so the seen state and the effects catch up right
                // away.
                Tick(p);
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// Adds the equip status effects of the worn cells and rings to the game's
        /// set, right after the game creates it.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
        private static class Effects
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = instructions.ToList();

                MethodInfo add = AccessTools.Method(typeof(Effects), nameof(Add));
                ConstructorInfo newSet = AccessTools.Constructor(typeof(HashSet<StatusEffect>));

                // Finds the first `new HashSet<StatusEffect>` whose result goes straight into a
                // local, and injects `Add(this, set)` right after that store. The game then fills
                // the same set it goes on to apply.
                for (int i = 0; i + 1 < code.Count; i++)
                if (code[i].opcode == OpCodes.Newobj
                    && Equals(code[i].operand, newSet)
                    && code[i + 1].IsStloc())
                {
                    CodeInstruction load = StlocToLdloc(code[i + 1]);
                    // A store form other than stloc.0–3, stloc.s or stloc gives no load, so
                    // nothing is injected.
                    if (load == null) break;

                    code.InsertRange(i + 2, new[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        load,
                        new CodeInstruction(OpCodes.Call, add),
                    });
                    // Returns after the first match, so the hook runs once per call. When no match
                    // is found, the method is left unchanged and only logged.
                    return code;
                }

                Module.Log("Utility cells: the game's equipment effects could not be extended; utility cells give no effects");
                return code;
            }

            private static CodeInstruction StlocToLdloc(CodeInstruction st)
            {
                if (st.opcode == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
                if (st.opcode == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
                if (st.opcode == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
                if (st.opcode == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
                // Ldloc takes the same local operand, so both short and long stores map to it.
                if (st.opcode == OpCodes.Stloc_S || st.opcode == OpCodes.Stloc)
                    return new CodeInstruction(OpCodes.Ldloc, st.operand);
                return null;
            }

            private static void Add(Humanoid h, HashSet<StatusEffect> set)
            {
                if (!Active(h)) return;

                Player p = (Player)h;

                foreach (Slot slot in cells)
                {
                    ItemDrop.ItemData item = Cells.At(p, slot);
                    StatusEffect effect = item?.m_shared.m_equipStatusEffect;
                    // Pending items and items the cell does not accept give no effect. Both
                    // filters must stay in line with Worn.
                    if (effect && State.Accepts(slot, item) && !State.Pending.Contains(item)) set.Add(effect);
                }

                foreach (ItemDrop.ItemData item in Rings(p))
                {
                    StatusEffect effect = item.m_shared.m_equipStatusEffect;
                    if (effect) set.Add(effect);
                }
            }

        }
    }
}
