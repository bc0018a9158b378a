/*
 * Replaces the game's item tooltip text with a custom sheet built from the item, and keeps a set
 * of probe methods that return the same data as plain strings. Each UITooltip is bound to an item
 * through the owners table. Render then reads that item, and Draw sizes the game's text element,
 * builds a child object named BodyName, fills it from Build's model and stretches the text to the
 * sheet's height. If any step throws, Render removes the partial sheet and restores the game's own
 * text. Holding Alt over a pinned tooltip keeps the sheet in place, and Pin/Unpin add and remove
 * hover behaviour on linked words and icons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Bag;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public static partial class ItemTooltip
    {
        internal static bool Plain;
        private const string BodyName = "PT_ItemBody";
        internal const float NaturalWidth = 400f;
        private const float Wide = 400f;

        private static GameObject cellPrefab;

        /// <summary>
        /// Makes AltHeld report true whatever keys are pressed.
        /// </summary>
        internal static bool ForceAlt;
        /// <summary>
        /// Per-thread switch and one of the three inputs to Details.
        /// </summary>
        [ThreadStatic] private static bool allShown;
        private static bool detailed, pinned;
        /// <summary>
        /// Render stores the drawn tooltip here together with a pass count of two, but only when
        /// the settling flag is off.
        /// </summary>
        private static UITooltip settleOwner;
        private static int settlePasses;
        private static bool settling;
        /// <summary>
        /// The body object most recently created by Draw; Holding requires it to be non-null.
        /// </summary>
        private static GameObject sheetGo;
        /// <summary>
        /// hideAsked makes Unpin hide the tooltip once; dumped limits Dump to one hierarchy log per
        /// run.
        /// </summary>
        private static bool hideAsked, dumped;

        /// <summary>
        /// Set briefly by the probe methods so that Build sees Details as on; it is per-thread, and
        /// every probe restores the previous value.
        /// </summary>
        [ThreadStatic] private static bool probeDetails;

        private static ItemDrop.ItemData tipItem, wornItem;
        private static float wornAt;
        private static StatSet wornSet;

        private static string lastTypeKey;

        /// <summary>
        /// Asks each registered source for rows in order. A source that throws is reported and
        /// skipped, and so is one that returns null. Rows with an empty key are dropped, and a null
        /// value becomes an empty string. Each kept row is added to Main with the token "pov_prop:"
        /// plus its key, and rows with the same key are not merged.
        /// </summary>
        private static void PropertyRowsOf(Model m, ItemDrop.ItemData item)
        {
            foreach (Func<ItemDrop.ItemData, IEnumerable<KeyValuePair<string, string>>> source in PropertyRows)
            {
                IEnumerable<KeyValuePair<string, string>> rows = null;
                try { rows = source(item); }
                catch (Exception oops) { Guard.Report("tooltip property rows", oops); }
                if (rows == null) continue;
                foreach (KeyValuePair<string, string> row in rows)
                {
                    if (string.IsNullOrEmpty(row.Key)) continue;
                    m.Main.Add(new Core { Token = "pov_prop:" + row.Key, Label = row.Key, Value = row.Value ?? "" });
                }
            }
        }

        /// <summary>
        /// The first non-empty hint in registration order wins. A source that throws is reported
        /// and the next one is tried. A null item, or no source giving a hint, yields null.
        /// </summary>
        public static string UseHintOf(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            foreach (Func<ItemDrop.ItemData, string> source in UseHints)
            {
                string hint = null;
                try { hint = source(item); }
                catch (Exception oops) { Guard.Report("tooltip use hint", oops); }
                if (!string.IsNullOrEmpty(hint)) return hint;
            }
            return null;
        }

        /// <summary>
        /// Creates the tooltip's Owner entry on first use and overwrites its Item. Passing null
        /// keeps the entry but clears the item, so OwnerOf then returns null.
        /// </summary>
        private static void SetOwner(UITooltip tooltip, ItemDrop.ItemData item)
        {
            owners.GetValue(tooltip, _ => new Owner()).Item = item;
        }

        private static ItemDrop.ItemData OwnerOf(UITooltip tooltip)
        {
            Owner owner;
            return tooltip != null && owners.TryGetValue(tooltip, out owner) ? owner.Item : null;
        }

        /// <summary>
        /// Passes force so that Render redraws even while the tooltip is pinned and Alt is held.
        /// </summary>
        public static void RefreshCurrent()
        {
            UITooltip current = UITooltip.m_current;
            if (current != null && UITooltip.m_tooltip != null) Render(current, true);
        }

        internal static void Bind(UITooltip tooltip, ItemDrop.ItemData item)
        {
            if (tooltip == null || item == null) return;
            SetOwner(tooltip, item);
        }

        /// <summary>
        /// The tooltip prefab is chosen in this order: the inventory cell's prefab, then whatever
        /// the component already has, then TooltipPrefabs.Find. The item is replaced by
        /// RecipePreview's result before binding, so the bound item and the game text passed to Set
        /// come from the same object.
        /// </summary>
        internal static UITooltip ForItem(GameObject host, ItemDrop.ItemData item)
        {
            if (host == null || item == null) return null;
            UITooltip tooltip = host.GetComponent<UITooltip>() ?? host.AddComponent<UITooltip>();
            GameObject prefab = CellPrefab();
            if (prefab != null) tooltip.m_tooltipPrefab = prefab;
            else if (tooltip.m_tooltipPrefab == null) tooltip.m_tooltipPrefab = TooltipPrefabs.Find();
            item = PassiveTree.Loot.ItemBaseRolls.RecipePreview(item);
            Bind(tooltip, item);
            tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1), null, default(Vector2));
            return tooltip;
        }

        /// <summary>
        /// A null result is not kept in the cache, so the lookup runs again on later calls until
        /// the inventory grid's element prefab has a UITooltip child.
        /// </summary>
        internal static GameObject CellPrefab()
        {
            if (cellPrefab != null) return cellPrefab;
            InventoryGui inventory = InventoryGui.instance;
            GameObject element = inventory != null && inventory.m_playerGrid != null ? inventory.m_playerGrid.m_elementPrefab : null;
            UITooltip borrowed = element != null ? element.GetComponentInChildren<UITooltip>(true) : null;
            return cellPrefab = borrowed != null ? borrowed.m_tooltipPrefab : null;
        }

        internal static ItemDrop.ItemData BoundItem(UITooltip tooltip)
        {
            return OwnerOf(tooltip);
        }

        /// <summary>
        /// Keeps the owner entry but clears its item, so Render removes the sheet and leaves the
        /// game's text.
        /// </summary>
        internal static void Unbind(UITooltip tooltip)
        {
            if (tooltip != null) SetOwner(tooltip, null);
        }

        /// <summary>
        /// Destroys the custom body on the shared tooltip object before hiding it, so that the next
        /// item shown in that object does not carry a stale sheet.
        /// </summary>
        public static void Forget()
        {
            GameObject go = UITooltip.m_tooltip;
            if (go != null)
            {
                Transform body = Utils.FindChild(go.transform, BodyName);
                if (body != null) UnityEngine.Object.Destroy(body.gameObject);
            }
            UITooltip.HideTooltip();
        }

        internal static bool AltHeld
        {
            get { return ForceAlt || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt); }
        }

        /// <summary>
        /// True when Alt is held or forced, when allShown is set on this thread, or while a probe
        /// has set probeDetails.
        /// </summary>
        internal static bool Details
        {
            get { return AltHeld || allShown || probeDetails; }
        }

        /// <summary>
        /// The listed item types count only when they cannot stack (a max stack size of 1 or less)
        /// or when they are jewels; any other type counts only as a jewel. For example, a Tool with
        /// max stack 1 returns true, while a Material stacking to 50 returns false unless Jewels.Is
        /// accepts it.
        /// </summary>
        private static bool Equipment(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return item.m_shared.m_maxStackSize <= 1 || Jewels.Is(item);
            }
            return Jewels.Is(item);
        }

        internal static bool Pinned { get { return pinned; } }

        internal static bool Wanted
        {
            get { return Plugin.CustomItemTooltip != null && Plugin.CustomItemTooltip.Value; }
        }

        /// <summary>
        /// Requires all of these at once: the custom tooltip is enabled, Alt is held, Identify is
        /// not armed, the shared tooltip exists and is active, and a sheet has been drawn.
        /// </summary>
        private static bool Holding()
        {
            return Wanted && AltHeld && !Identify.Armed && UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf && sheetGo != null;
        }

        /// <summary>
        /// Tests the pointer against the tooltip's first child, which is read as its frame. Returns
        /// false when the tooltip is missing, hidden or has no children.
        /// </summary>
        private static bool OverTooltip()
        {
            GameObject go = UITooltip.m_tooltip;
            if (go == null || !go.activeSelf || go.transform.childCount == 0) return false;
            RectTransform rect = go.transform.GetChild(0) as RectTransform;
            return rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, ZInput.pointerPosition);
        }

        /// <summary>
        /// Clearing hideAsked means only a hide request made while pinned is carried out by Unpin.
        /// </summary>
        private static void Pin()
        {
            pinned = true;
            hideAsked = false;
            Attach();
        }

        /// <summary>
        /// Entries whose Unity object has been destroyed compare equal to null and are skipped.
        /// </summary>
        private static void Attach()
        {
            foreach (TextMeshProUGUI text in linked)
                if (text != null) TermSense.Attach(text, wiki).Underline();
            foreach (KeyValuePair<Image, string> glyph in glyphs)
                if (glyph.Key != null) IconSense.Attach(glyph.Key, glyph.Value, wiki);
        }

        /// <summary>
        /// Reverses Attach. It removes each TermSense and every child named "Underline", and turns
        /// raycastTarget off so that texts and icons stop catching the pointer. A hide request made
        /// while pinned is carried out here.
        /// </summary>
        private static void Unpin()
        {
            pinned = false;
            wiki.HideWikiTip();
            if (hideAsked)
            {
                hideAsked = false;
                UITooltip.HideTooltip();
            }
            foreach (TextMeshProUGUI text in linked)
            {
                if (text == null) continue;
                TermSense sense = text.GetComponent<TermSense>();
                if (sense != null) UnityEngine.Object.Destroy(sense);
                for (int i = text.transform.childCount - 1; i >= 0; i--)
                {
                    Transform child = text.transform.GetChild(i);
                    if (child.name == "Underline") UnityEngine.Object.Destroy(child.gameObject);
                }
                text.raycastTarget = false;
            }
            foreach (KeyValuePair<Image, string> glyph in glyphs)
            {
                if (glyph.Key == null) continue;
                IconSense sense = glyph.Key.GetComponent<IconSense>();
                if (sense != null) UnityEngine.Object.Destroy(sense);
                glyph.Key.raycastTarget = false;
            }
        }

        /// <summary>
        /// The return value of TryParseHtmlString is ignored, so the caller gets whatever colour
        /// the parse leaves behind.
        /// </summary>
        private static Color Hex(string h)
        {
            Color c;
            ColorUtility.TryParseHtmlString(h, out c);
            return c;
        }

        /// <summary>
        /// Reads the shared tooltip's "Text" child and returns quietly if the object, the child or
        /// its TMP_Text is missing.
        /// </summary>
        private static void Render(UITooltip owner, bool force = false)
        {
            GameObject go = UITooltip.m_tooltip;
            if (go == null) return;
            Transform textTransform = Utils.FindChild(go.transform, "Text");
            if (textTransform == null) return;
            TMP_Text vanilla = textTransform.GetComponent<TMP_Text>();
            if (vanilla == null) return;

            // While pinned with Alt held and no force, the existing sheet stays. The only action
            // is to blank game text written again over a sheet that is still present.
            if (pinned && AltHeld && !force)
            {
                if (!string.IsNullOrEmpty(vanilla.text) && Utils.FindChild(go.transform, BodyName) != null) vanilla.text = "";
                return;
            }

            ItemDrop.ItemData item;
            // With the feature off or no item bound, any leftover sheet is removed so that the
            // game's tooltip shows alone.
            if (!Wanted || (item = OwnerOf(owner)) == null)
            {
                Transform leftover = Utils.FindChild(go.transform, BodyName);
                if (leftover != null) UnityEngine.Object.Destroy(leftover.gameObject);
                return;
            }
            // The text the game showed before ours; it is put back when our text fails.
            string theirs = vanilla.text;
            try
            {
                Draw(go, vanilla, item);
                // Draws made during settling do not re-arm it; otherwise each draw sets two settle
                // passes starting from the current frame.
                if (!settling)
                {
                    settleOwner = owner;
                    settlePasses = 2;
                    settleFrame = Time.frameCount;
                }
            }
            catch (Exception oops)
            {
                // Cleanup on failure: remove the partial sheet, restore the game text only if ours
                // cleared it, and drop the LayoutElement that fixed its size. The Topic child that
                // Draw hid is shown again.
                Plugin.Log?.LogWarning("подсказка предмета: " + oops.Message + "\n" + oops.StackTrace);
                Transform leftover = Utils.FindChild(go.transform, BodyName);
                if (leftover != null) UnityEngine.Object.Destroy(leftover.gameObject);
                if (!string.IsNullOrEmpty(theirs) && string.IsNullOrEmpty(vanilla.text))
                    vanilla.text = theirs;
                LayoutElement stale = vanilla.GetComponent<LayoutElement>();
                if (stale != null) UnityEngine.Object.Destroy(stale);
                Transform topic = Utils.FindChild(go.transform, "Topic");
                if (topic != null && !topic.gameObject.activeSelf) topic.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Acts only while the sheet exists, blanking any text the game has written into its own
        /// element since the last draw.
        /// </summary>
        private static void KeepVanillaClear()
        {
            GameObject go = UITooltip.m_tooltip;
            if (go == null || !go.activeSelf) return;
            if (Utils.FindChild(go.transform, BodyName) == null) return;
            Transform t = Utils.FindChild(go.transform, "Text");
            TMP_Text vanilla = t != null ? t.GetComponent<TMP_Text>() : null;
            if (vanilla != null && !string.IsNullOrEmpty(vanilla.text)) vanilla.text = "";
        }

        private static void Draw(GameObject host, TMP_Text vanilla, ItemDrop.ItemData item)
        {
            // DestroyImmediate removes the old body now, whereas Destroy would leave it in place
            // until the end of the frame, where the layout rebuilds below would still measure it.
            Transform old = Utils.FindChild(host.transform, BodyName);
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);

            // These lists point at objects inside the old body, so they are emptied before the new
            // sheet fills them.
            linked.Clear();
            glyphs.Clear();

            RectTransform frame = host.transform.childCount > 0 ? host.transform.GetChild(0) as RectTransform : null;
            RectTransform textRect = vanilla.rectTransform;
            // Horizontal room between the frame and the text, for example 440 minus 400 gives 40.
            // The default of 24 is kept when the text rect is 40 wide or less and so is not yet
            // laid out.
            float oldPad = 24f;
            if (frame != null && textRect.rect.width > 40f)
            {
                oldPad = Mathf.Max(0f, frame.rect.width - textRect.rect.width);
            }
            // Without a scroll view the sheet uses NaturalWidth, which is 400.
            float width = NaturalWidth;
            ScrollRect scroll = vanilla.GetComponentInParent<ScrollRect>();
            if (scroll != null)
            {
                RectTransform scrollview = scroll.GetComponent<RectTransform>();
                RectTransform viewport = scroll.viewport != null ? scroll.viewport : scrollview;
                // Rebuild first so the sizes read below are current.
                if (frame != null) LayoutRebuilder.ForceRebuildLayoutImmediate(frame);
                if (scrollview != null) LayoutRebuilder.ForceRebuildLayoutImmediate(scrollview);
                if (viewport != null && viewport != scrollview) LayoutRebuilder.ForceRebuildLayoutImmediate(viewport);
                float viewWidth = LayoutWidth(viewport);
                VerticalLayoutGroup group = scroll.content != null ? scroll.content.GetComponent<VerticalLayoutGroup>() : null;
                // With the layout hook and a vertical group present, the width is the viewport
                // minus the group's padding: a 380 viewport with 20 of padding gives 360, clamped
                // to between 1 and 400.
                if (EpicLootTooltipLayout.Fit != null && group != null && viewWidth > 0f)
                {
                    width = Mathf.Clamp(viewWidth - group.padding.horizontal, 1f, NaturalWidth);
                }
                else
                {
                    // Fall back to the outer rectangles when the viewport reports no usable width.
                    if (viewWidth <= 180f && scrollview != null) viewWidth = LayoutWidth(scrollview) - 24f;
                    if (viewWidth <= 180f && frame != null) viewWidth = LayoutWidth(frame) - oldPad;
                    if (viewWidth <= 180f) viewWidth = LayoutWidth(textRect);
                    if (viewWidth > 180f) width = Mathf.Clamp(viewWidth - 10f, 220f, NaturalWidth);
                }
            }
            LayoutElement layout = vanilla.GetComponent<LayoutElement>() ?? vanilla.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.minWidth = width;
            // rect.width minus sizeDelta.x is the width that the anchors alone give. If the
            // anchors give 380 and the target is 400, sizeDelta.x becomes 20, so the rect ends up
            // exactly 400 wide.
            textRect.sizeDelta = new Vector2(width - (textRect.rect.width - textRect.sizeDelta.x), textRect.sizeDelta.y);
            // The frame is resized only when there is no scroll view, keeping the same side room
            // it had before.
            if (frame != null && scroll == null)
            {
                float frameWidth = width + oldPad;
                frame.sizeDelta = new Vector2(frameWidth - (frame.rect.width - frame.sizeDelta.x), frame.sizeDelta.y);
            }

            // Falls back to 16 when the game's font size is 1 or less.
            float fontSize = vanilla.fontSize > 1f ? vanilla.fontSize : 16f;
            GameObject bodyGo = UiKit.Go(BodyName, vanilla.transform);
            UiKit.Stretch(bodyGo, 0, 0, 0, 0);
            sheetGo = bodyGo;
            Transform topic = Utils.FindChild(host.transform, "Topic");
            // The Topic child is hidden while the sheet is shown; Render's failure path turns it
            // back on.
            if (topic != null && topic.gameObject.activeSelf) topic.gameObject.SetActive(false);
            Sheet sheet = new Sheet(bodyGo.transform, width, fontSize);
            Model model = Build(item);
            Show(sheet, model);
            sheet.Background();
            // A use hint is shown when details are on or when CurrencyUses is below 10. The gear
            // hint is considered only when the item has no use hint at all, so a use hint that is
            // held back shows nothing in its place.
            bool openHint = !string.IsNullOrEmpty(model.UseHint) && (Details || Runes.CurrencyUses() < 10);
            if (openHint) sheet.Hint(model.UseHint);
            else if (string.IsNullOrEmpty(model.UseHint) && GearHint.For(item)) sheet.Hint(GearHint.Text);
            // sheet.Y after drawing is the sheet's total height, and it becomes the game text
            // element's fixed height.
            Stretch(vanilla, sheet.Y, width);
            EpicLootTooltipLayout.Invalidate(vanilla);
            Dump(host);
        }

        /// <summary>
        /// Uses the rect's own width when it is above 1. Otherwise the width is the parent's width
        /// times the anchor span plus sizeDelta.x: a 500-wide parent, anchors from 0 to 1 and
        /// sizeDelta of -20 give 480. The result is never negative.
        /// </summary>
        private static float LayoutWidth(RectTransform rt)
        {
            if (rt == null) return 0f;
            float width = rt.rect.width;
            if (width > 1f) return width;
            RectTransform parent = rt.parent as RectTransform;
            if (parent == null) return 0f;
            return Mathf.Max(0f, parent.rect.width * (rt.anchorMax.x - rt.anchorMin.x) + rt.sizeDelta.x);
        }

        private static void Stretch(TMP_Text vanilla, float height, float width)
        {
            // A height under 24 throws, so Render's failure path restores the game text instead of
            // keeping a nearly empty tooltip.
            if (height < 24f) throw new InvalidOperationException("tooltip height " + height);
            vanilla.text = "";
            LayoutElement layout = vanilla.GetComponent<LayoutElement>() ?? vanilla.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = height;
            layout.minHeight = height;
            layout.flexibleHeight = 0f;
            layout.preferredWidth = width;
            layout.minWidth = width;
            // If neither a ContentSizeFitter nor a parent LayoutGroup drives the size, the height
            // is written into sizeDelta directly.
            bool measured = vanilla.GetComponent<ContentSizeFitter>() != null
                || (vanilla.transform.parent != null && vanilla.transform.parent.GetComponent<LayoutGroup>() != null);
            if (!measured)
            {
                RectTransform rt = vanilla.rectTransform;
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
            }
            LayoutRebuilder.MarkLayoutForRebuild(vanilla.rectTransform);
        }

        /// <summary>
        /// Logs the tooltip hierarchy once per run, indenting two spaces per depth. Each object
        /// shows its component type names and its rect size, and components that come back null are
        /// printed as "?".
        /// </summary>
        private static void Dump(GameObject host)
        {
            if (dumped || Plugin.Log == null) return;
            dumped = true;
            System.Text.StringBuilder sb = new System.Text.StringBuilder("подсказка предмета: как устроено окно\n");
            void Walk(Transform t, int depth)
            {
                RectTransform rt = t as RectTransform;
                sb.Append(' ', depth * 2).Append(t.name).Append("  [");
                Component[] parts = t.GetComponents<Component>();
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(parts[i] == null ? "?" : parts[i].GetType().Name);
                }
                sb.Append(']');
                if (rt != null) sb.Append("  ").Append(rt.rect.width.ToString("0")).Append('x').Append(rt.rect.height.ToString("0"));
                sb.Append('\n');
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1);
            }
            Walk(host.transform, 0);
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// When tokens repeat, the last descriptor in the Registry wins.
        /// </summary>
        private static Dictionary<string, Desc> Index()
        {
            Dictionary<string, Desc> map = new Dictionary<string, Desc>();
            foreach (Desc desc in Registry) map[desc.Token] = desc;
            return map;
        }

        private static string IconOf(string token)
        {
            Desc desc;
            return token != null && ByToken.TryGetValue(token, out desc) ? desc.Icon : null;
        }

        private static string LabelOf(string token)
        {
            if (token == null) return "";
            Desc desc;
            // Descriptors with a Short label are localized under "ui.item.label." plus the token
            // with leading '$' characters trimmed, with Short as the default. Unknown tokens, or
            // descriptors without a Short label, go through T.
            return ByToken.TryGetValue(token, out desc) && desc.Short != null ? L.Id("ui.item.label." + desc.Token.TrimStart('$'), desc.Short) : T(token);
        }

        private static string WikiOf(string token)
        {
            Desc desc;
            return token != null && ByToken.TryGetValue(token, out desc) ? desc.Wiki : null;
        }

        /// <summary>
        /// Tool maps to Other even though Equipment accepts tools, and Torch and both ammo types
        /// map to Weapon.
        /// </summary>
        private static Sort SortOf(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Sort.Weapon;
                case ItemDrop.ItemData.ItemType.Tool:
                    return Sort.Other;
                case ItemDrop.ItemData.ItemType.Shield:
                    return Sort.Shield;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return Sort.Armor;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return Sort.Food;
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Trophy:
                case ItemDrop.ItemData.ItemType.Misc:
                case ItemDrop.ItemData.ItemType.Fish:
                    return Sort.Resource;
                default:
                    return Sort.Other;
            }
        }

        /// <summary>
        /// Each probe calls Build afresh, so it reflects the item and the Details state at the
        /// moment of the call.
        /// </summary>
        internal static string DescProbe(ItemDrop.ItemData item)
        {
            Model m = Build(item);
            return "rarity " + m.Rare + ", desc tint #" + ColorUtility.ToHtmlStringRGB(m.LoreTint)
                + ", desc '" + m.Desc + "', unknown " + m.Unknown.Count;
        }

        internal static bool CorruptedProbe(ItemDrop.ItemData item)
        {
            return Build(item).Corrupted;
        }

        internal static string KindProbe(ItemDrop.ItemData item)
        {
            return Build(item).Kind ?? "";
        }

        internal static List<string> MainProbe(ItemDrop.ItemData item)
        {
            return Build(item).Main.ConvertAll(c => (c.Label ?? c.Token ?? "") + " " + c.Value);
        }

        internal static string DamageProbe(ItemDrop.ItemData item)
        {
            Model m = Build(item);
            List<string> parts = new List<string>();
            foreach (Core c in m.Types) parts.Add(c.Token.Replace("$inventory_", "") + " " + c.Value + (c.Second != null ? " " + c.Second : ""));
            return "total " + (m.Total ?? "-") + (m.Bonus != null ? " " + m.Bonus : "") + " " + m.Range + " | " + string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// With NoRarity only the type word is shown, or an empty string if there is none. Without
        /// a type word the style's Shown text is used. Otherwise the rarity and the type word are
        /// combined through the localized "{0} {1}" pattern.
        /// </summary>
        private static string RarityLabel(Model m, Rarity.Style st)
        {
            if (m.NoRarity) return m.TypeWord ?? "";
            return string.IsNullOrEmpty(m.TypeWord) ? st.Shown
                : string.Format(L.Id("ui.item.rarity-type", "{0} {1}"), RarityFor(st, m.TypeKey), TypeAfterRarity(m.TypeWord));
        }

        internal static string PlusProbe(ItemDrop.ItemData item)
        {
            return Build(item).Plus ?? "";
        }

        internal static string LabelProbe(ItemDrop.ItemData item)
        {
            Model m = Build(item);
            return RarityLabel(m, Rarity.Of(m.Rare));
        }

        internal static List<string> AffixProbe(ItemDrop.ItemData item)
        {
            Model m = Build(item);
            List<string> names = new List<string>();
            foreach (Affix a in m.Affixes) names.Add(a.Name);
            return names;
        }

        /// <summary>
        /// Socket keys are collected only when the caller passes a list; names that are null become
        /// empty strings.
        /// </summary>
        internal static List<string> AffixProbe(ItemDrop.ItemData item, List<string> socketKeys = null)
        {
            List<string> names = new List<string>();
            foreach (Affix a in Build(item).Affixes)
            {
                names.Add(a.Name ?? "");
                if (a.SocketKey != null) socketKeys?.Add(a.SocketKey);
            }
            return names;
        }

        internal static List<string> FactProbe(ItemDrop.ItemData item)
        {
            List<string> lines = new List<string>();
            foreach (Core c in Build(item).Facts)
                lines.Add(c.Label + " " + c.Value + (c.Master ? " (colour #D8C3A0)" : ""));
            return lines;
        }

        public const string SocketBoostKey = "pt.view.socket-boost";

        private const string SigilKey = "pt.sigil:";

        private const string SocketKeyOf = "pt.socket:";

        internal const string MarkHex = "#D8C3A0";

        internal static List<string> MarkProbe(ItemDrop.ItemData item)
        {
            List<string> lines = new List<string>();
            foreach (Affix a in Build(item).Affixes)
                if (a.Mark) lines.Add(a.Name + " | second line '" + a.Effect + "' | colour " + MarkHex);
            return lines;
        }

        internal static List<string> SectionProbe(ItemDrop.ItemData item)
        {
            return Build(item).Sections.ConvertAll(x => x.Title ?? "");
        }

        internal static List<string> RawLinesProbe(ItemDrop.ItemData item)
        {
            // Returns the raw collected lines at the item's own quality and world level, before
            // Build groups them.
            return Collect(item, item.m_quality, item.m_worldLevel).ConvertAll(l => l.Block + ": " + l.Text);
        }

        internal static List<string> ImplicitProbe(ItemDrop.ItemData item)
        {
            return Build(item).Implicits.ConvertAll(a => a.Name ?? "");
        }

        internal static List<string> UnknownProbe(ItemDrop.ItemData item)
        {
            return new List<string>(Build(item).Unknown);
        }

        /// <summary>
        /// Forces details on so that the combat sections are built. The finally block restores the
        /// previous value even if Build throws.
        /// </summary>
        internal static List<string> CombatProbe(ItemDrop.ItemData item)
        {
            bool saved = probeDetails;
            probeDetails = true;
            try
            {
                List<string> lines = new List<string>();
                foreach (Section s in Build(item).Sections)
                    foreach (Row r in s.Rows) lines.Add(r.Label + " = " + r.Value);
                return lines;
            }
            finally { probeDetails = saved; }
        }

        /// <summary>
        /// Runs the plain ImplicitProbe with the requested details setting, restoring the previous
        /// setting afterwards.
        /// </summary>
        internal static List<string> ImplicitProbe(ItemDrop.ItemData item, bool details)
        {
            bool saved = probeDetails;
            probeDetails = details;
            try { return ImplicitProbe(item); }
            finally { probeDetails = saved; }
        }

        internal static string KindProbeDetails(ItemDrop.ItemData item)
        {
            bool saved = probeDetails;
            probeDetails = true;
            try { return Build(item).Kind ?? ""; }
            finally { probeDetails = saved; }
        }

        /// <summary>
        /// Shows the wiki tip at the given screen point and returns whatever WikiTip.Shown holds
        /// after that.
        /// </summary>
        internal static string HoverProbe(string key, Vector2 screen)
        {
            wiki.ShowWikiTip(key, screen);
            return WikiTip.Shown;
        }

        internal static void HoverClose()
        {
            wiki.CloseNow();
        }

        /// <summary>
        /// Appends one row per affix to the caller's list, which must not be null. The fifth
        /// argument is true only when the affix has a socket and its socket key starts with
        /// "pt.socket:". Returns the type word, or an empty string.
        /// </summary>
        internal static string ApiDescribe(ItemDrop.ItemData item, List<Selnotix.Api.AffixRow> rows)
        {
            Model m = Build(item);
            foreach (Affix a in m.Affixes)
                rows.Add(new Selnotix.Api.AffixRow(a.Name ?? "", a.Effect ?? "", a.Tint, a.Socket,
                    a.Socket != null && a.SocketKey != null && a.SocketKey.StartsWith(SocketKeyOf, StringComparison.Ordinal), a.Warn));
            return m.TypeWord ?? "";
        }
    }
}
