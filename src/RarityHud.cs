/*
 * Colours each modified creature's name by rarity and hangs a row under its enemy health plate,
 * holding a level star with its count and up to six modifier icons. The UpdateHuds postfix drives
 * everything each frame: it writes the cached name line only when it changed, then Icons decides
 * whether the row shows, builds it once per plate through Make, refills it only when its inputs
 * change, and hands it to Layout, which widens the plate before placing the row under the bars.
 * All state sits in static dictionaries keyed by plate or character. Forget empties them whenever
 * a setting changes, and the update postfix drops destroyed keys once a dictionary passes 128
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree {
    /// <summary>
    /// How a creature's modifiers show above its health bar, and whether that
    /// bar carries its star count at all.
    /// </summary>
    public static partial class RarityHud {
        /// <summary>
        /// Underlying values follow declaration order, so ColouredStarsAndNames is 6 even though it
        /// sits fifth in Order.
        /// </summary>
        public enum Show {
            Icons, IconsAndNames, Names,
            ColouredStars, VanillaStars, Nothing,
            ColouredStarsAndNames
        }

        public enum IconPack {
            New, Classic
        }

        /// <summary>
        /// The order in which modes are presented; OrderOf maps a mode to its place in this array.
        /// </summary>
        public static readonly Show[] Order = {
            Show.Icons, Show.IconsAndNames, Show.Names,
            Show.ColouredStars, Show.ColouredStarsAndNames, Show.VanillaStars, Show.Nothing
        };

        public static ConfigEntry<Show> Mode;
        public static ConfigEntry<bool> StarCounter;
        public static ConfigEntry<IconPack> Pack;
        private static Sprite levelStar;
        private static Sprite vanillaStar;

        /// <summary>
        /// A value not in Order, such as a Show cast from 9, gives index -1 and so falls back to 0,
        /// the place of Icons.
        /// </summary>
        public static int OrderOf(Show s) {
            var index = Array.IndexOf(Order, s);
            return index < 0 ? 0 : index;
        }

        /// <summary>
        /// Until Bind has run, these give the defaults: Icons, level stars on, the New icon set.
        /// </summary>
        public static Show Chosen => Mode == null ? Show.Icons : Mode.Value;
        public static bool Stars => StarCounter == null || StarCounter.Value;
        public static IconPack ChosenPack => Pack == null ? IconPack.New : Pack.Value;

        /// <summary>
        /// Bind must run before player choices take effect; each entry's SettingChanged calls
        /// Forget, so every row is rebuilt on the next HUD update under the new choice.
        /// </summary>
        public static void Bind(ConfigFile config, string section) {
            Mode = config.Bind(section, "Modifier display", Show.Icons,
                new ConfigDescription(
                    "How a creature's modifiers are shown above its health bar: their icons, " +
                    "icons with names, names alone, one star per modifier in the rarity colour, " +
                    "the same stars plain, or nothing at all. Your own view - the host does not set this for you."));
            Mode.SettingChanged += (s, e) => Forget();
            StarCounter = config.Bind(section, "Creature level stars", true,
                new ConfigDescription(
                    "Show the stars of a creature's level above its health bar (ours and the game's). " +
                    "Off - no stars; modifiers are still shown as chosen in Modifier display."));
            StarCounter.SettingChanged += (s, e) => Forget();
            Pack = config.Bind(section, "Modifier icons", IconPack.New,
                new ConfigDescription(
                    "Which set of modifier icons is drawn: New (the default) or Classic. " +
                    "A modifier the New set has no icon for keeps its Classic one. Your own view."));
            Pack.SettingChanged += (s, e) => Forget();
        }

        /// <summary>
        /// Drops every kept answer and row, giving each plate back its own width first.
        /// </summary>
        private static void Forget() {
            // Emptying written forces each nameplate to be written again on the next update, even
            // when its line is unchanged.
            seen.Clear();
            lines.Clear();
            foreach (var pair in rows) {
                if (pair.Value == null) continue;
                if (pair.Value.Health != null) Widen(pair.Value, pair.Value.BaseWidth);
                if (pair.Value.Root != null) UnityEngine.Object.Destroy(pair.Value.Root.gameObject);
            }
            rows.Clear();
            written.Clear();
        }

        /// <summary>
        /// Example: a status scale of 5 gives 3, and 0.2 gives 0.5.
        /// </summary>
        public static float IconScale => Mathf.Clamp(AilmentHudBridge.StatusScale, 0.5f, 3f);

        /// <summary>
        /// Records the health plate's own width and position, the bars inside it with
        /// their widths, and the fixed-width parts that span the whole plate, so the
        /// plate can be widened and given back later.
        /// </summary>
        private static void Measure(GameObject gui, Row row) {
            // Marked first so that a plate without a Health child is not searched again on every
            // layout; it then keeps BaseWidth 0, and Widen leaves it alone.
            row.Measured = true;
            row.Health = gui.transform.Find("Health") as RectTransform;
            if (row.Health == null) return;
            row.BaseWidth = row.Wide = row.Health.rect.width;
            row.BasePos = row.Health.anchoredPosition;
            var own = new HashSet<Transform>();
            foreach (var bar in row.Health.GetComponentsInChildren<GuiBar>(true)) {
                if (bar.m_bar != null) own.Add(bar.m_bar);
                // The bar's private width is preferred; when it reads 0 or less, the fill rect's
                // width is used instead, and a bar still at 0 is skipped by Widen.
                var width = widthOf.Of(bar);
                if (width <= 0f && bar.m_bar != null) width = bar.m_bar.sizeDelta.x;
                row.Bars.Add(new KeyValuePair<GuiBar, float>(bar, width));
            }
            // Skips the plate itself, the bar fills already held in Bars, and anything PT_-named.
            // Stretched parts follow the plate on their own, so only point-anchored parts within 1
            // unit of the plate width are kept: on a 100-wide plate, a 100.4-wide part is kept and
            // a 60-wide part is not.
            foreach (var rect in row.Health.GetComponentsInChildren<RectTransform>(true)) {
                if (rect == row.Health || own.Contains(rect) || rect.name.StartsWith("PT_", StringComparison.Ordinal)) continue;
                if (Mathf.Abs(rect.anchorMin.x - rect.anchorMax.x) > 0.001f) continue;
                if (Mathf.Abs(rect.rect.width - row.BaseWidth) > 1f) continue;
                row.Fixed.Add(new KeyValuePair<RectTransform, float>(rect, rect.rect.width));
            }
        }

        /// <summary>
        /// Sets the plate to an exact width, keeping it centred, and scales its
        /// fixed-width parts and its bars by the same ratio.
        /// </summary>
        private static void Widen(Row row, float width) {
            // The BaseWidth guard also keeps the ratio from dividing by zero. Example: base 100
            // set to 130 gives a ratio of 1.3, a 100-wide fixed part becomes 130 and a 96-wide bar
            // 124.8. With pivot x 0, the position moves by -15, so the centre stays put; with
            // pivot 0.5 it does not move.
            if (row.Health == null || row.BaseWidth <= 0f) return;
            row.Wide = width;
            var grown = width / row.BaseWidth;
            row.Health.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            row.Health.anchoredPosition = new Vector2(
                row.BasePos.x + (width - row.BaseWidth) * (row.Health.pivot.x - 0.5f), row.BasePos.y);
            foreach (var part in row.Fixed) {
                if (part.Key != null) part.Key.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, part.Value * grown);
            }
            foreach (var bar in row.Bars) {
                if (bar.Key != null && bar.Value > 0f) bar.Key.SetWidth(bar.Value * grown);
            }
        }

        /// <summary>
        /// Returns false when the plate has no row or no measured Health; otherwise gives the
        /// current width and the width first measured.
        /// </summary>
        public static bool Widths(GameObject gui, out float now, out float vanilla) {
            now = vanilla = 0f;
            Row row;
            if (gui == null || !rows.TryGetValue(gui, out row) || row.Health == null) return false;
            now = row.Health.rect.width;
            vanilla = row.BaseWidth;
            return true;
        }

        private static string Hex(Color c) {
            return ColorUtility.ToHtmlStringRGB(c);
        }

        /// <summary>
        /// The name line is kept per creature for half a second, and a nameplate is
        /// written only when it differs from the one already on it.
        /// </summary>
        private static readonly Dictionary<TextMeshProUGUI, string> written = new Dictionary<TextMeshProUGUI, string>();

        /// <summary>
        /// Results, null included, are kept per character with their expiry time: a line made at
        /// 10.0 s is reused until 10.5 s of unscaled time.
        /// </summary>
        private static string CachedLine(Character c) {
            var now = Time.unscaledTime;
            KeyValuePair<float, string> kept;
            if (lines.TryGetValue(c, out kept) && now < kept.Key) return kept.Value;
            var line = Line(c);
            lines[c] = new KeyValuePair<float, string>(now + 0.5f, line);
            return line;
        }

        /// <summary>The modifier name above a modified creature's health bar, coloured by its rarity, or null for native creatures.</summary>
        public static string Line(Character c) {
            var rarity = CreatureRarity.Of(c);
            if (rarity == ItemRarity.Common) return null;
            var label = Localization.instance != null ? Localization.instance.Localize(c.GetHoverName()) : c.GetHoverName();
            return "<color=#" + Hex(CreatureRarity.Hue(rarity)) + ">" + label + "</color>";
        }

        /// <summary>
        /// A modifier in the name is the game's name to put together, in the same place
        /// its own name goes and in its own font, not a line of ours placed over the bar.
        /// </summary>
        public static bool Named => Chosen == Show.Names || Chosen == Show.IconsAndNames || Chosen == Show.ColouredStarsAndNames;

        /// <summary>
        /// Only a sprite found in the registry is cached; when it is missing, the game's star is
        /// returned and the registry is asked again on the next call.
        /// </summary>
        private static Sprite LevelStar() {
            if (levelStar != null) return levelStar;
            levelStar = IconRegistry.Maybe("hud:level-star");
            return levelStar ?? VanillaStar();
        }

        /// <summary>
        /// How far our stars and circles reach from the bar, or none when the row is not shown.
        /// </summary>
        public static float Clearance(GameObject gui) {
            // Height is set by Layout, so this gives the last laid-out value, and 0 when the row
            // is missing or inactive.
            Row row;
            return gui != null && rows.TryGetValue(gui, out row) && row.Root != null && row.Root.gameObject.activeSelf
                ? row.Height : 0f;
        }

        /// <summary>
        /// Builds the row for a health bar: a level star with its count and one circle
        /// per modifier, all hidden until they are used.
        /// </summary>
        private static Row Make(GameObject gui) {
            // The root sits at the plate's centre with zero size, so its local space is the
            // plate's space centred on the plate, and Layout places every part in that space.
            var go = new GameObject("PT_RarityModifiers", typeof(RectTransform));
            var root = (RectTransform)go.transform;
            root.SetParent(gui.transform, false);
            root.pivot = root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.sizeDelta = Vector2.zero;
            root.localPosition = Vector3.zero;
            var made = new Row { Root = root };
            made.StarDot = Disc("Stars", root);
            made.StarDot.sprite = LevelStar();
            made.StarDot.color = Color.white;
            for (var i = 0; i < MaxIcons; i++) {
                // The disc's own image is never drawn; only its Icon child shows a sprite.
                var circle = made.Discs[i] = Disc("Modifier" + (i + 1), root);
                circle.enabled = false;
                made.Icons[i] = Disc("Icon", circle.transform);
                circle.gameObject.SetActive(false);
            }
            // Left pivot, so the count's left edge lands where Layout puts it, just right of the
            // star.
            var times = UiKit.Text(root, "Times", "", 13f, StarYellow, TextAlignmentOptions.MidlineLeft);
            times.fontStyle = FontStyles.Bold;
            // TMP_Text has no raycastTarget; it lives on the Graphic base.
            times.raycastTarget = false;
            times.textWrappingMode = TextWrappingModes.NoWrap;
            UiKit.TextOutline(times, 0.16f, new Color32(0, 0, 0, 230));
            times.rectTransform.anchorMax = times.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            times.rectTransform.pivot = new Vector2(0f, 0.5f);
            made.Times = times;
            // Star and count stay hidden until Icons finds a level above zero.
            made.StarDot.gameObject.SetActive(false);
            times.gameObject.SetActive(false);
            return made;

            // Centred anchors and pivot make localPosition the image's centre; preserveAspect
            // keeps non-square sprites from being stretched.
            Image Disc(string name, Transform parent) {
                var obj = new GameObject(name, typeof(RectTransform));
                var rect = (RectTransform)obj.transform;
                rect.SetParent(parent, false);
                rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
                var image = obj.AddComponent<Image>();
                image.raycastTarget = false;
                image.preserveAspect = true;
                return image;
            }
        }

        /// <summary>
        /// The footprint of the shown health bars in the given space, or false while none
        /// is shown. Corners go through world space, so every transform between the bars
        /// and the space is counted.
        /// </summary>
        private static bool BarBox(EnemyHud.HudData hud, Transform space,
                                   out float left, out float right, out float bottom) {
            // Starting at the infinities lets the first corner set every bound. Bars that are
            // missing or inactive are skipped, so the function returns false when none is shown or
            // the box has no width.
            left = float.PositiveInfinity;
            right = float.NegativeInfinity;
            bottom = float.PositiveInfinity;
            var bars = new[] { hud.m_healthFast, hud.m_healthSlow, hud.m_healthFastFriendly };
            foreach (var bar in bars) {
                var rect = bar != null ? bar.transform as RectTransform : null;
                if (rect == null || !rect.gameObject.activeInHierarchy) continue;
                rect.GetWorldCorners(corners);
                foreach (var corner in corners) {
                    var local = space.InverseTransformPoint(corner);
                    left = Mathf.Min(left, local.x);
                    right = Mathf.Max(right, local.x);
                    bottom = Mathf.Min(bottom, local.y);
                }
            }
            return !float.IsPositiveInfinity(bottom) && right > left;
        }

        /// <summary>
        /// One shared buffer, reused on every call, so no array is allocated per plate per frame.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// One circle per modifier, lined up to the right edge of the bars, with the star
        /// counter, when shown, at the left edge. The plate is widened first when the row
        /// needs more room; a run still too long for the bars is squeezed and its circles
        /// shrink with it.
        /// </summary>
        private static void Layout(EnemyHud.HudData hud, Row row, bool boss) {
            // Example: at scale 1, size is 10 for a creature and 14 for a boss, and at scale 3 a
            // boss gets 42; the result always stays between 6 and 64. At size 10 the gap is max(2,
            // 2) = 2.
            if (!row.Measured && hud.m_gui != null) Measure(hud.m_gui, row);
            var size = Mathf.Clamp((boss ? BossIconBase : IconBase) * IconScale, 6f, MaximumSize);
            var gap = Mathf.Max(2f, size * GapShare);
            var star = size * StarShare;
            var hasTimes = row.StarDot.gameObject.activeSelf;
            var counter = 0f;
            if (hasTimes) {
                // The count text is at least 9 points; counter covers the star, a 2-unit space and
                // the text's width.
                row.Times.fontSize = Mathf.Max(9f, star * 0.9f);
                counter = star + 2f + row.Times.GetPreferredValues(row.Times.text).x;
            }
            // Example: size 10, a count whose text is 12 wide and 3 modifiers gives 24 + 4 + 30 +
            // 4 = 62. On a 100-wide plate the width stays 100, and only a longer row widens it.
            var wanted = counter + (hasTimes && row.Count > 0 ? gap * 2f : 0f)
                + row.Count * size + Mathf.Max(0, row.Count - 1) * Mathf.Max(1.5f, size * GapShare);
            var width = Mathf.Max(row.BaseWidth, Mathf.Ceil(wanted));
            // The 0.5 tolerance keeps the plate from being resized every frame for rounding noise.
            if (row.Health != null && Mathf.Abs(width - row.Wide) > 0.5f) Widen(row, width);
            // Measured after widening, so the box has the new width; with no bar shown, the row
            // keeps its last placement.
            if (!BarBox(hud, row.Root, out var left, out var right, out var bottom)) return;
            // The row's top sits 7 units below the bars, or 12 under a boss.
            var lift = bottom - (boss ? 12f : 7f);
            var available = right - left - counter - (hasTimes ? gap * 2f : 0f);
            var step = size;
            if (row.Count > 0) {
                var run = row.Count * size + (row.Count - 1) * Mathf.Max(1.5f, size * GapShare);
                // Example: a run of 80 with 60 available gives a step of max(6, 10 × 60 / 80) =
                // 7.5; the floor of 6 can still leave a run wider than the space.
                if (run > available && available > 0f) step = Mathf.Max(6f, size * available / run);
            }
            var stepGap = Mathf.Max(1.5f, step * GapShare);
            // Star and circles share one centre line, half the taller of the two below the lift.
            var y = lift - Mathf.Max(star, step) * 0.5f;
            if (hasTimes) {
                var starRect = row.StarDot.rectTransform;
                starRect.sizeDelta = new Vector2(star, star);
                // The star's left edge is at the bars' left edge, and the count begins 2 units to
                // its right.
                starRect.localPosition = new Vector3(left + star * 0.5f, y, 0f);
                var timesRect = row.Times.rectTransform;
                timesRect.sizeDelta = new Vector2(counter - star, star);
                timesRect.localPosition = new Vector3(left + star + 2f, y, 0f);
            }
            for (var i = 0; i < row.Count; i++) {
                var rect = row.Discs[i].rectTransform;
                rect.sizeDelta = new Vector2(step, step);
                // Right-aligned: the last circle's centre is at right minus half a step, and each
                // earlier one is a step plus a gap further left. With 3 circles, a step of 10, a
                // gap of 2 and right at 50, the centres are 21, 33 and 45.
                rect.localPosition = new Vector3(right - step * 0.5f - (row.Count - 1 - i) * (step + stepGap), y, 0f);
                row.Icons[i].rectTransform.sizeDelta = new Vector2(step, step);
            }
            row.Size = size;
            // This works out to the taller of star and step plus 2, e.g. 12 for size 10, measured
            // from the lift and not from the bars.
            row.Height = lift - (y - Mathf.Max(star, step) * 0.5f) + 2f;
        }

        /// <summary>
        /// Fills and shows the row for one creature's bar, or hides it and gives the plate
        /// back its width when there is nothing to show. The game's own level stars are
        /// hidden unless another mod draws stars of its own.
        /// </summary>
        private static void Icons(EnemyHud.HudData hud, Character c) {
            var gui = hud != null ? hud.m_gui : null;
            if (gui == null) return;
            var mode = Chosen;
            var mods = RarityMods.On(c);
            // Stars from another source, whether the levels flag or a scan of this plate, turn our
            // star off so the two are not drawn together.
            var foreign = CreatureStars.ForeignLevels || ForeignStars(gui);
            var stars = foreign || !Stars ? 0 : CreatureStars.Of(c);
            // With the switch off and no foreign stars, the game's level stars are hidden before
            // any early return, so they stay hidden even when no row is shown.
            if (!foreign && !Stars) {
                if (hud.m_level2 != null) hud.m_level2.gameObject.SetActive(false);
                if (hud.m_level3 != null) hud.m_level3.gameObject.SetActive(false);
            }
            var boss = c.IsBoss();
            // Mode Nothing hides the row even when it has stars to show, and the plate gets its
            // measured width back.
            if ((mods == 0 && stars <= 0) || mode == Show.Nothing) {
                Row idle;
                if (rows.TryGetValue(gui, out idle) && idle.Root != null) {
                    idle.Root.gameObject.SetActive(false);
                    if (idle.Health != null && Mathf.Abs(idle.Wide - idle.BaseWidth) > 0.5f) Widen(idle, idle.BaseWidth);
                }
                return;
            }
            // When our row will show, the game's own level stars are hidden as well, unless
            // foreign stars were found.
            if (!foreign && hud.m_level2 != null) hud.m_level2.gameObject.SetActive(false);
            if (!foreign && hud.m_level3 != null) hud.m_level3.gameObject.SetActive(false);
            Row row;
            // Rows are built lazily; a Root that Unity has destroyed compares equal to null, so a
            // new row replaces it.
            if (!rows.TryGetValue(gui, out row) || row.Root == null) {
                row = Make(gui);
                if (row == null) return;
                rows[gui] = row;
            }
            if (!row.Root.gameObject.activeSelf) row.Root.gameObject.SetActive(true);
            var fused = RarityFusion.Stamp(c);
            // The row is refilled only when its modifiers, fusion stamp, mode or star count differ
            // from the last fill; Stars starts at -1, so the first pass always fills.
            if (row.Shown != mods || row.Fused != fused || row.Was != mode || row.Stars != stars) {
                row.Shown = mods;
                row.Fused = fused;
                row.Was = mode;
                row.Stars = stars;
                if (row.StarDot.sprite == null) row.StarDot.sprite = LevelStar();
                row.StarDot.gameObject.SetActive(stars > 0);
                row.Times.gameObject.SetActive(stars > 0);
                row.Times.text = "×" + stars;
                var count = 0;
                var starred = mode == Show.ColouredStars || mode == Show.VanillaStars || mode == Show.ColouredStarsAndNames;
                var tint = mode == Show.VanillaStars ? Color.white : CreatureRarity.Hue(CreatureRarity.Of(c));
                // Names draws no circles, and the star modes draw one star per modifier. Otherwise
                // a slot without an icon key or a registry sprite takes no place, so Count counts
                // only drawn icons; any beyond six are dropped.
                foreach (var slot in RarityFusion.Slots(c)) {
                    if (count >= MaxIcons || mode == Show.Names) break;
                    var key = slot.Icon;
                    var sprite = starred ? LevelStar() : key != null ? IconRegistry.Maybe(key) : null;
                    if (sprite == null) continue;
                    row.Icons[count].sprite = sprite;
                    row.Icons[count].color = starred ? tint : Color.white;
                    row.Icons[count].enabled = true;
                    row.Discs[count].gameObject.SetActive(true);
                    count++;
                }
                // Hides circles left over from an earlier, longer fill.
                for (var i = count; i < MaxIcons; i++) row.Discs[i].gameObject.SetActive(false);
                row.Count = count;
            }
            // Layout runs every frame, not only after a refill, because the plate, the bars and
            // the status scale can change without the row's inputs changing.
            Layout(hud, row, boss);
        }

        /// <summary>
        /// Gives a short status such as "stars ×3, circles 2", or an empty string when the plate
        /// has no active row.
        /// </summary>
        public static string RowText(GameObject gui) {
            Row row;
            if (gui == null || !rows.TryGetValue(gui, out row) || row.Root == null || !row.Root.gameObject.activeSelf) return "";
            return (row.StarDot.gameObject.activeSelf ? "stars " + row.Times.text : "no stars") + ", circles " + row.Count;
        }

        // A star find reads every image and every text under the bar; its answer is kept
        // for a second per bar.
        private static readonly Dictionary<GameObject, Seen> seen = new Dictionary<GameObject, Seen>();
        /// <summary>
        /// Shared scan buffers, so GetComponentsInChildren does not allocate on every scan;
        /// ForeignStars clears them after each use.
        /// </summary>
        private static readonly List<Image> scanImages = new List<Image>();
        private static readonly List<TMP_Text> scanTexts = new List<TMP_Text>();
        /// <summary>
        /// Names of the game's own parts, counted as the game's only when they sit directly under
        /// the plate.
        /// </summary>
        private static readonly string[] GameParts = { "Alerted", "Aware", "level_2", "level_3" };

        /// <summary>
        /// Next is the unscaled time before which the last answer, Foreign, is reused.
        /// </summary>
        private sealed class Seen {
            public float Next;
            public bool Foreign;
        }

        /// <summary>
        /// Reads a GuiBar's private width, or 0 when the field is not there.
        /// </summary>
        private sealed class AccessTraverseWidth {
            /// <summary>
            /// The field is looked up once when this object is made; the value read is unboxed to
            /// float.
            /// </summary>
            private readonly FieldInfo field = AccessTools.Field(typeof(GuiBar), "m_width");

            public float Of(GuiBar bar) => field != null ? (float)field.GetValue(bar) : 0f;
        }

        private static readonly AccessTraverseWidth widthOf = new AccessTraverseWidth();

        /// <summary>The row's root on a health bar, or null when it has none.</summary>
        public static RectTransform RowRoot(GameObject gui) {
            // The root returned may be one Unity has already destroyed.
            Row row;
            return gui != null && rows.TryGetValue(gui, out row) ? row.Root : null;
        }

        internal static Image StarDotOf(GameObject gui) {
            Row row;
            return gui != null && rows.TryGetValue(gui, out row) ? row.StarDot : null;
        }

        internal static Image[] DiscsOf(GameObject gui) {
            Row row;
            return gui != null && rows.TryGetValue(gui, out row) ? row.Discs : null;
        }

        /// <summary>
        /// The game's level star, found once in the base HUD prefab.
        /// </summary>
        private static Sprite VanillaStar() {
            // The star is the first child Image of level_2 in the base HUD prefab. A null result
            // is not cached, so the lookup repeats until EnemyHud.instance and its prefab exist.
            if (vanillaStar != null) return vanillaStar;
            var baseHud = EnemyHud.instance != null && EnemyHud.instance.m_baseHud != null
                ? EnemyHud.instance.m_baseHud.transform : null;
            var level = baseHud != null ? baseHud.Find("level_2") : null;
            var star = level != null && level.childCount > 0
                ? level.GetChild(0).GetComponent<Image>() : null;
            vanillaStar = star != null ? star.sprite : null;
            return vanillaStar;
        }

        /// <summary>
        /// Whether a mark under the bar is ours or the game's, judged by name: anything
        /// PT_-named is this mod's, and the game's own parts are known by the name they
        /// carry directly under the bar.
        /// </summary>
        private static bool OursByName(Transform t, Transform top) {
            // Walks from t up to the plate, not including the plate. Example: plate/Alerted/icon
            // counts as native, while plate/Panel/Alerted/icon does not, because there Alerted is
            // not directly under the plate.
            for (var cur = t; cur != null && cur != top; cur = cur.parent) {
                if (cur.name.StartsWith("PT_", StringComparison.Ordinal)) return true;
                if (cur.parent == top && Array.IndexOf(GameParts, cur.name) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Lists the star images ForeignStars would find, by object and sprite name. It has the
        /// same filters but no caching and no text scan, and it allocates a fresh array and list on
        /// each call.
        /// </summary>
        public static string ForeignStarImages(GameObject gui) {
            if (gui == null) return "";
            var result = new List<string>();
            Row ours;
            rows.TryGetValue(gui, out ours);
            var frame = ours != null && ours.Root != null ? ours.Root.transform : null;
            var placeL2 = gui.transform.Find("level_2");
            var placeL3 = gui.transform.Find("level_3");
            var star = VanillaStar();
            foreach (var image in gui.GetComponentsInChildren<Image>(false)) {
                if (image == null || !image.enabled || image.sprite == null) continue;
                var tr = image.transform;
                if (frame != null && tr.IsChildOf(frame)) continue;
                if (placeL2 != null && tr.IsChildOf(placeL2)) continue;
                if (placeL3 != null && tr.IsChildOf(placeL3)) continue;
                if (OursByName(tr, gui.transform)) continue;
                if (image.sprite == star || image.sprite.name.IndexOf("star", StringComparison.OrdinalIgnoreCase) >= 0)
                    result.Add(tr.name + "(" + image.sprite.name + ")");
            }
            return string.Join(", ", result);
        }

        /// <summary>
        /// Builds a diagnostic string and changes no state. It shows the cached foreign answer next
        /// to a fresh scan of images and ★ or ☆ texts, along with the settings, the creature's
        /// level stars and modifiers, and the row's activity.
        /// </summary>
        public static string Why(EnemyHud.HudData hud, Character c) {
            var gui = hud != null ? hud.m_gui : null;
            if (gui == null || c == null) return "no bar";
            Seen seen;
            RarityHud.seen.TryGetValue(gui, out seen);
            Row ours;
            rows.TryGetValue(gui, out ours);
            var frame = ours != null && ours.Root != null ? ours.Root.transform : null;
            var level2 = gui.transform.Find("level_2");
            var level3 = gui.transform.Find("level_3");
            // The same notion of native as in ForeignStars: our row, the game's level_2 and
            // level_3, and anything OursByName accepts.
            bool Native(Transform t) {
                if (frame != null && t.IsChildOf(frame)) return true;
                if (level2 != null && t.IsChildOf(level2)) return true;
                if (level3 != null && t.IsChildOf(level3)) return true;
                return OursByName(t, gui.transform);
            }
            var star = VanillaStar();
            var found = new List<string>();
            foreach (var image in gui.GetComponentsInChildren<Image>(false)) {
                if (image == null || !image.enabled || image.sprite == null) continue;
                if (Native(image.transform)) continue;
                if (image.sprite == star || image.sprite.name.IndexOf("star", StringComparison.OrdinalIgnoreCase) >= 0)
                    found.Add("image " + image.transform.name + "(" + image.sprite.name + ")");
            }
            foreach (var text in gui.GetComponentsInChildren<TMP_Text>(false)) {
                if (text == null || !text.enabled || Native(text.transform)) continue;
                if (!string.IsNullOrEmpty(text.text) && (text.text.IndexOf('★') >= 0 || text.text.IndexOf('☆') >= 0))
                    found.Add("text " + text.transform.name + "«" + text.text + "»");
            }
            var it = RarityMods.On(c);
            return "levels mod " + CreatureStars.ForeignLevels
                + ", cached foreign " + (seen != null ? seen.Foreign.ToString() : "-")
                + ", fresh foreign [" + string.Join(", ", found) + "], "
                + "switch " + Stars + ", mode " + Chosen + ", level stars " + CreatureStars.Of(c) + ", mods " + it + ", boss " + c.IsBoss() + ", "
                + "row " + (frame == null ? "none" : "self " + frame.gameObject.activeSelf + " / in hierarchy " + frame.gameObject.activeInHierarchy + ", stars " + ours.Stars)
                + ", level_2 parent " + (level2 != null && level2.parent != null
                    ? level2.parent.name + " active " + level2.parent.gameObject.activeInHierarchy : "-");
        }

        /// <summary>
        /// Whether someone else's stars are sitting in the bar, checked at most once a
        /// second per bar. Our row and the game's own parts are skipped.
        /// </summary>
        private static bool ForeignStars(GameObject gui) {
            // A new entry has Next at 0, so the first call always scans; unscaled time keeps the
            // one-second throttle running while game time is paused.
            if (gui == null) return false;
            Seen seen;
            if (!RarityHud.seen.TryGetValue(gui, out seen)) {
                RarityHud.seen[gui] = seen = new Seen();
            }
            if (Time.unscaledTime < seen.Next) return seen.Foreign;
            seen.Next = Time.unscaledTime + 1f;
            // Cleared before the scan, so a star that has gone away clears the flag on the next
            // scan.
            seen.Foreign = false;
            Row ours;
            rows.TryGetValue(gui, out ours);
            var frame = ours != null && ours.Root != null ? ours.Root.transform : null;
            var star = VanillaStar();
            var l2 = gui.transform.Find("level_2");
            var l3 = gui.transform.Find("level_3");
            bool Native(Transform t) {
                if (frame != null && t.IsChildOf(frame)) return true;
                if (l2 != null && t.IsChildOf(l2)) return true;
                if (l3 != null && t.IsChildOf(l3)) return true;
                return OursByName(t, gui.transform);
            }
            gui.GetComponentsInChildren(false, scanImages);
            foreach (var image in scanImages) {
                if (image == null || !image.enabled || image.sprite == null) continue;
                if (Native(image.transform)) continue;
                if (image.sprite == star || image.sprite.name.IndexOf("star", StringComparison.OrdinalIgnoreCase) >= 0) {
                    seen.Foreign = true;
                    break;
                }
            }
            // Texts are scanned only when no image matched.
            if (!seen.Foreign) {
                gui.GetComponentsInChildren(false, scanTexts);
                foreach (var text in scanTexts) {
                    if (text == null || !text.enabled || Native(text.transform)) continue;
                    var t = text.text;
                    if (string.IsNullOrEmpty(t)) continue;
                    if (t.IndexOf('★') >= 0 || t.IndexOf('☆') >= 0) {
                        seen.Foreign = true;
                        break;
                    }
                }
            }
            scanImages.Clear();
            scanTexts.Clear();
            // Setting Stars to -1 makes the Icons call that asked refill the row, hiding our own
            // star there and then.
            if (seen.Foreign && ours != null) ours.Stars = -1;
            return seen.Foreign;
        }

        /// <summary>
        /// State kept per plate: the built objects; Shown, Fused, Was and Stars as the signature of
        /// the last fill; and the plate measurements used for widening.
        /// </summary>
        private sealed partial class Row {
            public RectTransform Root;
            public Image StarDot;
            public readonly Image[] Discs = new Image[MaxIcons];
            public readonly Image[] Icons = new Image[MaxIcons];
            public TextMeshProUGUI Times;
            public RarityMods.Mod Shown;
            public long Fused;
            public Show Was;
            public float Size;
            public float Height;
            // The plate as it was measured, and the width it is set to now.
            public RectTransform Health;
            public float BaseWidth;
            public float Wide;
            public Vector2 BasePos;
            public bool Measured;
            public readonly List<KeyValuePair<RectTransform, float>> Fixed = new List<KeyValuePair<RectTransform, float>>();
            public readonly List<KeyValuePair<GuiBar, float>> Bars = new List<KeyValuePair<GuiBar, float>>();
        }

        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static class Character_GetHoverName_Rarity {
            /// <summary>
            /// Only when a Named mode is chosen, and only for non-player creatures with modifiers.
            /// Every caller of GetHoverName sees the renamed result, the name line above included.
            /// </summary>
            private static void Postfix(Character __instance, ref string __result) {
                if (!Named || __instance == null || __instance.IsPlayer()) return;
                var mods = RarityMods.On(__instance);
                if (mods == 0) return;
                __result = RarityMods.Rename(__result, mods);
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        private static class EnemyHud_UpdateHuds_Rarity {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(EnemyHud __instance) {
                if (__instance == null || __instance.m_huds == null) return;
                foreach (var pair in __instance.m_huds) {
                    var c = pair.Key;
                    var hud = pair.Value;
                    var name = hud != null ? hud.m_name : null;
                    // The local player's own plate is never touched.
                    if (c == null || name == null || c == Player.m_localPlayer) continue;
                    var line = CachedLine(c);
                    if (line == null) {
                        // No rarity: the record is dropped and the text is left as the game set
                        // it, so a creature that gains a rarity later gets its line written.
                        written.Remove(name);
                    } else {
                        string was;
                        // Writes only on change, sparing TextMeshPro a rebuild every frame.
                        if (!written.TryGetValue(name, out was) || was != line) {
                            written[name] = line;
                            name.text = line;
                        }
                    }
                    Icons(hud, c);
                }
                // Pruning begins past 128 entries and removes only keys Unity has destroyed, so
                // live entries can keep a dictionary above 128.
                if (seen.Count > 128) {
                    stale.Clear();
                    foreach (var pair in seen) {
                        if (pair.Key == null) stale.Add(pair.Key);
                    }
                    foreach (var gone in stale) seen.Remove(gone);
                }
                if (lines.Count > 128) {
                    staleC.Clear();
                    foreach (var pair in lines) {
                        if (pair.Key == null) staleC.Add(pair.Key);
                    }
                    foreach (var gone in staleC) lines.Remove(gone);
                }
                // Rows are also dropped when the plate is alive but its root has been destroyed.
                if (rows.Count <= 128) return;
                stale.Clear();
                foreach (var pair in rows) {
                    if (pair.Key == null || pair.Value.Root == null) stale.Add(pair.Key);
                }
                foreach (var gone in stale) rows.Remove(gone);
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        private static class EnemyHud_ShowHud_Rarity {
            private static void Postfix() {
                // written is otherwise only pruned by Remove or Forget; clearing it past 256
                // entries just makes every live nameplate be written once more.
                if (written.Count > 256) written.Clear();
            }
        }

        // At most six modifier circles per row; each holds its modifier's icon.
        private const int MaxIcons = 6;
        private const float MinimumSize = 8f;
        /// <summary>
        /// The upper bound on the circle size after scaling.
        /// </summary>
        private const float MaximumSize = 64f;

        // The colour of the level-star count.
        private static readonly Color StarYellow = new Color(1f, 0.84f, 0.22f);

        /// <summary>Base sizes and shares of the row, before the status scale is applied.</summary>
        public static float IconBase = 10f;
        /// <summary>
        /// Public and mutable; since Layout runs every frame, a new value takes effect on the next
        /// update.
        /// </summary>
        public static float BossIconBase = 14f;
        public static float StarShare = 1f;
        public static float GapShare = 0.2f;

        /// <summary>
        /// Keyed by the plate's GameObject; a destroyed plate compares equal to null and is removed
        /// by the pruning in the update postfix.
        /// </summary>
        private static readonly Dictionary<GameObject, Row> rows = new Dictionary<GameObject, Row>();
        /// <summary>
        /// Shared list for collecting dead keys, reused by the seen and rows pruning.
        /// </summary>
        private static readonly List<GameObject> stale = new List<GameObject>();

        // A line is asked for every visible creature every frame; it is kept for half
        // a second at a time, like the star find above.
        private static readonly Dictionary<Character, KeyValuePair<float, string>> lines =
            new Dictionary<Character, KeyValuePair<float, string>>();
        /// <summary>
        /// The same for the lines dictionary, whose keys are characters.
        /// </summary>
        private static readonly List<Character> staleC = new List<Character>();
    }
}
