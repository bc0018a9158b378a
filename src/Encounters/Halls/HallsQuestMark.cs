/*
 * Shows or hides a quest mark above a pedestal. The mark is a clone of a raven's exclamation
 * object, found once among the scene prefabs and scaled to 0.7 units tall. If no usable one
 * exists, a gold "!" TextMeshPro is used instead. Either way the mark is kept under the ceiling,
 * given FaceCamera, and stored on the pedestal's Mark so later calls reuse it.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>The pedestal's "quest here" mark - the ravens' "!", or an own text mark.</summary>
    public static class HallsQuestMark
    {
        /// <summary>
        /// Cached exclamation object. looked records that a search has run, so a failed search is
        /// not repeated and every later mark is a text one.
        /// </summary>
        static GameObject source;
        static bool looked;

        // An own mark when no prefab carries one - a plain "!" high above the pedestal.
        static GameObject OwnMark(Transform parent)
        {
            var go = new GameObject("PT_HallsQuestMark");
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshPro>();
            var skill = InventoryGui.instance != null ? InventoryGui.instance.m_recipeName : null;
            // Borrows the font of the inventory's recipe-name text when it exists; otherwise
            // TextMeshPro's default font stays.
            if (skill != null && skill.font != null) { t.font = skill.font; t.fontSharedMaterial = skill.fontSharedMaterial; }
            t.text = "!";
            t.fontSize = 9;
            t.fontStyle = FontStyles.Bold;
            t.alignment = TextAlignmentOptions.Center;
            t.color = new Color(1f, 0.82f, 0.3f);   // quest gold
            t.outlineWidth = 0.25f;
            t.outlineColor = new Color32(30, 18, 6, 255);
            t.rectTransform.sizeDelta = new Vector2(1f, 1.4f);
            return go;
        }

        static GameObject Source
        {
            get
            {
                if (source != null || looked) return source;
                // looked stays false here, so the search runs again on a later call.
                if (ZNetScene.instance == null) return null;   // no scene yet: look again later
                looked = true;
                // the known raven prefabs first, then any prefab carrying a Raven
                foreach (string n in new[] { "Ravens", "Hugin", "Munin", "Raven" })
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(n);
                    Raven r = prefab == null ? null : prefab.GetComponentInChildren<Raven>(true);
                    if (r != null && r.m_exclamation != null) { source = r.m_exclamation; break; }
                }
                // The full prefab scan runs only when none of the named prefabs had an
                // exclamation.
                if (source == null)
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        Raven r = prefab == null ? null : prefab.GetComponentInChildren<Raven>(true);
                        if (r != null && r.m_exclamation != null) { source = r.m_exclamation; break; }
                    }
                if (source == null) Plugin.Log?.LogWarning("[Чертоги] знак «!» воронов не найден - свой знак");
                return source;
            }
        }

        public static void Set(HallsProp p, bool want)
        {
            if (p == null) return;
            // Hiding only deactivates the mark; it is kept for the next show.
            if (!want) { if (p.Mark != null) p.Mark.SetActive(false); return; }
            if (p.Mark == null)
            {
                BoxCollider col = p.GetComponent<BoxCollider>();
                // Top of the pedestal's box collider in its local units, or 2 when there is none.
                float topY = col != null ? col.center.y + col.size.y / 2f : 2f;
                // The mark goes 0.55 above the top, capped by the ray below. For example, with
                // topY 1.2 the ray starts at 0.6; a ceiling hit 1.4 up gives 1.4 + 0.6 - 0.45 =
                // 1.55 instead of 1.75. Hits on the pedestal's own children are ignored.
                float ideal = topY + 0.55f;
                // keep the mark clear of the ceiling above it
                if (Physics.Raycast(p.transform.position + Vector3.up * (topY * 0.5f), Vector3.up, out RaycastHit hit, 8f,
                    LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), QueryTriggerInteraction.Ignore)
                    && !hit.collider.transform.IsChildOf(p.transform))
                    ideal = Mathf.Min(ideal, hit.distance + topY * 0.5f - 0.45f);
                GameObject found = Source;
                GameObject mark = null;
                if (found != null)
                {
                    mark = Object.Instantiate(found, p.transform, false);
                    mark.SetActive(true);
                    // Network views are removed at once, so the copy stays a plain local object.
                    foreach (ZNetView v in mark.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(v);
                    // Particle renderers are left alone and kept out of the size measure; all
                    // other renderers are switched on.
                    var rs = mark.GetComponentsInChildren<Renderer>(true).Where(r => !(r is ParticleSystemRenderer)).ToList();
                    foreach (Renderer r in rs) { r.enabled = true; r.gameObject.SetActive(true); }
                    mark.transform.localPosition = Vector3.zero;
                    mark.transform.localRotation = Quaternion.identity;
                    mark.transform.localScale = Vector3.one;
                    // Height comes from the combined world bounds at unit local scale, so scaling
                    // by 0.7 / height makes the mark 0.7 world units tall. With no renderers,
                    // height stays 0 and the clone is rejected.
                    float height = 0f;
                    if (rs.Count > 0)
                    {
                        Bounds b = rs[0].bounds;
                        foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                        height = b.size.y;
                    }
                    if (height < 0.01f || height > 50f) { Object.DestroyImmediate(mark); mark = null; }  // unusable size
                    else mark.transform.localScale = Vector3.one * (0.7f / height);
                }
                // Falls back to the text mark when there is no source or its size was rejected.
                if (mark == null) mark = OwnMark(p.transform);
                mark.name = "PT_HallsQuestMark";
                mark.AddComponent<FaceCamera>();
                // The mark is never placed lower than 1.2, even when the ceiling cap asks for
                // less.
                mark.transform.localPosition = new Vector3(0f, Mathf.Max(1.2f, ideal), 0f);
                mark.transform.localRotation = Quaternion.identity;
                p.Mark = mark;
            }
            // Reactivates a mark hidden by an earlier call.
            if (!p.Mark.activeSelf) p.Mark.SetActive(true);
        }
    }
}
