// Stand-in for the BepInEx plug-in loader: log levels and named log sources. Each line goes to
// Console.Out as "[Level  :   Source] text" and is kept in memory so a host or test can read it.
using System;
using System.Collections.Generic;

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

    /// <summary>A named source of log lines.</summary>
    public class ManualLogSource
    {
        /// <summary>How many formatted lines Lines keeps; older ones are dropped.</summary>
        public const int MaxKeptLines = 10000;

        private static readonly object s_lock = new object();
        private static readonly List<string> s_lines = new List<string>();

        /// <summary>A copy of the formatted lines written so far (oldest first).</summary>
        public static IReadOnlyList<string> Lines
        {
            get { lock (s_lock) return s_lines.ToArray(); }
        }

        /// <summary>Forgets the kept lines.</summary>
        public static void ClearLines()
        {
            lock (s_lock) s_lines.Clear();
        }

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? "";
        }

        public void Log(LogLevel level, object data)
        {
            string text = data == null ? "null" : data.ToString();
            string line = string.Format("[{0,-7}:{1,9}] {2}", level, SourceName, text);
            lock (s_lock)
            {
                s_lines.Add(line);
                if (s_lines.Count > MaxKeptLines) s_lines.RemoveRange(0, s_lines.Count - MaxKeptLines);
                Console.Out.WriteLine(line);
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
