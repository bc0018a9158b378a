// Stand-in for the Unity engine: Mesh, MeshFilter and the renderers (they keep what is set; nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View = 0, Local = 1, TransformZ = 1 }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// Getters hand back the stored array itself, not a copy as in Unity, so editing a returned
        /// array edits the mesh.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true, even after UploadMeshData(true), which in Unity makes the mesh unreadable.
        /// </summary>
        public bool isReadable => true;
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        /// <summary>
        /// Only channel 0 is kept; other channels are dropped, where Unity stores several UV
        /// channels.
        /// </summary>
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        public void SetUVs(int channel, List<Vector4> uvs) { if (channel == 0) uv = uvs.ConvertAll(v => (Vector2)v).ToArray(); }
        public void SetUVs(int channel, List<Vector3> uvs) { if (channel == 0) uv = uvs.ConvertAll(v => (Vector2)v).ToArray(); }
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => colors = inColors.ConvertAll(c => (Color)c).ToArray();
        /// <summary>
        /// submesh and calculateBounds are ignored: there is one shared index list, and bounds are
        /// not updated as Unity does by default.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => this.triangles = triangles;
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => this.triangles = triangles.ToArray();
        public void SetTriangles(int[] triangles, int submesh) => this.triangles = triangles;
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public int[] GetTriangles(int submesh) => triangles;
        /// <summary>
        /// Empty: normals are not computed, unlike Unity.
        /// </summary>
        public void RecalculateNormals() { }
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public void MarkDynamic() { }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
        /// <summary>
        /// mesh and sharedMesh are one slot here; Unity's mesh getter gives an instance copy.
        /// </summary>
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Always false; in Unity it is true while a camera sees the renderer.
        /// </summary>
        public bool isVisible => false;
        Bounds? m_bounds;
        public Bounds bounds { get => m_bounds ?? new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero); set => m_bounds = value; }
        public Bounds localBounds { get; set; }
        /// <summary>
        /// Same object as sharedMaterial; Unity's material getter gives an instanced copy.
        /// </summary>
        public Material material { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = new[] { value }; }
        public Material sharedMaterial { get => material; set => material = value; }
        public Material[] materials { get => (Material[])m_materials.Clone(); set => m_materials = value ?? new Material[0]; }
        public Material[] sharedMaterials { get => materials; set => materials = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int rendererPriority { get; set; }
        public bool forceRenderingOff { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(m_materials); }
        public void GetSharedMaterials(List<Material> m) => GetMaterials(m);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        /// <summary>
        /// Blend shape weights are not stored: reads give 0 and writes are dropped.
        /// </summary>
        public float GetBlendShapeWeight(int index) => 0f;
        public void SetBlendShapeWeight(int index, float value) { }
        /// <summary>
        /// Leaves the mesh unchanged; Unity fills it with the skinned result.
        /// </summary>
        public void BakeMesh(Mesh mesh) { }
        public void BakeMesh(Mesh mesh, bool useScale) { }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_points = new Vector3[0];
        public int positionCount { get => m_points.Length; set => Array.Resize(ref m_points, value); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        internal override Object CloneObject(Transform parent) { var c = (LineRenderer)base.CloneObject(parent); c.m_points = (Vector3[])m_points.Clone(); return c; }
        public void SetPosition(int index, Vector3 position) => m_points[index] = position;
        public Vector3 GetPosition(int index) => m_points[index];
        public void SetPositions(Vector3[] positions) { m_points = (Vector3[])positions.Clone(); }
        public int GetPositions(Vector3[] positions) { Array.Copy(m_points, positions, Math.Min(positions.Length, m_points.Length)); return m_points.Length; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool autodestruct { get; set; }
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        /// <summary>
        /// No trail is recorded: the count is always 0 and AddPosition is ignored.
        /// </summary>
        public int positionCount => 0;
        public int GetPositions(Vector3[] positions) => 0;
        public Vector3 GetPosition(int index) => Vector3.zero;
        public void AddPosition(Vector3 position) { }
        public void Clear() { }
    }
}
