/*
 * Computes header sizes from the canvas width and a configured scale. The scale is configuredScale
 * / 0.55 clamped to 0.65–1.35, then capped so 740 units fit with a 40-unit margin. Example: width
 * 1920 with 0.55 gives scale 1, not narrow because 1920 ≥ 1500, so ToolsTop is 118.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

internal struct ModularHeaderLayout
{
    public float Scale;

    public float TitleWidth;

    public float ToolsTop, AttrWidth, SearchWidth, XpTop;

    public static ModularHeaderLayout For(float canvasWidth, float configuredScale)
    {
        float scale = Math.Max(.65f, Math.Min(1.35f, configuredScale / .55f));
        scale = Math.Min(scale, Math.Max(.45f, (canvasWidth - 40f) / 740f));
        bool narrow = canvasWidth < 1500f * scale;
        return new ModularHeaderLayout
        {
            Scale = scale, TitleWidth = 700f, XpTop = 104f * scale,
            ToolsTop = (narrow ? 188f : 118f) * scale,
            AttrWidth = Math.Min(520f, (canvasWidth * .51f - 40f) / scale),
            SearchWidth = Math.Min(410f, (canvasWidth * .43f - 40f) / scale),
        };
    }
}
