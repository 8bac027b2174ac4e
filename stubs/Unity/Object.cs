// Stand-in for UnityEngine.Object (only the members the plugins use).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        private static int s_nextId;
        private int m_instanceId = ++s_nextId;
        private string m_objectName = "";
        internal bool m_destroyed;

        public Object()
        {
            Engine.Track(this);
        }

        public virtual string name
        {
            get { return m_objectName; }
            set { m_objectName = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && !this;
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        public static implicit operator bool(Object o)
        {
            return o is not null && !o.m_destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        // As in Unity, the object goes at the end of the frame (or after t seconds), not at once.
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            Engine.DestroyLater(obj, Time.time + Mathf.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj)
        {
            Engine.DestroyNow(obj);
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Engine.Clone(original, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Engine.Clone(original, parent);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)Engine.Clone(original, parent, instantiateInWorldSpace);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = (T)Engine.Clone(original, null);
            Transform t = clone is GameObject g ? g.transform : clone is Component c ? c.transform : null;
            if (t != null)
            {
                t.SetPositionAndRotation(position, rotation);
            }
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            return Engine.FindAll(type, includeInactive).FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Engine.FindAll(typeof(T), false).Cast<T>().ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // The sort mode is ignored here, so the InstanceID ordering that Unity applies when
            // asked is never done.
            return FindObjectsOfType<T>();
        }

        internal Object ShallowCopy()
        {
            Object o = (Object)MemberwiseClone();
            o.m_instanceId = ++s_nextId;
            o.m_destroyed = false;
            Engine.Track(o);
            return o;
        }
    }
}
