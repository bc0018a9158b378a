/*
 * Supplies the sprites drawn in equipment slots and a padlock overlay for slot icons. Get turns a
 * slot into a file key with Key. It looks for a PNG in a "slots" folder beside the mod assembly,
 * then for an embedded resource, and decodes it through Load. For a few item-backed slots it falls
 * back to the game item's own icon. Results go into a static per-slot cache, so each slot is
 * resolved once, unless the game's item database was not yet available.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.UI;

namespace PassiveTree.Gear
{
    internal static class SlotArt
    {
        /// <summary>
        /// Holds each resolved sprite by slot, null results included, so later calls skip the file
        /// and resource reads.
        /// </summary>
        private static readonly Dictionary<Slot, Sprite> cache = new Dictionary<Slot, Sprite>();
        /// <summary>
        /// Looked up once by reflection; if this overload is absent the field stays null and every
        /// decode through Load fails.
        /// </summary>
        private static readonly MethodInfo loadImage = typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
        /// <summary>
        /// Maps a slot to the base name of its art file so grouped slots share one image, e.g.
        /// Ring7 gives "ring" and Food2 gives "food"; other non-tool slots use their enum name
        /// lowercased.
        /// </summary>
        public static string Key(Slot slot)
        {
            switch (slot)
            {
                case Slot.RightHand: return "right-hand";
                case Slot.LeftHand: return "left-hand";
                case Slot.Food0: case Slot.Food1: case Slot.Food2: return "food";
                case Slot.Arrow0: case Slot.Arrow1: case Slot.Arrow2: return "arrows";
                case Slot.Trinket: case Slot.Trinket2: case Slot.Trinket3: return "trinket";
                case Slot.Ring0: case Slot.Ring1: case Slot.Ring2: case Slot.Ring3: case Slot.Ring4:
                case Slot.Ring5: case Slot.Ring6: case Slot.Ring7: case Slot.Ring8: case Slot.Ring9: return "ring";
                default: return State.IsTool(slot) ? "tool" : slot.ToString().ToLowerInvariant();
            }
        }
        /// <summary>
        /// Passes false for markNonReadable, so the decoded texture keeps its pixels readable;
        /// returns false when the method was not found or decoding fails.
        /// </summary>
        private static bool Load(Texture2D tex, byte[] bytes) { return loadImage != null && (bool)loadImage.Invoke(null, new object[] { tex, bytes, false }); }
        private static byte[] Embedded(string file) { return Resource("PassiveTree.equipment.slots." + file); }
        /// <summary>
        /// Builds a sprite from any embedded resource name, returning null if the resource is
        /// missing or its bytes don't decode.
        /// </summary>
        public static Sprite Built(string resource)
        {
            byte[] bytes = Resource(resource);
            if (bytes == null) return null;
            // The 2x2 size is a placeholder; LoadImage replaces it with the image's own
            // dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = resource };
            if (!Load(tex, bytes)) return null;
            // Uses the whole texture, a centred pivot and 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        }
        private static byte[] Resource(string name)
        {
            // The stream is null when no resource has exactly this name.
            using (var stream = typeof(SlotArt).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                int total = 0;
                // Read may return fewer bytes than asked, so this loops until the buffer is full;
                // if the stream ends early the remaining bytes stay zero.
                while (total < bytes.Length)
                {
                    int read = stream.Read(bytes, total, bytes.Length - total);
                    if (read <= 0) break;
                    total += read;
                }
                return bytes;
            }
        }
        /// <summary>
        /// Creates a hidden padlock as a sibling of the icon, centred on it and 55% of its size,
        /// e.g. a 64x64 icon gets a 35.2x35.2 lock; callers enable it when needed.
        /// </summary>
        public static Image Lock(Image icon)
        {
            var go = new GameObject("Lock", typeof(RectTransform));
            var rt = go.AddComponent<Image>();
            rt.rectTransform.SetParent(icon.rectTransform.parent, false);
            rt.rectTransform.anchorMin = rt.rectTransform.anchorMax = rt.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            // Places the lock at the world position of the icon rect's centre, which holds even
            // when the icon's pivot is not centred.
            rt.rectTransform.position = icon.rectTransform.TransformPoint(icon.rectTransform.rect.center);
            rt.rectTransform.sizeDelta = icon.rectTransform.rect.size * 0.55f;
            rt.sprite = UiKit.Padlock;
            rt.preserveAspect = true;
            // Keeps the overlay from catching clicks meant for the slot beneath it.
            rt.raycastTarget = false;
            rt.color = new Color(1f, 0.9f, 0.75f, 0.9f);
            rt.enabled = false;
            return rt;
        }
        public static Sprite Get(Slot slot)
        {
            Sprite s;
            if (cache.TryGetValue(slot, out s)) return s;
            string path = Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(SlotArt).Assembly.Location) ?? "", "slots"), Key(slot) + ".png");
            // A file on disk takes precedence over the embedded copy of the same name.
            byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : Embedded(Key(slot) + ".png");
            if (bytes != null)
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "slot-" + Key(slot) };
                if (Load(tex, bytes))
                    s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
            if (s == null)
            {
                // Only these slots may borrow a game item's icon when no PNG decoded.
                bool itemBacked = slot == Slot.UtilityWisp || slot == Slot.UtilityWishbone || slot == Slot.BeltLantern || State.IsSiege(slot);
                if (itemBacked)
                {
                    // UtilityWishbone and any siege slot not named here get the Wishbone prefab.
                    GameObject prefab = ObjectDB.instance != null
                        ? ObjectDB.instance.GetItemPrefab(slot == Slot.BoltMagazine ? "BoltIron" : slot == Slot.SiegeCrossbow ? "CrossbowArbalest" : slot == Slot.UtilityWisp ? "Demister" : slot == Slot.BeltLantern ? "Lantern" : "Wishbone")
                        : null;
                    // Returns without caching, so a later call retries once the item database
                    // exists.
                    if (prefab == null) return null;
                    s = prefab.GetComponent<ItemDrop>().m_itemData.GetIcon();
                }
            }
            cache[slot] = s;
            return s;
        }
    }
}
