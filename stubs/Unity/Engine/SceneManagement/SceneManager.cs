// Stand-in for the Unity engine: UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode); scenes are built by
// the builders the host registers with Engine.RegisterScene.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    /// <summary>
    /// The handle, name, load state and root objects are all this Scene offers, while Unity's Scene
    /// also has members such as buildIndex, path and IsValid.
    /// </summary>
    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public int handle
        {
            get { return m_Handle; }
        }

        private SceneManager.SceneData Data
        {
            get { return SceneManager.GetData(m_Handle); }
        }

        public string name
        {
            get { return Data != null ? Data.Name : null; }
        }

        public bool isLoaded
        {
            get { return Data != null && Data.IsLoaded; }
        }

        public GameObject[] GetRootGameObjects()
        {
            if (!isLoaded)
            {
                throw new ArgumentException("The scene is not loaded.");
            }
            return Engine.RootsOfScene(m_Handle).ToArray();
        }
        public bool Equals(Scene other) { return m_Handle == other.m_Handle; }
        public override bool Equals(object other) { return other is Scene && Equals((Scene)other); }
        public override int GetHashCode() { return m_Handle; }
    }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = 1;

        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public int BuildIndex;
            public bool IsLoaded;
        }

        private static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>();
        private static readonly List<string> s_BuildOrder = new List<string>();
        private static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        private static readonly List<SceneData> s_Loaded = new List<SceneData>();
        private static int s_NextHandle;
        private static int s_ActiveHandle;
        private static int s_BuildingHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            ResetAll();
        }

        internal static void Register(string sceneName, Action build)
        {
            if (!s_Builders.ContainsKey(sceneName))
            {
                s_BuildOrder.Add(sceneName);
            }
            s_Builders[sceneName] = build;
        }

        internal static SceneData GetData(int handle)
        {
            SceneData data;
            return s_Scenes.TryGetValue(handle, out data) ? data : null;
        }

        /// <summary>The scene new objects belong to: the scene being built, else the active scene.</summary>
        internal static int HandleForNewObjects
        {
            get { return s_BuildingHandle != 0 ? s_BuildingHandle : s_ActiveHandle; }
        }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            root.m_SceneHandle = DontDestroyOnLoadHandle;
        }

        internal static void ResetAll()
        {
            s_Builders.Clear();
            s_BuildOrder.Clear();
            s_Scenes.Clear();
            s_Loaded.Clear();
            s_NextHandle = DontDestroyOnLoadHandle;
            s_Scenes[DontDestroyOnLoadHandle] = new SceneData { Handle = DontDestroyOnLoadHandle, Name = "DontDestroyOnLoad", BuildIndex = -1, IsLoaded = true };
            SceneData first = NewScene(string.Empty, -1);
            first.IsLoaded = true;
            s_Loaded.Add(first);
            s_ActiveHandle = first.Handle;
            s_BuildingHandle = 0;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }

        private static SceneData NewScene(string name, int buildIndex)
        {
            s_NextHandle++;
            SceneData data = new SceneData { Handle = s_NextHandle, Name = name, BuildIndex = buildIndex };
            s_Scenes[data.Handle] = data;
            return data;
        }

        public static Scene GetActiveScene()
        {
            return new Scene(s_ActiveHandle);
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData data in s_Loaded)
            {
                if (data.Name == name)
                {
                    return new Scene(data.Handle);
                }
            }
            return new Scene(0);
        }

        // ---- loading ----

        public static void LoadScene(string sceneName)
        {
            LoadScene(sceneName, LoadSceneMode.Single);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            LoadSceneAsync(sceneName, mode);
        }

        /// <summary>Loads the scene registered at this index (scenes are numbered in the order the host registers them).</summary>
        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_BuildOrder.Count)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings");
                return;
            }
            LoadScene(s_BuildOrder[sceneBuildIndex], LoadSceneMode.Single);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            return LoadSceneAsync(sceneName, LoadSceneMode.Single);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (sceneName == null || !s_Builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            AsyncOperation operation = new AsyncOperation();
            operation.CompleteNextFrame(() => Load(sceneName, mode));
            return operation;
        }

        private static void Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                // The scene loaded last goes first, as the additive scenes rest on the one beneath.
                for (int i = s_Loaded.Count - 1; i >= 0; i--)
                {
                    Unload(s_Loaded[i]);
                }
            }
            SceneData data = NewScene(sceneName, s_BuildOrder.IndexOf(sceneName));
            s_Loaded.Add(data);
            Scene previousActive = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                s_ActiveHandle = data.Handle;
            }
            int previousBuilding = s_BuildingHandle;
            s_BuildingHandle = data.Handle;
            try
            {
                s_Builders[sceneName]();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                s_BuildingHandle = previousBuilding;
            }
            data.IsLoaded = true;
            Scene scene = new Scene(data.Handle);
            if (sceneLoaded != null)
            {
                sceneLoaded(scene, mode);
            }
            if (mode == LoadSceneMode.Single && activeSceneChanged != null)
            {
                activeSceneChanged(previousActive, scene);
            }
        }

        private static void Unload(SceneData data)
        {
            Engine.DestroyAllNow(Engine.RootsOfScene(data.Handle));
            data.IsLoaded = false;
            s_Loaded.Remove(data);
            if (s_ActiveHandle == data.Handle && s_Loaded.Count > 0)
            {
                s_ActiveHandle = s_Loaded[0].Handle;
            }
            if (sceneUnloaded != null)
            {
                sceneUnloaded(new Scene(data.Handle));
            }
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            return UnloadSceneAsync(GetSceneByName(sceneName));
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData data = GetData(scene.handle);
            if (data == null || !data.IsLoaded || data.Handle == DontDestroyOnLoadHandle || s_Loaded.Count <= 1)
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            AsyncOperation operation = new AsyncOperation();
            operation.CompleteNextFrame(() =>
            {
                if (data.IsLoaded)
                {
                    Unload(data);
                }
            });
            return operation;
        }

        [Obsolete("Use SceneManager.UnloadSceneAsync. This function is not safe to use during triggers and under other circumstances.")]
        public static bool UnloadScene(string sceneName)
        {
            SceneData data = GetData(GetSceneByName(sceneName).handle);
            if (data == null || !data.IsLoaded || s_Loaded.Count <= 1)
            {
                return false;
            }
            Unload(data);
            return true;
        }
    }
}
