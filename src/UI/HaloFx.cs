using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>Living, lawful effects for the rune vessels. Every halo is a set of recipes:
    /// a light program (how it breathes), an overlay (how a device turns
    /// inside its vessel) and motes (what drifts around it). The same language decorates life
    /// passes, defence vessels, weapon modes, crafting stations — each vessel wears one signature.
    /// Every effect reads as magic moving through the rune, never as game status.</summary>
    public class HaloFx : MonoBehaviour
    {
        /// <summary>
        /// Light picks the alpha-and-scale program that LightNow runs each frame while the vessel
        /// is lit.
        /// </summary>
        public enum Light { Breathe, Flicker, Heartbeat, Strobe, Fade, Wave, Steady, Charge }
        /// <summary>
        /// Over picks the second layer that Overlay draws over the sigil. Heat and Wobble ignore
        /// OverRate.
        /// </summary>
        public enum Over { None, Heat, Spin, RippleOut, RippleIn, Glint, Echo, Wobble }
        /// <summary>
        /// Motes picks how Particles places and fades each mote. Spawn picks its lifetime and
        /// angle.
        /// </summary>
        public enum Motes { None, Rise, Fall, Orbit, Burst, Inward, Twinkle }

        /// <summary>
        /// One vessel's full signature. A Recipe is a value type, so each HaloFx holds its own
        /// copy.
        /// </summary>
        public struct Recipe
        {
            public Light Light;
            /// <summary>
            /// For Heartbeat this is beats per minute. For Breathe, Fade, Wave and Charge it is
            /// seconds per cycle. Steady and Flicker ignore it.
            /// </summary>
            public float Rate;        // represented speed of the light program, breaths/flares per second
            public Over Over;
            /// <summary>
            /// For Spin this is degrees per second, and the sign sets the direction: 28 turns once
            /// in about 12.9 s. For RippleOut, RippleIn, Glint and Echo it is seconds per cycle.
            /// </summary>
            public float OverRate;    // seconds per overlay cycle (sign + direction where relevant)
            public Motes Motes;
            /// <summary>
            /// Particles keeps exactly this many motes alive. Zero, or Motes.None, skips motes
            /// entirely.
            /// </summary>
            public int Count;         // simultaneous mote budget
            /// <summary>
            /// Divides Rise, Fall, Burst and Inward lifetimes and Burst stagger, floored at 0.1. It
            /// multiplies Orbit's angular speed.
            /// </summary>
            public float Speed;       // how fast the motes move
            public float Size;        // base mote size, px
        }
        /// <summary>
        /// Shorthand for the table below. The defaults suit recipes with no motes.
        /// </summary>
        static Recipe R(Light l, float rate, Over o, float orate, Motes m = Motes.None,
            int n = 0, float speed = 1f, float size = 7f)
            => new Recipe { Light = l, Rate = rate, Over = o, OverRate = orate,
                Motes = m, Count = n, Speed = speed, Size = size };

        /// <summary>
        /// Keys must match Theme exactly, case included. A miss falls back to Craft for "craft:"
        /// themes and to Default for everything else.
        /// </summary>
        static readonly Dictionary<string, Recipe> Recipes = new Dictionary<string, Recipe>
        {
            // ---- Life: the pull of the rune — each one is the thing it is for ----
            // embers rising to a steady flame
            { "fire",             R(Light.Flicker,   1f, Over.Heat,      0f,    Motes.Rise,    8,  1f, 7f) },
            { "fire-defence",     R(Light.Breathe,  3.2f, Over.RippleIn, 3.4f,  Motes.Rise,    3,  0.6f, 6f) },
            // a cold breath turning over the rune, flakes sifting down
            { "cold",             R(Light.Breathe,  4.5f, Over.Spin,     3.0f,  Motes.Fall,    8,  0.5f, 6f) },
            { "cold-defence",     R(Light.Breathe,  4.5f, Over.RippleIn, 3.6f,  Motes.Fall,    3,  0.45f, 5f) },
            // the frost a material leaves
            { "ice-crystals",     R(Light.Steady,    0f,  Over.Glint,    3.2f,  Motes.Twinkle,  6,  1f, 7f) },
            // a lit lightning rod: the charge, then the flare
            { "shock",            R(Light.Strobe,    1f,  Over.Glint,    1.6f,  Motes.Burst,    6,  1.6f, 5f) },
            { "shock-defence",    R(Light.Breathe,  3.0f, Over.RippleIn, 3.0f,  Motes.Burst,    3,  1.2f, 4f) },
            // elemental omni: slow, all colours, turning
            { "elemental",        R(Light.Breathe,  3.5f, Over.Spin,     9.0f,  Motes.Orbit,    6,  1f, 6f) },
            { "elemental-defence",R(Light.Breathe,  3.5f, Over.RippleIn, 3.4f,  Motes.Orbit,    3,  0.8f, 5f) },
            // poison: a slow risen draught, shadow curling up
            { "poison",           R(Light.Wave,     3.8f, Over.Spin,    -5.0f,  Motes.Rise,     7,  0.45f, 8f) },
            { "poison-defence",   R(Light.Breathe,  3.8f, Over.RippleIn, 3.6f,  Motes.Rise,    3,  0.4f, 7f) },
            { "spores",           R(Light.Wave,     5.0f, Over.None,      0f,  Motes.Rise,    8,  0.3f, 9f) },
            // echo: a second shape trails the first
            { "phantom-strikes",  R(Light.Fade,     2.6f, Over.Echo,     2.2f, Motes.Twinkle,  5,  0.8f, 6f) },
            // immobilize: a stillness forced onto the rune, motes gathering in
            { "immobilize",       R(Light.Steady,    0f,  Over.Wobble,   4.0f, Motes.Inward,   4,  0.35f, 7f) },
            // wet: a lapping thin shine, drops easing down
            { "wet",              R(Light.Wave,     4.0f, Over.None,      0f,  Motes.Fall,     7,  1.1f, 5f) },
            // bleeding: the heartbeat of the blood in it
            { "bleed",            R(Light.Heartbeat,68f,  Over.None,      0f,  Motes.Fall,     5,  0.8f, 6f) },
            { "bleed-defence",    R(Light.Heartbeat,56f,  Over.RippleIn, 3.4f, Motes.Fall,     2,  0.6f, 5f) },
            { "blood",            R(Light.Heartbeat,60f,  Over.Spin,    -4.0f, Motes.Fall,     4,  0.7f, 6f) },
            // health: the heart, rising steadily
            { "health",           R(Light.Heartbeat,72f,  Over.RippleOut, 0.8333333f, Motes.Rise, 4, 0.5f, 6f) },
            { "healing",          R(Light.Breathe,  3.0f, Over.RippleOut, 3.0f, Motes.Rise,    7,  0.55f, 6f) },
            // stamina: a quickened breath with a charge curling into it
            { "adrenaline",       R(Light.Heartbeat,112f, Over.RippleOut, 0.53571427f, Motes.None, 0,  1f, 7f) },
            { "stamina",          R(Light.Breathe,  2.2f, Over.None,      0f, Motes.Rise,      5,  0.7f, 5f) },
            // resources: a rune turning
            { "eitr",             R(Light.Breathe,  3.5f, Over.Spin,     10f, Motes.Orbit,     6,  0.8f, 6f) },
            { "rune-shield",      R(Light.Breathe,  3.2f, Over.Spin,     -8f, Motes.Orbit,     5,  0.9f, 6f) },
            { "fortification",    R(Light.Steady,    0f,  Over.RippleIn, 3.2f, Motes.Twinkle,  3,  1f, 6f) },
            // ailments: washed out, held off, passed on
            { "cleanse",          R(Light.Breathe,  3.0f, Over.RippleOut,3.4f, Motes.Rise,     6,  0.7f, 5f) },
            { "ailment-res",      R(Light.Breathe,  3.4f, Over.RippleIn, 3.4f, Motes.Twinkle,  3,  1f, 5f) },
            { "ailment-transfer", R(Light.Breathe,  3.4f, Over.Spin,    12.0f, Motes.Orbit,    4,  1.2f, 6f) },
            // mitigation: a calm turning (resistance/armour/block: regular, settled)
            { "resistance",       R(Light.Steady,    0f,  Over.Spin,     4.0f, Motes.Twinkle,  3,  1f, 5f) },
            { "armour",           R(Light.Steady,    0f,  Over.Glint,    4.5f, Motes.None,     0,  1f, 7f) },
            { "armour-break",     R(Light.Breathe,  3.0f, Over.Glint,    3.0f, Motes.Burst,    4,  0.8f, 5f) },
            { "armour-break-defence", R(Light.Steady, 0f, Over.RippleIn, 3.6f, Motes.None,   0,  1f, 7f) },
            { "block",            R(Light.Steady,    0f,  Over.Glint,    3.8f, Motes.None,     0,  1f, 7f) },
            // parry: a clean, fast turn — the steady beat of timing
            { "parry",            R(Light.Steady,    0f,  Over.Glint,    2.6f, Motes.Burst,    3,  1.4f, 4f) },
            { "glancing",         R(Light.Steady,    0f,  Over.Echo,     3.0f, Motes.None,     0,  1f, 7f) },
            { "steadfast",        R(Light.Steady,    0f,  Over.RippleIn, 4.2f, Motes.None,     0,  1f, 7f) },
            { "stagger",          R(Light.Breathe,  2.6f, Over.Wobble,   0f, Motes.Orbit,      3,  1.4f, 6f) },
            { "stagger-res",      R(Light.Steady,    0f,  Over.RippleIn, 3.8f, Motes.None,     0,  1f, 7f) },
            // knockback: a push that comes off the rune
            { "knockback",        R(Light.Steady,    0f,  Over.RippleOut,2.6f, Motes.None,     0,  1f, 7f) },
            { "knockback-res",    R(Light.Steady,    0f,  Over.RippleIn, 3.8f, Motes.None,     0,  1f, 7f) },
            // thorns: a steady bloom with the bristle of the skin
            { "thorns",           R(Light.Steady,    0f,  Over.Glint,    3.4f, Motes.Burst,    4,  1f, 4f) },
            // reflection: a parry you return 1:1, the light turned back
            { "reflection",       R(Light.Steady,    0f,  Over.Glint,    2.8f, Motes.Twinkle,  3,  1f, 5f) },
            // crit/impale: a sharp heightened beat
            { "crit",             R(Light.Breathe,  2.4f, Over.Glint,    2.0f, Motes.Burst,    5,  1.5f, 5f) },
            { "impale",           R(Light.Steady,    0f,  Over.Glint,    3.0f, Motes.Burst,    3,  1.3f, 4f) },
            { "impale-defence",   R(Light.Steady,    0f,  Over.RippleIn, 3.6f, Motes.None,     0,  1f, 7f) },
            // physical: the weapon plates the vessel
            { "physical-blunt",           R(Light.Steady, 0f, Over.RippleOut, 3.2f, Motes.None, 0,  1f, 7f) },
            { "physical-slash",           R(Light.Steady, 0f, Over.Glint,     3.0f, Motes.None, 0,  1f, 7f) },
            { "physical-pierce",          R(Light.Steady, 0f, Over.Glint,     3.0f, Motes.Burst,2,  1.3f, 4f) },
            { "physical-blunt-defence",   R(Light.Steady, 0f, Over.RippleIn,  3.8f, Motes.None, 0,  1f, 7f) },
            { "physical-slash-defence",   R(Light.Steady, 0f, Over.RippleIn,  3.8f, Motes.None, 0,  1f, 7f) },
            { "physical-pierce-defence",  R(Light.Steady, 0f, Over.RippleIn,  3.8f, Motes.None, 0,  1f, 7f) },
            // Weapon modes: a steady mark, the glint where the weapon's edge sits
            { "melee",            R(Light.Steady,    0f,  Over.Glint,    4.0f, Motes.None,     0,  1f, 7f) },
            // each weapon kind: a steady mark with the mode's own edge turning in it
            { "weapon-grip",     R(Light.Steady, 0f, Over.Glint,  4.4f, Motes.None,  0, 1f, 7f) },
            { "weapon-swords",   R(Light.Steady, 0f, Over.Glint,  3.6f, Motes.None,  0, 1f, 7f) },
            { "weapon-axes",     R(Light.Steady, 0f, Over.Glint,  4.2f, Motes.None,  0, 1f, 7f) },
            { "weapon-clubs",    R(Light.Steady, 0f, Over.RippleOut, 3.4f, Motes.None, 0, 1f, 7f) },
            { "weapon-pickaxes", R(Light.Steady, 0f, Over.Glint,  4.6f, Motes.Burst, 2, 0.9f, 4f) },
            { "weapon-spears",   R(Light.Steady, 0f, Over.Glint,  3.8f, Motes.None,  0, 1f, 7f) },
            { "weapon-polearms", R(Light.Steady, 0f, Over.Glint,  4.0f, Motes.None,  0, 1f, 7f) },
            { "weapon-knives",   R(Light.Steady, 0f, Over.Glint,  2.8f, Motes.None,  0, 1f, 7f) },
            { "weapon-staves",   R(Light.Breathe, 3.4f, Over.Spin, 8.0f, Motes.Orbit, 3, 0.8f, 5f) },
            { "weapon-sceptres", R(Light.Breathe, 3.4f, Over.Spin, -8.0f, Motes.Orbit, 3, 0.8f, 5f) },
            { "weapon-crossbows", R(Light.Steady, 0f, Over.Glint, 3.4f, Motes.Burst, 2, 1.6f, 4f) },
            { "bow",              R(Light.Breathe,  3.0f, Over.Glint,    3.2f, Motes.Burst,   3,  1.6f, 4f) },
            { "projectiles",      R(Light.Breathe,  3.0f, Over.Echo,     2.4f, Motes.Burst,   3,  1.7f, 4f) },
            // throwing: a spin with a shed edge
            { "throwing",         R(Light.Breathe,  3.0f, Over.Spin,    28.0f, Motes.None,    0,  1f, 7f) },
            { "dual",             R(Light.Steady,    0f,  Over.Echo,     2.8f, Motes.None,     0,  1f, 7f) },
            { "fists",            R(Light.Breathe,  2.6f, Over.RippleOut,2.4f, Motes.None,     0,  1f, 7f) },
            { "charged",          R(Light.Charge,   2.8f, Over.RippleOut,2.8f, Motes.Inward,   4,  1f, 5f) },
            { "alternative",      R(Light.Breathe,  3.0f, Over.Spin,    12.0f, Motes.None,     0,  1f, 7f) },
            // attack shapes (slam/area/spread) share the radius: a wave from the rune
            { "slam",             R(Light.Steady,    0f,  Over.RippleOut,2.2f, Motes.Burst,    3,  0.9f, 5f) },
            { "area",             R(Light.Breathe,  3.4f, Over.RippleOut,3.0f, Motes.None,     0,  1f, 7f) },
            { "movement",         R(Light.Breathe,  2.8f, Over.Echo,     2.2f, Motes.Orbit,    3,  1.8f, 5f) },
            { "dodge",            R(Light.Breathe,  2.8f, Over.Echo,     1.8f, Motes.None,     0,  1f, 7f) },
            { "evasion",          R(Light.Breathe,  3.0f, Over.Echo,     2.6f, Motes.Orbit,    3,  1.5f, 5f) },
            { "air",              R(Light.Breathe,  3.6f, Over.Spin,    18.0f, Motes.Rise,     5,  0.4f, 8f) },
            { "echo",             R(Light.Breathe,  3.0f, Over.Echo,     3.2f, Motes.None,     0,  1f, 7f) },
            // stealth: the barely-there breath, dim and slow
            { "stealth",          R(Light.Fade,     5.0f, Over.None,      0f,  Motes.None,     0,  1f, 7f) },
            // help/lore: a guiding turn and curling motes
            { "auras",            R(Light.Breathe,  3.6f, Over.Spin,     7.0f, Motes.Orbit,    6,  0.6f, 6f) },
            { "link",             R(Light.Breathe,  3.2f, Over.None,      0f,  Motes.Orbit,    4,  1f, 6f) },
            // minions: the raising motes orbiting
            { "minions",          R(Light.Breathe,  3.6f, Over.None,      0f,  Motes.Orbit,    4,  0.6f, 6f) },
            { "companions",       R(Light.Breathe,  3.6f, Over.None,      0f,  Motes.Orbit,    3,  0.7f, 6f) },
            // created targets: the hunt's own mark
            { "created-targets",  R(Light.Steady,    0f,  Over.Glint,    3.6f, Motes.Twinkle,  4,  1f, 6f) },
            { "trophy",           R(Light.Breathe,  3.4f, Over.None,      0f,  Motes.Inward,   5,  0.8f, 6f) },
            { "trinkets",         R(Light.Breathe,  3.2f, Over.None,      0f,  Motes.Twinkle,  4,  1f, 6f) },
            // capacity: a simple slow breath with no motion — power given, steady
            { "capacity",         R(Light.Breathe,  5.0f, Over.None,      0f,  Motes.None,     0,  1f, 7f) },
            { "attribute",        R(Light.Breathe,  3.6f, Over.Glint,    4.4f, Motes.Twinkle,  3,  1f, 5f) },
            { "attribute-strength",     R(Light.Breathe, 3.6f, Over.Glint, 4.4f, Motes.Twinkle, 3, 1f, 5f) },
            { "attribute-dexterity",    R(Light.Breathe, 3.6f, Over.Glint, 4.4f, Motes.Twinkle, 3, 1f, 5f) },
            { "attribute-intelligence", R(Light.Breathe, 3.6f, Over.Glint, 4.4f, Motes.Twinkle, 3, 1f, 5f) },
            // comfort: a warm slow rise
            { "comfort",          R(Light.Breathe,  4.4f, Over.None,      0f,  Motes.Rise,     4,  0.35f, 7f) },
            // food effects share the Comfort vessel with their kind's light
            { "fed",              R(Light.Breathe,  4.4f, Over.None,      0f,  Motes.Rise,     3,  0.35f, 6f) },
            { "mead",             R(Light.Breathe,  3.6f, Over.None,      0f,  Motes.Rise,     6,  0.5f, 5f) },
            // weapon oils: a slow oily turn
            { "oils",             R(Light.Wave,     4.2f, Over.Glint,    4.0f, Motes.None,     0,  1f, 7f) },
            // the rested, like a held charge
            { "rested",           R(Light.Breathe,  5.5f, Over.None,      0f,  Motes.Rise,     4,  0.3f, 7f) },
        };

        /// <summary>
        /// Used for any theme that is neither in Recipes nor prefixed "craft:".
        /// </summary>
        static readonly Recipe Default = R(Light.Breathe, 3.6f, Over.Spin, 7f, Motes.Orbit, 4, 0.8f, 6f);
        /// <summary>
        /// Used for every "craft:" theme that has no exact Recipes entry.
        /// </summary>
        static readonly Recipe Craft = R(Light.Wave, 6f, Over.None, 0f, Motes.Rise, 3, 0.3f, 6f);

        /// <summary>
        /// The vessel image. Update does nothing while it is null.
        /// </summary>
        public Image Img;
        public string Theme;
        /// <summary>
        /// False shows the locked look: a faint breath, no overlay, no motes.
        /// </summary>
        public bool Lit;

        /// <summary>The effect's own alpha ceiling relative to the vessel (the rune colour rides the
        /// Image itself, default style): rune sigils sit at 1.</summary>
        public float BaseAlpha = 1f;

        /// <summary>
        /// Resolved once in Attach. Changing Theme afterwards does not change the recipe or the
        /// colours.
        /// </summary>
        Recipe rc;
        /// <summary>
        /// A random offset in 0..100 s added to time and noise, so neighbouring vessels never pulse
        /// in step.
        /// </summary>
        float seed;
        /// <summary>
        /// Stays white unless Attach finds a palette for the theme.
        /// </summary>
        Color main = Color.white;
        Color accent = Color.white;

        /// <summary>
        /// Times are in the same seed-shifted unscaled seconds as Update's t. drift is uniform in
        /// 0..6.3 and seeds wobble phase, orbit direction and twinkle radius.
        /// </summary>
        struct Mote { public Image img; public float born, life, ang, drift, size; }

        /// <summary>
        /// Slot 0 serves every overlay. Slot 1 is used only by Echo.
        /// </summary>
        readonly Image[] over = new Image[2];   // overlay layers, created lazily
        readonly List<Mote> motes = new List<Mote>();

        // ---- lifecycle ----
        public static bool Has(string theme) => !string.IsNullOrEmpty(theme);

        /// <summary>
        /// Returns null for a null image or an empty theme, so callers must check before use. Adds
        /// a new component on every call.
        /// </summary>
        public static HaloFx Attach(Image img, string theme)
        {
            if (img == null || !Has(theme)) return null;
            var fx = img.gameObject.AddComponent<HaloFx>();
            fx.Img = img;
            fx.Theme = theme;
            // Fixed here so the light, noise and motes of one vessel stay coherent over its life.
            fx.seed = UnityEngine.Random.value * 100f;
            fx.rc = Recipes.TryGetValue(theme, out var r) ? r : (theme.StartsWith("craft:") ? Craft : Default);
            // The palette takes precedence. Craft halos are only consulted for "craft:" themes
            // that are not in the palette.
            if (ThemePalette.Of.TryGetValue(theme, out var p))
            {
                ColorUtility.TryParseHtmlString(p.main, out fx.main);
                ColorUtility.TryParseHtmlString(p.accent, out fx.accent);
            }
            else if (theme.StartsWith("craft:") && CraftHalos.Of.TryGetValue(theme.Substring(6), out var ch))
            {
                ColorUtility.TryParseHtmlString(ch.glow, out fx.main);
                ColorUtility.TryParseHtmlString(ch.accent, out fx.accent);
            }
            return fx;
        }

        /// <summary>
        /// Motes are children of the vessel and are re-enabled by Particles on the next lit Update.
        /// </summary>
        void OnDisable()
        {
            // the vessel may be parked off-screen for reuse
            foreach (var m in motes) if (m.img != null) m.img.enabled = false;
        }

        /// <summary>
        /// Runs every frame. Unscaled time keeps the effects moving while the game is paused or
        /// time-scaled.
        /// </summary>
        void Update()
        {
            if (Img == null) return;
            var t = Time.unscaledTime + seed;
            var rt = Img.rectTransform;
            if (!Lit)
            {
                // Alpha swings between 0.8 and 1.0 of BaseAlpha, about one breath every 4.8 s.
                SetAlpha(BaseAlpha * (0.9f + 0.1f * Mathf.Sin(t * 1.3f)));   // locked: a faint dormant breath
                // Clears any scale a light program left behind, so a locked vessel sits at rest
                // size.
                rt.localScale = Vector3.one;
                for (int i = 0; i < over.Length; i++) if (over[i] != null) over[i].enabled = false;
                foreach (var m in motes) if (m.img != null) m.img.enabled = false;
                return;
            }
            // light program — alpha per frame, base * a so vessel opacity composes
            float a = LightNow(t, out float scale);
            SetAlpha(BaseAlpha * a);
            rt.localScale = Vector3.one * scale;
            Overlay(t);
            Particles(t);
        }

        void SetAlpha(float a)
        {
            var c = Img.color;
            // Clamped because BaseAlpha times the program factor can exceed 1 when BaseAlpha is
            // raised.
            c.a = Mathf.Clamp01(a);
            Img.color = c;
        }

        // ---- light programs ----
        float LightNow(float t, out float scale)
        {
            // Programs that don't set scale leave the vessel at its natural size.
            scale = 1f;
            // The 0.1 floor keeps the divisions below finite when a recipe carries Rate 0.
            float rate = Mathf.Max(0.1f, rc.Rate);
            switch (rc.Light)
            {
                case Light.Flicker:   // fire: uneven, never the same twice
                    scale = 1f + 0.015f * Mathf.Sin(t * 1.6f);
                    // Three incommensurate sines plus Perlin noise give roughly 0.55..1.05 before
                    // clamping, with no short repeat.
                    return 0.80f
                        + 0.12f * Mathf.Sin(t * 7.3f) + 0.08f * Mathf.Sin(t * 12.9f + 1.7f)
                        + 0.10f * (Mathf.PerlinNoise(t * 2.1f, seed) - 0.5f);
                // The Heartbeat case reads rc.Rate directly, without the 0.1 floor.
                case Light.Heartbeat:   // rate = beats/min (bleed < blood < health): a lub-dub bump pair per beat
                {
                    // At 72 bpm a beat lasts 0.833 s. The "health" ripple's OverRate 0.8333333 is
                    // 60/72, and "adrenaline" uses 60/112, so their rings line up with the beat.
                    float phase = Mathf.Repeat(t * rc.Rate / 60f, 1f);   // rate = bpm, phase advances with wall time
                    // The lub is a half-sine over the first 9% of the beat. The dub, at 0.6
                    // height, starts at 20%. At 60 bpm that is 0–90 ms, then 200–290 ms.
                    float k = Bump(phase, 0f, 0.09f) + 0.6f * Bump(phase, 0.20f, 0.09f);
                    scale = 1f + 0.030f * k;
                    return 0.80f + 0.20f * k;
                }
                case Light.Strobe:   // lit lightning rod: mostly a charge, with flares
                {
                    float n = Mathf.PerlinNoise(t * 3.5f, seed + 3f);
                    // Only noise above 0.72 flares, remapped to 0..1, so most of the time the rod
                    // sits near 0.75.
                    float flare = n > 0.72f ? (n - 0.72f) / 0.28f : 0f;   // rare bright flares
                    return 0.75f + 0.25f * flare + 0.05f * Mathf.Sin(t * 23f);
                }
                case Light.Fade:   // stealth / phantom: slow in and out
                    // The alpha floor is 0.35, so even at its dimmest the vessel stays visible.
                    // With rate 5 a full fade takes 5 s.
                    return 0.35f + 0.65f * (0.5f + 0.5f * Mathf.Sin(t * 2f * Mathf.PI / rate));
                case Light.Wave:   // wet, spores: a lapping shine
                    // The scale sine runs one radian ahead of the alpha sine, so swelling and
                    // brightening don't peak together.
                    scale = 1f + 0.012f * Mathf.Sin(t * 2f * Mathf.PI / rate + 1f);
                    return 0.88f + 0.12f * Mathf.Sin(t * 2f * Mathf.PI / rate);
                case Light.Charge:   // charged attack: gather, then ready
                {
                    // ph ramps 0→1 once per rate seconds. Alpha climbs from 0.65, then holds at 1
                    // for the last 8% as "ready".
                    float ph = Mathf.Repeat(t / rate, 1f);
                    scale = 1f + 0.025f * ph * ph;
                    return ph < 0.92f ? 0.65f + 0.35f * ph : 1f;
                }
                case Light.Steady:   // significance lives in motion, not dimness
                    return 0.95f;
                default:   // Breathe
                    return 0.86f + 0.14f * Mathf.Sin(t * 2f * Mathf.PI / rate);
            }
        }

        static float Bump(float x, float at, float w)
        {
            // A half-sine hump that is nonzero only for x in [at, at+w]. Outside that window it
            // returns 0.
            float d = (x - at) / w; if (d < 0 || d > 1) return 0;
            return Mathf.Sin(d * Mathf.PI);
        }

        // ---- overlays: the device turned inside the vessel ----
        Image Layer(int i)
        {
            // Overlay layers are built once per slot and reused every frame afterwards.
            if (over[i] == null)
            {
                // Overlay layers are never destroyed here. They live as children of the vessel.
                var g = new GameObject("FxOver" + i, typeof(RectTransform), typeof(Image));
                var img = g.GetComponent<Image>();
                img.transform.SetParent(Img.transform, false);
                // Keeps the overlay from catching clicks meant for the vessel.
                img.raycastTarget = false;
                img.preserveAspect = true;
                var rt = img.rectTransform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                // Stretched to fill the vessel and sharing its pivot, so rotation and scale turn
                // about the same point as the sigil.
                rt.offsetMin = rt.offsetMax = Vector2.zero; rt.pivot = Img.rectTransform.pivot;
                over[i] = img;
            }
            // Reassigned every frame so the overlay follows any later sprite change on the vessel.
            over[i].sprite = Img.sprite;          // the same sigil, turning
            over[i].enabled = true;
            return over[i];
        }
        void Hide(int i) { if (over[i] != null) over[i].enabled = false; }

        void Overlay(float t)
        {
            // Overlays are tied to BaseAlpha, not to the light program's factor, so they don't dim
            // with the breath.
            float a = BaseAlpha;
            switch (rc.Over)
            {
                case Over.Heat:   // a hotter tinted layer that shakes over the sigil
                {
                    var l = Layer(0); Hide(1);
                    // The tint is halfway between the accent and a warm orange. Alpha wanders
                    // between 0.25 and 0.45 of BaseAlpha.
                    l.color = Tint(Color.Lerp(accent, new Color(1f, 0.82f, 0.55f), 0.5f), a * (0.25f + 0.2f * Mathf.PerlinNoise(t * 3.1f, seed + 5f)));
                    l.rectTransform.localRotation = Quaternion.Euler(0, 0, 2.2f * Mathf.Sin(t * 2.3f));
                    l.rectTransform.localScale = Vector3.one * (1.02f + 0.02f * Mathf.Sin(t * 3.7f + 0.6f));
                    break;
                }
                case Over.Wobble:   // immobilize: a stilling wobble
                {
                    var l = Layer(0); Hide(1);
                    l.color = Tint(accent, a * 0.3f);
                    l.rectTransform.localRotation = Quaternion.Euler(0, 0, 5f * Mathf.Sin(t * 1.9f));
                    l.rectTransform.localScale = Vector3.one;
                    break;
                }
                case Over.Spin:   // a turning device
                {
                    var l = Layer(0); Hide(1);
                    l.color = Tint(accent, a * 0.35f);
                    // OverRate is degrees per second. A negative value turns clockwise.
                    l.rectTransform.localRotation = Quaternion.Euler(0, 0, t * rc.OverRate);
                    l.rectTransform.localScale = Vector3.one * 1.01f;
                    break;
                }
                case Over.RippleOut:   // healing, health, knockback, charged: a ring going out
                case Over.RippleIn:    // the defences: a ring closing in
                {
                    var l = Layer(0); Hide(1);
                    // The 0.3 s floor keeps the division finite, including for Wobble-style zeros.
                    float period = Mathf.Max(0.3f, rc.OverRate);
                    float k = Mathf.Repeat(t / period, 1f);
                    // Under Charge, the ring restarts when the light reaches its ready phase
                    // (0.92). The ×2.2 then lets it run for 1/2.2 of the cycle. With rate 2.8 it
                    // fires 2.58 s in and spans about 1.27 s.
                    if (rc.Light == Light.Charge) k = Mathf.Repeat((t / Mathf.Max(0.1f, rc.Rate)) - 0.92f, 1f) * 2.2f;   // tied to the charge swell
                    k = Mathf.Clamp01(k);
                    bool outward = rc.Over == Over.RippleOut;
                    // With the Ease curve: outward rings grow from 1.0 to 1.32, and inward rings
                    // shrink from 1.30 to 1.0.
                    float size = outward ? 1f + 0.32f * Ease(k) : 1.30f - 0.30f * Ease(k);
                    // An outward ring starts bright and fades. An inward ring fades in and out,
                    // peaking mid-way.
                    float fade = outward ? (1f - k) : Mathf.Sin(k * Mathf.PI);
                    l.color = Tint(accent, a * 0.55f * fade);
                    l.rectTransform.localScale = Vector3.one * size;
                    l.rectTransform.localRotation = Quaternion.identity;
                    break;
                }
                case Over.Glint:   // thorns, crit, impale, armour: a rare sharp glint crossing the sigil
                {
                    var l = Layer(0); Hide(1);
                    // Each vessel's period is jittered by a fixed 0.85..1.15 from its seed, so
                    // equal recipes glint at different moments.
                    float rate = Mathf.Max(0.5f, rc.OverRate) * (0.85f + 0.3f * Mathf.PerlinNoise(seed, 0.3f));
                    float k = Mathf.Repeat(t / rate, 1f);
                    // Lit for the first 12% of each period. At 4 s that is about 0.48 s of glint.
                    float glint = k < 0.12f ? Mathf.Sin((k / 0.12f) * Mathf.PI) : 0f;   // brief, then rests
                    l.color = Tint((Color.Lerp(Color.white, accent, 0.25f)), a * 0.85f * glint);
                    l.rectTransform.localScale = Vector3.one * (1f + 0.015f * glint);
                    l.rectTransform.localRotation = Quaternion.identity;
                    break;
                }
                case Over.Echo:   // phantom, dodge, movement: ghost layers trailing behind
                {
                    float period = Mathf.Max(0.5f, rc.OverRate);
                    float w = Img.rectTransform.rect.width;
                    for (int i = 0; i < 2; i++)
                    {
                        var l = Layer(i);
                        // The two ghosts run half a cycle apart and mirror each other's tilt and
                        // offset.
                        float ph = t / period + i * 0.5f;
                        float osc = Mathf.Sin(ph * 2f * Mathf.PI);
                        l.color = Tint(accent, a * (i == 0 ? 0.28f : 0.20f));
                        l.rectTransform.localScale = Vector3.one;
                        l.rectTransform.localRotation = Quaternion.Euler(0, 0, (i == 0 ? 1f : -1f) * 3f * osc);
                        // The horizontal sway is 3% of the vessel width: ±1.9 px on a 64 px
                        // vessel.
                        l.rectTransform.anchoredPosition = new Vector2((i == 0 ? 1f : -1f) * osc * w * 0.03f, 0f);
                    }
                    break;
                }
                default:
                    Hide(0); Hide(1);
                    break;
            }
        }

        /// <summary>
        /// Ease-out quadratic: Ease(0.5) = 0.75, so motion front-loads and settles.
        /// </summary>
        static float Ease(float k) => 1f - (1f - k) * (1f - k);
        /// <summary>
        /// Works on a copy of the colour, so the caller's value is untouched.
        /// </summary>
        static Color Tint(Color c, float a) { c.a = Mathf.Clamp01(a); return c; }

        // ---- motes: small things drifting around the vessel ----
        void Particles(float t)
        {
            // Motes already spawned are left as they are. The lit/locked toggle in Update hides
            // them.
            if (rc.Motes == Motes.None || rc.Count <= 0) return;
            var rt = Img.rectTransform;
            // Width is used as the single size for both axes.
            float size = rt.rect.width;
            var center = new Vector2((rt.pivot.x - 0.5f) * size, (rt.pivot.y - 0.5f) * size);
            // keep the exact budget the recipe wants
            while (motes.Count < rc.Count) motes.Add(Spawn(t, first: true, null));
            // BaseAlpha 0.42 or above already gives motes full opacity.
            float baseA = Mathf.Clamp01(BaseAlpha * 2.4f);   // motes read brighter than the rune itself
            for (int i = 0; i < motes.Count; i++)
            {
                var m = motes[i];
                // A mote whose life has ended respawns and reuses its Image, so no objects are
                // created in steady state.
                if (m.img == null || t - m.born >= m.life)
                    motes[i] = m = Spawn(t, first: false, m.img);
                float k = (t - m.born) / m.life;
                // Burst and Twinkle motes are born in the future. Until then k is negative and
                // they stay hidden.
                if (k < 0f) { if (m.img != null) m.img.enabled = false; continue; }   // staggered start
                if (m.img == null) continue;
                m.img.enabled = true;
                Vector2 pos;
                float alpha;
                float sizeK = m.size;
                // Motes circle at 31% of the width: about 20 px on a 64 px vessel.
                float radius = size * 0.31f;
                switch (rc.Motes)
                {
                    case Motes.Rise:
                        pos = center + Dir(m.ang) * radius
                            + new Vector2(Mathf.Sin(k * 6.3f + m.drift) * size * 0.02f, k * size * 0.22f);
                        alpha = Mathf.Sin(k * Mathf.PI);                   // in and out
                        sizeK *= 1f - 0.45f * k;                           // embers thin as they rise
                        break;
                    case Motes.Fall:
                        pos = center + Dir(m.ang) * radius
                            + new Vector2(Mathf.Sin(k * 4.1f + m.drift) * size * 0.025f, -k * size * 0.24f);
                        alpha = Mathf.Sin(k * Mathf.PI);
                        break;
                    case Motes.Orbit:
                        // m.life is wall seconds, so the angular speed is scaled by it: rate stays wall-time
                        float a = m.ang + k * m.life * rc.Speed * 0.9f * (m.drift > 3 ? 1f : -1f);
                        pos = center + Dir(a) * radius * (0.95f + 0.08f * Mathf.Sin(k * 9f + m.drift));
                        // Ramps in and out over the first and last sixth of life, and sits at 0.85
                        // between.
                        alpha = Mathf.Min(1f, Mathf.Min(k, 1f - k) * 6f) * 0.85f;   // fade on/off, present all the time
                        break;
                    case Motes.Burst:
                        // A Burst mote flies from 0.75 to 1.45 of the radius with ease-out, fading
                        // linearly.
                        pos = center + Dir(m.ang) * Mathf.Lerp(radius * 0.75f, radius * 1.45f, Ease(k));   // forward thrust
                        alpha = 1f - k;
                        sizeK *= 1f - 0.5f * k;
                        break;
                    case Motes.Inward:   // immobilize: gathered into the vessel
                        // k² makes an Inward mote start slowly and then rush in toward a quarter
                        // of the radius.
                        pos = center + Dir(m.ang) * Mathf.Lerp(radius * 1.5f, radius * 0.25f, k * k);
                        alpha = Mathf.Sin(k * Mathf.PI);
                        sizeK *= 1f - 0.3f * k;
                        break;
                    default:   // Twinkle: in place, pulsing
                        // A Twinkle mote holds a fixed radius between 0.85 and 1.15 of the base,
                        // set by drift.
                        pos = center + Dir(m.ang) * (radius * (0.85f + 0.3f * m.drift / 6.3f));
                        // Cubing the sine keeps a twinkle near zero most of its life and bright
                        // only near the middle.
                        alpha = Mathf.Pow(Mathf.Sin(k * Mathf.PI), 3f);     // brief and sharp
                        sizeK *= 0.6f + 0.6f * Mathf.Sin(k * Mathf.PI);
                        break;
                }
                // colour: main then accent across life, a touch of paper at the start
                var c = Color.Lerp(Color.Lerp(main, Color.white, 0.35f), accent, k);
                // Both fire themes ignore the palette and run yellow-orange to red over each
                // mote's life.
                if (Theme == "fire" || Theme == "fire-defence") c = new Color(1f, Mathf.Lerp(0.78f, 0.32f, k), 0.15f);   // embers
                c.a = Mathf.Clamp01(alpha * baseA);
                m.img.color = c;
                m.img.rectTransform.anchoredPosition = pos;
                // Floored at 1 px so shrinking motes never collapse to zero size.
                m.img.rectTransform.sizeDelta = Vector2.one * Mathf.Max(1f, sizeK);
            }
        }

        static Vector2 Dir(float a) => new Vector2(Mathf.Cos(a), Mathf.Sin(a));

        /// <summary>
        /// Passing an existing Image reuses it. Passing null builds a new child.
        /// </summary>
        Mote Spawn(float t, bool first, Image img)
        {
            if (img == null)
            {
                var g = new GameObject("Mote", typeof(RectTransform), typeof(Image));
                img = g.GetComponent<Image>();
                img.transform.SetParent(Img.transform, false);
                img.sprite = UiKit.SoftGlow;                 // points of light, not discs of paint
                img.raycastTarget = false;
                // Anchored at the parent's centre, so anchoredPosition in Particles is an offset
                // from the middle.
                var rt = img.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0.5f, 0.5f);
            }
            // Hidden until Particles decides the mote has started.
            img.enabled = false;
            float rate = Mathf.Max(0.1f, rc.Speed);
            float life, ang;
            switch (rc.Motes)
            {
                // Angles span −200° to 20°, so embers start around the lower and side rim before
                // rising.
                case Motes.Rise:    life = UnityEngine.Random.Range(1.4f, 2.6f) / rate;  ang = UnityEngine.Random.Range(-200f, 20f) * Mathf.Deg2Rad; break;   // upward-ish
                case Motes.Fall:    life = UnityEngine.Random.Range(1.6f, 2.8f) / rate;  ang = UnityEngine.Random.Range(20f, 160f) * Mathf.Deg2Rad; break;    // cupped around the upper rim, drifting down
                // Orbit and Twinkle lifetimes ignore Speed. Orbit applies Speed to angular rate
                // instead.
                case Motes.Orbit:   life = UnityEngine.Random.Range(5f, 8f);  ang = UnityEngine.Random.value * 2f * Mathf.PI; break;   // long orbits
                case Motes.Burst:   life = UnityEngine.Random.Range(0.35f, 0.6f) / rate; ang = UnityEngine.Random.value * 2f * Mathf.PI; break;
                case Motes.Inward:  life = UnityEngine.Random.Range(1.2f, 1.9f) / rate;  ang = UnityEngine.Random.value * 2f * Mathf.PI; break;
                default:            life = UnityEngine.Random.Range(0.9f, 1.6f);  ang = UnityEngine.Random.value * 2f * Mathf.PI; break;
            }
            // Twinkle stars: brief randomly-timed flashes, not one-per-second breathing
            // stars; Burst (per-hit chips): emitted in bursts at random times — sharp flurries
            float stagger = rc.Motes == Motes.Burst ? UnityEngine.Random.Range(0.2f, 2.2f) / rate
                : rc.Motes == Motes.Twinkle ? UnityEngine.Random.Range(0.3f, 2f)
                : (first ? -UnityEngine.Random.value * life : 0f);
            return new Mote
            {
                img = img,
                born = t + stagger,                              // staggered so they never pulse together
                life = life,
                ang = ang,
                drift = UnityEngine.Random.value * 6.3f,
                size = rc.Size * UnityEngine.Random.Range(0.75f, 1.25f),
            };
        }
    }
}
