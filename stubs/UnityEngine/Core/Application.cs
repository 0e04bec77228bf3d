// Stand-in for the Unity engine: UnityEngine.Application and RuntimePlatform. Not Unity's code.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13,
        WebGLPlayer = 17,
    }

    public static class Application
    {
        /// <summary>The player for the operating system the stand-in runs on.</summary>
        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return RuntimePlatform.WindowsPlayer;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static bool isPlaying
        {
            get { return true; }
        }

        /// <summary>The StreamingAssets folder beside the running program.</summary>
        public static string streamingAssetsPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); }
        }

        public static event Func<bool> wantsToQuit;

        // Every handler runs; quitting goes ahead unless one of them returns false.
        internal static bool InvokeWantsToQuit()
        {
            Func<bool> handlers = wantsToQuit;
            bool quit = true;
            if (handlers == null)
                return quit;
            foreach (Func<bool> handler in handlers.GetInvocationList())
            {
                try
                {
                    if (!handler())
                        quit = false;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return quit;
        }
    }
}
