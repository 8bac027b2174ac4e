// Stand-in for UnityEngine.Transform (only the members the plugins use): a local pose under an optional parent.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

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

        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.PointToWorld(m_localPosition); }
            set { m_localPosition = m_parent == null ? value : m_parent.PointToLocal(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Transform parent
        {
            get { return m_parent; }
        }

        public int childCount
        {
            get { return m_children.Count; }
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
            }
            m_parent = parent;
            if (parent != null)
            {
                parent.m_children.Add(this);
            }
            // Only position and rotation are restored; localScale is left as it was, unlike Unity,
            // which also adjusts it to keep the world scale.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (parent != null && gameObject.activeInHierarchy)
            {
                Engine.AwakeTree(gameObject);
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.m_children.Find(c => c && c.name == part);
                if (t == null)
                {
                    return null;
                }
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }

        public int GetSiblingIndex()
        {
            // A root gets 0 here, unlike Unity, which gives its index among the scene's root
            // objects.
            return m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        }

        public void SetAsLastSibling()
        {
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
                m_parent.m_children.Add(this);
            }
        }

        // GameObject.AddComponent: a component that needs a RectTransform turns the plain transform into one, in place.
        internal Transform ReplaceWith(System.Type type)
        {
            Transform t = (Transform)System.Activator.CreateInstance(type, true);
            t.m_gameObject = m_gameObject;
            t.m_awoken = m_awoken;
            t.m_parent = m_parent;
            t.m_children = m_children;
            t.m_localPosition = m_localPosition;
            t.m_localRotation = m_localRotation;
            t.m_localScale = m_localScale;
            foreach (Transform child in m_children)
            {
                child.m_parent = t;
            }
            if (m_parent != null)
            {
                m_parent.m_children[m_parent.m_children.IndexOf(this)] = t;
            }
            List<Component> list = m_gameObject.m_components;
            list[list.IndexOf(this)] = t;
            m_destroyed = true;
            return t;
        }

        private Vector3 PointToWorld(Vector3 local)
        {
            return position + rotation * Vector3.Scale(LossyScale(), local);
        }

        private Vector3 PointToLocal(Vector3 world)
        {
            Vector3 s = LossyScale();
            Vector3 v = Quaternion.Inverse(rotation) * (world - position);
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        private Vector3 LossyScale()
        {
            return m_parent == null ? m_localScale : Vector3.Scale(m_parent.LossyScale(), m_localScale);
        }
    }
}
