/*
 * Keeps a set of treasure-map ids that are laid out over the large world map. The set is stored as
 * one comma-joined string in the local player's custom data. A strip of slots lists your own
 * unread maps first, then maps shared by others. A Harmony postfix on Minimap.Update reloads the
 * set when the local player changes, builds the strip once per Minimap, and refreshes the entries,
 * slot layout and PinnedMap windows every quarter second or when the share version moves. Toggle,
 * Lay, Read and slot clicks change the set, call Save and zero refreshAt so the next frame
 * redraws. A transpiler routes UpdateMap's scroll reads through MapWheel, and a prefix on
 * ZNetScene.OnDestroy drops every UI reference when the world is left.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Treasure maps beside the world map. Every map you or a party member holds has a slot in a
    /// strip at the map's top right; clicking it lays that map out over the world map, or shows the
    /// mark of a treasure already found. Which maps are laid out is kept on the player's custom
    /// data, so a logout or a crash lays the same maps back out.
    /// </summary>
    public static class TreasureMapPins
    {
        /// <summary>
        /// Key in Player.m_customData. Save removes it entirely when nothing is open, and Load
        /// treats a missing key and an empty value alike.
        /// </summary>
        const string OpenKey = "pt.tmap.open";

        // Which maps are laid out.
        static readonly HashSet<string> opened = new HashSet<string>();
        /// <summary>
        /// The player whose data last filled opened. The Postfix calls Load whenever
        /// Player.m_localPlayer differs from it, and Leave nulls it so the next world reloads.
        /// </summary>
        static Player loadedFor;

        // The map opened by reading it; Escape puts it away again.
        static string byUse;

        // The map just laid out. The next Postfix raises its window in front of the others.
        static string front;

        /// <summary>Restore which maps are laid out from the player's custom data.</summary>
        static void Load(Player p)
        {
            loadedFor = p;
            // Cleared before reading, so a player without the key starts with nothing laid out
            // instead of inheriting the previous player's set.
            opened.Clear();

            if (p != null && p.m_customData.TryGetValue(OpenKey, out string raw) && !string.IsNullOrEmpty(raw))
            {
                foreach (var id in raw.Split(','))
                {
                    // Empty pieces from a doubled or trailing comma are skipped; for example
                    // "a,,b," restores just a and b.
                    if (id.Length > 0)
                    {
                        opened.Add(id);
                    }
                }
            }
        }

        /// <summary>Write the open maps back to the player's custom data as one comma-separated string.</summary>
        static void Save()
        {
            // Writes to whichever player is local now, which the Postfix keeps equal to loadedFor
            // by reloading on a change.
            var p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }

            if (opened.Count == 0)
            {
                p.m_customData.Remove(OpenKey);
                return;
            }
            // HashSet enumeration order is not defined, so the stored order can differ from the
            // order maps were opened in; only membership matters to Load.
            p.m_customData[OpenKey] = string.Join(",", opened);
        }

        /// <summary>Whether a map is laid out over the world map.</summary>
        public static bool IsOpen(string id) => id != null && opened.Contains(id);

        /// <summary>Lay it out, or take it off when it is already laid out.</summary>
        public static void Toggle(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            // An open map whose treasure is found still goes to Lay, because Lay is what removes
            // it and shows its mark. Only an open, unfound map is taken off here.
            if (IsOpen(id) && !TreasureMapDowse.Found(id))
            {
                TakeOff(id);
            }
            else
            {
                Lay(id);
            }
        }

        /// <summary>
        /// Put a map down over the world map, or bring it to the front if it is already showing, chiming
        /// only when it was not open yet. A map whose treasure is already found is taken off instead, and
        /// the world map shows that treasure's mark.
        /// </summary>
        public static void Lay(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            // A found map never stays in opened. It is removed here, and zeroing refreshAt makes
            // the next large-map Postfix run Refresh, which tears down its window.
            if (TreasureMapDowse.Found(id))
            {
                var mine = TreasureMaps.Get(id);
                bool raised = opened.Remove(id);
                if (raised)
                {
                    Save();
                    refreshAt = 0f;
                }

                // The mark is shown only when TreasureMaps knows the id and its State is 1. Any
                // other found map is removed without a sound or a mark.
                if (mine != null && mine.State == 1 && Minimap.instance != null)
                {
                    Minimap.instance.ShowPointOnMap(mine.Pos);
                    Sfx("sfx_gui_inventory_open");
                }
                return;
            }

            // Checked before Add so the chime plays only on a first opening. front is set either
            // way, so laying out an already open map, as Read can do, still raises its window.
            bool shown = opened.Contains(id);
            opened.Add(id);
            front = id;
            Save();
            refreshAt = 0f;
            if (!shown)
            {
                Sfx("sfx_gui_inventory_open");
            }
        }

        /// <summary>Take a map off the world map again, and forget it as the one being read.</summary>
        static void TakeOff(string id)
        {
            // Cleared even when the id is not open, so Escape no longer targets it.
            if (byUse == id)
            {
                byUse = null;
            }

            // Returns before saving or chiming when the map was not open, so taking the same map
            // off twice makes one sound.
            if (!opened.Remove(id))
            {
                return;
            }
            Save();
            refreshAt = 0f;
            Sfx("sfx_gui_inventory_close");
        }

        /// <summary>The map opened by reading it, if any.</summary>
        public static string ByUse => byUse;

        /// <summary>Take away the map that was read and close the world map.</summary>
        internal static void PutAway(Minimap map)
        {
            if (byUse == null || map == null)
            {
                return;
            }

            TakeOff(byUse);
            // Resetting m_shownFrames is the step that closes the world map here. This runs from
            // the Tick prefix, so before Minimap's own Update for that frame.
            map.m_shownFrames = -1;
        }

        /// <summary>Read a map item: open the world map and lay the map out over it. Answers false for anything that cannot be read here and now.</summary>
        public static bool Read(ItemDrop.ItemData item)
        {
            var map = Minimap.instance;
            var p = Player.m_localPlayer;
            // All refusals happen before anything is hidden or opened, so a false answer leaves
            // the inventory and the map as they were.
            if (map == null || map.m_largeRoot == null || p == null || p.IsDead() || Game.m_noMap)
            {
                return false;
            }

            string id = TreasureMaps.IdOf(item);
            // An item already read is skipped by Collect as well, so Read and the strip agree on
            // which maps count.
            if (string.IsNullOrEmpty(id) || TreasureMaps.IsRead(item))
            {
                return false;
            }

            // Only a map of this world is looked up. For a foreign map, mine stays null, found is
            // false and Spent(item) answers false, so a foreign map is always laid out.
            var mine = TreasureMaps.InThisWorld(item) ? TreasureMaps.Get(id) : null;
            bool found = mine != null && mine.State == 1 && TreasureMapDowse.Found(id);
            // A state-1 map with its treasure found passes even though Spent would answer true for
            // it, because reading it still shows its mark. Any other used-up map is refused.
            if (!found && Spent(item))
            {
                return false;
            }

            // The world map is a full-screen interface of its own: close the inventory before it.
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
            }
            map.SetMapMode(Minimap.MapMode.Large);
            // SetMapMode may leave the mode unchanged, and then Read answers false even though the
            // inventory is already hidden.
            if (map.m_mode != Minimap.MapMode.Large)
            {
                return false;
            }

            // A map whose treasure is found only shows its mark; any other is remembered as the
            // one being read, so Escape puts it away.
            Lay(id);
            // Set after Lay, because Lay itself never touches byUse.
            byUse = found ? null : id;
            return true;
        }

        /// <summary>Take a map off the world map and destroy its window.</summary>
        internal static void Close(string id)
        {
            // Unlike TakeOff, this destroys the window at once, plays no sound and leaves byUse
            // alone. The Tick prefix clears byUse on its next frame, once the id is no longer
            // open.
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            if (opened.Remove(id))
            {
                Save();
            }

            // The dictionary entry is removed even when its window was already destroyed, which
            // Unity's overloaded null check reports as null.
            if (windows.TryGetValue(id, out var w))
            {
                if (w != null)
                {
                    Object.Destroy(w.gameObject);
                }
                windows.Remove(id);
            }

            refreshAt = 0f;
        }

        /// <summary>
        /// A map that is used up: off the world map, its window gone, and forgotten by the sharing and
        /// the dowsing.
        /// </summary>
        public static void Spent(string id)
        {
            // Does what Close does, then forgets the id in both TreasureMapShare and
            // TreasureMapDowse before calling Resend.
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            if (opened.Remove(id))
            {
                Save();
            }

            if (windows.TryGetValue(id, out var w))
            {
                if (w != null)
                {
                    Object.Destroy(w.gameObject);
                }
                windows.Remove(id);
            }

            TreasureMapShare.Forget(id);
            TreasureMapDowse.Forget(id);
            TreasureMapShare.Resend();
            refreshAt = 0f;
        }

        /// <summary>
        /// A map whose treasure has been marked: off the world map, its window gone, and no longer shared.
        /// </summary>
        public static void Marked(string id)
        {
            // Same steps as Spent(string), except that TreasureMapDowse is left untouched for this
            // id.
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            if (opened.Remove(id))
            {
                Save();
            }

            if (windows.TryGetValue(id, out var w))
            {
                if (w != null)
                {
                    Object.Destroy(w.gameObject);
                }
                windows.Remove(id);
            }

            TreasureMapShare.Forget(id);
            TreasureMapShare.Resend();

            refreshAt = 0f;
        }

        /// <summary>A UI chime, played by instantiating the prefab where the player is.</summary>
        static void Sfx(string id)
        {
            var p = Player.m_localPlayer;
            // Does nothing without a ZNetScene or a local player, or when no prefab of that name
            // is registered.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(id) : null;
            if (p != null && prefab != null)
            {
                Object.Instantiate(prefab, p.transform.position, Quaternion.identity);
            }
        }

        /// <summary>Everything the strip shows, in the order it shows it.</summary>
        public static IReadOnlyList<Entry> Entries => entries;

        // -- the side of the map ------------------------------------------------------------

        static List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Slot components are reused across refreshes. Layout only ever adds slots and hides any
        /// beyond the current entry count; Build and Leave empty the list.
        /// </summary>
        static readonly List<Slot> slots = new List<Slot>();

        /// <summary>
        /// The maps to list: your own unread maps first, then those shared by others, one entry per map.
        /// </summary>
        public static List<Entry> Collect(Player p)
        {
            var all = new List<Entry>();
            var byId = new Dictionary<string, Entry>();
            // me is 0 without a player, so then only shares whose Player is 0 are skipped as your
            // own.
            long me = p != null ? p.GetPlayerID() : 0;

            // Yours come first, in inventory order.
            if (p != null)
            {
                foreach (var it in p.GetInventory().GetAllItems())
                {
                    if (!TreasureMaps.IsMap(it) || TreasureMaps.IsRead(it))
                    {
                        continue;
                    }

                    string id = TreasureMaps.IdOf(it);
                    // Several items with the same id give one entry, taken from the first in
                    // inventory order.
                    if (string.IsNullOrEmpty(id) || byId.ContainsKey(id))
                    {
                        continue;
                    }

                    var e = new Entry { Id = id, Item = it, Mine = true };
                    // The localized word for you stands in as a holder name, so the tooltip's
                    // holder list reads naturally.
                    e.Holders.Add(L.Id("enc.tmap.pin.you", "you"));
                    byId[id] = e;
                    all.Add(e);
                }
            }

            // Other people's after, one slot per map, with the holders' names carried along for the hover.
            foreach (var held in TreasureMapShare.All)
            {
                // Your own shares are skipped because your maps were already taken from the
                // inventory above.
                if (held.Player == me)
                {
                    continue;
                }
                string id = held.Id;
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                // A map you also hold keeps your entry with Mine true, and the others' names are
                // appended. For example, you plus two others holding id A give one entry with
                // holders you, X and Y.
                if (!byId.TryGetValue(id, out var e))
                {
                    var it = held.Item;
                    // A share without an item is skipped, its name included. A later holder of the
                    // same id that has an item still creates the entry.
                    if (it == null)
                    {
                        continue;
                    }
                    e = new Entry { Id = id, Item = it };
                    byId[id] = e;
                    all.Add(e);
                }
                // A holder name already listed for the entry is not added twice.
                if (!e.Holders.Contains(held.Name))
                {
                    e.Holders.Add(held.Name);
                }
            }

            // A map that is used up is not listed.
            all.RemoveAll(e => Spent(e.Item));
            return all;
        }

        /// <summary>
        /// A foreign map is never counted as used up, and neither is an id unknown to
        /// TreasureMaps.Get. A map of this world is used up in state 1 with its treasure found, or
        /// in any state of 2 or above except 8.
        /// </summary>
        static bool Spent(ItemDrop.ItemData it)
        {
            if (!TreasureMaps.InThisWorld(it))
            {
                return false;
            }

            var m = TreasureMaps.Get(TreasureMaps.IdOf(it));
            if (m != null && m.State == 1 && TreasureMapDowse.Found(m.Id))
            {
                return true;
            }

            return m != null && m.State >= 2 && m.State != 8;
        }

        // -- the pinned window(s) -----------------------------------------------------------

        static readonly Dictionary<string, PinnedMap> windows = new Dictionary<string, PinnedMap>();
        /// <summary>
        /// The TreasureMapShare.Version the last Refresh saw. Any change makes the Postfix refresh
        /// early instead of waiting for refreshAt.
        /// </summary>
        static int seenVersion = -1;

        /// <summary>The strip itself, once built.</summary>
        public static RectTransform Strip => strip;

        /// <summary>How many slots are showing.</summary>
        public static int SlotCount => slots.Count(s => s.gameObject.activeSelf);

        /// <summary>The window of a map laid out over the world map, or null.</summary>
        public static PinnedMap WindowOf(string id) =>
            id != null && windows.TryGetValue(id, out var w) && w != null ? w : null;

        /// <summary>The root those windows are parented on, once it exists at all.</summary>
        internal static RectTransform Root => root;

        // -- building ---------------------------------------------------------------------

        const int PerColumn = 6;
        /// <summary>
        /// Slots are SlotSide across and sit Cell apart, so neighbours are separated by Cell minus
        /// SlotSide, 6 units. Head is the height kept for the title.
        /// </summary>
        const float Cell = 58f;
        const float SlotSide = 52f;
        const float Pad = 8f;
        const float Head = 26f;

        static readonly Color SlotBg = new Color(0.07f, 0.06f, 0.05f, 0.86f);
        static readonly Color SlotEdge = new Color32(92, 80, 62, 255);
        static RectTransform root;
        static RectTransform strip;
        static RectTransform slotsBox;
        static RectTransform tip;
        static TextMeshProUGUI tipText;
        /// <summary>
        /// The Minimap the strip was built for. A different instance, or a destroyed strip or root,
        /// triggers a rebuild.
        /// </summary>
        static Minimap built;
        /// <summary>
        /// Unscaled time of the next due refresh. Setting it to 0 makes the next large-map Postfix
        /// refresh.
        /// </summary>
        static float refreshAt;
        /// <summary>
        /// Whether the previous Postfix saw the large map, so the frame the map opens and the frame
        /// it closes can be told apart.
        /// </summary>
        static bool wasLarge;

        /// <summary>
        /// One strip for the whole map with a title on top and a box for the slots, plus the hover tooltip.
        /// </summary>
        static void Build(Minimap map)
        {
            root = map.m_largeRoot.transform as RectTransform;

            // Raycast so a click on the strip does not fall through to the map behind it.
            var box = UiKit.DarkPanel(root, "PT_TMapStrip", new Color(0.05f, 0.045f, 0.04f, 0.78f), SlotEdge);
            box.raycastTarget = true;
            strip = box.rectTransform;
            // Anchored at the centre with its top-right corner as pivot, so the localPosition set
            // by Layout places that corner.
            strip.anchorMin = strip.anchorMax = new Vector2(0.5f, 0.5f);
            strip.pivot = new Vector2(1f, 1f);

            var head = UiKit.Text(strip, "Head", L.Id("enc.tmap.pin.title", "Treasure maps"), 14f, RefinedUI.Gold, TextAlignmentOptions.Center, true);
            UiKit.Rect(head.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -15f), new Vector2(200f, Head));

            head.textWrappingMode = TextWrappingModes.NoWrap;
            head.enableAutoSizing = true;
            head.fontSizeMin = 10f;
            head.fontSizeMax = 14f;

            slotsBox = UiKit.Go("Slots", strip).GetComponent<RectTransform>();
            UiKit.Stretch(slotsBox.gameObject, 8f, 8f, 28f, 8f);

            // The name card next to a slot, hanging to the left of the strip.
            tip = UiKit.DarkPanel(root, "PT_TMapTip", new Color(0.05f, 0.045f, 0.04f, 0.94f), SlotEdge).rectTransform;
            tip.anchorMin = tip.anchorMax = new Vector2(0.5f, 0.5f);
            // Pivoted on its right-middle point, so ShowTip places the card by its right edge,
            // centred on the hovered slot's height.
            tip.pivot = new Vector2(1f, 0.5f);

            tipText = UiKit.Text(tip, "Text", "", 16f, RefinedUI.Ink, TextAlignmentOptions.TopLeft, false);
            UiKit.Stretch(tipText.gameObject, 12f, 12f, 9f, 9f);
            tip.gameObject.SetActive(false);
            TipSurface.Mark(tip);

            // Slots from an earlier build sit under the old strip, so the list starts empty and
            // Layout makes new ones under this strip.
            slots.Clear();

            built = map;
        }

        /// <summary>Size the strip to its slots, place the slots, and put the strip at the map's top right.</summary>
        static void Layout(Minimap map)
        {
            int n = entries.Count;
            // With no entries the strip is hidden, though its size and position are still updated
            // below.
            strip.gameObject.SetActive(n > 0);

            while (slots.Count < n)
            {
                slots.Add(Slot.Make(slotsBox));
            }

            // The slots fill a column downward, then continue in the next column to the left; the strip
            // widens to the columns it needs and is only ever as tall as one column of slots.
            int wide = Mathf.Max(1, Mathf.CeilToInt(n / (float)PerColumn));
            int tall = Mathf.Min(Mathf.Max(n, 1), PerColumn);
            // For 8 entries: wide is ceil(8/6) = 2 and tall is 6, so want is 2*58+16-6 = 126 and
            // have is 6*58+16+26-6 = 384. One to six entries give a single 68-wide column, which
            // is widened to the 120 minimum.
            float want = wide * Cell + 2 * 8f - (Cell - SlotSide);
            float have = tall * Cell + 2 * 8f + Head - (Cell - SlotSide);
            strip.sizeDelta = new Vector2(Mathf.Max(want, 120f), have);

            for (int i = 0; i < slots.Count; i++)
            {
                var s = slots[i];
                bool on = i < n;
                s.gameObject.SetActive(on);
                if (!on)
                {
                    continue;
                }

                // Index 7 lands in row 1 of column 1, the second slot down in the second column
                // from the right.
                int row = i % PerColumn;
                int col = i / PerColumn;

                var pr = (RectTransform)s.transform;
                pr.anchorMin = pr.anchorMax = pr.pivot = new Vector2(1f, 1f);
                float w = wide * Cell - (Cell - SlotSide);
                // Centres the columns in the strip's inner width. With 3 entries, w is 52 and the
                // strip is 120 wide, so pad is (120-16-52)/2 = 26. With 8 entries, w is 110 in a
                // 126-wide strip, so pad is 0.
                float pad = (strip.sizeDelta.x - 2 * 8f - w) / 2f;
                // Slots are anchored and pivoted at the box's top right, so negative offsets move
                // them left and down. For example, index 7 with pad 0 sits at (-58, -58).
                pr.anchoredPosition = new Vector2(-pad - col * Cell, -row * Cell);
                pr.sizeDelta = new Vector2(SlotSide, SlotSide);

                s.Show(entries[i]);
            }

            // Inside the top right corner of the visible map, or of the root when there is no map image.
            var mapRt = (bool)map.m_mapImageLarge ? map.m_mapImageLarge.rectTransform : null;
            var at = new Vector2(root.rect.xMax - 16f, root.rect.yMax - 120f);
            if (mapRt != null)
            {
                var c = new Vector3[4];
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so c[2] is
                // the map image's top-right corner.
                mapRt.GetWorldCorners(c);
                // The top right corner of the visible map, in our own root's space.
                var q = root.InverseTransformPoint(c[2]);
                // The map's corner is used only when it lies more than 200 units right of the
                // root's left edge, and it is clamped to the root. Otherwise the fallback near the
                // root's top right stays.
                if (q.x > root.rect.xMin + 200f)
                {
                    at = new Vector2(Mathf.Min(q.x, root.rect.xMax) - 16f, Mathf.Min(q.y, root.rect.yMax) - 104f);
                }
            }

            strip.localPosition = at;
        }

        /// <summary>Re-read the strip and tear down the windows of anything that is no longer open.</summary>
        static void Refresh(Minimap map)
        {
            entries = Collect(Player.m_localPlayer);
            Layout(map);

            // Ids listed right now. A window whose map is open but no longer listed, because
            // nobody holds it any more or it is used up, is torn down below.
            var live = new HashSet<string>(entries.Select(e => e.Id));

            // Open maps that are used up by now are closed.
            if (opened.RemoveWhere(id =>
            {
                var m = TreasureMaps.Get(id);
                return m != null && m.State >= 2 && m.State != 8;
            }) > 0)
            {
                Save();
            }

            // Copied to a list first because windows is changed inside the loop.
            foreach (var id in windows.Keys.ToList())
            {
                if (!opened.Contains(id) || !live.Contains(id))
                {
                    if (windows[id] != null)
                    {
                        Object.Destroy(windows[id].gameObject);
                    }
                    windows.Remove(id);
                }
            }

            // n counts every listed entry, open or not, and is passed to PinnedMap.Make. For
            // example, the third listed map gets 3 even when it is the only one open.
            int n = 0;
            foreach (var e in entries)
            {
                n++;
                if (!opened.Contains(e.Id))
                {
                    continue;
                }

                // A missing or destroyed window is made again. Bind runs on every refresh, so an
                // existing window always holds the current entry.
                if (!windows.TryGetValue(e.Id, out var w) || w == null)
                {
                    w = PinnedMap.Make(root, e, n);
                    windows[e.Id] = w;
                }
                w.Bind(e);
            }

            // Repainted after the removals above, since Layout's Show painted the slots before
            // those maps left opened.
            foreach (var pin in slots)
            {
                if (pin.gameObject.activeSelf)
                {
                    pin.Paint();
                }
            }

            seenVersion = TreasureMapShare.Version;
        }

        /// <summary>Bring all windows, then the strip and the tooltip, to the front.</summary>
        static void ToFront()
        {
            // Windows go first, then the strip, then the tooltip last, so the tooltip draws over
            // everything of ours.
            foreach (var w in windows.Values)
            {
                if (w != null)
                {
                    w.transform.SetAsLastSibling();
                }
            }
            if (strip != null)
            {
                strip.SetAsLastSibling();
            }
            if (tip != null)
            {
                tip.SetAsLastSibling();
            }
        }

        /// <summary>The camera the canvas of a transform renders with, or null for a screen-space overlay.</summary>
        internal static Camera Cam(Transform t)
        {
            var canvas = t != null ? t.GetComponentInParent<Canvas>() : null;
            if (canvas == null)
            {
                return null;
            }

            // The render mode and camera are read from the root canvas, since a nested canvas
            // draws with its root's settings.
            canvas = canvas.rootCanvas;
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }

        // -- the mouse ------------------------------------------------------------

        /// <summary>Whether a screen point is over the strip or any map window of ours.</summary>
        public static bool OverUs(Vector2 screen)
        {
            // A root that is missing or inactive, as when the large map is hidden, means nothing
            // of ours can be under the pointer.
            if (root == null || !root.gameObject.activeInHierarchy)
            {
                return false;
            }

            var cam = Cam(root);
            foreach (var w in windows.Values)
            {
                // Every live window is tested before the strip. The first hit answers true.
                if (w != null && w.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(w.Rt, screen, cam))
                {
                    return true;
                }
            }

            return strip != null && strip.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(strip, screen, cam);
        }

        /// <summary>The scroll wheel value, or zero when the pointer is over one of our windows.</summary>
        public static float WheelFor(float wheel, Vector2 at) => wheel != 0f && OverUs(at) ? 0f : wheel;

        /// <summary>The wheel Minimap reads, so zoom does not turn when the scroll is over a window of ours.</summary>
        public static float MapWheel() => WheelFor(ZInput.GetMouseScrollWheel(), ZInput.pointerPosition);

        // -- the hover tooltip --------------------------------------------------------

        /// <summary>Show the name, level, holders and usage hints of a slot's map beside the strip.</summary>
        static void ShowTip(Slot s)
        {
            if (tip == null || s == null || s.Entry == null)
            {
                return;
            }

            var e = s.Entry;
            var sb = new StringBuilder();
            sb.Append("<color=#E5C581><b>").Append(TreasureMaps.NameOf(e.Item)).Append("</b></color>");

            // The reward level is only known for maps of this world.
            if (TreasureMaps.InThisWorld(e.Item))
            {
                // The level is shown only for a map of this world, and the holders line follows in
                // every case.
                sb.Append('\n').Append(string.Format(L.Id("enc.tmap.level", "Reward level {0}"), "<color=orange>" + TreasureMaps.LevelOf(e.Item) + "</color>"));
            }
            sb.Append('\n').Append(string.Format(L.Id("enc.tmap.pin.held", "Held by: {0}"), string.Join(", ", e.Holders)));

            if (TreasureMapDowse.Found(e.Id))
            {
                sb.Append("\n<color=#E5C581>").Append(L.Id("enc.tmap.marked", "Its treasure is marked on the world map"))
                  .Append("</color>\n<color=#A19C88>").Append(L.Id("enc.tmap.pin.goto", "Click: show the mark")).Append("</color>");
            }
            else
            {
                // For an unfound map the hint follows IsOpen, which is why a click redraws the
                // tooltip.
                sb.Append("\n<color=#A19C88>").Append(IsOpen(e.Id) ? L.Id("enc.tmap.pin.hide", "Right click: take it off the map") : L.Id("enc.tmap.pin.show", "Right click: lay it over the map"))
                  .Append("</color>\n<color=#A19C88>")
                  .Append(L.Id("enc.tmap.pin.seek", "It answers faintly while the treasure lies under it. Fit it to the land it shows, place and size: its cross answers near the treasure"))
                  .Append("</color>");
            }

            // The text is passed through Localization, when it exists, so tokens in the names are
            // resolved before sizing.
            tipText.text = Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
            tipText.ForceMeshUpdate();

            var size = tipText.GetPreferredValues(tipText.text, 380f, 0f);
            // The width is clamped to 160..380 plus 24 for the 12-unit side insets, and the height
            // gets 18 for the 9-unit top and bottom insets. For example, a preferred width of 100
            // gives 184, and one of 500 gives 404.
            tip.sizeDelta = new Vector2(Mathf.Min(Mathf.Max(size.x, 160f), 380f) + 24f, size.y + 18f);

            // The hovered slot's centre, brought into the root's space so only its height is
            // taken.
            var p = (Vector2)root.InverseTransformPoint(s.transform.TransformPoint(((RectTransform)s.transform).rect.center));
            // The strip's pivot is its top right, so its x position minus its width is its left
            // edge. The card's right edge sits 10 units left of that.
            tip.localPosition = new Vector2(strip.localPosition.x - strip.sizeDelta.x - 10f, p.y);
            tip.gameObject.SetActive(true);
            tip.SetAsLastSibling();
        }

        static void HideTip()
        {
            if (tip != null)
            {
                tip.gameObject.SetActive(false);
            }
        }

        /// <summary>One map in the strip: its id, its item, whether it is your own, and who holds it.</summary>
        public sealed class Entry
        {
            public string Id;
            public ItemDrop.ItemData Item;
            public bool Mine;
            /// <summary>
            /// Filled by Collect: a localized word for you for your own maps, then the names from
            /// TreasureMapShare.
            /// </summary>
            public readonly List<string> Holders = new List<string>();
        }

        /// <summary>
        /// A slot in the strip: the map's icon, a gold border while it is laid out, and a cross once its
        /// treasure has been found.
        /// </summary>
        public sealed class Slot : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            public Entry Entry;

            Image icon;
            Image edge;
            Image tick;
            bool hover;

            internal static Slot Make(Transform parent)
            {
                var bg = UiKit.DarkPanel(parent, "Slot", SlotBg, SlotEdge, 2f);
                bg.raycastTarget = true;
                var s = bg.gameObject.AddComponent<Slot>();
                // Relies on DarkPanel creating a child named Border, whose colour Paint changes.
                s.edge = bg.transform.Find("Border").GetComponent<Image>();

                s.icon = UiKit.Image(bg.transform, "Icon");
                s.icon.preserveAspect = true;
                UiKit.Stretch(s.icon.gameObject, 5f, 5f, 5f, 5f);

                // The found mark in the bottom right corner, off until the treasure is found.
                s.tick = UiKit.Image(bg.transform, "Found", TreasureMapDowseFx.CrossMark);
                s.tick.raycastTarget = false;
                UiKit.Rect(s.tick.gameObject, new Vector2(1f, 0f), new Vector2(-2f, 2f), new Vector2(22f, 22f), new Vector2(1f, 0f));
                // Hidden until Paint finds the treasure found, and set to ignore raycasts so
                // clicks on the corner still reach the slot.
                s.tick.enabled = false;

                return s;
            }

            /// <summary>Show an entry in this slot.</summary>
            internal void Show(Entry e)
            {
                Entry = e;
                // An entry without an item, or an item without an icon, hides the icon image
                // rather than drawing an empty sprite.
                icon.sprite = e.Item != null ? e.Item.GetIcon() : null;
                icon.enabled = icon.sprite != null;
                Paint();
            }

            /// <summary>Recolour the slot for its open, hover and found state.</summary>
            internal void Paint()
            {
                bool open = Entry != null && IsOpen(Entry.Id);
                if (tick != null)
                {
                    tick.enabled = Entry != null && TreasureMapDowse.Found(Entry.Id);
                }
                // Open wins over hover, and hover wins over the plain edge colour.
                edge.color = open ? RefinedUI.Gold : (hover ? new Color32(160, 140, 105, 255) : SlotEdge);
                // Maps shared by others are drawn slightly grey; your own are drawn in full
                // colour.
                icon.color = Entry != null && !Entry.Mine ? new Color(0.86f, 0.86f, 0.86f, 1f) : Color.white;
            }

            public void OnPointerClick(PointerEventData e)
            {
                // The same on both buttons.
                if (Entry == null || (e.button != PointerEventData.InputButton.Right && e.button != PointerEventData.InputButton.Left))
                {
                    return;
                }

                Toggle(Entry.Id);
                Paint();

                // The tooltip's hint depends on whether the map is open, so redraw it.
                if (hover)
                {
                    ShowTip(this);
                }
            }

            public void OnPointerEnter(PointerEventData e)
            {
                hover = true;
                Paint();
                ShowTip(this);
            }

            public void OnPointerExit(PointerEventData e)
            {
                hover = false;
                Paint();
                HideTip();
            }

            /// <summary>
            /// A slot hidden by Layout, or disabled with the map, gets no pointer exit, so the
            /// tooltip it opened is hidden here.
            /// </summary>
            void OnDisable()
            {
                if (hover)
                {
                    hover = false;
                    HideTip();
                }
            }
        }

        /// <summary>Builds, refreshes and orders the strip and windows while the world map is large, and puts away a read map on Escape.</summary>
        [HarmonyPatch(typeof(Minimap), "Update")]
        static class Tick
        {
            // Before the stock Update runs, so Escape puts the read map away rather than only closing the world map.
            static void Prefix(Minimap __instance)
            {
                try
                {
                    if (byUse == null)
                    {
                        return;
                    }

                    // If the map was closed some other way, or the read map was taken off, the
                    // reading ends without a sound.
                    if (__instance.m_mode != Minimap.MapMode.Large || !IsOpen(byUse))
                    {
                        byUse = null;
                        return;
                    }

                    // A chat box, the console, a text input or the menu takes Escape for itself.
                    if (ZInput.VirtualKeyboardOpen || Minimap.InTextInput() || Console.IsVisible() || TextInput.IsVisible() || Menu.IsActive() || (Chat.instance != null && Chat.instance.HasFocus()))
                    {
                        return;
                    }

                    if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB"))
                    {
                        PutAway(__instance);
                    }
                }
                catch (System.Exception e)
                {
                    // byUse is cleared so a failing put-away is not retried and reported every
                    // frame.
                    Guard.Report("treasure maps on the world map: put away", e);
                    byUse = null;
                }
            }

            static void Postfix(Minimap __instance)
            {
                try
                {
                    var p = Player.m_localPlayer;
                    if (p == null)
                    {
                        return;
                    }

                    // A new player: read which maps they had laid out.
                    if (loadedFor != p)
                    {
                        // Runs before the large-map check, so a new player's set is loaded even
                        // while the map is closed.
                        Load(p);
                    }

                    bool large = !(__instance.m_mode != Minimap.MapMode.Large || __instance.m_largeRoot == null);

                    if (!large)
                    {
                        // The tooltip is hidden only on the frame the map closes. byUse and front
                        // are cleared on every closed frame.
                        if (wasLarge && tip != null)
                        {
                            tip.gameObject.SetActive(false);
                        }
                        wasLarge = false;
                        byUse = null;
                        front = null;
                        return;
                    }

                    // Build once per world map, and again if it was destroyed.
                    if (built != __instance || strip == null || root == null)
                    {
                        // The old windows' references are dropped, so Refresh makes new windows
                        // under the new root.
                        windows.Clear();
                        Build(__instance);
                        refreshAt = 0f;
                    }

                    // Every quarter second, or as soon as the shared maps change.
                    if (Time.unscaledTime >= refreshAt || seenVersion != TreasureMapShare.Version)
                    {
                        refreshAt = Time.unscaledTime + 0.25f;
                        Refresh(__instance);
                    }

                    // On opening the world map, bring everything of ours in front of it.
                    if (!wasLarge)
                    {
                        // Only on the first large frame after the map was closed.
                        ToFront();
                    }

                    // The map just laid out comes in front of the other windows, with the strip and
                    // the tooltip still in front of it.
                    if (front != null && windows.TryGetValue(front, out var w) && w != null)
                    {
                        w.transform.SetAsLastSibling();
                        if (strip != null)
                        {
                            strip.SetAsLastSibling();
                        }
                        if (tip != null)
                        {
                            tip.SetAsLastSibling();
                        }
                        // Cleared after one raise, so later frames keep the order the player
                        // makes.
                        front = null;
                    }

                    wasLarge = true;
                }
                catch (System.Exception e)
                {
                    Guard.Report("treasure maps on the world map", e);
                    // After an exception the next timed refresh waits 3 seconds, so a failing
                    // Refresh is not reported every frame unless the share version changes.
                    refreshAt = Time.unscaledTime + 3f;
                }
            }
        }

        // -- leaving ---------------------------------------------------------------------
        // Leaving the world drops every reference into its UI and forgets whose maps were loaded.

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class Leave
        {
            static void Prefix()
            {
                // Slots and windows are forgotten, not destroyed. opened keeps its ids, but with
                // loadedFor null the next Postfix reloads it from the player's data.
                byUse = null;
                front = null;
                windows.Clear();
                slots.Clear();
                entries = new List<Entry>();
                strip = null;
                root = null;
                tip = null;
                built = null;
                loadedFor = null;
                wasLarge = false;
            }
        }

        /// <summary>
        /// Keep the scroll wheel from zooming the map while it is over a map of ours.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "UpdateMap")]
        internal static class NoZoomOverPaper
        {
            /// <summary>
            /// Set once at least one call site was rewritten, so other code can tell whether the
            /// wheel redirection took hold.
            /// </summary>
            internal static bool Patched;

            // Every read of the scroll wheel in UpdateMap goes through MapWheel instead.
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                var from = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
                var to = AccessTools.Method(typeof(TreasureMapPins), nameof(TreasureMapPins.MapWheel));
                foreach (var ins in code)
                {
                    // Each matching call is rewritten in place, so its labels and blocks stay
                    // attached to it.
                    if (ins.Calls(from))
                    {
                        // The opcode is set to Call because MapWheel is static, whatever opcode
                        // the original call used.
                        ins.opcode = OpCodes.Call;
                        ins.operand = to;
                        Patched = true;
                    }
                    yield return ins;
                }
            }
        }
    }
}
