// Stand-in for the Unity engine: UnityEngine.MonoBehaviour (messages found by reflection, run by EngineHost). Not Unity's code.
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private sealed class MessageSet
        {
            public MethodInfo Awake;
            public MethodInfo OnEnable;
            public MethodInfo Start;
            public MethodInfo Update;
            public MethodInfo LateUpdate;
            public MethodInfo OnDisable;
            public MethodInfo OnDestroy;
            public int ExecutionOrder;
        }

        private static readonly ConcurrentDictionary<Type, MessageSet> s_Messages = new ConcurrentDictionary<Type, MessageSet>();

        private MessageSet m_Messages;
        private bool m_Awoken;

        internal bool Started;

        private MessageSet Messages
        {
            get
            {
                if (m_Messages == null)
                    m_Messages = s_Messages.GetOrAdd(GetType(), FindMessages);
                return m_Messages;
            }
        }

        internal int ExecutionOrder
        {
            get { return Messages.ExecutionOrder; }
        }

        private static MessageSet FindMessages(Type type)
        {
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), false);
            return new MessageSet
            {
                Awake = FindMessage(type, "Awake"),
                OnEnable = FindMessage(type, "OnEnable"),
                Start = FindMessage(type, "Start"),
                Update = FindMessage(type, "Update"),
                LateUpdate = FindMessage(type, "LateUpdate"),
                OnDisable = FindMessage(type, "OnDisable"),
                OnDestroy = FindMessage(type, "OnDestroy"),
                ExecutionOrder = order != null ? order.order : 0,
            };
        }

        // The most derived parameterless instance method of that name, public or not.
        private static MethodInfo FindMessage(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method != null && !method.IsAbstract && !method.ContainsGenericParameters)
                    return method;
            }
            return null;
        }

        // Exceptions in messages are logged and the frame goes on, as in Unity.
        private void Send(MethodInfo method)
        {
            if (method == null)
                return;
            try
            {
                // A message declared to return IEnumerator is invoked here, but its enumerator is
                // dropped, so none of its body runs; Unity runs an IEnumerator Start as a
                // coroutine.
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal override void SendAwake()
        {
            if (m_Awoken)
                return;
            m_Awoken = true;
            Send(Messages.Awake);
        }

        internal override void SendOnEnable()
        {
            Send(Messages.OnEnable);
        }

        internal override void SendOnDisable()
        {
            Send(Messages.OnDisable);
        }

        internal void SendStart()
        {
            Started = true;
            Send(Messages.Start);
        }

        internal void SendUpdate()
        {
            Send(Messages.Update);
        }

        internal void SendLateUpdate()
        {
            Send(Messages.LateUpdate);
        }

        internal override void OnDestroyObject()
        {
            // OnDisable has already been sent; OnDestroy only reaches behaviours that were awake.
            if (m_Awoken)
                Send(Messages.OnDestroy);
        }
    }
}
