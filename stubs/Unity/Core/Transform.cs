// Stand-in for the Unity engine: Transform and RectTransform (hierarchy, local and world TRS).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        Vector3 m_localPosition;
        Quaternion m_localRotation = Quaternion.identity;
        Vector3 m_localScale = Vector3.one;

        internal virtual void TakeFrom(Transform o)
        {
            m_parent = o.m_parent; m_children = o.m_children;
            m_localPosition = o.m_localPosition; m_localRotation = o.m_localRotation; m_localScale = o.m_localScale;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(o)] = this;
            foreach (var c in m_children) c.m_parent = this;
        }
        internal IEnumerable<Transform> SelfAndBelow()
        {
            yield return this;
            foreach (var c in m_children.ToArray()) foreach (var d in c.SelfAndBelow()) yield return d;
        }
        internal void DetachFromParent() { m_parent?.m_children.Remove(this); m_parent = null; }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Matrix4x4 localToWorldMatrix => m_parent == null ? Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale) : m_parent.localToWorldMatrix * Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        /// <summary>
        /// Never set by this stub, unlike Unity, which sets it true whenever the transform changes.
        /// </summary>
        public bool hasChanged { get; set; }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { m_localPosition = localPosition; m_localRotation = localRotation; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = m_localRotation * Vector3.Scale(m_localScale, p) + m_localPosition;
            return m_parent == null ? v : m_parent.TransformPoint(v);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo) => position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Translate(Vector3 translation, Transform relativeTo) => position += relativeTo ? relativeTo.TransformDirection(translation) : translation;
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) m_localRotation = m_localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) m_localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) { if (target) LookAt(target.position, Vector3.up); }
        public void LookAt(Transform target, Vector3 worldUp) { if (target) LookAt(target.position, worldUp); }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp); }

        public Transform parent { get => m_parent; set => SetParent(value); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public int hierarchyCount => System.Linq.Enumerable.Count(root.SelfAndBelow());
        /// <summary>
        /// Stored only; it has no effect here.
        /// </summary>
        public int hierarchyCapacity { get; set; }
        public Transform GetChild(int index) => m_children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, this) || ReferenceEquals(p, m_parent)) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            var wasActive = gameObject != null ? gameObject.activeInHierarchy : true;
            DetachFromParent();
            if (p != null) { m_parent = p; p.m_children.Add(this); }
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = m_parent == null ? Vector3.one : m_parent.lossyScale;
                m_localScale = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
            }
            if (gameObject != null && gameObject.activeInHierarchy != wasActive)
            {
                if (wasActive) foreach (var b in gameObject.Behaviours()) b.CallOff();
                else gameObject.AwakeTree();
            }
        }
        public void DetachChildren() { foreach (var c in m_children.ToArray()) c.SetParent(null); }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (ReferenceEquals(t, p)) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform hit = null;
                foreach (var c in t.m_children) if (c.name == part) { hit = c; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        /// <summary>
        /// Roots give 0 here, whereas Unity gives their index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // Roots are not reordered here, unlike Unity, which reorders scene roots.
            if (m_parent == null) return;
            var l = m_parent.m_children; l.Remove(this);
            l.Insert(Math.Max(0, Math.Min(index, l.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition
        {
            get { var p = ParentSize(); return (Vector2)localPosition - Vector2.Scale(p, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot)) + Vector2.Scale(ParentPivot(), p); }
            set { var p = ParentSize(); var lp = value + Vector2.Scale(p, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot)) - Vector2.Scale(ParentPivot(), p); localPosition = new Vector3(lp.x, lp.y, localPosition.z); }
        }
        public Vector3 anchoredPosition3D { get { var a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); } set { anchoredPosition = value; var l = localPosition; l.z = value.z; localPosition = l; } }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public Rect rect
        {
            get
            {
                var s = sizeDelta + Vector2.Scale(ParentSize(), anchorMax - anchorMin);
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }
        Vector2 ParentSize() => parent is RectTransform rt ? rt.rect.size : Vector2.zero;
        Vector2 ParentPivot() => parent is RectTransform rt ? rt.pivot : Vector2.zero;
        internal override void TakeFrom(Transform o) { base.TakeFrom(o); }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var sd = sizeDelta; var p = ParentSize();
            int i = (int)axis;
            sd[i] = size - p[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            var amin = anchorMin; var amax = anchorMax; amin[axis] = amax[axis] = end ? 1f : 0f; anchorMin = amin; anchorMax = amax;
            var sd = sizeDelta; sd[axis] = size; sizeDelta = sd;
            var ap = anchoredPosition; ap[axis] = end ? -inset - size * (1f - pivot[axis]) : inset + size * pivot[axis]; anchoredPosition = ap;
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin); fourCornersArray[1] = new Vector3(r.xMin, r.yMax);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax); fourCornersArray[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
        /// <summary>
        /// No-op, since rect and anchoredPosition are computed from current values on every read.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
    }
}
