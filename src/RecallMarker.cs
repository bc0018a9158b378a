/*
 * Draws the recall marker for the local player's thrown weapon while it is in flight. Attach puts
 * the component on the flight's own GameObject. On the first usable LateUpdate it builds outline
 * shells over the projectile's meshes and creates a label parented to the HUD. Every LateUpdate
 * after that moves the label to the weapon's screen point and rewrites the rounded distance to the
 * owner. The two materials are shared by all markers, while each marker owns its own shells and
 * label and removes them through Gone.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using PassiveTree.UI;
using System.Collections.Generic;

namespace PassiveTree
{
    // Marks the local player's recalled thrown weapon in flight: an unlit
    // outline copy of its mesh, a dimmer copy that shows through cover, and a
    // screen label with the live distance to the owner.
    public sealed class RecallMarker : MonoBehaviour
    {
        /// <summary>
        /// Rim and Hidden share a hue and differ only in alpha, so the part of the weapon behind
        /// cover reads as the same marker, only fainter.
        /// </summary>
        static readonly Color Rim = new Color(1f, 0.78f, 0.32f, 0.9f);
        // Seen-through-cover copy: dimmer.
        static readonly Color Hidden = new Color(1f, 0.78f, 0.32f, 0.35f);
        /// <summary>
        /// Shared by every marker and made at most once; tried makes creation a single attempt, so
        /// with the shader missing every later call returns false at once.
        /// </summary>
        static Material rimMat, hiddenMat;
        static bool tried;

        ThrownFlight flight;
        TextMeshProUGUI label;
        /// <summary>
        /// Set once a projectile with a visual was found, even when the materials failed, so Build
        /// runs at most once per marker.
        /// </summary>
        bool built;

        /// <summary>
        /// Components die with their GameObject, so the marker ends with the flight;
        /// transform.position below is the flight's position.
        /// </summary>
        internal static RecallMarker Attach(ThrownFlight f)
        {
            var m = f.gameObject.AddComponent<RecallMarker>();
            m.flight = f;
            return m;
        }

        // Both materials are built once; the hidden copy draws only where the
        // mesh is behind something.
        static bool Materials()
        {
            if (tried) return rimMat != null;
            tried = true;
            // Inverted hull: the copy is enlarged by 1.12 and its front faces are culled, so only
            // a band of back faces shows around the silhouette, and LessEqual keeps that band to
            // unoccluded pixels. Queue 3990 draws it before the hidden copy at 3991.
            rimMat = Make(Rim, CompareFunction.LessEqual, CullMode.Front, 3990);
            // Greater passes only where the scene is already nearer than the mesh, that is where
            // the weapon is behind something, and that region is filled with the dim color at
            // scale 1.00.
            hiddenMat = Make(Hidden, CompareFunction.Greater, CullMode.Back, 3991);
            return rimMat != null;
        }

        static Material Make(Color c, CompareFunction test, CullMode cull, int queue)
        {
            Shader sh = GameShaders.Find("Hidden/Internal-Colored");
            // Without the shader no material is made, and Materials then reports failure.
            if (sh == null) return null;
            var m = new Material(sh) { name = "PT recall outline", renderQueue = queue };
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_Cull", (int)cull);
            // No depth writes, so the shells never hide each other or the real mesh from later
            // depth tests.
            m.SetInt("_ZWrite", 0);
            m.SetInt("_ZTest", (int)test);
            m.SetColor("_Color", c);
            return m;
        }

        // Colored copies of every rendered mesh of the projectile's visual,
        // parented to the original meshes so they follow the flight.
        void Build()
        {
            var proj = flight != null ? flight.Projectile : null;
            // Returns before setting built, so a projectile whose visual is not ready yet is
            // searched for again next frame.
            if (proj == null || proj.m_visual == null) return;
            built = true;
            if (!Materials()) return;
            foreach (var mf in proj.m_visual.GetComponentsInChildren<MeshFilter>(true))
            {
                // Filters without a mesh or a MeshRenderer get no shell; each kept mesh gets two
                // children that share its mesh asset.
                if (mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null) continue;
                Shell(mf, "PT_RecallRim", rimMat, 1.12f);
                Shell(mf, "PT_RecallHidden", hiddenMat, 1.00f);
            }
        }

        readonly List<GameObject> made = new List<GameObject>();

        void Shell(MeshFilter src, string name, Material mat, float scale)
        {
            var o = new GameObject(name);
            // Passing false keeps an identity local transform, so the shell sits exactly on its
            // source and follows it in flight.
            o.transform.SetParent(src.transform, false);
            o.transform.localScale = Vector3.one * scale;
            o.AddComponent<MeshFilter>().sharedMesh = src.sharedMesh;
            var r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            made.Add(o);
        }

        /// <summary>
        /// False both before Build and when materials or renderable meshes were unavailable.
        /// </summary>
        public bool Outlined { get { return made.Count > 0; } }
        public string Label { get { return label != null && label.gameObject.activeSelf ? label.text : ""; } }

        void LateUpdate()
        {
            // A destroyed flight compares equal to null under Unity's overloaded operator, so this
            // also covers the projectile ending; in that case the marker removes itself.
            if (flight == null || flight.Owner != Player.m_localPlayer) { Gone(); return; }
            if (!built) Build();
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;

            if (label == null) label = MakeLabel();
            if (label == null) return;
            // The label sits 0.7 m above the weapon.
            Vector3 worldPos = transform.position + Vector3.up * 0.7f;
            Vector3 sp = cam.WorldToScreenPoint(worldPos);
            bool show = sp.z > 0f; // behind the camera's plane -> hide
            label.gameObject.SetActive(show);
            if (!show) return;
            // Screen pixels are written straight into the label's position, with the depth
            // dropped.
            label.rectTransform.position = new Vector3(sp.x, sp.y, 0f);
            float m = Vector3.Distance(flight.Owner.transform.position, transform.position);
            // Example: an owner 12.6 m away gives Mathf.RoundToInt 13, which the fallback format
            // turns into "13 m".
            label.text = string.Format(L.Id("ui.recall.distance", "{0} m"), Mathf.RoundToInt(m));
        }

        static TextMeshProUGUI MakeLabel()
        {
            var hud = Hud.instance;
            if (hud == null) return null;
            var go = new GameObject("PT_RecallDistance", typeof(RectTransform));
            // Parented under the HUD. The centered pivot and the 120 by 30 size set below center
            // the text on the screen point.
            go.transform.SetParent(hud.transform, false);
            // The head-up text's own font and material.
            TMP_FontAsset font = hud.m_healthText != null && hud.m_healthText.font != null
                ? hud.m_healthText.font : UiKit.Font();
            TextMeshProUGUI t = UiKit.TextOn(go, font);
            // The health text's material is copied only when that same font is in use, because the
            // material has to match the font's atlas.
            if (hud.m_healthText != null && hud.m_healthText.font == font)
            {
                try { t.fontSharedMaterial = hud.m_healthText.fontSharedMaterial; }
                catch { /* fall back to the font's own material, set above */ }
            }
            t.fontSize = 18f;
            t.fontStyle = FontStyles.Bold;
            t.color = new Color(1f, 0.86f, 0.5f, 1f);
            t.alignment = TextAlignmentOptions.Center;
            // Without a raycast target the floating label never catches UI clicks.
            t.raycastTarget = false;
            RectTransform rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(120f, 30f);
            return t;
        }

        internal void Gone()
        {
            // Clearing the label field and the made list means a second call finds nothing left to
            // destroy. The this != null check skips Destroy when the component is already gone.
            if (label != null) { Destroy(label.gameObject); label = null; }
            foreach (var o in made) if (o != null) Destroy(o);
            made.Clear();
            if (this != null) Destroy(this);
        }

        void OnDestroy()
        {
            // The label lives under the HUD, outside the flight's hierarchy, so it has to be
            // removed here even when the marker is destroyed without Gone; the shells sit under
            // the projectile's meshes.
            if (label != null) Destroy(label.gameObject);
        }
    }
}
