/*
 * Holds the tree screen's sizes, opacities, ambient particle counts and rates, and colours. Fixed
 * colours are static fields. Scheme-dependent colours are properties that call Pick on every read,
 * so a change to the BuildColors or ColourVision config takes effect on the next read without
 * rebuilding anything. Pick settles precedence between the colour-vision mode and the chosen
 * scheme. TakenMark and AvailableMark return null under standard vision. Size and Glow map each
 * NodeSize to a dimension, and Hex turns a colour into an RGB hex string.
 */
namespace PassiveTree.UI;

public static class TreeStyle
{
    /// <summary>
    /// The three-argument Color constructor sets alpha to 1.
    /// </summary>
    public static readonly UnityEngine.Color DebugTint = new(0.72f, 0.5f, 1f);

    /// <summary>
    /// As const values these are inlined at every use; only the colour properties below respond to
    /// config.
    /// </summary>
    public const float PhantomLinkWidth = 2.4f;
    public const float BackgroundOpacity = 0.42f;
    public const float BackgroundVignette = 0.28f;
    public const float ClassBgTint = 0.35f;
    public const float AmbienceNebulaAlpha = 0.24f;
    public const float AmbienceNebulaScale = 1.6f;
    public const float AmbienceNebulaParallax = 0.18f;
    public const int AmbienceStars = 160;
    public const float AmbienceFarShare = 0.2f;
    public const float AmbienceStarAlpha = 0.4f;
    public const int AmbiencePollenMax = 120;
    public const float AmbiencePollenRate = 14f;
    public const float AmbiencePollenAlpha = 0.55f;
    public const int AmbienceRunesMax = 40;
    public const float AmbienceRunesRate = 2f;
    public const float AmbienceRuneAlpha = 0.5f;
    public const int AmbienceGateRunes = 24;
    public const int AmbienceSparksMax = 90;
    public const float AmbienceSparksRate = 9f;
    public const float AmbienceSparkAlpha = 0.8f;
    public const int AmbienceWispsMax = 18;
    public const int AmbienceLanterns = 3;
    public const float AmbienceWispsRate = 2.2f;
    public const float AmbienceWispAlpha = 0.55f;
    public const float AmbienceLanternAlpha = 0.7f;
    public const int AmbienceInnerRunesMax = 22;
    public const float AmbienceInnerRunesRate = 2.6f;
    public const float AmbienceInnerRuneAlpha = 0.6f;
    public const int AmbienceBubblesMax = 50;
    public const float AmbienceBubblesRate = 4f;
    public const float AmbienceBubbleAlpha = 0.5f;
    public const float LinkGlowHalfScale = 0.5f;
    public const float LinkSearchDim = 0.78f;
    public const float LinkBodyWidth = 3.6f;
    public const float LinkRail = 0.6f;
    public const float LinkFillAlpha = 1f;
    public const float LinkGlowWidth = 8f;
    public const float LinkLockedWidth = 1.2f;
    public const float LinkAvailableWidth = 1.65f;
    public const float NodeShadowAlpha = 0.82f;
    public const float NodeShadowSpread = 0.3f;
    public const float PortalShadowAlpha = 0.34f;
    public const float PortalShadowSpread = 0.16f;
    public const float NodeGlowSmallAlpha = 0.12f;
    public const float NodeGlowLargeAlpha = 0.18f;
    public const float HoverScale = 1.06f;
    public const float HoverSpeed = 22f;
    public const float StartMark = 128f;
    public const float StartGlow = 96f;
    public const float StartDisc = 0.5f;
    /// <summary>
    /// Falls back to Moonlight while Plugin.BuildColors is null.
    /// </summary>
    private static BuildColors Scheme => Plugin.BuildColors?.Value ?? BuildColors.Moonlight;

    /// <summary>Which colour-vision set the client uses, from the config.</summary>
    public static ColourVision Vision => Plugin.ColourVisionMode?.Value ?? ColourVision.Standard;

    // One place decides precedence. Colour vision goes first: the red-green
    // modes take the violet set and high contrast its own; otherwise the
    // chosen scheme decides.
    private static UnityEngine.Color Pick(UnityEngine.Color moon, UnityEngine.Color crimson,
        UnityEngine.Color violet, UnityEngine.Color contrast)
    {
        // Arms are tested in order. Deuteranopia with the Crimson scheme gives violet. Standard
        // vision with the HighContrast scheme gives contrast. Tritanopia with Moonlight gives
        // moon, because Tritanopia has no arm here and falls through to the scheme.
        return (Vision, Scheme) switch
        {
            (ColourVision.Deuteranopia or ColourVision.Protanopia, _) => violet,
            (ColourVision.HighContrast, _) => contrast,
            (_, BuildColors.Crimson) => crimson,
            (_, BuildColors.Violet) => violet,
            (_, BuildColors.HighContrast) => contrast,
            _ => moon,
        };
    }

    // The allocated mark gold is the one colour colourblind users cannot separate
    // from a Moonlight link, so under Vision it becomes a hue family they can.
    public static UnityEngine.Color? TakenMark => Vision switch
    {
        ColourVision.Deuteranopia or ColourVision.Protanopia => new UnityEngine.Color(0.98f, 0.7f, 0.18f, 1f),
        ColourVision.Tritanopia => new UnityEngine.Color(1.0f, 0.42f, 0.36f, 1f),
        // Pure yellow for high contrast.
        ColourVision.HighContrast => new UnityEngine.Color(1f, 0.90f, 0f, 1f),
        _ => null
    };

    /// <summary>
    /// Same vision cases as TakenMark: sky blue for the red-green modes, teal for Tritanopia, white
    /// for high contrast, and null otherwise.
    /// </summary>
    public static UnityEngine.Color? AvailableMark => Vision switch
    {
        ColourVision.Deuteranopia or ColourVision.Protanopia => new UnityEngine.Color(0.34f, 0.71f, 0.91f, 1f),
        ColourVision.Tritanopia => new UnityEngine.Color(0.25f, 0.85f, 0.7f, 1f),
        ColourVision.HighContrast => UnityEngine.Color.white,
        _ => null
    };

    // Search-phantom palette, one colour per scheme: moon, crimson, violet,
    // high contrast.
    public static UnityEngine.Color PhantomRing => Pick(
        new(0.62f, 0.8f, 0.94f, 1f),
        new(0.96f, 0.36f, 0.34f, 1f),
        new(0.78f, 0.48f, 1f, 1f),
        new(1f, 0.25f, 0.85f, 1f));
    /// <summary>
    /// Glow colours are translucent: alpha is 0.2 for Moonlight, 0.24 for Crimson and Violet, and
    /// 0.30 for high contrast. The ring and link colours stay opaque.
    /// </summary>
    public static UnityEngine.Color PhantomGlow => Pick(
        new(0.45f, 0.7f, 0.92f, 0.2f),
        new(0.92f, 0.28f, 0.26f, 0.24f),
        new(0.7f, 0.4f, 0.98f, 0.24f),
        new(1f, 0.2f, 0.8f, 0.30f));
    /// <summary>
    /// The fills are dark, opaque tints of each scheme's ring hue.
    /// </summary>
    public static UnityEngine.Color PhantomFill => Pick(
        new(0.10f, 0.16f, 0.21f, 1f),
        new(0.22f, 0.08f, 0.08f, 1f),
        new(0.17f, 0.10f, 0.23f, 1f),
        new(0.24f, 0.05f, 0.2f, 1f));
    public static UnityEngine.Color PhantomLink => Pick(
        new(0.55f, 0.76f, 0.95f, 1f),
        new(0.98f, 0.3f, 0.28f, 1f),
        new(0.74f, 0.42f, 1f, 1f),
        new(1f, 0.2f, 0.86f, 1f));

    // Diff accents: one set for added nodes and one for removed nodes.
    public static UnityEngine.Color DiffAddRing => Pick(
        new(0.52f, 0.88f, 0.55f, 1f),
        new(0.35f, 0.75f, 1f, 1f),
        new(0.35f, 0.75f, 1f, 1f),
        new(0.2f, 0.95f, 1f, 1f));
    /// <summary>
    /// Only Moonlight pairs green additions with red removals. The Crimson and Violet arms, and so
    /// the red-green vision modes, share blue for additions and amber for removals, while high
    /// contrast uses cyan and yellow.
    /// </summary>
    public static UnityEngine.Color DiffAddGlow => Pick(
        new(0.36f, 0.82f, 0.42f, 0.48f),
        new(0.28f, 0.66f, 1f, 0.48f),
        new(0.28f, 0.66f, 1f, 0.48f),
        new(0.15f, 0.9f, 1f, 0.55f));
    public static UnityEngine.Color DiffAddFill => Pick(
        new(0.09f, 0.18f, 0.11f, 1f),
        new(0.07f, 0.13f, 0.22f, 1f),
        new(0.07f, 0.13f, 0.22f, 1f),
        new(0.04f, 0.18f, 0.22f, 1f));
    /// <summary>
    /// Removal rings mirror the addition rings, with a separate colour for each scheme.
    /// </summary>
    public static UnityEngine.Color DiffDropRing => Pick(
        new(0.93f, 0.46f, 0.4f, 1f),
        new(1f, 0.7f, 0.2f, 1f),
        new(1f, 0.7f, 0.2f, 1f),
        new(1f, 0.92f, 0.15f, 1f));
    public static UnityEngine.Color DiffDropGlow => Pick(
        new(0.88f, 0.34f, 0.28f, 0.48f),
        new(1f, 0.62f, 0.12f, 0.48f),
        new(1f, 0.62f, 0.12f, 0.48f),
        new(1f, 0.88f, 0.1f, 0.55f));

    /// <summary>
    /// Any NodeSize not listed gets 64. Example through Glow: Small gives 30 × 0.1 = 3, and
    /// Keystone gives 58 × 0.14 = 8.12.
    /// </summary>
    public static float Size(NodeSize s) => s switch
    {
        NodeSize.Small or NodeSize.Travel => 30f,
        NodeSize.Notable or NodeSize.Starter => 43.843243f,
        NodeSize.Portal => 76f,
        NodeSize.Keystone => 58f,
        NodeSize.Mastery or NodeSize.Socket or NodeSize.Cross => 50f,
        _ => 64f,
    };

    // Glow radius as a fraction of the node's size: smaller for minor nodes.
    public static float Glow(NodeSize s) => Size(s) * (s is NodeSize.Small or NodeSize.Travel
        ? 0.1f
        : 0.14f);

    /// <summary>
    /// Each channel is rounded to 0–255 and written as lowercase two-digit hex, and alpha is
    /// dropped. Gold (0.96, 0.78, 0.45) becomes 245, 199, 115, which gives "#f5c773". Channels are
    /// expected in 0–1, and nothing clamps them.
    /// </summary>
    public static string Hex(UnityEngine.Color c) =>
        $"#{UnityEngine.Mathf.RoundToInt(c.r * 255f):x2}{UnityEngine.Mathf.RoundToInt(c.g * 255f):x2}{UnityEngine.Mathf.RoundToInt(c.b * 255f):x2}";

    /// <summary>
    /// Color32 values convert to Color by dividing each channel by 255, so 13 becomes about 0.051.
    /// </summary>
    public static readonly UnityEngine.Color BgDeep = new UnityEngine.Color32(13, 17, 18, 255);
    public static readonly UnityEngine.Color PanelBg = new(0.07f, 0.065f, 0.06f, 0.96f);
    public static readonly UnityEngine.Color GoldLine = new(0.78f, 0.62f, 0.32f, 0.75f);
    public static readonly UnityEngine.Color GoldDim = new(0.78f, 0.62f, 0.32f, 0.35f);
    public static readonly UnityEngine.Color Gold = new(0.96f, 0.78f, 0.45f);
    public static readonly UnityEngine.Color Body = new(0.86f, 0.81f, 0.69f);
    public static readonly UnityEngine.Color Dim = new(0.62f, 0.57f, 0.47f);
    public static readonly UnityEngine.Color Danger = new(0.90f, 0.45f, 0.35f);
    public static readonly UnityEngine.Color DarkFill = new UnityEngine.Color32(8, 11, 12, 255);
    public static readonly UnityEngine.Color LockedRing = new(0.36f, 0.35f, 0.33f);

    public static readonly UnityEngine.Color LinkOff = new UnityEngine.Color32(57, 76, 82, 175);
    public static readonly UnityEngine.Color LinkNear = new UnityEngine.Color32(124, 165, 174, 235);
    public static readonly UnityEngine.Color LinkOn = new UnityEngine.Color32(255, 238, 190, 255);
    /// <summary>
    /// Both are Color.clear, so idle and half links get a fully transparent glow colour.
    /// </summary>
    public static readonly UnityEngine.Color LinkGlowIdle = UnityEngine.Color.clear;
    public static readonly UnityEngine.Color LinkGlowHalf = UnityEngine.Color.clear;
    /// <summary>
    /// An alpha of 46 is about 0.18, which keeps the taken-link glow faint.
    /// </summary>
    public static readonly UnityEngine.Color LinkGlowTaken = new UnityEngine.Color32(222, 180, 96, 46);
    public static readonly UnityEngine.Color AvailableAccent = new UnityEngine.Color32(161, 231, 232, 255);
    /// <summary>
    /// Both node glow colours are opaque here; their strength comes from NodeGlowSmallAlpha and
    /// NodeGlowLargeAlpha.
    /// </summary>
    public static readonly UnityEngine.Color NodeGlowTaken = new UnityEngine.Color32(212, 174, 98, 255);
    public static readonly UnityEngine.Color NodeGlowAvail = new UnityEngine.Color32(154, 175, 176, 255);
}
