// Stand-in for BepInEx.Logging (the BepInEx assembly is not referenced): ManualLogSource printing "[Level:Source] msg" to the console.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// This stub writes straight to the console; BepInEx's Log instead raises the source's
        /// LogEvent for the registered listeners.
        /// </summary>
        public void Log(LogLevel level, object data) { Console.WriteLine("[" + level + ":" + SourceName + "] " + data); }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static partial class Logger
    {
        public static readonly List<ManualLogSource> Sources = new List<ManualLogSource>();
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }
}
