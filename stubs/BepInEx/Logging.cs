// Stand-in for BepInEx.Logging (BepInEx can't be had here): every line goes to standard output with its level and source.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public partial class ManualLogSource
    {
        private static readonly object Gate = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// No listeners are involved: BepInEx raises a LogEvent for its log listeners rather than
        /// writing to the console directly.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            lock (Gate)
            {
                System.Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
                System.Console.Out.Flush();
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static partial class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
