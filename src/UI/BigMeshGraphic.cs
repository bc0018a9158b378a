/*
 * Splits a UI graphic's geometry into chunks of at most Limit vertices, so that it can draw more
 * vertices than fit in one canvas mesh. UpdateGeometry runs the subclass's OnPopulateMesh into a
 * static VertexHelper. When the result is too big, it reads that helper's private lists by
 * reflection and rebuilds triangles into chunk meshes with remapped indices. The first chunk goes
 * to this graphic's own CanvasRenderer and each later chunk to a child Slice. If a chunk has no
 * slice yet, LateUpdate creates the slice and requests another rebuild. LateUpdate also keeps each
 * slice's active state and material in step with the parent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree.UI
{
    public abstract class BigMeshGraphic : MaskableGraphic
    {
        /// <summary>
        /// Per-chunk vertex cap. A chunk is flushed whenever three more vertices could pass the
        /// cap, so a chunk never holds more than this.
        /// </summary>
        private const int Limit = 60000;
        private static FieldInfo fPos, fCol, fUv0, fUv1, fUv2, fUv3, fNorm, fTan, fIdx;
        /// <summary>
        /// Reflect does its lookup only once: reflected stays true after the first try and
        /// reflectionOk keeps that try's outcome.
        /// </summary>
        private static bool reflected, reflectionOk;

        /// <summary>
        /// slices[k] shows chunk k+1, because chunk 0 is drawn by this graphic itself.
        /// </summary>
        private readonly List<Slice> slices = new List<Slice>();
        private readonly List<Mesh> meshes = new List<Mesh>();
        protected BigMeshGraphic()
        {
        }

        private static readonly VertexHelper big = new VertexHelper();
        private static readonly Dictionary<int, int> sMap = new Dictionary<int, int>();
        private static readonly List<Vector3> sP = new List<Vector3>();
        private static readonly List<Vector3> sN = new List<Vector3>();
        private static readonly List<Color32> sC = new List<Color32>();
        private static readonly List<Vector4> sU0 = new List<Vector4>();
        private static readonly List<Vector4> sU1 = new List<Vector4>();
        private static readonly List<Vector4> sU2 = new List<Vector4>();
        private static readonly List<Vector4> sU3 = new List<Vector4>();
        private static readonly List<Vector4> sT = new List<Vector4>();
        private static readonly List<int> sTri = new List<int>();

        /// <summary>
        /// Number of slices currently showing a chunk, which is the chunk count minus one; it is 0
        /// on the single-mesh path.
        /// </summary>
        private int used;

        /// <summary>
        /// Set when a chunk had no slice to show it, so that LateUpdate creates slices and
        /// rebuilds.
        /// </summary>
        private bool missing;

        protected override void UpdateGeometry()
        {
            big.Clear();
            OnPopulateMesh(big);
            // The plain path is taken when the geometry fits or when the private fields could not
            // be found.
            if (big.currentVertCount <= Limit || !Reflect())
            {
                if (big.currentVertCount > Limit)
                {
                    LogOnce.Say("[BigMesh]",
                        GetType().Name + ": вершин " + big.currentVertCount +
                        ", разрезать не вышло - лишнее не рисуется", true);
                    // With too many vertices and no reflection, the whole mesh is emptied rather
                    // than drawn in part.
                    big.Clear();
                }

                big.FillMesh(workerMesh);
                canvasRenderer.SetMesh(workerMesh);
                used = 0;
                ClearUnused();
                return;
            }

            // These are the helper's full vertex lists; idx holds triangles as consecutive index
            // triples into them.
            List<Vector3> pos = (List<Vector3>)fPos.GetValue(big);
            List<Color32> col = (List<Color32>)fCol.GetValue(big);
            List<Vector4> uv0 = (List<Vector4>)fUv0.GetValue(big);
            List<Vector4> uv1 = (List<Vector4>)fUv1.GetValue(big);
            List<Vector4> uv2 = (List<Vector4>)fUv2.GetValue(big);
            List<Vector4> uv3 = (List<Vector4>)fUv3.GetValue(big);
            List<Vector3> nrm = (List<Vector3>)fNorm.GetValue(big);
            List<Vector4> tan = (List<Vector4>)fTan.GetValue(big);
            List<int> idx = (List<int>)fIdx.GetValue(big);

            Dictionary<int, int> map = sMap;
            List<Vector3> p = sP; List<Color32> c = sC;
            List<Vector4> u0 = sU0, u1 = sU1, u2 = sU2, u3 = sU3;
            List<Vector3> nn = sN; List<Vector4> t = sT;
            List<int> tri = sTri;
            map.Clear(); p.Clear(); c.Clear();
            u0.Clear(); u1.Clear(); u2.Clear(); u3.Clear();
            nn.Clear(); t.Clear(); tri.Clear();
            int part = 0;

            void Flush()
            {
                // Prevents an empty trailing chunk, for example when the last triangle has just
                // filled the previous chunk.
                if (tri.Count == 0) return;
                while (meshes.Count <= part) meshes.Add(new Mesh { name = "PT_BigMesh" });
                Mesh m = meshes[part];
                m.Clear();
                m.SetVertices(p); m.SetColors(c);
                m.SetUVs(0, u0); m.SetUVs(1, u1); m.SetUVs(2, u2); m.SetUVs(3, u3);
                m.SetNormals(nn); m.SetTangents(t);
                m.SetTriangles(tri, 0); m.RecalculateBounds();

                if (part == 0)
                {
                    canvasRenderer.SetMesh(m);
                }
                else if (part - 1 < slices.Count && slices[part - 1] != null)
                {
                    slices[part - 1].Show(m);
                }
                else
                {
                    // This chunk is not shown until LateUpdate adds slices and the rebuild reruns.
                    missing = true;
                }

                part++;

                map.Clear(); p.Clear(); c.Clear();
                u0.Clear(); u1.Clear(); u2.Clear(); u3.Clear();
                nn.Clear(); t.Clear(); tri.Clear();
            }

            // Maps a source vertex index to its index in the current chunk, copying every
            // attribute the first time it is seen. For example, source vertex 70000, first met
            // when the chunk holds 12 vertices, becomes 12, and later triangles reuse 12. Since
            // the map is cleared on Flush, a vertex shared across chunks is copied into each of
            // them.
            int Take(int i)
            {
                int n;
                if (map.TryGetValue(i, out n)) return n;
                n = p.Count;
                map[i] = n;
                p.Add(pos[i]); c.Add(col[i]);
                u0.Add(uv0[i]); u1.Add(uv1[i]); u2.Add(uv2[i]); u3.Add(uv3[i]);
                nn.Add(nrm[i]); t.Add(tan[i]);
                return n;
            }

            // A trailing incomplete triple is ignored.
            for (int i = 0; i + 2 < idx.Count; i += 3)
            {
                // Flushing before adding the triangle keeps all three of its vertices in one
                // chunk.
                if (p.Count + 3 > Limit) Flush();
                tri.Add(Take(idx[i]));
                tri.Add(Take(idx[i + 1]));
                tri.Add(Take(idx[i + 2]));
            }

            Flush();
            // For example, three flushed chunks leave part at 3, so two slices are in use.
            used = part - 1;
            ClearUnused();
            big.Clear();
        }

        /// <summary>
        /// Empties the renderers of slices at or beyond used, so that stale chunks from a larger
        /// earlier mesh are not drawn.
        /// </summary>
        private void ClearUnused()
        {
            for (int i = used; i < slices.Count; i++)
                if (slices[i] != null) slices[i].Hide();
        }

        private void LateUpdate()
        {
            if (missing)
            {
                missing = false;
                // Destroyed slices compare equal to null in Unity and are dropped before new ones
                // are made. Marking vertices dirty reruns UpdateGeometry so that the new slices
                // receive their chunks.
                slices.RemoveAll(s => s == null);
                while (slices.Count < used) slices.Add(MakeSlice());
                SetVerticesDirty();
            }

            bool active = isActiveAndEnabled;
            for (int i = 0; i < slices.Count; i++)
            {
                Slice s = slices[i];
                if (s == null) continue;
                // Slices are shown only while the parent is active and enabled and only if they
                // hold a current chunk.
                bool on = active && i < used;
                if (s.gameObject.activeSelf != on) s.gameObject.SetActive(on);
                if (on && s.material != material) s.material = material;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The chunk meshes belong to this component and are not destroyed with the slice
            // objects.
            foreach (Mesh m in meshes)
                if (m != null) Object.Destroy(m);
        }

        /// <summary>
        /// Child graphic that displays a mesh assigned by its parent. Its own OnPopulateMesh yields
        /// nothing, and UpdateGeometry re-sends the stored mesh so that a rebuild of the slice does
        /// not wipe the chunk.
        /// </summary>
        public class Slice : MaskableGraphic
        {
            private Mesh mesh;

            public void Show(Mesh m)
            {
                mesh = m;
                canvasRenderer.SetMesh(m);
            }

            public void Hide()
            {
                mesh = null;
                canvasRenderer.Clear();
            }

            protected override void UpdateGeometry()
            {
                if (mesh != null) canvasRenderer.SetMesh(mesh);
                else canvasRenderer.Clear();
            }

            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
            }
        }

        private Slice MakeSlice()
        {
            // The slice starts inactive and is stretched over the parent's rect with the same
            // pivot, so chunk coordinates line up with the parent's. Raycasts are disabled on it
            // so that the parent alone receives pointer hits.
            GameObject go = new GameObject("PT_MeshSlice",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Slice));
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.pivot = rectTransform.pivot;
            Slice s = go.GetComponent<Slice>();
            s.raycastTarget = false;
            s.material = material;
            return s;
        }

        /// <summary>
        /// Looks up the VertexHelper private lists by name. It succeeds only if all nine are found.
        /// </summary>
        private static bool Reflect()
        {
            if (reflected) return reflectionOk;
            reflected = true;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            Type helperType = typeof(VertexHelper);
            fPos = helperType.GetField("m_Positions", flags);
            fCol = helperType.GetField("m_Colors", flags);
            fUv0 = helperType.GetField("m_Uv0S", flags);
            fUv1 = helperType.GetField("m_Uv1S", flags);
            fUv2 = helperType.GetField("m_Uv2S", flags);
            fUv3 = helperType.GetField("m_Uv3S", flags);
            fNorm = helperType.GetField("m_Normals", flags);
            fTan = helperType.GetField("m_Tangents", flags);
            fIdx = helperType.GetField("m_Indices", flags);
            reflectionOk = fPos != null && fCol != null && fUv0 != null && fUv1 != null &&
                           fUv2 != null && fUv3 != null && fNorm != null && fTan != null &&
                           fIdx != null;
            return reflectionOk;
        }
    }
}
