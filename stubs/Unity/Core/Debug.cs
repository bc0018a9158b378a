// Stand-in for the Unity engine: Debug (logs print to Console.Out; drawing does nothing).
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>
        /// Fixed false here; in Unity it is true in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;
        public static void Log(object message) { Console.Out.WriteLine(message); Application.RaiseLog(message?.ToString(), LogType.Log); }
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) { Console.Out.WriteLine("Warning: " + message); Application.RaiseLog(message?.ToString(), LogType.Warning); }
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) { Console.Out.WriteLine("Error: " + message); Application.RaiseLog(message?.ToString(), LogType.Error); }
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) { Console.Out.WriteLine("Exception: " + exception); Application.RaiseLog(exception?.Message, LogType.Exception); }
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        /// <summary>
        /// Both ignore the condition; Unity logs an assertion error when it is false.
        /// </summary>
        public static void Assert(bool condition) { }
        public static void Assert(bool condition, object message) { }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
    }
}
