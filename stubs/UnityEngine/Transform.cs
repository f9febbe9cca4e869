// Stand-in for the Unity engine's Transform and RectTransform, written for this project: a
// hierarchy with local position, rotation and scale, and the world-space conversions src/ uses.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform m_parent;
        private List<Transform> m_children = new List<Transform>();
        /// <summary>
        /// These are fields here, so a single component such as localPosition.x can be assigned
        /// directly; in Unity they are properties and such an assignment does not compile.
        /// </summary>
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal List<Transform> Children => m_children;
        internal void ResetHierarchy(Transform parent)
        {
            m_children = new List<Transform>();
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
        }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int i) => m_children[i];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool before = gameObject.activeInHierarchy;
            SetParentSilently(p, worldPositionStays);
            Engine.ActiveChanged(gameObject, before);
        }

        internal void SetParentSilently(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, null) || !p) p = null;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == other) return true;
            return false;
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_parent == null ? inParent : m_parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

    }

    /// <summary>A UI element's transform; the layout fields are only held.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        /// <summary>
        /// Unlike Unity, where offsetMin and offsetMax are worked out from anchoredPosition,
        /// sizeDelta and pivot and setting them changes those, here they are separate fields.
        /// </summary>
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }
}
