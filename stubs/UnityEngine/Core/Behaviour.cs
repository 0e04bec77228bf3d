// Stand-in for the Unity engine: UnityEngine.Behaviour (enabled state, active-and-enabled tracking). Not Unity's code.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool m_Enabled = true;
        private bool m_ActiveAndEnabled;

        public bool enabled
        {
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                RefreshActiveState();
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_ActiveAndEnabled; }
        }

        /// <summary>
        /// Brings the behaviour in line with its GameObject's active state and its enabled flag:
        /// Awake the first time the GameObject is active, then OnEnable/OnDisable on changes.
        /// </summary>
        internal void RefreshActiveState()
        {
            if (IsDestroyingOrDestroyed || (object)gameObject == null)
                return;
            bool active = gameObject.activeInHierarchy;
            if (active)
            {
                SendAwake();
                if (IsDestroyingOrDestroyed)
                    return;
            }
            bool shouldRun = active && m_Enabled;
            if (shouldRun == m_ActiveAndEnabled)
                return;
            m_ActiveAndEnabled = shouldRun;
            if (shouldRun)
                SendOnEnable();
            else
                SendOnDisable();
        }

        /// <summary>Sends OnDisable if the behaviour is running; used when it is destroyed.</summary>
        internal void DisableForDestroy()
        {
            if (!m_ActiveAndEnabled)
                return;
            m_ActiveAndEnabled = false;
            SendOnDisable();
        }

        internal virtual void SendAwake()
        {
        }

        internal virtual void SendOnEnable()
        {
        }

        internal virtual void SendOnDisable()
        {
        }
    }
}
