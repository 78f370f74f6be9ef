// Stand-in for UnityEngine: Component and Behaviour
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        // The GameObject a component is being created for; read by the constructor so that
        // gameObject is set even while a derived constructor runs.
        [ThreadStatic] internal static GameObject s_nextOwner;

        internal GameObject m_gameObject;

        public Component()
        {
            m_gameObject = s_nextOwner;
            s_nextOwner = null;
        }

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        internal override string GetName() { return m_gameObject != null ? m_gameObject.m_name : m_name; }

        internal override void SetName(string value)
        {
            if (m_gameObject != null) m_gameObject.name = value;
            else m_name = value ?? "";
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentInParent<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb) Engine.RefreshBehaviour(mb);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return !m_destroyed && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy; }
        }
    }
}
