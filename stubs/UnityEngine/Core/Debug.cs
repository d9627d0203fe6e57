// Stand-in for UnityEngine.Debug and its logger: writes to the console and honours
// Debug.unityLogger.logEnabled; drawing calls keep nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public interface ILogger
    {
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
        void Log(LogType logType, object message);
    }

    public class Logger : ILogger
    {
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
        /// <summary>Every line written, for the start and the tests to read.</summary>
        public readonly List<string> lines = new List<string>();
        public System.IO.TextWriter output = Console.Out;

        public void Log(LogType logType, object message)
        {
            if (!logEnabled || (logType != LogType.Exception && (filterLogType == LogType.Exception || logType > filterLogType))) return;
            string text = (logType == LogType.Log ? "" : logType + ": ") + message;
            lines.Add(text);
            if (lines.Count > 10000) lines.RemoveRange(0, 5000);
            output?.WriteLine(text);
            Application.RaiseLog(message?.ToString() ?? "Null", logType);
        }
    }

    public static class Debug
    {
        static readonly Logger logger = new Logger();
        public static ILogger unityLogger => logger;
        public static Logger Output => logger;
        public static bool isDebugBuild => false;
        public static bool developerConsoleVisible { get; set; }

        public static void Log(object message) => logger.Log(LogType.Log, message);
        public static void Log(object message, Object context) => logger.Log(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => logger.Log(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => logger.Log(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => logger.Log(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => logger.Log(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => logger.Log(LogType.Error, message);
        public static void LogError(object message, Object context) => logger.Log(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => logger.Log(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => logger.Log(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => logger.Log(LogType.Exception, exception);
        public static void Assert(bool condition) { if (!condition) logger.Log(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) logger.Log(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void Break() { }
    }
}
