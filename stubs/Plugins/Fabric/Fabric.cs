// Stand-in for Fabric's Crashlytics and Answers kits: reports and events are written to the console (there is
// no Fabric service here). They bypass the engine's log, which the game forwards to Crashlytics itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Fabric.Crashlytics
{
    public static class Crashlytics
    {
        private static bool debugMode;

        public static void Log(string message)
        {
            Write("log: " + message);
        }

        public static void RecordCustomException(string name, string reason, string stackTraceString)
        {
            Write("exception " + name + ": " + reason + Environment.NewLine + stackTraceString);
        }

        public static void SetKeyValue(string key, string value)
        {
            Write("key " + key + " = " + value);
        }

        public static void SetUserIdentifier(string identifier)
        {
            Write("user identifier " + identifier);
        }

        public static void SetUserName(string name)
        {
            Write("user name " + name);
        }

        /// <summary>
        /// Here the mode only tags console lines; the kit turns on its own debug logging.
        /// </summary>
        public static void SetDebugMode(bool mode)
        {
            debugMode = mode;
        }

        /// <summary>The test crash of the crash reporter: it throws, as a crash the reporter would record.</summary>
        public static void Crash()
        {
            Write("test crash requested");
            // Callers can catch this, unlike the kit's test crash, which ends the app natively.
            throw new InvalidOperationException("Crashlytics test crash");
        }

        private static void Write(string text)
        {
            Console.WriteLine("[Crashlytics" + (debugMode ? " debug" : string.Empty) + "] " + text);
        }
    }
}

namespace Fabric.Answers
{
    public static class Answers
    {
        public static void LogCustom(string eventName, Dictionary<string, object> customAttributes = null)
        {
            Console.WriteLine("[Answers] " + eventName + Describe(customAttributes));
        }

        public static void LogLogin(string method = null, bool? success = null, Dictionary<string, object> customAttributes = null)
        {
            Console.WriteLine("[Answers] Login" + (method != null ? " method=" + method : string.Empty) + (success.HasValue ? " success=" + success.Value : string.Empty) + Describe(customAttributes));
        }

        private static string Describe(Dictionary<string, object> attributes)
        {
            if (attributes == null || attributes.Count == 0)
            {
                return string.Empty;
            }
            List<string> pairs = new List<string>();
            foreach (KeyValuePair<string, object> pair in attributes)
            {
                pairs.Add(pair.Key + "=" + pair.Value);
            }
            return " {" + string.Join(", ", pairs.ToArray()) + "}";
        }
    }
}
