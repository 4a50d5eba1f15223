// Stand-in for Unity (UnityEngine): Transform, the node of the hierarchy (parent, children, local/world placement).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Transform parentT;
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        public virtual Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }
        public Vector3 localEulerAngles { get { return localRot.eulerAngles; } set { localRot = Quaternion.Euler(value); } }
        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
            set { localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return parentT == null ? localRot : parentT.rotation * localRot; }
            set { localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale { get { return parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, localRot, localScl);
                return parentT == null ? m : parentT.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 f = worldPosition - position;
            if (f.magnitude < 1e-6f) return;
            f = f.normalized;
            Vector3 r = Vector3.Cross(worldUp, f);
            if (r.magnitude < 1e-6f) r = Vector3.Cross(new Vector3(0f, 0f, 1f) == f ? new Vector3(1f, 0f, 0f) : new Vector3(0f, 0f, 1f), f);
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            // rotation matrix columns r, u, f -> quaternion
            float m00 = r.x, m11 = u.y, m22 = f.z, tr = m00 + m11 + m22;
            Quaternion q;
            if (tr > 0f)
            {
                float sq = (float)Math.Sqrt(tr + 1f) * 2f;
                q = new Quaternion((u.z - f.y) / sq, (f.x - r.z) / sq, (r.y - u.x) / sq, 0.25f * sq);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float sq = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * sq, (u.x + r.y) / sq, (f.x + r.z) / sq, (u.z - f.y) / sq);
            }
            else if (m11 > m22)
            {
                float sq = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((u.x + r.y) / sq, 0.25f * sq, (f.y + u.z) / sq, (f.x - r.z) / sq);
            }
            else
            {
                float sq = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((f.x + r.z) / sq, (f.y + u.z) / sq, 0.25f * sq, (r.y - u.x) / sq);
            }
            rotation = q;
        }
        internal readonly List<Transform> ChildList = new List<Transform>();

        /// <summary>
        /// Unity logs a warning when the parent of a RectTransform is set through this property;
        /// the stub sets it silently.
        /// </summary>
        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount { get { return ChildList.Count; } }
        public Transform GetChild(int index) { return ChildList[index]; }
        public IEnumerator GetEnumerator() { return ChildList.ToArray().GetEnumerator(); }

        public void SetParent(Transform p) { SetParent(p, true); }
        public virtual void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT)) return;
            for (Transform t = p; t != null; t = t.parentT) if (ReferenceEquals(t, this)) return;
            GameObject go = gameObject;
            bool wasLive = go.Live;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            if (parentT != null) parentT.ChildList.Remove(this);
            parentT = p;
            if (p != null) p.ChildList.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            bool live = go.Live;
            if (wasLive && !live) Lifecycle.Deactivate(go);
            else if (!wasLive && live) Lifecycle.Activate(go);
        }
        internal void TakeOver(Transform old)
        {
            parentT = old.parentT;
            if (parentT != null) { int i = parentT.ChildList.IndexOf(old); parentT.ChildList[i] = this; }
            foreach (var c in old.ChildList) { c.parentT = this; ChildList.Add(c); }
            old.ChildList.Clear();
            CopyPlacement(old);
        }
        static float Div(float a, float b) { return Math.Abs(b) < 1e-9f ? a : a / b; }
        internal virtual void CopyPlacement(Transform from)
        {
            localPosition = from.localPosition; localRot = from.localRot; localScl = from.localScl;
        }
        internal void LinkQuiet(Transform p)
        {
            DetachQuiet();
            parentT = p;
            if (p != null) p.ChildList.Add(this);
        }
        internal void DetachQuiet()
        {
            if (parentT != null) { parentT.ChildList.Remove(this); parentT = null; }
        }

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here, whereas in Unity SetSiblingIndex also
            // reorders root objects within the scene.
            if (parentT == null) return;
            var l = parentT.ChildList;
            l.Remove(this);
            if (index < 0) index = 0;
            if (index > l.Count) index = l.Count;
            l.Insert(index, this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public Transform Find(string path)
        {
            if (path == null) return null;
            Transform cur = this;
            foreach (string part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                if (part == "..") next = cur.parentT;
                else foreach (var c in cur.ChildList) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
        public Transform FindChild(string name) { return Find(name); }
    }

    public class RectTransform : Transform
    {
        Vector2 anchored;
        float z;
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get { return anchored; } set { anchored = value; } }
        public Vector3 anchoredPosition3D { get { return new Vector3(anchored.x, anchored.y, z); } set { anchored = new Vector2(value.x, value.y); z = value.z; } }

        Rect ParentRect { get { return parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0); } }
        Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x, ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return new Vector2(pr.x + pr.width * ax, pr.y + pr.height * ay);
            }
        }
        public override Vector3 localPosition
        {
            get { Vector2 r = AnchorReference; return new Vector3(r.x + anchored.x, r.y + anchored.y, z); }
            set { Vector2 r = AnchorReference; anchored = new Vector2(value.x - r.x, value.y - r.y); z = value.z; }
        }
        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        public Vector2 offsetMin
        {
            get { return new Vector2(anchored.x - sizeDelta.x * pivot.x, anchored.y - sizeDelta.y * pivot.y); }
            set
            {
                Vector2 o = value - offsetMin;
                sizeDelta -= o;
                anchored += new Vector2(o.x * (1 - pivot.x), o.y * (1 - pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get { return new Vector2(anchored.x + sizeDelta.x * (1 - pivot.x), anchored.y + sizeDelta.y * (1 - pivot.y)); }
            set
            {
                Vector2 o = value - offsetMax;
                sizeDelta += o;
                anchored += new Vector2(o.x * pivot.x, o.y * pivot.y);
            }
        }
        internal override void CopyPlacement(Transform from)
        {
            base.CopyPlacement(from);
            if (from is RectTransform r)
            {
                anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; anchored = r.anchored; z = r.z;
            }
        }
    }
}
