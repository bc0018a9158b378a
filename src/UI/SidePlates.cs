/*
 * Rearranges the inventory panel's side plates every frame from a postfix on the panel's Update,
 * only while its animator reports it visible. The steps run in a fixed order. First comes a
 * one-time reflection search for the other add-on's button fields. Then our plates are stacked
 * under the weight plate and the drop-zone plates are raised above the drop button in draw order.
 * When at least two plates draw anything, a column over the player's zone overrides the stacked
 * positions. All measuring uses each plate's drawn art, not its rect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree.UI;

/// <summary>
/// Keeps the side plates of the inventory panel in order: ours go in a row under the weight, drop-zone plates are kept
/// above the drop button, and the plates are spread in a column down the player's zone. When the quick stack mod is loaded,
/// its buttons are read off its static fields by name and laid in a row after its star button.
/// </summary>
static class SidePlates
{
    /// <summary>
    /// Scratch buffer for GetWorldCorners, overwritten by each measuring call, so its values must
    /// be read before the next call.
    /// </summary>
    static readonly Vector3[] corners = new Vector3[4];

    /// <summary>Our plates that go under the weight.</summary>
    static readonly string[] Ours = { "TrashMode" };

    /// <summary>Read once off the other mod: its buttons' components (static fields).</summary>
    static bool searched;
    static FieldInfo star, sort, restock, quickStack;

    static void Find()
    {
        // Set before searching, so the search runs only once, even when the add-on is absent or
        // some of its types fail to load.
        searched = true;
        Assembly a = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "QuickStackStore");
        if (a == null) return;
        IEnumerable<System.Type> types;
        try { types = a.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null); }   // keep the types that did load
        foreach (System.Type t in types)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only static fields typed as a Component can hold a button; matching is then by
                // field name alone.
                if (!typeof(Component).IsAssignableFrom(f.FieldType)) continue;
                switch (f.Name)
                {
                    case "favoritingTogglingButton": star = f; break;
                    case "sortInventoryButton": sort = f; break;
                    case "restockAreaButton": restock = f; break;
                    case "quickStackAreaButton": quickStack = f; break;
                }
            }
        Gear.Module.Log("Side plates: quick stack mod found, star " + (star != null) + ", sort " + (sort != null)
            + ", restock " + (restock != null) + ", quick stack " + (quickStack != null));
    }

    /// <summary>The component of its button on this very panel, if it is alive.</summary>
    static RectTransform Get(FieldInfo f)
    {
        // Null when the field wasn't found, holds nothing or a non-component, its object is
        // destroyed (Unity's bool check) or is inactive.
        if (!(f?.GetValue(null) is Component c) || !c || !c.gameObject.activeInHierarchy) return null;
        return c.transform as RectTransform;
    }

    /// <summary>Our row right under the weight, in the order of the buttons themselves.</summary>
    static void Stack(RectTransform weight)
    {
        Transform panel = weight.parent;
        if (!panel) return;
        if (!Shown(weight, panel, out Rect under)) return;            // the weight draws nothing - nothing to hang under
        float y = under.yMin;
        foreach (string n in Ours)
        {
            if (!(panel.Find(n) is RectTransform p) || !p.gameObject.activeInHierarchy) continue;
            // A lower sibling index is drawn first, so the plate ends up underneath the weight
            // where they overlap.
            if (p.GetSiblingIndex() > weight.GetSiblingIndex()) p.SetSiblingIndex(weight.GetSiblingIndex());   // drawn before the weight
            if (!Shown(p, panel, out Rect b)) continue;
            // Each plate's drawn top goes 8% of the weight's drawn height below the previous
            // bottom. Example: weight bottom -100, height 50, plate top -90 gives dy = -100 - 4 +
            // 90 = -14; the next plate hangs from this one's bottom shifted by the same dy.
            float dy = y - under.height * 0.08f - b.yMax;
            Lift(p, panel, dy);
            y = b.yMin + dy;
        }
        // the purse goes before the weight too
        if (panel.Find("Purse") is Transform purse && purse.GetSiblingIndex() > weight.GetSiblingIndex())
            purse.SetSiblingIndex(weight.GetSiblingIndex());
    }

    static string dropLogged;
    /// <summary>
    /// A click goes to the topmost control, so our plates near the drop button are kept above it: a plate that shares
    /// the button's parent is moved after it; for a plate in another branch the button is moved before that branch.
    /// With no common parent this is logged once.
    /// </summary>
    static void AboveDrop(InventoryGui gui, Transform panel)
    {
        Transform drop = gui.m_dropButton ? gui.m_dropButton.transform : null;
        if (!drop) return;
        foreach (string n in new[] { "TrashMode", "Purse" })
        {
            Transform plate = panel.Find(n);
            if (!plate) continue;
            // Under one parent a higher sibling index draws later, so the plate sits on top and
            // takes the click.
            if (plate.parent == drop.parent)                                 // one box - in front of the drop button
            {
                if (plate.GetSiblingIndex() < drop.GetSiblingIndex()) plate.SetSiblingIndex(drop.GetSiblingIndex());
                continue;
            }
            // another branch of the panel: go up to the piece right under the common parent, and put the drop button before it
            Transform under = plate;
            while (under && under.parent != drop.parent) under = under.parent;
            // under is null when the walk ran past the root without meeting the drop button's
            // parent.
            if (under)
            {
                if (drop.GetSiblingIndex() > under.GetSiblingIndex()) drop.SetSiblingIndex(under.GetSiblingIndex());
            }
            else if (dropLogged == null || !dropLogged.Split(',').Contains(n))
            {
                // Every logged name is kept, so the same plate is not logged again on the
                // following frames.
                dropLogged = dropLogged == null ? n : dropLogged + "," + n;
                Gear.Module.Log("Side plates: " + n + " under " + plate.parent.name + ", drop area under " + (drop.parent ? drop.parent.name : "-") + " - no common parent");
            }
        }
    }

    /// <summary>
    /// The element's drawn box in the frame of space: the element's own rect may be small while its art is wide.
    /// Only enabled, visible graphics whose objects are active up to the plate count; text is left out.
    /// </summary>
    internal static bool Shown(RectTransform plate, Transform space, out Rect box)
    {
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        // Inactive children are included so that On can judge each graphic against the plate
        // itself.
        foreach (Graphic g in plate.GetComponentsInChildren<Graphic>(true))
        {
            if (!g.enabled || g is TMP_Text || g.color.a < 0.02f || !On(g.transform, plate)) continue;
            RectTransform rt = g.rectTransform;
            if (rt.rect.width <= 1f || rt.rect.height <= 1f) continue;       // too small to be a drawn thing
            rt.GetWorldCorners(corners);
            foreach (Vector3 w in corners)
            {
                Vector3 l = space.InverseTransformPoint(w);
                x0 = Mathf.Min(x0, l.x); y0 = Mathf.Min(y0, l.y); x1 = Mathf.Max(x1, l.x); y1 = Mathf.Max(y1, l.y);
            }
        }
        // With nothing counted the min and max stay crossed, so the box is empty and false is
        // returned.
        box = x0 <= x1 ? Rect.MinMaxRect(x0, y0, x1, y1) : default;
        return x0 <= x1;
    }

    static bool On(Transform t, Transform plate)
    {
        // Walks up to the plate; any inactive object on the way hides the graphic, and a graphic
        // outside the plate, whose walk ends at null, counts as hidden. The plate's own active
        // state is left to the callers.
        while (t && t != plate)
        {
            if (!t.gameObject.activeSelf) return false;
            t = t.parent;
        }
        return t == plate;
    }

    /// <summary>Moves the element by dy along the vertical of space.</summary>
    static void Lift(RectTransform rt, Transform space, float dy)
    {
        if (Mathf.Abs(dy) < 0.01f) return;                // a tiny step is noise, not alignment
        // dy is given in space's units, so it is turned into a world offset before moving; this
        // keeps the step right when space is scaled.
        rt.position += space.TransformVector(new Vector3(0f, dy, 0f));
    }

    static Rect Box(RectTransform rt, Transform space)
    {
        rt.GetWorldCorners(corners);
        // Corners 0 and 2 are opposite corners; min and max are taken because a rotated or
        // mirrored space may swap them.
        Vector2 min = space.InverseTransformPoint(corners[0]), max = space.InverseTransformPoint(corners[2]);
        return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
    }


    /// <summary>True when this frame the plates were laid in a column.</summary>
    internal static bool Columned;

    /// <summary>
    /// Trash mode, the armour box, the purse and the weight, when at least two of them are shown, are spread down
    /// the height of the player's zone. Not while a trash window is open.
    /// </summary>
    static void Column(InventoryGui gui, RectTransform weight)
    {
        Columned = false;
        if (!(weight.parent is RectTransform panel)) return;
        // While the trash window is open the plates stay where Stack put them, and Columned stays
        // false.
        if (panel.Find("Trash") is RectTransform t && t.gameObject.activeSelf) return;   // a trash window is open
        RectTransform zone = gui.m_player ? gui.m_player : panel;
        List<RectTransform> plates = new List<RectTransform>();
        void Take(Transform tr)
        {
            if (tr is RectTransform rt && rt.gameObject.activeInHierarchy) plates.Add(rt);
        }
        Take(panel.Find("TrashMode"));
        Take(gui.m_armor ? gui.m_armor.transform.parent : null);
        Take(panel.Find("Purse"));
        // The weight is always a candidate; the list order is the top-to-bottom order of the
        // column.
        plates.Add(weight);
        List<Rect> r = new List<Rect>();
        List<RectTransform> kept = new List<RectTransform>();
        foreach (RectTransform p in plates)
            if (Shown(p, panel, out Rect b)) { kept.Add(p); r.Add(b); }
        if (kept.Count < 2) return;                   // a single plate needs no column
        Rect bar = Box(zone, panel);
        float[] tops = Spread(bar.yMax, bar.yMin, r.ConvertAll(b => b.height));
        for (int i = 0; i < kept.Count; i++) Lift(kept[i], panel, tops[i] - r[i].yMax);
        Columned = true;
    }

    /// <summary>Upper edges of the plates: the one below starts one gap lower than the one above ends.</summary>
    const float MinGap = 4f;

    internal static float[] Spread(float top, float bottom, IList<float> heights)
    {
        int n = heights.Count;
        float[] tops = new float[n];
        if (n == 0) return tops;
        float sum = 0;
        foreach (float h in heights) sum += h;
        // The spare height is split into n gaps, half a gap above the first plate and half below
        // the last. Example: top 200, bottom 0, three plates of 40 give gap 26.7 and tops 186.7,
        // 120 and 53.3.
        float gap = (top - bottom - sum) / n, y = top - gap * 0.5f;
        // Example: three plates of 80 in the same 200 give a negative gap, so the gap is 4 from
        // top 200: tops 200, 116 and 32, the last ending at -48, below the zone.
        if (gap < MinGap) { gap = MinGap; y = top; }      // too little room: the least gap from the top, the overflow goes out
        for (int i = 0; i < n; i++) { tops[i] = y; y -= heights[i] + gap; }
        return tops;
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    static class Tick
    {
        [HarmonyPriority(Priority.Last)]   // after the other postfixes
        static void Postfix(InventoryGui __instance)
        {
            try
            {
                if (!__instance.m_animator.GetBool("visible") || !__instance.m_weight) return;
                if (!searched) Find();
                // The weight plate is the parent of the weight field's object; its parent in turn
                // is the panel where all plates are looked up.
                RectTransform weight = (RectTransform)__instance.m_weight.transform.parent;
                Stack(weight);                                         // ours in a row under the weight
                AboveDrop(__instance, weight.parent);                  // the drop-zone plates above the drop button
                Column(__instance, weight);                            // the plates down the player's zone
                if (star == null) return;                              // without the mod there is nothing of theirs
                Transform trash = weight.parent.parent ? weight.parent.parent.Find("Trash") : null;
                if (trash && trash.gameObject.activeSelf) trash.gameObject.SetActive(false);   // with their buttons the trash window is hidden

                RectTransform a = Get(star);
                if (!a) return;
                a.GetWorldCorners(corners);
                float x = corners[2].x;
                float y = (corners[0].y + corners[2].y) * 0.5f;
                // Example: a star 40 wide gives a gap of 4.8; each button's left edge goes one gap
                // after the previous right edge and its middle goes to the star's middle, all in
                // world units.
                float gap = (corners[2].x - corners[0].x) * 0.12f;
                foreach (RectTransform r in new[] { Get(sort), Get(restock), Get(quickStack) })
                {
                    if (!r) continue;
                    r.GetWorldCorners(corners);
                    float w = corners[2].x - corners[0].x;
                    r.position += new Vector3(x + gap - corners[0].x, y - (corners[0].y + corners[2].y) * 0.5f, 0f);
                    x += gap + w;
                }
            }
            catch (Exception e) { Gear.Module.Log("Side plates: " + e.Message); }   // the panel renders regardless
        }
    }
}
