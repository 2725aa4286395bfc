// Stand-in for UnityEngine.Debug: writes to the console as the player log does and raises
// Application.logMessageReceived / logMessageReceivedThreaded.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? string.Empty, LogType.Exception);
        }

        static void Write(LogType type, object message, Object context)
        {
            string text = message == null ? "Null" : message is Object o && !Object.IsAlive(o) ? "null" : message.ToString();
            Application.RaiseLog(text, type == LogType.Log ? string.Empty : Environment.StackTrace, type);
        }
    }
}
