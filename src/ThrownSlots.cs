using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    // t1388 - a thrown weapon is HELD until it comes back. While a throw is running, the thrown
    // weapon's inventory cell, slot icon and quick-bar slot are dimmed and the item is locked.
    //
    // Everything that can move, use or drop an item checks the lock first.
    public static class ThrownSlots
    {
        /// <summary>
        /// Key is the item instance, not its name, so only the exact thrown item is locked; another
        /// stack of the same kind stays usable. An entry exists from Reserve until Finish, Release,
        /// death or unload removes it.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Lease> leases = new Dictionary<ItemDrop.ItemData, Lease>();

        // Caught weapons waiting to go back into a hand, and since when each one has waited.
        private static readonly Dictionary<Player, List<ItemDrop.ItemData>> pendingEquip =
            new Dictionary<Player, List<ItemDrop.ItemData>>();
        /// <summary>
        /// Time of the first refused equip per item. Cleared when the item is equipped or given up,
        /// and again by Finish so each catch gets its own three-second window.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, float> pendingSince =
            new Dictionary<ItemDrop.ItemData, float>();

        /// <summary>
        /// Grey at alpha 0.40 is applied in place of the icon's colour; Paint keeps the real colour
        /// so it can be restored.
        /// </summary>
        private static readonly Color Dim = new Color(0.42f, 0.42f, 0.42f, 0.40f);
        /// <summary>
        /// Holds the colour from before the first dimming. Keeping only the first one stops a
        /// second Paint(dim) from saving the already dimmed colour as the original.
        /// </summary>
        private static readonly Dictionary<Image, Color> originalColours = new Dictionary<Image, Color>();

        // The item in the other hand during a throw, whose hand it is, and whether it has to be put back.
        private static ItemDrop.ItemData keptLeft;
        private static Player keptOwner;
        private static bool restoreLeft;
        private static bool keptLogged;
        /// <summary>
        /// Starts at -10 so that InFlight's two-second window is closed before any throw has been
        /// noted.
        /// </summary>
        private static float throwAt = -10f;

        /// <summary>
        /// One per leased item: who threw it and which flight carries it, so death can cancel the
        /// flight.
        /// </summary>
        private sealed class Lease
        {
            public Player Owner;
            public ThrownFlight Flight;
        }

        // ---------------------------------------------------------------------------------------
        // dimming - inventory cells, the equipped slot and the quick-bar slot
        // ---------------------------------------------------------------------------------------

        private static void Paint(Image image, bool dim)
        {
            if (dim)
            {
                // Only the first dimming records the colour; repainting every UI update must not
                // overwrite it with Dim.
                if (!originalColours.ContainsKey(image))
                    originalColours[image] = image.color;
                image.color = Dim;
            }
            else if (originalColours.TryGetValue(image, out var colour))
            {
                // Removing on restore means an icon that was never dimmed is left untouched.
                originalColours.Remove(image);
                image.color = colour;
            }
        }

        /// <summary>
        /// A null item is never locked, so callers can pass empty cells and hand slots straight
        /// through.
        /// </summary>
        public static bool Locked(ItemDrop.ItemData item) => item != null && leases.ContainsKey(item);

        /// <summary>Whether the leased item is in its thrower's left hand.</summary>
        public static bool ThrownFromLeft(ItemDrop.ItemData item) =>
            item != null && leases.TryGetValue(item, out var l) && l.Owner != null && l.Owner.m_leftItem == item;

        public static bool Reserve(Player owner, ItemDrop.ItemData item, ThrownFlight flight)
        {
            // Refuses a second lease on the same item and any item not in the owner's bag; a false
            // return means the throw must not treat the item as held.
            if (owner == null || item == null || Locked(item) || !owner.GetInventory().ContainsItem(item))
                return false;

            // The lease is added before the left hand is noted, so KeepOtherHand already sees the
            // throw as running if the throw unequips right away.
            leases.Add(item, new Lease { Owner = owner, Flight = flight });
            // t1388.156 - remember the item in the LEFT hand, so it can be put back if the
            // throw takes it off.
            if (owner == Player.m_localPlayer && owner.m_leftItem != null && owner.m_leftItem != item)
            {
                keptLeft = owner.m_leftItem;
                keptOwner = owner;
                restoreLeft = false;
            }
            return true;
        }

        /// <summary>
        /// The two-second window covers the time between NoteThrow and Reserve, when no lease
        /// exists yet but the attack may already take the other hand off.
        /// </summary>
        private static bool InFlight(Player p)
        {
            // A throw counts as running while one of the player's items is leased, and for two
            // seconds after it started.
            return leases.Values.Any(l => l.Owner == p) || Time.time - throwAt < 2f;
        }

        /// <summary>
        /// t1388.156 - called from the throw ability the moment a throw starts. Remembers what the
        /// owner has in the other hand, so it can be put back if the throw takes it off.
        /// </summary>
        public static void NoteThrow(Player p, ItemDrop.ItemData weapon)
        {
            // Only the local player is tracked; keptLeft and keptOwner are single fields, not per
            // player.
            if (p == null || p != Player.m_localPlayer) return;
            throwAt = Time.time;
            if (p.m_leftItem != null && p.m_leftItem != weapon)
            {
                keptLeft = p.m_leftItem;
                keptOwner = p;
                restoreLeft = false;
            }
        }

        /// <summary>
        /// Runs every fixed update after the game's own update, so a re-equip here is not undone by
        /// the same frame's logic.
        /// </summary>
        private static void KeepLeft(Player p)
        {
            if (keptLeft == null || p != keptOwner) return;

            // Nothing to restore and the throw is over: forget the item so a later unequip by the
            // player is not reversed.
            if (!InFlight(p) && !restoreLeft) { keptLeft = null; return; }

            // restoreLeft is set where the game takes the other hand off. It is put back here,
            // after the game's own update, not inside UnequipItem.
            if (restoreLeft && !p.IsDead() && p.GetInventory().ContainsItem(keptLeft))
            {
                // The three branches each end the restore: already back, the hand was filled by
                // something else (that choice wins), or the equip worked. A refused equip keeps
                // restoreLeft and is tried again next update.
                if (p.IsItemEquiped(keptLeft)) { restoreLeft = false; }
                else if (p.m_leftItem != null) { restoreLeft = false; keptLeft = null; }
                else if (p.EquipItem(keptLeft, false))
                {
                    restoreLeft = false;
                    Plugin.Log?.LogInfo($"[Throw] t1388 {keptLeft.m_shared.m_name} kept in hand during the throw");
                }
            }
            else if (!InFlight(p)) keptLeft = null;
        }

        /// <summary>
        /// Called once a throw is over. A caught weapon goes back into a hand, a lost one is
        /// dropped where the flight ended.
        /// </summary>
        public static void Finish(Player owner, ItemDrop.ItemData item, bool caught, Vector3 point, Quaternion rotation)
        {
            Plugin.Log?.LogInfo($"[Throw] finish {item?.m_shared?.m_name}: caught {caught}, leased {item != null && leases.ContainsKey(item)}, in bag {owner != null && item != null && owner.GetInventory().ContainsItem(item)}, hands R={owner?.m_rightItem?.m_shared?.m_name ?? "-"} L={owner?.m_leftItem?.m_shared?.m_name ?? "-"}");
            // Without a lease there is nothing to finish; this also makes a second Finish for the
            // same item do nothing.
            if (item == null || !leases.Remove(item)) return;
            // The item left the bag some other way during the flight, so it is neither dropped nor
            // equipped again.
            if (owner == null || !owner.GetInventory().ContainsItem(item)) return;

            // The unequip happens before RemoveItem and DropItem because the lease is already
            // gone, so NoTransfer lets the removal through.
            if (!caught)
            {
                // Broken or dropped: the bag item is the only one left and it goes to the ground.
                owner.UnequipItem(item, false);
                // The unequip and removal come before the drop so the dropped copy is the only one
                // left and nothing stays in a hand.
                owner.GetInventory().RemoveItem(item);
                ItemDrop.DropItem(item, 1, point, rotation);
                return;
            }

            // Catches are queued, not equipped outright: TryEquip may be refused mid-attack and is
            // retried from the fixed update.
            if (!pendingEquip.TryGetValue(owner, out var list))
                pendingEquip[owner] = list = new List<ItemDrop.ItemData>();
            if (!list.Contains(item)) list.Add(item);
            // Starts a fresh three-second retry window for this catch.
            pendingSince.Remove(item);
            TryEquip(owner);
            // The inventory UI refreshes, in case someone happens to watch the bag at that moment.
            owner.GetInventory().Changed(false, false);
        }

        /// <summary>
        /// A throw that stopped without a recovery: clears the mark only.
        /// </summary>
        public static void Release(ItemDrop.ItemData item)
        {
            if (item != null) leases.Remove(item);
        }

        /// <summary>
        /// Points an existing lease at another flight.
        /// </summary>
        public static void Rebind(ItemDrop.ItemData item, ThrownFlight flight)
        {
            if (item != null && leases.TryGetValue(item, out var lease))
                lease.Flight = flight;
        }

        // ---------------------------------------------------------------------------------------
        // putting the weapon back after a catch
        // ---------------------------------------------------------------------------------------

        private static bool HandsFree(Player p, ItemDrop.ItemData item)
        {
            // Decides whether equipping the returning item would push something else out of a
            // hand; if it would, the item stays in its cell.
            var type = item.m_shared.m_itemType;
            bool rightEmpty = p.m_rightItem == null;
            bool leftEmpty  = p.m_leftItem  == null;

            // A shield needs the left hand, unless two shields are allowed and the left already
            // holds a shield while the right is empty.
            if (type == ItemDrop.ItemData.ItemType.Shield)
                return leftEmpty || (rightEmpty && Equipment.AllowsTwoShields
                                    && p.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);

            // Bows and weapons held in both hands need both hands free, unless a two-hander may
            // be held in one hand (Grips.HeldInOneHand).
            if ((type == ItemDrop.ItemData.ItemType.TwoHandedWeapon && !Grips.HeldInOneHand(item))
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow)
                return rightEmpty && leftEmpty;

            // One-handed item is back: it has to fit beside what is in the other hand, or the
            // left hand must be empty or hold no weapon.
            if (!rightEmpty) return Grips.FitsBeside(p, item);
            // Right hand empty: a left hand holding a shield or other non-weapon does not block a
            // returning one-hander.
            return leftEmpty || Grips.FitsBeside(p, item) || !IsWeapon(p.m_leftItem);
        }

        private static bool IsWeapon(ItemDrop.ItemData it)
        {
            return it?.m_shared?.m_itemType is
                   ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                   or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow;
        }

        private static void TryEquip(Player p)
        {
            if (!pendingEquip.TryGetValue(p, out var list)) return;

            // i-- after RemoveAt keeps the index on the next item, which shifted down.
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                if (TryEquipOne(p, item)) { list.RemoveAt(i--); pendingSince.Remove(item); }
            }
            // Drops the empty entry so later updates skip the player at once.
            if (list.Count == 0) pendingEquip.Remove(p);
        }

        // Returns true once the item needs no more attempts. A refused equip is retried for
        // three seconds.
        private static bool TryEquipOne(Player p, ItemDrop.ItemData item)
        {
            // A true return ends the attempts whether or not the item got equipped.
            if (p.IsDead() || !p.GetInventory().ContainsItem(item) || p.IsItemEquiped(item))
                return true; // gone, or already back in a hand

            if (!HandsFree(p, item))
            {
                Plugin.Log?.LogInfo($"[Throw] {item.m_shared.m_name} back in its cell, hands busy (R={p.m_rightItem?.m_shared?.m_name ?? "-"} L={p.m_leftItem?.m_shared?.m_name ?? "-"})");
                return true; // hands busy - the item stays in its cell
            }

            if (p.EquipItem(item, false))
            {
                Plugin.Log?.LogInfo($"[Throw] {item.m_shared.m_name} equipped on return: R={p.m_rightItem?.m_shared?.m_name ?? "-"} L={p.m_leftItem?.m_shared?.m_name ?? "-"}, equipped {p.IsItemEquiped(item)}");
                // Starts the three-second watch that logs what takes the item off again.
                watch = item; watchUntil = Time.time + 3f;
                return true;
            }

            // The clock starts at the first refusal, not at the catch. With since at 10.0,
            // attempts go on until Time.time passes 13.0.
            if (!pendingSince.TryGetValue(item, out float since))
                pendingSince[item] = since = Time.time;
            if (Time.time - since > 3f)
            {
                Plugin.Log?.LogWarning($"[Throw] {item.m_shared.m_name} could not be equipped on return (in attack {p.InAttack()})");
                return true;
            }
            return false;
        }

        // A weapon just put back in hand is watched for three seconds, to report what takes it off.
        private static ItemDrop.ItemData watch;
        private static float watchUntil;

        /// <summary>
        /// Type or method names of callers counted as the player's own choice; an unequip through
        /// them is not reported.
        /// </summary>
        private static readonly string[] PlayerPaths =
            { "UseHotbarItem", "UseItem", "ToggleEquipped", "UpdateActionQueue", "HideHandItems", "InventoryGui", "InventoryGrid" };

        private static void Watch(Player p)
        {
            if (watch == null) return;

            if (Time.time > watchUntil)
            {
                Plugin.Log?.LogInfo($"[Throw] {watch.m_shared.m_name} 3s after return: equipped {p.IsItemEquiped(watch)}, R={p.m_rightItem?.m_shared?.m_name ?? "-"} L={p.m_leftItem?.m_shared?.m_name ?? "-"}");
                watch = null;
                return;
            }
            // Leased again means it was thrown again, so losing the hand is expected.
            if (Locked(watch)) { watch = null; return; }
            if (!p.IsItemEquiped(watch))
            {
                Plugin.Log?.LogWarning($"[Throw] {watch.m_shared.m_name} is no longer in hand {Time.time - (watchUntil - 3f):0.00}s after return (no UnequipItem call): R={p.m_rightItem?.m_shared?.m_name ?? "-"} L={p.m_leftItem?.m_shared?.m_name ?? "-"}, in attack {p.InAttack()}");
                watch = null;
            }
        }

        /// <summary>
        /// Keep the other hand's item through a throw: when something other than the player's own
        /// inventory or hotbar use takes it off, it is marked to be put back by KeepLeft.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class KeepOtherHand
        {
            /// <summary>
            /// Two patches prefix UnequipItem; this one only marks the item, and the re-equip waits
            /// for KeepLeft.
            /// </summary>
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (item == null || item != keptLeft || __instance != keptOwner || !InFlight(keptOwner))
                    return;
                // The thrown weapon itself is leaving the hand, so there is nothing to keep.
                if (Locked(item)) { keptLeft = null; restoreLeft = false; return; } // leased - thrown itself

                // Skips this prefix's own frame; up to eight callers are checked so the player's
                // inventory, hotbar or sheet use can be told apart from the attack's.
                var inputs = new System.Diagnostics.StackTrace(1, false);
                var frames = new System.Text.StringBuilder();
                bool gameCaller = false;
                for (int i = 0; i < Math.Min(8, inputs.FrameCount); i++)
                {
                    var m = inputs.GetFrame(i).GetMethod();
                    if (m == null) continue;
                    string type = m.DeclaringType?.Name ?? "";
                    if (type == "InventoryGui" || type == "InventoryGrid" || type == "Sheet"
                        || m.Name == "UseHotbarItem" || m.Name == "UseItem")
                        gameCaller = true;
                    frames.Append(type).Append('.').Append(m.Name).Append(" < ");
                }

                // Clearing keptLeft also stops KeepLeft from putting it back later in the same
                // throw.
                if (gameCaller) { keptLeft = null; return; } // the player wants it down; let it go

                restoreLeft = true;
                // Logged once per session, since this can repeat on every throw.
                if (!keptLogged)
                {
                    keptLogged = true;
                    Plugin.Log?.LogWarning($"[Throw] t1388 {item.m_shared.m_name} taken off during a throw by {frames} - put back");
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class WatchUnequip
        {
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (item == null || item != watch || Time.time > watchUntil || __instance != Player.m_localPlayer) return;
                // Seconds since the equip, as watchUntil is three seconds past it.
                float ms = Time.time - (watchUntil - 3f);
                // Cleared before the checks, so each return logs at most one unequip.
                watch = null;
                if (Locked(item)) return; // leased by a throw again - that unequip is the throw's
                var st = new System.Diagnostics.StackTrace(1, false);
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < Math.Min(6, st.FrameCount); i++)
                {
                    var m = st.GetFrame(i).GetMethod();
                    if (m == null) continue;
                    string t = m.DeclaringType?.Name ?? "";
                    foreach (string legit in PlayerPaths)
                        if (t == legit || m.Name.Contains(legit)) return;
                    sb.Append(t).Append('.').Append(m.Name).Append(" < ");
                }
                Plugin.Log?.LogWarning($"[Throw] {item.m_shared.m_name} taken off {ms:0.00}s after return by {sb}");
            }
        }

        // A thrown item that is leased stays in its cell: the attack only takes it out of the
        // hand instead of consuming it.
        [HarmonyPatch(typeof(Attack), nameof(Attack.ConsumeItem))]
        private static class KeepCell
        {
            /// <summary>
            /// Runs first so other ConsumeItem prefixes never see a leased weapon being used up.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Attack __instance)
            {
                if (!Locked(__instance.m_weapon)) return true;
                // The weapon leaves the hand but stays in the bag; Changed refreshes the UI,
                // including the dimming.
                __instance.m_character.UnequipItem(__instance.m_weapon, false);
                __instance.m_character.GetInventory().Changed(false, false);
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class NoUse
        {
            private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
            {
                if (!Locked(item)) return true;
                // Reports the equip as refused, as NoDrop does for drops, without running the
                // original.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        private static class NoDrop
        {
            private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
            {
                if (!Locked(item)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NoTransfer
        {
            // Every AddItem / RemoveItem overload that takes an item first and returns bool
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Every matching overload is patched, so new item-first overloads are covered
                // without listing their signatures.
                return typeof(Inventory)
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => (m.Name == "AddItem" || m.Name == "RemoveItem")
                                && m.ReturnType == typeof(bool)
                                && m.GetParameters().FirstOrDefault()?.ParameterType == typeof(ItemDrop.ItemData));
            }

            private static bool Prefix(Inventory __instance, object[] __args, System.Reflection.MethodBase __originalMethod, ref bool __result)
            {
                // Assumes the first argument is the item, which TargetMethods guarantees.
                bool locked = Locked((ItemDrop.ItemData)__args[0]);
                if (__originalMethod.Name == "AddItem")
                {
                    // AddItem can also pull something from a cell on its own
                    if (__args.Length >= 4 && __args[2] is int x && __args[3] is int y)
                        locked |= Locked(__instance.GetItemAt(x, y));
                    // The (item, Vector2i) overload names a cell too; an occupied leased cell
                    // blocks the add.
                    if (__args.Length == 2 && __args[1] is Vector2i pos)
                        locked |= Locked(__instance.GetItemAt(pos.x, pos.y));
                }
                if (!locked) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(int))]
        private static class NoRemoveIndex
        {
            private static bool Prefix(Inventory __instance, int index, ref bool __result)
            {
                var all = __instance.GetAllItems();
                // An index outside the list is left to the original method.
                if (index < 0 || index >= all.Count || !Locked(all[index])) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(string), typeof(int), typeof(int), typeof(bool))]
        private static class NoConsumeByName
        {
            private static bool Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased)
            {
                // Runs the original untouched when no leased item of that name is in the bag.
                if (!__instance.GetAllItems().Any(i => Locked(i) && i.m_shared.m_name == name)) return true;
                // Take everything that is not locked - can be fewer than asked for, that is all the
                // callers here would take anyway
                foreach (var it in __instance.GetAllItems().ToArray())
                {
                    if (amount <= 0) break;
                    if (Locked(it) || it.m_shared.m_name != name) continue;
                    // A negative itemQuality matches any quality.
                    if (itemQuality >= 0 && it.m_quality != itemQuality) continue;
                    int take = Math.Min(amount, it.m_stack);
                    __instance.RemoveItem(it, take);
                    amount -= take;
                }
                // The original never runs, so the leased item is never consumed by name.
                return false;
            }
        }

        // ---------------------------------------------------------------------------------------
        // UI: no drag, no drop, no use from the hotbar
        // ---------------------------------------------------------------------------------------

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class NoDrag
        {
            private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
            {
                if (Locked(item)) return false;
                // Also blocks dropping another item onto a leased item's cell, which would swap it
                // out.
                return !Locked(grid.GetInventory()?.GetItemAt(pos.x, pos.y));
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupDragItem))]
        private static class NoDragStart
        {
            private static bool Prefix(ItemDrop.ItemData item) => !Locked(item);
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class GridIcons
        {
            private static void Postfix(InventoryGrid __instance)
            {
                var inv = __instance.GetInventory();
                if (inv == null) return;
                foreach (var item in inv.GetAllItems())
                {
                    // Only cells holding an item are painted; one emptied while dimmed keeps its
                    // saved colour until unload.
                    var element = __instance.GetElement(item.m_gridPos.x, item.m_gridPos.y, inv.GetWidth());
                    if (element != null) Paint(element.m_icon, Locked(item));
                }
            }
        }

        [HarmonyPatch(typeof(HotkeyBar), nameof(HotkeyBar.UpdateIcons))]
        private static class BarIcons
        {
            private static void Postfix(HotkeyBar __instance, Player player)
            {
                if (player == null) return;
                var inv = player.GetInventory();
                for (int i = 0; i < __instance.m_elements.Count; i++)
                {
                    // Maps the bar slot to the item shown there; empty slots are skipped.
                    var it = PassiveTree.UI.HotbarItems.At(__instance, i, inv);
                    if (it != null) Paint(__instance.m_elements[i].m_icon, Locked(it));
                }
            }
        }

        // ---------------------------------------------------------------------------------------
        // Everything that has to happen no matter which path an item goes through
        // ---------------------------------------------------------------------------------------

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.CustomFixedUpdate))]
        private static class EquipWhenReady
        {
            private static void Postfix(Humanoid __instance)
            {
                // The per-update work is for the local player only, matching NoteThrow and the
                // single kept-item fields.
                if (__instance is Player p && p == Player.m_localPlayer)
                {
                    // KeepLeft runs before TryEquip so the other hand is back before a caught
                    // weapon checks whether its hands are free.
                    KeepLeft(p);
                    TryEquip(p);
                    Watch(p);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
        private static class Unload
        {
            private static void Prefix(Player __instance)
            {
                // pendingSince is not per player, so all of it is cleared.
                pendingEquip.Remove(__instance);
                pendingSince.Clear();
                // The player object goes away when the game is left -
                // dimmed cells must not stay dimmed there
                foreach (var kv in originalColours.ToArray())
                    if (kv.Key != null) kv.Key.color = kv.Value;
                originalColours.Clear();
                // ToArray first because removing from leases while reading it would throw.
                foreach (var item in leases.Where(x => x.Value.Owner == __instance).Select(x => x.Key).ToArray())
                    leases.Remove(item);
            }
        }

        /// <summary>
        /// A player could die on the way to the catch. Whatever is waiting for him is dropped,
        /// and each of his flights is cancelled.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Death
        {
            private static void Prefix(Player __instance)
            {
                // The queued catches for this player are forgotten; a dead player cannot hold them
                // anyway.
                pendingEquip.Remove(__instance);
                pendingSince.Clear();
                foreach (var kv in leases.Where(x => x.Value.Owner == __instance).ToArray())
                {
                    leases.Remove(kv.Key);
                    // The lease is removed before cancelling, so anything the flight calls back
                    // with sees the item as free.
                    kv.Value.Flight.CancelForSaveOrDeath();
                }
            }
        }
    }
}
