/*
 * Lets the player mark items in the local player's bag and delete them after a yes/no
 * confirmation. A plate copied from the inventory weight plate enters the mode. Harmony patches on
 * InventoryGui send item clicks to Toggle, handle Enter, Escape and right click, and build the
 * plate and paint per-cell marks on every visible frame. The patches share state through static
 * fields: the marked set, popupOpen, and keepOpenFrame, which stops a Hide in the same frame as a
 * key handled here. Accept removes the marked items that are still in the bag and not equipped,
 * raises Deleted for each, then leaves the mode.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // Режим удаления предметов из сумки: предметы отмечаются кликом и удаляются
    // после подтверждения.
    public static class TrashMode
    {
        /// <summary>
        /// Items are held by reference. Toggle adds and removes them, Enter and Exit clear the set,
        /// and Decline keeps it, so marks survive a refused confirmation.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> marked =
            new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// Built once in Build; the Unity null check lets Build run again if the plate object is
        /// destroyed.
        /// </summary>
        private static RectTransform plate;
        private static Image icon;
        private static TMP_Text caption;
        /// <summary>
        /// Hammer and check sprites are looked up in Build; when check is not found, Refresh keeps
        /// showing the hammer.
        /// </summary>
        private static Sprite hammer;
        private static Sprite check;
        /// <summary>
        /// Cached by CursorTexture after the first successful build.
        /// </summary>
        private static Texture2D cursor;
        /// <summary>
        /// Set only by Ask and cleared by Accept, Decline and Exit. It blocks a second popup and
        /// makes the Update prefix handle only Enter and Escape.
        /// </summary>
        private static bool popupOpen;
        /// <summary>
        /// The value is compared with Time.frameCount, so it has effect only in the frame it was
        /// set; the initial -1 never matches.
        /// </summary>
        private static int keepOpenFrame = -1; // кадр, в котором клавишу уже обработал режим: окно не закрываем
        /// <summary>
        /// One overlay image per grid cell, created lazily by Paint and reused after that.
        /// </summary>
        private static readonly Dictionary<InventoryElement, Image> marks =
            new Dictionary<InventoryElement, Image>();
        private static Sprite markSprite;
        /// <summary>
        /// Reads InventoryGrid's private m_elements list so Paint can walk every cell.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>>
            elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        public static bool Active { get; private set; }
        /// <summary>
        /// Raised once per item actually removed, after all removals; a handler that throws is
        /// reported and the other items are still processed.
        /// </summary>
        public static event Action<ItemDrop.ItemData> Deleted;
        public static bool PopupOpen => popupOpen;
        public static int Count => marked.Count;
        public static bool IsMarked(ItemDrop.ItemData it) => it != null && marked.Contains(it);
        /// <summary>
        /// True only when the plate icon exists and shows the check sprite, which Refresh sets only
        /// while Active with at least one mark.
        /// </summary>
        public static bool PlateShowsCheck =>
            icon && icon.sprite == check && check != null;

        // Клик по плате: перетаскиваемый предмет из сумки сразу отмечается и
        // спрашивается подтверждение; иначе клик входит в режим, выходит из
        // пустого режима или спрашивает подтверждение для отмеченных.
        public static void Press()
        {
            if (!PlateClick.Guard()) return;
            InventoryGui gui = InventoryGui.instance;
            Player me = Player.m_localPlayer;
            // A dragged item counts only if it was picked up from the local player's own
            // inventory; a drag from a chest gives null here.
            ItemDrop.ItemData it = gui != null && me != null && gui.m_dragInventory == me.GetInventory()
                ? gui.m_dragItem : null;
            // An unequipped dragged item is marked at once. Enter runs before Add because Enter
            // clears the set; Enter also cancels the drag. Ask then opens the confirmation.
            if (it != null && !me.IsItemEquiped(it))
            {
                if (!Active) Enter();
                marked.Add(it);
                Refresh();
                Ask();
                return;
            }
            // With no drag, a press outside the mode only enters it.
            if (!Active)
            {
                Enter();
                return;
            }
            // Inside the mode, a press with nothing marked leaves it; otherwise it asks for
            // confirmation.
            if (marked.Count == 0) Exit();
            else Ask();
        }

        public static void Enter()
        {
            InventoryGui gui = InventoryGui.instance;
            // Entering only works while the inventory is visible, so a press with the inventory
            // hidden does nothing.
            if (gui == null || !InventoryGui.IsVisible()) return;
            // The dragged item is dropped from the hand, so later clicks mark items instead of
            // moving them.
            if (gui.m_dragItem != null) gui.SetupDragItem(null, null, 1);
            Active = true;
            marked.Clear();
            UiLive.Prune(marks);
            Texture2D c = CursorTexture();
            // The hotspot (6,6) sits near the top-left of the 32×32 hammer. If no texture can be
            // built, the normal cursor stays.
            if (c != null) Cursor.SetCursor(c, new Vector2(6, 6), CursorMode.Auto);
            Refresh();
        }

        public static void Exit()
        {
            bool wasActive = Active;
            Active = false;
            marked.Clear();
            // The cursor is reset only if the mode was active, so calling Exit while already
            // inactive leaves the cursor alone.
            if (wasActive) Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            if (popupOpen)
            {
                popupOpen = false;
                // The popup is popped only if one is still visible.
                if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
            }
            Refresh();
        }

        // Спрашиваем подтверждение, только если никакое окно сейчас не открыто.
        private static void Ask()
        {
            // Also skipped when no popup instance exists. The count in the question is taken at
            // push time.
            if (popupOpen || UnifiedPopup.IsVisible() || UnifiedPopup.instance == null) return;
            // The flag is set before the push, so another call cannot stack a second confirmation.
            popupOpen = true;
            UnifiedPopup.Push(new YesNoPopup(L.Id("ui.trash.title", "Delete items"),
                string.Format(L.Id("ui.trash.ask", "Delete {0} items forever? They will be gone from the game."), marked.Count),
                Accept, Decline));
        }

        public static void Accept()
        {
            // Closes the confirmation first, whether Accept came from the Yes button or the Enter
            // key.
            if (popupOpen)
            {
                popupOpen = false;
                if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
            }
            Player me = Player.m_localPlayer;
            int removed = 0;
            if (me != null)
            {
                Inventory inv = me.GetInventory();
                // Items that left the bag or were equipped after marking fail the checks and are
                // skipped silently. Example: three marked, one equipped since, gives removed 2 and
                // two Deleted events.
                List<ItemDrop.ItemData> gone = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData it in marked)
                    if (it != null && inv.ContainsItem(it) && !me.IsItemEquiped(it)
                        && inv.RemoveItem(it))
                    {
                        removed++;
                        gone.Add(it);
                    }
                // Сперва последствия для всех удалённых, и только потом сообщение.
                foreach (ItemDrop.ItemData it in gone)
                    try { Deleted?.Invoke(it); }
                    catch (Exception ex) { Guard.Report("delete: after-effects", ex); }
                if (removed > 0)
                    me.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("ui.trash.done", "Deleted: {0}"), removed), 0, null);
            }
            // Exit runs even when nothing was removed or there is no local player, so the mode
            // always ends after Accept.
            Exit();
        }

        public static void Decline()
        {
            // Called by the No button or by Escape from the Update prefix; only the popup closes.
            if (popupOpen)
            {
                popupOpen = false;
                if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
            }
            // Режим и отметки остаются и ждут новых нажатий.
            Refresh();
        }

        // Плата — копия платы веса в панели инвентаря: значок молота вместо
        // значка веса, надпись вместо числа.
        private static void Build(InventoryGui gui)
        {
            // Called on every visible frame from the Update postfix, but it builds only while the
            // plate is missing and the weight text exists to serve as a template.
            if (plate || gui == null || gui.m_weight == null) return;
            // The parent of the weight text is the whole weight plate, which is used as the
            // template root.
            RectTransform root = (RectTransform)gui.m_weight.transform.parent;
            var results = new PassiveTree.Gear.NativeVisual(root, root.parent);
            plate = results.Root; plate.name = "TrashMode";
            caption = results.Get<TMP_Text>(gui.m_weight);
            // Of the copied children, only the background, the weight icon and the weight text
            // stay active; the copied icon's Image becomes the icon that Refresh swaps.
            foreach (Transform c in root)
            {
                RectTransform r = results.Node(c);
                if (r == null) continue;
                if (c.name != "bkg" && c.name != "weight_icon" && c != gui.m_weight.transform)
                    r.gameObject.SetActive(false);
                else
                {
                    if (c.name == "weight_icon") icon = r.GetComponent<Image>();
                }
            }
            // Comes from the Hammer prefab's item icon; it stays null if ObjectDB or the prefab is
            // not available yet.
            hammer = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
            check = FindSprite("checkmark", "Checkmark", "checkbox_marker", "check");
            Image back = results.Node(root.Find("bkg"))?.GetComponent<Image>() ?? plate.GetComponent<Image>();
            // Enabled images become raycast targets so a click anywhere on the plate reaches it.
            foreach (Image i in plate.GetComponentsInChildren<Image>(true))
                if (i.enabled) i.raycastTarget = true;
            PlateClick.HitArea(plate);
            Button b = plate.gameObject.AddComponent<Button>();
            b.targetGraphic = back;
            b.transition = Selectable.Transition.ColorTint;
            // With navigation off, keyboard or gamepad navigation does not select the plate.
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            b.onClick.AddListener(Press);
            plate.gameObject.AddComponent<PlateClick>().Act = Press;
            var tip = plate.gameObject.AddComponent<UITooltip>();
            tip.Set(L.Id("ui.trash.tip-title", "Delete items"),
                L.Id("ui.trash.tip",
                    "Mark items in the bag with the hammer, then press the check mark to delete them for good. Right click, Escape or Tab cancel."));
            Refresh();
        }

        private static Sprite FindSprite(params string[] names)
        {
            // Searches every loaded sprite, including ones not in the scene. The first sprite in
            // that list whose name equals any candidate wins, whatever the order of the names.
            foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                foreach (string n in names)
                    if (s != null && s.name == n) return s;
            return null;
        }

        // Значок: молот, а в режиме с отметками — галочка. Надпись: «Удалить»
        // вне режима, «Отметить» без отметок, иначе число отмеченных.
        private static void Refresh()
        {
            if (icon)
            {
                // Example: Active with 3 marks shows the check, a reddish tint and the caption "✓
                // 3"; Active with none shows the hammer, tinted, and the marking caption.
                icon.sprite = Active && check != null && marked.Count > 0 ? check : hammer;
                icon.preserveAspect = true;
                icon.color = Active ? new Color(1f, 0.55f, 0.5f) : Color.white;
            }
            if (caption)
                caption.text = Active
                    ? (marked.Count > 0
                        ? "✓ " + marked.Count
                        : L.Id("ui.trash.marking", "Mark"))
                    : L.Id("ui.trash.label", "Delete");
        }

        // Метка отмеченного — значок в правом верхнем углу ячейки.
        private static void Paint(InventoryGui gui)
        {
            // Runs each visible frame after Build. It shows a mark on cells whose current item is
            // marked and hides the rest, so moved, removed or unmarked items lose their mark
            // without extra bookkeeping.
            InventoryGrid grid = gui.m_playerGrid;
            if (grid == null) return;
            Inventory inv = grid.GetInventory();
            if (inv == null) return;
            foreach (InventoryElement el in elements(grid))
            {
                if (el == null) continue;
                // The item is found by the cell's grid position, so a mark follows the item in
                // that cell on every repaint.
                ItemDrop.ItemData it = inv.GetItemAt(el.Position.x, el.Position.y);
                bool on = Active && it != null && marked.Contains(it);
                marks.TryGetValue(el, out Image m);
                // The overlay is created once per cell and cached. Anchors from 0.55 to 1 put it
                // in the top-right 45% of the cell.
                if (on && m == null)
                {
                    var go = new GameObject("PT_TrashMark", typeof(RectTransform));
                    m = go.AddComponent<Image>();
                    m.transform.SetParent(el.transform, false);
                    RectTransform tr = m.rectTransform;
                    tr.anchorMin = new Vector2(0.55f, 0.55f);
                    tr.anchorMax = Vector2.one;
                    tr.offsetMin = tr.offsetMax = Vector2.zero;
                    m.sprite = MarkSprite();
                    m.raycastTarget = false;
                    marks[el] = m;
                }
                if (m != null)
                {
                    m.enabled = on;
                    m.transform.SetAsLastSibling(); // поверх иконки и полоски прочности
                }
            }
        }

        private static Sprite MarkSprite()
        {
            if (markSprite != null) return markSprite;
            // Красный круг с белым крестом.
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "PT_trash_mark" };
            Color32[] px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float ex = x - 15.5f, ey = y - 15.5f;
                    float d = Mathf.Sqrt(ex * ex + ey * ey);
                    bool ring = d < 15f;
                    bool tick = Mathf.Abs(Mathf.Abs(ex) - Mathf.Abs(ey)) < 2.6f && d < 10f;
                    px[y * 32 + x] = tick ? new Color32(255, 240, 230, 255)
                        : ring ? new Color32(200, 30, 25, 235)
                        : new Color32(0, 0, 0, 0);
                }
            t.SetPixels32(px);
            t.Apply();
            // Kept across scene loads and cached in markSprite, so it is drawn only once.
            UnityEngine.Object.DontDestroyOnLoad(t);
            return markSprite = Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        }

        // Курсор — значок молота, сжатый до 32×32. Готовим один раз.
        private static Texture2D CursorTexture()
        {
            if (cursor != null) return cursor;
            Sprite s = hammer ?? ObjectDB.instance?.GetItemPrefab("Hammer")
                ?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
            // With no hammer icon this returns null, and Enter keeps the normal cursor.
            if (s == null || s.texture == null) return null;
            Rect r = s.textureRect;
            int w = 32, h = 32;
            // The whole sprite texture is blitted into a temporary render texture so ReadPixels
            // can read the sprite's rectangle from it.
            var tmp = RenderTexture.GetTemporary(s.texture.width, s.texture.height, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(s.texture, tmp);
                RenderTexture.active = tmp;
                var read = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
                // Only the sprite's textureRect is read, so an icon that sits inside an atlas is
                // cut out correctly.
                read.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);
                read.Apply();
                cursor = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "PT_trash_cursor" };
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        cursor.SetPixel(x, y, read.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h));
                cursor.Apply();
                UnityEngine.Object.Destroy(read);
                UnityEngine.Object.DontDestroyOnLoad(cursor);
            }
            finally
            {
                // The previous active render texture is restored and the temporary one released
                // even if reading throws.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(tmp);
            }
            return cursor;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        private static class InventoryGui_Update
        {
            private static void Prefix(InventoryGui __instance)
            {
                // Runs before the game's own inventory update, so the keys are handled here first.
                if (!InventoryGui.IsVisible()) return;
                if (popupOpen)
                {
                    // Пока открыто подтверждение: Enter — удалить, Escape — отказаться.
                    if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    {
                        // Marks this frame so a Hide that the same Enter key causes later in this
                        // frame is skipped.
                        keepOpenFrame = Time.frameCount;
                        Accept();
                    }
                    else if (Input.GetKeyDown(KeyCode.Escape)) { keepOpenFrame = Time.frameCount; Decline(); }
                    return;
                }
                if (!Active) return;
                // Escape or right mouse button leaves the mode; the frame is marked so the same
                // key does not also close the inventory.
                if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
                {
                    keepOpenFrame = Time.frameCount;
                    Exit();
                }
            }

            private static void Postfix(InventoryGui __instance)
            {
                if (!InventoryGui.IsVisible()) return;
                // Errors are reported here so they do not reach the game's Update.
                try
                {
                    Build(__instance);
                    if (plate) Paint(__instance);
                }
                catch (Exception ex) { Guard.Report("trash mode", ex); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static class InventoryGui_Hide
        {
            /// <summary>
            /// Returning false skips the game's Hide in a frame where this mode used the key, so an
            /// Escape that closes the popup or leaves the mode keeps the inventory open.
            /// </summary>
            private static bool Prefix() => keepOpenFrame != Time.frameCount;

            private static void Postfix()
            {
                if (keepOpenFrame == Time.frameCount) return; // окно не закрывали: режим жив
                // When the inventory really closes, the mode ends and any open confirmation is
                // popped.
                if (Active || popupOpen) Exit();
            }
        }

        // Пока режим корзины действует, игра не должна брать предмет на руку.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        private static class InventoryGui_OnSelectedItem
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
            {
                // While the mode is on, every item click is swallowed: items in the player's grid
                // toggle, and clicks in another grid do nothing.
                if (!Active) return true;
                if (grid == __instance.m_playerGrid && item != null) Toggle(item);
                return false; // предмет в обычной панели не берём, а помечаем для удаления
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
        private static class InventoryGui_OnRightClickItem
        {
            private static bool Prefix(bool __runOriginal)
            {
                if (!__runOriginal) return false; // другое расширение уже обработало щелчок
                // Щелчок правой кнопкой, которым режим выключен в этом кадре,
                // игре не отдаём.
                if (!Active && keepOpenFrame != Time.frameCount) return true;
                // A right click ends the mode if the Update prefix has not already done so this
                // frame; either way the click is not passed on to the game.
                if (Active) Exit();
                return false;
            }
        }

        // Клик помечает предмет, повторный клик снимает метку. Надетое не помечаем.
        public static bool Toggle(ItemDrop.ItemData item)
        {
            Player me = Player.m_localPlayer;
            // Returns false when the mode is off, the item is null or there is no local player.
            if (!Active || item == null || me == null) return false;
            if (me.IsItemEquiped(item))
            {
                me.Message(MessageHud.MessageType.Center,
                    L.Id("ui.trash.worn", "Worn items can't be deleted"), 0, null);
                return false;
            }
            // Remove returns false when the item is absent, so one call flips membership.
            if (!marked.Remove(item)) marked.Add(item);
            Refresh();
            return true;
        }
    }
}
