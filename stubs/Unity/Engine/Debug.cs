// Stand-in for the Unity engine: UnityEngine.Debug writing to the console and to Application's log events; LogType.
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
        private static readonly object s_Lock = new object();

        /// <summary>The program the host starts is a player's build.</summary>
        public static bool isDebugBuild
        {
            get { return false; }
        }

        public static void Log(object message)
        {
            Write(LogType.Log, message, null);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Write(LogType.Log, string.Format(format, args), null);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message, null);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message, null);
        }

        public static void LogError(object message, Object context)
        {
            Write(LogType.Error, message, context);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            Write(LogType.Error, string.Format(format, args), null);
        }

        public static void LogException(Exception exception)
        {
            LogException(exception, null);
        }

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null)
            {
                return;
            }
            Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString());
        }

        /// <summary>
        /// The condition is checked on every call here, whereas Unity compiles calls to
        /// Debug.Assert only when UNITY_ASSERTIONS is defined.
        /// </summary>
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Write(LogType.Assert, message, null);
            }
        }

        /// <summary>
        /// The context object is dropped, whereas Unity uses it to link the message to that object
        /// in the Editor console.
        /// </summary>
        private static void Write(LogType type, object message, Object context)
        {
            string text = message == null ? "Null" : message.ToString();
            Emit(type, text, string.Empty);
        }

        private static void Emit(LogType type, string condition, string stackTrace)
        {
            string prefix;
            switch (type)
            {
                case LogType.Warning:
                    prefix = "[Warning] ";
                    break;
                case LogType.Error:
                    prefix = "[Error] ";
                    break;
                case LogType.Assert:
                    prefix = "[Assert] ";
                    break;
                case LogType.Exception:
                    prefix = "[Exception] ";
                    break;
                default:
                    prefix = string.Empty;
                    break;
            }
            lock (s_Lock)
            {
                Console.Out.WriteLine(prefix + condition);
                if (!string.IsNullOrEmpty(stackTrace))
                {
                    Console.Out.WriteLine(stackTrace);
                }
            }
            Application.RaiseLog(condition, stackTrace, type);
        }
    }
}
