/*
 * Draws a treasure map's search and reveal effects on the large world map using UI images and
 * sprites generated in code. While the map is being searched, Look keeps a halo, pinging rings and
 * a radial charge ring at the cross, and requests small shakes. When the map is found, Found adds
 * a Sink object under the map root and records the map's id in the shared playing set. Sink then
 * advances its own clock each frame: it lays the sheet onto the map, repaints its pixels to flare
 * and burn, stamps the cross and finally destroys itself, removing the id. Shake requests sit in
 * shared static fields and are applied by a Harmony postfix after Minimap.Update. All reveals
 * share one lazily built AudioSource for their sounds.
 */
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Encounters;

// The treasure-map reveal on the large world map: the sheet snaps onto the map,
// flares white, burns away from the cross outward while embers fly off its edge,
// and the cross is stamped on the spot with a ripple and a short shake.
// Look is the halo, ping rings and charge ring shown while the map is being searched.
public static class TreasureMapDowseFx
{
    // ---- sprites: drawn in code ----------------------------------------------
    static Sprite disc, ring, ray, cross;

    /// <summary>
    /// Samples the callback at every pixel centre, with both axes mapped into -1..1. For w = 128,
    /// pixel 0 samples about -0.992 and pixel 127 about 0.992, so exactly ±1 is never reached. The
    /// pivot is a 0..1 fraction, and the sprite uses 100 pixels per unit.
    /// </summary>
    static Sprite Make(int w, int h, Vector2 pivot, System.Func<float, float, Color> at)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
        var p = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                p[y * w + x] = at((x + 0.5f) / w * 2 - 1, (y + 0.5f) / h * 2 - 1);      // -1..1, bottom-left origin
        t.SetPixels(p);
        // No mipmaps are built, and the CPU-side copy is released, so these pixels cannot be read
        // back later.
        t.Apply(false, true);
        var s = Sprite.Create(t, new Rect(0, 0, w, h), pivot, 100f);
        // Both texture and sprite are flagged to stay out of scene saving and unloading; the
        // static fields below keep them for the whole process.
        s.hideFlags = HideFlags.HideAndDontSave;
        return s;
    }

    /// <summary>
    /// Hermite smoothstep: 0 at or below a, 1 at or above b, and 0.5 halfway, with a gentle start
    /// and finish.
    /// </summary>
    static float Smooth(float a, float b, float v)
    {
        float k = Mathf.Clamp01((v - a) / (b - a));
        return k * k * (3 - 2 * k);
    }

    /// <summary>
    /// Built on first access and cached. Alpha falls off radially as (1-r)^2.2, so the centre is
    /// opaque, r = 0.5 gives about 0.22, and the corners past r = 1 are transparent.
    /// </summary>
    public static Sprite Disc => disc != null ? disc : (disc = Make(128, 128, new Vector2(.5f, .5f), (x, y) =>
    {
        float r = Mathf.Sqrt(x * x + y * y);
        return new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1 - r), 2.2f));
    }));

    /// <summary>
    /// A Gaussian band peaked at radius 0.8. At r = 0.855 alpha is e^-1, about 0.37, so the visible
    /// band is roughly ±0.055 wide.
    /// </summary>
    public static Sprite Ring => ring != null ? ring : (ring = Make(192, 192, new Vector2(.5f, .5f), (x, y) =>
    {
        float r = Mathf.Sqrt(x * x + y * y);
        float d = (r - 0.8f) / 0.055f;
        return new Color(1, 1, 1, Mathf.Exp(-d * d));        // a thin ring
    }));

    /// <summary>
    /// The pivot sits at the bottom centre, so rotating the image turns the spear around its base.
    /// The width tapers to 12% at the tip, brightness falls by (1-along)^1.4, and the base fades in
    /// over its first 6% to avoid a hard cut.
    /// </summary>
    public static Sprite Ray => ray != null ? ray : (ray = Make(32, 160, new Vector2(.5f, 0f), (x, y) =>
    {
        float along = (y + 1) * 0.5f;                        // 0 at the base, 1 at the tip
        float half = Mathf.Lerp(1f, 0.12f, along);           // a spear, not a beam
        float across = Mathf.Clamp01(1 - Mathf.Abs(x) / half);
        return new Color(1, 1, 1, across * across * Mathf.Pow(1 - along, 1.4f) * Smooth(0f, 0.06f, along));
    }));

    // ---- the stamped cross, when its own sprite is not in the pack ----------
    public static Sprite CrossMark => cross != null ? cross : (cross = MakeCross());

    // Distance from a point to a segment, for the drawn cross below.
    static float Seg(float px, float py, float ax, float ay, float bx, float by)
    {
        // Projects the point onto the segment and clamps the parameter to 0..1, so beyond either
        // end the distance is measured to that endpoint. For p = (0,0) on the first diagonal, t =
        // 0.5 and the distance is 0.
        float dx = bx - ax, dy = by - ay;
        float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
        float ex = px - ax - dx * t, ey = py - ay - dy * t;
        return Mathf.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// Whichever sprite this returns, the authored one or the drawn one, is cached in cross, so the
    /// registry is asked only once per process.
    /// </summary>
    static Sprite MakeCross()
    {
        var own = IconRegistry.Maybe("map:treasure-cross");            // authored art wins
        if (own != null) return cross = own;

        var red = TreasureMapPaper.CrossInk;
        var rim = new Color32(0x26, 0x14, 0x0c, 0xff);                  // dark rim
        var lit = new Color32(0xe2, 0x46, 0x30, 0xff);                  // highlight
        return cross = Make(96, 96, new Vector2(.5f, .5f), (x, y) =>
        {
            // Two diagonal strokes.
            float d = Mathf.Min(Seg(x, y, -0.6f, -0.6f, 0.6f, 0.6f),
                                Seg(x, y, -0.6f,  0.6f, 0.6f, -0.6f));
            // The red body fills distances below 0.09 and fades out by 0.16. The dark rim reaches
            // out to 0.235, and the glint reaches 0.4 at 35% strength.
            float ink = 1 - Smooth(0.090f, 0.160f, d);
            float rimA = 1 - Smooth(0.165f, 0.235f, d);               // the dark surround, outside the body
            float glint = (1 - Smooth(0.200f, 0.400f, d)) * 0.35f;    // a faint glow past the rim
            // The highlight grows toward the upper left. At (x = -0.5, y = 0.5) the mix is (1·0.5
            // + 0.35)·0.55, about 0.47, toward the lit colour; at the opposite corner it clamps to
            // 0, leaving plain red.
            var c = Color.Lerp(rim, Color.Lerp(red, lit, Mathf.Clamp01((y - x) * 0.5f + 0.35f) * 0.55f), ink);
            // Alpha takes the larger of rim and glint. At d = 0.2 the rim gives 0.5 and the glint
            // 0.35, so the glint only decides the alpha further out.
            c.a = Mathf.Max(rimA, glint);
            if (rimA < 0.01f) c.r = c.g = c.b = 0f;                   // straight alpha: no dark fringe under the glint
            return c;
        });
    }

    // ---- a UI image at exactly its own pixel size, pivot where it draws ------
    static Image Img(Transform parent, string name, Sprite sp, Color c, float size)
    {
        // The image gets a square size-by-size rect, whatever the sprite's aspect, because
        // preserveAspect is off. Callers resize non-square ones, such as rays and the streak,
        // afterwards.
        var im = UiKit.Image(parent, name, sp, c, Image.Type.Simple);
        im.raycastTarget = false;
        im.preserveAspect = false;
        var rt = im.rectTransform;
        rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
        // Copies the sprite's own pivot as a fraction. The Ray sprite's pivot (16, 0) in a 32 by
        // 160 rect becomes (0.5, 0), so rays rotate about their base.
        rt.pivot = sp != null ? new Vector2(sp.pivot.x / sp.rect.width, sp.pivot.y / sp.rect.height) : new Vector2(.5f, .5f);
        rt.sizeDelta = new Vector2(size, size);
        rt.anchoredPosition = Vector2.zero;
        return im;
    }

    // ---- the glow material: an additive particle shader, looked up once
    static Material glowMat;
    /// <summary>
    /// Set on the first lookup, even a failed one, so a missing shader is never searched for again
    /// and glowMat simply stays null.
    /// </summary>
    static bool glowLooked;

    static Material GlowMat
    {
        get
        {
            if (glowLooked) return glowMat;
            glowLooked = true;
            // GameShaders.Find is given several candidate shader names for an additive particle
            // shader.
            var sh = GameShaders.Find(new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive" });
            if (sh != null)
            {
                glowMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave, name = "PoV_TMapLight" };
                // The legacy additive particle shaders multiply by twice the tint, so half grey
                // leaves each image's own colour unchanged.
                if (glowMat.HasProperty("_TintColor")) glowMat.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
            }
            else Plugin.Log?.LogInfo("[Maps] no additive shader: the treasure map's light is drawn plain");
            return glowMat;
        }
    }

    // A soft light: additive where an additive shader is to be had,
    // the plain image where it is not.
    static Image Glow(Transform parent, string name, Sprite sp, Color c, float size)
    {
        // Glow differs from Img only in the material: with no shader found, the lights are drawn
        // with the default UI material.
        var im = Img(parent, name, sp, c, size);
        var m = GlowMat;
        if (m != null) im.material = m;
        return im;
    }

    /// <summary>
    /// Color is a struct, so this returns a changed copy and leaves the caller's colour untouched.
    /// </summary>
    static Color A(Color c, float a) { c.a = a; return c; }

    /// <summary>
    /// Fast start, slow finish: k = 0.5 gives 1 - 0.125 = 0.875.
    /// </summary>
    static float OutCubic(float k) { k = 1 - Mathf.Clamp01(k); return 1 - k * k * k; }

    static float InOutCubic(float k)
    {
        k = Mathf.Clamp01(k);
        // Slow at both ends: k = 0.25 gives 0.0625, and k = 0.75 gives 1 - 0.125·0.5 = 0.9375.
        return k < .5f ? 4 * k * k * k : 1 - Mathf.Pow(-2 * k + 2, 3) * 0.5f;
    }

    // Eases in with a slight overshoot past the target before settling.
    static float OutBack(float k)
    {
        // k = 0 gives 0 and k = 1 gives 1. At k = 0.8 the shifted value is -0.2, and 1 - 0.0232 +
        // 0.076 is about 1.053, just past 1. The stamp therefore dips slightly below pin size
        // before settling.
        k = Mathf.Clamp01(k) - 1;
        return 1 + 2.9f * k * k * k + 1.9f * k * k;
    }

    // ---- the world map shakes with it ---------------------------------------
    //
    // The large map's root is moved around its laid-out position while a shake
    // lasts, and put back by Unshake.
    static RectTransform shaken;
    /// <summary>
    /// The map root's position when the current shake took hold; Unshake writes it back.
    /// </summary>
    static Vector3 shakenBase;
    /// <summary>
    /// The current request: strength decays as shakeAmp·(1-k)², with k running from 0 to 1 over
    /// shakeFor seconds of unscaled time from shakeAt.
    /// </summary>
    static float shakeAmp, shakeAt, shakeFor;

    // Shakes even when the player's camera-shake preference is off.
    internal static bool ShakeAlways;

    // The strongest shake asked for so far.
    public static float ShakePeak { get; internal set; }

    // The player's camera-shake preference, unless ShakeAlways overrides it.
    public static bool Shakes { get { return ShakeAlways || PlatformPrefs.GetInt("CameraShake", 1) == 1; } }

    // How far the world map currently sits from its laid-out position.
    public static float ShakeOff
    {
        // Zero whenever no root is being shaken.
        get { return shaken != null ? (shaken.localPosition - shakenBase).magnitude : 0f; }
    }

    // A weaker shake never cuts short a stronger one that is still running.
    public static void Shake(float amp, float seconds)
    {
        // Rejected requests, including those ignored because of the preference, never raise
        // ShakePeak.
        if (amp <= 0 || seconds <= 0 || !Shakes) return;

        float now = Time.unscaledTime;
        // left is what remains of the running shake. With 20 over 0.75 s, after 0.375 s left is
        // 20·0.25 = 5, so a request of 7 replaces it and one of 1.2 is dropped.
        float left = now < shakeAt + shakeFor ? shakeAmp * Sq(1f - (now - shakeAt) / shakeFor) : 0f;
        if (amp < left) return;

        // A replacing request restarts the decay from its own amplitude. shaken is kept, so the
        // postfix goes on using the same base position.
        shakeAmp = amp;
        shakeAt = now;
        shakeFor = seconds;
        ShakePeak = Mathf.Max(ShakePeak, amp);
    }

    static float Sq(float v) { return v * v; }

    static void Unshake()
    {
        // The position is restored before the reference is dropped. With shaken null and shakeAmp
        // zero, the postfix returns at once.
        if (shaken != null) shaken.localPosition = shakenBase;
        shaken = null;
        shakeAmp = 0;
    }

    // ---- the sounds ----------------------------------------------------------
    //
    // Each sound is one .pcm read from the mod's embedded resources with Pcm.Clip.
    // When a clip or the player is missing, the jewel sounds are played instead.
    static AudioClip foundClip, stampClip;
    static AudioSource voice;
    static bool voiceLoaded;

    // The reveal's timings, in seconds.
    public const float SnapFor = 0.45f, FlareFor = 0.6f, SinkFor = 1.7f, StampAt = 2.5f, StampFor = 0.34f,
                       Whole = 3.1899998f;

    // How long before the stamp lands its sound starts.
    public const float StampLead = 0.1f;

    /// <summary>
    /// Reading this property builds the voice and reads the clips if that has not happened yet.
    /// </summary>
    public static bool SoundsReady { get { LoadVoice(); return foundClip != null && stampClip != null; } }

    // How many of each sound were played through the voice.
    public static int FoundSounds { get; private set; }
    public static int StampSounds { get; private set; }

    // The ids of the maps whose reveal is running.
    static readonly System.Collections.Generic.HashSet<string> playing = new System.Collections.Generic.HashSet<string>();
    /// <summary>
    /// A null id always counts as not playing.
    /// </summary>
    public static bool Playing(string id) { return id != null && playing.Contains(id); }
    /// <summary>
    /// Counts reveals that got as far as creating their object in Found.
    /// </summary>
    public static int Played { get; private set; }
    // How many reveals were cut short before the stamp and silenced.
    public static int Hushed { get; private set; }

    // Reads both clips and builds the one voice that plays them, kept across scene loads.
    static void LoadVoice()
    {
        // The voice and clips are rebuilt only when the source object is gone; while it lives, a
        // clip that failed to read is not retried.
        if (voiceLoaded && voice != null) return;
        voiceLoaded = true;
        foundClip = ReadClip("PassiveTree.tmap-found.pcm", "Path of Selnotix treasure found", 1.8f);
        stampClip = ReadClip("PassiveTree.tmap-stamp.pcm", "Path of Selnotix treasure mark", 1.8f);
        var go = new GameObject("PT_TreasureMapSfx");
        // Kept across scene loads, so every later reveal reuses this one source.
        Object.DontDestroyOnLoad(go);
        voice = go.AddComponent<AudioSource>();
        voice.playOnAwake = false; voice.loop = false;
        // A 2D source with no doppler; priority 60 ranks it above Unity's default of 128.
        voice.spatialBlend = 0; voice.dopplerLevel = 0; voice.priority = 60;
    }

    // A pcm clip from an embedded resource, kept across scene loads.
    static AudioClip ReadClip(string resource, string name, float gain)
    {
        // Any exception from reading becomes a logged warning and a null clip, which sends the
        // sound calls down their fallback.
        try
        {
            var c = Pcm.Clip(resource, name, gain);
            if (c != null) Object.DontDestroyOnLoad(c);
            return c;
        }
        catch (System.Exception e) { Plugin.Log?.LogWarning("[Maps] treasure sound not read: " + e.Message); return null; }
    }

    static bool Voice(AudioClip c, float volume)
    {
        // With no local player, no source or no clip, this returns false so the caller plays the
        // fallback sound.
        if (voice == null || c == null || Player.m_localPlayer == null)
        {
            Plugin.Log?.LogWarning($"[Maps] treasure sound not played: source {voice != null}, clip {c != null}, player {Player.m_localPlayer != null}");
            return false;
        }
        // Through the GUI mixer where there is one, at the SFX volume otherwise.
        var gui = AudioMan.m_instance != null ? AudioMan.m_instance.m_guiMixer : null;
        // A null group routes output straight to the listener; in that case the volume follows the
        // game's SFX setting instead of the mixer.
        voice.outputAudioMixerGroup = gui;
        voice.volume = gui != null ? 1f : AudioMan.GetSFXVolume();
        // PlayOneShot lets the found and stamp sounds overlap on the single source.
        voice.PlayOneShot(c, volume);
        return true;
    }

    static void Hush(float at)
    {
        // Stopping the shared source cuts every sound on it, so it stops only when this reveal
        // ended before the stamp and no other reveal is running. Callers remove their own id
        // first, so a count of 0 means none are left.
        if (at < StampAt && playing.Count == 0 && voice != null)
        {
            voice.Stop(); Hushed++;
        }
    }

    static void FoundSound()
    {
        LoadVoice();
        // The counters count only sounds played through the voice, never the jewel fallbacks.
        if (Voice(foundClip, 1f)) { FoundSounds++; return; }
        JewelSfx.Craft();
    }

    static void StampSound()
    {
        LoadVoice();
        if (Voice(stampClip, 1f)) { StampSounds++; return; }
        JewelSfx.Place();
        TreasureMapDowse.LastPing();
    }

    // ---- the display ----------------------------------------------------

    static readonly Color Far = new Color32(150, 104, 56, 255);      // at rest: dull ochre
    static readonly Color Hot = new Color32(232, 62, 22, 255);       // full charge
    static readonly Color Gold = new Color32(255, 214, 120, 255);    // the warm edge of the flare
    static readonly Color Warm = new Color32(255, 240, 200, 255);    // the white it flares to

    // Starts the reveal for a found map, unless one is already running for it.
    public static void Found(RectTransform root, TreasureMaps.Record rec, Vector2 centre, float side, float alpha, Texture2D paper)
    {
        // A second call for a map whose reveal is running does nothing.
        if (rec == null || playing.Contains(rec.Id)) return;
        // The paper must be readable because Sink copies its pixels. When the reveal cannot run,
        // TreasureMapDowse is asked to rescan and nothing is marked as played.
        if (root == null || !root.gameObject.activeInHierarchy || paper == null || !paper.isReadable || Minimap.instance == null)
        {
            TreasureMapDowse.Rescan();
            return;
        }
        GameObject go = null;
        try
        {
            // A zero-size rect centred on the root, so every child's position is measured from the
            // root's centre.
            go = UiKit.Go("PT_TMapFound_" + rec.Id, root);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(.5f, .5f);
            rt.sizeDelta = Vector2.zero;
            rt.localPosition = Vector3.zero;
            var sink = go.AddComponent<Sink>();
            // The id is added before Begin so the reveal already counts as running while it
            // builds; if Begin throws, it is removed again.
            playing.Add(rec.Id);
            Played++;
            sink.Begin(root, rec, centre, side, alpha, paper);
            // The reveal object was just added last, so this puts the pin strip after it again.
            TreasureMapPins.Strip?.SetAsLastSibling();
        }
        catch (System.Exception e)
        {
            playing.Remove(rec.Id);
            if (go != null) Object.Destroy(go);
            TreasureMapDowse.Rescan();
            Guard.Report("treasure map: found", e);
        }
    }

    // After Minimap's own Update, which lays the large map out every frame:
    // the shake is applied on top of that, and undone when it runs out or the
    // large map is closed.
    [HarmonyPatch(typeof(Minimap), "Update")]
    static class ShakeTick
    {
        /// <summary>
        /// Runs after Minimap.Update every frame and applies the shake on top of the map's layout.
        /// </summary>
        static void Postfix(Minimap __instance)
        {
            try
            {
                // Nothing to do when no shake is held or requested.
                if (shaken == null && shakeAmp <= 0) return;
                float now = Time.unscaledTime;
                // k is the fraction of the shake elapsed; a zero duration counts as finished.
                float k = shakeFor > 0 ? (now - shakeAt) / shakeFor : 1f;
                var large = __instance.m_largeRoot != null ? __instance.m_largeRoot.transform as RectTransform : null;
                // An expired shake, a missing large root or any mode other than Large restores the
                // position and clears the shake.
                if (k >= 1 || large == null || __instance.m_mode != Minimap.MapMode.Large) { Unshake(); return; }

                // On the first shaken frame, or if the root object changed, the old one is
                // restored and the new base is recorded. The amplitude is saved first because
                // Unshake zeroes it.
                if (shaken != large)
                {
                    float amp = shakeAmp;
                    Unshake();
                    shaken = large;
                    shakenBase = large.localPosition;
                    shakeAmp = amp;
                }

                // Quadratic decay: amplitude 20 at k = 0.5 gives 5 units.
                float strength = shakeAmp * Sq(1 - k);
                // w is time in cycles times 2π, so the factors oscillate at about 9.7, 5.9, 8.3
                // and 4.7 Hz. Their products give an irregular jitter within ±strength on each
                // axis.
                float w = now * 6.2832f;
                large.localPosition = shakenBase + new Vector3(Mathf.Sin(w * 9.7f) * Mathf.Cos(w * 5.9f + 0.7f),
                                                               Mathf.Sin(w * 8.3f + 1.3f) * Mathf.Cos(w * 4.7f), 0f) * strength;
            }
            catch (System.Exception e)
            {
                // Any failure puts the map back before logging.
                Unshake();
                LogOnce.Say("[Maps]", "world map shake: " + e.Message, true);
            }
        }
    }

    // The search look at the cross: a halo, rings that ping out by band, a glow
    // and a charge ring that fills as the map is held.
    public sealed class Look : MonoBehaviour
    {
        /// <summary>
        /// Rings are reused round-robin; a fifth ping within RingLife recycles the oldest one still
        /// visible.
        /// </summary>
        const int RingCount = 4;
        const float RingLife = 0.8f;

        Image halo, glow, charge, chargeBed;
        RectTransform at;
        float side;
        float bumpBy;
        int next;
        /// <summary>
        /// The latest charge from Show, 0..1; also exposed as Held.
        /// </summary>
        float shown;
        readonly Image[] rings = new Image[RingCount];
        readonly float[] born = new float[RingCount];
        readonly int[] step = new int[RingCount];
        /// <summary>
        /// Starts far in the past so Bump and the halo flash start at rest.
        /// </summary>
        float bumpAt = -10f;
        /// <summary>
        /// -1 means quiet: no band shown since Make or Quiet.
        /// </summary>
        int lastBand = -1;

        /// <summary>
        /// Shake strength indexed by band, with higher bands using the last entry.
        /// </summary>
        static readonly float[] PingShake = { 0f, 0.7f, 1.5f, 2.6f, 4.2f };

        // A short swell of scale after each ping.
        public float Bump
        {
            get
            {
                // Swell over 0.28 s. For band 2, bumpBy is 0.018, so Bump starts at 1.018 and is
                // 1.0045 halfway through.
                float k = (Time.unscaledTime - bumpAt) / 0.28f;
                return k >= 1 ? 1f : 1 + bumpBy * (1 - k) * (1 - k);
            }
        }

        public int Live
        {
            get
            {
                int n = 0;
                foreach (var r in rings)
                    if (r != null && r.enabled) n++;
                return n;
            }
        }

        public float Held => shown;

        /// <summary>
        /// The halo object is moved to the front of the holder so it draws beneath the holder's
        /// other children. The cross group is added last and draws above them. Both ignore parent
        /// CanvasGroups, so a parent's group alpha does not fade them.
        /// </summary>
        internal static Look Make(RectTransform holder, float side)
        {
            var go = UiKit.Go("DowseHalo", holder);
            go.transform.SetAsFirstSibling();
            var look = go.AddComponent<Look>();
            look.side = side;
            var rt = go.GetComponent<RectTransform>();
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            rt.sizeDelta = Vector2.zero;
            go.AddComponent<CanvasGroup>().ignoreParentGroups = true;
            look.halo = Glow(go.transform, "Halo", Disc, A(Gold, 0f), side * 1.62f);

            // Glow, rings and charge sit under this separate object so Place can move them onto
            // the cross while the halo stays centred.
            look.at = UiKit.Go("DowseCross", holder).GetComponent<RectTransform>();
            look.at.pivot = look.at.anchorMin = look.at.anchorMax = new Vector2(.5f, .5f);
            look.at.sizeDelta = Vector2.zero;
            look.at.gameObject.AddComponent<CanvasGroup>().ignoreParentGroups = true;
            look.glow = Img(look.at, "Glow", Disc, A(Hot, 0f), 96f);
            for (int i = 0; i < RingCount; i++)
            {
                look.rings[i] = Img(look.at, "Ring" + i, Ring, A(Far, 0f), 30f);
                look.rings[i].enabled = false;
            }
            // The bed is created before the charge ring, so it draws underneath as a dim full
            // circle behind the filling arc.
            look.chargeBed = Img(look.at, "ChargeBed", Ring, new Color(0.15f, 0.07f, 0.04f, 0f), 62f);
            look.charge = Img(look.at, "Charge", Ring, A(Hot, 0f), 62f);
            // The arc fills clockwise from the top, with fillAmount following the charge.
            look.charge.type = Image.Type.Filled;
            look.charge.fillMethod = Image.FillMethod.Radial360;
            look.charge.fillOrigin = (int)Image.Origin360.Top;
            look.charge.fillClockwise = true;
            look.charge.fillAmount = 0f;
            return look;
        }

        internal void Place(Vector2 crossLocal)
        {
            if (at != null) at.anchoredPosition = crossLocal;
        }

        internal void Pulse(int band)
        {
            // Needs Make to have run, since it enables a ring from the array.
            int i = next;
            next = (next + 1) % RingCount;
            born[i] = Time.unscaledTime;
            step[i] = band;
            rings[i].enabled = true;
            bumpAt = Time.unscaledTime;
            bumpBy = 0.007f + band * 0.0055f;
            // Band 0 pings without shaking; band 2 shakes at 1.5 for 0.2 s.
            if (band >= 1) Shake(PingShake[Mathf.Min(band, PingShake.Length - 1)], 0.2f);
        }

        internal void Show(int band, float charge)
        {
            lastBand = band;
            shown = charge;
        }

        internal void Quiet()
        {
            lastBand = -1;
            shown = 0f;
        }

        void Update()
        {
            float now = Time.unscaledTime;
            // Requested every frame while charging. Each request is at least what remains of the
            // last, so it keeps restarting; charge 0.5 asks for 3.0.
            if (shown > 0.02f) Shake(1.2f + 3.6f * shown, 0.14f);

            for (int i = 0; i < RingCount; i++)
            {
                var r = rings[i];
                if (!r.enabled) continue;
                // Each ring grows from 22 to 86 + 40·band and warms from Far toward Hot by band/4.
                // Band 4 reaches 246 units and starts at alpha 0.92, fading as (1-k)^1.5.
                float k = (now - born[i]) / RingLife;
                if (k >= 1f) { r.enabled = false; continue; }
                float heat = step[i] / 4f;
                float size = Mathf.Lerp(22f, 86f + step[i] * 40f, OutCubic(k));
                r.rectTransform.sizeDelta = new Vector2(size, size);
                r.color = A(Color.Lerp(Far, Hot, heat), (0.42f + 0.5f * heat) * Mathf.Pow(1f - k, 1.5f));
            }

            // The halo flash decays over 0.55 s after a ping, longer than Bump's 0.28 s. Alpha is
            // the larger of that flash and 0.4 × the charge; band 3 just pinged gives 0.41.
            float bump = (now - bumpAt) / 0.55f;
            int band = Mathf.Max(lastBand, 0);
            halo.color = A(Gold, Mathf.Max(bump < 1f && lastBand >= 0 ? (0.14f + band * 0.09f) * (1f - bump) * (1f - bump) : 0f, shown * 0.4f));

            // Target glow: 0.5 at band 4 or higher, 0.24 at band 3, else 0. It wobbles ±20% at 7
            // rad/s and is never below 0.85 × the charge.
            float want = lastBand >= 4 ? 0.5f : lastBand == 3 ? 0.24f : 0f;
            want = Mathf.Max(want * (0.8f + 0.2f * Mathf.Sin(now * 7f)), shown * 0.85f);
            var g = glow.color;
            // Moves at 2.5 alpha per second, so reaching 0.5 from nothing takes 0.2 s and the glow
            // never pops.
            g.a = Mathf.MoveTowards(g.a, want, Time.unscaledDeltaTime * 2.5f);
            glow.color = g;
            float glowSize = 86f + 40f * shown;
            glow.rectTransform.sizeDelta = new Vector2(glowSize, glowSize);

            charge.fillAmount = shown;
            // Colour heats toward Warm with the square of the charge; both rings hide when the
            // charge is effectively zero.
            charge.color = A(Color.Lerp(Hot, Warm, shown * shown), shown > 0.001f ? 0.95f : 0f);
            chargeBed.color = new Color(0.15f, 0.07f, 0.04f, shown > 0.001f ? 0.38f : 0f);
            // The ring tightens from 74 to 54 as it fills, closing in on the cross.
            float chargeSize = Mathf.Lerp(74f, 54f, shown);
            charge.rectTransform.sizeDelta = chargeBed.rectTransform.sizeDelta = new Vector2(chargeSize, chargeSize);
        }
    }

    // The reveal itself: lives on its own object under the map and destroys
    // itself when done or when the large map closes.
    public sealed class Sink : MonoBehaviour
    {
        /// <summary>
        /// The paper must be Px by Px pixels: src, thr and ink are all indexed as y·Px + x.
        /// </summary>
        const int Px = 384;
        const int RayCount = 16;
        const int SparkCount = 44;
        const int EmberCount = 40;
        /// <summary>
        /// Pixels whose threshold lies within this distance above the cut are drawn as glowing
        /// edge.
        /// </summary>
        const float Ember = 0.085f;          // width of the burning edge, in threshold units

        RectTransform root, sheetRt, rays, at, emberBox;
        TreasureMaps.Record rec;
        string id;
        RawImage sheet;
        Image dim, halo, flash, core, streak, wave1, wave2, stamp, ripple;
        Texture2D tex;
        /// <summary>
        /// src is the untouched paper; dst is a scratch buffer rewritten by every Paint.
        /// </summary>
        Color32[] src, dst;
        float[] thr;
        byte[] ink;
        System.Random rng;
        int emberNext;
        /// <summary>
        /// crossOff is the cross's offset from the sheet centre as a fraction of the side;
        /// fromCross is where the cross stood before the snap.
        /// </summary>
        Vector2 fromCross, crossOff;
        float fromSide, fromAlpha;
        float t;
        /// <summary>
        /// Each flag makes its one-shot event fire once; done also stops Update and makes End run
        /// once.
        /// </summary>
        bool flared, stamped, stampSaid, done;

        readonly Image[] ray = new Image[RayCount];
        readonly float[] rayLen = new float[RayCount];
        readonly float[] rayWide = new float[RayCount];
        readonly Image[] spark = new Image[SparkCount];
        readonly Vector2[] sparkV = new Vector2[SparkCount];
        readonly float[] sparkLife = new float[SparkCount];
        readonly float[] sparkSize = new float[SparkCount];
        readonly Image[] ember = new Image[EmberCount];
        readonly Vector2[] emberAt = new Vector2[EmberCount];
        readonly Vector2[] emberV = new Vector2[EmberCount];
        readonly float[] emberBorn = new float[EmberCount];
        readonly float[] emberLife = new float[EmberCount];

        public float Clock => t;

        /// <summary>
        /// Must run in the frame the component is added, before its first Update: Step ends the
        /// reveal at once while root is null.
        /// </summary>
        internal void Begin(RectTransform root, TreasureMaps.Record rec, Vector2 centre, float side, float alpha, Texture2D paper)
        {
            this.root = root;
            this.rec = rec;
            id = rec.Id;
            fromSide = side;
            fromAlpha = alpha;
            // A cross at paper pixel (288, 96) gives (0.75, 0.25) - 0.5 = (0.25, -0.25); with side
            // 200 the cross starts 50 units off centre on each axis.
            crossOff = TreasureMapPaper.CrossPixel(rec) / Px - new Vector2(.5f, .5f);
            fromCross = centre + crossOff * side;

            src = paper.GetPixels32();
            dst = new Color32[src.Length];
            tex = new Texture2D(Px, Px, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            tex.SetPixels32(src);
            // The texture stays readable because Paint rewrites its pixels every frame.
            tex.Apply(false, false);
            // Needs src and rec, so it runs after both are set.
            Thresholds();
            // Seeded from the record, so a given map always gets the same rays, sparks and embers.
            rng = new System.Random(rec.Seed ^ 20983);

            // Children are created in draw order, so each later one draws on top: dim, halo,
            // sheet, embers, then the cross group with the stamp last of all.
            dim = Img(transform, "Dim", UiKit.White, new Color(0f, 0f, 0f, 0f), 100f);
            dim.rectTransform.sizeDelta = root.rect.size * 1.5f;
            halo = Glow(transform, "Halo", Disc, A(Gold, 0f), side * 1.7f);

            var sheetGo = UiKit.Go("Sheet", transform);
            sheet = sheetGo.AddComponent<RawImage>();
            sheet.raycastTarget = false;
            sheet.texture = tex;
            sheet.color = new Color(1f, 1f, 1f, alpha);
            sheetRt = sheet.rectTransform;
            sheetRt.pivot = sheetRt.anchorMin = sheetRt.anchorMax = new Vector2(.5f, .5f);

            emberBox = UiKit.Go("Embers", transform).GetComponent<RectTransform>();
            emberBox.pivot = emberBox.anchorMin = emberBox.anchorMax = new Vector2(.5f, .5f);
            emberBox.sizeDelta = Vector2.zero;
            for (int i = 0; i < EmberCount; i++)
            {
                ember[i] = Glow(emberBox, "Ember" + i, Disc, A(i % 2 == 0 ? Gold : Hot, 0f), 7f);
                ember[i].enabled = false;
            }

            at = UiKit.Go("Place", transform).GetComponent<RectTransform>();
            at.pivot = at.anchorMin = at.anchorMax = new Vector2(.5f, .5f);
            at.sizeDelta = Vector2.zero;
            streak = Glow(at, "Streak", Disc, A(Warm, 0f), 40f);

            rays = UiKit.Go("Rays", at).GetComponent<RectTransform>();
            rays.pivot = rays.anchorMin = rays.anchorMax = new Vector2(.5f, .5f);
            rays.sizeDelta = Vector2.zero;
            for (int i = 0; i < RayCount; i++)
            {
                ray[i] = Glow(rays, "Ray" + i, Ray, A(Warm, 0f), 20f);
                // Sixteen rays spaced every 22.5° with ±7° jitter. Even rays reach 400–590 units,
                // odd ones 250–380.
                ray[i].rectTransform.localRotation = Quaternion.Euler(0f, 0f, i * 22.5f + (float)rng.NextDouble() * 14f - 7f);
                bool longRay = i % 2 == 0;
                rayLen[i] = (longRay ? 400f : 250f) + (float)rng.NextDouble() * (longRay ? 190f : 130f);
                rayWide[i] = ray[i].rectTransform.sizeDelta.x;
            }

            wave1 = Glow(at, "Wave1", Ring, A(Gold, 0f), 40f);
            wave2 = Glow(at, "Wave2", Ring, A(Warm, 0f), 40f);
            flash = Glow(at, "Flash", Disc, A(Gold, 0f), 40f);
            core = Glow(at, "Core", Disc, A(Color.white, 0f), 40f);

            for (int i = 0; i < SparkCount; i++)
            {
                spark[i] = Glow(at, "Spark" + i, Disc, A(i % 3 == 0 ? Warm : i % 3 == 1 ? Gold : Hot, 0f), 8f);
                // Each spark gets a random direction, a speed of 260–980, a life of 0.7–1.6 s and
                // a size of 7–19.
                double angle = rng.NextDouble() * System.Math.PI * 2d;
                float speed = 260f + (float)rng.NextDouble() * 720f;
                sparkV[i] = new Vector2((float)System.Math.Cos(angle), (float)System.Math.Sin(angle)) * speed;
                sparkLife[i] = 0.7f + (float)rng.NextDouble() * 0.9f;
                sparkSize[i] = 7f + (float)rng.NextDouble() * 12f;
            }

            ripple = Glow(at, "Ripple", Ring, A(Gold, 0f), 40f);
            stamp = Img(at, "Stamp", CrossMark, new Color(1f, 1f, 1f, 0f), 48f);

            JewelSfx.Place();
            // Lays out the first frame at once, so nothing is drawn at the default sizes before
            // the first Update.
            Step(0f);
        }

        // Per pixel, when it burns away: near the cross first, frayed by noise.
        // Also how much ink each pixel holds, so thinning spares the drawing.
        void Thresholds()
        {
            // The cut rises from 0 and a pixel vanishes once the cut passes its threshold plus
            // Ember, so low thresholds go first. The cross pixel with noise 0.5 scores 0.85 and is
            // cleared at cut 0.935. The farthest corner scores 0.15 and is cleared at 0.235.
            thr = new float[Px * Px];
            ink = new byte[Px * Px];
            Vector2 cross = TreasureMapPaper.CrossPixel(rec);
            float far = 0f;
            // far is the distance to the farthest corner, so dist ranges over 0..1 across the
            // sheet.
            foreach (var corner in new[] { new Vector2(0f, 0f), new Vector2(Px, 0f), new Vector2(0f, Px), new Vector2(Px, Px) })
                far = Mathf.Max(far, Vector2.Distance(corner, cross));

            // Seed-based offsets shift the noise field, so each map frays differently.
            float ox = rec.Seed % 977 * 0.13f;
            float oy = rec.Seed % 631 * 0.17f;
            for (int y = 0; y < Px; y++)
            {
                for (int x = 0; x < Px; x++)
                {
                    int i = y * Px + x;
                    float dist = Mathf.Sqrt((x - cross.x) * (x - cross.x) + (y - cross.y) * (y - cross.y)) / far;
                    // Two Perlin octaves weighted 0.62 and 0.38 add up to a value of about 0..1.
                    float noise = Mathf.PerlinNoise(x * 0.03f + ox, y * 0.03f + oy) * 0.62f + Mathf.PerlinNoise(x * 0.105f + oy, y * 0.105f + ox) * 0.38f;
                    thr[i] = 1f - (0.7f * dist + 0.3f * noise);
                    var p = src[i];
                    float lum = (p.r * 0.3f + p.g * 0.59f + p.b * 0.11f) / 255f;
                    // Ink is 255 for luminance at or below about 0.47 and 0 at 0.78 or above. A
                    // luminance of 0.6 gives 0.576 × 255, about 146.
                    ink[i] = (byte)(Mathf.Clamp01((0.78f - lum) * 3.2f) * 255f);
                }
            }
        }

        // white: how far toward white the sheet is lit; cut: the burn threshold;
        // thin: how much the blank paper fades.
        void Paint(float white, float cut, float thin)
        {
            // Fixed point, where 256 means the full amount.
            int whiteBy = (int)(white * 256f);
            int thinBy = (int)(thin * 256f);
            for (int i = 0; i < dst.Length; i++)
            {
                var p = src[i];
                // Transparent paper stays transparent, and a pixel already past its threshold is
                // cleared.
                if (p.a == 0) { dst[i] = default(Color32); continue; }
                float edge = (thr[i] - cut + Ember) / Ember;
                if (edge <= 0f) { dst[i] = default(Color32); continue; }

                int r = p.r, g = p.g, b = p.b, a = p.a;
                if (whiteBy > 0)
                {
                    // Blends toward a warm white by whiteBy/256. With r = 100 and white 0.45
                    // (whiteBy 115): 100 + (155·115 >> 8) = 169.
                    r += (255 - r) * whiteBy >> 8;
                    g += (246 - g) * whiteBy >> 8;
                    b += (214 - b) * whiteBy >> 8;
                }
                // Inked pixels keep their alpha; blank paper loses up to thin of it. With thin
                // 0.62, ink 0 and a = 255, 255·158·255 >> 16 = 156, leaving 99.
                if (thinBy > 0) a -= a * thinBy * (255 - ink[i]) >> 16;
                if (edge < 1f)
                {
                    // On the edge band the colour heats toward orange, and alpha is lifted to at
                    // least 210 so the edge shows through thinned paper. At edge 0.5 the colour is
                    // halfway to orange; at 0.2 alpha is about 210·0.48, roughly 100.
                    int burn = (int)((1f - edge) * 256f);
                    r += (255 - r) * burn >> 8;
                    g += (196 - g) * burn >> 8;
                    b += (96 - b) * burn >> 8;
                    a = (int)(Mathf.Max(a, 210) * Mathf.Min(1f, edge * 2.4f));
                }
                dst[i] = new Color32((byte)r, (byte)g, (byte)b, (byte)a);
            }
            // The whole texture is uploaded every frame of the flare and burn.
            tex.SetPixels32(dst);
            tex.Apply(false, false);
        }

        // Spawns a few embers on the burning edge and moves the live ones.
        void Embers(float cut, float side, float dt)
        {
            // Step passes -1 before the burn, and 1.085 is where every pixel is gone, so embers
            // spawn only while something is burning. At most 3 spawn per frame, from 28 random
            // samples.
            if (cut > 0f && cut < 1.085f)
            {
                for (int tries = 0, made = 0; tries < 28 && made < 3; tries++)
                {
                    int x = rng.Next(Px);
                    int y = rng.Next(Px);
                    int i = y * Px + x;
                    // Accepts thresholds from cut - 0.102 to cut + 0.017, a little wider than the
                    // drawn edge band of cut - 0.085 to cut.
                    if (src[i].a == 0 || Mathf.Abs(thr[i] - cut + 0.0425f) > 0.0595f) continue;

                    int e = emberNext;
                    // With all 40 embers alive, the oldest slot is overwritten.
                    emberNext = (emberNext + 1) % EmberCount;
                    made++;
                    // Paper pixel to sheet-local units around the sheet centre; emberBox follows
                    // the sheet, so embers start on its edge.
                    emberAt[e] = new Vector2(((x + 0.5f) / Px - 0.5f) * side, ((y + 0.5f) / Px - 0.5f) * side);
                    // Embers drift upward at 30–100 per second with ±25 sideways, plus a random
                    // sideways nudge each frame.
                    emberV[e] = new Vector2((float)rng.NextDouble() * 50f - 25f, 30f + (float)rng.NextDouble() * 70f);
                    emberBorn[e] = t;
                    emberLife[e] = 0.55f + (float)rng.NextDouble() * 0.7f;
                    ember[e].enabled = true;
                }
            }

            for (int e = 0; e < EmberCount; e++)
            {
                if (!ember[e].enabled) continue;
                float k = (t - emberBorn[e]) / emberLife[e];
                if (k >= 1f) { ember[e].enabled = false; continue; }
                emberAt[e] += emberV[e] * dt;
                emberV[e].x += ((float)rng.NextDouble() - 0.5f) * 220f * dt;
                ember[e].rectTransform.anchoredPosition = emberAt[e];
                float size = Mathf.Lerp(9f, 3f, k);
                ember[e].rectTransform.sizeDelta = new Vector2(size, size);
                // Alpha rises over the first eighth of the ember's life, then falls linearly to
                // zero.
                ember[e].color = A(ember[e].color, Mathf.Min(1f, k * 8f) * (1f - k));
            }
        }

        void Update()
        {
            if (!done) Step(Time.unscaledDeltaTime);
        }

        void Step(float dt)
        {
            var map = Minimap.instance;
            // Closing the large map, or losing the map or its root, ends the reveal.
            if (map == null || map.m_mode != Minimap.MapMode.Large || root == null) { End(); return; }

            // A hitch advances the timeline by at most 0.1 s, so after stalls the reveal runs
            // longer than wall time.
            dt = Mathf.Min(dt, 0.1f);
            t += dt;

            // The map spot and scale are read every frame, so the reveal follows panning and
            // zooming.
            Vector2 spot = root.InverseTransformPoint(TreasureMapDowse.PointOf(map, rec.Pos));
            float metresPerUnit = TreasureMapDowse.MetresPerUnit(map, root);
            float tall = Mathf.Max(1f, root.rect.height);
            // Side is the record's size in metres over metres per unit: 200 m at 2 m/unit gives
            // 100. Values outside 5%–320% of the root height, such as below 54 on a 1080-tall
            // root, fall back to the starting side.
            float side = metresPerUnit > 0f ? rec.Size / metresPerUnit : fromSide;
            if (side < tall * 0.05f || side > tall * 3.2f) side = fromSide;

            float snap = InOutCubic(t / SnapFor);
            float since = t - SnapFor;
            float sinkAt = since - FlareFor;
            float sunk = Mathf.Clamp01(sinkAt / SinkFor);
            // A 7% swell right after the snap, decaying quadratically over 0.3 s.
            float pop = since >= 0f && since < 0.3f ? 0.07f * (1f - since / 0.3f) * (1f - since / 0.3f) : 0f;
            float size = Mathf.Lerp(fromSide, side, snap) * (1f + pop);
            Vector2 here = Vector2.Lerp(fromCross, spot, snap);

            sheetRt.sizeDelta = new Vector2(size, size);
            // Offsets the sheet so its cross, crossOff·size from centre, lands exactly on here.
            sheetRt.localPosition = here - crossOff * size;
            emberBox.localPosition = sheetRt.localPosition;
            at.localPosition = here;

            // Sizes are tuned for a 1080-tall root: a 720-tall root gives about 0.67, clamped to
            // 0.6..2.
            float scale = Mathf.Clamp(tall / 1080f, 0.6f, 2f);
            // The dim rises to 0.42 during the snap. It starts fading about 0.54 s after the flare
            // and is gone by about 1.43 s.
            float dimA = since < 0f ? 0.42f * snap : 0.42f * (1f - Smooth(0.25f, 0.9f, (since - 0.2f) / 1.365f));
            dim.rectTransform.localPosition = Vector3.zero;
            dim.color = new Color(0.02f, 0.015f, 0.01f, dimA);

            halo.rectTransform.localPosition = sheetRt.localPosition;
            halo.rectTransform.sizeDelta = new Vector2(size * 1.8f, size * 1.8f);
            // The halo rises to 0.55 during the snap, jumps to 0.9 at the flare and settles back
            // within 0.35 s. It fades out as the burn goes from 5% to 80%.
            halo.color = A(Gold, (since < 0f ? 0.55f * snap : 0.55f + 0.35f * Mathf.Clamp01(1f - since / 0.35f)) * (1f - Smooth(0.05f, 0.8f, sunk)));
            sheet.color = new Color(1f, 1f, 1f, Mathf.Lerp(fromAlpha, 1f, snap));

            if (since >= 0f)
            {
                // The found sound and the big shake fire on the first frame past the snap.
                if (!flared)
                {
                    flared = true;
                    FoundSound();
                    Shake(20f, 0.75f);
                }

                // Whitening starts at 0.45 and is gone after 0.5 s. The cut stays 0 until the
                // burn, then rises to 1.085. Thinning reaches 0.62 by 55% of the burn.
                Paint(Mathf.Clamp01(1f - since / 0.5f) * 0.45f, sunk * 1.085f, Smooth(0f, 0.55f, sunk) * 0.62f);
                Embers(sinkAt >= 0f ? sunk * 1.085f : -1f, size, dt);

                float flashK = Mathf.Clamp01(since / 0.75f);
                // The flash grows from 120 to 1150 scaled units over 0.75 s while fading from
                // near-white to gold.
                float flashSize = Mathf.Lerp(120f, 1150f, OutCubic(flashK)) * scale;
                flash.rectTransform.sizeDelta = new Vector2(flashSize, flashSize);
                flash.color = A(Color.Lerp(Warm, Gold, flashK), 0.95f * Mathf.Pow(1f - flashK, 1.5f));

                float coreK = Mathf.Clamp01(since / 0.4f);
                float coreSize = Mathf.Lerp(90f, 420f, OutCubic(coreK)) * scale;
                core.rectTransform.sizeDelta = new Vector2(coreSize, coreSize);
                core.color = A(Color.white, Mathf.Pow(1f - coreK, 1.3f));

                float streakK = Mathf.Clamp01(since / 0.55f);
                // A flat horizontal streak that widens to 1500 and thins from 70 to 16 over 0.55
                // s.
                streak.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(400f, 1500f, OutCubic(streakK)) * scale, Mathf.Lerp(70f, 16f, streakK) * scale);
                streak.color = A(Warm, 0.85f * Mathf.Pow(1f - streakK, 1.4f));

                Wave(wave1, since, 0f, 0.9f, 1000f * scale, Gold);
                // The second ring starts 0.13 s later and reaches less far.
                Wave(wave2, since, 0.13f, 0.85f, 640f * scale, Warm);

                // The ray fan turns 11° per second around the cross.
                rays.localRotation = Quaternion.Euler(0f, 0f, since * 11f);
                float rayK = Mathf.Clamp01(since / 1.15f);
                // Rays fade in over 0.06 s and out by 1.15 s, reaching full length at 0.5 s.
                float rayA = Mathf.Min(1f, since / 0.06f) * Mathf.Pow(1f - rayK, 1.6f);
                float reach = Mathf.Lerp(0.3f, 1.12f, OutCubic(Mathf.Clamp01(since / 0.5f)));
                for (int i = 0; i < RayCount; i++)
                {
                    // Each ray flickers ±9% around 0.91 at its own rate and phase.
                    float flicker = 0.82f + 0.18f * Mathf.Sin(t * (9f + i * 1.3f) + i);
                    ray[i].rectTransform.sizeDelta = new Vector2(rayWide[i] * scale, rayLen[i] * reach * scale);
                    ray[i].color = A(i % 2 == 0 ? Warm : Gold, rayA * flicker * (i % 2 == 0 ? 0.95f : 0.7f));
                }

                for (int i = 0; i < SparkCount; i++)
                {
                    float k = since / sparkLife[i];
                    if (k >= 1f)
                    {
                        spark[i].color = A(spark[i].color, 0f);
                        continue;
                    }
                    // The integral of a speed decaying as e^(-2.8t), so sparks slow down. After 1
                    // s a spark has gone 0.336 of its speed, about 168 units at speed 500, before
                    // falling by 90·t².
                    float travel = (1f - Mathf.Exp(-2.8f * since)) / 2.8f;
                    spark[i].rectTransform.anchoredPosition = (sparkV[i] * travel + new Vector2(0f, -90f * since * since)) * scale;
                    float sparkS = sparkSize[i] * (1f - 0.55f * k) * scale;
                    spark[i].rectTransform.sizeDelta = new Vector2(sparkS, sparkS);
                    spark[i].color = A(spark[i].color, Mathf.Pow(1f - k, 1.3f));
                }
            }

            float stampT = t - StampAt;
            // The sound leads the visual stamp by StampLead; its flag makes it fire once even
            // though the stamp check runs every frame.
            if (stampT >= -StampLead && !stampSaid)
            {
                stampSaid = true;
                StampSound();
            }
            if (stampT >= 0f)
            {
                if (!stamped)
                {
                    stamped = true;
                    Shake(7f, 0.3f);
                }
                // Uses the map's large pin size, or 48 if that is unset, so the stamp ends at pin
                // size.
                float pin = map.m_pinSizeLarge > 1f ? map.m_pinSizeLarge : 48f;
                float k = Mathf.Clamp01(stampT / StampFor);
                // Drops in from 3.1 × the pin size with a slight overshoot and fades in over 0.09
                // s. A ripple of 4.2 × the pin size follows 0.2 s later.
                float stampSize = Mathf.Lerp(pin * 3.1f, pin, OutBack(k));
                stamp.rectTransform.sizeDelta = new Vector2(stampSize, stampSize);
                stamp.color = new Color(1f, 1f, 1f, Mathf.Clamp01(stampT / 0.09f));
                Wave(ripple, stampT, 0.2f, 0.55f, pin * 4.2f, Gold);
            }

            // The stamp holds until Whole, then the whole object goes.
            if (t >= Whole) End();
        }

        static void Wave(Image im, float time, float delay, float life, float size, Color c)
        {
            // Hidden before its delay and after its life; otherwise it grows from 8% to full size
            // while fading as (1-k)^1.5.
            float k = (time - delay) / life;
            if (k < 0f || k >= 1f)
            {
                im.color = A(c, 0f);
                return;
            }
            float s = Mathf.Lerp(size * 0.08f, size, OutCubic(k));
            im.rectTransform.sizeDelta = new Vector2(s, s);
            im.color = A(c, 0.9f * Mathf.Pow(1f - k, 1.5f));
        }

        void End()
        {
            // End can also be reached from OnDisable while Destroy is running; done keeps the
            // cleanup to one pass.
            if (done) return;
            done = true;
            // The id is removed before Hush, so Hush only sees other reveals still running.
            playing.Remove(id);
            TreasureMapDowse.Rescan();
            Hush(t);
            // The texture is flagged to stay out of automatic unloading, so it is destroyed here
            // by hand.
            if (tex != null) Object.Destroy(tex);
            Object.Destroy(gameObject);
        }

        void OnDisable()
        {
            // Deactivating the object, or any parent, ends the reveal.
            End();
        }

        void OnDestroy()
        {
            // Covers destruction that bypassed End. The object is already going, so only the
            // texture is destroyed.
            if (done) return;
            done = true;
            playing.Remove(id);
            TreasureMapDowse.Rescan();
            Hush(t);
            if (tex != null) Object.Destroy(tex);
        }
    }

    // Leaving the world forgets running reveals and the shaken map.
    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    static class Leave
    {
        /// <summary>
        /// Runs when ZNetScene is destroyed. Clears every running id so maps can reveal again, and
        /// drops the shaken root without restoring its position; the voice and clips are kept.
        /// </summary>
        static void Prefix()
        {
            playing.Clear();
            shaken = null;
            shakeAmp = 0f;
        }
    }
}
