/*
 * Draws two HUD additions from Harmony postfixes that run after the game's Hud and EnemyHud
 * updates. EnduranceBar builds a layer of child images beside the health bar's fill when needed.
 * Each frame it copies the fill's anchors, position and scale, sizes the layer to the threshold's
 * share of the bar, animates an energy texture and fades a flash after health drops below the
 * threshold. A failed check or an exception hides the layer. EnemyHealthText rescales non-boss
 * enemy panels and keeps one number label per panel, in a dictionary keyed by the panel, showing
 * current and maximum health plus armour.
 */
using HarmonyLib;
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// An amber layer laid over the game's own health bar.
    ///
    /// The layer covers the part of the bar below the endurance threshold, is filled with an
    /// energy texture, ends in a bright edge line, and a brief amber flash marks a real health
    /// loss below the threshold. The game bar remains the anchor, range and resize authority.
    public static class EnduranceBar
    {
        /// <summary>
        /// Root of the overlay. Make rebuilds it whenever it is null or no longer shares a parent
        /// with the game's fill, so the references below always belong to the current layer.
        /// </summary>
        static RectTransform layer;
        static RectTransform art, edge, flashRt;
        static RawImage texture;
        static Image edgeLine, flash, body;
        static RawImage edgeFade;
        /// <summary>
        /// Health from the previous drawn frame. A value of -1 means no sample yet, so the first
        /// frame after Hide cannot start a flash.
        /// </summary>
        static float lastHealth = -1f;
        /// <summary>
        /// Starting far in the past makes the first pulse calculation clamp to zero, so no flash
        /// shows at startup.
        /// </summary>
        static float flashAt = -10f;

        /// <summary>
        /// Energy texture alpha while health is at or above the threshold; WorkingAlpha applies
        /// below it.
        /// </summary>
        const float IdleAlpha = 0.62f;
        const float WorkingAlpha = 0.88f;

        static readonly Color Amber = new Color(1f, 0.86f, 0.55f);
        /// <summary>
        /// Seconds the flash takes to fade from full to nothing.
        /// </summary>
        const float FlashTime = 0.48f;
        const float FlashAlpha = 0.2f;

        static Texture2D energy;
        static Texture2D fade;

        /// <summary>
        /// Resetting lastHealth makes the next visible frame take a fresh sample, instead of
        /// comparing against health from before the layer was hidden.
        /// </summary>
        static void Hide()
        {
            if (layer != null) layer.gameObject.SetActive(false);
            lastHealth = -1f;
        }

        /// <summary>
        /// All layout is copied from the game's bar on every call, so the layer follows the bar's
        /// moves and resizes without layout of its own.
        /// </summary>
        static void Draw(Hud hud)
        {
            var bar = hud != null ? hud.m_healthBarFast : null;
            var player = Player.m_localPlayer;
            var stats = Progress.Current?.Stats;
            // Any missing source, or a health bar root that is inactive in the hierarchy, hides
            // the layer so it never shows over a hidden bar.
            if (bar == null || bar.m_bar == null || player == null || stats == null
                || hud.m_healthBarRoot == null || !hud.m_healthBarRoot.gameObject.activeInHierarchy)
            {
                Hide();
                return;
            }

            float floor = Endurance.Threshold(stats);
            float maximum = player.GetMaxHealth();
            // With the SteadfastRuneThreshold stat and a positive energy shield maximum, the layer
            // stays hidden even though a threshold exists.
            bool steadfast = stats.Has(Stat.SteadfastRuneThreshold) && EnergyShield.Max > 0f;
            if (floor <= 0f || maximum <= 0f || steadfast)
            {
                Hide();
                return;
            }

            var fill = bar.m_bar;
            // Comparing parents catches the HUD being rebuilt. Make destroys the old layer before
            // it creates a new one.
            if (layer == null || layer.parent != fill.parent) Make(fill);

            layer.gameObject.SetActive(true);
            // Placing the layer right after the fill draws it above the fill but below the fill's
            // later siblings.
            int order = fill.GetSiblingIndex() + 1;
            if (layer.GetSiblingIndex() != order) layer.SetSiblingIndex(order);

            layer.anchorMin = fill.anchorMin;
            layer.anchorMax = fill.anchorMax;
            layer.pivot = fill.pivot;
            layer.anchoredPosition = fill.anchoredPosition;
            layer.localRotation = fill.localRotation;
            layer.localScale = fill.localScale;

            // The private m_width field is read through Harmony's Traverse. It is the bar's full
            // width, not the current fill width.
            float width = Traverse.Create(bar).Field<float>("m_width").Value;
            // Example: width 200, floor 30 and maximum 120 give 200 * 0.25 = 50 units. A threshold
            // above the maximum clamps to the full width.
            float covered = width * Mathf.Clamp01(floor / maximum);
            float height = fill.rect.height;
            layer.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, covered);
            layer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

            // The texture's horizontal UV share is cropped to match the covered part rather than
            // stretched. Max(1, width) avoids dividing by zero when the width is 0.
            float visible = Mathf.Clamp01(covered / Mathf.Max(1f, width));
            bool reduced = Plugin.ReducedMotion != null && Plugin.ReducedMotion.Value;
            float time = Time.time;
            // Below the threshold the layer switches to the stronger alphas.
            bool working = player.GetHealth() < floor;
            float power = working ? WorkingAlpha : IdleAlpha;

            if (!reduced)
            {
                // Drift of about 1.5 units, in UV terms; for example, width 300 gives 0.005. The
                // vertical offset drifts about one unit of height, and the two sine frequencies
                // differ so the motions do not line up.
                float travel = 1.5f / Mathf.Max(1f, width);
                texture.uvRect = new Rect(
                    Mathf.Sin(time * 0.5f) * travel,
                    Mathf.Sin(time * 0.37f + 1.3f) * (1f / Mathf.Max(1f, height)),
                    visible,
                    1f);
                // Brightness breathes by up to 6 percent, so 0.88 peaks near 0.93. Clamp01 below
                // keeps the result in range.
                power *= 1f + 0.06f * Mathf.Sin(time * 0.62f);
            }
            else texture.uvRect = new Rect(0f, 0f, visible, 1f);

            // Without the embedded texture, a flat amber tint is drawn instead, matching the
            // colour Make set.
            texture.color = texture.texture != null
                ? new Color(1f, 1f, 1f, Mathf.Clamp01(power))
                : new Color(1f, 0.84f, 0.22f, 0.4f);
            // Weaker wash under the energy texture: about 0.88 * 0.42 ≈ 0.37 when working and 0.62
            // * 0.3 ≈ 0.19 when idle, before the breathing.
            body.color = new Color(0.86f, 0.62f, 0.22f, Mathf.Clamp01(power * (working ? 0.42f : 0.3f)));

            // The edge is anchored at the layer's left middle with its pivot on its right, so x =
            // covered puts its right side on the layer's right end.
            edge.anchoredPosition = new Vector2(covered, 0f);
            edge.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            float edgePower = working ? 0.95f : 0.75f;
            edgeLine.color = new Color(Amber.r, Amber.g, Amber.b, edgePower);
            edgeFade.color = new Color(Amber.r, Amber.g, Amber.b, edgePower * 0.45f);

            float health = player.GetHealth();
            // A flash needs a previous sample, a drop larger than 0.01 to ignore float noise, and
            // the new health below the threshold. Healing, or damage above the threshold, only
            // updates the sample.
            if (lastHealth >= 0f && health < lastHealth - 0.01f && health < floor)
                flashAt = time;
            lastHealth = health;

            // Pulse falls from 1 at the flash to 0 after FlashTime. Squaring makes it fade fast:
            // at 0.24 s, 0.5² = 0.25, giving alpha 0.05.
            float pulse = Mathf.Clamp01(1f - (time - flashAt) / FlashTime);
            flash.color = new Color(1f, 0.9f, 0.7f, FlashAlpha * pulse * pulse);
        }

        /// <summary>
        /// Loads the embedded PNG once and caches it. It returns null if the resource is missing or
        /// decoding fails, and since nothing is cached in that case, a later call reads it again.
        /// </summary>
        static Texture2D Energy()
        {
            if (energy != null) return energy;
            using (Stream stream = typeof(EnduranceBar).Assembly.GetManifestResourceStream(
                "PassiveTree.fortitude.energy.png"))
            {
                if (stream == null) return null;
                byte[] data = new byte[stream.Length];
                int read = 0;
                // Stream.Read may return fewer bytes than requested, so the loop continues until
                // the buffer is full or the stream ends.
                while (read < data.Length)
                {
                    int chunk = stream.Read(data, read, data.Length - read);
                    if (chunk <= 0) break;
                    read += chunk;
                }
                var generated = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                {
                    name = "PT_FortitudeEnergy",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                if (!UiKit.LoadPng(generated, data, false)) { UnityEngine.Object.Destroy(generated); return null; }
                // makeNoLongerReadable frees the CPU copy, so the pixels can no longer be read or
                // changed from script.
                generated.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                // Keeps the cached texture alive across scene loads so the static reference stays
                // valid.
                UnityEngine.Object.DontDestroyOnLoad(generated);
                return energy = generated;
            }
        }

        /// <summary>
        /// Builds, once, a 16x1 white gradient from transparent to opaque; the glow's RawImage
        /// tints it amber in Draw.
        /// </summary>
        static Texture2D Fade()
        {
            if (fade != null) return fade;
            fade = new Texture2D(16, 1, TextureFormat.RGBA32, false)
            {
                name = "PT_FortitudeFade",
                wrapMode = TextureWrapMode.Clamp
            };
            for (int x = 0; x < 16; x++)
            {
                // t runs from 0 to 1, and squaring it weights opacity toward the right end at the
                // line: pixel 7 gives t ≈ 0.467 and alpha ≈ 0.22, while pixel 15 gives 1.
                float t = x / 15f;
                fade.SetPixel(x, 0, new Color(1f, 1f, 1f, Mathf.Pow(t, 2f)));
            }
            fade.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(fade);
            return fade;
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the new child's local values instead of
        /// preserving its world placement.
        /// </summary>
        static RectTransform Child(string name, Transform parent, Type kind)
        {
            var gameObject = new GameObject(name, typeof(RectTransform), kind);
            var rt = (RectTransform)gameObject.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Child order sets the draw order: body, energy, flash, then the edge on top. Draw assumes
        /// that every field assigned here is set.
        /// </summary>
        static void Make(RectTransform fill)
        {
            if (layer != null) UnityEngine.Object.Destroy(layer.gameObject);
            layer = (RectTransform)new GameObject("PT_EnduranceLayer",
                typeof(RectTransform)).transform;
            layer.SetParent(fill.parent, false);

            var back = Child("Body", layer, typeof(Image));
            // Body, energy and flash all stretch to fill the whole layer.
            back.anchorMin = Vector2.zero; back.anchorMax = Vector2.one;
            back.offsetMin = back.offsetMax = Vector2.zero;
            body = back.GetComponent<Image>();
            body.raycastTarget = false;

            art = Child("Energy", layer, typeof(RawImage));
            art.anchorMin = Vector2.zero; art.anchorMax = Vector2.one;
            art.offsetMin = art.offsetMax = Vector2.zero;
            texture = art.GetComponent<RawImage>();
            texture.raycastTarget = false;

            var generated = Energy();
            if (generated != null) texture.texture = generated;
            else texture.color = new Color(1f, 0.84f, 0.22f, 0.4f);

            flashRt = Child("Flash", layer, typeof(Image));
            flashRt.anchorMin = Vector2.zero; flashRt.anchorMax = Vector2.one;
            flashRt.offsetMin = flashRt.offsetMax = Vector2.zero;
            flash = flashRt.GetComponent<Image>();
            flash.raycastTarget = false;
            flash.color = Color.clear;

            // The edge carries no graphic of its own; it only positions the glow and the line.
            edge = (RectTransform)new GameObject("Edge", typeof(RectTransform)).transform;
            edge.SetParent(layer, false);
            edge.anchorMin = edge.anchorMax = new Vector2(0f, 0.5f);
            edge.pivot = new Vector2(1f, 0.5f);

            var glowRt = Child("Fade", edge, typeof(RawImage));
            glowRt.anchorMin = new Vector2(1f, 0f);
            glowRt.anchorMax = new Vector2(1f, 1f);
            glowRt.pivot = new Vector2(1f, 0.5f);
            // The glow spans the 12 units left of the edge's right side. The 1-unit line at the
            // same spot is created after it and so draws on top.
            glowRt.offsetMin = new Vector2(-12f, 0f);
            glowRt.offsetMax = new Vector2(0f, 0f);
            edgeFade = glowRt.GetComponent<RawImage>();
            edgeFade.texture = Fade();
            edgeFade.raycastTarget = false;

            var lineRt = Child("Line", edge, typeof(Image));
            lineRt.anchorMin = new Vector2(1f, 0f);
            lineRt.anchorMax = new Vector2(1f, 1f);
            lineRt.pivot = new Vector2(1f, 0.5f);
            lineRt.offsetMin = new Vector2(-1f, 0f);
            lineRt.offsetMax = Vector2.zero;
            edgeLine = lineRt.GetComponent<Image>();
            edgeLine.raycastTarget = false;
        }

        /// After the game updates its HUD, redraw the layer over the health bar.
        [HarmonyPatch(typeof(Hud), "Update")]
        static class Tick
        {
            /// <summary>
            /// A failing frame is reported and the layer hidden, so the exception does not escape
            /// the game's Update or leave a stale overlay.
            /// </summary>
            static void Postfix(Hud __instance)
            {
                try { Draw(__instance); }
                catch (Exception e)
                {
                    Guard.Report("полоса выносливости", e);
                    Hide();
                }
            }
        }
    }

    /// A plain readable number on every enemy bar.
    ///
    /// The bar shows how full an enemy is, not how much is left. A player sizing
    /// up a boss wants the number - and against mods that change enemy health by
    /// percentages the bar alone would hide a real difference between characters.
    ///
    /// The number is attached to the EnemyHud bar panel. A text is made when one
    /// is missing, and extra copies on the same panel are removed.
    public static class EnemyHealthText
    {
        /// Font size of the number before the user's scale is applied.
        const float BaseSize = 13f;

        /// <summary>
        /// Counters reported by Diag: labels created and extra copies destroyed.
        /// </summary>
        static int made, dropped;

        public static string Diag()
        {
            return string.Format(
                "health numbers: kept {0}, created {1}, extra copies removed {2}",
                texts.Count, made, dropped);
        }

        /// More than one text may wear this name on a panel; only the kept one stays.
        static void KeepOne(TextMeshProUGUI keep)
        {
            var panel = keep.transform.parent;
            if (panel == null) return;
            // Every sibling named PT_HealthNumber other than the kept one is destroyed and
            // counted; children with other names are left alone.
            for (int i = panel.childCount - 1; i >= 0; i--)
            {
                var child = panel.GetChild(i);
                if (child == keep.transform || child.name != "PT_HealthNumber") continue;
                UnityEngine.Object.Destroy(child.gameObject);
                dropped++;
            }
        }

        /// <summary>
        /// Maps each enemy panel to its label. Destroyed panels compare equal to null under Unity's
        /// operator, which the pruning step relies on.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<GameObject, TextMeshProUGUI>
            texts = new System.Collections.Generic.Dictionary<GameObject, TextMeshProUGUI>();

        /// Finds the number on the panel's health part and adopts it, or makes a new one.
        static TextMeshProUGUI Make(GameObject gui)
        {
            // Only the child named Health is searched. A panel without it gets no label, and Make
            // is tried again on the next refresh.
            var panel = gui.transform.Find("Health") as RectTransform;
            if (panel == null) return null;

            // Keep the first live text found and remove every other copy, so no
            // panel is left with more than one number.
            TextMeshProUGUI adopted = null;
            for (int i = panel.childCount - 1; i >= 0; i--)
            {
                var child = panel.GetChild(i);
                if (child.name != "PT_HealthNumber") continue;
                var found = child.GetComponent<TextMeshProUGUI>();
                // A PT_HealthNumber child with no TextMeshProUGUI is destroyed as well.
                if (adopted == null && found != null) adopted = found;
                else UnityEngine.Object.Destroy(child.gameObject);
            }
            if (adopted != null)
            {
                // Making it the last sibling draws the number above the bar's other parts.
                adopted.transform.SetAsLastSibling();
                return adopted;
            }

            made++;
            var text = UiKit.Text(panel, "PT_HealthNumber", "", BaseSize, Color.white,
                TextAlignmentOptions.Center, true);
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            UiKit.TextOutline(text, 0.16f, new Color32(0, 0, 0, 230));
            text.fontMaterial.SetFloat(ShaderUtilities.ID_FaceDilate, 0.12f);

            var rt = text.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Taller than the panel, so it still reads when the bar is scaled down
            // for small enemies.
            rt.offsetMin = new Vector2(-60f, -10f);
            rt.offsetMax = new Vector2(60f, 10f);
            return text;
        }

        /// Scale of enemy bars from the settings.
        static float BarScale
        {
            // A missing setting counts as 1, and the value is clamped to 0.5 through 2.5.
            get { return Mathf.Clamp(Plugin.EnemyBarScale?.Value ?? 1f, 0.5f, 2.5f); }
        }

        static float NumberSize
        {
            get { return BaseSize * Mathf.Clamp(Plugin.EnemyNumberScale?.Value ?? 1f, 0.5f, 2.5f); }
        }

        /// <summary>
        /// Example: 250000 becomes "250k". 1234.2 rounds up to 1235 and prints as "1,235", using
        /// the current culture's group separator.
        /// </summary>
        static string Num(float v)
        {
            return v >= 100000f ? (v / 1000f).ToString("0") + "k"
                                : Mathf.CeilToInt(v).ToString("N0");
        }

        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        static class UpdateHuds
        {
            static void Postfix(EnemyHud __instance)
            {
                try
                {
                    float scale = BarScale;
                    // Bosses keep the game's own bar size.
                    foreach (var kv in __instance.m_huds)
                    {
                        var owner = kv.Key; var panel = kv.Value?.m_gui;
                        // Boss panels and entries with no owner or panel keep their current scale.
                        if (owner == null || panel == null || owner.IsBoss()) continue;
                        var rt = panel.transform;
                        // Writing only on a real change avoids dirtying the layout on every
                        // refresh.
                        if (Mathf.Abs(rt.localScale.x - scale) > 0.001f)
                            rt.localScale = new Vector3(scale, scale, 1f);
                    }

                    // Scaling above still runs when numbers are off. Labels are then hidden but
                    // kept, so turning numbers back on reuses them.
                    if (!(Plugin.EnemyHealthNumbers?.Value ?? false))
                    {
                        foreach (var t in texts.Values)
                            if (t != null && t.gameObject.activeSelf) t.gameObject.SetActive(false);
                        return;
                    }

                    foreach (var kv in __instance.m_huds)
                    {
                        var owner = kv.Key;
                        var panel = kv.Value?.m_gui;
                        if (owner == null || panel == null) continue;
                        // Players, and enemies whose network view is missing or invalid, get no
                        // label update here.
                        if (owner.IsPlayer() || owner.m_nview == null || !owner.m_nview.IsValid())
                            continue;

                        // A destroyed label compares equal to null, so its panel gets a new one.
                        if (!texts.TryGetValue(panel, out var text) || text == null)
                        {
                            text = Make(panel);
                            if (text == null) continue;
                            texts[panel] = text;
                        }
                        // Runs on every refresh, removing any copies added to the panel after the
                        // label was adopted.
                        KeepOne(text);

                        float max = owner.GetMaxHealth();
                        float cur = Mathf.Max(0f, owner.GetHealth());
                        // Negative health shows as 0. A maximum of 0 or less clears the label and
                        // skips the armour.
                        string value = max > 0f ? Num(cur) + " / " + Num(max) : "";
                        // Armour is shown on the bar as well, so it can be read without hovering.
                        float arm = owner.GetBodyArmor();
                        // Armour below 0.5 is left out; the format string comes from localisation,
                        // with an English fallback.
                        if (value.Length > 0 && arm >= 0.5f)
                            value += "  " + string.Format(L.Id("ui.enemy.armour", "armour {0}"),
                                Num(arm));
                        if (text.text != value) text.text = value;

                        float size = NumberSize;
                        if (Mathf.Abs(text.fontSize - size) > 0.01f) text.fontSize = size;

                        // SetActive(true) while already visible still makes Unity run OnEnable and
                        // a forced rebuild on every label, every refresh; only act on a real change.
                        if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);
                        var rt = text.transform;
                        // Moves the label back to the top if anything was added after it.
                        if (rt.parent != null && rt.GetSiblingIndex() != rt.parent.childCount - 1)
                            rt.SetAsLastSibling();
                    }

                    // Pruning waits until there are more than 64 entries. Dead keys are collected
                    // first, because a dictionary cannot be changed while it is being enumerated.
                    if (texts.Count > 64)
                    {
                        var dead = new System.Collections.Generic.List<GameObject>();
                        foreach (var kv in texts) if (kv.Key == null) dead.Add(kv.Key);
                        foreach (var d in dead) texts.Remove(d);
                    }
                }
                catch (Exception e) { LogOnce.Say("[EnemyHealthText]", e.Message + "\n" + e.StackTrace, true); }
            }
        }
    }
}
