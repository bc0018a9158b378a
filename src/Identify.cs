/*
 * Keeps two custom-data stamps on items, an unidentified flag and a born stamp, and runs a
 * two-click rune flow in the inventory screen. Harmony postfixes on world item wake, inventory
 * AddItem and dropping stamp each relevant item once through Birth, and equipping an unidentified
 * item is refused. Right-clicking a targeting rune, or ArmFromChest, stores it in the static armed
 * field and shows a cursor icon. The next OnSelectedItem click applies it as a sigil, a chest
 * craft or ApplyIn, consumes it, and disarms unless shift is held and Rearm finds more.
 * Right-click, Esc, closing the inventory, a chest closing and unhandled left clicks all end in
 * Disarm.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Identify
    {
        /// <summary>
        /// Unidentified tests only whether Key is present, not its value; BornKey records that
        /// birth stamping has already run.
        /// </summary>
        public const string Key = "pt.unid";
        public const string BornKey = "pt.born";
        /// <summary>
        /// The insight rune is exempt from the refusal on corrupted targets in RuneTarget.
        /// </summary>
        public const string InsightRune = "PT_RuneOfInsight";

        /// <summary>
        /// Alpha for slots that are not legal targets while a rune is armed.
        /// </summary>
        private const float DimmedAlpha = 0.28f;

        // Two-click application: the clicked rune arms, the next target honours it. We hook vanilla's
        // own item-select path instead of inventing a parallel click pipeline.
        private static ItemDrop.ItemData armed;
        /// <summary>
        /// Non-null means armed is a clone sampled from this chest, so Consume spends from the
        /// chest rather than the bag.
        /// </summary>
        private static Container armedChest;
        /// <summary>
        /// Time.frameCount of the last click a patch handled; Cursor.LateUpdate compares against it
        /// so the same click does not also cancel.
        /// </summary>
        private static int handledFrame = -1;

        public static bool Unidentified(ItemDrop.ItemData it) => it?.m_customData != null && it.m_customData.ContainsKey(Key);
        /// <summary>Not unidentified, so it carries its current form (BloodStaffBases.Bind reverts unidentified gear to the template).</summary>
        public static bool Current(ItemDrop.ItemData it) => !Unidentified(it);

        // Gear, jewellery, and anything born corrupted.
        public static bool Relevant(ItemDrop.ItemData it) => it?.m_shared != null
            && (it.m_shared.m_maxStackSize <= 1 || Jewels.Is(it) || ItemCorruption.BornCorrupted(it));

        /// <summary>
        /// Strips BornKey only from items that are not Relevant, and returns true only when a key
        /// was actually removed, which callers use to decide whether to save.
        /// </summary>
        public static bool Unstamp(ItemDrop.ItemData it) => it?.m_customData != null && !Relevant(it) && it.m_customData.Remove(BornKey);

        public static void Birth(ItemDrop.ItemData it)
        {
            // Items with no drop prefab are left untouched, stamps included.
            if (it == null || it.m_dropPrefab == null) return;
            if (!Relevant(it)) { Unstamp(it); return; }
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            // Stamping happens once: an item already born is never re-rolled into an unidentified
            // one.
            if (it.m_customData.ContainsKey(BornKey)) return;

            // Stackable items that are neither born locked nor born corrupted stay unstamped, so a
            // later Birth call checks them again.
            if (StackRules.Stackable(it) && !BornLocked(it) && !ItemCorruption.BornCorrupted(it)) return;
            it.m_customData[BornKey] = "1";
            // Only born-locked items get Key. Example: a jewel of Unique rarity gets BornKey and
            // Key; a sword below Unique gets only BornKey and stays usable.
            if (BornLocked(it)) it.m_customData[Key] = "1";
            if (ItemCorruption.BornCorrupted(it)) ItemCorruption.Set(it);
        }

        /// <summary>A drop of high rarity that is born unidentified: jewellery, or gear whose rarity is fixed.</summary>
        public static bool BornLocked(ItemDrop.ItemData it) => it != null && Rarity.Of(it) >= ItemRarity.Unique
            && (Jewels.Is(it) || Rarity.Fixed(it, out _));

        // Marks an item as already known without making it unidentified.
        private static void Known(ItemDrop.ItemData it)
        {
            // Unlike Birth, this never writes Key, so an item already in hand is not made
            // unidentified; an existing stamp is kept.
            if (it == null) return;
            if (!Relevant(it)) { Unstamp(it); return; }
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            if (!it.m_customData.ContainsKey(BornKey)) it.m_customData[BornKey] = "1";
        }

        public static void TellNeedsIdentify()
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                L.Id("ui.identify.needed", "This item must be identified before it can be used"));
        }

        /// <summary>Drop the current rune selection.</summary>
        internal static void CancelRune() => Disarm();

        /// <summary>Select a rune out of an open Rune Chest, straight to the cursor.</summary>
        public static bool ArmFromChest(Container chest, string id)
        {
            // The previous selection is dropped before the checks, so a failed arm leaves nothing
            // armed.
            if (!RuneChest.Open(chest)) return false;
            Disarm();
            if (RuneChest.Count(chest, id) <= 0 || !Loot.RuneActions.Targets(id)) return false;
            // A clone is armed rather than the chest's item, so SourceHas and Consume work on the
            // chest count by prefab name.
            armed = RuneChest.Sample(chest, id)?.Clone();
            if (armed == null) return false;
            armedChest = chest;
            Identify.Cursor.Show(armed.GetIcon());
            return true;
        }

        /// <summary>Is the armed rune still present where it was picked from?</summary>
        private static bool SourceHas(Inventory inv)
            => armedChest != null ? RuneChest.Open(armedChest) && RuneChest.Count(armedChest, armed?.m_dropPrefab?.name) > 0
                : inv != null && inv.ContainsItem(armed);

        /// <summary>
        /// Requires armed to be set: chest runes spend one unit by prefab name, bag runes remove
        /// one from the armed item itself.
        /// </summary>
        private static void Consume(Inventory inv)
        {
            if (armedChest != null) RuneChest.Spend(armedChest, armed.m_dropPrefab.name, 1);
            else inv.RemoveItem(armed, 1);
        }
        public static bool Armed => armed != null;

        internal static ItemDrop.ItemData ArmedItem => armed;
        internal static bool ArmedFromChest => armedChest != null;

        /// <summary>A click was handled this frame, so the cursor's own click-to-cancel should not run.</summary>
        internal static void MarkHandled() => handledFrame = Time.frameCount;

        /// <summary>Does the armed rune apply to this item?</summary>
        internal static bool CanTargetArmed(ItemDrop.ItemData item) => CanTarget(armed, item);

        // The armed rune's id when it is a sigil, else null.
        public static string ArmedSigil
        {
            get
            {
                string id = armed?.m_dropPrefab?.name;
                // A rune counts as a sigil when ItemSockets.SigilOf gives non-null for its prefab
                // name.
                if (id == null || PassiveTree.Loot.ItemSockets.SigilOf(id) == null) return null;
                return id;
            }
        }

        /// <summary>
        /// Both fields are cleared together so Armed and ArmedFromChest never disagree.
        /// </summary>
        private static void Disarm()
        {
            armedChest = null;
            armed = null;
            Identify.Cursor.Hide();
        }

        private static bool ShiftHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        // the same rune if this pack has more; else any rune of that kind still in the bag.
        private static bool Rearm(Inventory inv, string rune)
        {
            // A chest rune stays armed while its chest is open and still holds one. A bag rune
            // keeps the same stack if it is still in the bag with stack above zero, else switches
            // to the first bag item with that prefab name; false tells the caller to disarm.
            if (rune == null) return false;
            if (armedChest != null) return RuneChest.Open(armedChest) && RuneChest.Count(armedChest, rune) > 0;
            if (armed != null && inv.ContainsItem(armed) && armed.m_stack > 0) return true;
            foreach (var it in inv.GetAllItems())
                if (it?.m_dropPrefab != null && it.m_dropPrefab.name == rune) { armed = it; return true; }
            return false;
        }
        // The armed rune applies to this item. Null/self is never a target.
        public static bool CanTarget(ItemDrop.ItemData rune, ItemDrop.ItemData item)
        {
            // Items are compared by reference, so a rune never targets its own stack.
            if (rune == null || item == null || item == rune) return false;
            return Loot.RuneActions.CanTarget(rune.m_dropPrefab?.name, item);
        }

        /// <summary>Dress one inventory slot for the armed-rune state: the armed rune itself and legal
        /// targets are full strength, everything else sits DimmedAlpha. With nothing armed, slots are
        /// reset to full alpha.</summary>
        public static void DimSlot(InventoryElement e, ItemDrop.ItemData item)
        {
            if (e == null) return;
            var g = e.GetComponent<CanvasGroup>();
            if (armed == null)
            {
                // With nothing armed, alpha is restored only where a CanvasGroup already exists;
                // none is added.
                if (g != null && g.alpha != 1f) g.alpha = 1f;
                return;
            }
            // The CanvasGroup is added lazily the first time a slot is drawn while armed.
            if (g == null) g = e.gameObject.AddComponent<CanvasGroup>();
            // The armed item stays at full strength. While a sigil is armed every other slot is
            // dimmed whatever CanCarget says; otherwise a legal target gets 1 and any other slot
            // 0.28.
            float a = ReferenceEquals(item, armed) ? 1f
                : ArmedSigil != null ? DimmedAlpha
                : CanTarget(armed, item) ? 1f : DimmedAlpha;
            // Alpha is written only when it changes.
            if (g.alpha != a) g.alpha = a;
        }

        // a rune used on yourself.
        private static bool UseSelfRune(Player p, ItemDrop.ItemData item)
        {
            // Returns true for any self-use rune even when the use fails, so callers treat the
            // click as handled and skip vanilla; the rune is removed only on success, and a
            // failure shows its reason when one is given.
            string id = item?.m_dropPrefab?.name;
            if (p == null || id == null || !Loot.RuneActions.SelfUse(id)) return false;
            if (Loot.RuneActions.UseSelf(id, p, out var why))
            {
                p.GetInventory().RemoveItem(item, 1);
                Runes.CurrencyUsed();
                RuneStats.SelfUsed(id);
                PassiveTree.UI.JewelSfx.Place();
            }
            else if (why != null) p.Message(MessageHud.MessageType.Center, why);
            return true;
        }

        // Make sure the container behind this inventory is writable: true for the local bag, no
        // container, or an owned one; false while someone else owns it.
        public static bool Writable(Inventory holder, out string why)
        {
            why = null;
            // A null holder or the local player's own bag is always writable.
            if (holder == null || holder == Player.m_localPlayer?.GetInventory()) return true;
            // An inventory with no container found, or one this client owns, passes; otherwise why
            // is set for the player.
            var c = ContainerOf(holder);
            if (c == null || c.IsOwner()) return true;
            why = L.Id("ui.rune.chest-busy", "The chest is busy - try again");
            return false;
        }

        public static void Saved(Inventory holder) => holder?.Changed(false, false);

        private static Container ContainerOf(Inventory inv)
        {
            // The open container is tried first, then every Container in the scene is scanned;
            // null when none shares this inventory.
            var open = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
            if (open != null && open.GetInventory() == inv) return open;
            foreach (var c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (c != null && c.GetInventory() == inv) return c;
            return null;
        }

        // apply a rune in whichever pack the target sits in, writing back to it.
        public static bool ApplyIn(Inventory holder, string rune, ItemDrop.ItemData item, out string why, out string done)
        {
            done = null;
            if (!Writable(holder, out why)) return false;
            // For socket-punching runes (KindOfPunch not '\0') the socket kinds are captured
            // before applying, so SocketDeltaFx can show what changed.
            string post = PassiveTree.Loot.ItemSockets.KindOfPunch(rune) != '\0'
                ? PassiveTree.Loot.ItemSockets.Kinds(item) : null;
            // On failure nothing is saved and why carries the reason from Apply.
            if (!Loot.RuneActions.Apply(rune, item, out why, out done, holder)) return false;
            Saved(holder);
            if (post != null) PassiveTree.UI.SocketDeltaFx.Play(holder, item, post);
            return true;
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class OnWorld
        {
            private static void Postfix(ItemDrop __instance)
            {
                var it = __instance.m_itemData;
                if (it == null) return;
                var view = __instance.GetComponent<ZNetView>();
                // Only the network owner of the drop stamps and saves it.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;

                // Irrelevant items lose a stale stamp, saving only if one was removed.
                if (!Relevant(it)) { if (Unstamp(it)) __instance.Save(); return; }

                // Settle runs even for picked-up or already-born items, and is saved when it
                // reports a change.
                if (ItemCorruption.Settle(it)) __instance.Save();

                // Picked-up or already-born items are left as they are.
                if (it.m_pickedUp) return;
                if (it.m_customData != null && it.m_customData.ContainsKey(BornKey)) return;
                Birth(it);
                __instance.Save();
            }
        }

        // The point where an item comes into being in an inventory.
        [HarmonyPatch]
        private static class OnCreate
        {
            /// <summary>
            /// Door resolves one AddItem overload by its exact parameter list; when it is null,
            /// Prepare returns false and Harmony skips this patch.
            /// </summary>
            private static MethodBase Door =>
                PassiveTree.GameMethods.Exact(typeof(Inventory), "AddItem",
                    new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) },
                    typeof(ItemDrop.ItemData));

            private static bool Prepare() => Door != null;
            private static MethodBase TargetMethod() => Door;

            private static void Postfix(ItemDrop.ItemData __result)
            {
                // Every item this AddItem overload returns is passed to Birth.
                if (__result != null) Identify.Birth(__result);
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        private static class OnDrop
        {
            private static void Postfix(ItemDrop __result)
            {
                var it = __result != null ? __result.m_itemData : null;
                if (it == null) return;
                var view = __result.GetComponent<ZNetView>();
                // Only the owner of the dropped object writes stamps.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;

                if (!Relevant(it))
                {
                    if (Unstamp(it)) __result.Save();
                    return;
                }

                bool settled = ItemCorruption.Settle(it);

                // Already born: the only possible change is from Settle, so save only then.
                if (it.m_customData != null && it.m_customData.ContainsKey(BornKey))
                { if (settled) __result.Save(); return; }
                // A piece already picked up is the live item: keep it as it is, only mark it known.
                if (it.m_pickedUp) { Known(it); __result.Save(); return; }
                // A fresh, never picked-up item is born on its first drop and saved.
                Birth(it);
                __result.Save();
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class NoEquip
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only players are blocked; returning false skips vanilla EquipItem and reports
                // failure through __result.
                if (!(__instance is Player player) || !Unidentified(item)) return true;
                // The message goes only to the local player and is not shown while loading.
                if (player == Player.m_localPlayer && !player.m_isLoading) TellNeedsIdentify();
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class OnSpawn
        {
            private static void Postfix(Player __instance)
            {
                // Every item the local player spawns with has stale stamps stripped and is marked
                // known, so gear already carried never turns unidentified; Changed runs only when
                // something was unstamped.
                if (__instance != Player.m_localPlayer) return;
                bool swept = false;
                foreach (var it in __instance.GetInventory().GetAllItems())
                {
                    swept |= Unstamp(it);
                    Known(it);
                }
                if (swept) __instance.GetInventory().Changed(false, false);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class SelfRuneUse
        {
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                var p = Player.m_localPlayer;
                // Only the local player using an item from their own bag is intercepted.
                if (__instance != p || p == null || item == null) return true;
                if (inventory != null && inventory != p.GetInventory()) return true;
                if (!p.GetInventory().ContainsItem(item)) return true;
                // Vanilla UseItem is skipped exactly when UseSelfRune took the item.
                return !UseSelfRune(p, item);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static class RuneRightClick
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
            {
                var p = Player.m_localPlayer;
                // Any right-click while armed cancels the selection, whatever item was clicked.
                if (armed != null)
                {
                    Disarm();
                    p?.Message(MessageHud.MessageType.Center, L.Id("ui.identify.cancel", "Cancelled"));
                    return false;
                }
                // Only items in the local player's own bag can be armed this way.
                if (p == null || item?.m_dropPrefab == null || grid == null || grid.GetInventory() != p.GetInventory()) return true;
                string id = item.m_dropPrefab.name;
                if (UseSelfRune(p, item)) return false;
                // Items that are neither self-use nor targeting runes fall through to vanilla.
                if (!Loot.RuneActions.Targets(id)) return true;
                // The bag item itself is armed, so Consume removes from this stack.
                armed = item;
                Identify.Cursor.Show(item.GetIcon());
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class RuneTarget
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
            {
                // Nothing armed: vanilla handles the click.
                if (armed == null) return true;
                // Set before any early return so Cursor.LateUpdate does not also cancel on this
                // click.
                handledFrame = Time.frameCount;
                var p = Player.m_localPlayer;
                var bag = p?.GetInventory();
                // If the rune is gone from where it was picked, disarm and let vanilla handle the
                // click normally.
                if (p == null || bag == null || !SourceHas(bag)) { Disarm(); return true; }
                // Clicking empty space or the rune itself cancels.
                if (item == null || item == armed) { Disarm(); return false; }

                string rune = armed.m_dropPrefab?.name;
                // Corrupted items refuse every rune except insight, IsWhet runes, ascension runes
                // and sigils; shift keeps the rune armed for another try.
                if (rune != InsightRune && !CraftItems.IsWhet(rune) && !Loot.ItemAscension.Is(rune)
                    && ArmedSigil == null && ItemCorruption.Is(item))
                {
                    ItemCorruption.TellCannotModify();
                    if (!ShiftHeld) Disarm();
                    return false;
                }

                if (ArmedSigil != null)
                {
                    var holder = grid != null ? grid.GetInventory() : null;
                    // Row-major slot index: width 8 and grid position (3,2) give 2*8+3 = 19,
                    // bounds-checked against the grid's elements.
                    int index = holder != null ? item.m_gridPos.y * holder.GetWidth() + item.m_gridPos.x : -1;
                    // The rune chest window's element is preferred; the grid slot is the fallback.
                    var element = PassiveTree.UI.RuneChestWindow.WorkingElement(item)
                        ?? (grid != null && index >= 0 && index < grid.m_elements.Count ? grid.m_elements[index] : null);
                    // A negative socket means none is under the mouse, and Insert is used instead
                    // of InsertAt.
                    int socket = Loot.ItemSockets.SocketUnderMouse(element);
                    // Writability is checked before any change; on refusal the rune stays armed.
                    if (!Writable(holder, out var busy))
                    {
                        p.Message(MessageHud.MessageType.Center, busy);
                        return false;
                    }
                    string shattered = null;
                    bool placed = socket >= 0
                        ? Loot.ItemSockets.InsertAt(item, rune, socket, true, out shattered)
                        : Loot.ItemSockets.Insert(item, rune);
                    if (placed) Saved(holder);
                    // InsertAt can shatter the sigil already in that socket, and shattered holds
                    // its id for the effect.
                    if (placed && shattered != null)
                        PassiveTree.UI.SigilShatterFx.Play(element, socket, Loot.ItemSockets.IconOf(shattered), shattered);
                    if (!placed)
                    {
                        p.Message(MessageHud.MessageType.Center, Loot.ItemSockets.Refusal(item, rune, socket));
                        return false;
                    }
                    PassiveTree.UI.RuneFlash.Play(item);
                    // The rune is consumed only after a successful placement.
                    Consume(bag);
                    Runes.CurrencyUsed();
                    if (!ShiftHeld || !Rearm(bag, rune)) Disarm();
                    PassiveTree.UI.ItemTooltip.RefreshCurrent();
                    PassiveTree.UI.JewelSfx.Place();
                    return false;
                }

                var target = grid != null ? grid.GetInventory() : null;
                bool fromChest = armedChest != null;
                // Only chest runes capture kinds here; bag runes get the same effect inside
                // ApplyIn.
                string kindsBefore = fromChest && Loot.ItemSockets.KindOfPunch(rune) != '\0'
                    ? Loot.ItemSockets.Kinds(item) : null;
                string why, done;
                // Consume below is skipped for chest runes, which go through RuneChest.Craft
                // instead.
                bool applied = fromChest
                    ? RuneChest.Craft(armedChest, target, rune, item, out why, out done)
                    : ApplyIn(target, rune, item, out why, out done);
                if (!applied)
                {
                    // A failure without a reason falls back to a generic message; shift keeps the
                    // rune armed.
                    p.Message(MessageHud.MessageType.Center, why ?? L.Id("rune.why.target", "This rune cannot be used on that item"));
                    if (!ShiftHeld) Disarm();
                    return false;
                }

                bool corruption = rune == "PT_RuneOfCorruption";
                // A corruption rune whose outcome was Destroy plays the shatter effect; every
                // other case flashes LastResult, or the item when that is null.
                if (corruption && ItemCorruption.Last == ItemCorruption.Outcome.Destroy)
                    PassiveTree.UI.CorruptionFx.Shatter(grid, item);
                else
                    PassiveTree.UI.RuneFlash.Play(Loot.RuneActions.LastResult ?? item);
                if (corruption && done != null) p.Message(MessageHud.MessageType.Center, done);
                if (!fromChest) Consume(bag);
                if (kindsBefore != null) PassiveTree.UI.SocketDeltaFx.Play(target, item, kindsBefore);
                Runes.CurrencyUsed();
                if (!ShiftHeld || !Rearm(bag, rune)) Disarm();
                PassiveTree.UI.ItemTooltip.RefreshCurrent();
                PassiveTree.UI.JewelSfx.Craft();
                // A tier-up adds a second flash, sound and message after the normal craft
                // feedback.
                if (Loot.RuneActions.LastTierUp)
                {
                    PassiveTree.UI.RuneFlash.Play(item);
                    PassiveTree.UI.JewelSfx.Ascend();
                    p.Message(MessageHud.MessageType.Center, L.Id("rune.done.tier-up", "+1 affix tier"));
                    PassiveTree.UI.ItemTooltip.RefreshCurrent();
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class OnHide
        {
            /// <summary>
            /// Closing the inventory always drops the selection.
            /// </summary>
            private static void Postfix() => Disarm();
        }

        // The armed rune's icon, following the mouse.
        private sealed class Cursor : MonoBehaviour
        {
            /// <summary>
            /// One shared instance is created on first Show and kept across scene loads.
            /// </summary>
            private static Cursor one;
            private UnityEngine.UI.Image img;
            private RectTransform rt;
            private Canvas canvas;
            private const float Scale = 0.65f;

            public static void Show(Sprite icon)
            {
                if (one == null)
                {
                    var root = new GameObject("PT_UseCursor");
                    DontDestroyOnLoad(root);
                    one = root.AddComponent<Cursor>();
                    one.canvas = root.AddComponent<Canvas>();
                    one.canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    // A screen-space overlay canvas at sorting order 5000 draws the icon above the
                    // inventory UI.
                    one.canvas.sortingOrder = 5000;
                    var pic = new GameObject("Icon");
                    pic.transform.SetParent(root.transform, false);
                    one.img = pic.AddComponent<UnityEngine.UI.Image>();
                    // raycastTarget off so the icon never takes clicks meant for the slot beneath
                    // it.
                    one.img.raycastTarget = false;
                    one.img.preserveAspect = true;
                    one.rt = one.img.rectTransform;
                    one.rt.sizeDelta = new Vector2(64f, 64f) * Scale;
                    one.rt.pivot = new Vector2(0.5f, 0.5f);
                }
                one.img.sprite = icon;
                // A null icon hides the cursor instead of drawing an empty image.
                one.gameObject.SetActive(icon != null);
            }

            public static void Hide()
            {
                if (one != null) one.gameObject.SetActive(false);
            }

            private void LateUpdate()
            {
                // Hides itself once nothing is armed, whichever path cleared it.
                if (armed == null) { gameObject.SetActive(false); return; }
                // A chest rune is dropped as soon as its chest closes.
                if (armedChest != null && !RuneChest.Open(armedChest)) { Disarm(); return; }
                // Size follows screen height against 1080, floored at 0.5: at 2160 px the icon is
                // 64*2*0.65 = 83.2 px, at 480 px it is 64*0.5*0.65 = 20.8 px.
                float ui = Mathf.Max(0.5f, Screen.height / 1080f);
                rt.sizeDelta = new Vector2(64f, 64f) * ui * Scale;
                rt.position = Input.mousePosition;
                // A left click that no patch marked as handled this frame cancels the selection.
                if (Input.GetMouseButtonDown(0) && handledFrame != Time.frameCount) Disarm();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class OnEsc
        {
            private static void Prefix()
            {
                // Esc drops an armed rune before InventoryGui.Update runs for the frame.
                if (armed != null && Input.GetKeyDown(KeyCode.Escape)) Disarm();
            }
        }
    }
}
