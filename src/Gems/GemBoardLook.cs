using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree.Gems
{
    // Makes the gem board read as one panel with the game's own UI, built out of the game's own
    // fonts, colours and sprites.
    internal static class GemBoardLook
    {
        // The inventory display's title gold.
        public static readonly Color HeaderC = new Color(1f, 0.7176471f, 0.3602941f);
        public static readonly Color NameC = new Color(1f, 0.80689657f, 0f);
        public static readonly Color BodyC = Color.white;
        public static readonly Color AccentC = HeaderC;

        // Anchored on the inventory display's texts.
        private static TMP_Text Source(InventoryGui gui, Text kind)
        {
            if (!gui) return null;
            switch (kind)
            {
                case Text.Header: return gui.m_craftingStationName;
                case Text.Name: return gui.m_recipeName;
                // Falls back to the description text when the craft type text is absent, so Accent
                // and Body then share one source.
                case Text.Accent: return gui.m_itemCraftType ? (TMP_Text)gui.m_itemCraftType : gui.m_recipeDecription;
                default: return gui.m_recipeDecription;
            }
        }

        public static Color ColourOf(Text kind)
        {
            switch (kind)
            {
                case Text.Accent: return AccentC;
                case Text.Name: return NameC;
                case Text.Header: return HeaderC;
                default: return BodyC;
            }
        }

        public static TMP_FontAsset FontOf(InventoryGui gui, Text kind, TMP_FontAsset fallback)
        {
            var source = Source(gui, kind);
            // Both the text and its font must exist; otherwise the caller's fallback font is
            // returned, which may itself be null.
            return source && source.font ? source.font : fallback;
        }

        // Takes the font, material and style of the matching game text, and the colour of its kind.
        public static void Style(TMP_Text t, InventoryGui gui, Text kind)
        {
            var source = Source(gui, kind);
            // Font, material and style are copied together so the material always matches the font
            // it belongs to; with no source the text keeps its own font but still gets the colour.
            if (source && source.font)
            {
                t.font = source.font;
                t.fontSharedMaterial = source.fontSharedMaterial;
                t.fontStyle = source.fontStyle;
            }
            // The colour comes from the fixed table, not from the game text, so a tinted source
            // text does not change the board.
            t.color = ColourOf(kind);
        }

        public static Image FindImage(Transform root, string sprite)
        {
            return root ? System.Linq.Enumerable.FirstOrDefault(root.GetComponentsInChildren<Image>(true),
                i => i.sprite && i.sprite.name == sprite) : null;
        }

        // Copies a game image's sprite, rendering mode and material, falling back to the caller's
        // flat colour.
        public static Image Copy(Image src, RectTransform at, Color fallback)
        {
            var copy = at.gameObject.AddComponent<Image>();
            // Copied images never take pointer input, so they cannot block clicks meant for the
            // board beneath.
            copy.raycastTarget = false;
            if (src && src.sprite)
            {
                copy.sprite = src.sprite;
                copy.type = src.type;
                copy.color = src.color;
                copy.material = src.material;
                copy.fillCenter = src.fillCenter;
                copy.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
                copy.preserveAspect = src.preserveAspect;
            }
            else
            {
                copy.color = fallback;
            }
            return copy;
        }

        // A braid sprite from the info panel, else from the crafting panel; transparent when
        // neither has it.
        public static Image Braid(InventoryGui gui, RectTransform at, string sprite)
        {
            // The info panel is searched first; a sprite found only in the crafting panel is used
            // when the info panel lacks it.
            return Copy(FindImage(gui ? gui.m_info : null, sprite) ?? FindImage(gui ? gui.m_crafting : null, sprite), at, new Color(0f, 0f, 0f, 0f));
        }

        // The crafting panel's own horizontal line where it has one, the panel_separator rule
        // where it does not.
        public static Image Separator(InventoryGui gui, RectTransform at)
        {
            // Both searches cover the crafting panel only; the dark brown is used when neither
            // sprite is found.
            var w = FindImage(gui ? gui.m_crafting : null, "BraidLineHorisontalMedium") ?? FindImage(gui ? gui.m_crafting : null, "panel_separator");
            return Copy(w, at, new Color(0.15f, 0.12f, 0.07f, 1f));
        }

        // The box behind the recipe description, else the crafting panel's item background.
        public static Image Sunken(InventoryGui gui, RectTransform at)
        {
            // The description's parent image is taken as the box; when it has no sprite, the item
            // background is searched instead, and with neither the box is a 56.5% black fill.
            var w = gui && gui.m_recipeDecription ? gui.m_recipeDecription.transform.parent?.GetComponent<Image>() : null;
            if (!w || !w.sprite) w = FindImage(gui ? gui.m_crafting : null, "item_background");
            return Copy(w, at, new Color(0f, 0f, 0f, 0.565f));
        }

        private static Image woodSource;

        private static Image WoodSource(InventoryGui gui)
        {
            // The wood image is looked up once and reused; if it is destroyed, Unity's null check
            // fails and the lookup runs again.
            if (woodSource) return woodSource;
            if (!gui || !gui.m_crafting) return null;
            // The named Bkg child is preferred; the sprite search through the whole crafting panel
            // is only the fallback.
            woodSource = gui.m_crafting.Find("Bkg")?.GetComponent<Image>() ?? FindImage(gui.m_crafting, "woodpanel_crafting_240");
            return woodSource;
        }

        // An opaque underlay with the crafting panel's wood over it, or a flat brown panel when
        // that is missing.
        public static void Wood(InventoryGui gui, RectTransform at)
        {
            var under = Child("Opaque underlay", at);
            // The underlay is inset by 6 on every side so the wood's edges, not the flat fill,
            // show at the border.
            Stretch(under, 6f);
            under.gameObject.AddComponent<Image>().color = new Color(0.11f, 0.09f, 0.08f, 1f);
            under.GetComponent<Image>().raycastTarget = false;
            var source = WoodSource(gui);
            if (source)
            {
                // The clone is parented without keeping world position, so it takes the board's
                // space; its scale is then reset to one in case the source was scaled.
                var wood = Object.Instantiate(source.gameObject, at, false);
                wood.name = "Crafting wood";
                wood.SetActive(true);
                // Only the surface art is wanted, not the panel's children.
                foreach (Transform c in wood.transform) Object.Destroy(c.gameObject);
                Stretch((RectTransform)wood.transform, 0f);
                wood.transform.localScale = Vector3.one;
                wood.GetComponent<Image>().raycastTarget = false;
                return;
            }
            var panel = Child("Wood", at);
            Stretch(panel, 0f);
            panel.gameObject.AddComponent<Image>().color = new Color(0.16f, 0.13f, 0.12f, 1f);
        }

        // The board's own scrollbar, copied from the craft list's handle and track.
        public static Scrollbar ScrollbarFor(InventoryGui gui, Transform parent)
        {
            var source = gui ? gui.m_recipeListScroll : null;
            if (!source) return null;
            var nv = new Gear.NativeVisual((RectTransform)source.transform, parent);
            // The copy may carry inactive children from the craft list; all are switched on so the
            // handle and track show regardless of the source's state at copy time.
            foreach (var c in nv.Root.GetComponentsInChildren<Transform>(true)) c.gameObject.SetActive(true);
            var bar = nv.Root.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = nv.Node(source.handleRect);
            bar.targetGraphic = nv.Get<Graphic>(source.targetGraphic);
            // Every graphic is made a raycast target so the copied track and handle catch drags
            // and clicks, unlike the images made by Copy, which never block the pointer.
            foreach (var g in nv.Root.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = true;
            bar.direction = source.direction;
            bar.colors = source.colors;
            // A sprite-swap transition would need the source's sprite states, which are not copied
            // onto the new bar, so it falls back to tinting with the copied colours.
            bar.transition = source.transition == Selectable.Transition.SpriteSwap ? Selectable.Transition.ColorTint : source.transition;
            bar.navigation = new Navigation { mode = Navigation.Mode.None };
            return bar;
        }

        public static RectTransform Child(string name, Transform parent)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // Passing false keeps local values, so the new child starts at the parent's origin
            // with unit scale; it takes the parent's layer so UI cameras and masks treat it alike.
            r.SetParent(parent, false);
            r.gameObject.layer = parent.gameObject.layer;
            return r;
        }

        // Fills the parent, inset by the given amount on every side.
        public static void Stretch(RectTransform r, float inset = 0f)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.pivot = new Vector2(0.5f, 0.5f);
            // For example, an inset of 6 leaves a 6-unit margin on each side, so a 200-wide parent
            // yields a 188-wide child.
            r.offsetMin = new Vector2(inset, inset); r.offsetMax = new Vector2(-inset, -inset);
        }

        // What each part of the board is built from, read live.
        public static string Report(InventoryGui gui)
        {
            string N(Object o) { return o ? o.name : "-"; }
            string S(Image i) { return i && i.sprite ? i.sprite.name + (i.material ? "/" + i.material.name : "") : "-"; }
            string F(Text k) { var t = Source(gui, k); return t ? N(t) + ":" + N(t.font) : "-"; }
            // Matches what Sunken tries first, but without its item background fallback, so the
            // report shows "-" when the box would come from the fallback.
            var flat = gui && gui.m_recipeDecription ? ((gui.m_recipeDecription.transform.parent?.GetComponent<Image>()) ?? null) : null;
            return "wood " + S(WoodSource(gui)) +
                ", braids " + S(FindImage(gui ? gui.m_info : null, "BraidLineHorisontalMediumHalfL")) + " + "
                + S(FindImage(gui ? gui.m_info : null, "BraidLineHorisontalMediumHalfR")) +
                ", separator " + S(FindImage(gui ? gui.m_crafting : null, "BraidLineHorisontalMedium")) +
                ", box " + S(flat) + ", header " + F(Text.Header) + ", name " + F(Text.Name) + ", body " + F(Text.Body) +
                ", accent " + F(Text.Accent) + ", button " + N(gui ? gui.m_craftButton : null) + ", scrollbar " + N(gui ? gui.m_recipeListScroll : null);
        }

        // The live tree of an object, one line per object: its own name, and the sprite or font
        // its image and text carry.
        public static string Dump(Transform t, int depth = 3)
        {
            var sb = new System.Text.StringBuilder(); Walk(t, 0, depth, sb); return sb.ToString();
        }

        private static void Walk(Transform t, int d, int max, System.Text.StringBuilder sb)
        {
            // Depth counts from 0 at the root, so the default of 3 prints four levels; children
            // past the limit are skipped entirely.
            if (!t || d > max) return;
            var im = t.GetComponent<Image>(); var tx = t.GetComponent<TMP_Text>();
            // Each level is indented by two spaces.
            sb.Append(' ', d * 2).Append(t.name);
            if (im && im.sprite) sb.Append(" [").Append(im.sprite.name).Append(']');
            if (tx) sb.Append(" {").Append(tx.font ? tx.font.name : "?").Append('}');
            sb.Append('\n');
            foreach (Transform c in t) Walk(c, d + 1, max, sb);
        }

        public enum Text
        {
            Header = 0,
            Name = 1,
            Body = 2,
            Accent = 3,
        }
    }
}
