// Stand-in for the Unity engine (UnityEngine): Debug writes to the console (Log to standard output,
// warnings and errors to standard error) and raises Application.logMessageReceived.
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

    public class UnityException : Exception
    {
        public UnityException()
        {
        }

        public UnityException(string message) : base(message)
        {
        }

        public UnityException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException()
        {
        }

        public MissingReferenceException(string message) : base(message)
        {
        }
    }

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

        public bool IsLogTypeAllowed(LogType logType)
        {
            if (!logEnabled) return false;
            if (logType == LogType.Exception) return true;
            if (filterLogType == LogType.Exception) return false;
            return logType <= filterLogType;
        }

        public void Log(LogType logType, object message) => Debug.Write(logType, message?.ToString() ?? "Null", null);
    }

    public static class Debug
    {
        static readonly Logger s_Logger = new Logger();

        public static ILogger unityLogger => s_Logger;
        /// <summary>
        /// Always true here, whereas Unity gives true only in the editor and in development builds,
        /// and false in release players.
        /// </summary>
        public static bool isDebugBuild => true;
        public static bool developerConsoleVisible { get; set; }

        internal static void Write(LogType type, string message, string stackTrace)
        {
            if (!s_Logger.IsLogTypeAllowed(type)) return;
            string line = type == LogType.Log ? message : "[" + type + "] " + message;
            if (type == LogType.Log) Console.Out.WriteLine(line);
            else Console.Error.WriteLine(line);
            // Only LogException passes a stack trace on to logMessageReceived. Every other log
            // type gets an empty one, whereas Unity can attach the caller's stack to those as
            // well.
            Application.RaiseLog(message, stackTrace ?? "", type);
        }

        static string Str(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => Write(LogType.Log, Str(message), null);
        /// <summary>
        /// The context object is ignored here and in every other context overload below, whereas
        /// Unity uses it to mark the object that the Console entry points at.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, Str(message), null);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Write(LogType.Warning, Str(message), null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, Str(message), null);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogWarningFormat(Object context, string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Write(LogType.Error, Str(message), null);
        public static void LogError(object message, Object context) => Write(LogType.Error, Str(message), null);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogErrorFormat(Object context, string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogAssertion(object message) => Write(LogType.Assert, Str(message), null);
        public static void LogAssertion(object message, Object context) => Write(LogType.Assert, Str(message), null);

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
            if (s_Logger.IsLogTypeAllowed(LogType.Exception) && exception.StackTrace != null) Console.Error.WriteLine(exception.StackTrace);
        }

        public static void Assert(bool condition)
        {
            if (!condition) Write(LogType.Assert, "Assertion failed", null);
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition) Write(LogType.Assert, Str(message), null);
        }

        public static void Assert(bool condition, object message, Object context)
        {
            if (!condition) Write(LogType.Assert, Str(message), null);
        }

        public static void Assert(bool condition, string message)
        {
            if (!condition) Write(LogType.Assert, message, null);
        }

        public static void AssertFormat(bool condition, string format, params object[] args)
        {
            if (!condition) Write(LogType.Assert, string.Format(format, args), null);
        }

        /// <summary>
        /// Does nothing here, whereas Unity pauses the editor.
        /// </summary>
        public static void Break()
        {
        }

        // Lines and rays are drawn in the editor only: nothing to do here.
        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest)
        {
        }
    }
}
