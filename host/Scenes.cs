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
    /// Loading one does what the engine does with a scene file: it makes every object (inactive,
    /// on a canvas, so with a RectTransform), fills the serialized fields, then activates the roots
    /// in order (Awake, OnEnable). A field that references another root's component gets that
    /// component. Any other reference gets a blank placeholder child carrying the field's type (art
    /// and prefab content are not here), the game's own parts two levels down from a root, engine
    /// and UI parts three; the few references a scene sets otherwise are in the wiring table. Strings, lists,
    /// arrays and serializable classes are never null, as after deserialization; settings assets
    /// (ScriptableObjects) are blank ones, filled so before they wake.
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
            // Roots whose Awake others rely on come first: the engine wakes a scene's objects in
            // no fixed order, but each finds the others already there (FindObjectOfType); here the
            // roots wake one after the other.
            Scene(MAIN,
                R("Strings", "StringContainerController"),
                R("AssetContainer", "AssetContainerController"),
                R("SharedUIPool", "SharedUIPoolSingleton"),
                R("Tutorial", "TutorialController"),
                R("TimerTracking", "TimerTrackingController"),
                R("RenderCamera", "Camera", "RenderCameraController"),
                R("UIProjectionCamera", "Camera", "UIProjectionCameraController"),
                R("Audio", "AudioController", "MusicController"),
                R("InternetConnection", "InternetConnectionController", "NoInternetConnectionOverlayController"),
                R("LocalNotification", "KrakenLocalNotificationController"),
                R("StoreReview", "StoreReviewController"),
                R("IAP", "IAPController"),
                R("NativeEdit", "NativeEditController"),
                R("Navigation", "NavigationController"),
                R("Screen", "KrakenScreenController"),
                R("Metrics", "SessionMetricsController", "FPSMetricsController", "MemoryMetricsController", "ActivityIndicatorMetricsController"),
                R("Poll", "PollController"),
                R("Subscription", "SubscriptionController"),
                R("ResourceUpdate", "ResourceUpdateController"),
                R("StoreDataPreload", "StoreDataPreloadController"),
                R("MainPostLoad", "MainPostLoadController")),
            Scene(CITY,
                Loading("CityLoading", "CityLoadingController"),
                R("CityCamera", "Camera", "CityCameraController")),
            Scene(REALM,
                Loading("RealmLayout", "RealmLayoutController"),
                Loading("RealmRange", "RealmRangeController"),
                Loading("RealmLayoutProps", "RealmLayoutPropController"),
                R("Realm", "RealmController"),
                R("RealmCamera", "Camera", "RealmCameraController"),
                R("RealmInput", "RealmInputController"),
                R("RealmIndicators", "RealmIndicatorsController")),
        };

        /// <summary>
        /// References the scene sets otherwise than a blank placeholder (declaring type.field): the
        /// components the placeholder object carries, or none for a reference the scene leaves unset.
        /// </summary>
        private static readonly Dictionary<string, string[]> wiring = new Dictionary<string, string[]>
        {
            // The dialogs' dimmed background fades in and out.
            { "KrakenScreenController.dialogBackgroundButton", new[] { "Button", "FadeController" } },
            // The cameras of the City and Realm scenes, known once those scenes load.
            { "NavigationController.cityCameraController", null },
            { "NavigationController.realmCameraController", null },
            // Outside the game screen (the loading tips' bubble in Splash) no reward animation plays.
            { "BaseSpeechBubbleController.rewardBurstingDriver", null },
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
                var go = new GameObject(root.Name, typeof(RectTransform));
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

        /// <summary>A component of the game's, or of the engine's (a Camera beside a camera controller).</summary>
        private static Type GameType(string name)
        {
            return new[] { typeof(KrakenApplication).Assembly, typeof(Camera).Assembly }
                .SelectMany(assembly => assembly.GetTypes())
                .FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t) && !t.IsAbstract);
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
                    string key = field.DeclaringType.Name.Split('`')[0] + "." + field.Name;
                    string[] carried;
                    object value;
                    if (wiring.TryGetValue(key, out carried))
                    {
                        value = carried == null ? null : Wired(field.FieldType, field.Name, (Component)target, carried, sceneComponents, depth);
                    }
                    else
                    {
                        value = Value(field.FieldType, field.Name, target as Component, sceneComponents, depth);
                    }
                    if (value != null)
                    {
                        field.SetValue(target, value);
                    }
                }
            }
        }

        /// <summary>A placeholder object carrying the given components, for a field the wiring table names.</summary>
        private static object Wired(Type type, string name, Component owner, string[] components, List<Component> sceneComponents, int depth)
        {
            Transform child = Child(owner, name);
            foreach (string typeName in components)
            {
                Fill(child.gameObject.AddComponent(GameType(typeName)), sceneComponents, depth + 1);
            }
            return type == typeof(GameObject) ? (object)child.gameObject : child.GetComponent(type);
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
                bool gamePart = type.Assembly == typeof(KrakenApplication).Assembly;
                if (owner == null || depth >= PLACEHOLDER_DEPTH || (gamePart && depth > 1) || type.IsAbstract || type.IsInterface)
                {
                    return null;
                }
                Transform child = Child(owner, name);
                Component placeholder = typeof(Transform).IsAssignableFrom(type) ? child : child.gameObject.AddComponent(type);
                foreach (var selectable in child.GetComponents<UnityEngine.UI.Selectable>())
                {
                    // A button or toggle (also one a component requires) as the editor makes one:
                    // drawn by an image of its own.
                    if (selectable.targetGraphic == null)
                    {
                        selectable.targetGraphic = child.GetComponent<UnityEngine.UI.Image>() ?? child.gameObject.AddComponent<UnityEngine.UI.Image>();
                    }
                }
                if (placeholder != null)
                {
                    Fill(placeholder, sceneComponents, depth + 1);
                }
                return placeholder;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                return type.IsAbstract ? null : BlankAsset(type, sceneComponents, depth);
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

        private static readonly MethodInfo createUninitialised = typeof(ScriptableObject).GetMethod("CreateUninitialised", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo activate = typeof(ScriptableObject).GetMethod("Activate", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// A blank settings asset: made, its serialized fields set as a loaded asset's are, and only
        /// then woken (Awake, OnEnable), as the engine does when it loads an asset.
        /// </summary>
        private static ScriptableObject BlankAsset(Type type, List<Component> sceneComponents, int depth)
        {
            var asset = (ScriptableObject)createUninitialised.Invoke(null, new object[] { type });
            asset.name = type.Name;
            Fill(asset, sceneComponents, depth + 1);
            activate.Invoke(asset, null);
            return asset;
        }

        private static Transform Child(Component owner, string name)
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(owner.transform, false);
            return child.transform;
        }
    }
}
