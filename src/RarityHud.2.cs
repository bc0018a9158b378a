using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    // How a creature's modifiers read above its health bar. The bar's own text is redrawn on the creature's
    // own schedule, so the name is put back whenever it changes, and the icons sit in their own row the
    // game never touches - local to the player so one stray edit cannot reach anyone else's view.
    public static class RarityHud
    {
        // Where each one reads from. Icons is the default; Nothing turns the row off.
        public enum Show
        {
            Icons, IconsAndNames, Names, ColouredStars, VanillaStars, Nothing, ColouredStarsAndNames
        }

        public static readonly Show[] Order = {
            Show.Icons, Show.IconsAndNames, Show.Names, Show.ColouredStars,
            Show.ColouredStarsAndNames, Show.VanillaStars, Show.Nothing
        };

        private const int MaxIcons = 6;

        public static int OrderOf(Show s)
        {
            int i = Array.IndexOf(Order, s);
            // Any value not in Order falls back to the first entry.
            return i < 0 ? 0 : i;
        }

        /// <summary>
        /// Before Bind runs, the mode reads as Icons and stars read as on.
        /// </summary>
        public static Show Chosen => Mode != null ? Mode.Value : Show.Icons;
        public static bool Stars => StarCounter == null || StarCounter.Value;

        public static ConfigEntry<Show> Mode;
        public static ConfigEntry<bool> StarCounter;

        public static void Bind(ConfigFile config, string section)
        {
            Mode = config.Bind(section, "Modifier display", Show.Icons,
                new ConfigDescription(
                    "How a creature's modifiers are shown above its health bar: their icons, icons with "
                    + "names, names alone, one star per modifier in the rarity colour, the same stars plain, "
                    + "or nothing at all. Your own view - the host does not set this for you."));
            // A changed setting drops every cache, so all rows and names are rebuilt under the new
            // choice.
            Mode.SettingChanged += delegate { Forget(); };
            StarCounter = config.Bind(section, "Creature level stars", true,
                new ConfigDescription(
                    "Show the stars of a creature's level above its health bar (ours and the game's). Off - "
                    + "no stars; modifiers are still shown as chosen in Modifier display."));
            StarCounter.SettingChanged += delegate { Forget(); };
        }

        // Drops every cached scan, row and name so the next refresh builds them anew.
        private static void Forget()
        {
            seen.Clear();
            foreach (var pair in rows)
            {
                if (pair.Value != null && pair.Value.Root != null)
                    UnityEngine.Object.Destroy(pair.Value.Root.gameObject);
            }
            rows.Clear();
            written.Clear();
            lines.Clear();
        }

        private const int StarsInRow = 5;
        private const float MinimumSize = 8f;
        private const float MaximumSize = 64f;

        // The vanilla star, taken from the spare HUD the first time it is asked for.
        private static Sprite vanillaStar;

        // Size with the ailments row, so the stars size with the text they sit on the side of.
        private sealed class Row
        {
            public RectTransform Root;
            public readonly Image[] Icons = new Image[MaxIcons];
            public RarityMods.Mod Shown;
            public Show Was;
            public Sprite Star;
            public float Scale = -1f;
            public float BaseStep, BaseSize;
            public int Stars = -1, Count, TimesAfter = -1;
            public TextMeshProUGUI Times;
        }

        // Non-player hover names carry their modifiers' names whenever the chosen display includes names.
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        private static class Character_GetHoverName_Rarity
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                // Only modes that include names change the hover text, and players are never
                // renamed.
                if (!Named || __instance == null || __instance.IsPlayer()) return;
                var on = RarityMods.On(__instance);
                if (on == 0) return;
                __result = RarityMods.Rename(__result, on);
            }
        }

        // Every writer of the name is the bar's own refresh; putting the new name back after it is the one
        // place that covers them all.
        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
        private static class EnemyHud_UpdateHuds_Rarity
        {
            /// <summary>
            /// Running after other postfixes means this name is the last one written in the frame.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(EnemyHud __instance)
            {
                if (__instance == null || __instance.m_huds == null) return;
                foreach (var pair in __instance.m_huds)
                {
                    var character = pair.Key;
                    var hud = pair.Value;
                    var name = hud?.m_name;
                    if (character == null || name == null || character == Player.m_localPlayer) continue;

                    var line = CachedLine(character);
                    // The remembered text is dropped when there is nothing to colour. If a
                    // coloured line comes back later, it is written even if it matches the old
                    // one.
                    if (line == null) { written.Remove(name); }
                    else if (!written.TryGetValue(name, out var last) || last != line)
                    {
                        written[name] = line;
                        name.text = line;
                    }
                    Icons(hud, character);
                }

                // Only keys that compare equal to null are removed, which is how Unity reports
                // destroyed objects. Pruning is skipped until the map holds more than 128 entries.
                if (seen.Count > 128)
                {
                    stale.Clear();
                    foreach (var pair in seen) { if (pair.Key == null) stale.Add(pair.Key); }
                    foreach (var dead in stale) seen.Remove(dead);
                }
                if (lines.Count > 128)
                {
                    staleC.Clear();
                    foreach (var pair in lines) { if (pair.Key == null) staleC.Add(pair.Key); }
                    foreach (var dead in staleC) lines.Remove(dead);
                }
                // Rows are also pruned when their own root was destroyed, even if the bar is still
                // alive.
                if (rows.Count <= 128) return;
                stale.Clear();
                foreach (var pair in rows) { if (pair.Key == null || pair.Value.Root == null) stale.Add(pair.Key); }
                foreach (var dead in stale) rows.Remove(dead);
            }
        }

        // Keeps the cache of written names from growing without bound.
        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.ShowHud))]
        private static class EnemyHud_ShowHud_Rarity
        {
            /// <summary>
            /// Past 256 entries the whole map is cleared. Names are then simply written once more
            /// on the next refresh.
            /// </summary>
            private static void Postfix() { if (written.Count > 256) written.Clear(); }
        }

        // The last line written to each name text, so it is only set again when it changes.
        private static readonly Dictionary<TextMeshProUGUI, string> written = new Dictionary<TextMeshProUGUI, string>();

        // One row per bar, built once rather than on every refresh of it.
        private static readonly Dictionary<GameObject, Row> rows = new Dictionary<GameObject, Row>();
        private static readonly List<GameObject> stale = new List<GameObject>();
        public static bool Named => Chosen == Show.Names || Chosen == Show.IconsAndNames || Chosen == Show.ColouredStarsAndNames;

        // What the bar reads: the name in the rarity colour. Null when there is nothing to colour and the
        // text is left alone.
        public static string Line(Character c)
        {
            var r = CreatureRarity.Of(c);
            // Common creatures keep the game's own text.
            if (r == ItemRarity.Common) return null;

            string name = Localization.instance != null
                ? Localization.instance.Localize(c.GetHoverName())
                : c.GetHoverName();

            // The colour is RGB only, with no alpha.
            return "<color=#" + Hex(CreatureRarity.Hue(r)) + ">" + name + "</color>";
        }

        private static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        private static string CachedLine(Character c)
        {
            float now = Time.unscaledTime;
            // Each result is cached for half a second. This includes null, so common creatures are
            // not looked up again on every refresh.
            if (lines.TryGetValue(c, out var cached) && now < cached.Key) return cached.Value;
            var line = Line(c);
            lines[c] = new KeyValuePair<float, string>(now + 0.5f, line);
            return line;
        }

        // The coloured name per creature, cached for half a second.
        private static readonly Dictionary<Character, KeyValuePair<float, string>> lines =
            new Dictionary<Character, KeyValuePair<float, string>>();
        private static readonly List<Character> staleC = new List<Character>();

        private static RectTransform LevelRect(GameObject level)
            => level != null ? level.transform as RectTransform : null;

        // The boss bar, which has no level rows of its own: Valheim draws the name, then the health bars
        // stacked below it and no plate, so laying a row out when the name is placed leaves it on the name
        // and the bars rise up over it. The bottom of the lowest visible bar is where it belongs.
        private static readonly Vector3[] bossCorners = new Vector3[4];

        internal static void PlaceBossRow(EnemyHud.HudData hud, RectTransform root, float iconSize)
        {
            if (hud?.m_name == null || root == null || root.parent == null) return;
            var space = root.parent;

            // Infinity marks that no bar was measured. If no health bar is active, the row is left
            // where it was.
            float bottom = float.PositiveInfinity;
            void Measure(GuiBar bar)
            {
                var rt = bar != null ? bar.transform as RectTransform : null;
                if (rt == null || !rt.gameObject.activeInHierarchy) return;
                rt.GetWorldCorners(bossCorners);
                // All four corners are taken in the parent's space, so the lowest one gives the
                // bottom edge whatever the bar's scale or rotation.
                foreach (var v in bossCorners) bottom = Mathf.Min(bottom, space.InverseTransformPoint(v).y);
            }
            Measure(hud.m_healthFast);
            Measure(hud.m_healthSlow);
            Measure(hud.m_healthFastFriendly);
            if (float.IsPositiveInfinity(bottom)) return;

            var nameAt = space.InverseTransformPoint(hud.m_name.transform.position);
            // The row's centre goes 8 units below the lowest bar, plus half the scaled icon
            // height. For example, with a bottom of -40, an icon of 16 and a scale of 1, y = -40 -
            // 8 - 8 = -56. x follows the name.
            root.localPosition = new Vector3(nameAt.x, bottom - 8f - iconSize * Mathf.Abs(root.localScale.y) * 0.5f,
                root.localPosition.z);
        }

        // One row per bar, laid over the game's level rows. A bar with no level rows at all (the boss) is
        // hung off its name instead, sized from the spare HUD's rows.
        private static Row Make(GameObject gui, GameObject level2, GameObject level3, RectTransform under = null)
        {
            var two = LevelRect(level2);
            var three = LevelRect(level3);
            // Only a bar with no level rows that is given a name to hang from takes this path. Any
            // other bar without level rows gets no row at all.
            if (two == null && three == null && under != null)
            {
                // The spare HUD's own rows are not parented anywhere near this bar.
                var spare = EnemyHud.instance != null && EnemyHud.instance.m_baseHud != null
                    ? EnemyHud.instance.m_baseHud.transform : null;
                two = spare != null ? spare.Find("level_2") as RectTransform : null;
                three = spare != null ? spare.Find("level_3") as RectTransform : null;
                // The row is parented beside the name, but its size and star art come from the
                // spare HUD's level rows.
                return BuildRow(under.parent as RectTransform, under, two, three);
            }
            var parent = two != null ? two.parent as RectTransform
                       : three != null ? three.parent as RectTransform : null;
            if (parent == null) return null;

            // level_2 supplies the placement when it exists, and level_3 otherwise.
            return BuildRow(parent, two != null ? two : three, two, three);
        }

        private static Row BuildRow(RectTransform parent, RectTransform source, RectTransform two, RectTransform three)
        {
            if (parent == null || source == null) return null;
            var go = new GameObject("PT_RarityModifiers", typeof(RectTransform));
            var root = (RectTransform)go.transform;
            root.SetParent(parent, false);
            root.anchorMin = source.anchorMin;
            root.anchorMax = source.anchorMax;
            root.pivot = source.pivot;
            root.anchoredPosition = source.anchoredPosition;
            root.sizeDelta = source.sizeDelta;
            root.localRotation = source.localRotation;
            root.localScale = source.localScale;

            // The step between stars comes from level_3's first two children, the icon size and the star
            // sprite from level_2's first star.
            float step = 16f;
            // The default step of 16 is kept unless level_3 has two children more than one unit
            // apart.
            if (three != null && three.childCount >= 2
                && three.GetChild(0) is RectTransform t0 && three.GetChild(1) is RectTransform t1
                && Mathf.Abs(t1.anchoredPosition.x - t0.anchoredPosition.x) > 1f)
                step = Mathf.Abs(t1.anchoredPosition.x - t0.anchoredPosition.x);

            float icon = 15f;
            Sprite star = null;
            if (two != null && two.childCount > 0 && two.GetChild(0) is RectTransform sr)
            {
                // The larger side is used, so a star that is not square still fits a square icon.
                icon = Mathf.Max(sr.rect.width, sr.rect.height);
                if (sr.GetComponent<Image>() is Image sri) star = sri.sprite;
            }
            // level_3's first child supplies the sprite only if level_2 gave none.
            if (star == null && three != null && three.childCount > 0
                && three.GetChild(0).GetComponent<Image>() is Image tri) star = tri.sprite;

            var row = new Row { Root = root, BaseStep = step, BaseSize = icon, Star = star };
            for (int i = 0; i < row.Icons.Length; i++)
            {
                var icond = new GameObject("Modifier" + (i + 1), typeof(RectTransform));
                var c = (RectTransform)icond.transform;
                c.SetParent(root, false);
                c.pivot = c.anchorMin = c.anchorMax = new Vector2(0.5f, 0.5f);
                c.sizeDelta = new Vector2(icon, icon);
                c.anchoredPosition = Vector2.zero;
                var img = icond.AddComponent<Image>();
                img.color = Color.white;
                img.preserveAspect = true;
                img.raycastTarget = false;
                // Icons start hidden and are shown one at a time by Put.
                icond.SetActive(false);
                row.Icons[i] = img;
            }

            // The count shown beside a single star once there are too many stars to draw.
            var time = UiKit.Text(root, "Times", "", 13f, Color.white, TextAlignmentOptions.MidlineLeft, false);
            time.raycastTarget = false;
            time.textWrappingMode = TextWrappingModes.NoWrap;
            var timeRt = time.rectTransform;
            timeRt.anchorMax = timeRt.anchorMin = new Vector2(0.5f, 0.5f);
            timeRt.pivot = new Vector2(0f, 0.5f);
            time.gameObject.SetActive(false);
            row.Times = time;
            return row;
        }

        // The ailments row's own measures, times whatever the status sizing is set to right now.
        private static void Scale(Row row)
        {
            if (row == null) return;
            float scale = AilmentHudBridge.StatusScale;
            // The layout is only redone when the status scale changes, or when the remembered
            // scale was set to -1 to force it.
            if (Mathf.Approximately(row.Scale, scale)) return;
            row.Scale = scale;

            // Sizes are kept between 8 and 64. For example, a base of 15 at scale 5 gives 75,
            // which is clamped to 64.
            float icon = Mathf.Clamp(row.BaseSize * scale, MinimumSize, MaximumSize);
            float step = Mathf.Clamp(row.BaseStep * scale, MinimumSize, MaximumSize);

            // The count takes its own place wherever it is asked for, sized with the icons it sits beside.
            float timerWidth = 0f;
            if (row.Times != null && row.TimesAfter >= 0)
            {
                // The count's font is 85% of the icon height, but never below 9.
                row.Times.fontSize = Mathf.Max(9f, icon * 0.85f);
                // The extra 15% of an icon's height leaves a gap after the count.
                timerWidth = row.Times.GetPreferredValues(row.Times.text).x + icon * 0.15f;
                row.Times.rectTransform.sizeDelta = new Vector2(timerWidth, icon);
            }

            // The row is centred on the root, and the count's width is added to the total. For
            // example, 3 icons with a step of 16 and no count give a start of -(2*16)*0.5 = -16,
            // so the icons sit at -16, 0 and 16.
            float start = -((row.Count - 1) * step + timerWidth) * 0.5f;
            for (int i = 0; i < row.Icons.Length; i++)
            {
                var rt = row.Icons[i].rectTransform;
                rt.sizeDelta = new Vector2(icon, icon);
                if (i >= row.Count) continue;
                rt.anchoredPosition = new Vector2(start, 0f);
                if (i == row.TimesAfter && row.Times != null)
                    row.Times.rectTransform.anchoredPosition = new Vector2(start + icon * 0.5f, 0f);
                // Only the slot holding the single star gets the count's width after it. Every
                // icon after it moves right by that width.
                start += step + (i == row.TimesAfter ? timerWidth : 0f);
            }
            return;
        }

        // The row of level stars and modifier icons for one bar, in place of the game's level rows.
        private static void Icons(EnemyHud.HudData hud, Character c)
        {
            var gui = hud?.m_gui;
            if (gui == null) return;

            var mode = Chosen;
            var on = RarityMods.On(c);
            // When another mod draws level stars here, ours are left out and the game's rows left alone.
            bool defer = CreatureStars.ForeignLevels || ForeignStars(gui);
            // With stars deferred to another mod, or switched off, no stars of ours are drawn.
            int stars = (defer || !Stars) ? 0 : CreatureStars.Of(c);
            // When stars are off and nothing is deferred, the game's level rows are hidden even if
            // no row of ours is shown.
            if (!defer && !Stars)
            {
                if (hud.m_level2 != null) hud.m_level2.gameObject.SetActive(false);
                if (hud.m_level3 != null) hud.m_level3.gameObject.SetActive(false);
            }
            var boss = c.IsBoss();
            // The row is hidden when there are no modifiers and no more than two level stars, or
            // when the mode is Nothing. A boss keeps the row for even one star.
            if ((on == 0 && stars <= 2 && !(boss && stars > 0)) || mode == Show.Nothing)
            {
                if (rows.TryGetValue(gui, out var empty) && empty.Root != null)
                    empty.Root.gameObject.SetActive(false);
                return;
            }
            // The game's rows are hidden only when we draw in their place. While deferring, they
            // are left as they are.
            if (!defer && hud.m_level2 != null) hud.m_level2.gameObject.SetActive(false);
            if (!defer && hud.m_level3 != null) hud.m_level3.gameObject.SetActive(false);

            if (!rows.TryGetValue(gui, out var row) || row.Root == null)
            {
                row = Make(gui, hud.m_level2 != null ? hud.m_level2.gameObject : null,
                    hud.m_level3 != null ? hud.m_level3.gameObject : null,
                    boss && hud.m_name != null ? hud.m_name.rectTransform : null);
                if (row == null) return;
                rows[gui] = row;
            }
            row.Root.gameObject.SetActive(true);
            Scale(row);

            // The boss bar has no level rows to sit under, so it is placed on its own measurement every
            // refresh, not just the ones where the modifiers changed.
            if (boss)
            {
                // The same clamp Scale uses, so the measured offset matches the icon size actually
                // drawn.
                PlaceBossRow(hud, row.Root, Mathf.Clamp(row.BaseSize * AilmentHudBridge.StatusScale, MinimumSize, MaximumSize));
            }

            // Once the row is laid out, its contents are rebuilt only when the modifiers, the
            // display mode or the star count change. Scale above has already caught any change in
            // status sizing, so returning here leaves the icons as they are.
            if (row.Shown == on && row.Was == mode && row.Stars == stars) return;
            row.Shown = on;
            row.Was = mode;
            row.Stars = stars;
            var hue = mode == Show.ColouredStars || mode == Show.ColouredStarsAndNames
                ? CreatureRarity.Hue(CreatureRarity.Of(c)) : Color.white;
            bool asStars = mode == Show.ColouredStars || mode == Show.ColouredStarsAndNames
                || mode == Show.VanillaStars || mode == Show.Names;
            int slot = 0;

            void Put(Sprite art, Color color)
            {
                // Anything beyond the six slots is dropped, and so is any missing sprite. The slot
                // is not used up in either case.
                if (art == null || slot >= row.Icons.Length) return;
                var img = row.Icons[slot++];
                img.sprite = art;
                img.color = color;
                img.gameObject.SetActive(true);
            }

            // One star for one level while there are few of them, then a single star and a count in
            // their place.
            void StarRun(bool compact)
            {
                // With no star sprite found on the bar, or no stars to show, nothing is placed and
                // no count is shown.
                if (row.Star == null || stars <= 0) return;
                if (!compact && stars <= StarsInRow)
                {
                    for (int i = 0; i < stars; i++) Put(row.Star, hue);
                    return;
                }
                Put(row.Star, hue);
                // The index of the single star just placed, so the count is laid out directly
                // after it.
                row.TimesAfter = slot - 1;
                row.Times.text = "×" + stars;
                row.Times.color = hue;
            }

            // This is reset before any star run, so the count stays hidden unless StarRun asks for
            // it in this rebuild.
            row.TimesAfter = -1;

            // Each modifier's own icon, after a single star and its count whenever the stars do not match
            // the icons one for one.
            var arts = new List<Sprite>();
            foreach (var mod in RarityMods.Each(on))
            {
                var name = RarityMods.Icon(mod);
                var art = name != null ? IconRegistry.Maybe(name) : null;
                if (art != null) arts.Add(art);
            }
            if (!asStars && arts.Count > 0)
            {
                // The compact form is used when there are more than five stars, or when the star
                // count differs from the icon count. For example, 3 stars and 2 icons give one
                // star, "×3", then the two icons. Equal counts of five or fewer show the icons
                // alone.
                if (stars > StarsInRow || stars != arts.Count) StarRun(compact: true);
                foreach (var art in arts) Put(art, Color.white);
            }
            else StarRun(compact: false);

            if (row.Times != null) row.Times.gameObject.SetActive(row.TimesAfter >= 0);
            row.Count = slot;
            // Count and TimesAfter may have changed even if the status scale has not. Clearing the
            // remembered scale makes the following Scale call lay the row out again instead of
            // returning early.
            row.Scale = -1f;
            Scale(row);
            // Slots left over from an earlier, longer row are hidden.
            for (int i = slot; i < row.Icons.Length; i++) row.Icons[i].gameObject.SetActive(false);
        }

        private static Sprite VanillaStar()
        {
            if (vanillaStar != null) return vanillaStar;
            var spare = EnemyHud.instance != null && EnemyHud.instance.m_baseHud != null
                ? EnemyHud.instance.m_baseHud.transform : null;
            var level2 = spare != null ? spare.Find("level_2") : null;
            var image = level2 != null && level2.childCount > 0
                ? level2.GetChild(0).GetComponent<Image>() : null;
            vanillaStar = image != null ? image.sprite : null;
            return vanillaStar;
        }

        // Parts of the bar that are ours or the game's own, by name.
        private static readonly string[] GameParts = { "Alerted", "Aware", "level_2", "level_3" };

        private static bool OursByName(Transform t, Transform top)
        {
            for (var p = t; p != null && p != top; p = p.parent)
            {
                // A PT_ prefix anywhere up the chain marks an object as ours.
                if (p.name.StartsWith("PT_", StringComparison.Ordinal)) return true;
                // The game's part names count only for direct children of the bar. A deeper object
                // with the same name is treated as foreign.
                if (p.parent == top && Array.IndexOf(GameParts, p.name) >= 0) return true;
            }
            return false;
        }

        // The star images on a bar that are neither ours nor the game's, by object and sprite name.
        public static string ForeignStarImages(GameObject gui)
        {
            if (gui == null) return "";
            var found = new List<string>();
            rows.TryGetValue(gui, out var own);
            var ourTop = own != null && own.Root != null ? own.Root.transform : null;
            var level2 = gui.transform.Find("level_2");
            var level3 = gui.transform.Find("level_3");
            var stock = VanillaStar();

            foreach (var image in gui.GetComponentsInChildren<Image>(false))
            {
                if (image == null || !image.enabled || image.sprite == null) continue;
                var t = image.transform;
                if (ourTop != null && t.IsChildOf(ourTop)) continue;
                if (level2 != null && t.IsChildOf(level2)) continue;
                if (level3 != null && t.IsChildOf(level3)) continue;
                if (OursByName(t, gui.transform)) continue;

                // The stock star, or a sprite named as a star.
                if (image.sprite == stock
                    || image.sprite.name.IndexOf("star", StringComparison.OrdinalIgnoreCase) >= 0)
                    found.Add(t.name + "(" + image.sprite.name + ")");
            }
            // Returns an empty string when no foreign stars are found.
            return string.Join(", ", found);
        }

        public static string Why(EnemyHud.HudData hud, Character c)
        {
            var gui = hud?.m_gui;
            if (gui == null || c == null) return "no bar";
            seen.TryGetValue(gui, out var au);
            rows.TryGetValue(gui, out var row);
            var ours = row != null && row.Root != null ? row.Root.transform : null;
            var level2 = gui.transform.Find("level_2");
            var level3 = gui.transform.Find("level_3");
            bool Native(Transform t)
            {
                if (ours != null && t.IsChildOf(ours)) return true;
                if (level2 != null && t.IsChildOf(level2)) return true;
                if (level3 != null && t.IsChildOf(level3)) return true;
                return OursByName(t, gui.transform);
            }

            // What is actually drawn up here now, and which part of it is not ours.
            var stock = VanillaStar();
            var foreign = new List<string>();
            foreach (var image in gui.GetComponentsInChildren<Image>(false))
                if (image != null && image.enabled && image.sprite != null && !Native(image.transform)
                    && (image.sprite == stock
                        || image.sprite.name.IndexOf("star", StringComparison.OrdinalIgnoreCase) >= 0))
                    foreign.Add("image " + image.transform.name + "(" + image.sprite.name + ")");
            foreach (var text in gui.GetComponentsInChildren<TMP_Text>(false))
                if (text != null && text.enabled && !Native(text.transform) && !string.IsNullOrEmpty(text.text)
                    && (text.text.IndexOf('★') >= 0 || text.text.IndexOf('☆') >= 0))
                    foreign.Add("text " + text.transform.name + "«" + text.text + "»");

            var on = RarityMods.On(c);
            // One line of diagnostics. It compares the cached answer with a fresh scan that takes
            // no notice of the one-second throttle.
            return $"levels mod {CreatureStars.ForeignLevels}, cached foreign {(au != null ? au.Foreign.ToString() : "-")}, fresh foreign [{string.Join(", ", foreign)}], "
                + $"switch {Stars}, mode {Chosen}, level stars {CreatureStars.Of(c)}, mods {on}, boss {c.IsBoss()}, "
                + "row " + (ours == null ? "none"
                    : "self " + ours.gameObject.activeSelf + " / in hierarchy " + ours.gameObject.activeInHierarchy
                      + ", stars " + row.Stars) + ", "
                + "level_2 parent " + (level2 != null && level2.parent != null
                    ? level2.parent.name + " active " + level2.parent.gameObject.activeInHierarchy : "-");
        }

        // Whether a bar carries someone else's stars, checked at most once a second per bar.
        private sealed class Seen { public float Next; public bool Foreign; }
        private static readonly Dictionary<GameObject, Seen> seen = new Dictionary<GameObject, Seen>();
        private static readonly List<Image> scanImages = new List<Image>();
        private static readonly List<TMP_Text> scanTexts = new List<TMP_Text>();
        private static bool ForeignStars(GameObject gui)
        {
            if (gui == null) return false;
            if (!seen.TryGetValue(gui, out var au)) seen[gui] = au = new Seen();
            // The scan runs at most once a second per bar. Between scans, the last answer is
            // returned.
            if (Time.unscaledTime < au.Next) return au.Foreign;
            au.Next = Time.unscaledTime + 1f;
            // Each scan starts from no foreign stars, so stars that have gone away are noticed.
            au.Foreign = false;

            rows.TryGetValue(gui, out var row);
            var ours = row != null && row.Root != null ? row.Root.transform : null;
            var mine = VanillaStar();
            var level2 = gui.transform.Find("level_2");
            var level3 = gui.transform.Find("level_3");
            bool Native(Transform t)
            {
                if (ours != null && t.IsChildOf(ours)) return true;
                if (level2 != null && t.IsChildOf(level2)) return true;
                if (level3 != null && t.IsChildOf(level3)) return true;
                return OursByName(t, gui.transform);
            }

            // A stock star or a star-named sprite or star text that is not ours; the lists are reused so
            // the scan does not allocate each time.
            gui.GetComponentsInChildren(false, scanImages);
            foreach (var image in scanImages)
            {
                if (image == null || !image.enabled || image.sprite == null || Native(image.transform))
                    continue;
                if (image.sprite == mine
                    || image.sprite.name.IndexOf("star", StringComparison.OrdinalIgnoreCase) >= 0)
                { au.Foreign = true; break; }
            }
            if (!au.Foreign)
            {
                gui.GetComponentsInChildren(false, scanTexts);
                foreach (var text in scanTexts)
                {
                    if (text == null || !text.enabled || Native(text.transform)) continue;
                    var s = text.text;
                    if (string.IsNullOrEmpty(s)) continue;
                    if (s.IndexOf('★') >= 0 || s.IndexOf('☆') >= 0)
                    { au.Foreign = true; break; }
                }
            }
            // The shared lists are emptied so they do not keep this bar's components until the
            // next scan.
            scanImages.Clear();
            scanTexts.Clear();
            // Our row is redrawn on the next refresh.
            if (au.Foreign && row != null) row.Stars = -1;
            return au.Foreign;
        }
    }
}
