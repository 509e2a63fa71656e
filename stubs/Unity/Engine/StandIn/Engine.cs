// Stand-in for the Unity engine: the frame loop and object registry that the engine runs (driven by the host and the tests).
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// The engine's part: the host (or a test) drives frames with <see cref="Tick"/>, registers the scenes' builders and
    /// the prefabs, and sends the application events. Everything runs on the thread that calls Tick.
    /// </summary>
    public static class Engine
    {
        private static readonly object s_PostLock = new object();
        private static List<Action> s_Posted = new List<Action>();
        private static readonly List<GameObject> s_AllObjects = new List<GameObject>();
        private static readonly List<GameObject> s_Roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<PendingDestroy> s_DestroyQueue = new List<PendingDestroy>();
        private static int s_CreatingAssets;
        private static string s_DataPath;
        private static int s_MainThread;
        private static string s_ResourcesPath;

        private struct PendingDestroy
        {
            public Object Target;
            public float Due;
        }

        /// <summary>
        /// Counts the runs: Reset starts the next. Work a run started (a network answer) checks it before it
        /// reports, since a later run is another process.
        /// </summary>
        public static int Run { get; private set; }

        /// <summary>True once the application quit (Engine.Quit or Application.Quit).</summary>
        public static bool HasQuit { get; private set; }

        /// <summary>Root folder for Application.persistentDataPath, temporaryCachePath and dataPath.</summary>
        public static string DataPath
        {
            get
            {
                if (s_DataPath == null)
                {
                    s_DataPath = Path.Combine(AppContext.BaseDirectory, "run");
                }
                return s_DataPath;
            }
            set
            {
                s_DataPath = value;
                PlayerPrefs.Reload();
            }
        }

        /// <summary>The folder Resources.Load reads.</summary>
        public static string ResourcesPath
        {
            get
            {
                if (s_ResourcesPath == null)
                {
                    s_ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
                }
                return s_ResourcesPath;
            }
            set { s_ResourcesPath = value; }
        }

        // ---- public control API ----

        /// <summary>Runs one frame.</summary>
        public static void Tick(float deltaTime = 1f / 30f)
        {
            s_MainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            Time.BeginFrame(deltaTime);
            RunPosted();
            AsyncOperation.CompletePending();
            RunStarts();
            // This frame sends no FixedUpdate and runs no physics step, unlike Unity, which calls
            // FixedUpdate before Update.
            RunUpdates(false);
            Invokes.Run();
            Coroutines.Run(false);
            // The animation update, between Update and LateUpdate: clips move on and their events are called.
            Animator.Advance(deltaTime);
            RunUpdates(true);
            RunGui();
            Coroutines.Run(true);
            ProcessDestroyQueue(false);
            Time.EndFrame();
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            Input.s_Touches = Input.s_NoTouches;
        }

        /// <summary>The fingers on the screen in the next frame (Input.touches), as a player's touches: each lasts that one frame.</summary>
        public static void Touches(params Touch[] touches)
        {
            Input.s_Touches = touches;
        }

        /// <summary>Queues an action to run on the main thread at the start of the next Tick. Thread-safe.</summary>
        public static void Post(Action action)
        {
            if (action == null)
            {
                return;
            }
            lock (s_PostLock)
            {
                s_Posted.Add(action);
            }
        }

        /// <summary>Queues work that a run started (see Run): it runs only if that run has not ended by the next Tick.</summary>
        public static void Post(Action action, int run)
        {
            if (action != null)
            {
                Post(() =>
                {
                    if (run == Run)
                    {
                        action();
                    }
                });
            }
        }

        /// <summary>Registers the builder that creates a scene's root objects when SceneManager loads it.</summary>
        public static void RegisterScene(string sceneName, Action build)
        {
            SceneManager.Register(sceneName, build);
        }

        /// <summary>
        /// Registers a prefab for Resources.Load, and for an asset bundle's asset of that name (prefab
        /// content the blank bundle files do not carry): the factory builds the prefab asset once, on
        /// its first load.
        /// </summary>
        public static void RegisterPrefab(string path, Func<GameObject> factory)
        {
            Resources.RegisterPrefab(path, factory);
        }

        /// <summary>Sends OnApplicationFocus and OnApplicationPause to every active behaviour.</summary>
        public static void SendApplicationPause(bool paused)
        {
            if (paused)
            {
                Broadcast("OnApplicationFocus", false);
                Broadcast("OnApplicationPause", true);
            }
            else
            {
                Broadcast("OnApplicationPause", false);
                Broadcast("OnApplicationFocus", true);
            }
        }

        /// <summary>Ends the application: sends OnApplicationQuit to every active behaviour.</summary>
        public static void Quit()
        {
            if (HasQuit)
            {
                return;
            }
            HasQuit = true;
            Broadcast("OnApplicationQuit", null);
        }

        /// <summary>Destroys every object and clears scenes, time and pending work (for tests).</summary>
        public static void Reset()
        {
            lock (s_PostLock)
            {
                s_Posted = new List<Action>();
                Run++;
            }
            // The newest first: an additive scene's objects go before the scene they rest on.
            DestroyAllNow(s_Roots.ToArray().Reverse());
            s_AllObjects.Clear();
            s_Roots.Clear();
            s_Behaviours.Clear();
            s_DestroyQueue.Clear();
            s_CreatingAssets = 0;
            Coroutines.Clear();
            Invokes.Clear();
            AsyncOperation.ClearPending();
            SceneManager.ResetAll();
            Resources.ResetAll();
            Time.ResetAll();
            Application.ResetAll();
            HasQuit = false;
        }

        // ---- internals ----

        /// <summary>True on the thread that runs the frames (and anywhere before the first frame).</summary>
        public static bool OnMainThread
        {
            get { return s_MainThread == 0 || s_MainThread == System.Threading.Thread.CurrentThread.ManagedThreadId; }
        }

        internal static bool CreatingAssets
        {
            get { return s_CreatingAssets > 0; }
        }

        internal static T CreateAsset<T>(Func<T> factory)
        {
            s_CreatingAssets++;
            try
            {
                return factory();
            }
            finally
            {
                s_CreatingAssets--;
            }
        }

        private static void Broadcast(string message, object value)
        {
            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                if (!behaviour.m_Destroyed && behaviour.m_GameObject.activeInHierarchy)
                {
                    if (value == null)
                    {
                        Messages.Call(behaviour, message);
                    }
                    else
                    {
                        Messages.SendTo(behaviour, message, value);
                    }
                }
            }
        }

        private static void RunPosted()
        {
            List<Action> posted;
            lock (s_PostLock)
            {
                posted = s_Posted;
                s_Posted = new List<Action>();
            }
            foreach (Action action in posted)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void RunStarts()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
                {
                    if (!behaviour.m_Started && behaviour.m_Awoken && !behaviour.m_Destroyed && behaviour.isActiveAndEnabled)
                    {
                        behaviour.m_Started = true;
                        any = true;
                        Messages.Call(behaviour, "Start");
                    }
                }
                if (!any)
                {
                    break;
                }
            }
        }

        private static void RunUpdates(bool late)
        {
            string message = late ? "LateUpdate" : "Update";
            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                if (behaviour.m_Started && !behaviour.m_Destroyed && behaviour.isActiveAndEnabled)
                {
                    Messages.Call(behaviour, message);
                }
            }
        }

        /// <summary>The GUI pass: OnGUI for its layout and repaint events (no input events come from a headless device).</summary>
        private static void RunGui()
        {
            foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
            {
                foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
                {
                    if (behaviour.m_Started && !behaviour.m_Destroyed && behaviour.isActiveAndEnabled && Messages.FindMethod(behaviour.GetType(), "OnGUI") != null)
                    {
                        Event.current = new Event { type = type };
                        Messages.Call(behaviour, "OnGUI");
                    }
                }
            }
            Event.current = null;
        }

        internal static void RegisterGameObject(GameObject go)
        {
            if (go.m_IsAsset)
            {
                return;
            }
            go.m_SceneHandle = SceneManager.HandleForNewObjects;
            s_AllObjects.Add(go);
            s_Roots.Add(go);
        }

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            foreach (GameObject go in s_AllObjects.ToArray())
            {
                if (!go.m_Destroyed)
                {
                    yield return go;
                }
            }
        }

        internal static List<GameObject> RootsOfScene(int handle)
        {
            List<GameObject> result = new List<GameObject>();
            foreach (GameObject go in s_Roots)
            {
                if (!go.m_Destroyed && go.m_SceneHandle == handle)
                {
                    result.Add(go);
                }
            }
            return result;
        }

        internal static void OnRootChanged(GameObject go, bool isRoot)
        {
            if (go.m_IsAsset)
            {
                return;
            }
            if (isRoot)
            {
                if (!s_Roots.Contains(go))
                {
                    s_Roots.Add(go);
                }
            }
            else
            {
                s_Roots.Remove(go);
            }
        }

        internal static int GetRootIndex(GameObject go)
        {
            int index = 0;
            foreach (GameObject root in s_Roots)
            {
                if (ReferenceEquals(root, go))
                {
                    return index;
                }
                if (root.m_SceneHandle == go.m_SceneHandle)
                {
                    index++;
                }
            }
            return 0;
        }

        internal static void SetRootIndex(GameObject go, int index)
        {
            if (!s_Roots.Remove(go))
            {
                return;
            }
            int seen = 0;
            for (int i = 0; i < s_Roots.Count; i++)
            {
                if (s_Roots[i].m_SceneHandle == go.m_SceneHandle)
                {
                    if (seen == index)
                    {
                        s_Roots.Insert(i, go);
                        return;
                    }
                    seen++;
                }
            }
            s_Roots.Add(go);
        }

        internal static IEnumerable<Object> FindLiveObjects(Type type)
        {
            if (type == typeof(GameObject))
            {
                foreach (GameObject go in LiveGameObjects())
                {
                    if (go.activeInHierarchy)
                    {
                        yield return go;
                    }
                }
                yield break;
            }
            foreach (GameObject go in LiveGameObjects())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component component in go.m_Components.ToArray())
                {
                    if (!component.m_Destroyed && type.IsInstanceOfType(component))
                    {
                        yield return component;
                    }
                }
            }
        }

        internal static object CreateComponentInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
        }

        internal static Component AddComponent(GameObject go, Type type, bool sendMessages)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError("AddComponent asking for invalid type");
                return null;
            }
            if (type.IsAbstract)
            {
                Debug.LogError("Cannot add component of abstract type " + type.Name);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                return ReplaceTransform(go, type);
            }
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (required != null && go.GetComponent(required) == null)
                    {
                        AddComponent(go, required, sendMessages);
                    }
                }
            }
            Component component = (Component)CreateComponentInstance(type);
            component.m_GameObject = go;
            go.m_Components.Add(component);
            if (sendMessages)
            {
                Lifecycle.OnComponentAdded(component);
            }
            return component;
        }

        internal static Transform ReplaceTransform(GameObject go, Type type)
        {
            Transform old = go.m_Transform;
            if (type.IsInstanceOfType(old))
            {
                return old;
            }
            Transform replacement = (Transform)CreateComponentInstance(type);
            replacement.m_GameObject = go;
            replacement.m_Parent = old.m_Parent;
            replacement.m_LocalPosition = old.m_LocalPosition;
            replacement.m_LocalRotation = old.m_LocalRotation;
            replacement.m_LocalScale = old.m_LocalScale;
            if (old.m_Parent != null)
            {
                List<Transform> siblings = old.m_Parent.m_Children;
                siblings[siblings.IndexOf(old)] = replacement;
            }
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = replacement;
                replacement.m_Children.Add(child);
            }
            old.m_Children.Clear();
            old.m_Destroyed = true;
            go.m_Components[go.m_Components.IndexOf(old)] = replacement;
            go.m_Transform = replacement;
            return replacement;
        }

        internal static void RegisterBehaviour(MonoBehaviour behaviour)
        {
            s_Behaviours.Add(behaviour);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            foreach (PendingDestroy pending in s_DestroyQueue)
            {
                if (ReferenceEquals(pending.Target, obj) && pending.Due <= Time.time + delay)
                {
                    return;
                }
            }
            s_DestroyQueue.Add(new PendingDestroy { Target = obj, Due = delay > 0f ? Time.time + delay : float.NegativeInfinity });
        }

        private static void ProcessDestroyQueue(bool all)
        {
            if (s_DestroyQueue.Count == 0)
            {
                return;
            }
            List<PendingDestroy> due = new List<PendingDestroy>();
            for (int i = s_DestroyQueue.Count - 1; i >= 0; i--)
            {
                if (all || s_DestroyQueue[i].Due <= Time.time)
                {
                    due.Insert(0, s_DestroyQueue[i]);
                    s_DestroyQueue.RemoveAt(i);
                }
            }
            foreach (PendingDestroy pending in due)
            {
                DestroyNow(pending.Target);
            }
        }

        /// <summary>Destroys these roots as the engine unloads a scene: every object is disabled before any is destroyed.</summary>
        internal static void DestroyAllNow(IEnumerable<GameObject> roots)
        {
            GameObject[] all = roots.ToArray();
            foreach (GameObject root in all)
            {
                Lifecycle.DisableHierarchy(root);
            }
            foreach (GameObject root in all)
            {
                DestroyNow(root);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed)
            {
                return;
            }
            GameObject go = obj as GameObject;
            if (go != null)
            {
                Lifecycle.DestroyGameObject(go);
                return;
            }
            Component component = obj as Component;
            if (component != null)
            {
                if (component is Transform && component.m_GameObject != null && !component.m_GameObject.m_Destroyed)
                {
                    Debug.LogError("Destroying the transform component is not allowed.");
                    return;
                }
                Lifecycle.DestroyComponent(component);
                return;
            }
            ScriptableObject scriptable = obj as ScriptableObject;
            if (scriptable != null)
            {
                Lifecycle.DestroyScriptableObject(scriptable);
                return;
            }
            obj.m_Destroyed = true;
        }

        internal static void Forget(GameObject go)
        {
            s_AllObjects.Remove(go);
            s_Roots.Remove(go);
        }
    }
}
