using System;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
namespace PathOfSelnotix.AilmentHud
{
    /// <summary>
    /// Builds and drives the overlay under one root: health track and fill, six effect layers, a
    /// frost glass body, four frame edges, the ward bar, a stagger gauge and a centred row of seven
    /// ailment slots. Apply does nothing once disposed.
    /// </summary>
    public sealed class AilmentHudView : IDisposable
    {
        readonly RawImage track, health, staggerTrack, stagger, frostBody;
        readonly Material frostGlass;
        readonly RectTransform staggerRoot, row;
        RuneShieldBar ward;
        readonly Image hammer;
        readonly RawImage[] frame = new RawImage[4];
        readonly RawImage[][] fx = new RawImage[6][];
        readonly Material[] materials = new Material[6];
        float wardHeld = -1;
        readonly RectTransform[] slots = new RectTransform[7];
        readonly Image[] discs = new Image[7], tracks = new Image[7], arcs = new Image[7];
        readonly Image[] glyphs = new Image[7], glyphProgress = new Image[7], halos = new Image[7];
        readonly Image[] reserves = new Image[7];
        readonly Text[] counters = new Text[7];
        readonly int[] lastStacks = new int[7], lastLimits = new int[7], lastArmor = new int[7];
        /// <summary>
        /// Slot order left to right in the status row, so index 2 sits before index 1. Both the
        /// visibility pass and the centring pass walk this order.
        /// </summary>
        readonly int[] order = new[] { 0, 2, 1, 3, 4, 5, 6 };
        readonly Color[] colors = {
            new Color32(255,140,38,255), new Color32(115,217,64,255), new Color32(140,217,255,255),
            new Color32(255,235,89,255), new Color32(204,31,31,255), new Color32(199,209,230,255),
            new Color32(158,184,115,255)
        };
        static readonly int Reveal = Shader.PropertyToID("_Reveal"), Health = Shader.PropertyToID("_Health");
        static readonly int Active = Shader.PropertyToID("_Active"), Animate = Shader.PropertyToID("_Animate");
        float iconSize, gap, lowerOffset, statusOffset;
        bool disposed;
        public RectTransform Root { get; private set; }
        public float BarWidth { get; private set; }
        public float BarHeight { get; private set; }
        public bool Boss { get; private set; }
        public static AilmentHudView Create(RectTransform parent, AilmentHudAssets assets, Font counterFont = null) =>
            new AilmentHudView(parent, assets, counterFont);
        public float StatusScale { get; private set; } = 2f;
        private AilmentHudView(RectTransform parent, AilmentHudAssets a, Font font)
        {
            // Checked before anything is created, so a null argument leaves no half-built objects
            // behind.
            if (parent == null || a == null) throw new ArgumentNullException();
            Root = Rect("PoV_AilmentHud", parent, 100, 5);
            // Any failure while building disposes what already exists and rethrows, which releases
            // the materials and the root object.
            try
            {
            track = Raw("HealthTrack", Root, a.White, new Color(0.035f, 0.031f, 0.028f, 0.97f));
            health = Raw("HealthFill", Root, a.White, new Color(.73f, .065f, .045f, 1));
            health.rectTransform.pivot = new Vector2(0, .5f);
            var names = new[] { "Fire", "Frost", "Shock", "Bleed", "Corrosion", "Poison" };
            for (int layer = 0; layer < 6; layer++)
            {
                bool split = layer == 1 || layer == 2 || layer == 4;
                // Layers 1, 2 and 4 get a top and a bottom strip, layer 5 gets no image at all,
                // and the others get one. Layer 5's material is only used to tint the health fill
                // while poisoned.
                fx[layer] = new RawImage[layer == 5 ? 0 : split ? 2 : 1];
                var material = new Material(a.Shader) { name = "PoV " + names[layer] };
                material.SetFloat("_Kind", layer);
                material.SetFloat("_Reveal", 0);
                materials[layer] = material;
                for (int part = 0; part < fx[layer].Length; part++)
                {
                    var image = fx[layer][part] = Raw(names[layer] + (split ? part == 0 ? "Top" : "Bottom" : ""), Root,
                        a.Layers[layer], Color.white);
                    image.material = material;
                    // Each half of a split layer shows its own half of the texture: the top strip
                    // uses v 0.5 to 1 and the bottom strip uses v 0 to 0.5.
                    if (split) image.uvRect = new Rect(0, part == 0 ? .5f : 0, 1, .5f);
                    image.gameObject.SetActive(false);
                }
            }
            frostGlass = new Material(a.Shader) { name = "PoV Frost glass" };
            frostGlass.SetFloat("_Kind", 6);
            frostBody = Raw("FrostBody", Root, a.White, Color.white);
            frostBody.material = frostGlass;
            frostBody.gameObject.SetActive(false);
            for (int i = 0; i < 4; i++)
            {
                frame[i] = Raw(new[] { "FrameTop", "FrameBottom", "FrameLeft", "FrameRight" }[i], Root, a.FrameParts[i], Color.white);
                // When a frame part falls back to the shared frame texture, each edge samples its
                // own band of it: 12% at the left or right, 25% at the top or bottom.
                if (a.FrameParts[i] == a.Frame) frame[i].uvRect = i == 2 ? new Rect(0, 0, .12f, 1) : i == 3 ? new Rect(.88f, 0, .12f, 1) : i == 1 ? new Rect(0, 0, 1, .25f) : new Rect(0, .75f, 1, .25f);
            }
            ward = RuneShieldBar.Attach(Root);
            // Fixes the draw order after the ward bar is attached. Track and fill stay at indices
            // 0 and 1, the frame edges take 2 to 5, and the frost body takes 6. The bleed strip is
            // drawn last, over everything else.
            for (int i = 0; i < 4; i++) frame[i].transform.SetSiblingIndex(2 + i);
            frostBody.transform.SetSiblingIndex(6);
            fx[3][0].transform.SetAsLastSibling();

            staggerRoot = Rect("Stagger", Root, 100, 2);
            staggerTrack = Raw("Track", staggerRoot, a.White, new Color(.045f, .050f, .055f, .95f));
            stagger = Raw("Fill", staggerRoot, a.White, new Color(.65f, .68f, .70f, 1));
            stagger.rectTransform.pivot = new Vector2(0, .5f);
            hammer = ImageOf("Hammer", staggerRoot, a.Icons[7], Color.white);
            row = Rect("Statuses", Root, 100, 14);
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            for (int i = 0; i < 7; i++)
            {
                var holder = slots[i] = Rect(AilmentHudAssets.IconNames[i], row, 14, 14);
                halos[i] = ImageOf("Halo", holder, GaugeMarks.SoftDot, new Color(colors[i].r, colors[i].g, colors[i].b, 0));
                halos[i].enabled = false;
                discs[i] = ImageOf("Disc", holder, a.Disc, new Color(.028f, .032f, .036f, .88f));
                reserves[i] = ImageOf("Reserve", holder, a.Ring, Color.Lerp(colors[i], Color.white, .55f));
                Radial(reserves[i]); reserves[i].enabled = false;
                tracks[i] = ImageOf("RingTrack", holder, a.Ring, new Color(colors[i].r, colors[i].g, colors[i].b, .24f));
                arcs[i] = ImageOf("Accumulation", holder, a.Ring, colors[i]);
                Radial(arcs[i]);
                glyphs[i] = ImageOf("Glyph", holder, a.Icons[i], new Color(1, 1, 1, .4f));
                glyphProgress[i] = ImageOf("GlyphAccumulation", holder, a.Icons[i], Color.white);
                Radial(glyphProgress[i]);
                var number = Rect("Count", holder, 128, 40);
                counters[i] = number.gameObject.AddComponent<Text>();
                counters[i].font = font;
                counters[i].fontSize = 32;
                counters[i].alignment = TextAnchor.MiddleCenter;
                counters[i].color = new Color(.92f, .92f, .88f);
                counters[i].horizontalOverflow = HorizontalWrapMode.Overflow;
                counters[i].verticalOverflow = VerticalWrapMode.Overflow;
                counters[i].raycastTarget = false;
                // -1 can never match a real count, so the first Apply always writes the counter
                // text.
                lastStacks[i] = lastLimits[i] = lastArmor[i] = -1;
                holder.gameObject.SetActive(false);
            }
            // Layout runs inside the try block, so every element is sized before the constructor
            // returns.
            SetLayout(100, 5, false);
            }
            catch { Dispose(); throw; }
        }
        bool showHealth = true, showStatuses = true;
        public void SetPresentation(bool healthVisible, bool statusesVisible)
        {
            showHealth = healthVisible; showStatuses = statusesVisible;
        }
        /// <summary>Scales application status icons only; health and stagger layout is deliberately independent.</summary>
        public void SetStatusScale(float scale)
        {
            // NaN or infinity falls back to the default of 2. Other values are clamped to the
            // range 0.5 to 3.
            scale = float.IsNaN(scale) || float.IsInfinity(scale) ? 2f :
                Mathf.Clamp(scale, .5f, 3f);
            if (Mathf.Abs(StatusScale - scale) < .001f) return;
            StatusScale = scale;
            var w = BarWidth;
            // SetLayout returns early when nothing has changed, and a width of -1 can never equal
            // a clamped width, so this forces a full relayout.
            BarWidth = -1; // force layout recalculation with the unchanged bar dimensions
            SetLayout(w, BarHeight, Boss);
        }
        /// <summary>Resizes the bar; widths of 300 or more use the taller boss layout.</summary>
        public void SetWidth(float width) => SetLayout(width, width >= 300 ? 15 : 5, width >= 300);
        public void SetLayout(float width, float height, bool boss)
        {
            width = Mathf.Clamp(width, 20, 1600);
            height = Mathf.Clamp(height, 2, 32);
            // Skips the work when the clamped size and mode are unchanged. Callers compare against
            // the clamped values, not the raw ones.
            if (BarWidth == width && BarHeight == height && Boss == boss) return;
            BarWidth = width; BarHeight = height; Boss = boss;
            Root.localScale = Vector3.one;
            Root.sizeDelta = new Vector2(width, height);
            // Sizes for the side caps: 14 or 6 wide, and 8 or 4 taller than the bar, so they cover
            // the top and bottom edges.
            float f = boss ? 14 : 6;
            float b = boss ? 2 : 1, z = height + (boss ? 8 : 4);
            Place(track.rectTransform, width, height);
            Place(health.rectTransform, width, height, -width / 2);
            Place(frame[0].rectTransform, width, b, 0, height / 2 + b / 2);
            Place(frame[1].rectTransform, width, b, 0, -height / 2 - b / 2);
            Place(frame[2].rectTransform, f, z, -width / 2 - f / 2);
            Place(frame[3].rectTransform, f, z, width / 2 + f / 2);
            float one = boss ? 7 : 3, two = boss ? 8 : 3, four = boss ? 7f : 2.5f, six = boss ? 10 : 5, guard = boss ? 3f : 1.5f;
            Place(fx[0][0].rectTransform, width, one, 0, height / 2 + one / 2);
            Split(1, width, height, two); Split(2, width, height, four); Split(4, width, height, guard);
            Place(fx[3][0].rectTransform, width, six, 0, -height / 2 - (boss ? 2 : 1));
            Place(frostBody.rectTransform, width, height + (boss ? 4 : 2));
            var dim = new Vector4(width, height, six, boss ? 1 : 0);
            foreach (var material in materials) material.SetVector("_BarSize", dim);
            frostGlass.SetVector("_BarSize", dim);
            float ores = boss ? 3f : 1.5f;
            // lowerOffset is folded in here so that a later relayout keeps the shift that
            // SetLowerOffset applied.
            Place(staggerRoot, width, ores, 0, -height / 2 - (boss ? 9 : 5) - lowerOffset);
            Place(staggerTrack.rectTransform, width, ores);
            Place(stagger.rectTransform, width, ores, -width / 2);
            Place(hammer.rectTransform, boss ? 9 : 5, boss ? 9 : 5, -width / 2 - (boss ? 8 : 5));
            float nominal = boss ? 22 : 14;
            // Only the icon row scales. For example, a normal bar at scale 2 gives 28-pixel icons
            // with a 4-pixel gap.
            iconSize = nominal * StatusScale; gap = (boss ? 7 : 2) * StatusScale;
            // The last term keeps the top of the enlarged row at its unscaled position, so bigger
            // icons grow downward. At scale 2 on a normal bar that term is (28 - 14) / 2 = 7.
            Place(row, width * StatusScale, iconSize, 0, -height / 2 - (boss ? 31 : 16) - lowerOffset - statusOffset - (iconSize - nominal) / 2);
            for (int i = 0; i < 7; i++)
            {
                Place(slots[i], iconSize, iconSize);
                foreach (var part in new[] { discs[i], tracks[i], arcs[i] }) Place(part.rectTransform, iconSize, iconSize);
                Place(halos[i].rectTransform, iconSize * 1.9f, iconSize * 1.9f);
                Place(reserves[i].rectTransform, iconSize * 1.3f, iconSize * 1.3f);
                Place(glyphs[i].rectTransform, iconSize * .79f, iconSize * .79f);
                Place(glyphProgress[i].rectTransform, iconSize * .79f, iconSize * .79f);
                float count = (boss ? 10 : 7) * StatusScale;
                // The text is laid out at 32 points and then scaled down, which keeps glyphs
                // sharp. For example, 7 × 2 = 14 pixels gives a scale of 0.4375.
                counters[i].rectTransform.localScale = Vector3.one * (count / counters[i].fontSize);
                counters[i].rectTransform.anchoredPosition = new Vector2(0, -iconSize / 2 - count * .65f - 1);
            }
        }
        /// <summary>Moves the lower status and stagger chain beneath another independent HUD.</summary>
        public void SetLowerOffset(float offset)
        {
            offset = Mathf.Max(0, offset);
            if (Mathf.Abs(offset - lowerOffset) < .1f) return;
            float delta = offset - lowerOffset; lowerOffset = offset;
            // Moves only by the change in offset, because the current offset is already part of
            // the positions. Changes under 0.1 are ignored.
            staggerRoot.anchoredPosition -= new Vector2(0, delta); row.anchoredPosition -= new Vector2(0, delta);
        }
        /// <summary>Moves only the application-status row beneath non-Selnotix native clearance.</summary>
        public void SetModifierClearance(float offset)
        {
            offset = Mathf.Max(0, offset);
            if (Mathf.Abs(offset - statusOffset) < .1f) return;
            float delta = offset - statusOffset; statusOffset = offset;
            row.anchoredPosition -= new Vector2(0, delta);
        }
        // Places the two halves of a top/bottom pair above and below the bar.
        void Split(int layer, float width, float height, float thickness)
        {
            Place(fx[layer][0].rectTransform, width, thickness, 0, height / 2 + thickness / 2);
            Place(fx[layer][1].rectTransform, width, thickness, 0, -height / 2 - thickness / 2);
        }
        /// <summary>
        /// Treats non-finite input as 0 and clamps everything else into the range 0 to 1.
        /// </summary>
        static float Unit(float x) => float.IsNaN(x) || float.IsInfinity(x) ? 0 : Mathf.Clamp01(x);
        public void Apply(AilmentHudState f, bool reducedMotion = false)
        {
            if (disposed || Root == null || f == null) return;
            track.gameObject.SetActive(showHealth); health.gameObject.SetActive(showHealth);
            foreach (var piece in frame) piece.gameObject.SetActive(showHealth);
            row.gameObject.SetActive(showStatuses);
            float hp = Unit(f.Health);
            bool poisoned = f.Status[(int)AilmentId.Poison].Active;
            // While poisoned, the fill uses the poison material with a white tint, and uvRect
            // crops the texture to the health fraction instead of stretching it.
            health.material = poisoned ? materials[5] : null;
            // A friendly bar shares the hostile bar's exact arrangement (full-width dark track + fill, no icon)
            // and takes alliance green so the two populations read at a glance; the poison tint still wins.
            health.color = poisoned ? Color.white
                : f.Friendly ? new Color(.38f, .65f, .21f, 1) : new Color(.73f, .065f, .045f, 1);
            health.uvRect = poisoned ? new Rect(0, 0, hp, 1) : new Rect(0, 0, 1, 1);
            health.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, BarWidth * hp);
            if (ward != null)
            {
                bool guarded = showHealth && f.WardSpan > .001f;
                // The ward bar is synced on every Apply. guarded decides whether the bar is shown.
                ward.Sync(BarWidth, BarHeight, f.WardSpan, f.Ward, false, guarded);
                // A drop of more than 0.0005 from the last held value plays a hit effect, marking
                // a break when the ward reaches about zero. wardHeld is -1 while unguarded, so the
                // first guarded frame never counts as a hit.
                if (guarded) { if (wardHeld >= 0 && f.Ward < wardHeld - .0005f) ward.Hit(wardHeld - f.Ward, f.Ward <= .001f); wardHeld = f.Ward; }
                else wardHeld = -1;
            }
            stagger.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, BarWidth * Unit(f.Stagger));
            stagger.color = f.Staggering ? Color.white : new Color(.65f, .68f, .70f, 1);
            // The gauge is hidden when empty, unless a stagger is in progress.
            staggerRoot.gameObject.SetActive(showHealth && (f.Stagger > .001f || f.Staggering));
            int active = 0;
            for (int p = 0; p < order.Length; p++)
            {
                int i = order[p]; var sample = f.Status[i];
                bool visible = f.Allowed(i) && sample.Visible;
                slots[i].gameObject.SetActive(visible);
                if (!visible) continue;
                active++;
                arcs[i].fillAmount = Unit(sample.Buildup);
                bool hasReserve = sample.Reserve > .001f;
                // The flag is compared before it is set, so an unchanged value does not toggle the
                // component.
                if (reserves[i].enabled != hasReserve) reserves[i].enabled = hasReserve;
                if (hasReserve) reserves[i].fillAmount = Unit(sample.Reserve);
                bool hasGlow = sample.Glow > .001f;
                if (halos[i].enabled != hasGlow) halos[i].enabled = hasGlow;
                if (hasGlow) { var color = halos[i].color; color.a = GaugeMarks.Pulse(sample.Glow); halos[i].color = color; }
                glyphs[i].color = new Color(1, 1, 1, sample.Active ? 1f : .4f);
                glyphProgress[i].fillAmount = sample.Active ? 0 : Unit(sample.Buildup);
                // The frostbite counter text changes only when its stacks or limit change. A limit
                // of 0 or less clears the text.
                if (i == (int)AilmentId.Frostbite && (lastStacks[i] != sample.Stacks || lastLimits[i] != sample.StackLimit))
                {
                    counters[i].text = sample.StackLimit > 0 ? sample.Stacks + "/" + sample.StackLimit : "";
                    lastStacks[i] = sample.Stacks; lastLimits[i] = sample.StackLimit;
                }
                else if (i == (int)AilmentId.Sunder)
                {
                    // The armour loss is rounded to a whole percent, so the text is rebuilt only
                    // when the shown number changes.
                    int percent = Mathf.RoundToInt(Unit(sample.ArmorLoss) * 100);
                    if (lastArmor[i] != percent) { counters[i].text = "-" + percent + "%"; lastArmor[i] = percent; }
                }
            }
            int position = 0;
            for (int p = 0; p < order.Length; p++)
            {
                int i = order[p];
                if (!slots[i].gameObject.activeSelf) continue;
                // Centres the visible slots around 0. For example, with 3 visible, 28-pixel icons
                // and a 4-pixel gap, they sit at -32, 0 and 32.
                slots[i].anchoredPosition = new Vector2((position++ - (active - 1) * .5f) * (iconSize + gap), 0);
            }
            // Maps each effect layer to a status index. The layer order does not match the status
            // order.
            SetFx(0, 0, f, hp, reducedMotion); SetFx(1, 2, f, hp, reducedMotion); SetFx(2, 3, f, hp, reducedMotion);
            SetFx(3, 4, f, hp, reducedMotion); SetFx(4, 6, f, hp, reducedMotion); SetFx(5, 1, f, hp, reducedMotion);
        }
        void SetFx(int layer, int status, AilmentHudState f, float hp, bool reduced)
        {
            // Coverage is forced to 0 when health is hidden or the status is not allowed, which
            // hides the layer and clears its shader reveal.
            float reveal = showHealth && f.Allowed(status) ? Unit(f.Status[status].Coverage((AilmentId)status)) : 0;
            bool visible = reveal > .001f;
            foreach (var image in fx[layer]) image.gameObject.SetActive(visible);
            if (layer == 1) { frostBody.gameObject.SetActive(visible); frostGlass.SetFloat(Reveal, reveal);
                frostGlass.SetFloat(Health, hp); frostGlass.SetFloat(Active, f.Status[status].Active ? 1 : 0); frostGlass.SetFloat(Animate, reduced ? 0 : 1); }
            var material = materials[layer];
            material.SetFloat(Reveal, reveal); material.SetFloat(Health, hp);
            material.SetFloat(Active, f.Status[status].Active ? 1 : 0); material.SetFloat(Animate, reduced ? 0 : 1);
        }
        public void SetPreviewTime(float t)
        {
            if (frostGlass != null) frostGlass.SetFloat("_OverrideTime", t);
            foreach (var material in materials) { if (material != null) material.SetFloat("_OverrideTime", t); }
        }
        public void Dispose()
        {
            // Repeated calls do nothing. The materials are released even when the root is already
            // gone.
            if (disposed) return; disposed = true;
            foreach (var material in materials) AilmentHudAssets.Release(material);
            AilmentHudAssets.Release(frostGlass);
            if (Root == null) return;
            // The root is deactivated first so it stops drawing at once, whenever the release
            // happens.
            Root.gameObject.SetActive(false);
            AilmentHudAssets.Release(Root.gameObject);
        }
        static RectTransform Rect(string name, Transform parent, float w, float h)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false); rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            Place(rect, w, h); return rect;
        }
        static void Place(RectTransform r, float w, float h, float x = 0, float y = 0)
        { r.sizeDelta = new Vector2(w, h); r.anchoredPosition = new Vector2(x, y); }
        static RawImage Raw(string name, Transform p, Texture t, Color c)
        { var i = Rect(name, p, 1, 1).gameObject.AddComponent<RawImage>(); i.texture = t; i.color = c; i.raycastTarget = false; return i; }
        static Image ImageOf(string name, Transform p, Sprite s, Color c)
        { var i = Rect(name, p, 1, 1).gameObject.AddComponent<Image>(); i.sprite = s; i.color = c; i.raycastTarget = false; i.preserveAspect = true; return i; }
        static void Radial(Image i)
        { i.type = Image.Type.Filled; i.fillMethod = Image.FillMethod.Radial360; i.fillOrigin = (int)Image.Origin360.Top; i.fillClockwise = true; i.fillAmount = 0; }
    }
    /// <summary>
    /// Hides the supplied native enemy HUD presentation until disposal, then restores it.
    /// </summary>
    public sealed class AilmentHudNativeLease : IDisposable
    {
        readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Graphic, bool>> graphics =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Graphic, bool>>();
        public void Hide(Transform nativeRoot, Transform overlay)
        {
            if (nativeRoot == null) return;
            var all = nativeRoot.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < all.Length; i++)
            {
                var graphic = all[i];
                // Skips the overlay's own graphics when the overlay lives under the native root.
                if (overlay != null && graphic.transform.IsChildOf(overlay)) continue;
                if (!graphics.Exists(delegate(System.Collections.Generic.KeyValuePair<Graphic, bool> pair)
                    { return pair.Key == graphic; })) { graphics.Add(
                    new System.Collections.Generic.KeyValuePair<Graphic, bool>(graphic, graphic.enabled)); graphic.enabled = false; }
            }
        }
        /// <summary>Hides one native Image or RawImage backdrop until disposal.</summary>
        public void HideBackdrop(Graphic g)
        {
            if (g == null || !(g is Image || g is RawImage) || graphics.Exists(
                delegate(System.Collections.Generic.KeyValuePair<Graphic, bool> pair) { return pair.Key == g; })) return;
            graphics.Add(new System.Collections.Generic.KeyValuePair<Graphic, bool>(g, g.enabled)); g.enabled = false;
        }
        public void Dispose()
        {
            // Graphics destroyed in the meantime compare equal to null and are skipped. The list
            // is then cleared, so a second Dispose restores nothing.
            foreach (var pair in graphics)
                if (pair.Key != null) pair.Key.enabled = pair.Value;
            graphics.Clear();
        }
    }
}
