// Stand-in for the Unity engine: Input, Touch, KeyCode, TouchScreenKeyboard, Screen, SleepTimeout, SystemInfo, Event, LayerMask
// (a headless device: no keys or buttons down, no on-screen keyboard, a fixed-size screen; touches only as Engine.Touches puts them).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4
    }

    public struct Touch
    {
        public int fingerId { get; set; }

        public Vector2 position { get; set; }

        public Vector2 deltaPosition { get; set; }

        public TouchPhase phase { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        Q = 113,
        R = 114,
        S = 115,
        W = 119,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        LeftShift = 304,
        RightShift = 303,
        LeftControl = 306,
        RightControl = 305,
        LeftAlt = 308,
        RightAlt = 307,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static class Input
    {
        internal static readonly Touch[] s_NoTouches = new Touch[0];
        internal static Touch[] s_Touches = s_NoTouches;

        /// <summary>
        /// This is always the origin, whereas Unity reports the pointer's position in screen
        /// pixels.
        /// </summary>
        public static Vector3 mousePosition
        {
            get { return Vector3.zero; }
        }

        public static int touchCount
        {
            get { return s_Touches.Length; }
        }

        public static Touch[] touches
        {
            get { return (Touch[])s_Touches.Clone(); }
        }

        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= s_Touches.Length)
            {
                throw new ArgumentException("Index out of bounds.");
            }
            return s_Touches[index];
        }

        public static bool GetKey(KeyCode key) { return false; }
        public static bool GetKeyDown(KeyCode key) { return false; }
        public static bool GetMouseButton(int button) { return false; }
        public static bool GetMouseButtonDown(int button) { return false; }
        public static bool GetMouseButtonUp(int button) { return false; }
        public static float GetAxis(string axisName) { return 0f; }
        public static bool GetButton(string buttonName) { return false; }
    }

    /// <summary>The on-screen keyboard: a desktop shows none.</summary>
    public static class TouchScreenKeyboard
    {
        public static bool visible
        {
            get { return false; }
        }

        public static Rect area
        {
            get { return new Rect(0f, 0f, 0f, 0f); }
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        private static int s_Width = 1920;
        private static int s_Height = 1080;

        public static int width
        {
            get { return s_Width; }
        }

        public static int height
        {
            get { return s_Height; }
        }

        /// <summary>
        /// The value is only stored and returned, and nothing here acts on it, whereas Unity uses
        /// it to keep a device's screen from dimming.
        /// </summary>
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        /// <summary>The whole screen: a desktop window has no notch.</summary>
        public static Rect safeArea
        {
            get { return new Rect(0f, 0f, s_Width, s_Height); }
        }
    }

    public static class SystemInfo
    {
        private static readonly object s_Lock = new object();

        /// <summary>This installation's id: made once and kept in a file under Engine.DataPath (the device's storage).</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                lock (s_Lock)
                {
                    string path = System.IO.Path.Combine(StandIn.Engine.DataPath, "device-id");
                    if (System.IO.File.Exists(path))
                    {
                        string id = System.IO.File.ReadAllText(path).Trim();
                        if (id.Length > 0)
                        {
                            return id;
                        }
                    }
                    string created = Guid.NewGuid().ToString("N");
                    System.IO.Directory.CreateDirectory(StandIn.Engine.DataPath);
                    System.IO.File.WriteAllText(path, created);
                    return created;
                }
            }
        }

        /// <summary>
        /// This is built from the processor architecture and the machine name, whereas Unity
        /// reports the device's hardware model.
        /// </summary>
        public static string deviceModel
        {
            get { return RuntimeInformation.OSArchitecture + " " + Environment.MachineName; }
        }

        public static string operatingSystem
        {
            get { return RuntimeInformation.OSDescription; }
        }
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8
    }

    /// <summary>The GUI event being handled (there is no GUI pass here, so no current event unless one is set).</summary>
    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }

        public KeyCode keyCode { get; set; }

        public bool isKey
        {
            get { return type == EventType.KeyDown || type == EventType.KeyUp; }
        }
    }

    [Serializable]
    public struct LayerMask
    {
        private static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        [SerializeField] private int m_Mask;

        /// <summary>
        /// Only Unity's built-in layer names are known here, so any other name gives -1, whereas
        /// Unity also finds layers named in the project's settings.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(s_Names, layerName);
        }
    }
}
