// Stand-in for UnityEngine.Debug, Application and LogType: each log line is written to the
// console and raised through Application.logMessageReceived, as Unity does.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine("[Unity " + type + "] " + condition);
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Log and LogWarning hand listeners an empty stack trace, where Unity normally passes the
        /// caller's.
        /// </summary>
        public static void Log(object message) => Application.Raise(message?.ToString() ?? "Null", "", LogType.Log);

        public static void LogWarning(object message) => Application.Raise(message?.ToString() ?? "Null", "", LogType.Warning);

        public static void LogError(object message) => Application.Raise(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Error);

        public static void LogException(Exception exception) =>
            Application.Raise(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }
}
