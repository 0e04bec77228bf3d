// Stand-in for the Unity engine: UnityEngine.GameObject (components, activation, destruction of its hierarchy). Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> m_Components = new List<Component>();
        private readonly Transform m_Transform;
        private bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.Attach(this);
            m_Components.Add(m_Transform);
        }

        public Transform transform
        {
            get { return m_Transform; }
        }

        /// <summary>
        /// This stub stores any integer as the layer; Unity logs an error when the layer is outside
        /// 0 to 31.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag in this stub; in Unity, setting a tag that is not
        /// defined in the Tag Manager throws a UnityException.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf)
                    return false;
                Transform parent = m_Transform.parent;
                return (object)parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        /// <summary>Sends Awake/OnEnable/OnDisable to the behaviours of this object and its children after a change.</summary>
        internal void RefreshActiveState()
        {
            foreach (Component component in m_Components.ToArray())
            {
                if (component is Behaviour behaviour)
                    behaviour.RefreshActiveState();
            }
            for (int i = 0; i < m_Transform.childCount; i++)
                m_Transform.GetChild(i).gameObject.RefreshActiveState();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: " + componentType + " is not a concrete Component type.");
                return null;
            }
            if (componentType == typeof(Transform))
            {
                Debug.LogError("AddComponent: a GameObject already has a Transform.");
                return null;
            }
            if (IsDestroyingOrDestroyed)
            {
                Debug.LogError("AddComponent: the GameObject has been destroyed.");
                return null;
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            m_Components.Add(component);
            if (component is MonoBehaviour monoBehaviour)
                EngineHost.Register(monoBehaviour);
            if (component is Behaviour behaviour)
                behaviour.RefreshActiveState();
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            m_Components.Remove(component);
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_Components)
            {
                if (component is T found)
                    return found;
            }
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (Component component in m_Components)
            {
                if (component is T found)
                    result.Add(found);
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            CollectInChildren(result, includeInactive, true);
            return result.Count > 0 ? result[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            CollectInChildren(result, includeInactive, false);
            return result.ToArray();
        }

        // Depth first: this object's components, then each child's in order. Inactive objects are
        // skipped unless includeInactive.
        private bool CollectInChildren<T>(List<T> result, bool includeInactive, bool firstOnly)
        {
            if (includeInactive || activeInHierarchy)
            {
                foreach (Component component in m_Components)
                {
                    if (component is T found)
                    {
                        result.Add(found);
                        if (firstOnly)
                            return true;
                    }
                }
            }
            for (int i = 0; i < m_Transform.childCount; i++)
            {
                if (m_Transform.GetChild(i).gameObject.CollectInChildren(result, includeInactive, firstOnly))
                    return true;
            }
            return false;
        }

        internal override void OnDestroyObject()
        {
            // Its own behaviours get OnDisable, then its components are destroyed (OnDestroy), then
            // the children; then it leaves its parent.
            Component[] components = m_Components.ToArray();
            foreach (Component component in components)
            {
                if (component is Behaviour behaviour)
                    behaviour.DisableForDestroy();
            }
            foreach (Component component in components)
            {
                if (!ReferenceEquals(component, m_Transform))
                    component.DestroyNow();
            }
            for (int i = m_Transform.childCount - 1; i >= 0; i--)
            {
                if (i < m_Transform.childCount)
                    m_Transform.GetChild(i).gameObject.DestroyNow();
            }
            m_Transform.DetachForDestroy();
            m_Transform.DestroyNow();
        }
    }
}
