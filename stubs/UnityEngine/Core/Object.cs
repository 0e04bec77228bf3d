// Stand-in for the Unity engine: UnityEngine.Object (names, instance ids, destruction, Unity's null rule). Not Unity's code.
using System;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int s_NextInstanceId;

        private readonly int m_InstanceID;
        private string m_Name = "";
        private bool m_Destroyed;
        private bool m_Destroying;
        private bool m_DestroyQueued;

        public Object()
        {
            m_InstanceID = Interlocked.Increment(ref s_NextInstanceId);
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName()
        {
            return m_Name;
        }

        internal virtual void SetName(string value)
        {
            m_Name = value;
        }

        public int GetInstanceID()
        {
            return m_InstanceID;
        }

        /// <summary>True once the object has been destroyed (it then compares equal to null).</summary>
        internal bool IsDestroyed
        {
            get { return m_Destroyed; }
        }

        /// <summary>True while the object's destruction is running or after it ended.</summary>
        internal bool IsDestroyingOrDestroyed
        {
            get { return m_Destroying || m_Destroyed; }
        }

        /// <summary>Makes a copy for Instantiate. Types that can be copied override this.</summary>
        internal virtual Object CloneObject()
        {
            // Every type that does not override this makes Instantiate throw in this stub, whereas
            // Unity can clone any Object.
            throw new NotSupportedException("Instantiate is not supported for " + GetType().Name + " in the engine stand-in.");
        }

        /// <summary>Called once when the object is destroyed, before it starts to compare equal to null.</summary>
        internal virtual void OnDestroyObject()
        {
        }

        internal void DestroyNow()
        {
            if (m_Destroying || m_Destroyed)
                return;
            m_Destroying = true;
            try
            {
                if (this is Behaviour behaviour)
                    behaviour.DisableForDestroy();
                OnDestroyObject();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            if (this is Component component)
                component.DetachFromGameObject();
            m_Destroyed = true;
        }

        private static bool CanDestroy(Object obj)
        {
            if ((object)obj == null || obj.m_Destroying || obj.m_Destroyed)
                return false;
            if (obj is Transform t && (object)t.gameObject != null && !t.gameObject.IsDestroyingOrDestroyed)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return false;
            }
            return true;
        }

        /// <summary>Destroys the object at the end of the current frame (of the next frame when no frame is running).</summary>
        public static void Destroy(Object obj)
        {
            if (!CanDestroy(obj) || obj.m_DestroyQueued)
                return;
            obj.m_DestroyQueued = true;
            EngineHost.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!CanDestroy(obj))
                return;
            obj.DestroyNow();
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // This stub ignores allowDestroyingAssets; in Unity the flag must be true to destroy
            // an asset, and without it the call gives an error.
            DestroyImmediate(obj);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if ((object)original == null)
                throw new ArgumentException("The Object you want to instantiate is null.");
            var clone = (T)original.CloneObject();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null;
            bool rhsNull = (object)rhs == null;
            if (lhsNull && rhsNull)
                return true;
            if (rhsNull)
                return lhs.m_Destroyed;
            if (lhsNull)
                return rhs.m_Destroyed;
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y)
        {
            return CompareBaseObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !CompareBaseObjects(x, y);
        }

        public override bool Equals(object other)
        {
            if (other == null)
                return m_Destroyed;
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return m_InstanceID;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }
    }
}
