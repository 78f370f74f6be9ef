// Stand-in for UnityEngine: Transform (hierarchy, local and world placement) and RectTransform
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition = Vector3.zero;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set { m_localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_localRotation; }
            set { m_localRotation = value; }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; }
        }

        /// <summary>
        /// Unity also lets parent be assigned; this stub only reads it.
        /// </summary>
        public Transform parent
        {
            get { return m_parent; }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        public int childCount
        {
            get { return m_children.Count; }
        }

        /// <summary>
        /// An out-of-range index throws the list's ArgumentOutOfRangeException here, while Unity
        /// throws its own out-of-bounds exception.
        /// </summary>
        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        public bool IsChildOf(Transform parent)
        {
            if (IsNull(parent)) return false;
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        public IEnumerator GetEnumerator()
        {
            return m_children.ToArray().GetEnumerator();
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (IsNull(parent)) parent = null;
            if (ReferenceEquals(parent, m_parent)) return;
            if (parent != null && parent.IsChildOf(this))
            {
                System.Console.WriteLine("Cannot parent " + name + " under its own child " + parent.name);
                return;
            }
            Vector3 wp = Vector3.zero;
            Quaternion wr = Quaternion.identity;
            Vector3 ws = Vector3.one;
            if (worldPositionStays)
            {
                wp = position;
                wr = rotation;
                ws = lossyScale;
            }
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                if (parent == null)
                {
                    m_localScale = ws;
                }
                else
                {
                    Vector3 ps = parent.lossyScale;
                    m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                }
            }
            Engine.RefreshHierarchy(m_gameObject);
        }

        private static float Div(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }

        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition); }
            set { m_localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        /// <summary>
        /// This is a per-axis product of local scales that ignores rotation, whereas Unity derives
        /// lossyScale from the world matrix, so results differ under rotated parents with
        /// non-uniform scale.
        /// </summary>
        public Vector3 lossyScale
        {
            get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        // The inverse of localToWorldMatrix, built from the inverse of each level's T*R*S.
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = m_localScale;
                Matrix4x4 inv = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(Div(1f, s.x), Div(1f, s.y), Div(1f, s.z)))
                    * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(m_localRotation), Vector3.one)
                    * Matrix4x4.TRS(-m_localPosition, Quaternion.identity, Vector3.one);
                return m_parent == null ? inv : inv * m_parent.worldToLocalMatrix;
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchoredPosition = new Vector2(0f, 0f);
        internal Vector2 m_sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin
        {
            get { return m_anchorMin; }
            set { m_anchorMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return m_anchorMax; }
            set { m_anchorMax = value; }
        }

        public Vector2 pivot
        {
            get { return m_pivot; }
            set { m_pivot = value; }
        }

        public Vector2 anchoredPosition
        {
            get { return m_anchoredPosition; }
            set { m_anchoredPosition = value; }
        }

        public Vector2 sizeDelta
        {
            get { return m_sizeDelta; }
            set { m_sizeDelta = value; }
        }

        // The lower-left corner relative to the lower-left anchor.
        public Vector2 offsetMin
        {
            get
            {
                return new Vector2(m_anchoredPosition.x - m_sizeDelta.x * m_pivot.x,
                    m_anchoredPosition.y - m_sizeDelta.y * m_pivot.y);
            }
            set
            {
                Vector2 cur = offsetMin;
                float dx = value.x - cur.x;
                float dy = value.y - cur.y;
                m_sizeDelta = new Vector2(m_sizeDelta.x - dx, m_sizeDelta.y - dy);
                m_anchoredPosition = new Vector2(m_anchoredPosition.x + dx * (1f - m_pivot.x),
                    m_anchoredPosition.y + dy * (1f - m_pivot.y));
            }
        }

        // The upper-right corner relative to the upper-right anchor.
        public Vector2 offsetMax
        {
            get
            {
                return new Vector2(m_anchoredPosition.x + m_sizeDelta.x * (1f - m_pivot.x),
                    m_anchoredPosition.y + m_sizeDelta.y * (1f - m_pivot.y));
            }
            set
            {
                Vector2 cur = offsetMax;
                float dx = value.x - cur.x;
                float dy = value.y - cur.y;
                m_sizeDelta = new Vector2(m_sizeDelta.x + dx, m_sizeDelta.y + dy);
                m_anchoredPosition = new Vector2(m_anchoredPosition.x + dx * m_pivot.x,
                    m_anchoredPosition.y + dy * m_pivot.y);
            }
        }
    }
}
