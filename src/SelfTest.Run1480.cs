/*
 * Checks how the "Corrupted" label and a corrupted item's tooltip render, in three stages. First,
 * a label's material must point back at its font's atlas after an unrelated texture is put on it.
 * Second, a label built while the brand font is an empty font asset must still end up on a font
 * that RuneReveal.Healthy accepts. Third, a corrupted bronze helmet's tooltip is described and
 * screenshotted in plain mode, in alt mode, and again after extra glyphs are forced into its font
 * atlas. Each failed Check adds to the Tally, and the totals and collected errors are printed at
 * the end.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using PassiveTree.UI;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        public static IEnumerator Run1480(Player p)
        {
            var s = new Tally();
            // ErrStart begins the error capture that ErrStop reports on the last line, and the
            // problem counter starts at zero.
            ErrStart(); s.bad = 0;
            var canvas = Hud.instance != null ? Hud.instance.m_rootObject.transform : null;
            // With no HUD root there is nowhere to parent the labels, so one failure is recorded
            // and the coroutine ends here.
            if (canvas == null) { Check(false, "t1480 no HUD to draw on", ref s); yield break; }
            UiKit.FindFonts();
            var label = UiKit.Text(canvas, "PT_t1480", L.Id("ui.item.corrupted", "Corrupted"),
                28f, Color.white, TextAlignmentOptions.Center, false);
            CorruptedLabel.Attach(label);
            // The wait lets the attached label update before its font and material are sampled.
            yield return W(0.3f);
            var goodFont = label.font;
            var mat = label.fontSharedMaterial;
            var rival = new Texture2D(4, 4) { name = "PT_t1480_stale" };
            // The shared material's main texture is swapped for a 4x4 texture. The check passes
            // only if, after the wait, the material again holds the font's own atlas.
            if (mat != null && mat.HasProperty(ShaderUtilities.ID_MainTex)) mat.SetTexture(ShaderUtilities.ID_MainTex, rival);
            yield return W(0.3f);
            var now = mat != null && mat.HasProperty(ShaderUtilities.ID_MainTex) ? mat.GetTexture(ShaderUtilities.ID_MainTex) : null;
            Check(goodFont != null && goodFont.atlasTexture != null && now == goodFont.atlasTexture,
                "t1480 label font " + goodFont?.name + ", material atlas after a stale texture: "
                    + (now != null ? now.name : AgNone) + " (expected the font's atlas " + goodFont?.atlasTexture?.name + ")", ref s);
            UnityEngine.Object.Destroy(label.gameObject); UnityEngine.Object.Destroy(rival);
            var brand = UiKit.BrandFont;
            // A runtime-created font asset with no content, used below as the brand font.
            var broken = ScriptableObject.CreateInstance<TMP_FontAsset>(); broken.name = "PT_t1480_broken";
            // The finally block restores the real brand font even if Text or Attach throws, so
            // later UI does not pick up the broken asset.
            UiKit.BrandFont = broken; TextMeshProUGUI label2 = null;
            try
            {
                label2 = UiKit.Text(canvas, "PT_t1480b", L.Id("ui.item.corrupted", "Corrupted"),
                    28f, Color.white, TextAlignmentOptions.Center, false);
                CorruptedLabel.Attach(label2);
            }
            finally { UiKit.BrandFont = brand; }
            yield return W(0.3f);
            // Passes only if the second label ended on a font other than the broken one and
            // RuneReveal.Healthy accepts that font.
            Check(label2 != null && label2.font != null && label2.font != broken && RuneReveal.Healthy(label2.font),
                "t1480 angular font broken: the label writes with "
                    + (label2 != null && label2.font != null ? label2.font.name : AgNone) + " (expected a whole font, not " + broken.name + ")", ref s);
            if (label2 != null) UnityEngine.Object.Destroy(label2.gameObject);
            UnityEngine.Object.Destroy(broken);
            Clear(p);
            var it = Give(p, "HelmetBronze");
            if (it == null) Check(false, "t1480 no bronze helmet to corrupt", ref s);
            else
            {
                ItemCorruption.Set(it); ItemAffixes.Invalidate(it);
                InventoryGui.instance?.Show(null);
                // Polls every 0.2 s, for up to about 4 s, until the inventory is visible and the
                // player grid has cells, then settles for 0.8 s more.
                for (float w = 0f; w < 4f && !(InventoryGui.IsVisible() && InventoryGui.instance.m_playerGrid.m_elements.Count > 0); w += 0.2f)
                    yield return W(0.2f);
                yield return W(0.8f);
                var grid = InventoryGui.instance.m_playerGrid;
                var width = p.GetInventory().GetWidth();
                // Grid cells are stored row by row, so for a width of 8, position (3,2) maps to
                // index 2*8+3 = 19. The range check covers a grid with fewer cells.
                var idx = it.m_gridPos.y * width + it.m_gridPos.x;
                var el = idx >= 0 && idx < grid.m_elements.Count ? grid.m_elements[idx] : null;
                var tip = el != null ? el.m_tooltip : null;
                if (tip == null) Check(false, "t1480 no tooltip on the corrupted helmet's cell " + it.m_gridPos, ref s);
                else
                {
                    // Runes1480Hold runs as a prefix on UITooltip.LateUpdate while the tooltip is
                    // inspected. UnpatchSelf removes only this Harmony instance's patches.
                    var patch = new Harmony("pov.selftest.runes1480");
                    patch.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                        prefix: new HarmonyMethod(typeof(SelfTest), nameof(Runes1480Hold)));
                    try
                    {
                        ItemTooltip.ForceAlt = false;
                        tip.OnHoverStart(tip.gameObject);
                        if (UITooltip.m_tooltip != null) UITooltip.m_tooltip.SetActive(true);
                        yield return W(ArenaFlat);
                        Check(Runes1480Describe("plain", false), "t1480 plain: see the line above", ref s);
                        yield return Shot("runes1480-plain", 0.3f);
                        // Switches the tooltip to its alt rendering; the 2-second wait gives it
                        // time to redraw.
                        ItemTooltip.ForceAlt = true;
                        yield return W(2f);
                        Check(Runes1480Describe("alt", true), "t1480 alt: see the line above", ref s);
                        yield return Shot("runes1480-alt", 0.3f);
                        var tmp = Runes1480Label(); var font = tmp != null ? tmp.font : null;
                        if (font != null)
                        {
                            var probe = new StringBuilder();
                            // The probe holds 400 Latin characters (U+00C0 to U+024F) plus 96
                            // Cyrillic characters (U+0400 to U+045F), 496 characters in all.
                            for (int c = 0x00C0; c < 0x0250; c++) probe.Append((char)c);
                            for (int c = 0x0400; c < 0x0460; c++) probe.Append((char)c);
                            // Adding these characters can grow the font's atlas. The number of
                            // atlas textures and the count of characters that could not be added
                            // are logged.
                            var added = font.TryAddCharacters(probe.ToString(), out var miss);
                            var glyph = UiKit.Text(Hud.instance.m_rootObject.transform, "PT_t1480_probe",
                                probe.ToString(), 20f, Color.white, TextAlignmentOptions.Center, false);
                            // ForceMeshUpdate lays out the probe text with the tooltip's font
                            // immediately rather than on a later frame.
                            glyph.font = font;
                            glyph.ForceMeshUpdate();
                            Line(string.Format("    rebuild: added {0}, missing {1} glyph(s), atlas textures now {2}",
                                added, (miss ?? "").Length, font.atlasTextures?.Length));
                            yield return W(1f);
                            UnityEngine.Object.Destroy(glyph.gameObject);
                        }
                        Check(Runes1480Describe("after-rebuild", true), "t1480 after the atlas rebuild: see the line above", ref s);
                        yield return Shot("runes1480-after-rebuild", 0.3f);
                    }
                    finally
                    {
                        // ForceAlt, the patch and the tooltip are reset even if a step above
                        // throws.
                        ItemTooltip.ForceAlt = false; patch.UnpatchSelf(); UITooltip.HideTooltip();
                    }
                }
                InventoryGui.instance?.Hide();
                Clear(p);
            }
            // Prints OK or the number of failed checks.
            Line("  runes1480: " + (s.bad == 0 ? "OK" : s.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
