using UnityEngine;

namespace PassiveTree.UI
{
    /// <summary>
    /// The passive-skill-tree palette: dark stone behind the tree, gold linework,
    /// warm panels; phantom and diff marks follow the chosen build colour scheme
    /// and colour-vision mode. Every UI surface - tree, panel, buttons, modal -
    /// shares these so the whole frame reads as one cohesive UI.
    /// </summary>
    public static class TreeStyle
    {
        /// <summary>Violet tint for debug highlighting.</summary>
        public static readonly Color DebugTint = new Color(0.720f, 0.500f, 1.000f, 1f);
        /// <summary>
        /// Each colour is written as a float or byte triple; Hex below converts both to the same 0
        /// to 255 scale.
        /// </summary>
        public static readonly Color BgDeep = new Color32(13, 17, 18, 255);      // deep cool stone behind the tree
        public static readonly Color PanelBg = new Color(0.070f, 0.065f, 0.060f, 0.960f);
        public static readonly Color GoldLine = new Color(0.780f, 0.620f, 0.320f, 0.75f); // wrought gold rule
        public static readonly Color GoldDim = new Color(0.780f, 0.620f, 0.320f, 0.350f);
        public static readonly Color Gold = new Color(0.960f, 0.780f, 0.450f);    // headings
        public static readonly Color Body = new Color(0.860f, 0.810f, 0.690f);    // body text
        public static readonly Color Dim = new Color(0.620f, 0.570f, 0.470f);     // secondary text
        public static readonly Color Danger = new Color(0.90f, 0.45f, 0.35f);
        public static readonly Color DarkFill = new Color32(8, 11, 12, 255);
        public static readonly Color LockedRing = new Color(0.36f, 0.35f, 0.33f);
        public static readonly Color LinkOff = new Color32(57, 76, 82, 175);
        public static readonly Color LinkNear = new Color32(124, 165, 174, 235);
        public static readonly Color LinkOn = new Color32(255, 238, 190, 255);
        /// <summary>
        /// The clear idle and half glows draw nothing; only taken links get a visible glow.
        /// </summary>
        public static readonly Color LinkGlowIdle = Color.clear;
        public static readonly Color LinkGlowHalf = Color.clear;
        public static readonly Color LinkGlowTaken = new Color32(222, 180, 96, 46);
        public static readonly Color AvailableAccent = new Color32(161, 231, 232, 255);
        public static readonly Color NodeGlowTaken = new Color32(212, 174, 98, 255);
        public static readonly Color NodeGlowAvail = new Color32(154, 175, 176, 255);
        public const float PhantomLinkWidth = 2.4f;
        public const float BackgroundOpacity = 0.42f;
        public const float BackgroundVignette = 0.28f;
        /// <summary>
        /// Scales the half glow width, e.g. 8 times 0.5 gives 4.
        /// </summary>
        public const float LinkGlowHalfScale = 0.5f;
        public const float LinkSearchDim = 0.78f;
        /// <summary>Metallic connected-link body width, in device pixels.</summary>
        public const float LinkBodyWidth = 3.6f;
        /// <summary>Dark seam each side of a plain link body; not a rounded bead.</summary>
        public const float LinkRail = 0.6f;
        /// <summary>Plain metallic fill, never translucent.</summary>
        public const float LinkFillAlpha = 1f;
        /// <summary>Persistent one-side glow extent, including the body core.</summary>
        public const float LinkGlowWidth = 8f;
        // Stone cavity with a subtle connected shade; the lift circle supplies separation.
        public const float NodeShadowAlpha = 0.82f;
        public const float NodeShadowSpread = 0.30f;
        public const float PortalShadowAlpha = 0.34f;
        public const float PortalShadowSpread = 0.16f;
        // Concentric glow over the cavity/body/socket boundary, never outside it.
        public const float NodeGlowSmallAlpha = 0.120f;
        public const float NodeGlowLargeAlpha = 0.180f;
        public const float LinkLockedWidth = 1.2f;
        public const float LinkAvailableWidth = 1.65f;
        public const float HoverScale = 1.06f;
        public const float HoverSpeed = 22f;
        public const float StartMark = 128f;
        public const float StartGlow = 96f;
        public const float StartDisc = 0.5f;

        /// <summary>
        /// Falls back to Moonlight when the config entry is not bound yet, so palette reads before
        /// plugin setup still return a colour.
        /// </summary>
        private static BuildColors Scheme
        {
            get { return Plugin.BuildColors == null ? BuildColors.Moonlight : Plugin.BuildColors.Value; }
        }

        public static ColourVision Vision
        {
            // Standard vision when the config entry is null, which makes the mark overrides below
            // return null.
            get { return Plugin.ColourVisionMode == null ? ColourVision.Standard : Plugin.ColourVisionMode.Value; }
        }

        /// <summary>Colour-vision modes take precedence over the chosen build scheme.</summary>
        private static Color Pick(Color moon, Color crimson, Color violet, Color contrast)
        {
            // Tritanopia has no case here, so it falls through to the build scheme; only its taken
            // and available marks change.
            switch (Vision)
            {
                // Both red-green modes use the violet column, whatever build scheme is selected.
                case ColourVision.Deuteranopia: case ColourVision.Protanopia: return violet;
                case ColourVision.HighContrast: return contrast;
            }
            switch (Scheme)
            {
                case BuildColors.Crimson: return crimson;
                case BuildColors.Violet: return violet;
                // The high-contrast build scheme uses the same column as the high-contrast vision
                // mode, so either setting gives one look.
                case BuildColors.HighContrast: return contrast;
                default: return moon;
            }
        }

        /// <summary>Taken-node stamp override for colour-vision modes; null in standard vision.</summary>
        public static Color? TakenMark
        {
            get
            {
                switch (Vision)
                {
                    // Orange taken and blue available stay apart for red-green vision, e.g.
                    // Deuteranopia.
                    case ColourVision.Deuteranopia: case ColourVision.Protanopia: return new Color(0.98f, 0.70f, 0.18f, 1f);
                    case ColourVision.Tritanopia: return new Color(1f, 0.42f, 0.36f, 1f);
                    case ColourVision.HighContrast: return new Color(1f, 0.90f, 0f, 1f);
                    default: return null;
                }
            }
        }

        /// <summary>Available-node override for colour-vision modes; null in standard vision.</summary>
        public static Color? AvailableMark
        {
            get
            {
                switch (Vision)
                {
                    case ColourVision.Deuteranopia: case ColourVision.Protanopia: return new Color(0.34f, 0.71f, 0.91f, 1f);
                    case ColourVision.Tritanopia: return new Color(0.25f, 0.85f, 0.70f, 1f);
                    case ColourVision.HighContrast: return Color.white;
                    default: return null;
                }
            }
        }

        // Explicit ghost: steel blue in the default scheme.
        public static Color PhantomRing
        {
            get
            {
                return Pick(new Color(0.62f, 0.80f, 0.94f, 1f), new Color(0.96f, 0.36f, 0.34f, 1f),
                    new Color(0.78f, 0.48f, 1f, 1f), new Color(1f, 0.25f, 0.85f, 1f));
            }
        }

        public static Color PhantomGlow
        {
            get
            {
                return Pick(new Color(0.45f, 0.70f, 0.92f, 0.20f), new Color(0.92f, 0.28f, 0.26f, 0.24f),
                    new Color(0.70f, 0.40f, 0.98f, 0.24f), new Color(1f, 0.20f, 0.80f, 0.30f));
            }
        }

        public static Color PhantomFill
        {
            get
            {
                return Pick(new Color(0.10f, 0.16f, 0.21f, 1f), new Color(0.22f, 0.08f, 0.08f, 1f),
                    new Color(0.17f, 0.10f, 0.23f, 1f), new Color(0.24f, 0.05f, 0.20f, 1f));
            }
        }

        public static Color PhantomLink
        {
            get
            {
                return Pick(new Color(0.55f, 0.76f, 0.95f, 1f), new Color(0.98f, 0.30f, 0.28f, 1f),
                    new Color(0.74f, 0.42f, 1f, 1f), new Color(1f, 0.20f, 0.86f, 1f));
            }
        }

        /// <summary>Linked-build add mark; colour follows the build scheme.</summary>
        public static Color DiffAddRing
        {
            get
            {
                // The crimson and violet columns match so that adds read blue against a red or
                // violet phantom; drops below use orange for the same reason.
                return Pick(new Color(0.52f, 0.88f, 0.55f, 1f), new Color(0.35f, 0.75f, 1f, 1f),
                    new Color(0.35f, 0.75f, 1f, 1f), new Color(0.20f, 0.95f, 1f, 1f));
            }
        }

        public static Color DiffAddGlow
        {
            get
            {
                return Pick(new Color(0.36f, 0.82f, 0.42f, 0.48f), new Color(0.28f, 0.66f, 1f, 0.48f),
                    new Color(0.28f, 0.66f, 1f, 0.48f), new Color(0.15f, 0.90f, 1f, 0.55f));
            }
        }

        public static Color DiffAddFill
        {
            get
            {
                return Pick(new Color(0.09f, 0.18f, 0.11f, 1f), new Color(0.07f, 0.13f, 0.22f, 1f),
                    new Color(0.07f, 0.13f, 0.22f, 1f), new Color(0.04f, 0.18f, 0.22f, 1f));
            }
        }

        /// <summary>Remove mark, distinct from the add mark in every scheme.</summary>
        public static Color DiffDropRing
        {
            get
            {
                // Every column differs in hue from the add ring in the same column, keeping adds
                // and drops apart in all schemes.
                return Pick(new Color(0.93f, 0.46f, 0.40f, 1f), new Color(1f, 0.70f, 0.20f, 1f),
                    new Color(1f, 0.70f, 0.20f, 1f), new Color(1f, 0.92f, 0.15f, 1f));
            }
        }

        public static Color DiffDropGlow
        {
            get
            {
                return Pick(new Color(0.88f, 0.34f, 0.28f, 0.48f), new Color(1f, 0.62f, 0.12f, 0.48f),
                    new Color(1f, 0.62f, 0.12f, 0.48f), new Color(1f, 0.88f, 0.10f, 0.55f));
            }
        }

        /// <summary>Dot diameter scales with node size.</summary>
        public static float Size(NodeSize s)
        {
            switch (s)
            {
                case NodeSize.Small: case NodeSize.Travel: return 30f;
                case NodeSize.Mastery: case NodeSize.Cross: case NodeSize.Socket: return 50f;
                case NodeSize.Portal: return 76f;
                // Notable and starter share one diameter; the default of 64 covers any size not
                // listed above.
                case NodeSize.Notable: case NodeSize.Starter: return 43.843243f;
                case NodeSize.Keystone: return 58f;
                default: return 64f;
            }
        }

        /// <summary>Glow extent around a node of size s: a narrow ring for small and travel
        /// nodes, a wider one for everything else.</summary>
        public static float Glow(NodeSize s)
        {
            float sz = Size(s);
            // Small and travel nodes get 10 percent, others 14 percent; e.g. 30 gives 3, and a 58
            // keystone gives 8.12.
            return sz * (s == NodeSize.Small || s == NodeSize.Travel ? 0.100f : 0.140f);
        }

        /// <summary>Colour as the hex the tooltip rich-text uses, so a tag renders the SAME
        /// colour as its dot (single source - never hard-code a copy of the palette into a
        /// tooltip).</summary>
        public static string Hex(Color c)
        {
            // Alpha is dropped, so translucent colours render opaque in rich text; e.g. Gold gives
            // #f5c773.
            return string.Format("#{0:x2}{1:x2}{2:x2}",
                Mathf.RoundToInt(c.r * 255f), Mathf.RoundToInt(c.g * 255f), Mathf.RoundToInt(c.b * 255f));
        }
    }
}
