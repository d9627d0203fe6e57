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

        public static void Log(object message) => logger.Log(LogType.Log, message);
        public static void LogWarning(object message) => logger.Log(LogType.Warning, message);
        /// <summary>
        /// The context argument is ignored in this stub, whereas Unity uses it to highlight that
        /// object in the Editor when the message is selected.
        /// </summary>
        public static void LogWarning(object message, Object context) => logger.Log(LogType.Warning, message);
        public static void LogError(object message) => logger.Log(LogType.Error, message);
        public static void LogError(object message, Object context) => logger.Log(LogType.Error, message);
        public static void LogException(Exception exception) => logger.Log(LogType.Exception, exception);
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }
}
