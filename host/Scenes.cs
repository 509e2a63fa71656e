// The start: the scenes the game loads (PreSplash, Splash, Main, City, Realm), built as the engine loads a scene file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;

namespace Host
{
    /// <summary>
    /// The scene files are not here, so each scene is written down as its root objects and the
    /// game's components on them (gaps/own-missing.md section 2 and jobs-and-server-paths.md 2.2).
    /// Loading one does what the engine does with a scene file: it makes every object (inactive),
    /// fills the serialized fields, then activates the roots in order (Awake, OnEnable). A field
    /// that references another root's component gets that component; any other reference gets a
    /// blank placeholder child carrying the field's type (art and prefab content are not here);
    /// strings, lists, arrays and serializable classes are never null, as after deserialization.
    /// </summary>
    public static class Scenes
    {
        public const string PRE_SPLASH = "PreSplash";
        public const string SPLASH = "Splash";
        public const string MAIN = "Main";
        public const string CITY = "City";
        public const string REALM = "Realm";

        /// <summary>The tag NavigationController looks for on a loaded scene's roots.</summary>
        private const string SCENE_LOADING_TAG = "SceneLoadingController";
        private const int PLACEHOLDER_DEPTH = 3;

        private class Root
        {
            public string Name;
            public string Tag;
            public string[] Components;
        }

        private static Root R(string name, params string[] components)
        {
            return new Root { Name = name, Components = components };
        }

        private static Root Loading(string name, params string[] components)
        {
            return new Root { Name = name, Tag = SCENE_LOADING_TAG, Components = components };
        }

        /// <summary>In build order: the first one is what the engine loads at start (and what a restart goes back to).</summary>
        private static readonly List<KeyValuePair<string, Root[]>> scenes = new List<KeyValuePair<string, Root[]>>
        {
            Scene(PRE_SPLASH,
                R("PreSplash", "PreSplashController")),
            Scene(SPLASH,
                R("Application", "KrakenApplication"),
                R("Audio", "AudioController"),
                R("Strings", "StringContainerController"),
                R("SplashScreen", "KrakenSplashScreenController"),
                R("Login", "LoginController", "LoadingTipsController", "DownloadQuitMetricsController")),
            Scene(MAIN,
                R("Navigation", "NavigationController"),
                R("Screen", "KrakenScreenController"),
                R("Poll", "PollController"),
                R("Subscription", "SubscriptionController"),
                R("ResourceUpdate", "ResourceUpdateController"),
                R("TimerTracking", "TimerTrackingController"),
                R("Tutorial", "TutorialController"),
                R("MainPostLoad", "MainPostLoadController"),
                R("LocalNotification", "KrakenLocalNotificationController"),
                R("StoreReview", "StoreReviewController"),
                R("InternetConnection", "InternetConnectionController", "NoInternetConnectionOverlayController"),
                R("IAP", "IAPController"),
                R("Audio", "AudioController", "MusicController"),
                R("Strings", "StringContainerController"),
                R("AssetContainer", "AssetContainerController"),
                R("SharedUIPool", "SharedUIPoolSingleton"),
                R("RenderCamera", "RenderCameraController"),
                R("UIProjectionCamera", "UIProjectionCameraController"),
                R("NativeEdit", "NativeEditController"),
                R("Metrics", "SessionMetricsController", "FPSMetricsController", "MemoryMetricsController", "ActivityIndicatorMetricsController"),
                R("StoreDataPreload", "StoreDataPreloadController")),
            Scene(CITY,
                Loading("CityLoading", "CityLoadingController"),
                R("CityCamera", "CityCameraController")),
            Scene(REALM,
                Loading("RealmLayout", "RealmLayoutController"),
                Loading("RealmRange", "RealmRangeController"),
                Loading("RealmLayoutProps", "RealmLayoutPropController"),
                R("Realm", "RealmController"),
                R("RealmCamera", "RealmCameraController"),
                R("RealmInput", "RealmInputController"),
                R("RealmIndicators", "RealmIndicatorsController")),
        };

        /// <summary>Prefabs the code loads from Resources: blank, as their content is not here.</summary>
        private static readonly string[] prefabs = { "Prefabs/Utility/MainPostLoadServices" };

        private static KeyValuePair<string, Root[]> Scene(string name, params Root[] roots)
        {
            return new KeyValuePair<string, Root[]>(name, roots);
        }

        /// <summary>Components whose serialized settings the host fills itself (the settings assets).</summary>
        private static readonly Dictionary<string, Action<Component>> settings = new Dictionary<string, Action<Component>>();

        /// <summary>
        /// Registers every scene and prefab with the engine; the application object gets the given
        /// settings asset.
        /// </summary>
        public static void Register(KrakenConfig config)
        {
            settings["KrakenApplication"] = component => ((KrakenApplication)component).config = config;
            foreach (var scene in scenes)
            {
                Root[] roots = scene.Value;
                Engine.RegisterScene(scene.Key, () => Build(roots));
            }
            foreach (string prefab in prefabs)
            {
                string name = prefab.Substring(prefab.LastIndexOf('/') + 1);
                Engine.RegisterPrefab(prefab, () => new GameObject(name));
            }
        }

        public static string FirstScene
        {
            get { return scenes[0].Key; }
        }

        private static void Build(Root[] roots)
        {
            var objects = new List<GameObject>();
            var components = new List<Component>();
            foreach (Root root in roots)
            {
                var go = new GameObject(root.Name);
                go.SetActive(false);
                if (root.Tag != null)
                {
                    go.tag = root.Tag;
                }
                foreach (string typeName in root.Components)
                {
                    Type type = GameType(typeName);
                    if (type == null)
                    {
                        Debug.LogError("[host] " + typeName + " is not in the build; " + root.Name + " goes without it");
                        continue;
                    }
                    components.Add(go.AddComponent(type));
                }
                objects.Add(go);
            }
            foreach (Component component in components)
            {
                Action<Component> set;
                if (settings.TryGetValue(component.GetType().Name, out set))
                {
                    set(component);
                }
                Fill(component, components, 0);
            }
            foreach (GameObject go in objects)
            {
                go.SetActive(true);
            }
        }

        private static Type GameType(string name)
        {
            return typeof(KrakenApplication).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
        }

        /// <summary>Fills the component's serialized fields that the scene file would have set.</summary>
        private static void Fill(object target, List<Component> sceneComponents, int depth)
        {
            for (Type type = target.GetType(); type != null && type.Assembly == typeof(KrakenApplication).Assembly; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field) || field.GetValue(target) != null)
                    {
                        continue;
                    }
                    object value = Value(field.FieldType, field.Name, target as Component, sceneComponents, depth);
                    if (value != null)
                    {
                        field.SetValue(target, value);
                    }
                }
            }
        }

        private static bool IsSerialized(FieldInfo field)
        {
            return !field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField), true));
        }

        private static object Value(Type type, string name, Component owner, List<Component> sceneComponents, int depth)
        {
            if (type == typeof(string))
            {
                return string.Empty;
            }
            if (type == typeof(GameObject))
            {
                return owner != null ? Child(owner, name).gameObject : null;
            }
            if (type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour))
            {
                // A reference to "some component" names nothing the host can know.
                return null;
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                Component inScene = sceneComponents.FirstOrDefault(c => type.IsInstanceOfType(c));
                if (inScene != null)
                {
                    return inScene;
                }
                if (owner == null || depth >= PLACEHOLDER_DEPTH || type.IsAbstract || type.IsInterface)
                {
                    return null;
                }
                Transform child = Child(owner, name);
                Component placeholder = type == typeof(Transform) ? child : child.gameObject.AddComponent(type);
                if (placeholder != null)
                {
                    Fill(placeholder, sceneComponents, depth + 1);
                }
                return placeholder;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                return type.IsAbstract ? null : ScriptableObject.CreateInstance(type);
            }
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
            {
                // Art and audio (sprites, materials, clips...): not here.
                return null;
            }
            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Activator.CreateInstance(type);
            }
            if (type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type)
                && type.GetConstructor(Type.EmptyTypes) != null && depth < PLACEHOLDER_DEPTH)
            {
                object value = Activator.CreateInstance(type);
                Fill(value, sceneComponents, depth + 1);
                return value;
            }
            return null;
        }

        private static Transform Child(Component owner, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(owner.transform, false);
            return child.transform;
        }
    }
}
