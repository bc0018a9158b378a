/*
 * Adds two overlays to the game HUD, each driven by a Harmony postfix that swallows its own
 * exceptions so the game's update keeps running. After every Hud.Update, EnduranceBar.Draw checks
 * that the player, stats and health bar are present. It builds a set of UI objects beside the
 * health fill once, through Make, then each frame copies the fill's geometry, sizes the band to
 * the threshold's share of max health, animates it and moves the threshold line to its end. The
 * only state carried between frames is the last health sample and the last flash time. After every
 * EnemyHud.UpdateHuds, EnemyHealthText scales non-boss bars, then finds or creates a health and an
 * armour text under each bar's Health object, caches them in two dictionaries keyed by the HUD
 * object, and updates their text, size, visibility and spacing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Utils;
using Jotunn.Entities;
using PassiveTree.UI;

namespace PassiveTree.UI
{
    // Fortitude - a slightly shimmering band laid over the health bar, as wide as the
    // Endurance threshold's share of max health, with an amber line at the threshold
    // and a flash when a hit takes health below it.
    public static class EnduranceBar
    {
        /// <summary>
        /// Root layer and its children, built by Make and kept for as long as the health fill keeps
        /// the same parent.
        /// </summary>
        static RectTransform layer, art, edge, flashRt;
        static RawImage texture;
        static Image edgeLine, flash, body;
        static RawImage edgeFade;

        /// <summary>
        /// Resetting lastHealth to -1 means the first frame after the band reappears only records
        /// health, so a drop that happened while hidden never sets off a flash.
        /// </summary>
        static void Hide()
        {
            if (layer != null) layer.gameObject.SetActive(false);
            lastHealth = -1f;
        }

        /// <summary>
        /// With flashAt at -10, fA in Draw is 1 - (t + 10) / 0.48, which is below zero for any t
        /// &gt;= 0 and clamps to 0, so nothing flashes before a real hit.
        /// </summary>
        static float lastHealth = -1f, flashAt = -10f;

        /// <summary>
        /// FlashTime is the fade length in seconds and FlashAlpha the flash's peak opacity;
        /// IdleAlpha and WorkingAlpha are the texture's base opacity before pulsing.
        /// </summary>
        const float IdleAlpha = 0.62f, WorkingAlpha = 0.88f,
                    FlashTime = 0.48f, FlashAlpha = 0.2f;

        /// <summary>
        /// Reads GuiBar's private m_width through a Harmony field reference, so the band is scaled
        /// against the bar's width rather than the fill's current rect.
        /// </summary>
        static readonly AccessTools.FieldRef<GuiBar, float> barWidth =
            AccessTools.FieldRefAccess<GuiBar, float>("m_width");

        static readonly Color Amber = new Color(1f, 0.86f, 0.55f, 1f);

        /// <summary>
        /// Runs every HUD frame and either hides the band or fully re-derives its size, colours and
        /// flash from live values, so nothing but lastHealth and flashAt depends on earlier frames.
        /// </summary>
        static void Draw(Hud hud)
        {
            GuiBar fast = hud != null ? hud.m_healthBarFast : null;
            Player p = Player.m_localPlayer;
            StatSet s = Progress.Current?.Stats;
            // Any missing piece, or a health bar root that is not active in the hierarchy, hides
            // the band instead of drawing on stale objects.
            if (fast == null || fast.m_bar == null || p == null || s == null ||
                hud.m_healthBarRoot == null || !hud.m_healthBarRoot.gameObject.activeInHierarchy)
            { Hide(); return; }

            float threshold = Endurance.Threshold(s);
            float maxH = p.GetMaxHealth();
            // While the rune threshold stat is held and the energy shield has a positive maximum,
            // the band is hidden, as it is for a zero threshold or zero max health.
            bool shielding = s.Has(Stat.SteadfastRuneThreshold) && EnergyShield.Max > 0f;
            if (threshold <= 0f || maxH <= 0f || shielding) { Hide(); return; }

            RectTransform fill = fast.m_bar;
            // Rebuilds when the layer was destroyed, which Unity reports as null, or when the fill
            // has moved under another parent.
            if (layer == null || layer.parent != fill.parent) Make(fill);
            layer.gameObject.SetActive(true);
            // Placing the layer right after the fill among its siblings makes it draw on top of
            // the fill but under anything that follows it.
            int wanted = fill.GetSiblingIndex() + 1;
            if (layer.GetSiblingIndex() != wanted) layer.SetSiblingIndex(wanted);

            // Mirror the health fill's geometry exactly - anchors, pivot, scale - and
            // only take its width, pro-rata, from Endurance's share of the health pool.
            layer.anchorMin = fill.anchorMin; layer.anchorMax = fill.anchorMax;
            layer.pivot = fill.pivot;
            layer.anchoredPosition = fill.anchoredPosition;
            layer.localRotation = fill.localRotation;
            layer.localScale = fill.localScale;

            float albW = barWidth(fast);
            // Example: m_width 200, threshold 30 and max health 120 give frac 0.25 and a width of
            // 50; a threshold above max health clamps to the full bar.
            float frac = Mathf.Clamp01(threshold / maxH);
            float width = albW * frac;
            float height = fill.rect.height;
            layer.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            layer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

            // clip so that the pattern extends to the end of the section, and we can
            // scroll it independently
            float visibleFrac = Mathf.Clamp01(width / Mathf.Max(1f, albW));
            // A missing ReducedMotion setting counts as off, so the band animates.
            bool still = Plugin.ReducedMotion != null && Plugin.ReducedMotion.Value;
            float t = Time.time;
            bool working = Endurance.Active(p, s);
            float alpha = working ? WorkingAlpha : IdleAlpha;

            if (!still)
            {
                // Drift is 1.5 pixels in UV units, e.g. 0.0075 for a 200-pixel bar, and the
                // vertical sway is one pixel of the band's height.
                float drift = 1.5f / Mathf.Max(1f, albW);
                texture.uvRect = new Rect(Mathf.Sin(t * 0.5f) * drift,
                    Mathf.Sin(t * 0.37f + 1.3f) * (1f / Mathf.Max(1f, height)),
                    visibleFrac, 1f);
                // Pulses opacity by up to 6 percent, e.g. a working band swings between about 0.83
                // and 0.93 before clamping.
                alpha *= 1f + 0.06f * Mathf.Sin(t * 0.62f);
            }
            else texture.uvRect = new Rect(0f, 0f, visibleFrac, 1f);
            texture.color = texture.texture != null
                ? new Color(1f, 1f, 1f, Mathf.Clamp01(alpha))
                : new Color(1f, 0.84f, 0.22f, 0.4f);
            // The flat plate under the texture uses 42 percent of the band's alpha while Endurance
            // is active and 30 percent while idle.
            body.color = new Color(0.86f, 0.62f, 0.22f,
                Mathf.Clamp01(alpha * (working ? 0.42f : 0.30f)));

            // a bright amber end-line at the exact boundary, and a short gradient behind
            // it, so where Endurance ends and stress begins is readable at a glance.
            edge.anchoredPosition = new Vector2(width, 0f);
            edge.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            // The line and its gradient are brighter while Endurance is active; the gradient
            // always runs at 45 percent of the line's alpha.
            float lineAlpha = working ? 0.95f : 0.75f;
            edgeLine.color = new Color(Amber.r, Amber.g, Amber.b, lineAlpha);
            edgeFade.color = new Color(Amber.r, Amber.g, Amber.b, lineAlpha * 0.45f);

            // Flash the band when a hit actually lands (health dropped) and leaves health
            // below the threshold.
            float hp = p.GetHealth();
            // Example: lastHealth 40, hp 25, threshold 30 starts a flash; healing, drops that stay
            // above the threshold and changes under 0.01 do not.
            if (lastHealth >= 0f && hp < lastHealth - 0.01f && hp < threshold) flashAt = t;
            lastHealth = hp;
            // The flash fades quadratically: 0.24 s after a hit fA is 0.5, so its alpha is 0.2 *
            // 0.25 = 0.05, and it reaches 0 at 0.48 s.
            float fA = 1f - (t - flashAt) / FlashTime; fA = Mathf.Clamp01(fA);
            flash.color = new Color(1f, 0.9f, 0.7f, FlashAlpha * fA * fA);
        }

        // The energy texture is loaded once from the embedded PNG and kept across scenes.
        // Fade is a 16-texel ramp whose alpha rises with the square of x, used for the
        // short gradient behind the threshold line.
        static Texture2D energy, fade;

        /// <summary>
        /// Returns the cached texture, or reads the embedded resource and decodes it; null when the
        /// resource is absent or decoding fails, in which case Make falls back to a flat colour.
        /// </summary>
        static Texture2D Energy()
        {
            if (energy != null) return energy;
            using (var s = typeof(EnduranceBar).Assembly
                .GetManifestResourceStream("PassiveTree.fortitude.energy.png"))
            {
                if (s == null) return null;
                byte[] data = new byte[s.Length];
                // Loops because Stream.Read may return fewer bytes than asked; a zero return ends
                // the loop early.
                for (int got = 0; got < data.Length;)
                {
                    int n = s.Read(data, got, data.Length - got);
                    if (n <= 0) break;
                    got += n;
                }
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                    { name = "PT_FortitudeEnergy", wrapMode = TextureWrapMode.Clamp,
                      filterMode = FilterMode.Bilinear };
                // A failed decode destroys the new texture so no unused texture object is left
                // behind.
                if (!UiKit.LoadPng(tex, data, false)) { UnityEngine.Object.Destroy(tex); return null; }
                // Builds mipmaps and drops the CPU-side copy, so the texture cannot be read or
                // edited afterwards.
                tex.Apply(true, true);
                // Kept across scene loads so the cached field stays valid when the HUD is rebuilt.
                UnityEngine.Object.DontDestroyOnLoad(tex);
                return energy = tex;
            }
        }

        static Texture2D Fade()
        {
            if (fade != null) return fade;
            fade = new Texture2D(16, 1, TextureFormat.RGBA32, false)
                { name = "PT_FortitudeFade", wrapMode = TextureWrapMode.Clamp };
            // Alpha is (i / 15) squared: texel 0 is fully transparent, texel 8 about 0.28 and
            // texel 15 opaque.
            for (int i = 0; i < 16; i++)
                fade.SetPixel(i, 0, new Color(1f, 1f, 1f,
                    Mathf.Pow(i / 15f, 2f)));
            fade.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(fade);
            return fade;
        }

        /// <summary>
        /// Creates a UI object carrying the given component and parents it without keeping world
        /// position, so its layout comes from its anchors within the parent.
        /// </summary>
        static RectTransform Child(string name, Transform parent, System.Type kind)
        {
            var go = new GameObject(name, typeof(RectTransform), kind);
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Destroys any previous layer first, then adds children in draw order: plate, texture,
        /// flash, then edge, so the flash covers the texture and the edge sits on top.
        /// </summary>
        static void Make(RectTransform fill)
        {
            if (layer != null) UnityEngine.Object.Destroy(layer.gameObject);
            layer = (RectTransform)new GameObject("PT_EnduranceLayer", typeof(RectTransform)).transform;
            layer.SetParent(fill.parent, false);

            // the plate: a flat amber fill drawn first so the animated texture above it
            // never loses the base colour's hue.
            var plate = Child("Body", layer, typeof(Image));
            // Stretch anchors with zero offsets make the plate cover the whole layer whatever
            // width Draw gives it.
            plate.anchorMin = Vector2.zero; plate.anchorMax = Vector2.one;
            plate.offsetMax = plate.offsetMin = Vector2.zero;
            body = plate.GetComponent<Image>();
            body.raycastTarget = false;

            // the energy layer - a RawImage, so its uvRect can clip and scroll the texture
            art = Child("Energy", layer, typeof(RawImage));
            art.anchorMin = Vector2.zero; art.anchorMax = Vector2.one;
            art.offsetMax = art.offsetMin = Vector2.zero;
            texture = art.GetComponent<RawImage>();
            texture.raycastTarget = false;
            var energyTex = Energy();
            if (energyTex != null) texture.texture = energyTex;
            else texture.color = new Color(1f, 0.84f, 0.22f, 0.4f);

            flashRt = Child("Flash", layer, typeof(Image));
            flashRt.anchorMin = Vector2.zero; flashRt.anchorMax = Vector2.one;
            flashRt.offsetMax = flashRt.offsetMin = Vector2.zero;
            flash = flashRt.GetComponent<Image>();
            flash.raycastTarget = false;
            // Starts invisible; Draw sets its colour every frame from the flash timer.
            flash.color = Color.clear;

            // the threshold line + the gradient just behind it: sized to the layer's height
            // and slid to its width in Draw, so it marks where Endurance ends.
            edge = (RectTransform)new GameObject("Edge", typeof(RectTransform)).transform;
            edge.SetParent(layer, false);
            // Anchored at the layer's left middle with its pivot on the right, so setting
            // anchoredPosition.x to the band's width in Draw puts the edge's right side exactly at
            // the threshold.
            edge.anchorMax = edge.anchorMin = new Vector2(0f, 0.5f);
            edge.pivot = new Vector2(1f, 0.5f);

            var fadeRt = Child("Fade", edge, typeof(RawImage));
            fadeRt.anchorMin = new Vector2(1f, 0f); fadeRt.anchorMax = new Vector2(1f, 1f);
            fadeRt.pivot = new Vector2(1f, 0.5f);
            // The gradient runs 12 pixels to the left of the line, opaque next to it and fading
            // out away from it.
            fadeRt.offsetMin = new Vector2(-12f, 0f); fadeRt.offsetMax = new Vector2(0f, 0f);
            edgeFade = fadeRt.GetComponent<RawImage>();
            edgeFade.texture = Fade();  // ramps to 0 at its outer edge, not a hard-cut slab
            edgeFade.raycastTarget = false;

            var line = Child("Line", edge, typeof(Image));
            line.anchorMin = new Vector2(1f, 0f); line.anchorMax = new Vector2(1f, 1f);
            line.pivot = new Vector2(1f, 0.5f);
            // The line is one pixel wide and ends flush with the edge's right side.
            line.offsetMin = new Vector2(-1f, 0f); line.offsetMax = Vector2.zero;
            edgeLine = line.GetComponent<Image>();
            edgeLine.raycastTarget = false;
        }

        /// <summary>
        /// Postfix on Hud.Update; on any exception it reports through Guard and hides the band so a
        /// half-updated band does not stay on screen.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "Update")]
        static class Tick
        {
            static void Postfix(Hud __instance)
            {
                try
                {
                    EnduranceBar.Draw(__instance);
                }
                catch (Exception e)
                {
                    Guard.Report("endurance bar", e);
                    EnduranceBar.Hide();
                }
            }
        }
    }

    // Health, and armour if the target has any, written as numbers on every enemy bar:
    // the health number centred in the bar's Health object, the armour number at its
    // right edge, shifted apart when both would overlap.
    /// <summary>Enemy health numbers, drawn on the bar as TextMeshProUGUI.
    /// Rebuild-proof: we re-find by name under the Health object.</summary>
    public static class EnemyHealthText
    {
        // One text per enemy HUD object.
        static readonly Dictionary<GameObject, TMPro.TextMeshProUGUI> texts =
            new Dictionary<GameObject, TMPro.TextMeshProUGUI>();
        /// <summary>
        /// Counters reported only through Diag: numbers created and duplicate siblings destroyed by
        /// KeepOne.
        /// </summary>
        static int made, dropped;
        public static string Diag() =>
            $"health numbers: kept {texts.Count}, created {made}, extra copies removed {dropped}";

        // Remove any other health-number siblings next to the one we keep.
        static void KeepOne(TMPro.TextMeshProUGUI keep)
        {
            // Walks the parent's children from the end and destroys every other object named like
            // a health number, counting each in dropped.
            var parent = keep.transform.parent;
            if (parent == null) return;
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var c = parent.GetChild(i);
                if (c != keep.transform && c.name == "PT_HealthNumber")
                { UnityEngine.Object.Destroy(c.gameObject); dropped++; }
            }
        }

        /// <summary>
        /// Font size at scale 1; NumberSize multiplies it by the clamped setting.
        /// </summary>
        const float BaseSize = 13f;

        // Created on first need under the bar's Health object; an existing number there
        // is reused.
        static TMPro.TextMeshProUGUI Make(GameObject gui)
        {
            // Only a direct child named Health is searched; when it is absent, null tells the
            // caller to skip this bar.
            var go = gui.transform.Find("Health") as RectTransform;
            if (go == null) return null;
            // Keep the first number found and remove any extras.
            TMPro.TextMeshProUGUI keep = null;
            // Scans from the last child, so the kept text is the highest-indexed match that has a
            // text component; matches without one are destroyed too.
            for (int i = go.childCount - 1; i >= 0; i--)
            {
                Transform area = go.GetChild(i);
                if (area.name != "PT_HealthNumber") continue;
                var text = area.GetComponent<TMPro.TextMeshProUGUI>();
                if (keep == null && text != null) keep = text;
                else UnityEngine.Object.Destroy(area.gameObject);
            }
            // A reused number is moved to the end so it draws above the bar's other children.
            if (keep != null) { keep.transform.SetAsLastSibling(); return keep; }

            made++;
            var t = UiKit.Text(go, "PT_HealthNumber", "", BaseSize, Color.white, TMPro.TextAlignmentOptions.Center, true);
            t.raycastTarget = false;
            t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            t.overflowMode = TMPro.TextOverflowModes.Overflow;

            UiKit.TextOutline(t, 0.16f, new Color32(0, 0, 0, 230));
            // A dilated glyph for legibility against the bar.
            t.fontMaterial.SetFloat(TMPro.ShaderUtilities.ID_FaceDilate, 0.12f);
            var trect = t.rectTransform;
            trect.anchorMin = Vector2.zero; trect.anchorMax = Vector2.one; trect.pivot = new Vector2(0.5f, 0.5f);
            // The rect reaches 60 pixels past each side and 10 above and below the Health area, so
            // long text stays centred on the bar.
            trect.offsetMin = new Vector2(-60f, -10f); trect.offsetMax = new Vector2(60f, 10f);  // fills the area so centring holds at any length
            return t;
        }

        // Bar and number scales are clamped to 0.5 - 2.5.
        static float BarScale => Mathf.Clamp(Plugin.EnemyBarScale?.Value ?? 1f, 0.5f, 2.5f);

        /// <summary>
        /// Example: a setting of 3 clamps to 2.5, giving a size of 32.5; a missing setting gives
        /// 13.
        /// </summary>
        static float NumberSize => BaseSize * Mathf.Clamp(Plugin.EnemyNumberScale?.Value ?? 1f, 0.5f, 2.5f);

        static readonly Color ArmourYellow = new Color(1f, 0.84f, 0.22f);

        // The armour number, right-aligned in the same row as the health number.
        static TMPro.TextMeshProUGUI MakeArmour(TMPro.TextMeshProUGUI health)
        {
            // The armour text goes into the same Health object as the health text; duplicates
            // there are handled as in Make.
            var row = health.transform.parent as RectTransform;
            if (row == null) return null;
            TMPro.TextMeshProUGUI keep = null;
            for (int i = row.childCount - 1; i >= 0; i--)
            {
                Transform c = row.GetChild(i);
                if (c.name != "PT_ArmourNumber") continue;
                var text = c.GetComponent<TMPro.TextMeshProUGUI>();
                if (keep == null && text != null) keep = text;
                else UnityEngine.Object.Destroy(c.gameObject);
            }
            if (keep != null) return keep;
            var t = UiKit.Text(row, "PT_ArmourNumber", "", BaseSize, ArmourYellow,
                TMPro.TextAlignmentOptions.MidlineRight, true);
            t.raycastTarget = false;
            t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            t.overflowMode = TMPro.TextOverflowModes.Overflow;
            UiKit.TextOutline(t, 0.16f, new Color32(0, 0, 0, 230));
            // Same dilated glyph as the health number above.
            t.fontMaterial.SetFloat(TMPro.ShaderUtilities.ID_FaceDilate, 0.12f);
            var r = t.rectTransform;
            // Pinned to the row's right middle by its right edge, 80 by 20 pixels, inset 2 pixels
            // from the right.
            r.anchorMin = r.anchorMax = new Vector2(1f, 0.5f);
            r.pivot = new Vector2(1f, 0.5f);
            r.sizeDelta = new Vector2(80f, 20f);
            r.anchoredPosition = new Vector2(-2f, 0f);
            return t;
        }

        /// <summary>
        /// Current health is floored at 0; an empty string for max health of zero or less makes the
        /// caller hide the number.
        /// </summary>
        public static string HealthLine(Character c)
        {
            float max = c.GetMaxHealth(), cur = Mathf.Max(0f, c.GetHealth());
            return max <= 0f ? "" : ShortNumber.Of((double)cur) + "/" + ShortNumber.Of((double)max);
        }

        public static string ArmourLine(Character c)
        {
            // Armour below 0.5 yields an empty string, which hides the armour number.
            float armour = c.GetBodyArmor();
            return armour >= 0.5f ? ShortNumber.Of((double)armour) : "";
        }

        /// <summary>
        /// Lookups for the cached texts; null until UpdateHuds has created one for that HUD object.
        /// </summary>
        public static TMPro.TextMeshProUGUI HealthOn(GameObject gui)
        { return gui != null && texts.TryGetValue(gui, out var t) ? t : null; }

        public static TMPro.TextMeshProUGUI ArmourOn(GameObject gui)
        { return gui != null && armours.TryGetValue(gui, out var t) ? t : null; }

        static readonly Dictionary<GameObject, TMPro.TextMeshProUGUI> armours =
            new Dictionary<GameObject, TMPro.TextMeshProUGUI>();

        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
        static class UpdateHuds
        {
            /// <summary>
            /// Runs after every EnemyHud.UpdateHuds; the loops below rely on m_huds mapping each
            /// character to its HUD entry.
            /// </summary>
            static void Postfix(EnemyHud __instance)
            {
                try
                {
                    // Apply EnemyBarScale to every non-boss bar on each update.
                    float scale = EnemyHealthText.BarScale;
                    foreach (var kv in __instance.m_huds)
                    {
                        Character target = kv.Key;
                        GameObject gui = kv.Value?.m_gui;
                        // Bosses keep their own scale; the 0.001 tolerance avoids writing the
                        // scale again on every update.
                        if (target == null || gui == null || target.IsBoss()) continue;
                        Transform t = gui.transform;
                        if (Mathf.Abs(t.localScale.x - scale) > 0.001f)
                            t.localScale = new Vector3(scale, scale, 1f);
                    }
                    bool showHealth = Plugin.EnemyHealthNumbers?.Value ?? false;
                    bool showArmour = Plugin.EnemyArmourNumbers?.Value ?? false;
                    // With both options off, every cached text is hidden and the update ends, but
                    // the objects stay cached for when an option comes back on.
                    if (!showHealth && !showArmour)
                    {
                        foreach (var text in texts.Values)
                            if (text != null && text.gameObject.activeSelf) text.gameObject.SetActive(false);
                        foreach (var text in armours.Values)
                            if (text != null && text.gameObject.activeSelf) text.gameObject.SetActive(false);
                        return;
                    }
                    float size = EnemyHealthText.NumberSize;
                    foreach (var kv in __instance.m_huds)
                    {
                        Character c = kv.Key;
                        GameObject gui = kv.Value?.m_gui;
                        // Players never get numbers, although their bars are still scaled above.
                        if (c == null || gui == null || c.IsPlayer()) continue;
                        // Skip characters whose ZNetView is gone or no longer valid.
                        if (c.m_nview == null || !c.m_nview.IsValid()) continue;
                        // A missing entry or a destroyed text, which Unity reports as null, leads
                        // to a lookup or creation; a bar without a Health object is skipped.
                        if (!texts.TryGetValue(gui, out var t) || t == null)
                        { t = Make(gui); if (t == null) continue; texts[gui] = t; }
                        // Runs on every update, so a duplicate health number added beside the kept
                        // one is removed.
                        EnemyHealthText.KeepOne(t);
                        if (!armours.TryGetValue(gui, out var armourText) || armourText == null)
                        {
                            armourText = MakeArmour(t);
                            // Without an armour text, this bar's values are not updated on this
                            // pass.
                            if (armourText == null) continue;
                            armours[gui] = armourText;
                        }
                        string health = showHealth ? EnemyHealthText.HealthLine(c) : "";
                        string armour = showArmour ? EnemyHealthText.ArmourLine(c) : "";
                    // Text and size are only written when they differ, so TextMeshPro does not lay
                    // the text out again every update.
                    if (t.text != health) t.text = health;
                    if (armourText.text != armour) armourText.text = armour;
                    if (Mathf.Abs(t.fontSize - size) > 0.01f) t.fontSize = size;
                    if (Mathf.Abs(armourText.fontSize - size) > 0.01f) armourText.fontSize = size;
                    // Each number is shown only while it has text.
                    bool wantHealth = health.Length > 0;
                    bool wantArmour = armour.Length > 0;
                    if (t.gameObject.activeSelf != wantHealth)
                        t.gameObject.SetActive(wantHealth);
                    if (armourText.gameObject.activeSelf != wantArmour)
                        armourText.gameObject.SetActive(wantArmour);
                        // Moves the centred health text left just enough to clear the armour text;
                        // e.g. a row 100 wide gives half 50, health 60 wide gives left 30, armour
                        // 20 wide gives right 26, so shift is 50 - 26 - 30 = -6; a positive result
                        // clamps to 0.
                        float shift = 0f;
                        var parent = t.transform.parent as RectTransform;
                        if (parent != null && health.Length > 0 && armour.Length > 0)
                        {
                            float half = parent.rect.width * 0.5f;
                            float left = t.GetPreferredValues(health).x * 0.5f;
                            float gap = 2f, pad = 4f;
                            float right = armourText.GetPreferredValues(armour).x + gap + pad;
                            shift = Mathf.Min(0f, half - right - left);
                        }
                        var health_rt = t.rectTransform;
                        // The half-pixel tolerance keeps the position from being rewritten for
                        // tiny differences.
                        if (Mathf.Abs(health_rt.anchoredPosition.x - shift) > 0.5f)
                            health_rt.anchoredPosition = new Vector2(shift, health_rt.anchoredPosition.y);
                        var tt = t.transform;
                        // When either text is not among the row's last two children, health then
                        // armour are moved to the end so both draw above the bar.
                        if (tt.parent != null && Mathf.Min(tt.GetSiblingIndex(),
                            armourText.transform.GetSiblingIndex()) < tt.parent.childCount - 2)
                        {
                            tt.SetAsLastSibling();
                            armourText.transform.SetAsLastSibling();
                        }
                    }
                    // Drop entries whose HUD object has been destroyed, once the
                    // dictionaries have grown past 64 entries.
                    if (armours.Count > 64)
                    {
                        var deadA = new List<GameObject>();
                        foreach (var kv in armours) if (kv.Key == null) deadA.Add(kv.Key);
                        foreach (var gui in deadA) armours.Remove(gui);
                    }

                    if (texts.Count > 64)
                    {
                        var dead = new List<GameObject>();
                        foreach (var kv in texts) if (kv.Key == null) dead.Add(kv.Key);
                        foreach (var gui in dead) texts.Remove(gui);
                    }
                }
                catch (Exception e) { LogOnce.Say("[EnemyHealthText]", e.Message + "\n" + e.StackTrace, true); }
            }
        }
    }
}
