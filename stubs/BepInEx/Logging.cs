// Stand-in for BepInEx's logging: each line goes to the console as "[Level:Source] text" and is kept in Logger.Lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>Every line written by any log source, in order, for the host and tests to read.</summary>
    public static class Logger
    {
        public static readonly List<string> Lines = new List<string>();

        internal static void Write(string level, string source, object data)
        {
            string line = "[" + level + ":" + source + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public class ManualLogSource
    {
        private readonly string source;

        internal ManualLogSource(string sourceName) => source = sourceName;

        public void LogDebug(object data) => Logger.Write("Debug", source, data);
        public void LogInfo(object data) => Logger.Write("Info", source, data);
        public void LogWarning(object data) => Logger.Write("Warning", source, data);
        public void LogError(object data) => Logger.Write("Error", source, data);
    }
}
