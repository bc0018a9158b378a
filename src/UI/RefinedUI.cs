/*
 * Builds the tree's custom chrome and its reward popup. RefinedUI loads sprites from embedded
 * PNGs, draws gradient and framed textures in code, caches both in statics, and assembles headers,
 * windows and text plates from UiKit helpers; a plate needs LayoutPlate after each text change.
 * RewardNotification is one lazily created, scene-surviving object for the local player: Show
 * feeds notices into a RewardSequence, and Update ticks it each frame to play a horn and pass
 * batched text to RuneReveal. RewardSequence starts each batch with the sound, shows the text
 * after a delay, and holds later notices until the batch ends. RoundIconGraphic draws an Image as
 * a filled ellipse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>Refined presentation shared by the tree's bespoke chrome.</summary>
    internal static class RefinedUI
    {
        public const float HeaderHeight = 56f;
        /// <summary>
        /// Each is built on first use of its property and then kept in the static for the process
        /// lifetime.
        /// </summary>
        static Sprite panel, row, selected, hover, utility, infoFrame, searchInset, experienceFill;
        static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        public static Sprite Art(string name, Vector4? border = null, float ppu = 100f)
        {
            // The key holds ppu and border too, so one PNG sliced or scaled two ways gets two
            // sprites; a missing or undecodable resource returns null uncached, so every later
            // call tries again.
            var key = name + ":" + ppu + ":" + border;
            if (sprites.TryGetValue(key, out var s)) return s;
            using (var stream = typeof(RefinedUI).Assembly.GetManifestResourceStream("PassiveTree.refined." + name + ".png"))
            {
                if (stream == null) return null;
                var data = new byte[stream.Length]; stream.Read(data, 0, data.Length);
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!UiKit.LoadPng(texture, data, true)) return null;
                texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
                // The border falls back to zero, which gives an unsliced sprite, and FullRect
                // keeps the border usable when the image is sliced.
                return sprites[key] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.FullRect, border ?? Vector4.zero);
            }
        }
        /// <summary>
        /// Borders of 40 horizontal and 32 vertical texture pixels at 400 ppu are drawn smaller on
        /// screen than the same art at the default 100.
        /// </summary>
        public static Sprite Button(string state) { return Art("button-" + state, new Vector4(40f, 32f, 40f, 32f), 400f); }
        public static readonly Color Ink = new Color32(233, 218, 189, 255), Muted = new Color32(161, 156, 136, 255), Gold = new Color32(229, 197, 129, 255),
            Good = new Color32(183, 205, 139, 255), PlateBack = new Color(0f, 0f, 0f, 0.82f),
            Faint = new Color32(112, 108, 94, 255), Quest = new Color32(226, 168, 92, 255);
        /// <summary>
        /// Texture row 0 is the bottom row, so the edge colour always lines the bottom, and all
        /// four sides when allEdges is set; leftAccent paints a two-pixel gold bar at x 2–3 over
        /// rows 5–58. The 6-pixel slice border keeps these edges unstretched.
        /// </summary>
        static Sprite Surface(Color top, Color bottom, Color edge, bool leftAccent, bool allEdges)
        {
            const int W = 128, H = 64; var t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            for (var y = 0; y < H; y++) for (var x = 0; x < W; x++)
            {
                // Row 0 takes bottom and row 63 takes top, blending linearly between them.
                var c = Color.Lerp(bottom, top, y / (float)(H - 1));
                if (y == 0 || (allEdges && (x == 0 || x == W - 1 || y == H - 1))) c = edge;
                if (leftAccent && x >= 2 && x <= 3 && y >= 5 && y < H - 5) c = Gold;
                t.SetPixel(x, y, c);
            }
            t.Apply(); t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            return Sprite.Create(t, new Rect(0, 0, W, H), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(6, 6, 6, 6));
        }
        public static Sprite Panel => panel ?? (panel = Surface(new Color32(8, 13, 16, 250), new Color32(6, 10, 12, 250), new Color32(42, 58, 63, 220), false, true));
        public static Sprite Utility => utility ?? (utility = Surface(new Color32(12, 19, 23, 235), new Color32(8, 13, 16, 230), new Color32(85, 89, 80, 190), false, true));
        /// <summary>
        /// Any other state, null included, gets the plain row sprite.
        /// </summary>
        public static Sprite Row(string state)
        {
            if (state == "selected") return selected ?? (selected = Surface(new Color32(35, 33, 15, 250), new Color32(16, 18, 11, 250), new Color32(127, 109, 60, 220), true, false));
            if (state == "hover") return hover ?? (hover = Surface(new Color32(24, 31, 31, 250), new Color32(12, 18, 20, 250), new Color32(128, 115, 77, 210), false, false));
            return row ?? (row = Surface(new Color32(13, 22, 27, 250), new Color32(7, 12, 15, 250), new Color32(66, 64, 47, 180), false, false));
        }
        public static Sprite InfoFrame => infoFrame ?? (infoFrame = MetalSurface(false));
        public static Sprite SearchInset => searchInset ?? (searchInset = MetalSurface(true));
        public static Sprite ExperienceFill => experienceFill ?? (experienceFill = Surface(new Color32(237, 203, 133, 255), new Color32(155, 109, 43, 255), new Color32(188, 148, 78, 255), false, false));
        /// <summary>
        /// Colour comes from inset, a pixel's distance to the nearest edge: rings 0 to 4 take fixed
        /// frame colours and deeper pixels keep the gradient. In rounded mode, each corner measures
        /// inset from a 9-pixel arc, e.g. x=0,y=0 gives 9−√162≈−3.7, so it is transparent, while
        /// x=0,y=20 gives 0, the outer ring.
        /// </summary>
        static Sprite MetalSurface(bool rounded)
        {
            const int W = 128, H = 64; var t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            for (var y = 0; y < H; y++) for (var x = 0; x < W; x++)
            {
                float inset = Mathf.Min(new[] { x, W - 1 - x, y, H - 1 - y });
                if (rounded) { var ax = Mathf.Max(new[] { 9f - x, x - (W - 10f), 0f }); var ay = Mathf.Max(new[] { 9f - y, y - (H - 10f), 0f }); inset = 9f - Mathf.Sqrt(ax * ax + ay * ay); }
                var c = Color.Lerp(new Color32(7, 12, 15, 255), new Color32(13, 21, 25, 255), y / (float)(H - 1));
                if (inset < 0) c = Color.clear; else if (inset < 1) c = new Color32(27, 32, 32, 255); else if (inset < 2) c = new Color32(122, 139, 139, 255);
                else if (inset < 3) c = new Color32(40, 49, 50, 255); else if (inset < 4) c = new Color32(177, 143, 83, 255); else if (inset < 5) c = new Color32(47, 37, 22, 255);
                t.SetPixel(x, y, c);
            }
            t.Apply(); t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            // The 12-pixel slice border covers the five rings and the 9-pixel corner arc, so
            // stretching never distorts them.
            return Sprite.Create(t, new Rect(0, 0, W, H), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(12, 12, 12, 12));
        }
        /// <summary>
        /// The end caps are added after the middle, so they draw over its ends; at the default
        /// height of 56 each cap is about 60.9 wide and the clasp about 24.1 by 24.6.
        /// </summary>
        public static Image Header(Transform parent, float width, float height = HeaderHeight, bool diamond = true)
        {
            var strip = UiKit.Image(parent, "RefinedHeader", UiKit.White, Color.clear); strip.preserveAspect = false;
            UiKit.Rect(strip.gameObject, new Vector2(.5f, 1f), Vector2.zero, new Vector2(width, height), new Vector2(.5f, 1f));
            var endWidth = height * 113f / 104f;
            var middle = UiKit.Image(strip.transform, "HeaderMiddle", Art("header-middle"), Color.white); middle.preserveAspect = false;
            UiKit.Stretch(middle.gameObject, 0f, 0f, 0f, 0f);
            var left = UiKit.Image(strip.transform, "HeaderLeft", Art("header-left"), Color.white); left.preserveAspect = false;
            UiKit.Rect(left.gameObject, new Vector2(0f, 1f), Vector2.zero, new Vector2(endWidth, height), new Vector2(0f, 1f));
            var right = UiKit.Image(strip.transform, "HeaderRight", Art("header-right"), Color.white); right.preserveAspect = false;
            UiKit.Rect(right.gameObject, new Vector2(1f, 1f), Vector2.zero, new Vector2(endWidth, height), new Vector2(1f, 1f));
            if (diamond) UiKit.Rect(UiKit.Image(strip.transform, "Clasp", Art("clasp"), Color.white).gameObject, new Vector2(.5f, 1f), new Vector2(0f, 2f), new Vector2(height * .43f, height * .44f));
            return strip;
        }
        /// <summary>
        /// Children are added as shadow, body, header, then title, so each draws over the ones
        /// before it; the body is inset by HeaderHeight so the header sits above it.
        /// </summary>
        public static RectTransform Window(Transform parent, string name, float width, float height, out TextMeshProUGUI title, string caption = "")
        {
            var go = UiKit.Go(name, parent); var rt = go.GetComponent<RectTransform>(); rt.sizeDelta = new Vector2(width, height);
            UiKit.SurfaceShadow(go.transform, 10f);
            var bg = UiKit.Image(go.transform, "Body", Panel, Color.white, Image.Type.Sliced); bg.preserveAspect = false;
            bg.raycastTarget = true; UiKit.Stretch(bg.gameObject, 0f, 0f, HeaderHeight, 0f);
            Header(go.transform, width);
            title = UiKit.Text(go.transform, "Title", caption, 22f, Gold, TextAlignmentOptions.Center);
            // The 110 taken from the width keeps the caption clear of the header's end caps;
            // autosizing then shrinks it from 22 down to 15 instead of wrapping.
            UiKit.Rect(title.gameObject, new Vector2(.5f, 1f), new Vector2(0, -28), new Vector2(width - 110f, 48f));
            title.enableAutoSizing = true; title.fontSizeMin = 15f; title.fontSizeMax = 22f; title.textWrappingMode = TextWrappingModes.NoWrap;
            TruncatedTip.Watch(rt);
            return rt;
        }
        /// <summary>
        /// PlatePad is also the body font size in Plate, so changing the padding changes the body
        /// text size.
        /// </summary>
        public const float PlatePad = 14f, PlateGap = 6f;
        public static RectTransform Plate(Transform parent, string name, float width, out TextMeshProUGUI title, out TextMeshProUGUI body)
        {
            // The height of 80 is only a starting size until LayoutPlate measures the text.
            var go = UiKit.Go(name, parent); var rt = go.GetComponent<RectTransform>(); rt.sizeDelta = new Vector2(width, 80f);
            UiKit.Stretch(UiKit.Image(go.transform, "Back", UiKit.White, PlateBack).gameObject, 0f, 0f, 0f, 0f);
            title = UiKit.Text(go.transform, "Title", "", 16f, Gold, TextAlignmentOptions.TopLeft);
            body = UiKit.Text(go.transform, "Body", "", PlatePad, Ink, TextAlignmentOptions.TopLeft);
            return rt;
        }
        /// <summary>Re-measure after text changes; a blank header takes no space.</summary>
        public static void LayoutPlate(RectTransform rt, TextMeshProUGUI title, TextMeshProUGUI body, float width)
        {
            // Example: width 300 gives inner 272; a 20-high title and 40-high body give a gap of
            // 26, a body top at −40 and a total height of 14+26+40+14=94, or 68 with an empty
            // title.
            var inner = width - PlatePad * 2f;
            var hasTitle = !string.IsNullOrEmpty(title.text);
            if (title.gameObject.activeSelf != hasTitle) title.gameObject.SetActive(hasTitle);
            // A height of 0 leaves the preferred-size measurement unconstrained vertically, so
            // wrapped text reports its full height at the inner width.
            var th = hasTitle ? title.GetPreferredValues(title.text, inner, 0).y : 0f;
            var bh = body.GetPreferredValues(body.text, inner, 0).y;
            var gap = hasTitle ? th + PlateGap : 0f;
            UiKit.Rect(title.gameObject, new Vector2(0, 1), new Vector2(PlatePad, -PlatePad), new Vector2(inner, th), new Vector2(0, 1));
            UiKit.Rect(body.gameObject, new Vector2(0, 1), new Vector2(PlatePad, -(PlatePad + gap)), new Vector2(inner, bh), new Vector2(0, 1));
            rt.sizeDelta = new Vector2(width, PlatePad + gap + bh + PlatePad);
        }
    }

    /// <summary>
    /// A single instance lives on a host object kept across scene loads, bound to whichever local
    /// player last called Show.
    /// </summary>
    internal sealed class RewardNotification : MonoBehaviour
    {
        static RewardNotification instance;
        readonly RewardSequence sequence = new RewardSequence();
        AudioSource source;
        AudioClip clip;
        Player owner;

        /// <summary>
        /// The range test relies on the declaration order of RewardKind between FirstMajorLevel and
        /// MaxLevel; when a setting object is null the notice is wanted, and kinds outside both
        /// checks are always wanted.
        /// </summary>
        static bool Wanted(RewardKind kind)
        {
            if (kind == RewardKind.Level) return Plugin.NotifyLevel?.Value ?? true;
            if (kind >= RewardKind.FirstMajorLevel && kind <= RewardKind.MaxLevel) return Plugin.NotifyPoints?.Value ?? true;
            return true;
        }
        public static void Show(Player player, string message, RewardKind kind, int points = 0, bool atOnce = false)
        {
            if (!player || player != Player.m_localPlayer) return;
            if (!Wanted(kind)) return;
            if (!instance)
            {
                var host = new GameObject("PT_RewardNotification"); DontDestroyOnLoad(host);
                instance = host.AddComponent<RewardNotification>();
            }
            instance.Bind(player);
            // atOnce ticks the queue first so any due batch advances, then shows this text at once
            // outside the queue; a message with a positive points value must hold a {0}
            // placeholder.
            if (atOnce) { instance.sequence.Tick(Time.unscaledTime, instance.Play, instance.ShowText); instance.ShowText(points > 0 ? string.Format(message, points) : message); if (instance.CanPlay) instance.Play(); return; }
            // With no sound available the notice is queued and flushed in the same call, so text
            // still appears with nothing to wait for.
            if (!instance.CanPlay) { instance.sequence.Add(kind, message, points); instance.sequence.FlushNow(instance.ShowText); return; }
            // Ticking before Add settles the batch state so the notice joins a batch whose text is
            // still to come or waits in pending; ticking after lets an idle queue start a batch
            // now.
            instance.sequence.Tick(Time.unscaledTime, instance.Play, instance.ShowText);
            instance.sequence.Add(kind, message, points);
            instance.sequence.Tick(Time.unscaledTime, instance.Play, instance.ShowText);
        }
        bool CanPlay => source && clip && Plugin.TreeSounds.Value;

        /// <summary>
        /// Changing player drops everything queued for the previous one and stops the horn.
        /// </summary>
        void Bind(Player player)
        {
            if (owner == player) return;
            Stop();
            owner = player;
        }

        void Awake()
        {
            try
            {
                using (var stream = typeof(RewardNotification).Assembly.GetManifestResourceStream("PassiveTree.reward-horn.pcm"))
                using (var reader = new BinaryReader(stream ?? throw new InvalidDataException("Missing reward horn")))
                {
                    // The resource is raw signed 16-bit samples, two bytes each, scaled into
                    // −1..1; as interleaved stereo at 48000 Hz, frames are samples/2, so 192000
                    // bytes give 96000 samples and one second.
                    var data = new float[(int)stream.Length / 2];
                    for (var i = 0; i < data.Length; i++) data[i] = reader.ReadInt16() / 32768f;
                    clip = AudioClip.Create("Path of Selnotix reward horn", data.Length / 2, 2, 48000, false);
                    var setData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
                    // Any failure here is caught below and logged; source then stays unset, so
                    // CanPlay is false and rewards fall back to text only.
                    if (setData == null || !(bool)setData.Invoke(clip, new object[] { data, 0 })) throw new InvalidDataException("Cannot load reward horn");
                }
                source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.spatialBlend = 0f;
                source.dopplerLevel = 0f;
                source.priority = 100;
                source.clip = clip;
            }
            catch (Exception error) { Plugin.Log?.LogWarning("Reward horn: " + error.Message); }
        }
        void Play()
        {
            // With the GUI mixer the volume is 0.875; without it no mixer group is set and the SFX
            // volume is scaled instead, e.g. 0.8 gives 0.7.
            var mixer = AudioMan.m_instance != null ? AudioMan.m_instance.m_guiMixer : null;
            source.outputAudioMixerGroup = mixer;
            source.volume = (mixer != null ? 1f : AudioMan.GetSFXVolume()) * 0.875f;
            source.Play();
        }
        /// <summary>
        /// The owner is checked again so a batch flushed after a player change is not shown.
        /// </summary>
        void ShowText(string text) { if (owner && owner == Player.m_localPlayer) RuneReveal.Show(text); }
        void Update()
        {
            if (!owner || owner != Player.m_localPlayer) { Stop(); owner = null; return; }
            // If sound becomes unavailable, e.g. the setting is switched off, any playing horn
            // stops and all queued text shows at once.
            if (!CanPlay) { if (source) source.Stop(); sequence.FlushNow(ShowText); return; }
            sequence.Tick(Time.unscaledTime, Play, ShowText);
        }
        void Stop() { if (source) source.Stop(); sequence.Clear(); }
        void OnDisable() { Stop(); }
        /// <summary>
        /// The static is cleared only when it points at this object.
        /// </summary>
        void OnDestroy() { Stop(); if (clip) Destroy(clip); if (instance == this) instance = null; }
    }

    /// <summary>
    /// Times are the unscaled seconds passed to Tick: a batch's sound plays at its start, its text
    /// shows after NotificationDelay, and the next batch can start once Duration has passed.
    /// </summary>
    internal sealed class RewardSequence
    {
        public const double NotificationDelay = 5d, Duration = 10d;
        readonly Dictionary<RewardKind, Notice> current = new Dictionary<RewardKind, Notice>();
        readonly Dictionary<RewardKind, Notice> pending = new Dictionary<RewardKind, Notice>();
        double started;
        bool active, shown;
        public bool Active => active;
        public void Add(RewardKind kind, string text, int points = 0)
        {
            // Only a batch whose text has not yet shown can take new notices; anything else waits
            // in pending.
            var batch = active && !shown ? current : pending;
            if (!batch.TryGetValue(kind, out var notice)) batch.Add(kind, notice = new Notice());
            notice.Add(text, points);
        }
        public void Tick(double now, Action play, Action<string> show)
        {
            // The delay check runs before expiry, so a late tick, e.g. started at 100 and ticked
            // at 112, still shows the text before the batch ends.
            if (active && now - started >= NotificationDelay && !shown) { shown = true; Flush(current, show); }
            if (active && now - started >= Duration) active = false;
            if (!active && pending.Count > 0)
            {
                // current is always empty here: Flush and Clear empty it, and it only fills while
                // a batch is active and unshown, so these Adds cannot hit a duplicate key.
                foreach (var item in pending) current.Add(item.Key, item.Value);
                pending.Clear();
                active = true; shown = false; started = now; play();
            }
        }
        static void Flush(Dictionary<RewardKind, Notice> batch, Action<string> show)
        {
            var lines = new List<string>();
            // One line per kind, in dictionary order, joined with newlines.
            foreach (var notice in batch.Values) lines.Add(notice.Render());
            batch.Clear();
            if (lines.Count > 0) show(string.Join("\n", lines));
        }
        public void FlushNow(Action<string> show)
        {
            // For a kind in both, the pending notice's latest text and points are merged in;
            // afterwards the whole sequence is reset with no sound.
            foreach (var item in pending) { if (current.TryGetValue(item.Key, out var notice)) notice.Add(item.Value.Text, item.Value.Points); else current.Add(item.Key, item.Value); }
            pending.Clear();
            Flush(current, show);
            Clear();
        }
        public void Clear() { current.Clear(); pending.Clear(); active = false; shown = false; }
        /// <summary>
        /// Each Add keeps only the newest text and sums the points, capped at int.MaxValue; a
        /// non-positive points argument resets the total to 0, e.g. 3 then 2 gives 5, then 0 gives
        /// 0, and Render returns the raw text.
        /// </summary>
        sealed class Notice { public string Text; public int Points; public void Add(string text, int points) { Text = text; Points = points > 0 ? (int)Math.Min(int.MaxValue, (long)Points + points) : 0; } public string Render() { return Points > 0 ? string.Format(Text, Points) : Text; } }
    }

    /// <summary>
    /// Vertex 0 is the centre and 37 rim vertices follow, the last at 2π repeating the first to
    /// close the fan of 36 triangles. UVs trace an ellipse inside the sprite's outer UV rect, so
    /// the sprite's corners are cut off; a null sprite gives an empty mesh.
    /// </summary>
    public sealed class RoundIconGraphic : Image
    {
        const int Segments = 36;
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (sprite == null) return;
            var r = GetPixelAdjustedRect();
            var uv = UnityEngine.Sprites.DataUtility.GetOuterUV(sprite);
            var c = r.center;
            var center = new Vector2((uv.x + uv.z) * .5f, (uv.y + uv.w) * .5f);
            var rx = r.width * .5f; var ry = r.height * .5f;
            var sx = (uv.z - uv.x) * .5f; var sy = (uv.w - uv.y) * .5f;
            vh.AddVert(new Vector3(c.x, c.y), color, center);
            for (var i = 0; i <= Segments; i++)
            {
                float a = Mathf.PI * 2f * i / Segments, nx = Mathf.Cos(a), ny = Mathf.Sin(a);
                vh.AddVert(new Vector3(c.x + nx * rx, c.y + ny * ry), color, center + new Vector2(nx * sx, ny * sy));
            }
            for (var i = 1; i <= Segments; i++) vh.AddTriangle(0, i, i + 1);
        }
    }
}
