// Stand-in for the Unity engine: UnityEngine.Application (a desktop player run from a folder), RuntimePlatform, NetworkReachability.
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static LogCallback s_LogHandler;
        private static LogCallback s_LogHandlerThreaded;

        /// <summary>Raised for the logs of the main thread; logMessageReceivedThreaded gets every thread's.</summary>
        public static event LogCallback logMessageReceived
        {
            add { s_LogHandler += value; }
            remove { s_LogHandler -= value; }
        }

        public static event LogCallback logMessageReceivedThreaded
        {
            add { s_LogHandlerThreaded += value; }
            remove { s_LogHandlerThreaded -= value; }
        }

        /// <summary>Drops the log handlers of the objects of a previous run (Engine.Reset).</summary>
        internal static void ResetAll()
        {
            s_LogHandler = null;
            s_LogHandlerThreaded = null;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback threaded = s_LogHandlerThreaded;
            if (threaded != null)
            {
                threaded(condition, stackTrace, type);
            }
            LogCallback handler = s_LogHandler;
            if (handler != null && Engine.OnMainThread)
            {
                handler(condition, stackTrace, type);
            }
        }

        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return RuntimePlatform.WindowsPlayer;
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return RuntimePlatform.OSXPlayer;
                }
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static bool isEditor
        {
            get { return false; }
        }

        public static bool isPlaying
        {
            get { return true; }
        }

        public static string productName
        {
            get
            {
                // Unlike Unity, which returns the product name from the player settings, this stub
                // returns the entry assembly's name, or an empty string when there is no entry
                // assembly.
                System.Reflection.Assembly entry = System.Reflection.Assembly.GetEntryAssembly();
                return entry != null ? entry.GetName().Name : string.Empty;
            }
        }

        /// <summary>The running program's version (major.minor.build), as a player reports its build's version.</summary>
        public static string version
        {
            get
            {
                System.Reflection.Assembly entry = System.Reflection.Assembly.GetEntryAssembly();
                Version v = entry != null ? entry.GetName().Version : null;
                // Version.Build is -1 when the assembly version has only two parts, so Math.Max
                // turns version 1.2 into "1.2.0" rather than "1.2.-1".
                return v != null ? v.Major + "." + v.Minor + "." + Math.Max(0, v.Build) : string.Empty;
            }
        }

        /// <summary>The running program's name, standing for the build's bundle identifier.</summary>
        public static string identifier
        {
            get { return productName; }
        }

        public static string persistentDataPath
        {
            get { return EnsureFolder("persistent"); }
        }

        public static string dataPath
        {
            get { return EnsureFolder("data"); }
        }

        /// <summary>The files shipped beside the program (read-only), as a player's build holds them.</summary>
        public static string streamingAssetsPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); }
        }

        private static string EnsureFolder(string name)
        {
            string path = Path.Combine(Engine.DataPath, name);
            Directory.CreateDirectory(path);
            return path;
        }

        public static NetworkReachability internetReachability
        {
            // This is a fixed value: Unity reports the device's actual connection state, but this
            // stub always reports a local area network.
            get { return NetworkReachability.ReachableViaLocalAreaNetwork; }
        }

        public static void Quit()
        {
            Debug.Log("Application.Quit");
            Engine.Post(Engine.Quit);
        }

        public static void OpenURL(string url)
        {
            // This stub only logs the URL, where Unity opens it.
            Debug.Log("Application.OpenURL: " + url);
        }
    }
}
