// Stand-in for Jotunn's logger: each line goes to the console, prefixed with its level, and is
// kept in Lines so the host can print the log.
using System;
using System.Collections.Generic;

namespace Jotunn
{
    public static class Logger
    {
        private static readonly List<string> Kept = new List<string>();

        /// <summary>Every line logged so far, oldest first, as written to the console.</summary>
        public static IReadOnlyList<string> Lines => Kept;

        public static void LogInfo(object data) => Write("Info", data);

        public static void LogWarning(object data) => Write("Warning", data);

        public static void LogError(object data) => Write("Error", data);

        private static void Write(string level, object data)
        {
            string line = "[" + level + "] " + data;
            lock (Kept) Kept.Add(line);
            Console.WriteLine(line);
        }
    }
}
