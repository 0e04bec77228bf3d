// Stand-in for the Unity engine: UnityEngine.LowLevel.PlayerLoop and the UnityEngine.PlayerLoop phase types. Not Unity's code.
using System;

namespace UnityEngine.PlayerLoop
{
    public struct Initialization
    {
    }

    public struct EarlyUpdate
    {
    }

    public struct FixedUpdate
    {
    }

    public struct PreUpdate
    {
    }

    public struct Update
    {
    }

    public struct PreLateUpdate
    {
    }

    public struct PostLateUpdate
    {
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;

        public delegate void UpdateFunction();

        public override string ToString()
        {
            return type == null ? "" : type.Name;
        }
    }

    /// <summary>
    /// The loop is a tree of systems; EngineHost runs every updateDelegate in it once per frame,
    /// depth first, phases in order. The default loop has the seven phases and no systems.
    /// </summary>
    public class PlayerLoop
    {
        private static readonly object s_Lock = new object();
        private static PlayerLoopSystem s_Current = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            // Every phase here has no subsystems and no updateDelegate, so the default loop runs
            // nothing; Unity's default loop fills its phases with the engine's own systems.
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Phase(typeof(global::UnityEngine.PlayerLoop.Initialization)),
                    Phase(typeof(global::UnityEngine.PlayerLoop.EarlyUpdate)),
                    Phase(typeof(global::UnityEngine.PlayerLoop.FixedUpdate)),
                    Phase(typeof(global::UnityEngine.PlayerLoop.PreUpdate)),
                    Phase(typeof(global::UnityEngine.PlayerLoop.Update)),
                    Phase(typeof(global::UnityEngine.PlayerLoop.PreLateUpdate)),
                    Phase(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate)),
                },
            };
        }

        private static PlayerLoopSystem Phase(Type type)
        {
            return new PlayerLoopSystem { type = type, subSystemList = new PlayerLoopSystem[0] };
        }

        /// <summary>A copy of the current loop: changing it changes nothing until SetPlayerLoop.</summary>
        public static PlayerLoopSystem GetCurrentPlayerLoop()
        {
            lock (s_Lock)
            {
                return Copy(s_Current);
            }
        }

        public static void SetPlayerLoop(PlayerLoopSystem loop)
        {
            PlayerLoopSystem copy = Copy(loop);
            lock (s_Lock)
            {
                s_Current = copy;
            }
        }

        private static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            PlayerLoopSystem copy = system;
            if (system.subSystemList != null)
            {
                copy.subSystemList = new PlayerLoopSystem[system.subSystemList.Length];
                for (int i = 0; i < system.subSystemList.Length; i++)
                    copy.subSystemList[i] = Copy(system.subSystemList[i]);
            }
            return copy;
        }

        /// <summary>Called by EngineHost once a frame.</summary>
        internal static void Run()
        {
            PlayerLoopSystem current;
            lock (s_Lock)
            {
                current = s_Current;
            }
            Run(current);
        }

        private static void Run(PlayerLoopSystem system)
        {
            if (system.updateDelegate != null)
            {
                try
                {
                    system.updateDelegate();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            if (system.subSystemList == null)
                return;
            foreach (PlayerLoopSystem child in system.subSystemList)
                Run(child);
        }
    }
}
