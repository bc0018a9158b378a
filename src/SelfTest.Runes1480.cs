/*
 * Runs a HUD self-test in three phases, each judged with Check and counted in bad. First, a
 * corrupted label gets a stale texture on its material and must end up back on its font's atlas.
 * Second, the brand font is swapped for an empty font asset while a second label is made, and that
 * label must still write with a healthy font. Third, a corrupted bronze helmet's tooltip is
 * hovered, and its rune line is described and captured in the plain view, the Alt view and after
 * the tooltip font's atlas has been grown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>
    /// Corrupted label and rune line checks. These cover the label's material staying on its own
    /// font's atlas after a stale texture is set on it, the label falling back to a whole font when
    /// the brand font is broken, and the rune line of a corrupted item's tooltip in the plain view,
    /// the Alt view and after the font's atlas has grown, each captured as a picture.
    /// </summary>
    public static partial class SelfTest
    {
        // Drawn on the HUD; every label made here is destroyed again, and the brand font is
        // restored before anything else runs.
        private static IEnumerator Runes1480Step(Player p)
        {
            // ErrStart is paired with ErrStop at the end, and bad is reset so the closing summary
            // counts only this step's problems.
            ErrStart();
            bad = 0;
            Transform parent = Hud.instance != null ? Hud.instance.m_rootObject.transform : null;
            // Nothing has been created yet, so leaving here needs no cleanup.
            if (parent == null) { Check(false, "t1480 no HUD to draw on"); yield break; }
            UiKit.FindFonts();
            var label = UiKit.Text(parent, "PT_t1480", L.Id("ui.item.corrupted", "Corrupted"), 28f,
                Color.white, TextAlignmentOptions.Center, false);
            CorruptedLabel.Attach(label);
            yield return W(ArenaBumpsMax);

            var font = label.font;
            var matBefore = label.fontSharedMaterial;
            var stale = new Texture2D(4, 4) { name = "PT_t1480_stale" };
            // The stale 4x4 texture goes onto the shared material itself. The check below passes
            // only if, after the wait, that material's main texture is the font's atlas again.
            if (matBefore != null && matBefore.HasProperty(ShaderUtilities.ID_MainTex))
                matBefore.SetTexture(ShaderUtilities.ID_MainTex, stale);
            yield return W(ArenaBumpsMax);
            Texture afterTex = matBefore != null && matBefore.HasProperty(ShaderUtilities.ID_MainTex)
                ? matBefore.GetTexture(ShaderUtilities.ID_MainTex) : null;
            Check(font != null && font.atlasTexture != null && afterTex == font.atlasTexture,
                $"t1480 label font {font?.name}, material atlas after a stale texture: "
                + (afterTex != null ? afterTex.name : AgNone)
                + $" (expected the font's atlas {font?.atlasTexture?.name})");

            // A broken brand font must not reach the label: it has to write with a whole font.
            UnityEngine.Object.Destroy(label.gameObject);
            UnityEngine.Object.Destroy(stale);
            // The healthy font is kept so it can be put back. An asset from CreateInstance has no
            // atlas or glyphs, so it stands in as the broken brand font.
            var healthy = UiKit.BrandFont;
            var broken = ScriptableObject.CreateInstance<TMP_FontAsset>();
            broken.name = "PT_t1480_broken";
            UiKit.BrandFont = broken;
            TextMeshProUGUI fixedLabel = null;
            // The finally restores the brand font even if making or attaching the label throws.
            // Without it, every later label would be built with the broken asset.
            try
            {
                fixedLabel = UiKit.Text(parent, "PT_t1480b", L.Id("ui.item.corrupted", "Corrupted"), 28f,
                    Color.white, TextAlignmentOptions.Center, false);
                CorruptedLabel.Attach(fixedLabel);
            }
            finally { UiKit.BrandFont = healthy; }
            yield return W(ArenaBumpsMax);
            // Passing needs three things: a font exists, it is not the broken asset, and
            // RuneReveal.Healthy accepts it.
            Check(fixedLabel != null && fixedLabel.font != null && fixedLabel.font != broken
                  && RuneReveal.Healthy(fixedLabel.font),
                "t1480 angular font broken: the label writes with "
                + (fixedLabel != null && fixedLabel.font != null ? fixedLabel.font.name : AgNone)
                + $" (expected a whole font, not {broken.name})");
            if (fixedLabel != null) UnityEngine.Object.Destroy(fixedLabel.gameObject);
            UnityEngine.Object.Destroy(broken);

            Clear(p);
            var helmBase = Give(p, "HelmetBronze");
            if (helmBase == null)
            {
                Check(false, "t1480 no bronze helmet to corrupt");
            }
            else
            {
                ItemCorruption.Set(helmBase);
                ItemAffixes.Invalidate(helmBase);
                InventoryGui.instance?.Show(null, 1);
                float waited = 0;
                // The loop polls every 0.2 s for at most 4 s, about 20 rounds, until the inventory
                // is visible and has cells. If that never happens, the code still goes on to read
                // the grid after the extra 0.8 s.
                while (waited < 4f && (!InventoryGui.IsVisible() || InventoryGui.instance.m_playerGrid.m_elements.Count == 0))
                {
                    yield return W(0.2f);
                    waited += 0.2f;
                }
                yield return W(0.8f);

                InventoryGrid grid = InventoryGui.instance.m_playerGrid;
                int width = p.GetInventory().GetWidth();
                // The cell is found in row-major order. For example, with width 8 and grid
                // position (3,2), idx is 2*8+3 = 19. An index outside the element list leaves el
                // null, which leads to the failed check below.
                int idx = helmBase.m_gridPos.y * width + helmBase.m_gridPos.x;
                InventoryElement el = (idx >= 0 && idx < grid.m_elements.Count) ? grid.m_elements[idx] : null;
                UITooltip tip = el != null ? el.m_tooltip : null;
                if (tip == null)
                {
                    Check(false, $"t1480 no tooltip on the corrupted helmet's cell {helmBase.m_gridPos}");
                }
                else
                {
                    // The second argument to Patch installs Runes1480Hold as a prefix on
                    // UITooltip.LateUpdate. The finally below removes it again with UnpatchSelf.
                    var rharmony = new Harmony("pov.selftest.runes1480");
                    rharmony.Patch(AccessTools.Method(typeof(UITooltip), nameof(UITooltip.LateUpdate)),
                        new HarmonyMethod(typeof(SelfTest), nameof(Runes1480Hold)));
                    try
                    {
                        // ForceAlt is cleared before hovering so the first view is the plain one.
                        // The tooltip object is then activated directly instead of waiting for a
                        // real pointer.
                        ItemTooltip.ForceAlt = false;
                        tip.OnHoverStart(tip.gameObject);
                        if (UITooltip.m_tooltip != null) UITooltip.m_tooltip.SetActive(true);
                        yield return W(ArenaFlat);

                        // Plain view first, then the Alt view, each described and captured.
                        Check(Runes1480Describe("plain", false), "t1480 plain: see the line above");
                        yield return Shot("runes1480-plain", ArenaBumpsMax);

                        // The Alt view is forced on, and the 2 s wait gives the tooltip time to
                        // redraw before it is described.
                        ItemTooltip.ForceAlt = true;
                        yield return W(2f);
                        Check(Runes1480Describe("alt", true), "t1480 alt: see the line above");
                        yield return Shot("runes1480-alt", ArenaBumpsMax);

                        // Grow the tooltip label's font: add a spread of Latin and Cyrillic glyphs to
                        // it, draw them once, then read the rune line again.
                        var page = Runes1480Label();
                        var pageFont = page != null ? page.font : null;
                        if (pageFont != null)
                        {
                            var probe = new System.Text.StringBuilder();
                            // The probe holds U+00C0 to U+024F (400 Latin characters) and U+0400
                            // to U+045F (96 Cyrillic characters), enough to push new glyphs into
                            // the font's atlas.
                            for (int i = 0x00C0; i < 0x00C0 + 400; i++) probe.Append((char)i);
                            for (int i = 0x0400; i < 0x0400 + 96; i++) probe.Append((char)i);
                            // The characters are added to the font itself, so the tooltip label
                            // sharing this font sees the grown atlas. A null missing string is
                            // treated as zero glyphs.
                            bool added = pageFont.TryAddCharacters(probe.ToString(), out string pageMissing, false);
                            var probeText = UiKit.Text(Hud.instance.m_rootObject.transform, "PT_t1480_probe",
                                probe.ToString(), 20f, Color.white, TextAlignmentOptions.Center, false);
                            // The probe label is switched to the tooltip's font, and
                            // ForceMeshUpdate draws the glyphs right away instead of on a later
                            // frame.
                            probeText.font = pageFont;
                            probeText.ForceMeshUpdate(false, false);
                            Line($"    rebuild: added {added}, missing {(pageMissing ?? "").Length} glyph(s),"
                                 + $" atlas textures now {pageFont.atlasTextures?.Length}");
                            yield return W(1f);
                            UnityEngine.Object.Destroy(probeText.gameObject);
                        }
                        Check(Runes1480Describe("after-rebuild", true),
                            "t1480 after the atlas rebuild: see the line above");
                        yield return Shot("runes1480-after-rebuild", ArenaBumpsMax);
                    }
                    finally
                    {
                        // The finally always turns off forced Alt, removes the patch and hides the
                        // tooltip, so the next steps start from a normal tooltip.
                        ItemTooltip.ForceAlt = false;
                        rharmony.UnpatchSelf();
                        UITooltip.HideTooltip();
                    }
                }

                InventoryGui.instance?.Hide();
                Clear(p);
            }
            // Reports OK only when no check in this step failed. Otherwise it prints the number of
            // problems, followed by the errors gathered since ErrStart.
            Line("  runes1480: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
