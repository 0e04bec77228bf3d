// Stand-in for the Unity engine: UnityEngine.Debug (console output plus a list of messages tests can read). Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Debug
    {
        /// <summary>Every message logged, in order. Lock on the list to read it while other threads may log.</summary>
        public static readonly List<(LogType type, string message)> Messages = new List<(LogType type, string message)>();

        public static bool isDebugBuild
        {
            get { return false; }
        }

        public static void Log(object message)
        {
            Write(LogType.Log, ToText(message));
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, ToText(message));
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, ToText(message));
        }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception == null ? "Null" : exception.ToString());
        }

        private static string ToText(object message)
        {
            return message == null ? "Null" : message.ToString();
        }

        private static void Write(LogType type, string text)
        {
            lock (Messages)
            {
                Messages.Add((type, text));
                if (type == LogType.Log)
                    Console.Out.WriteLine(text);
                else
                    Console.Error.WriteLine(type + ": " + text);
            }
        }
    }
}
