// Stand-in for UnityEngine: GameObject, PrimitiveType and SceneManagement.Scene
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only isLoaded is kept. Unity's Scene also exposes name, path, buildIndex and handle, none of
    /// which exist here.
    /// </summary>
    public struct Scene
    {
        private bool m_loaded;

        internal Scene(bool loaded)
        {
            m_loaded = loaded;
        }

        public bool isLoaded
        {
            get { return m_loaded; }
        }
    }
}

namespace UnityEngine
{
    public enum PrimitiveType
    {
        /// <summary>
        /// Only Cube is defined here, while Unity's PrimitiveType also has Sphere, Capsule,
        /// Cylinder, Plane and Quad.
        /// </summary>
        Cube = 3,
    }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal int m_layer;
        internal bool m_isPrefabAsset;

        public GameObject(string name)
        {
            m_name = name ?? "";
            m_transform = (Transform)CreateComponent(typeof(Transform));
            m_components.Add(m_transform);
        }

        // A GameObject without a Transform yet; the cloner adds the components itself.
        internal GameObject(string name, bool bare)
        {
            m_name = name ?? "";
        }

        // Set on prefab assets: nothing under them runs, and their scene is not loaded.
        internal bool IsPrefabAsset
        {
            get { return m_isPrefabAsset; }
            set
            {
                if (m_isPrefabAsset == value) return;
                m_isPrefabAsset = value;
                Engine.RefreshHierarchy(this);
            }
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public int layer
        {
            get { return m_layer; }
            // Any int is stored here. Unity accepts only layers 0 to 31 and reports an error for
            // other values.
            set { m_layer = value; }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        internal GameObject ParentObject
        {
            get { return m_transform != null && m_transform.m_parent != null ? m_transform.m_parent.m_gameObject : null; }
        }

        // Active in a loaded scene: itself and every ancestor active, and not under a prefab asset.
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (GameObject g = this; g != null; g = g.ParentObject)
                {
                    if (!g.m_activeSelf || g.m_isPrefabAsset) return false;
                }
                return true;
            }
        }

        // Itself and every ancestor active (prefab assets included); used by the component searches.
        internal bool ActiveChain
        {
            get
            {
                for (GameObject g = this; g != null; g = g.ParentObject)
                {
                    if (!g.m_activeSelf) return false;
                }
                return true;
            }
        }

        internal bool InPrefabAsset
        {
            get
            {
                for (GameObject g = this; g != null; g = g.ParentObject)
                {
                    if (g.m_isPrefabAsset) return true;
                }
                return false;
            }
        }

        public SceneManagement.Scene scene
        {
            get { return new SceneManagement.Scene(!m_destroyed && !InPrefabAsset); }
        }

        public void SetActive(bool value)
        {
            // A destroyed GameObject is silently ignored here, unlike Unity, which throws
            // MissingReferenceException when a destroyed object is used.
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            Engine.RefreshHierarchy(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.CreateCube();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal Component CreateComponent(Type type)
        {
            Component.s_nextOwner = this;
            try
            {
                Component c = (Component)Activator.CreateInstance(type, true);
                c.m_gameObject = this;
                return c;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                Component.s_nextOwner = null;
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            // Returns null for a destroyed GameObject, where Unity throws
            // MissingReferenceException. [DisallowMultipleComponent] is not checked either, so a
            // second copy of such a component is added, which Unity refuses.
            if (m_destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (m_transform.GetType() == componentType || componentType == typeof(Transform)) return m_transform;
                return ReplaceTransform(componentType);
            }
            foreach (Type required in RequiredComponents(componentType))
            {
                if (!required.IsAbstract && GetComponent(required) == null) AddComponent(required);
            }
            Component c = CreateComponent(componentType);
            m_components.Add(c);
            if (c is MonoBehaviour mb) Engine.RefreshBehaviour(mb);
            return c;
        }

        private static readonly Dictionary<Type, Type[]> s_required = new Dictionary<Type, Type[]>();

        // The types named by [RequireComponent] on the component type and its bases.
        private static Type[] RequiredComponents(Type type)
        {
            if (s_required.TryGetValue(type, out Type[] list)) return list;
            List<Type> found = new List<Type>();
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (r.m_Type0 != null) found.Add(r.m_Type0);
                if (r.m_Type1 != null) found.Add(r.m_Type1);
                if (r.m_Type2 != null) found.Add(r.m_Type2);
            }
            list = found.ToArray();
            s_required[type] = list;
            return list;
        }

        // AddComponent<RectTransform>() swaps the plain Transform for the new one in place.
        private Transform ReplaceTransform(Type type)
        {
            Transform old = m_transform;
            Transform t = (Transform)CreateComponent(type);
            t.m_localPosition = old.m_localPosition;
            t.m_localRotation = old.m_localRotation;
            t.m_localScale = old.m_localScale;
            t.m_parent = old.m_parent;
            t.m_children = old.m_children;
            if (t.m_parent != null)
            {
                int i = t.m_parent.m_children.IndexOf(old);
                if (i >= 0) t.m_parent.m_children[i] = t;
            }
            foreach (Transform child in t.m_children) child.m_parent = t;
            m_components[m_components.IndexOf(old)] = t;
            m_transform = t;
            old.m_parent = null;
            old.m_children = new List<Transform>();
            old.MarkDestroyed();
            return t;
        }

        public T GetComponent<T>()
        {
            List<Component> list = m_components;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is T t) return t;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            List<Component> list = m_components;
            for (int i = 0; i < list.Count; i++)
            {
                if (type.IsInstanceOfType(list[i])) return list[i];
            }
            return null;
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !ActiveChain) return default(T);
            return FindInChildren<T>(this, includeInactive);
        }

        private static T FindInChildren<T>(GameObject g, bool includeInactive)
        {
            T found = g.GetComponent<T>();
            if (found != null) return found;
            List<Transform> children = g.m_transform.m_children;
            for (int i = 0; i < children.Count; i++)
            {
                GameObject c = children[i].m_gameObject;
                if (!includeInactive && !c.m_activeSelf) continue;
                found = FindInChildren<T>(c, includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> result = new List<T>();
            if (includeInactive || ActiveChain) CollectInChildren(this, includeInactive, result);
            return result.ToArray();
        }

        private static void CollectInChildren<T>(GameObject g, bool includeInactive, List<T> result)
        {
            foreach (Component comp in g.m_components)
            {
                if (comp is T t) result.Add(t);
            }
            List<Transform> children = g.m_transform.m_children;
            for (int i = 0; i < children.Count; i++)
            {
                GameObject c = children[i].m_gameObject;
                if (!includeInactive && !c.m_activeSelf) continue;
                CollectInChildren(c, includeInactive, result);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (GameObject g = this; g != null; g = g.ParentObject)
            {
                if (!includeInactive && !g.ActiveChain) continue;
                T found = g.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        // The GameObject and all its descendants, parents before children.
        internal void CollectHierarchy(List<GameObject> result)
        {
            result.Add(this);
            List<Transform> children = m_transform.m_children;
            for (int i = 0; i < children.Count; i++) children[i].m_gameObject.CollectHierarchy(result);
        }
    }
}
