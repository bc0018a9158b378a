// Stand-in for the Unity engine: UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RawImage, Text, VertexHelper); values kept, nothing drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255), normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f) };
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<UIVertex> m_verts = new List<UIVertex>();
        readonly List<int> m_indices = new List<int>();
        public int currentVertCount => m_verts.Count;
        public void Clear() { m_verts.Clear(); m_indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { var v = UIVertex.simpleVert; v.position = position; v.color = color; v.uv0 = uv0; m_verts.Add(v); }
        public void AddVert(UIVertex v) => m_verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { m_indices.Add(idx0); m_indices.Add(idx1); m_indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] verts) { int s = currentVertCount; foreach (var v in verts) AddVert(v); AddTriangle(s, s + 1, s + 2); AddTriangle(s + 2, s + 3, s); }
        /// <summary>
        /// Leaves the mesh untouched; Unity copies the collected vertices and indices into it.
        /// </summary>
        public void FillMesh(Mesh mesh) { }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_DefaultUI;
        public static Material defaultGraphicMaterial => s_DefaultUI ??= new Material(Shader.Find("UI/Default"));
        static Mesh s_Mesh;
        protected static Mesh workerMesh => s_Mesh ??= new Mesh();
        protected Material m_Material;
        Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public virtual Material material { get => m_Material != null ? m_Material : defaultGraphicMaterial; set => m_Material = value; }
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => null;
        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// Marking dirty does nothing here, so no rebuild ever runs; Unity registers the graphic
        /// for a canvas rebuild.
        /// </summary>
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        protected virtual void UpdateGeometry() { }
        /// <summary>
        /// Only clears the helper; Unity's Graphic adds a quad covering the pixel-adjusted rect.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin360 { Bottom, Right, Top, Left }
        Sprite m_Sprite, m_OverrideSprite;
        float m_FillAmount = 1f;
        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => m_OverrideSprite ?? m_Sprite; set => m_OverrideSprite = value; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => m_Sprite != null ? m_Sprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture;
    }

    public class Text : MaskableGraphic
    {
        string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
    }
}
