// Stand-in for the Unity engine: UnityEngine.AsyncOperation. Not Unity's code.
using System;

namespace UnityEngine
{
    public class AsyncOperation
    {
        private readonly object m_Lock = new object();
        private Action<AsyncOperation> m_Completed;
        private volatile bool m_IsDone;

        public bool isDone
        {
            get { return m_IsDone; }
        }

        /// <summary>Raised once when the operation is done; a handler added later runs at once, as in Unity.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                bool runNow;
                lock (m_Lock)
                {
                    runNow = m_IsDone;
                    if (!runNow)
                        m_Completed += value;
                }
                if (runNow)
                    value(this);
            }
            remove
            {
                lock (m_Lock)
                {
                    m_Completed -= value;
                }
            }
        }

        /// <summary>Marks the operation done and raises completed. Call it on the main thread.</summary>
        internal void InvokeCompletionEvent()
        {
            Action<AsyncOperation> handlers;
            lock (m_Lock)
            {
                if (m_IsDone)
                    return;
                m_IsDone = true;
                handlers = m_Completed;
                m_Completed = null;
            }
            if (handlers == null)
                return;
            foreach (Action<AsyncOperation> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
