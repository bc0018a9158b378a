using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree.Gear
{
    /// <summary>
    /// Equipment slots, cells and item looks for the player.
    /// </summary>
    internal static class State
    {
        static readonly HashSet<string> seen = new(StringComparer.Ordinal);

        // Items queued by WearLater, waiting for their equip action to finish.
        internal static readonly HashSet<ItemDrop.ItemData> Pending = new();
        // Items being taken off, so that they are not worn again on the way out.
        internal static readonly HashSet<ItemDrop.ItemData> TakingOff = new();
        static readonly MethodInfo queueEquip =
            AccessTools.Method(typeof(Player), "QueueEquipAction");
        private const string Prefix = "selnotix.equipment.v1.";
        private const string SeenKey = Prefix + "dismantled";
        public const string LookKey = Prefix + "look";
        public const string HiddenKey = "hidden";
        public const string Coins = "Coins";
        public const Slot LastSlot = Slot.BoltMagazine;
        public const int BaseRingCells = 2;
        public const int MaxRingCells = 6;
        public const string RingKey = "selnotix.ring";
        public const int BaseArrowCells = 1;
        private static Player owner;
        private static HashSet<string> doorKeys;
        internal static ItemDrop.ItemData LastSwapped;

        /// <summary>Bumped on every change, so that GUIs can refresh.</summary>
        public static int Revision { get; internal set; }

        /// <summary>An item's prefab name.</summary>
        public static string Prefab(ItemDrop.ItemData item) => EquipmentApi.Prefab(item);

        /// <summary>Clears the in-memory part only; the saved skins return with the character.</summary>
        public static void Forget()
        {
            if (owner == null && seen.Count == 0) return;
            owner = null; seen.Clear(); ++Revision;
        }

        /// <summary>Reloads the unlocked skins when the character changes, and redraws its model.</summary>
        public static void Observe(Player player)
        {
            // Custom data is not yet filled while the character loads, so a reload here would find
            // no skins.
            if (player.m_isLoading) return;
            // Read before owner is replaced, so that the model is redrawn only for a new
            // character.
            var changed = owner != player;
            if (owner != player)
            {
                owner = player;
                seen.Clear();
                if (player.m_customData.TryGetValue(SeenKey, out var saved))
                    foreach (var skin in saved.Split('\n'))
                        if (skin.Length > 0) seen.Add(skin);
                ++Revision;
            }
            // The model is redrawn because the looks worn depend on the skins just loaded.
            if (changed && player.m_visEquipment) player.SetupVisEquipment(player.m_visEquipment, false);
        }

        /// <summary>
        /// One skin per prefab and icon variant, e.g. "ArmorIronChest:0" and "ArmorIronChest:1" are
        /// two skins.
        /// </summary>
        static string SkinId(ItemDrop.ItemData item) => Prefab(item) + ":" + item.m_variant;

        /// <summary>True when a skin's item has been broken down, so that the look may be worn.</summary>
        public static bool Unlocked(ItemDrop.ItemData item) => item != null && seen.Contains(SkinId(item));

        /// <summary>True when the skin turned up, i.e. its style had not been seen.</summary>
        public static bool Dismantled(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item is null || Prefab(item).Length == 0) return false;
            Observe(player);
            // A skin already known changes nothing and is not saved again.
            if (!seen.Add(SkinId(item))) return false;
            // Saved sorted and joined by newlines, so the same set always writes the same text;
            // Observe splits on newlines and skips empty parts.
            player.m_customData[SeenKey] = string.Join("\n", seen.OrderBy(x => x));
            ++Revision;
            return true;
        }

        /// <summary>Armour, belt, trinket and quiver can be hidden; the hands cannot.</summary>
        public static bool CanHide(Slot slot) =>
            slot != Slot.RightHand && slot != Slot.LeftHand && CanSkinSlot(slot);

        /// <summary>
        /// Relies on every armour slot and both hands being declared no later than LeftHand in
        /// Slot.
        /// </summary>
        static bool CanSkinSlot(Slot slot) => slot <= Slot.LeftHand || slot == Slot.Belt || slot == Slot.Trinket || slot == Slot.Quiver;
        /// <summary>
        /// A marker object compared by reference; it is never a real item and its SkinId is not
        /// used to tell it apart.
        /// </summary>
        public static readonly ItemDrop.ItemData Hidden = new();
        static string Key(Slot slot) => Prefix + "binding." + slot;
        internal static bool IsFood(Slot slot) => slot >= Slot.Food0 && slot <= Slot.Food2;
        internal static bool IsArrow(Slot slot) => slot >= Slot.Arrow0 && slot <= Slot.Arrow2;
        internal static bool IsTool(Slot slot) => slot >= Slot.Tool0 && slot <= Slot.Tool7;
        internal static bool IsWallet(Slot slot) => slot >= Slot.Wallet0 && slot <= Slot.Wallet7;
        internal static bool IsPotion(Slot slot) => slot >= Slot.Potion0 && slot <= Slot.Potion2;
        /// <summary>A potion, as opposed to food — a consumable with no food value and a status effect.</summary>
        internal static bool IsPotionItem(ItemDrop.ItemData item) => item?.m_shared != null &&
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
            item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f &&
            item.m_shared.m_consumeStatusEffect != null;
        internal static bool IsKey(Slot slot) => slot >= Slot.Key0 && slot <= Slot.Key7;
        internal static bool IsUtility(Slot slot) =>
            slot == Slot.Utility || slot == Slot.UtilityWisp || slot == Slot.UtilityWishbone
            || MagicSlots.IsCell(slot);
        internal static bool IsStorage(Slot slot) => IsFood(slot) || IsArrow(slot) || IsTool(slot)
            || IsPotion(slot) || IsKey(slot) || IsUtility(slot) || IsRing(slot) || IsSiege(slot) || IsWallet(slot);

        /// <summary>The class's weapon and its ammunition, which belong to the character and not to a hand slot.</summary>
        internal static bool IsSiege(Slot slot) => slot == Slot.SiegeCrossbow || slot == Slot.BoltMagazine;
        internal static bool IsRing(Slot slot) => slot >= Slot.Ring0 && slot <= Slot.Ring9;
        /// <summary>Two ring cells to start with, more from the equipment slot stat, up to the maximum.</summary>
        public static int RingCount(Player p)
        {
            var set = Progress.Current?.Stats;
            // The stat may be fractional, so it is rounded; e.g. 2.6 extra gives 3, and 2 + 3 = 5
            // ring cells.
            var extra = set != null ? Mathf.RoundToInt(set.Get(Stat.EquipmentSlots,
                Subjects.Of(Subject.Ring).Slotted())) : 0;
            // Clamped so a negative stat never drops below the two base cells, and a large one
            // never passes six.
            return Mathf.Clamp(BaseRingCells + extra, BaseRingCells, MaxRingCells);
        }
        /// <summary>A tree ring, a ring known to Rings, or a utility or trinket flagged as a ring.</summary>
        public static bool IsRingItem(ItemDrop.ItemData item) =>
            item?.m_shared != null && (Prefab(item).StartsWith("PT_Ring", StringComparison.Ordinal)
                || Rings.Is(item) || item.m_customData != null &&
                   item.m_customData.TryGetValue(RingKey, out var flag) && flag == "1" &&
                   (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket));

        /// <summary>What a slot shows: the worn item, or else the item in its cell if the slot accepts it.</summary>
        public static ItemDrop.ItemData Shown(Player p, Slot slot)
        {
            var item = Item(p, slot);
            // Storage cells and the hands never fall back to a cell's item: storage already reads
            // its cell, and the hands are vanilla's.
            if (item is not null || IsStorage(slot) || slot is Slot.RightHand or Slot.LeftHand) return item;
            var cell = Cells.At(p, slot);
            return cell is not null && Accepts(slot, cell) ? cell : null;
        }

        /// <summary>The extra trinket slots beyond the ordinary one.</summary>
        internal static bool IsExtraTrinket(Slot slot) => slot is Slot.Trinket2 or Slot.Trinket3 or Slot.TrinketHand;
        /// <summary>The ordinary Trinket is seat 0 and is always there; each extra one is
        /// present only when Trinkets offers that many seats, taking the worn trinkets in order.</summary>
        internal static int TrinketSeat(Slot slot)
        {
            // With two ordinary seats, Trinket2 is seat 1 and Trinket3 absent; TrinketHand takes
            // the seat after the ordinary ones, e.g. seat 2, only when Trinkets offers more seats
            // than that.
            var ordinary = Trinkets.OrdinarySlots;
            return slot switch
            {
                Slot.Trinket => 0,
                Slot.Trinket2 => ordinary >= 2 ? 1 : -1,
                Slot.Trinket3 => ordinary >= 3 ? 2 : -1,
                Slot.TrinketHand => Trinkets.Slots > ordinary ? ordinary : -1,
                _ => -1,
            };
        }
        /// <summary>The worn extra trinket for a slot, if its seat is present and filled.</summary>
        static ItemDrop.ItemData WornTrinket(Player p, Slot slot)
        {
            var seat = TrinketSeat(slot);
            if (seat < 0) return null;
            var all = Trinkets.Worn(p);
            return seat < all.Count ? all[seat] : null;
        }

        /// <summary>A belt: a utility that is no quiver, ring, tome or earring, known as a belt by Belts, its capacity or its name, or one that adds carry weight.</summary>
        public static bool IsBelt(ItemDrop.ItemData item)
        {
            // Quivers and rings are utilities too and are never belts.
            if (item?.m_shared is null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility ||
                EquipmentApi.Capacity(item, false) > 0 || IsRingItem(item)) return false;
            if (MagicSlots.IsTome(item) || MagicSlots.IsEarring(item)) return false;
            // Belts and a positive food capacity decide before any name check, so a belt called a
            // bag still counts.
            if (Belts.Is(item) || EquipmentApi.Capacity(item, true) > 0) return true;
            var prefab = Prefab(item);
            var name = item.m_shared.m_name ?? "";
            // These two have their own utility slots and must never fall through to the
            // carry-weight test.
            if (prefab is "Demister" or "Wishbone") return false;
            if (Has(prefab, "belt") || Has(name, "belt")) return true;
            if (Has(prefab, "backpack") || Has(name, "backpack") || Has(prefab, "bag") || Has(name, "bag")) return false;
            return item.m_shared.m_equipStatusEffect is SE_Stats stats && stats.m_addMaxCarryWeight > 0f;
        }

        static bool Has(string text, string part) => text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>The slot a minor utility fits: tome, earring, wisp and wishbone their dedicated ones, everything else the general row.</summary>
        public static Slot? UtilitySlotFor(ItemDrop.ItemData item)
        {
            if (item is null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility) return null;
            if (MagicSlots.IsTome(item)) return Slot.Tome;
            if (MagicSlots.IsEarring(item)) return Slot.Earring;
            if (IsBelt(item) || IsRingItem(item) || EquipmentApi.Capacity(item, false) > 0) return null;
            return Prefab(item) switch { "Demister" => Slot.UtilityWisp, "Wishbone" => Slot.UtilityWishbone, _ => Slot.Utility };
        }

        /// <summary>What a key fits in the key slots: every door's keyItem, with the name check as fallback.</summary>
        public static bool IsKeyItem(ItemDrop.ItemData item)
        {
            if (item?.m_shared is null) return false;
            // The door keys are gathered once, the first time the scene exists; before that only
            // the name check applies, and nothing is gathered until a later call finds the scene.
            if (doorKeys == null && ZNetScene.instance)
            {
                doorKeys = new HashSet<string>(StringComparer.Ordinal);
                foreach (var obj in ZNetScene.instance.m_prefabs)
                {
                    var door = obj ? obj.GetComponentInChildren<Door>(true) : null;
                    if (door && door.m_keyItem) doorKeys.Add(door.m_keyItem.name);
                }
            }
            var prefab = Prefab(item);
            if (doorKeys != null && doorKeys.Contains(prefab)) return true;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Misc &&
                   prefab.IndexOf("Key", StringComparison.Ordinal) >= 0;
        }

        /// <summary>The ids of the eight tool cells.</summary>
        public static readonly string[] ToolKeys = { "tool-axe", "tool-pickaxe", "tool-chisel", "tool-cultivator", "tool-hoe", "tool-hammer", "tool-fishing", "tool-scythe" };

        public static bool IsToolFor(int n, ItemDrop.ItemData item)
        {
            if (item is null) return false;
            var prefab = Prefab(item);
            // The index follows ToolKeys: 0 axe, 1 pickaxe, through 7 scythe; any other index fits
            // nothing.
            return n switch
            {
                0 => item.m_shared.m_skillType == Skills.SkillType.Axes,
                1 => item.m_shared.m_skillType == Skills.SkillType.Pickaxes,
                2 => prefab.Contains("Chisel"),
                3 => prefab.StartsWith("Cultivator"),
                4 => prefab.StartsWith("Hoe"),
                5 => prefab == "Hammer",
                6 => prefab.StartsWith("FishingRod"),
                7 => prefab.Contains("Scythe"),
                _ => false,
            };
        }

        /// <summary>Any tool: the keyed ones, tool items, build tools, gathering items and the harpoon.</summary>
        public static bool IsAnyTool(ItemDrop.ItemData item)
        {
            for (var n = 0; n < ToolKeys.Length; n++) if (IsToolFor(n, item)) return true;
            var shared = item?.m_shared;
            if (shared != null && (shared.m_itemType == ItemDrop.ItemData.ItemType.Tool ||
                                   shared.m_buildPieces != null)) return true;
            // Items that keep another item type, told apart by their skill or a harvesting attack.
            if (shared != null && (shared.m_skillType == Skills.SkillType.Farming ||
                                   shared.m_skillType == Skills.SkillType.WoodCutting ||
                                   shared.m_skillType == Skills.SkillType.Fishing ||
                                   (shared.m_attack != null && shared.m_attack.m_harvest))) return true;
            return IsHarpoonOrHook(item);
        }

        /// <summary>Harpoon and grapple items — told apart only by their effect and their names.</summary>
        public static bool IsHarpoonOrHook(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            if (shared == null) return false;
            if (shared.m_attackStatusEffect is SE_Harpooned) return true;
            var prefab = Prefab(item);
            return Has(prefab, "harpoon") || Has(prefab, "grappl") || Has(shared.m_name, "harpoon") || Has(shared.m_name, "grappl");
        }

        /// <summary>Uses the tool in a tool cell, when tool cells are on.</summary>
        public static void UseTool(Player p, int n)
        {
            if (!Module.ToolCellsOn) return;
            var item = Bound(p, Slot.Tool0 + n);
            if (item is not null) p.UseItem(p.GetInventory(), item, false);
        }

        public static ItemDrop.ItemData Bound(Player p, Slot slot) => Cells.At(p, slot);

        public static ItemDrop.ItemData Item(Player p, Slot slot) => slot switch
        {
            Slot.Helmet => p.m_helmetItem,
            Slot.Chest => p.m_chestItem,
            Slot.Legs => p.m_legItem,
            Slot.Cape => p.m_shoulderItem,
            Slot.RightHand => p.m_rightItem ?? p.m_hiddenRightItem,
            Slot.LeftHand => p.m_leftItem ?? p.m_hiddenLeftItem,
            Slot.Trinket => p.m_trinketItem,
            Slot.Belt => IsBelt(p.m_utilityItem) && p.GetInventory().ContainsItem(p.m_utilityItem) ? p.m_utilityItem : null,
            // Declared quivers report their own state; others count when equipped.
            Slot.Quiver => p.GetInventory().GetAllItems().FirstOrDefault(i =>
                EquipmentApi.Capacity(i, false) > 0 &&
                (EquipmentApi.Quivers.TryGetValue(Prefab(i), out var q) ? q.IsEquipped(p, i) : p.IsItemEquiped(i))),
            Slot.Trinket2 or Slot.Trinket3 or Slot.TrinketHand => WornTrinket(p, slot),
            Slot.BeltLantern => BeltSlot.Get(p),
            _ => Bound(p, slot),
        };

        /// <summary>The number of food cells the worn belt gives.</summary>
        public static int FoodCount(Player p) => EquipmentApi.Capacity(Item(p, Slot.Belt), true);

        // The number of arrow cells the worn quiver gives, at least one.
        public static int ArrowCount(Player p) => Math.Max(1, EquipmentApi.Capacity(Item(p, Slot.Quiver), false));
        public static int PotionCount(Player p) => EquipmentApi.PotionCapacity(Item(p, Slot.Belt));

        /// <summary>Whether a slot has room on this character — rings by the tree, food and potions by the belt, arrows by the quiver.</summary>
        public static bool Enabled(Player p, Slot slot)
        {
            // Missing progress or stats means the lantern slot is closed.
            if (slot == Slot.BeltLantern) return Progress.Current?.Stats?.Has(Stat.BeltLantern) ?? false;
            if (IsSiege(slot)) return Ballista.On;
            if (IsExtraTrinket(slot)) return TrinketSeat(slot) >= 0;
            if (MagicSlots.IsCell(slot)) return MagicSlots.Has(slot);
            // A slot counts from zero, e.g. with RingCount 3, Ring0 to Ring2 are open and Ring3 is
            // not.
            if (IsRing(slot)) return slot - Slot.Ring0 < RingCount(p);
            if (IsFood(slot)) return slot - Slot.Food0 < FoodCount(p);
            if (IsPotion(slot)) return slot - Slot.Potion0 < PotionCount(p);
            if (IsWallet(slot)) return Wallet.Enabled(p);
            if (IsTool(slot)) return Module.ToolCellsOn;
            // Every slot not named above is open, and arrow cells follow the quiver, always at
            // least one.
            return !IsArrow(slot) || slot - Slot.Arrow0 < ArrowCount(p);
        }

        /// <summary>Whether an item belongs in a slot.</summary>
        public static bool Accepts(Slot slot, ItemDrop.ItemData item)
        {
            if (item is null) return false;
            var t = item.m_shared.m_itemType;
            return slot switch
            {
                Slot.BeltLantern => Prefab(item) == "Lantern",
                Slot.SiegeCrossbow or Slot.BoltMagazine => false,
                Slot.Helmet => t == ItemDrop.ItemData.ItemType.Helmet,
                Slot.Chest => t == ItemDrop.ItemData.ItemType.Chest,
                Slot.Legs => t == ItemDrop.ItemData.ItemType.Legs,
                Slot.Cape => t == ItemDrop.ItemData.ItemType.Shoulder,
                Slot.Belt => IsBelt(item),
                Slot.Quiver => EquipmentApi.Capacity(item, false) > 0 &&
                               (item.IsEquipable() || EquipmentApi.Quivers.ContainsKey(Prefab(item))),
                Slot.Trinket or Slot.Trinket2 or Slot.Trinket3 or Slot.TrinketHand =>
                               t == ItemDrop.ItemData.ItemType.Trinket,
                Slot.Utility or Slot.UtilityWisp or Slot.UtilityWishbone or Slot.Tome or Slot.Earring =>
                               UtilitySlotFor(item) == slot,
                Slot.Ring0 or Slot.Ring1 or Slot.Ring2 or Slot.Ring3 or Slot.Ring4 or
                Slot.Ring5 or Slot.Ring6 or Slot.Ring7 or Slot.Ring8 or Slot.Ring9 => IsRingItem(item),
                Slot.RightHand or Slot.LeftHand => false, // vanilla manages the hands
                _ when IsTool(slot) => IsAnyTool(item),
                _ when IsFood(slot) => t == ItemDrop.ItemData.ItemType.Consumable &&
                                       (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f),
                _ when IsPotion(slot) => IsPotionItem(item),
                _ when IsKey(slot) => IsKeyItem(item),
                _ when IsWallet(slot) => Prefab(item) == Coins,
                _ when IsArrow(slot) => t == ItemDrop.ItemData.ItemType.Ammo && (item.m_shared.m_ammoType == "$ammo_arrows" || item.m_shared.m_ammoType == "$ammo_bolts"),
                _ => false,
            };
        }

        /// <summary>Puts an item into its cell's grid spot, making room first; refuses when the cell's owner cannot move.</summary>
        static bool IntoCell(Player p, Slot slot, ItemDrop.ItemData item)
        {
            var inv = p.GetInventory();
            // With external cells or an inventory not holding the equipment rows, no grid spot is
            // managed and the move counts as done.
            if (Cells.External || !EquipRows.Owns(inv)) return true;
            var want = EquipRows.Pos(inv, slot);
            if (item.m_gridPos == want) return true;
            if (!MakeRoom(p, slot, item)) return false;
            item.m_gridPos = want; inv.Changed(false, false);
            return true;
        }

        /// <summary>Vacates a cell's grid spot for an item that is moving in: the owner of the cell goes to a free cell, or to where the moving item stood, and is taken off.</summary>
        internal static bool MakeRoom(Player p, Slot slot, ItemDrop.ItemData item)
        {
            var inv = p.GetInventory();
            var spot = EquipRows.Pos(inv, slot);
            var other = inv.GetItemAt(spot.x, spot.y);
            if (other is null || other == item) return true;
            // An item already in the equipment rows leaves its own spot empty, so the displaced
            // owner takes a free cell; an item from the bag lends the owner its old bag spot. No
            // free cell means no room.
            var free = EquipRows.InRows(inv, item) ? EquipRows.FreeCell(inv) : item.m_gridPos;
            if (free.x < 0) return false;
            // The equip action is removed twice: once before unequipping so that the unequip is
            // not undone by a queued action, and once after for an item that was only queued and
            // never worn.
            if (p.IsItemEquiped(other)) { p.RemoveEquipAction(other); p.UnequipItem(other, false); }
            p.RemoveEquipAction(other);
            TakingOff.Remove(other);
            Pending.Remove(other);
            // The moving item is parked off the grid until the caller sets its new spot, so that
            // the two never share a cell in between.
            item.m_gridPos = new(-1, -1);
            other.m_gridPos = free;
            // AssignFrom reads this after Assign to send the displaced item back to the other
            // inventory.
            LastSwapped = other;
            inv.Changed(false, false);
            return true;
        }

        /// <summary>Queues an item with an equip duration to be worn, and remembers it as pending.</summary>
        internal static void WearLater(Player p, ItemDrop.ItemData item)
        {
            // Items worn at once or not wearable are only removed from Pending; the equip action
            // is queued by reflection, so a missing or failing method leaves the item unqueued and
            // not pending.
            if (item is null || item.m_shared.m_equipDuration <= 0f || !item.IsEquipable() || queueEquip is null)
            { Pending.Remove(item); return; }
            Pending.Add(item);
            if (!p.IsEquipActionQueued(item))
            {
                try { queueEquip.Invoke(p, new object[] { item }); }
                catch { Pending.Remove(item); }
            }
            UtilitySlots.Refresh(p);
        }

        public static bool Assign(Player p, Slot slot, ItemDrop.ItemData item)
        {
            var inv = p.GetInventory();
            if (!Enabled(p, slot) || !Accepts(slot, item) || !inv.ContainsItem(item)) return false;
            // A torch not yet worn is refused when its target and the hands disagree: it goes to
            // the left hand only while a one-handed weapon sits alone in the right, and to any
            // other slot only while that is not so.
            if (slot != Slot.BeltLantern && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch && !p.IsItemEquiped(item) && (p.m_rightItem != null && p.m_leftItem == null && p.m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon) != (slot == Slot.LeftHand)) return false;
            if (IsUtility(slot))
            {
                // The utility is taken off its vanilla slot first, so that it is worn only from
                // its cell.
                if (p.m_utilityItem == item) p.UnequipItem(item, false);
                if (!Cells.External && !IntoCell(p, slot, item)) return false;
                UtilitySlots.Put(p, slot, item);
                // The put may be refused without a result, so the cell is read back to see whether
                // the item landed.
                if (Cells.At(p, slot) != item) return false;
                WearLater(p, item);
            }
            else if (IsRing(slot))
            {
                if (!Cells.External && !MakeRoom(p, slot, item)) return false;
                if (!Cells.External)
                {
                    var want = EquipRows.Pos(inv, slot);
                    item.m_gridPos = want; inv.Changed(false, false);
                }
                else if (!Cells.MoveIn(p, slot, item)) return false;
                // The item actually in the cell is worn, which may differ from the one passed in.
                if (Cells.At(p, slot) is { } worn0) WearLater(p, worn0);
            }
            else if (IsStorage(slot))
            {
                if (!Cells.MoveIn(p, slot, item)) return false;
            }
            else
            {
                if (slot == Slot.Quiver && EquipmentApi.Quivers.TryGetValue(Prefab(item), out var quiver))
                {
                    if (!quiver.Equip(p, item)) return false;
                }
                else
                {
                    if (slot == Slot.Trinket || IsExtraTrinket(slot))
                    {
                        if (!p.IsItemEquiped(item))
                        {
                            var previous = Item(p, slot);
                            // The slot's previous trinket is taken off first, so the new one takes
                            // its seat and not another.
                            if (previous != null && previous != item) p.UnequipItem(previous, true);
                            if (!IntoCell(p, slot, item)) return false;
                            p.UseItem(inv, item, true);
                        }
                    }
                    else if (!p.IsItemEquiped(item) && !p.IsEquipActionQueued(item))
                    {
                        if (!IntoCell(p, slot, item)) return false;
                        p.UseItem(inv, item, true);
                    }
                }
            }
            ++Revision;
            return true;
        }

        /// <summary>Assigns an item from another inventory: storage cells take it straight onto
        /// their grid spot, other slots through a free cell and Assign.</summary>
        public static bool AssignFrom(Player p, Slot slot, Inventory from, ItemDrop.ItemData item, int amount)
        {
            var inv = p?.GetInventory();
            if (inv == null || from == null || item == null) return false;
            if (from == inv) return Assign(p, slot, item);
            if (item.m_shared.m_questItem || !from.ContainsItem(item) || !Enabled(p, slot) || !Accepts(slot, item)) return false;
            // At least one and at most the whole stack is moved; a requested zero moves one.
            amount = Mathf.Clamp(amount, 1, item.m_stack);
            if (IsStorage(slot) && !Cells.External)
            {
                // The cell's grid spot, wherever the cell stands now.
                var id = Selnotix.Api.Equipment.Cells.FirstOrDefault(c => c.Slot == slot)?.Id;
                var target = id != null ? Selnotix.Api.Equipment.GridPosition(p, id) : new(-1, -1);
                if (target.x < 0 || !Selnotix.Api.Equipment.IsCellPosition(p, target)) return false;
                var covering = inv.GetItemAt(target.x, target.y);
                // The stack merges only with the same item, the same quality for items that have
                // qualities, and a stackable size; anything else counts as a covering item.
                if (covering != null && (covering.m_shared.m_name != item.m_shared.m_name ||
                    item.m_shared.m_maxQuality > 1 && covering.m_quality != item.m_quality ||
                    covering.m_shared.m_maxStackSize == 1))
                {
                    // Another item covers the cell: only a whole stack swaps with it,
                    // the covering item going to where the moved one stood.
                    if (!(amount == item.m_stack && !covering.m_shared.m_questItem)) return false;
                    // The moved item's spot is read before RemoveItem, since the covering item
                    // must land exactly there in the other inventory.
                    var gridPos = item.m_gridPos;
                    p.RemoveEquipAction(covering);
                    p.UnequipItem(covering, false);
                    from.RemoveItem(item);
                    from.MoveItemToThis(inv, covering, covering.m_stack, gridPos.x, gridPos.y);
                    // When the covering item could not leave, the moved item is put back where it
                    // stood and nothing is assigned.
                    if (inv.ContainsItem(covering)) { from.AddItem(item, gridPos);  return false; }
                    inv.MoveItemToThis(from, item, amount, target.x, target.y);
                }
                else
                {
                    var before = item.m_stack;
                    inv.MoveItemToThis(from, item, amount, target.x, target.y);
                    // A move that left the same item with the same stack in the source moved
                    // nothing; a partial move changes the stack, and a whole move removes the item
                    // from the source.
                    if (from.ContainsItem(item) && item.m_stack == before) return false;
                }
                ++Revision; return true;
            }
            var spot = new Vector2i(-1, -1);
            // Without external cells the item stops in a free equipment-row cell; otherwise the
            // first empty spot, scanned row by row, is taken.
            if (!Cells.External) spot = EquipRows.FreeCell(inv);
            else for (var y = 0; y < inv.m_height && spot.x < 0; y++)
            for (var x = 0; x < inv.m_width; x++)
                if (inv.GetItemAt(x, y) == null) { spot = new(x, y); break; }
            if (spot.x < 0) return false;
            var position = item.m_gridPos;
            inv.MoveItemToThis(from, item, amount, spot.x, spot.y);
            var moved = inv.GetItemAt(spot.x, spot.y);
            if (moved == null) return false;
            // Cleared before Assign, so that a value left from an earlier call is never mistaken
            // for an item this one displaced.
            LastSwapped = null;
            if (Assign(p, slot, moved))
            {
                // An item the cell displaced goes to where the moved item came from.
                var swapped = LastSwapped; LastSwapped = null;
                // The displaced item returns only if it is still here, not worn, and its
                // destination in the other inventory is still empty.
                if (swapped != null && inv.ContainsItem(swapped) && !p.IsItemEquiped(swapped) &&
                    from.GetItemAt(position.x, position.y) == null)
                    from.MoveItemToThis(inv, swapped, swapped.m_stack, position.x, position.y);
                return true;
            }
            // Refused: the moved item goes back where it came from.
            if (inv.ContainsItem(moved) && !p.IsItemEquiped(moved)) from.MoveItemToThis(inv, moved, moved.m_stack, position.x, position.y);
            return false;
        }

        /// <summary>Empties a slot: storage cells move their item out, worn items are taken off.</summary>
        public static void Clear(Player p, Slot slot)
        {
            var item = slot == Slot.BeltLantern ? Shown(p, slot) : Item(p, slot);
            // A lantern shown but not yet worn is only marked as taken off; nothing is moved.
            if (slot == Slot.BeltLantern && item != null && !p.IsItemEquiped(item)) { TakingOff.Add(item); ++Revision; return; }
            if (IsStorage(slot))
            {
                if (item != null) Cells.MoveOut(p, slot);
            }
            else if (item != null)
            {
                if (slot == Slot.Quiver && EquipmentApi.Quivers.TryGetValue(Prefab(item), out var quiver))
                    quiver.Unequip(p, item);
                else
                {
                    // Using an item that is worn takes it off; TakingOff keeps it from being worn
                    // again on its way out.
                    p.UseItem(p.GetInventory(), item, true);
                    TakingOff.Add(item);
                }
            }
            ++Revision;
        }

        /// <summary>Eats from a food cell.</summary>
        public static void Eat(Player p, int index)
        {
            // Cells beyond what the belt gives are ignored, even if an item still sits there.
            if (index >= FoodCount(p)) return;
            var item = Bound(p, Slot.Food0 + index);
            if (item != null && Accepts(Slot.Food0, item)) p.UseItem(p.GetInventory(), item, true);
        }

        /// <summary>Drinks from a potion cell.</summary>
        public static void Drink(Player p, int index)
        {
            if (index >= PotionCount(p)) return;
            var item = Bound(p, Slot.Potion0 + index);
            if (item != null && Accepts(Slot.Potion0, item)) p.UseItem(p.GetInventory(), item, true);
        }

        /// <summary>Equips the ammunition of the next filled arrow cell.</summary>
        public static void CycleArrows(Player p)
        {
            var n = ArrowCount(p);
            // Starts after the cell that the weapon is using.
            var at = -1;
            // The last cell holding the weapon's ammunition is taken; -1 when none does, so the
            // search starts at the first cell.
            for (var i = 0; i < n; i++) if (p.GetAmmoItem() != null && Bound(p, Slot.Arrow0 + i) == p.GetAmmoItem()) at = i;
            var to = Rules.Next(at, n, i => Accepts(Slot.Arrow0, Bound(p, Slot.Arrow0 + i)));
            if (to < 0) return;
            var item = Bound(p, Slot.Arrow0 + to);
            // A message shows only when the ammunition is already in use or the equip succeeded.
            if (p.GetAmmoItem() == item || p.EquipItem(item)) p.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(item.m_shared.m_name));
        }

        // ── skins ────────────────────────────────────────────────────────────
        /// <summary>Every look compatible with an equipped item: one per item prefab and icon variant.</summary>
        public static IEnumerable<ItemDrop.ItemData> Skins(ItemDrop.ItemData equipped)
        {
            if (equipped is null || !ObjectDB.instance) yield break;
            foreach (var prefab in ObjectDB.instance.m_items.OrderBy(i => i.name, StringComparer.Ordinal))
            {
                var source = prefab.GetComponent<ItemDrop>();
                if (!source) continue;
                var data = source.m_itemData;
                // A prefab's own item data may lack its drop prefab; a copy gets one so that
                // SkinId can name it, leaving the shared data alone.
                if (data.m_dropPrefab == null) { data = data.Clone(); data.m_dropPrefab = prefab; }
                // Among utilities, a belt only takes belt looks and a quiver only quiver looks.
                if (equipped.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility &&
                    (IsBelt(equipped) != IsBelt(data) || EquipmentApi.Capacity(equipped, false) > 0 != EquipmentApi.Capacity(data, false) > 0) ||
                    !Rules.Compatible((int)equipped.m_shared.m_itemType, (int)data.m_shared.m_itemType,
                        (int)equipped.m_shared.m_skillType, (int)data.m_shared.m_skillType, equipped.IsWeapon()) ||
                    data.m_shared.m_icons == null || data.m_shared.m_icons.Length == 0) continue;
                for (var variant = 0; variant < data.m_shared.m_icons.Length; variant++)
                {
                    if (!data.m_shared.m_icons[variant]) continue; // prefabs without enough variants must not break the GUI
                    var skin = data.Clone();
                    skin.m_dropPrefab = prefab;
                    skin.m_variant    = variant;
                    yield return skin;
                }
            }
        }

        /// <summary>Whether a slot's item may take another look: armour, belt, trinket, and a quiver that is a utility item.</summary>
        public static bool CanSkin(Player p, Slot slot)
        {
            // Relies on Helmet, Chest, Legs and Cape being declared no later than Cape in Slot.
            if (slot <= Slot.Cape || slot == Slot.Belt || slot == Slot.Trinket) return true;
            if (slot == Slot.Quiver)
            {
                var quiver = Item(p, slot);
                return quiver != null && quiver.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;
            }
            return false;
        }

        /// <summary>The prefab name of the rune that pays for a look change.</summary>
        public static string TransmogRune => "PT_RuneOfGuise";
        public static int Runes(Player p) => p.GetInventory().CountItems(Transmog.RuneName);

        /// <summary>Why a transmog is refused, or null when it may go ahead.</summary>
        public static string Refusal(Player p, Slot slot, ItemDrop.ItemData skin)
        {
            var equipped = Item(p, slot);
            if (equipped is null || !CanSkin(p, slot) || skin is null) return "empty";
            // Hidden needs a slot that may hide; any other look must be unlocked and one of the
            // equipped item's own looks.
            if (skin == Hidden ? !CanHide(slot)
                : !Unlocked(skin) || !Skins(equipped).Any(i => SkinId(i) == SkinId(skin))) return "lockedTip";
            if (SameLook(Look(p, equipped), skin)) return "already";
            return Runes(p) > 0 ? null : "noRune";
        }

        /// <summary>Whether two looks mean the same: the same object, or two looks other than Hidden with the same prefab and variant.</summary>
        public static bool SameLook(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
            ReferenceEquals(a, b) || (a != null && b != null &&
                ReferenceEquals(a, Hidden) == ReferenceEquals(b, Hidden) && SkinId(a) == SkinId(b));

        /// <summary>Whether an item's type may take another look: weapons, shields, armour, utilities and trinkets.</summary>
        public static bool Skinnable(ItemDrop.ItemData item) => item is not null && item.m_shared.m_itemType is
            ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Bow
            or ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
            or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Trinket;

        /// <summary>For one item and a look for it: the refusal, or why it may not be skinned at all ("empty").</summary>
        public static string RefusalFor(Player p, ItemDrop.ItemData item, ItemDrop.ItemData skin, bool canHide)
        {
            if (item is null || skin is null || !Skinnable(item)) return "empty";
            if (skin == Hidden ? !canHide : (!Unlocked(skin) || !Skins(item).Any(i => SkinId(i) == SkinId(skin)))) return "lockedTip";
            return SameLook(Look(p, item), skin) ? "already" : null;
        }

        /// <summary>Applies one look change to every selected item in one go, or changes nothing — first refusal in selection order; each item costs one rune.</summary>
        public static string ApplyAll(Player p, IList<(ItemDrop.ItemData item, ItemDrop.ItemData skin, bool hidden)> looks)
        {
            if (looks.Count == 0) return "selectLook";
            // Every item is checked before anything is paid for or changed, so one refusal changes
            // nothing.
            foreach (var (item, skin, hidden) in looks) { var refusal = RefusalFor(p, item, skin, hidden); if (refusal != null) return refusal; }
            // Each item costs one rune, e.g. three items need three runes.
            if (Runes(p) < looks.Count) return "noRune";
            p.GetInventory().RemoveItem(Transmog.RuneName, looks.Count, -1, true);
            // Hidden is stored as the word "hidden", any other look as its skin id.
            foreach (var (item, skin, _) in looks) item.m_customData[LookKey] = ReferenceEquals(skin, Hidden) ? HiddenKey : SkinId(skin);
            p.SetupVisEquipment(p.m_visEquipment, false);
            ++Revision;
            return null;
        }

        /// <summary>Puts one item back on its actual appearance: its mark is removed, and the model follows.</summary>
        public static void ResetItem(Player p, ItemDrop.ItemData item)
        {
            // An item without a look mark changes nothing and bumps no revision.
            if (item is null || !item.m_customData.Remove(LookKey)) return;
            p.SetupVisEquipment(p.m_visEquipment, false);
            ++Revision;
        }

        public static bool ApplyTransmog(Player p, Slot slot, ItemDrop.ItemData skin)
        {
            if (Refusal(p, slot, skin) != null) return false;
            var equipped = Item(p, slot);
            p.GetInventory().RemoveItem(Transmog.RuneName, 1, -1, true);
            equipped.m_customData[LookKey] = ReferenceEquals(skin, Hidden) ? HiddenKey : SkinId(skin);
            p.SetupVisEquipment(p.m_visEquipment, false);
            ++Revision;
            return true;
        }

        /// <summary>Drops the look of an item, so that it is once again drawn with itself.</summary>
        public static void ResetLook(Player p, Slot slot)
        {
            var item = Item(p, slot);
            if (item is null || !item.m_customData.Remove(LookKey)) return;
            p.SetupVisEquipment(p.m_visEquipment, false);
            ++Revision;
        }

        /// <summary>Whether an item is marked to be drawn hidden.</summary>
        public static bool IsHidden(Player p, ItemDrop.ItemData item) =>
            item != null && item.m_customData.TryGetValue(LookKey, out var look) && look == HiddenKey;

        /// <summary>The look an item is marked with, or null when it wears its own.</summary>
        public static ItemDrop.ItemData Look(Player p, ItemDrop.ItemData item)
        {
            if (item is null || !item.m_customData.TryGetValue(LookKey, out var look)) return null;
            // A mark naming a look no longer among the item's skins gives null, so the item is
            // drawn as itself.
            return look == HiddenKey ? Hidden : Skins(item).FirstOrDefault(i => SkinId(i) == look);
        }
    }
}
