// Stand-in for the engine's Transform and RectTransform: a parent/child hierarchy with position, rotation and scale.
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentRef;
        internal List<Transform> children = new();
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Vector3 position
        {
            get => parentRef == null ? localPos : parentRef.TransformPoint(localPos);
            set => localPosition = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentRef == null ? localRot : parentRef.rotation * localRot;
            set => localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentRef == null ? localScl : Vector3.Scale(parentRef.lossyScale, localScl);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        /// <summary>
        /// Scales by lossyScale and then rotates. This matches Unity only while no ancestor with
        /// non-uniform scale is rotated against its children, because Unity applies the full
        /// local-to-world matrix; position and InverseTransformPoint share this shortcut.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => Vector3.Scale(Inverse(lossyScale), Quaternion.Inverse(rotation) * (p - position));
        private static Vector3 Inverse(Vector3 s) => new(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            if ((worldPosition - position).sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(worldPosition - position, worldUp);
        }
        public void Rotate(Vector3 eulers, Space space = Space.Self) =>
            rotation = space == Space.Self ? rotation * Quaternion.Euler(eulers) : Quaternion.Euler(eulers) * rotation;
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle, Space space = Space.Self) =>
            rotation = space == Space.Self ? rotation * Quaternion.AngleAxis(angle, axis) : Quaternion.AngleAxis(angle, axis) * rotation;

        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentRef != null) t = t.parentRef; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A transform with no parent is left where it is; in Unity the sibling index also orders
        /// the root objects of a scene.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (parentRef == null) return;
            parentRef.children.Remove(this);
            parentRef.children.Insert(System.Math.Clamp(index, 0, parentRef.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentRef) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p.destroyed) p = null;
            // Nothing stops p from being this transform or one of its descendants, which would
            // make a cycle here; Unity refuses such a parent and logs an error.
            if (ReferenceEquals(p, parentRef)) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            parentRef?.children.Remove(this);
            parentRef = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
            }
            Host.RefreshTree(go);
        }

        // A name finds a direct child; "a/b" walks down through direct children.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.go.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        internal void CopyLocal(Transform from)
        {
            localPos = from.localPos; localRot = from.localRot; localScl = from.localScl;
        }

        // Adding a RectTransform to a GameObject replaces its Transform in place.
        internal void BecomeRect()
        {
            var rect = new RectTransform { go = go };
            rect.CopyLocal(this);
            rect.parentRef = parentRef;
            if (parentRef != null) parentRef.children[parentRef.children.IndexOf(this)] = rect;
            rect.children = children;
            foreach (Transform c in children) c.parentRef = rect;
            go.components[go.components.IndexOf(this)] = rect;
            go.transformRef = rect;
            destroyed = true;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition
        {
            // Reads and writes the x and y of localPosition directly; Unity measures
            // anchoredPosition from the anchor reference point, so the two agree only when the
            // anchors sit at the parent's pivot.
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parentRef is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-Vector2.Scale(size, pivot), size);
            }
        }
    }
}
