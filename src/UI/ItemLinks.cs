/*
 * Turns inventory items into clickable chat links with hover tooltips. Shift+alt+click in a grid
 * calls Share, which packs the item, stores it locally through Receive, routes the same bytes to
 * other clients and shouts the bracketed name. When a chat line arrives, the Line prefix asks
 * Match for a recent, unclaimed record with that name and rewrites the bracket as TextMeshPro link
 * markup, adding an icon sprite where one can be built. Each frame, Hover finds the link under the
 * cursor and shows the rebuilt item's tooltip on an invisible rect laid over it. All state is
 * static and shared by these paths.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// Shift+alt+click an item in an inventory grid to share it in chat as a link. Hover the link for
    /// the item's own tooltip. The item's data travels to every client through a routed RPC and is
    /// kept by id, so the bracketed name in the chat line can be turned back into the item.
    /// </summary>
    public static class ItemLinks
    {
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Hook { private static void Postfix() => Register(); }

        // Bracketed names in chat lines that match a recently shared item become links.
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), typeof(string))]
        private static class Line
        {
            private static void Prefix(Terminal __instance, ref string text)
            {
                // Cheap early exits: nothing is rewritten until at least one record exists, and
                // only the chat window's lines are touched, not other terminals.
                if (text == null || snaps.Count == 0 || !(__instance is Chat) || text.IndexOf('[') < 0) { return; }
                // Each bracket that matches claims its record, so a second identical bracket in
                // later lines is left as plain text unless another share arrived.
                text = Bracketed.Replace(text, m => Match(m.Value) is string id ? Markup(id) : m.Value);
            }
        }

        [HarmonyPatch(typeof(Chat), nameof(Chat.Update))]
        private static class Hover
        {
            private static void Postfix(Chat __instance)
            {
                // Exceptions are logged instead of thrown, so a failing hover check cannot stop
                // Chat.Update from running.
                try { Tick(__instance); } catch (Exception e) { LogOnce.Say("itemlink-hover", "[ItemLinks] hover: " + e.Message, true); }
            }
        }

        // Runs before other handlers so the click shares the item instead of picking it up.
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.OnLeftDown))]
        private static class Click
        {
            /// <summary>
            /// Resolved once through reflection; if the method cannot be found, the prefix never
            /// intercepts clicks.
            /// </summary>
            private static readonly MethodInfo buttonPos = AccessTools.Method(typeof(InventoryGrid), "GetButtonPos");

            /// <summary>
            /// VeryHigh priority orders this before other prefixes. Returning false skips
            /// InventoryGrid.OnLeftDown, so the item is not picked up; returning true leaves the
            /// click untouched.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            private static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
            {
                if (!Combo || clickHandler == null || buttonPos == null || __instance.m_inventory == null) { return true; }
                Vector2i p = (Vector2i)buttonPos.Invoke(__instance, new object[] { clickHandler.gameObject });
                ItemDrop.ItemData it = __instance.m_inventory.GetItemAt(p.x, p.y);
                if (it == null) { return true; }
                Share(it);
                return false;
            }
        }

        private const string Rpc = "PT_ItemLink";
        /// <summary>
        /// Records are evicted first-in, first-out through the order list once this count is
        /// passed.
        /// </summary>
        private const int MaxLinks = 200;              // oldest links are dropped beyond this
        /// <summary>
        /// Caps on custom data entries, key length and value length, applied both when sending and
        /// when receiving.
        /// </summary>
        private const int MaxData = 64;
        private const int MaxKey = 128;
        private const int MaxValue = 8192;
        private const float Every = 2f;                // seconds between two shares
        private const float Claim = 15f;               // seconds a shared item waits for its chat line

        /// <summary>
        /// Records by their eight-character hex id; order holds the same ids oldest first, so the
        /// pair acts as a bounded insertion-ordered map.
        /// </summary>
        private static readonly Dictionary<string, Snap> snaps = new Dictionary<string, Snap>();
        private static readonly List<string> order = new List<string>();
        /// <summary>
        /// The RPC instance the handler was registered on, so registration repeats only when that
        /// instance changes.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Starts at -10 so the first share passes the throttle: at Time.time 0, 0 - (-10) = 10 is
        /// not below Every (2).
        /// </summary>
        private static float lastSent = -10f;

        /// <summary>
        /// One to 80 characters between brackets, excluding a closing bracket and a newline, so a
        /// match cannot span two brackets or lines.
        /// </summary>
        private static readonly Regex Bracketed = new Regex(@"\[[^\]\n]{1,80}\]", RegexOptions.Compiled);

        private static TMP_SpriteAsset root;
        /// <summary>
        /// The chat text the root sprite asset was last attached to; when the chat output is
        /// replaced, the attachment is done again.
        /// </summary>
        private static TMP_Text attached;
        private static Shader spriteShader;
        private static readonly HashSet<string> iconed = new HashSet<string>();
        private static readonly FieldInfo version = AccessTools.Field(typeof(TMP_Asset), "m_Version");
        private static UITooltip tip;
        private static RectTransform proxy;
        private static string shown;
        /// <summary>
        /// While pinned, the per-frame hover check leaves the shown tooltip alone until Unpin.
        /// </summary>
        private static bool pinned;

        public static bool Combo => (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));

        #region Outgoing

        /// <summary>Sends the item to every client and shouts its bracketed name in chat; returns the link id.</summary>
        public static string Share(ItemDrop.ItemData it)
        {
            Player pl = Player.m_localPlayer;
            if (it?.m_dropPrefab == null || pl == null || Chat.instance == null || ZRoutedRpc.instance == null) { return null; }
            if (Time.time - lastSent < Every) { pl.Message(MessageHud.MessageType.TopLeft, L.Id("ui.itemlink.wait", "Wait a moment before linking another item")); return null; }
            lastSent = Time.time;
            Register();
            // A negative int also formats as eight hex digits, so every id passes Receive's length
            // check of 8.
            string id = UnityEngine.Random.Range(int.MinValue, int.MaxValue).ToString("x8");
            string name = "[" + Localization.instance.Localize(it.m_shared.m_name) + "]";
            // The leading 2 is the format version Receive checks. Fields are written in the exact
            // order Receive reads them, so both sides must change together.
            ZPackage pack = new ZPackage(); pack.Write(2); pack.Write(id); pack.Write(name); pack.Write(it.m_dropPrefab.name);
            pack.Write(it.m_stack); pack.Write(it.m_quality); pack.Write(it.m_variant); pack.Write(it.m_worldLevel); pack.Write(it.m_durability); pack.Write(it.m_crafterName ?? ""); pack.Write(it.m_crafterID);
            Dictionary<string, string> data = it.m_customData ?? new Dictionary<string, string>();
            // Entries are counted first because the count goes into the package before the entries
            // themselves.
            int sent = 0; foreach (KeyValuePair<string, string> kv in data) { if (Fits(kv.Key, kv.Value)) { sent++; } }
            sent = Mathf.Min(sent, MaxData); pack.Write(sent);
            foreach (KeyValuePair<string, string> kv in data)
            {
                // Writes exactly the capped count of fitting entries. Example: with 70 fitting
                // entries, sent is 64; entries that do not fit restore the counter and are
                // skipped, and the loop stops after the 64th write.
                if (sent-- <= 0) { break; }
                if (!Fits(kv.Key, kv.Value)) { sent++; continue; }
                pack.Write(kv.Key); pack.Write(kv.Value);
            }
            // Stored locally straight from the bytes, so the sender's own chat line can be matched
            // without waiting for the RPC.
            Receive(pack.GetArray());
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { new ZPackage(pack.GetArray()) });
            Chat.instance.SendText(Talker.Type.Shout, name);
            return id;
        }

        private static bool Fits(string k, string v) => k != null && v != null && k.Length <= MaxKey && v.Length <= MaxValue;

        #endregion
        #region Incoming

        private static void Register()
        {
            // Called on every player spawn and before each share; the instance check stops
            // duplicate handlers on the same RPC object.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) { return; }
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (sender, pkg) => { try { Receive(pkg.GetArray()); } catch (Exception e) { LogOnce.Say("itemlink", "[ItemLinks] " + e.Message, true); } });
        }
        #endregion
        #region Records

        private static void Receive(byte[] bytes)
        {
            ZPackage rd = new ZPackage(bytes);
            // A package with any other version is ignored as a whole.
            if (rd.ReadInt() != 2) { return; }     // package format version
            string id = rd.ReadString();
            if (id == null || id.Length != 8) { return; }
            string said = rd.ReadString();
            // The name and prefab checks reject records that could never be matched or rebuilt
            // before anything is stored.
            if (string.IsNullOrEmpty(said) || said.Length > 90) { return; }
            Snap link = new Snap { Said = said, At = Time.time, Prefab = rd.ReadString(), Stack = rd.ReadInt(), Quality = rd.ReadInt(), Variant = rd.ReadInt(), WorldLevel = rd.ReadInt(), Durability = rd.ReadSingle(), Crafter = rd.ReadString(), CrafterId = rd.ReadLong() };
            if (string.IsNullOrEmpty(link.Prefab) || link.Prefab.Length > MaxKey) { return; }
            // A negative count from the package runs the loop zero times.
            int n = Mathf.Min(rd.ReadInt(), MaxData);
            for (int i = 0; i < n; i++) { string k = rd.ReadString(), v = rd.ReadString(); if (Fits(k, v)) { link.Data[k] = v; } }
            // A new id joins the end of order. A repeated id replaces its record in place, with a
            // fresh At and Claimed cleared, but keeps its old position for eviction.
            if (!snaps.ContainsKey(id)) { order.Add(id); while (order.Count > MaxLinks) { snaps.Remove(order[0]); order.RemoveAt(0); } }
            snaps[id] = link;
        }

        public static ItemDrop.ItemData Received(string id)
        {
            Snap l; return id != null && snaps.TryGetValue(id, out l) ? l.Item : null;
        }

        // The most recently shared, unclaimed item whose name matches the bracket; a shout may arrive upper-cased.
        private static string Match(string bracket)
        {
            // Walks newest first, so when two players share items with the same name, the latest
            // share wins the bracket.
            for (int i = order.Count - 1; i >= 0; i--)
            {
                // Records older than Claim seconds (15) or already claimed are skipped. This ties
                // each share to one chat line that arrives soon after it.
                Snap l; if (!snaps.TryGetValue(order[i], out l) || l.Claimed || Time.time - l.At > Claim) { continue; }
                // The second comparison handles text that was upper-cased with culture rules,
                // which an ordinal case-insensitive compare may not equate.
                if (string.Equals(l.Said, bracket, StringComparison.OrdinalIgnoreCase) || string.Equals(l.Said.ToUpper(), bracket, StringComparison.Ordinal))
                {
                    l.Claimed = true;
                    return order[i];
                }
            }
            return null;
        }

        private static string Markup(string id)
        {
            snaps.TryGetValue(id, out Snap l);
            ItemDrop.ItemData it = l?.Item;
            // If the item cannot be rebuilt, the stored name with its brackets trimmed and a fixed
            // colour are used instead.
            string label = it == null ? (l?.Said ?? "").Trim('[', ']') : Localization.instance.Localize(it.m_shared.m_name);
            string colour = it == null ? "D9D2C3" : ColorUtility.ToHtmlStringRGB(Rarity.Of(Rarity.Of(it)).Name);
            string sprite = it != null && Icon(it) ? "<sprite name=\"" + IconName(it) + "\"> " : "";
            // The pt: prefix is how Tick and ShowFor tell these links apart from other link tags
            // in chat.
            return "<link=\"pt:" + id + "\">" + sprite + "<color=#" + colour + ">[" + label + "]</color></link>";
        }

        private sealed class Snap
        {
            public string Prefab; public string Crafter; public Dictionary<string, string> Data = new Dictionary<string, string>();
            public int Stack, Quality, Variant, WorldLevel; public float Durability; public long CrafterId;
            public string Said;
            public float At;
            public bool Claimed;
            private ItemDrop.ItemData item;
            /// <summary>
            /// Built lazily on first access. A null result is not cached, so a later access tries
            /// again, for example once ObjectDB is available.
            /// </summary>
            public ItemDrop.ItemData Item => item != null ? item : item = Make();
            private ItemDrop.ItemData Make()
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Prefab) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) { return null; }
                ItemDrop.ItemData c = drop.m_itemData.Clone();
                // Stack and quality are clamped to at least 1, so a zero or negative value from
                // the package still yields a usable item.
                c.m_dropPrefab = prefab; c.m_stack = Mathf.Max(1, Stack); c.m_quality = Mathf.Max(1, Quality);
                c.m_variant = Variant; c.m_worldLevel = WorldLevel; c.m_durability = Durability;
                c.m_crafterName = Crafter ?? ""; c.m_crafterID = CrafterId;
                // A copy, so changes to the rebuilt item do not reach the stored record.
                c.m_customData = new Dictionary<string, string>(Data);
                return item = c;
            }
        }

        #endregion

        #region Icons

        /// <summary>
        /// Keyed by prefab and variant, so items that look alike share one sprite asset.
        /// </summary>
        private static string IconName(ItemDrop.ItemData it) => "pt_" + it.m_dropPrefab.name + "_" + it.m_variant;
        private static bool Icon(ItemDrop.ItemData it)
        {
            Chat ch = Chat.instance;
            if (ch == null || ch.m_output == null) { return false; }
            // Fast path: the icon already exists and the root is still attached to this chat text.
            string name = IconName(it); if (iconed.Contains(name) && attached == ch.m_output) { return true; }
            Sprite icon = it.GetIcon();
            if (icon == null || icon.texture == null) { return false; }
            if (spriteShader == null) { spriteShader = Shader.Find("TextMeshPro/Sprite"); }
            if (spriteShader == null) { return false; }
            try
            {
                if (root == null)
                {
                    // One root asset holds every icon as a fallback; it is attached to the chat's own sprite asset, or becomes it.
                    root = Make("PT_ChatIcons", null, null);
                }
                // The chat's own asset keeps its sprites and gets the root as a fallback; when it
                // has none, the root becomes its asset.
                if (attached != ch.m_output)
                {
                    TMP_SpriteAsset own = ch.m_output.spriteAsset;
                    if (own == null) { ch.m_output.spriteAsset = root; }
                    else { if (own.fallbackSpriteAssets == null) { own.fallbackSpriteAssets = new List<TMP_SpriteAsset>(); } if (!own.fallbackSpriteAssets.Contains(root)) { own.fallbackSpriteAssets.Add(root); } }
                    attached = ch.m_output;
                }
                // Reached after reattaching to a new chat text when the icon already exists, so no
                // second asset is built.
                if (iconed.Contains(name)) { return true; }
                TMP_SpriteAsset defn = Make(name, icon, name);
                if (root.fallbackSpriteAssets == null) { root.fallbackSpriteAssets = new List<TMP_SpriteAsset>(); }
                // The sprite tag names the icon, and TextMeshPro finds it by searching chat asset,
                // root, then each icon asset through these fallback lists.
                root.fallbackSpriteAssets.Add(defn);
                iconed.Add(name);
                return true;
            }
            catch (Exception e)
            {
                LogOnce.Say("itemlink-icon", "[ItemLinks] icon: " + e.Message, true);
                return false;
            }
        }

        /// <summary>A sprite asset with a single glyph cut from the sprite's texture rect, or an empty one when no sprite is given.</summary>
        internal static TMP_SpriteAsset Make(string assetName, Sprite sp, string spriteName)
        {
            TMP_SpriteAsset a = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            a.name = assetName;
            a.hideFlags = HideFlags.HideAndDontSave;
            // The version field is set through reflection, and only when it exists.
            version?.SetValue(a, "1.1.0");
            if (a.fallbackSpriteAssets == null) { a.fallbackSpriteAssets = new List<TMP_SpriteAsset>(); }
            if (sp != null)
            {
                Rect r = sp.textureRect;
                // The square cell is the larger side. Example: a 64 by 48 rect gives cell 64,
                // ascent 51.2, descent -12.8, and a glyph bearing of 48 * 0.8 = 38.4.
                float cell = Mathf.Max(r.width, r.height);
                a.spriteSheet = sp.texture;
                Material m = new Material(spriteShader) { hideFlags = HideFlags.HideAndDontSave };
                m.SetTexture(ShaderUtilities.ID_MainTex, sp.texture);
                a.material = m;
                a.faceInfo = new FaceInfo { pointSize = (int)cell, scale = 1f, lineHeight = cell, ascentLine = cell * 0.8f, descentLine = -cell * 0.2f, baseline = 0 };
                TMP_SpriteGlyph g = new TMP_SpriteGlyph(0u, new GlyphMetrics(r.width, r.height, 0, r.height * 0.8f, r.width), new GlyphRect((int)r.x, (int)r.y, (int)r.width, (int)r.height), 1f, 0, sp);
                a.spriteGlyphTable.Add(g);
                // The markup refers to this character by name, so its code point is never typed
                // into text.
                a.spriteCharacterTable.Add(new TMP_SpriteCharacter(0xFFFE, a, g) { name = spriteName });
            }
            // Rebuilds the lookup tables so the newly added glyph and character can be found.
            a.UpdateLookupTables();
            return a;
        }

        #endregion
        #region Hovering

        private static void Tick(Chat chat)
        {
            if (pinned) { return; }
            TextMeshProUGUI text = chat.m_output;
            if (text == null || chat.m_chatWindow == null || !chat.m_chatWindow.gameObject.activeInHierarchy || !Cursor.visible) { Leave(); return; }
            Canvas canvas = text.canvas;
            // A camera is passed only for canvases not in overlay mode, as the link hit test
            // expects for screen-space points.
            Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            int i = TMP_TextUtilities.FindIntersectingLink(text, Input.mousePosition, cam);
            if (i < 0) { Leave(); return; }
            TMP_LinkInfo info = text.textInfo.linkInfo[i];
            string id = info.GetLinkID();
            if (id == null || !id.StartsWith("pt:")) { Leave(); return; }
            Show(text, info, id.Substring(3));
        }

        /// <summary>Shows and pins the tooltip of the chat link with this id; true if the tooltip is up.</summary>
        public static bool ShowFor(string id)
        {
            TextMeshProUGUI text = Chat.instance?.m_output;
            if (text == null) { return false; }
            // Positions in textInfo may be stale until the mesh is regenerated.
            text.ForceMeshUpdate(false, false);   // link positions come from the text layout
            for (int i = 0; i < text.textInfo.linkCount; i++)
            {
                TMP_LinkInfo info = text.textInfo.linkInfo[i];
                if (info.GetLinkID() != "pt:" + id) { continue; }
                // Clearing shown forces Show to rebind the tooltip even if this id was already
                // displayed.
                shown = null; pinned = true; Show(text, info, id);
                // Show has sized the proxy to the link, and this then stretches it to 20000 by
                // 20000 around the link's centre.
                if (proxy != null) { proxy.sizeDelta = new Vector2(20000f, 20000f); }
                return UITooltip.m_current == tip;
            }
            return false;
        }

        public static void Unpin() { pinned = false; Leave(); }

        private static void Show(TMP_Text text, TMP_LinkInfo info, string id)
        {
            ItemDrop.ItemData it = Received(id);
            if (it == null) { return; }
            Proxy(text);
            Vector2 lo = new Vector2(float.MaxValue, float.MaxValue), hi = new Vector2(float.MinValue, float.MinValue);
            // The bound stops at characterCount, so a link whose characters were cut from the
            // layout does not read past valid entries.
            for (int c = info.linkTextfirstCharacterIndex; c < info.linkTextfirstCharacterIndex + info.linkTextLength && c < text.textInfo.characterCount; c++)
            {
                TMP_CharacterInfo ch = text.textInfo.characterInfo[c];
                // Uses the descender and ascender rather than glyph corners, so every character in
                // the link spans the same line height.
                lo = Vector2.Min(lo, new Vector2(ch.bottomLeft.x, ch.descender)); hi = Vector2.Max(hi, new Vector2(ch.topRight.x, ch.ascender));
            }
            // With no glyphs, lo stays at MaxValue and hi at MinValue, so lo.x > hi.x.
            if (lo.x > hi.x) { return; }   // no glyphs
            proxy.anchoredPosition = (lo + hi) * 0.5f;
            proxy.sizeDelta = hi - lo;
            // The proxy is still moved each frame, but the tooltip is rebound only when a
            // different link is hovered or another tooltip took over.
            if (shown == id && UITooltip.m_current == tip) { return; }
            shown = id;
            tip.Set(it.m_shared.m_name, it.GetTooltip(-1));
            ItemTooltip.Bind(tip, it);
            tip.OnHoverStart(proxy.gameObject);
        }

        private static void Leave()
        {
            // Hides only this tooltip, so a tooltip shown elsewhere is not closed by leaving a
            // link.
            if (shown != null && UITooltip.m_current == tip) { UITooltip.HideTooltip(); }
            shown = null;
        }

        // An invisible rect fitted over the hovered link, child of the chat text, that carries the tooltip.
        private static void Proxy(TMP_Text text)
        {
            // Created once per chat text; a new chat output gets a new proxy and tooltip.
            if (proxy != null && proxy.parent == text.transform) { return; }
            GameObject go = new GameObject("PT_ItemLinkHover", typeof(RectTransform), typeof(Image));
            proxy = (RectTransform)go.transform;
            proxy.SetParent(text.transform, false);
            // Anchoring at the parent's pivot puts anchoredPosition in the same local space as
            // TextMeshPro character positions, which Show copies directly.
            Vector2 p = text.rectTransform.pivot;
            proxy.anchorMin = proxy.anchorMax = p;
            proxy.pivot = new Vector2(0.5f, 0.5f);
            // Clear colour and no raycast target, so the rect is invisible and does not take
            // clicks meant for the chat.
            Graphic g = go.GetComponent<Image>(); g.color = Color.clear; g.raycastTarget = false;
            // Uses the inventory's own item tooltip prefab.
            InventoryGui gui = InventoryGui.instance;
            InventoryElement slot = gui != null && gui.m_playerGrid != null && gui.m_playerGrid.m_elementPrefab != null ? gui.m_playerGrid.m_elementPrefab.GetComponent<InventoryElement>() : null;
            tip = go.AddComponent<UITooltip>();
            // Left null when the inventory grid or its element prefab is not available.
            tip.m_tooltipPrefab = slot != null && slot.m_tooltip != null ? slot.m_tooltip.m_tooltipPrefab : null;
        }

        #endregion
    }
}
