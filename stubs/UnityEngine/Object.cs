// Stand-in for UnityEngine: Object (instance ids, fake null, Destroy, Instantiate, object registry)
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
    }

    public class Object
    {
        internal static List<Object> s_live = new List<Object>();
        private static int s_nextId;

        internal int m_instanceId;
        internal int m_liveIndex = -1;
        internal bool m_destroyed;
        internal bool m_destroying;
        internal string m_name = "";

        public Object()
        {
            Register();
        }

        // Gives the object its id and enters it in the registry (also used for objects made without a constructor).
        internal void Register()
        {
            m_instanceId = ++s_nextId;
            m_liveIndex = s_live.Count;
            s_live.Add(this);
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return m_name; }

        internal virtual void SetName(string value) { m_name = value ?? ""; }

        public int GetInstanceID() { return m_instanceId; }

        public override string ToString()
        {
            if (m_destroyed) return "null";
            return name + " (" + GetType().FullName + ")";
        }

        internal static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a);
            bool bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        // Takes the object out of the registry and makes it compare equal to null.
        internal void MarkDestroyed()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            int i = m_liveIndex;
            if (i < 0 || i >= s_live.Count || !ReferenceEquals(s_live[i], this))
            {
                i = s_live.IndexOf(this);
            }
            if (i >= 0)
            {
                int last = s_live.Count - 1;
                Object moved = s_live[last];
                s_live[i] = moved;
                moved.m_liveIndex = i;
                s_live.RemoveAt(last);
            }
            m_liveIndex = -1;
        }

        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in s_live)
            {
                if (!(o is T t)) continue;
                if (o is GameObject go && !go.activeInHierarchy) continue;
                if (o is Component c && (c.m_gameObject == null || !c.m_gameObject.activeInHierarchy)) continue;
                found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject || original is Component)
            {
                Transform t = original is GameObject g ? g.transform : ((Component)(Object)original).transform;
                return (T)Cloner.Clone(original, t.position, t.rotation, false);
            }
            return (T)Cloner.CloneAsset(original);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original is GameObject || original is Component)
            {
                return (T)Cloner.Clone(original, position, rotation, false);
            }
            return (T)Cloner.CloneAsset(original);
        }

        // A copy that is a prefab asset from the start: no Awake/OnEnable ever runs on it.
        internal static GameObject InstantiateAsPrefab(GameObject original)
        {
            return (GameObject)Cloner.Clone(original, null, null, true);
        }
    }
}
