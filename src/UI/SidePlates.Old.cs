/*
 * Runs after every InventoryGui update while the window is visible and lays out the side panels
 * around the weight display. It stacks our panels under the weight panel, orders our panels and
 * the purse to draw above the drop button, then spreads a column of panels over the player panel's
 * height. When the QuickStackStore assembly is loaded, its button fields are found once by
 * reflection, its Trash panel is hidden, and its sort, restock and quick-stack buttons are lined
 * up right of its favouriting button. All measuring goes through Shown, which bounds only visible
 * non-text graphics. Exceptions are caught and logged so the game's update continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree.UI
{
    /// <summary>
    /// Боковые панели окна инвентаря: наши плашки встают под весом и рисуются поверх кнопки выброса,
    /// столбец панелей раскладывается по высоте окна игрока. Если стоит мод быстрой сортировки,
    /// его кнопки выстраиваются в ряд справа от кнопки избранного.
    ///
    /// Ставим после обновления окна игрой, последним постфиксом.
    /// </summary>
    static class SidePlates
    {
        /// <summary>
        /// Set on the first search, so Find runs once even when the mod is absent.
        /// </summary>
        static bool searched;
        static System.Reflection.FieldInfo star;
        static System.Reflection.FieldInfo sort;
        static System.Reflection.FieldInfo restock;
        static System.Reflection.FieldInfo quickStack;
        /// <summary>
        /// Comma-joined names already reported as sharing no parent with the drop button.
        /// </summary>
        static string dropLogged;

        /// <summary>
        /// True only when the latest Column call moved at least two panels; each call first resets
        /// it.
        /// </summary>
        internal static bool Columned;

        const float MinGap = 4f;

        static void Find()
        {
            searched = true;
            // Matches by simple assembly name; when absent, all four fields stay null and Tick
            // stops right after Column.
            System.Reflection.Assembly qs = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "QuickStackStore");
            if (qs == null)
                return;
            IEnumerable<Type> types;
            try
            {
                types = qs.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the search goes on over the ones that did.
                types = ex.Types.Where(t => t != null);
            }
            foreach (Type t in types)
                foreach (System.Reflection.FieldInfo f in t.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    // Only static fields of a Component type count; a later field with the same
                    // name in another type replaces an earlier match.
                    if (!typeof(Component).IsAssignableFrom(f.FieldType))
                        continue;
                    switch (f.Name)
                    {
                        case "favoritingTogglingButton": star = f; break;
                        case "sortInventoryButton": sort = f; break;
                        case "restockAreaButton": restock = f; break;
                        case "quickStackAreaButton": quickStack = f; break;
                    }
                }
            Gear.Module.Log("Side plates: quick stack mod found, star " + (star != null) + ", sort " + (sort != null) + ", restock " + (restock != null) + ", quick stack " + (quickStack != null));
        }

        static RectTransform Get(System.Reflection.FieldInfo f)
        {
            Component c = f?.GetValue(null) as Component;
            // Returns null for a missing field, a non-Component or destroyed value, or a button
            // inactive in the hierarchy.
            return c && c.gameObject.activeInHierarchy ? c.transform as RectTransform : null;
        }

        static void Stack(RectTransform weight)
        {
            Transform space = weight.parent;
            if (!space)
                return;
            Rect wBox;
            if (!Shown(weight, space, out wBox))
                return;
            // cursor is the bottom edge of the last placed panel, starting at the weight's visible
            // bottom.
            float cursor = wBox.yMin;

            // свои панели встают под весом сверху вниз и в иерархии идут раньше веса
            foreach (string name in Ours)
            {
                RectTransform p = space.Find(name) as RectTransform;
                if (!p || !p.gameObject.activeInHierarchy)
                    continue;
                // Taking the weight's index places the panel just before it, so the weight draws
                // over it.
                if (p.GetSiblingIndex() > weight.GetSiblingIndex())
                    p.SetSiblingIndex(weight.GetSiblingIndex());
                Rect pBox;
                if (!Shown(p, space, out pBox))
                    continue;
                // Puts the panel's top 8% of the weight height below the cursor: weight yMin -50
                // and height 40 give a target top of -53.2, so a panel top at -10 gets fix -43.2.
                float fix = cursor - wBox.height * 0.08f - pBox.yMax;
                Lift(p, space, fix);
                cursor = pBox.yMin + fix;
            }

            // The purse is only reordered, never moved.
            Transform purse = space.Find("Purse");
            if (purse && purse.GetSiblingIndex() > weight.GetSiblingIndex())
                purse.SetSiblingIndex(weight.GetSiblingIndex());
        }

        /// <summary>Наши панели рисуются поверх кнопки выброса.</summary>
        static void AboveDrop(InventoryGui gui, Transform panel)
        {
            Transform drop = gui.m_dropButton ? gui.m_dropButton.transform : null;
            if (!drop)
                return;
            foreach (string name in new[] { "TrashMode", "Purse" })
            {
                Transform p = panel.Find(name);
                if (!p)
                    continue;
                if (p.parent == drop.parent)
                {
                    // Taking the drop button's index puts the panel right after it, so the panel
                    // draws on top.
                    if (p.GetSiblingIndex() < drop.GetSiblingIndex())
                        p.SetSiblingIndex(drop.GetSiblingIndex());
                    continue;
                }
                Transform mod = p;
                // Climbs to the ancestor sharing the drop button's parent, then moves the drop
                // button before that ancestor.
                while (mod && mod.parent != drop.parent)
                    mod = mod.parent;
                if (mod)
                {
                    if (drop.GetSiblingIndex() > mod.GetSiblingIndex())
                        drop.SetSiblingIndex(mod.GetSiblingIndex());
                }
                else if (dropLogged == null || !dropLogged.Split(',').Contains(name))
                {
                    // Remembering every logged name stops the same message from repeating every frame.
                    dropLogged = dropLogged == null ? name : dropLogged + "," + name;
                    Gear.Module.Log("Side plates: " + name + " under " + p.parent.name + ", drop area under " + (drop.parent ? drop.parent.name : "-") + " - no common parent");
                }
            }
        }

        /// <summary>
        /// Shared scratch buffer that Shown, Box and Tick all refill, so its contents hold only
        /// until the next GetWorldCorners call.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Names of panels Stack places under the weight, in top-to-bottom order.
        /// </summary>
        static readonly string[] Ours = { "TrashMode" };

        /// <summary>
        /// Граница занятого места панели в координатах space. Считаем по видимым Graphic-ам:
        /// без текста, без почти прозрачных, выключенных и вырожденных по размеру.
        /// </summary>
        internal static bool Shown(RectTransform plate, Transform space, out Rect box)
        {
            // Bounds start inverted, so when no graphic qualifies x0 stays above x1 and the method
            // returns false with an empty box.
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (Graphic g in plate.GetComponentsInChildren<Graphic>(true))
            {
                // On rejects graphics with an inactive object between them and the plate; the
                // plate's own active state is not checked.
                if (!g.enabled || g is TMP_Text || g.color.a < 0.02f || !On(g.transform, plate))
                    continue;
                RectTransform rt = g.rectTransform;
                // Graphics 1 unit or thinner on either side are ignored.
                if (rt.rect.width <= 1f || rt.rect.height <= 1f)
                    continue;
                rt.GetWorldCorners(corners);
                foreach (Vector3 c in corners)
                {
                    // Converting all four corners keeps the bounds axis-aligned in space even
                    // under rotation or scaling.
                    Vector3 p = space.InverseTransformPoint(c);
                    x0 = Mathf.Min(x0, p.x);
                    y0 = Mathf.Min(y0, p.y);
                    x1 = Mathf.Max(x1, p.x);
                    y1 = Mathf.Max(y1, p.y);
                }
            }
            box = x0 <= x1 ? Rect.MinMaxRect(x0, y0, x1, y1) : default(Rect);
            return x0 <= x1;
        }

        static bool On(Transform t, Transform plate)
        {
            for (; t && t != plate; t = t.parent)
                if (!t.gameObject.activeSelf)
                    return false;
            // True only when the walk reaches plate without meeting an inactive object.
            return t == plate;
        }

        static void Lift(RectTransform rt, Transform space, float dy)
        {
            // Shifts under 0.01 units are skipped, so a panel already in place is not rewritten
            // every frame.
            if (Mathf.Abs(dy) < 0.01f)
                return;
            // dy is in space's local units; TransformVector turns it into a world offset including
            // scale.
            rt.position += space.TransformVector(new Vector3(0f, dy, 0f));
        }

        static Rect Box(RectTransform rt, Transform space)
        {
            rt.GetWorldCorners(corners);
            // Corners 0 and 2 are opposite corners; min and max keep the rect valid if the axes
            // are flipped.
            Vector2 a = space.InverseTransformPoint(corners[0]), b = space.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        static void Column(InventoryGui gui, RectTransform weight)
        {
            Columned = false;
            RectTransform space = weight.parent as RectTransform;
            if (!space)
                return;
            RectTransform trash = space.Find("Trash") as RectTransform;
            // No column while the mod's Trash panel is active; Tick hides it after Column, so the
            // layout applies from the next frame.
            if (trash != null && trash.gameObject.activeSelf)
                return;

            // The column is spread over the player panel, or over the whole space when there is
            // none.
            RectTransform kit = gui.m_player ? gui.m_player : space;
            List<RectTransform> column = new List<RectTransform>();
            Action<Transform> take = delegate (Transform t)
            {
                RectTransform rt = t as RectTransform;
                if (rt != null && rt.gameObject.activeInHierarchy)
                    column.Add(rt);
            };
            take(space.Find("TrashMode"));
            take(gui.m_armor ? gui.m_armor.transform.parent : null);
            take(space.Find("Purse"));
            // The weight always joins the column; the other panels only when active in the
            // hierarchy.
            column.Add(weight);

            List<Rect> boxes = new List<Rect>();
            List<RectTransform> kept = new List<RectTransform>();
            foreach (RectTransform rt in column)
            {
                Rect box;
                if (!Shown(rt, space, out box))
                    continue;
                kept.Add(rt);
                boxes.Add(box);
            }
            // With fewer than two visible panels there is nothing to spread and Columned stays
            // false.
            if (kept.Count < 2)
                return;
            Rect kitBox = Box(kit, space);
            float[] place = Spread(kitBox.yMax, kitBox.yMin, boxes.ConvertAll(delegate (Rect b) { return b.height; }));
            for (int i = 0; i < kept.Count; i++)
                Lift(kept[i], space, place[i] - boxes[i].yMax);
            Columned = true;
        }

        /// <summary>
        /// Раскладка столбца от верха до низа бокса с равными зазорами. Если зазор выходит меньше
        /// MinGap, ставим MinGap и начинаем от самого верха.
        /// </summary>
        internal static float[] Spread(float top, float bottom, IList<float> heights)
        {
            int n = heights.Count;
            float[] place = new float[n];
            if (n == 0)
                return place;
            float total = 0f;
            foreach (float h in heights)
                total += h;

            // Free height is split into n gaps, with half a gap above the first panel: top 100,
            // bottom 0 and heights 30 and 30 give gap 20 and tops 90 and 40. With heights summing
            // to 98 the gap is 1, so MinGap 4 is used from the very top and the column runs past
            // the bottom.
            float gap = (top - bottom - total) / n;
            float cursor = top - gap * 0.5f;
            if (gap < MinGap)
            {
                gap = MinGap;
                cursor = top;
            }
            for (int i = 0; i < n; i++)
            {
                place[i] = cursor;
                cursor -= heights[i] + gap;
            }
            return place;
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        static class Tick
        {
            /// <summary>
            /// Last priority makes this run after other postfixes, so its positions are the ones
            /// kept.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(InventoryGui __instance)
            {
                try
                {
                    // Stops when the animator reports the window hidden or there is no weight
                    // text.
                    if (!__instance.m_animator.GetBool("visible") || !__instance.m_weight)
                        return;
                    if (!searched)
                        Find();
                    // The weight panel is the parent of the weight text; a failed cast throws and
                    // is logged below.
                    RectTransform weight = (RectTransform)__instance.m_weight.transform.parent;
                    Stack(weight);
                    AboveDrop(__instance, weight.parent);
                    Column(__instance, weight);

                    // Without the favouriting button field there is no mod row to lay out.
                    if (star == null)
                        return;

                    // плашку Trash этого мода прячем
                    Transform trash = weight.parent ? weight.parent.Find("Trash") : null;
                    if (trash && trash.gameObject.activeSelf)
                        trash.gameObject.SetActive(false);

                    RectTransform first = Get(star);
                    if (!first)
                        return;
                    first.GetWorldCorners(corners);
                    // Row layout starts at the right edge of the favouriting button.
                    float left = corners[2].x;
                    float mid = (corners[0].y + corners[2].y) * 0.5f;
                    // Gap is 12% of that button's width: width 50 gives gap 6, so a 40-wide sort
                    // button starts 6 past its right edge, and the next button starts 46 further
                    // on, each centered on the same height.
                    float gap = (corners[2].x - corners[0].x) * 0.12f;
                    RectTransform[] plates = { Get(sort), Get(restock), Get(quickStack) };
                    foreach (RectTransform p in plates)
                    {
                        if (!p)
                            continue;
                        p.GetWorldCorners(corners);
                        float w = corners[2].x - corners[0].x;
                        Vector3 d = new Vector3(left + gap - corners[0].x, mid - (corners[0].y + corners[2].y) * 0.5f, 0f);
                        p.position += d;
                        left += gap + w;
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged; the frame's remaining layout is skipped.
                    Gear.Module.Log("Side plates: " + ex.Message);
                }
            }
        }
    }
}
