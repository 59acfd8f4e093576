// Stand-in for the Unity engine's Debug and LogType (log lines go to standard output).
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        static readonly object gate = new object();
        [ThreadStatic] static bool inHandler;

        /// <summary>
        /// Handlers get an empty stack trace here, where Unity by default also passes the script's
        /// stack trace for plain log messages.
        /// </summary>
        public static void Log(object message) { Write(LogType.Log, ToText(message), ""); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, ToText(message), ""); }
        public static void LogError(object message) { Write(LogType.Error, ToText(message), Environment.StackTrace); }
        public static void LogException(Exception exception) { LogException(exception, null); }
        public static void LogException(Exception exception, Object context)
        {
            lock (gate) Console.Out.WriteLine(exception.ToString());
            Raise(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", Environment.StackTrace); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }

        static string ToText(object message) { return message == null ? "Null" : message.ToString(); }

        static void Write(LogType type, string text, string stackTrace)
        {
            lock (gate) Console.Out.WriteLine(text);
            Raise(text, stackTrace, type);
        }

        static void Raise(string condition, string stackTrace, LogType type)
        {
            if (inHandler) return;
            inHandler = true;
            try
            {
                Application.RaiseLog(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                lock (gate) Console.Out.WriteLine(e.ToString());
            }
            finally
            {
                inHandler = false;
            }
        }
    }
}
