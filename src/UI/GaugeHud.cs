/*
 * Draws up to seven round status gauges above the HP bar of each non-local creature by patching
 * EnemyHud.UpdateHuds with a postfix. Each frame the postfix looks up or lazily builds a Row keyed
 * by the HUD's GUI object. For every slot it reads a value and an optional mark, and toggles the
 * back ring, fill disc, reserve ring and halo. It then centres the visible slots above the highest
 * of the name, alert and aware elements. GaugeMarks collects provider mark layers and builds the
 * halo sprite, while the two trailing tables map icon names to aliases and glow centres.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // Круглые индикаторы состояний над полоской HP существ: до семи слотов в ряд,
    // видимые слоты встают по центру над именем (и над значками тревоги/внимания).
    public static class GaugeHud
    {
        /// <summary>
        /// Per-HUD set of slot images, indexed by slot number 0..6; Back holds the slot's own ring
        /// Image, so its gameObject is the slot that gets shown, hidden and positioned.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Root;
            public Image[] Back = new Image[7];
            public Image[] Fill = new Image[7];
            public Image[] Halo = new Image[7];   // мягкое свечение поверх индикатора
            public Image[] Reserve = new Image[7];  // кольцо запаса вокруг индикатора
        }

        /// <summary>
        /// Keyed by the HUD GUI object, so a rebuilt HUD gets a fresh row; entries for destroyed
        /// GUIs linger until the pruning step in the postfix runs.
        /// </summary>
        private static readonly Dictionary<GameObject, Row> rows = new Dictionary<GameObject, Row>();
        /// <summary>
        /// Built once on first use by Warm or Make and shared by every row; disc is the solid fill,
        /// ring the hollow outline.
        /// </summary>
        private static Sprite disc, ring;
        /// <summary>
        /// One colour per slot index, used for the back ring, fill, reserve ring and halo of that
        /// slot.
        /// </summary>
        private static readonly Color[] tint = {
            new Color(1f, 0.55f, 0.15f), new Color(0.45f, 0.85f, 0.25f), new Color(0.8f, 0.12f, 0.12f),
            new Color(0.55f, 0.85f, 1f), new Color(1f, 0.92f, 0.35f), new Color(0.62f, 0.72f, 0.45f),
            new Color(0.78f, 0.82f, 0.9f) };
        /// <summary>
        /// Slots 0..4 are the AilmentGauges kinds, slot 5 is corrosion and slot 6 is impale, so the
        /// two constants must stay consistent with Value and with the seven-entry arrays and tint
        /// table.
        /// </summary>
        private const int Kinds = 5, Slots = 7;
        /// <summary>
        /// Size is a slot's side in pixels and Gap the spacing between slots; one slot step is 20
        /// px before row scaling.
        /// </summary>
        private const float Size = 16f, Gap = 4f;

        /// <summary>
        /// Returns the slot's fill in roughly 0..1; for ailment slots a running ailment forces 1,
        /// so a ticking poison whose shown gauge is 0.3 still draws a full disc.
        /// </summary>
        private static float Value(Character c, int k)
        {
            if (k < Kinds) return Mathf.Max(AilmentGauges.Shown(c, (AilmentGauges.Kind)k),
                    Running(c, (AilmentGauges.Kind)k) ? 1f : 0f);
            if (k == Kinds) return Corrosion.On(c);
            return Impale.Share(c);
        }

        // Идёт ли сейчас тик состояния: шок - по текущему заряду, остальные - по флагу зеркала.
        private static bool Running(Character c, AilmentGauges.Kind k)
        {
            if (k == AilmentGauges.Kind.Shock) return ShockAilment.Current(c) > 0f;
            // The mirror is queried with bit 1 for Poison, 2 for Ignite, 4 for Bleed, and 8 for
            // any other kind that is not Shock.
            return AilmentMirror.Has(c, k == AilmentGauges.Kind.Poison ? 1
                : k == AilmentGauges.Kind.Ignite ? 2 : k == AilmentGauges.Kind.Bleed ? 4 : 8);
        }

        /// <summary>
        /// Builds a 64×64 white circle whose alpha holds the shape, so Image colour alone tints it.
        /// </summary>
        private static Sprite Circle(bool hollow)
        {
            const int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[size * size];
            // Radius 31 px, leaving a one-pixel margin inside the 64 px texture.
            float r = size * 0.5f - 1f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Distance of the pixel from the exact texture centre at 31.5, 31.5.
                    float d = Mathf.Sqrt((x - (size - 1) * 0.5f) * (x - (size - 1) * 0.5f) + (y - (size - 1) * 0.5f) * (y - (size - 1) * 0.5f));
                    // Anti-aliased edge: alpha is 1 well inside, 0 outside, and ramps across one
                    // pixel; a pixel at distance 31 gets 0.5.
                    float a = Mathf.Clamp01(r - d + 0.5f);
                    // For the hollow ring a second ramp cuts out everything closer than r−5,
                    // leaving a band about five pixels wide.
                    if (hollow) a *= Mathf.Clamp01(d - (r - 5f) + 0.5f);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply();
            // 100 pixels per unit with a centred pivot; the UI Images resize the sprite to their
            // rect anyway.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>Builds the shared disc, ring and halo sprites before the first HUD needs them.</summary>
        public static void Warm()
        {
            // Same lazy build as in Make, so calling Warm early only moves the texture work ahead
            // of the first HUD frame.
            if (disc == null) { disc = Circle(false); ring = Circle(true); }
            // Reading the property forces the halo sprite to be built and cached.
            _ = GaugeMarks.SoftDot;
        }

        /// <summary>
        /// Creates the row under the HUD GUI with all seven slots built but inactive; the postfix
        /// decides visibility per frame.
        /// </summary>
        private static Row Make(GameObject gui)
        {
            // Guard repeated here so Make works even if Warm was never called.
            if (disc == null) { disc = Circle(false); ring = Circle(true); }
            GameObject rowGo = new GameObject("PT_Gauges", typeof(RectTransform));
            RectTransform root = (RectTransform)rowGo.transform;
            root.SetParent(gui.transform, false);
            // Room for seven slots at 20 px each: 140 × 16 px before scaling.
            root.sizeDelta = new Vector2(Slots * (Size + Gap), Size);
            Row row = new Row { Root = root };
            for (int k = 0; k < Slots; k++)
            {
                GameObject slot = new GameObject("g" + k, typeof(RectTransform));
                RectTransform sr = (RectTransform)slot.transform;
                sr.SetParent(root, false);
                sr.sizeDelta = new Vector2(Size, Size);

                // Свечение: мягкое пятно цвета слота, прозрачность задаёт пульс метки.
                GameObject halo = new GameObject("halo", typeof(RectTransform));
                RectTransform hr = (RectTransform)halo.transform;
                hr.SetParent(sr, false);
                // The halo is 1.9 times the slot size, so it spreads past the ring.
                hr.sizeDelta = new Vector2(Size * 1.9f, Size * 1.9f);
                Image hi = halo.AddComponent<Image>();
                hi.sprite = GaugeMarks.SoftDot;
                // Halo starts fully transparent; its alpha is later set each frame from
                // GaugeMarks.Pulse.
                hi.color = new Color(tint[k].r, tint[k].g, tint[k].b, 0f);
                hi.raycastTarget = false;
                hi.enabled = false;

                // Запас: кольцо вокруг индикатора, заполняется по кругу от верха.
                GameObject res = new GameObject("reserve", typeof(RectTransform));
                RectTransform rr = (RectTransform)res.transform;
                rr.SetParent(sr, false);
                // The reserve ring is 1.3 times the slot size, so it sits just outside the back
                // ring.
                rr.sizeDelta = new Vector2(Size * 1.3f, Size * 1.3f);
                Image ri = res.AddComponent<Image>();
                ri.sprite = ring;
                ri.color = Color.Lerp(tint[k], Color.white, 0.55f);
                ri.raycastTarget = false;
                ri.enabled = false;
                ri.type = Image.Type.Filled;
                ri.fillMethod = Image.FillMethod.Radial360;
                ri.fillOrigin = (int)Image.Origin360.Top;
                ri.fillClockwise = true;
                row.Halo[k] = hi;
                row.Reserve[k] = ri;

                // Halo and reserve were added as children before the fill, so in sibling order
                // they draw after the slot's own back ring but before the fill disc.
                Image back = slot.AddComponent<Image>();
                back.sprite = ring;
                back.color = new Color(tint[k].r, tint[k].g, tint[k].b, 0.35f);
                back.raycastTarget = false;
                GameObject fill = new GameObject("fill", typeof(RectTransform));
                RectTransform fr = (RectTransform)fill.transform;
                fr.SetParent(sr, false);
                fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
                // The fill disc is inset two pixels on each side inside the back ring.
                fr.offsetMin = new Vector2(2f, 2f); fr.offsetMax = new Vector2(-2f, -2f);
                Image f = fill.AddComponent<Image>();
                f.sprite = disc;
                f.color = tint[k];
                f.raycastTarget = false;
                f.type = Image.Type.Filled;
                f.fillMethod = Image.FillMethod.Radial360;
                f.fillOrigin = (int)Image.Origin360.Top;
                f.fillClockwise = true;
                row.Back[k] = back;
                row.Fill[k] = f;
                // The slot is disabled while its halo and reserve images stay enabled=false, so
                // nothing in the row shows until the postfix turns it on.
                slot.SetActive(false);
            }
            return row;
        }

        // Верхняя кромка имени и активных значков тревоги и внимания.
        private static float Top(EnemyHud.HudData hud)
        {
            float top = 0f;
            if (hud.m_name != null)
                // Кромка считается от нижнего края блока имени плюс половина реальной высоты текста.
                { var rt = hud.m_name.rectTransform;
                  // Centre of the name rect in anchored space plus half the text's preferred
                  // height; for example, y 10, pivot 0.5 and preferred height 20 give a top of 20.
                  top = rt.anchoredPosition.y + (0.5f - rt.pivot.y) * rt.rect.height
                      + hud.m_name.preferredHeight * 0.5f; }
            // Alert and aware icons count only while active, and raise the top to their rect's
            // upper edge if it is higher.
            if (hud.m_alerted != null && hud.m_alerted.gameObject.activeSelf)
                top = Mathf.Max(top, hud.m_alerted.anchoredPosition.y + (1f - hud.m_alerted.pivot.y) * hud.m_alerted.rect.height);
            if (hud.m_aware != null && hud.m_aware.gameObject.activeSelf)
                top = Mathf.Max(top, hud.m_aware.anchoredPosition.y + (1f - hud.m_aware.pivot.y) * hud.m_aware.rect.height);
            return top;
        }

        /// <summary>
        /// Runs after the game's own HUD update, so the name and icon positions read by Top are
        /// already current for this frame.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
        private static class UpdateHuds
        {
            private static void Postfix(EnemyHud __instance)
            {
                try
                {
                    foreach (KeyValuePair<Character, EnemyHud.HudData> kv in __instance.m_huds)
                    {
                        Character c = kv.Key;
                        GameObject gui = kv.Value?.m_gui;
                        // The local player never gets a row, and HUD entries whose character or
                        // GUI is gone are skipped.
                        if (c == null || gui == null || c == Player.m_localPlayer) continue;
                        if (AilmentHudBridge.Draw(kv.Value, c))
                        {
                            // Состояния рисует мост - свой ряд прячем.
                            if (rows.TryGetValue(gui, out Row mine) && mine.Root != null)
                                mine.Root.gameObject.SetActive(false);
                            continue;
                        }
                        if (!AilmentHudBridge.StatusEnabled)
                        {
                            if (rows.TryGetValue(gui, out Row hidden) && hidden.Root != null)
                                hidden.Root.gameObject.SetActive(false);
                            continue;
                        }
                        // A row is rebuilt when its Root was destroyed together with parts of the
                        // GUI, replacing the old dictionary entry.
                        if (!rows.TryGetValue(gui, out Row row) || row.Root == null) rows[gui] = row = Make(gui);
                        if (!row.Root.gameObject.activeSelf) row.Root.gameObject.SetActive(true);

                        // Масштаб ряда зажат в [0.5;3].
                        float scale = Mathf.Clamp(AilmentHudBridge.StatusScale, 0.5f, 3f);
                        row.Root.localScale = Vector3.one * scale;
                        // Top + gap + half of the scaled row height places the row's centre so its
                        // bottom edge clears the top; at scale 2 with top 20 that gives 20 + 4 +
                        // 16 = 40.
                        row.Root.anchoredPosition = new Vector2(0f, Top(kv.Value) + Gap + Size * scale * 0.5f);
                        // Видимые слоты сначала считаются целиком, затем встают по центру относительно якоря.
                        int shown = 0;
                        for (int k = 0; k < Slots; k++)
                        {
                            float v = Value(c, k);
                            // Метки спрашиваются только для первых слотов и только если есть провайдеры.
                            GaugeMark mark = (k < Kinds && GaugeMarks.Providers.Count > 0)
                                ? GaugeMarks.Of(c, (AilmentGauges.Kind)k) : default(GaugeMark);
                            // A slot shows when its value exceeds 0.01 or a mark reserves it.
                            bool on = v > 0.01f || mark.Reserve > 0.001f;   // метка держит слот и без тика
                            // Despite its name, haloOn gates the reserve ring and glowOn gates the
                            // halo.
                            bool haloOn = mark.Reserve > 0.001f, glowOn = mark.Glow > 0.001f;
                            if (row.Reserve[k].enabled != haloOn) row.Reserve[k].enabled = haloOn;
                            if (haloOn) row.Reserve[k].fillAmount = mark.Reserve;
                            if (row.Halo[k].enabled != glowOn) row.Halo[k].enabled = glowOn;
                            if (glowOn) { Color gc = row.Halo[k].color; gc.a = GaugeMarks.Pulse(mark.Glow);
                                row.Halo[k].color = gc; }
                            GameObject go = row.Back[k].gameObject;
                            if (go.activeSelf != on) go.SetActive(on);
                            if (!on) continue;
                            row.Fill[k].fillAmount = Mathf.Clamp01(v);
                            ((RectTransform)go.transform).anchoredPosition = new Vector2(shown * (Size + Gap), 0f);
                            shown++;
                        }
                        // Total width of the shown slots; three shown slots give 3·16 + 2·4 = 56.
                        float span = shown * Size + Mathf.Max(0, shown - 1) * Gap;
                        int rank = 0;
                        for (int k = 0; k < Slots; k++)
                        {
                            RectTransform gr = (RectTransform)row.Back[k].transform;
                            if (!gr.gameObject.activeSelf) continue;
                            // Each visible slot is centred around x = 0 in rank order; with span
                            // 56 the three slots land at −20, 0 and 20. activeSelf here reflects
                            // the states just set in the loop above.
                            gr.anchoredPosition = new Vector2(-span * 0.5f + Size * 0.5f + rank * (Size + Gap), 0f);
                            rank++;
                        }
                    }
                    AilmentHudBridge.Sweep(__instance);
                    // Pruning runs only after more than 64 rows exist; keys whose GameObject was
                    // destroyed compare equal to null under Unity's equality and are dropped.
                    if (rows.Count > 64)   // убираем записи уничтоженных HUD
                    {
                        List<GameObject> stale = new List<GameObject>();
                        // Stale keys are collected first because a Dictionary cannot be changed
                        // while it is being enumerated.
                        foreach (KeyValuePair<GameObject, Row> kv in rows) if (kv.Key == null) stale.Add(kv.Key);
                        foreach (GameObject k in stale) rows.Remove(k);
                    }
                }
                catch (System.Exception e) { Plugin.Log?.LogWarning("[GaugeHud] " + e.Message); }
            }
        }
    }

    // Слои меток поверх индикаторов: провайдеры возвращают запас и свечение по цели и виду состояния.
    public static class GaugeMarks
    {
        private static Sprite soft;

        // NaN и бесконечность от провайдера превращаются в 0, иначе - зажим в [0;1].
        private static float Unit(float x) { return float.IsNaN(x) || float.IsInfinity(x) ? 0f : Mathf.Clamp01(x); }

        // Слои сводятся максимумом; исключение провайдера пропускается. Пустой список - пустая метка.
        public static GaugeMark Of(Character c, AilmentGauges.Kind kind)
        {
            GaugeMark acc = new GaugeMark();
            if (c == null || Providers.Count == 0) return acc;
            foreach (System.Func<Character, AilmentGauges.Kind, GaugeMark> p in Providers)
            {
                GaugeMark m;
                // A throwing provider is skipped, so it adds nothing to either layer for this
                // call.
                try { m = p(c, kind); } catch (System.Exception) { continue; }
                acc.Reserve = Mathf.Max(acc.Reserve, Unit(m.Reserve));
                acc.Glow = Mathf.Max(acc.Glow, Unit(m.Glow));
            }
            return acc;
        }

        // Пульс свечения: 0.45 ± 0.3 по синусу времени, умноженный на силу свечения.
        public static float Pulse(float glow)
        {
            // Alpha swings between 0.15 and 0.75 about 0.9 times a second, scaled by the glow; a
            // NaN glow passes the first test but Unit turns it into 0.
            return glow <= 0f ? 0f : Unit(glow) * (0.45f + 0.3f * Mathf.Sin(Time.time * 5.5f));
        }

        // Спрайт свечения: 64px, гауссов спад альфы от центра.
        public static Sprite SoftDot
        {
            get
            {
                if (soft != null) return soft;
                Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp; tex.name = "PT_GaugeHalo";
                Color32[] px = new Color32[64 * 64];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float dx = (x + 0.5f) / 64f - 0.5f, dy = (y + 0.5f) / 64f - 0.5f;
                        // Gaussian falloff in texture-fraction units, giving 1 at the centre and
                        // about 0.011 at the middle of an edge.
                        float fall = Mathf.Exp(-(dx * dx + dy * dy) * 18f);
                        // Boost and offset push the centre to full alpha, while the faint tail
                        // falls to zero before the edge, so the texture border stays transparent.
                        px[y * 64 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(fall * 1.15f - 0.05f) * 255f));
                    }
                tex.SetPixels32(px);
                tex.Apply();
                return soft = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            }
        }

        /// <summary>
        /// Registered from outside; order does not matter because Of keeps the maximum of each
        /// layer.
        /// </summary>
        public static readonly List<System.Func<Character, AilmentGauges.Kind, GaugeMark>> Providers =
            new List<System.Func<Character, AilmentGauges.Kind, GaugeMark>>();
    }

    public static class HaloAliases
    {
        /// <summary>
        /// Every listed icon name maps to itself; names not listed have no entry.
        /// </summary>
        public static readonly Dictionary<string, string> ByIcon = new Dictionary<string, string>
        {
            { "ailment-dur", "ailment-dur" }, { "night", "night" }, { "onslaught", "onslaught" },
            { "swim", "swim" }, { "xp", "xp" },
        };

    }
    // Центры свечения по имени иконки, в долях кадра.
    public static class HaloCenters
    {
        /// <summary>
        /// Glow centre per icon name as a fraction of the frame's width and height, with 0.5, 0.5
        /// as the exact middle.
        /// </summary>
        public static readonly Dictionary<string, Vector2> Pivot = new Dictionary<string, Vector2>
        {
            { "ailment-dur", new Vector2(0.5f, 0.5f) }, { "attribute", new Vector2(0.5f, 0.45800f) }, { "attribute-strength", new Vector2(0.50029f, 0.43725f) }, { "bleed", new Vector2(0.5f, 0.45000f) },
            { "capacity", new Vector2(0.5f, 0.42800f) }, { "charged", new Vector2(0.5f, 0.43500f) }, { "created-targets", new Vector2(0.5f, 0.44000f) }, { "elemental-defence", new Vector2(0.50502f, 0.39310f) },
            { "impale", new Vector2(0.5f, 0.39000f) }, { "minions", new Vector2(0.5f, 0.39500f) }, { "movement", new Vector2(0.50758f, 0.34735f) }, { "night", new Vector2(0.5f, 0.5f) },
            { "onslaught", new Vector2(0.5f, 0.5f) }, { "stealth", new Vector2(0.51441f, 0.46711f) }, { "swim", new Vector2(0.5f, 0.5f) }, { "trinkets", new Vector2(0.5f, 0.59500f) },
            { "weapon-crossbows", new Vector2(0.49971f, 0.43213f) }, { "weapon-polearms", new Vector2(0.51f, 0.47f) }, { "weapon-spears", new Vector2(0.50554f, 0.45769f) }, { "xp", new Vector2(0.5f, 0.5f) },
        };
    }
}
