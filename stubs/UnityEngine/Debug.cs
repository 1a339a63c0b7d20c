// Stand-in for UnityEngine.Debug (Unity can't be had here): every line goes to standard output with its level.
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        private static readonly object gate = new object();

        private static void Write(string level, object message)
        {
            lock (gate) System.Console.Out.WriteLine("[" + level + "] " + (message?.ToString() ?? "Null"));
        }

        public static void Log(object message) => Write("Info", message);

        /// <summary>
        /// The context is ignored here; Unity only uses it to link the console entry to that
        /// object.
        /// </summary>
        public static void Log(object message, Object context) => Write("Info", message);

        public static void LogWarning(object message) => Write("Warning", message);

        public static void LogWarning(object message, Object context) => Write("Warning", message);

        public static void LogError(object message) => Write("Error", message);

        public static void LogException(Exception exception, Object context) => Write("Exception", exception);
    }
}
