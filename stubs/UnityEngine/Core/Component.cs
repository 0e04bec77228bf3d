// Stand-in for the Unity engine: UnityEngine.Component. Not Unity's code.
namespace UnityEngine
{
    /// <summary>
    /// Only the lookups below are stubbed; Unity's Component also has TryGetComponent,
    /// GetComponentInParent, CompareTag and a tag property, which this stub lacks.
    /// </summary>
    public class Component : Object
    {
        private GameObject m_GameObject;

        public GameObject gameObject
        {
            get { return m_GameObject; }
        }

        public Transform transform
        {
            get { return (object)m_GameObject == null ? null : m_GameObject.transform; }
        }

        internal override string GetName()
        {
            return (object)m_GameObject == null ? base.GetName() : m_GameObject.name;
        }

        internal override void SetName(string value)
        {
            if ((object)m_GameObject == null)
                base.SetName(value);
            else
                m_GameObject.name = value;
        }

        /// <summary>Set up by GameObject when the component is added to it.</summary>
        internal void Attach(GameObject go)
        {
            m_GameObject = go;
        }

        internal void DetachFromGameObject()
        {
            if ((object)m_GameObject != null)
                m_GameObject.RemoveComponent(this);
        }

        public T GetComponent<T>()
        {
            return m_GameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return m_GameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return m_GameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return m_GameObject.GetComponentsInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }
}
