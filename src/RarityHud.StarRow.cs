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
    public static partial class RarityHud
    {

        private const int StarsInRow = 5;

        // Size with the ailments row, so the stars size with the text they sit on the side of.
        private sealed partial class Row
        {
            public Sprite Star;
            public float Scale = -1f;
            public float BaseStep, BaseSize;
            public int Stars = -1, Count, TimesAfter = -1;
        }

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
    }
}
