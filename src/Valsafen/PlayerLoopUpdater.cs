/*
 * Hooks the frame timer and the main-thread callback queues into Unity's player loop once
 * assemblies have loaded. Each singleton is created only while its property is still null, so a
 * second Initialize adds no duplicate systems. Queued calls run before queued destroys, every
 * frame and once more when the application asks to quit; that handler returns true, so it never
 * blocks quitting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.LowLevel;

namespace Valsafen
{
    public static class PlayerLoopUpdater
    {
        public static IFrameTimeChecker FrameTimeChecker { get; private set; }

        public static MainThreadFunctionCallbacks MainThreadFunctionCallbacks { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void Initialize()
        {
            if (FrameTimeChecker == null)
            {
                FrameTimeChecker = new FrameTimeChecker(new UnityFrameProvider());
                // Inserted before the callback system, so within Update the frame timer runs ahead
                // of queued calls.
                AddUpdateSystem(FrameTimeChecker.GetType(), () => FrameTimeChecker?.Update());
            }

            if (MainThreadFunctionCallbacks == null)
            {
                MainThreadFunctionCallbacks = new MainThreadFunctionCallbacks();
                AddUpdateSystem(MainThreadFunctionCallbacks.GetType(), () =>
                {
                    MainThreadFunctionCallbacks?.RunQueuedFunctionCalls();
                    MainThreadFunctionCallbacks?.HandleQueuedMainThreadObjectDestroyCalls();
                });
                Application.wantsToQuit += () =>
                {
                    MainThreadFunctionCallbacks?.RunQueuedFunctionCalls();
                    MainThreadFunctionCallbacks?.HandleQueuedMainThreadObjectDestroyCalls();
                    return true;
                };
            }
        }

        private static void AddUpdateSystem(Type type, PlayerLoopSystem.UpdateFunction updateFunction)
        {
            InsertSystem(new PlayerLoopSystem { type = type, updateDelegate = updateFunction },
                typeof(UnityEngine.PlayerLoop.Update));
        }

        private static void InsertSystem(PlayerLoopSystem system, Type parentType)
        {
            PlayerLoopSystem playerLoop = PlayerLoop.GetCurrentPlayerLoop();
            // Only the top-level subsystems are searched; if none has parentType, the loop is
            // written back unchanged.
            for (int i = 0; i < playerLoop.subSystemList.Length; i++)
            {
                if (playerLoop.subSystemList[i].type == parentType)
                {
                    // Appending places the new system after every subsystem already under that
                    // phase.
                    var systems = new List<PlayerLoopSystem>(playerLoop.subSystemList[i].subSystemList) { system };
                    playerLoop.subSystemList[i].subSystemList = systems.ToArray();
                    break;
                }
            }
            PlayerLoop.SetPlayerLoop(playerLoop);
        }
    }
}
