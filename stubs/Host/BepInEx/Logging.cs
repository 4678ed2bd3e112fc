// Stand-in for BepInEx 5's logging: ManualLogSource writes "[Level  :Source] text" lines to the
// console and appends them to the log file named by Logger.LogPath.
using System;
using System.IO;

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
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    /// <summary>Where log lines go: the console and the log file (when LogPath is set).</summary>
    public static class Logger
    {
        private static readonly object Gate = new object();

        /// <summary>The log file; null writes to the console only. Set by the loader.</summary>
        public static string LogPath { get; set; }

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}:{source}] {data}";
            lock (Gate)
            {
                System.Console.WriteLine(line);
                if (LogPath != null) File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
    }

    /// <summary>A named log source, as a plug-in's Logger.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
