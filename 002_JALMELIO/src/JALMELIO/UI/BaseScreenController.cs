/*
 * Builds a layered Unity UI under this object's transform and manages what is shown on each layer.
 * It creates eight full-stretch containers, instantiates the inspector-configured prefabs at
 * startup, and shows or hides menus, dialogs, modals and popups by moving their controllers
 * between a parking container and their layer while calling each controller's lifecycle hooks in a
 * fixed order. Menus stack by sibling order under the menu layer, dialogs and modals by ordered
 * lists, and popups one at a time. Controllers that are not configured are loaded by type name
 * from the asset store on demand and cached by type. When menus, dialogs, modals and popups all
 * reach zero and no background load is pending, a coroutine destroys the dynamically loaded
 * instances over several frames, while static observers hear start and load and per-instance
 * callbacks hear changes in the total count.
 */
namespace JALMELIO.UI {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using JALMELIO.Extension;
    using JALMELIO.Observation;
    using JALMELIO.Utility;
    using JALMELIO.UI;
    using UnityEngine;
    using UnityEngine.Events;
    using Object = UnityEngine.Object;

    /// <summary>
    /// The protected virtual hooks below let a subclass replace container setup, prefab
    /// initialization, stack-change handling or unloading while keeping the public Show and Hide
    /// API.
    /// </summary>
    public class BaseScreenController : SingletonBehaviour<BaseScreenController> {
        #region Inspector Variables
        [Header("UI Options")]
        public bool loadDialogsInBackground;
        [Header("UI Prefabs")]
        public AbstractViewController[] controlPrefabs;
        public AbstractMenuController[] menuPrefabs;
        public AbstractViewController[] hudPrefabs;
        public AbstractDialogController[] dialogPrefabs;
        public AbstractModalController[] modalPrefabs;
        public AbstractViewController[] overlayPrefabs;
        public AbstractPopupController[] popupPrefabs;
        #endregion // Inspector Variables

        #region Members
        /// <summary>
        /// Parking parent for every hidden menu, dialog, modal and popup. The Hide methods check
        /// whether a controller's parent is this container to tell whether it is on screen.
        /// </summary>
        protected RectTransform inactiveContainer;
        protected RectTransform controlLayer;
        protected RectTransform menuLayer;
        protected RectTransform hudLayer;
        protected RectTransform dialogLayer;
        protected RectTransform modalLayer;
        protected RectTransform overlayLayer;
        protected RectTransform popupLayer;

        /// <summary>
        /// One cached instance per concrete controller type, keyed by the prefab's runtime type or
        /// the generic argument. Dialogs alone keep a list per type, so several instances of one
        /// dialog type can be on the stack at once.
        /// </summary>
        protected readonly Dictionary<Type, AbstractViewController> controls = new Dictionary<Type, AbstractViewController>();
        protected readonly Dictionary<Type, AbstractMenuController> menus = new Dictionary<Type, AbstractMenuController>();
        protected readonly Dictionary<Type, AbstractViewController> huds = new Dictionary<Type, AbstractViewController>();
        protected readonly Dictionary<Type, List<AbstractDialogController>> dialogs = new Dictionary<Type, List<AbstractDialogController>>();
        protected readonly Dictionary<Type, AbstractModalController> modals = new Dictionary<Type, AbstractModalController>();
        protected readonly Dictionary<Type, AbstractViewController> overlays = new Dictionary<Type, AbstractViewController>();
        protected readonly Dictionary<Type, AbstractPopupController> popups = new Dictionary<Type, AbstractPopupController>();

        /// <summary>
        /// The unload routines skip these keys, so instances created from the inspector arrays
        /// survive every cleanup.
        /// </summary>
        protected readonly HashSet<Type> staticPrefabTypes = new HashSet<Type>();
        private HashSet<ObserverCallback> uiStackObservers = new HashSet<ObserverCallback>();
        /// <summary>
        /// -1 can never equal a real count, so the first OnUIStackChange always notifies observers.
        /// </summary>
        private int oldUIStackCount = -1;

        /// <summary>
        /// Display order, with the last element on top. Menus have no such list: their order is the
        /// child order of menuLayer.
        /// </summary>
        protected List<AbstractModalController> modalStack = new List<AbstractModalController>();
        protected List<AbstractDialogController> dialogStack = new List<AbstractDialogController>();
        /// <summary>
        /// Holds dialog types whose background load is still in flight. A non-empty set keeps
        /// OnUIStackChange and the unload coroutine from unloading while the stack only looks
        /// empty.
        /// </summary>
        protected HashSet<Type> pendingUIStack = new HashSet<Type>();
        #endregion // Members

        /// <summary>
        /// Static, so the set is shared by every screen controller. An observer added after a
        /// screen's Start has run misses that screen's OnScreenStarted and OnScreenLoaded.
        /// </summary>
        private static readonly HashSet<IScreenObserver> observers = new HashSet<IScreenObserver>();

        #region Awake
        void Awake() {
            OnAwake();
        }
        #endregion // Awake

        #region Start
        /// <summary>
        /// Unity calls Awake before Start, so the layers and static prefab instances already exist
        /// when observers get OnScreenStarted and then OnScreenLoaded back to back.
        /// </summary>
        void Start() {
            OnStart();
            OnLoad();
        }
        #endregion // Start


        #region Basic Implementation
        protected virtual void OnAwake() {
            // These values are applied to every container in the loop below. Anchors from (0,0) to
            // (1,1) with zero offsets stretch each container to fill this transform.
            Vector2 anchoredPosition = new Vector2(0.5f, 0.5f);
            Vector2 anchorMin = new Vector2(0f, 0f);
            Vector2 anchorMax = new Vector2(1f, 1f);

            // Each container is created as a bare root object and gets its parent in the loop
            // below.
            inactiveContainer = new GameObject().AddComponent<RectTransform>();
            inactiveContainer.name = "Inactives";

            controlLayer = new GameObject().AddComponent<RectTransform>();
            controlLayer.name = "Control Layer";

            menuLayer = new GameObject().AddComponent<RectTransform>();
            menuLayer.name = "Menu Layer";

            hudLayer = new GameObject().AddComponent<RectTransform>();
            hudLayer.name = "HUD Layer";

            dialogLayer = new GameObject().AddComponent<RectTransform>();
            dialogLayer.name = "Dialog Layer";

            modalLayer = new GameObject().AddComponent<RectTransform>();
            modalLayer.name = "Modal Layer";

            overlayLayer = new GameObject().AddComponent<RectTransform>();
            overlayLayer.name = "Overlay Layer";

            popupLayer = new GameObject().AddComponent<RectTransform>();
            popupLayer.name = "Popup Layer";

            // Containers are parented in GetContainers order, so the siblings run inactive,
            // control, menu, hud, dialog, modal, overlay, popup. Unity UI draws later siblings on
            // top, so popups render above everything else.
            foreach (RectTransform container in GetContainers()) {
                container.SetParent(transform, false);
                container.anchoredPosition = anchoredPosition;
                container.anchorMin = anchorMin;
                container.anchorMax = anchorMax;
                container.offsetMin = Vector2.zero;
                container.offsetMax = Vector2.zero;
            }

            // Each initializer instantiates its inspector array once. A later prefab whose type
            // matches an earlier one overwrites that dictionary entry.
            InitializeOverlays();
            InitializeControls();
            InitializeHuds();
            InitializeMenus();
            InitializeDialogs();
            InitializeModals();
            InitializePopups();
        }

        protected virtual void OnStart() {
            foreach (IScreenObserver observer in observers) {
                observer.OnScreenStarted(this);
            }
        }

        protected virtual void OnLoad() {
            foreach (IScreenObserver observer in observers) {
                observer.OnScreenLoaded(this);
            }
        }
        #endregion // Basic Implementation


        #region Initializers
        protected virtual void InitializeControls() {
            foreach (AbstractViewController prefab in controlPrefabs) {
                // Passing false keeps the prefab's local layout under the layer. The name is reset
                // because Unity appends (Clone) to instantiated copies.
                AbstractViewController instance = Instantiate(prefab, controlLayer, false);
                instance.name = prefab.name;
                instance.parentScreenController = this;

                controls[prefab.GetType()] = instance;
                staticPrefabTypes.Add(prefab.GetType());
            }
        }

        protected virtual void InitializeHuds() {
            foreach (AbstractViewController prefab in hudPrefabs) {
                AbstractViewController instance = Instantiate(prefab, hudLayer, false);
                instance.name = prefab.name;
                instance.parentScreenController = this;

                huds[prefab.GetType()] = instance;
                staticPrefabTypes.Add(prefab.GetType());
            }
        }

        protected virtual void InitializeOverlays() {
            foreach (AbstractViewController prefab in overlayPrefabs) {
                AbstractViewController instance = Instantiate(prefab, overlayLayer, false);
                instance.name = prefab.name;
                instance.parentScreenController = this;

                overlays[prefab.GetType()] = instance;
                staticPrefabTypes.Add(prefab.GetType());
            }
        }

        protected virtual void InitializeDialogs() {
            foreach (AbstractDialogController prefab in dialogPrefabs) {
                // Dialogs start parked and inactive. The list starts with this single instance,
                // and being the only one in its list is what keeps OnDialogHidden from destroying
                // it.
                AbstractDialogController instance = Instantiate(prefab, inactiveContainer, false);
                instance.gameObject.SetActive(false);
                instance.name = prefab.name;
                instance.parentScreenController = this;

                dialogs[prefab.GetType()] = new List<AbstractDialogController>() { instance };
                staticPrefabTypes.Add(prefab.GetType());
            }
        }

        protected virtual void InitializeMenus() {
            foreach (AbstractMenuController prefab in menuPrefabs) {
                // Menus are parked inactive until ShowMenu moves them onto menuLayer.
                AbstractMenuController instance = Instantiate(prefab, inactiveContainer, false);
                instance.gameObject.SetActive(false);
                instance.name = prefab.name;
                instance.parentScreenController = this;

                menus[prefab.GetType()] = instance;
                staticPrefabTypes.Add(prefab.GetType());
            }
        }

        protected virtual void InitializeModals() {
            foreach (AbstractModalController prefab in modalPrefabs) {
                AbstractModalController instance = Instantiate(prefab, inactiveContainer, false);
                instance.gameObject.SetActive(false);
                instance.name = prefab.name;
                instance.parentScreenController = this;

                modals[prefab.GetType()] = instance;
                staticPrefabTypes.Add(prefab.GetType());
            }
        }

        protected virtual void InitializePopups() {
            foreach (AbstractPopupController prefab in popupPrefabs) {
                // Popups are parked as well, and they are the only kind that is never loaded
                // dynamically.
                AbstractPopupController instance = Instantiate(prefab, inactiveContainer, false);
                instance.gameObject.SetActive(false);
                instance.name = prefab.name;
                instance.parentScreenController = this;

                popups[prefab.GetType()] = instance;
                staticPrefabTypes.Add(prefab.GetType());
            }
        }
        #endregion // Initializers


        #region Stack Management
        /// <summary>
        /// The order matters because OnAwake parents the containers in this order, which fixes draw
        /// order. An override must return all eight containers, or the ones it leaves out stay
        /// unparented root objects.
        /// </summary>
        protected virtual RectTransform[] GetContainers() {
            return new RectTransform[] { inactiveContainer, controlLayer, menuLayer, hudLayer, dialogLayer, modalLayer, overlayLayer, popupLayer };
        }

        /// <summary>
        /// All four per-kind hooks funnel into OnUIStackChange. An override can react to a single
        /// kind and keep the shared bookkeeping by calling base.
        /// </summary>
        protected virtual void OnMenuStackChange() {
            OnUIStackChange();
        }

        protected virtual void OnDialogStackChange() {
            OnUIStackChange();
        }

        protected virtual void OnModalStackChange() {
            OnUIStackChange();
        }

        protected virtual void OnPopupChange() {
            OnUIStackChange();
        }

        /// <summary>
        /// Observers hear only changes in the total count. For example, if the count is 2 and the
        /// already visible top menu is shown again, the count stays 2 and no observer is called,
        /// although the per-kind hook still runs.
        /// </summary>
        protected virtual void OnUIStackChange() {
            int uiStackCount = GetUIStackCount();
            if (uiStackCount != oldUIStackCount) {
                oldUIStackCount = uiStackCount;

                NotifyUIStackObservers();
            }

            // All cleared!
            if (uiStackCount == 0 && pendingUIStack.Count == 0) {
                // This only schedules the coroutine. UnloadAllInactiveDynamicUI checks the same
                // condition again before each step, because its yields let other code show UI in
                // between.
                StartCoroutine(UnloadAllInactiveDynamicUI());
            }
        }
        #endregion Stack Management


        #region UI Stack Observation
        /// <summary>
        /// Sums four different measures. MenuCount, ModalCount and PopupCount are child counts of
        /// their layers, while DialogCount is the length of dialogStack. Controls, huds and
        /// overlays never count.
        /// </summary>
        public virtual int GetUIStackCount() {
            return MenuCount + DialogCount + ModalCount + PopupCount;
        }

        /// <summary>
        /// A newly added callback fires once right away, so the observer can read the current
        /// state. Adding the same delegate again does nothing.
        /// </summary>
        public void ObserveUIStack(ObserverCallback callback) {
            if (uiStackObservers.Add(callback)) {
                callback();
            }
        }

        public void RemoveUIStackObservation(ObserverCallback callback) {
            uiStackObservers.Remove(callback);
        }

        /// <summary>
        /// Callbacks run on an array copy, so a callback may add or remove observers without
        /// breaking iteration over the HashSet.
        /// </summary>
        protected void NotifyUIStackObservers() {
            if (uiStackObservers.Count > 0) {
                ObserverCallback[] array = new ObserverCallback[uiStackObservers.Count];
                uiStackObservers.CopyTo(array, 0);
                for (int i = 0; i < array.Length; i++) {
                    array[i]();
                }
            }
        }
        #endregion UI Stack Observation


        #region Dynamic UI Loading
        /// <summary>
        /// Maps the controller type to an asset name by stripping one trailing "Controller". For
        /// example, a type OptionsMenuController loads the asset OptionsMenu, and a type without
        /// that suffix keeps its full name.
        /// </summary>
        protected virtual string GetDynamicUIPrefabNameFromController<TViewController, TBaseController>() where TViewController : AbstractViewController, TBaseController where TBaseController : AbstractViewController {
            string prefabName = typeof(TViewController).Name;
            if (prefabName.EndsWith("Controller")) {
                prefabName = prefabName.Substring(0, prefabName.Length - "Controller".Length);
            }
            return prefabName;
        }

        /// <summary>
        /// parentScreenController is set both on what the asset store returns and again on each
        /// instance made from it. Returns null when the store finds no asset of that name.
        /// </summary>
        protected virtual TViewController LoadDynamicUIPrefab<TViewController, TBaseController>() where TViewController : AbstractViewController, TBaseController where TBaseController : AbstractViewController {
            string prefabName = GetDynamicUIPrefabNameFromController<TViewController, TBaseController>();
            // Passing this as the requester pairs with ClearQueriedAssets(this) at the end of
            // UnloadAllInactiveDynamicUI.
            TViewController prefab = BaseAssetStore.Instance.GetAsset<TViewController>(this, prefabName);

            if (prefab != null) {
                prefab.parentScreenController = this;
            }

            return prefab;
        }

        protected virtual void LoadDynamicUIPrefabInBackground<TViewController, TBaseController>(Action<TViewController> callback) where TViewController : AbstractViewController, TBaseController where TBaseController : AbstractViewController {
            string prefabName = GetDynamicUIPrefabNameFromController<TViewController, TBaseController>();

            BaseAssetStore.Instance.GetAssetInBackground<TViewController>(this, prefabName, callback);
        }

        /// <summary>
        /// New dynamic instances start parked and inactive, the same state as the configured ones,
        /// so the Show methods treat both alike. Returns null when no prefab was loaded.
        /// </summary>
        private TViewController InstantiateDynamicUIPrefab<TViewController, TBaseController>() where TViewController : AbstractViewController, TBaseController where TBaseController : AbstractViewController {
            TViewController loadedPrefab = LoadDynamicUIPrefab<TViewController, TBaseController>();
            TViewController instance = null;
            if (loadedPrefab != null) {
                instance = Instantiate(loadedPrefab, inactiveContainer, false);
                instance.gameObject.SetActive(false);

                instance.parentScreenController = this;
            }

            return instance;
        }

        /// <summary>
        /// Works like the synchronous path but delivers the instance through the callback. The
        /// callback still runs, with null, when the prefab fails to load, and a null callback is
        /// tolerated.
        /// </summary>
        private void InstantiateDynamicUIPrefabInBackground<TViewController, TBaseController>(Action<TViewController> callback) where TViewController : AbstractViewController, TBaseController where TBaseController : AbstractViewController {
            LoadDynamicUIPrefabInBackground<TViewController, TBaseController>((TViewController prefab) => {
                TViewController instance = null;
                if (prefab != null) {
                    instance = Instantiate(prefab, inactiveContainer, false);
                    instance.gameObject.SetActive(false);

                    instance.parentScreenController = this;
                }

                if (callback != null) {
                    callback(instance);
                }
            });
        }

        /// <summary>
        /// These thin wrappers fix TBaseController for each kind. There is none for popups because
        /// GetPopup never loads dynamically.
        /// </summary>
        private TMenuController InstantiateDynamicMenu<TMenuController>() where TMenuController : AbstractMenuController {
            return InstantiateDynamicUIPrefab<TMenuController, AbstractMenuController>();
        }

        private TDialogController InstantiateDynamicDialog<TDialogController>() where TDialogController : AbstractDialogController {
            return InstantiateDynamicUIPrefab<TDialogController, AbstractDialogController>();
        }

        private TModalController InstantiateDynamicModal<TModalController>() where TModalController : AbstractModalController {
            return InstantiateDynamicUIPrefab<TModalController, AbstractModalController>();
        }

        /// <summary>
        /// This unloads the UI prefabs that were dynamically loaded, if they are no longer active.
        /// </summary>
        /// <returns></returns>
        protected virtual IEnumerator UnloadAllInactiveDynamicUI() {
            // Only do it if nothing has been added to the UI stack since this was issued
            if (GetUIStackCount() == 0 && pendingUIStack.Count == 0) {
                // Each group is unloaded in its own step, and the emptiness check is repeated
                // after every yield. If anything is shown or a background load starts meanwhile,
                // the coroutine stops and the later groups stay cached. Popups are never unloaded
                // here.
                yield return UnloadInactiveDynamicUIGroup(menus, true);
            } else {
                yield break;
            }

            if (GetUIStackCount() == 0 && pendingUIStack.Count == 0) {
                yield return UnloadInactiveDynamicUIGroup(dialogs, true);
            } else {
                yield break;
            }

            if (GetUIStackCount() == 0 && pendingUIStack.Count == 0) {
                yield return UnloadInactiveDynamicUIGroup(modals, true);
            } else {
                yield break;
            }

            if (GetUIStackCount() == 0 && pendingUIStack.Count == 0) {
                // Runs only after menus, dialogs and modals were all processed with the UI still
                // empty. It releases what the asset store holds for this screen.
                BaseAssetStore.Instance.ClearQueriedAssets(this);
            } else {
                yield break;
            }
        }

        /// <summary>
        /// Selects every non-static entry: with alwaysClear regardless of activity, otherwise only
        /// inactive ones. With alwaysClear the keys leave the dictionary before anything is
        /// destroyed, so a later GetMenu or GetModal loads a fresh copy even if the old one
        /// survives because it was still active. Without alwaysClear, a key is removed only after
        /// its object is destroyed.
        /// </summary>
        protected IEnumerator UnloadInactiveDynamicUIGroup<TBaseController>(Dictionary<Type, TBaseController> group, bool alwaysClear) where TBaseController : AbstractViewController {
            // Keys are collected first because a Dictionary cannot be modified while it is being
            // enumerated.
            List<Type> keysToRemove = new List<Type>();
            List<TBaseController> controllersToRemove = new List<TBaseController>();
            foreach (KeyValuePair<Type, TBaseController> pair in group) {
                if (!staticPrefabTypes.Contains(pair.Key) && (alwaysClear || !pair.Value.gameObject.activeSelf)) {
                    keysToRemove.Add(pair.Key);
                    controllersToRemove.Add(pair.Value);
                }
            }

            if (alwaysClear) {
                for (int i = 0; i < keysToRemove.Count; ++i) {
                    group.Remove(keysToRemove[i]);
                }
            }

            if (keysToRemove.Count > 0) {
                StringBuilder logMessageBuilder = null;
                // The log text is built only in debug builds. Every later Append is guarded the
                // same way because the builder stays null otherwise.
                if (Debug.isDebugBuild) {
                    logMessageBuilder = new StringBuilder();
                    logMessageBuilder.Append(Logging.GetLogPrefix(this));
                    logMessageBuilder.Append(": Destroying inactive UI: ");
                }
                for (int i = 0; i < controllersToRemove.Count; ++i) {
                    // Waiting for the end of frame before each Destroy spreads the destruction
                    // over consecutive frames, one object per frame.
                    yield return new WaitForEndOfFrame();

                    TBaseController controller = controllersToRemove[i];
                    // Checked again after the yield. An object already destroyed elsewhere
                    // compares equal to null under Unity's overloaded ==, and one that became
                    // active meanwhile is left alive.
                    if (controller != null && !controller.gameObject.activeSelf) {
                        if (Debug.isDebugBuild) {
                            logMessageBuilder.Append(controller.name);
                        }

                        Destroy(controller.gameObject);

                        if (!alwaysClear) {
                            group.Remove(keysToRemove[i]);
                        }
                    }
                }

                if (Debug.isDebugBuild) {
                    Logging.Log(logMessageBuilder.ToString());
                }
            }
        }

        /// <summary>
        /// A type's key is marked for removal only when every instance in its list qualifies, or
        /// when the list is empty. With alwaysClear the test reduces to whether the type is static,
        /// so each non-static list is dropped whole. Example without alwaysClear: a list [A active,
        /// B inactive] yields only B, fullList is false, and after B is destroyed the list becomes
        /// [A] and the key stays.
        /// </summary>
        protected IEnumerator UnloadInactiveDynamicUIGroup<TBaseController>(Dictionary<Type, List<TBaseController>> group, bool alwaysClear) where TBaseController : AbstractViewController {
            List<Type> keysToRemove = new List<Type>();
            // Each entry keeps the type beside the controller, so the right list can be updated
            // after the frame-delayed destruction.
            List<JALMELIO.Tuple<Type, TBaseController>> controllersToRemove = new List<JALMELIO.Tuple<Type, TBaseController>>();
            foreach (KeyValuePair<Type, List<TBaseController>> pair in group) {
                bool fullList = true;
                foreach (TBaseController controller in pair.Value) {
                    if (!staticPrefabTypes.Contains(pair.Key) && (alwaysClear || !controller.gameObject.activeSelf)) {
                        controllersToRemove.Add(new JALMELIO.Tuple<Type, TBaseController>(pair.Key, controller));
                    } else {
                        fullList = false;
                    }
                }

                if (fullList) {
                    keysToRemove.Add(pair.Key);
                }
            }

            if (alwaysClear) {
                for (int i = 0; i < keysToRemove.Count; ++i) {
                    group.Remove(keysToRemove[i]);
                }
            }

            if (controllersToRemove.Count > 0) {
                StringBuilder logMessageBuilder = null;
                if (Debug.isDebugBuild) {
                    logMessageBuilder = new StringBuilder();
                    logMessageBuilder.Append(Logging.GetLogPrefix(this));
                    logMessageBuilder.Append(": Destroying inactive UI: ");
                }
                for (int i = 0; i < controllersToRemove.Count; ++i) {
                    yield return new WaitForEndOfFrame();

                    TBaseController controller = controllersToRemove[i].Second;
                    if (controller != null && !controller.gameObject.activeSelf) {
                        if (Debug.isDebugBuild) {
                            logMessageBuilder.Append(controller.name);
                        }

                        Destroy(controller.gameObject);

                        // Without alwaysClear, an instance leaves its list only once it is
                        // destroyed. An emptied list removes its key, so GetDialog starts a fresh
                        // list next time.
                        if (!alwaysClear) {
                            Type type = controllersToRemove[i].First;
                            group[type].Remove(controller);
                            if (group[type].Count == 0) {
                                group.Remove(controllersToRemove[i].First);
                            }
                        }
                    }
                }

                if (Debug.isDebugBuild) {
                    Logging.Log(logMessageBuilder.ToString());
                }
            }
        }
        #endregion // Dynamic UI Loading


        #region Controls Logic
        /// <summary>
        /// This is an exact-type lookup. The key is the prefab's runtime type, so asking for a base
        /// class returns null even when a subclass instance exists. The same holds for huds and
        /// overlays.
        /// </summary>
        public TViewController GetControl<TViewController>() where TViewController : AbstractViewController {
            AbstractViewController control = null;
            controls.TryGetValue(typeof(TViewController), out control);
            return control as TViewController;
        }

        public TViewController GetHud<TViewController>() where TViewController : AbstractViewController {
            AbstractViewController hud = null;
            huds.TryGetValue(typeof(TViewController), out hud);
            return hud as TViewController;
        }

        public TViewController GetOverlay<TViewController>() where TViewController : AbstractViewController {
            AbstractViewController overlay = null;
            overlays.TryGetValue(typeof(TViewController), out overlay);
            return overlay as TViewController;
        }
        #endregion // Controls Logic


        #region Generic Menu Logic
        /// <summary>
        /// Looks up the cached menu. On a miss with attemptDynamicLoad, it loads one by type name
        /// and caches it, and every later call reuses that instance. Returns null when neither step
        /// yields a menu.
        /// </summary>
        public TMenuController GetMenu<TMenuController>(bool attemptDynamicLoad = true) where TMenuController : AbstractMenuController {
            AbstractMenuController menu = null;
            menus.TryGetValue(typeof(TMenuController), out menu);
            if (menu == null && attemptDynamicLoad) {
                menu = InstantiateDynamicMenu<TMenuController>();
                if (menu != null) {
                    menus[typeof(TMenuController)] = menu;
                }
            }

            return menu as TMenuController;
        }

        /// <summary>
        /// Unlike menus, a dialog type maps to a list. The instance Peek returns is reused only if
        /// its CanReuse accepts args; otherwise a new instance is appended. Example: with one
        /// cached dialog that rejects the new args, the list grows to two, and when either is
        /// hidden OnDialogHidden sees Count 2, destroys it and trims the list back to one.
        /// </summary>
        public TDialogController GetDialog<TDialogController>(bool attemptDynamicLoad = true, params object[] args) where TDialogController : AbstractDialogController {
            // As a side effect, an empty list is created for an unknown type even if nothing gets
            // loaded. A later alwaysClear unload drops that empty list.
            if (!dialogs.ContainsKey(typeof(TDialogController))) {
                dialogs[typeof(TDialogController)] = new List<AbstractDialogController>();
            }

            List<AbstractDialogController> group = dialogs[typeof(TDialogController)];
            AbstractDialogController dialog = null;
            if (group.Count > 0 && group.Peek().CanReuse(args)) {
                dialog = group.Peek();
            } else if (attemptDynamicLoad) {
                dialog = InstantiateDynamicUIPrefab<TDialogController, AbstractDialogController>();
                if (dialog != null) {
                    group.Add(dialog);
                }
            }

            return dialog as TDialogController;
        }

        /// <summary>
        /// When a cached dialog can be reused, the callback runs synchronously before this method
        /// returns. Otherwise the type is marked pending until the background load completes, and
        /// the callback then receives the new instance or null.
        /// </summary>
        public void GetDialogInBackground<TDialogController>(Action<TDialogController> callback, params object[] args) where TDialogController : AbstractDialogController {
            if (!dialogs.ContainsKey(typeof(TDialogController))) {
                dialogs[typeof(TDialogController)] = new List<AbstractDialogController>();
            }

            List<AbstractDialogController> stack = dialogs[typeof(TDialogController)];
            AbstractDialogController dialog = null;
            if (stack.Count > 0 && stack.Peek().CanReuse(args)) {
                dialog = stack.Peek();

                callback(dialog as TDialogController);
            } else {
                pendingUIStack.Add(typeof(TDialogController));
                InstantiateDynamicUIPrefabInBackground<TDialogController, AbstractDialogController>((TDialogController instance) => {
                    // The pending mark is cleared before the callback, so a show triggered from
                    // the callback already sees this type as no longer pending.
                    pendingUIStack.Remove(typeof(TDialogController));
                    if (instance != null) {
                        stack.Add(instance);
                    }

                    if (callback != null) {
                        callback(instance);
                    }
                });
            }
        }

        public TModalController GetModal<TModalController>(bool attemptDynamicLoad = true) where TModalController : AbstractModalController {
            AbstractModalController modal = null;
            modals.TryGetValue(typeof(TModalController), out modal);
            if (modal == null && attemptDynamicLoad) {
                modal = InstantiateDynamicModal<TModalController>();
                if (modal != null) {
                    modals[typeof(TModalController)] = modal;
                }
            }

            return modal as TModalController;
        }

        /// <summary>
        /// Popups come only from popupPrefabs. There is no dynamic load, so an unconfigured type
        /// returns null and ShowPopup logs a warning.
        /// </summary>
        public TPopupController GetPopup<TPopupController>() where TPopupController : AbstractPopupController {
            AbstractPopupController popup = null;
            popups.TryGetValue(typeof(TPopupController), out popup);
            return popup as TPopupController;
        }
        #endregion // Generic Menu Logic


        #region Menu Logic
        /// <summary>
        /// The menu stack is the child order of menuLayer. Covered menus stay parented there but
        /// inactive, and after ShowMenu only the last child is active. A menu already buried in the
        /// stack is moved to the top with SetAsLastSibling, so each type appears in the stack at
        /// most once.
        /// </summary>
        public virtual TMenuController ShowMenu<TMenuController>(params object[] args) where TMenuController : AbstractMenuController {
            AbstractMenuController menu = GetMenu<TMenuController>(attemptDynamicLoad: true);

            if (menu != null) {
                // If we are currently presenting this menu, nothing to do here but set it up again.
                if (menu.gameObject.activeSelf && menu.transform.parent == menuLayer) {
                    menu.Setup(args);
                    menu.OnShow();
                } else {
                    // Index childCount - 1 reads the current top. The null check covers the case
                    // where no menu is found there.
                    AbstractMenuController topMenu = menuLayer.GetComponentInChild<AbstractMenuController>(menuLayer.childCount - 1);
                    if (topMenu != null) {
                        topMenu.OnHide();
                        topMenu.gameObject.SetActive(false);
                    }

                    menu.Setup(args);

                    if (menu.transform.parent != menuLayer) {
                        menu.transform.SetParent(menuLayer, false);
                    } else {
                        menu.transform.SetAsLastSibling();
                    }

                    menu.OnPush();
                    menu.gameObject.SetActive(true);
                    menu.OnShow();
                }

                OnMenuStackChange();

                // Every show is logged, including re-shows of the menu already on top.
                LogScreenToAnalytics(typeof(TMenuController), args);
            } else {
                Logging.LogWarning("{0}: Menu {1} does not exist in the directory.", Logging.GetLogPrefix(this), typeof(TMenuController));
            }

            return menu as TMenuController;
        }

        public void HideMenu<TMenuController>() where TMenuController : AbstractMenuController {
            HideMenu(typeof(TMenuController));
        }

        /// <summary>
        /// Removes a menu from anywhere in the stack, not just the top. The menu is deactivated if
        /// visible, parked and popped, and then the last remaining child is reactivated if it was
        /// covered. Hiding a buried menu leaves the active top untouched because the check sees it
        /// already active.
        /// </summary>
        public virtual void HideMenu(Type menuType) {
            AbstractMenuController targetMenu = null;
            menus.TryGetValue(menuType, out targetMenu);
            if (targetMenu == null) {
                Logging.LogWarning("{0}: Menu {1} does not exist in the directory.", Logging.GetLogPrefix(this), menuType);
            } else if (targetMenu.transform.parent == inactiveContainer) {
                Logging.LogWarning("{0}: Menu {1} is not on the stack.", Logging.GetLogPrefix(this), menuType);
            } else {
                if (targetMenu.gameObject.activeSelf) {
                    targetMenu.gameObject.SetActive(false);
                    targetMenu.OnHide();
                }
                targetMenu.transform.SetParent(inactiveContainer, false);
                targetMenu.OnPop();

                AbstractMenuController topMenu = menuLayer.GetComponentInChild<AbstractMenuController>(menuLayer.childCount - 1);
                if (topMenu != null && !topMenu.gameObject.activeSelf) {
                    topMenu.gameObject.SetActive(true);
                    topMenu.OnShow();
                }

                OnMenuStackChange();
            }
        }

        public void HideMenu() {
            AbstractMenuController topMenu = menuLayer.GetComponentInChild<AbstractMenuController>(menuLayer.childCount - 1);
            if (topMenu != null) {
                topMenu.gameObject.SetActive(false);
                topMenu.OnHide();
                topMenu.transform.SetParent(inactiveContainer, false);
                topMenu.OnPop();

                // Reading the top again works because SetParent already moved the old top out of
                // menuLayer, so childCount - 1 now indexes the menu beneath it.
                topMenu = menuLayer.GetComponentInChild<AbstractMenuController>(menuLayer.childCount - 1);
                if (topMenu != null) {
                    topMenu.gameObject.SetActive(true);
                    topMenu.OnShow();
                }

                OnMenuStackChange();
            } else {
                Logging.LogWarning("{0}: Cannot pop menu from an empty stack.", Logging.GetLogPrefix(this));
            }
        }

        /// <summary>
        /// Walks the cache rather than menuLayer, parking every cached menu that is off the
        /// inactive container. Nothing is re-shown afterwards.
        /// </summary>
        public void HideMenus() {
            foreach (AbstractMenuController targetMenu in menus.Values) {
                if (targetMenu.transform.parent != inactiveContainer) {
                    if (targetMenu.gameObject.activeSelf) {
                        targetMenu.gameObject.SetActive(false);
                        targetMenu.OnHide();
                    }
                    targetMenu.transform.SetParent(inactiveContainer, false);
                    targetMenu.OnPop();
                }
            }

            OnMenuStackChange();
        }

        /// <summary>
        /// Compares group tags, not identity. It returns true when the top menu has the same
        /// GetGroupTag value as the requested menu, so another menu of the same group on top counts
        /// as present. An uncached type logs a warning and returns false, and this method never
        /// loads it.
        /// </summary>
        public bool HasMenu<TMenuController>() where TMenuController : AbstractMenuController {
            AbstractMenuController targetMenu = null;
            menus.TryGetValue(typeof(TMenuController), out targetMenu);
            if (targetMenu != null) {
                AbstractMenuController topMenu = menuLayer.GetComponentInChild<AbstractMenuController>(menuLayer.childCount - 1);
                if (topMenu != null && topMenu.GetGroupTag() == targetMenu.GetGroupTag()) {
                    return true;
                }
            } else {
                Logging.LogWarning("{0}: Menu {1} does not exist in the directory.", Logging.GetLogPrefix(this), typeof(TMenuController));
            }

            return false;
        }

        public AbstractMenuController TopMenu {
            get {
                return menuLayer.GetComponentInChild<AbstractMenuController>(menuLayer.childCount - 1);
            }
        }

        /// <summary>
        /// Tests activeSelf of the cached instance. Because ShowMenu deactivates covered menus, a
        /// menu that is on the stack but covered reports false.
        /// </summary>
        public bool IsMenuActive<TMenuController>() where TMenuController : AbstractMenuController {
            AbstractMenuController targetMenu = null;
            menus.TryGetValue(typeof(TMenuController), out targetMenu);
            return targetMenu != null && targetMenu.gameObject.activeSelf;
        }

        /// <summary>
        /// Counts every child of menuLayer, covered inactive menus included. A stack of three menus
        /// with one visible yields 3.
        /// </summary>
        public int MenuCount {
            get {
                return menuLayer.childCount;
            }
        }

        /// <summary>
        /// When the menu, or another menu of its group, is on top, the else branch calls HideAll.
        /// That clears popups, modals, dialogs and menus, not only this menu.
        /// </summary>
        public void ToggleMenu<TMenuController>(params object[] args) where TMenuController : AbstractMenuController {
            if (!HasMenu<TMenuController>()) {
                ShowMenu<TMenuController>(args);
            } else {
                HideAll();
            }
        }
        #endregion // Menu Logic


        #region Dialog Logic
        public virtual TDialogController ShowDialog<TDialogController>(params object[] args) where TDialogController : AbstractDialogController {
            TDialogController result = null;

            // Both branches run the same show steps; the background branch runs them from inside
            // the callback.
            if (loadDialogsInBackground) {
                GetDialogInBackground<TDialogController>((TDialogController dialog) => {
                    if (dialog != null) {
                        ShowDialog(dialog, args);
                        OnDialogStackChange();

                        LogScreenToAnalytics(typeof(TDialogController), args);

                        result = dialog;
                    } else {
                        Logging.LogWarning("{0}: Dialog {1} does not exist in the directory.", Logging.GetLogPrefix(this), typeof(TDialogController));
                    }
                }, args);
            } else {
                // args first decide reuse through CanReuse in GetDialog and then reach Setup.
                TDialogController dialog = GetDialog<TDialogController>(attemptDynamicLoad: true, args: args);

                if (dialog != null) {
                    ShowDialog(dialog, args);
                    OnDialogStackChange();

                    LogScreenToAnalytics(typeof(TDialogController), args);

                    result = dialog;
                } else {
                    Logging.LogWarning("{0}: Dialog {1} does not exist in the directory.", Logging.GetLogPrefix(this), typeof(TDialogController));
                }
            }

            // In the background branch, result is assigned inside the callback. It is non-null
            // here only when GetDialogInBackground ran the callback before returning, which
            // happens on its reuse path.
            return result;
        }

        private void ShowDialog(AbstractDialogController dialog, params object[] args) {
            // Unlike menus, re-showing the visible top dialog also re-runs OnPush.
            if (dialog.gameObject.activeSelf && dialog.transform.parent == dialogLayer) {
                dialog.Setup(args);
                dialog.OnPush();
                dialog.OnShow();
            } else {
                // The covered dialog is hidden and deactivated only when Cover calls back, so it
                // can remain visible until Cover finishes.
                AbstractDialogController topDialog = dialogStack.Peek();
                if (topDialog != null) {
                    topDialog.Cover(() => {
                        topDialog.OnHide();
                        topDialog.gameObject.SetActive(false);
                    });
                }

                dialog.Setup(args);

                // MoveOrAdd returns the dialog's previous index in dialogStack. A negative result
                // is treated as a first appearance and selects Present below, while a dialog
                // lifted from lower in the stack gets Reveal.
                int previousIndex = dialogStack.MoveOrAdd(dialog);
                if (dialog.transform.parent != dialogLayer) {
                    dialog.transform.SetParent(dialogLayer, false);
                } else {
                    dialog.transform.SetAsLastSibling();
                }
                // Every dialog is brought up at anchoredPosition zero wherever it was left.
                // HideDialog does the same for the dialog it reveals.
                RectTransform rt = dialog.transform as RectTransform;
                rt.anchoredPosition = Vector2.zero;

                dialog.OnPush();
                dialog.gameObject.SetActive(true);
                dialog.OnShow();

                if (previousIndex < 0) {
                    dialog.Present(dialog.OnPresent);
                } else {
                    dialog.Reveal(dialog.OnReveal);
                }
            }
        }

        public void HideDialog<TDialogController>(bool force = false) where TDialogController : AbstractDialogController {
            HideDialog(typeof(TDialogController), force);
        }

        /// <summary>
        /// Finds the topmost stack entry of exactly this type by scanning from the end. force skips
        /// the parked check, so a dialog that is still in dialogStack but parked can be removed
        /// from the stack.
        /// </summary>
        public virtual void HideDialog(Type dialogType, bool force = false) {
            int index = -1;
            AbstractDialogController dialog = null;
            for (int i = dialogStack.Count - 1; i >= 0; --i) {
                if (dialogStack[i].GetType() == dialogType) {
                    index = i;
                    dialog = dialogStack[i];
                    break;
                }
            }

            if (dialog == null) {
                Logging.LogWarning("{0}: Dialog {1} does not exist in the directory.", Logging.GetLogPrefix(this), dialogType);
            } else if (!force && dialog.transform.parent == inactiveContainer) {
                Logging.LogWarning("{0}: Dialog {1} is not on the stack.", Logging.GetLogPrefix(this), dialogType);
            } else {
                // It leaves dialogStack before Dismiss finishes, so DialogCount and the
                // notification below already exclude it while it is still visible.
                dialogStack.RemoveAt(index);

                if (dialog.transform.parent != inactiveContainer) {
                    if (dialog.gameObject.activeSelf) {
                        dialog.Dismiss(() => {
                            dialog.gameObject.SetActive(false);
                            dialog.OnHide();

                            // Parking or destruction waits for Dismiss to call back.
                            OnDialogHidden(dialog);
                        });
                    } else {
                        OnDialogHidden(dialog);
                    }

                    // A dialog covered by ShowDialog is inactive once Cover's callback has run, so
                    // here it is reset, reactivated and revealed. If the hidden dialog was not on
                    // top, the top is still active and nothing changes.
                    AbstractDialogController topDialog = dialogStack.Peek();
                    if (topDialog != null && !topDialog.gameObject.activeSelf) {
                        RectTransform rt = topDialog.transform as RectTransform;
                        rt.anchoredPosition = Vector2.zero;
                        topDialog.gameObject.SetActive(true);
                        topDialog.OnShow();
                        topDialog.Reveal(topDialog.OnReveal);
                    }
                }

                OnDialogStackChange();
            }
        }

        /// <summary>
        /// Pops the top entry. Unlike HideDialog(Type), it reactivates and reveals the new top
        /// whether or not that dialog was already active.
        /// </summary>
        public void HideDialog() {
            AbstractDialogController dialog = dialogStack.Pop();
            if (dialog != null) {
                dialog.Dismiss(() => {
                    dialog.gameObject.SetActive(false);
                    dialog.OnHide();

                    OnDialogHidden(dialog);
                });

                AbstractDialogController topDialog = dialogStack.Peek();
                if (topDialog != null) {
                    RectTransform rt = topDialog.transform as RectTransform;
                    rt.anchoredPosition = Vector2.zero;
                    topDialog.gameObject.SetActive(true);
                    topDialog.OnShow();
                    topDialog.Reveal(topDialog.OnReveal);
                }

                OnDialogStackChange();
            } else {
                Logging.LogWarning("{0}: No dialog present to be dismissed.", Logging.GetLogPrefix(this));
            }
        }

        /// <summary>
        /// Covered dialogs are hidden at once with no transition, and only the top one is
        /// dismissed. dialogStack is cleared before that callback runs, so the notification at the
        /// end already reports zero dialogs.
        /// </summary>
        public virtual void HideDialogs() {
            AbstractDialogController topDialog = dialogStack.Peek();
            foreach (AbstractDialogController dialog in dialogStack) {
                if (dialog != topDialog) {
                    dialog.gameObject.SetActive(false);
                    dialog.OnHide();

                    OnDialogHidden(dialog);
                }
            }

            dialogStack.Clear();

            if (topDialog != null) {
                topDialog.Dismiss(() => {
                    topDialog.OnHide();
                    topDialog.gameObject.SetActive(false);

                    OnDialogHidden(topDialog);
                });
            }

            OnDialogStackChange();
        }

        /// <summary>
        /// A hidden dialog is kept, parked, only if it is the sole cached instance of its type. Any
        /// extra instance is removed from its list, detached and destroyed. SetParent(null)
        /// detaches it at once because Destroy takes effect only at the end of the frame, so
        /// dialogLayer stops listing it right away.
        /// </summary>
        private void OnDialogHidden(AbstractDialogController dialog) {
            if (ShouldDestroyWhenHidden(dialogs, dialog)) {
                List<AbstractDialogController> dialogList;
                if (dialogs.TryGetValue(dialog.GetType(), out dialogList) && dialogList != null) {
                    dialogList.RemoveLast(dialog);
                }

                dialog.transform.SetParent(null);
                dialog.OnPop();
                Destroy(dialog.gameObject);
            } else {
                dialog.transform.SetParent(inactiveContainer, false);
                dialog.OnPop();
            }
        }

        /// <summary>
        /// Returns true when the type has no cached entry, or when the cached entry is a different
        /// instance.
        /// </summary>
        private bool ShouldDestroyWhenHidden<TController>(IDictionary<Type, TController> lookup, TController controller) where TController : AbstractViewController {
            TController storedController = null;
            return !lookup.TryGetValue(controller.GetType(), out storedController) || storedController != controller;
        }

        /// <summary>
        /// Returns destroy unless the list holds exactly one controller and that controller is this
        /// one. Example: hiding B with list [A, B] sees Count 2, so B is destroyed, while hiding A
        /// with list [A] keeps it.
        /// </summary>
        private bool ShouldDestroyWhenHidden<TController>(IDictionary<Type, List<TController>> lookup, TController controller) where TController : AbstractViewController {
            List<TController> group;
            return !lookup.TryGetValue(controller.GetType(), out group) || group == null || group.Count != 1 || !group.Contains(controller);
        }

        /// <summary>
        /// Read from dialogStack, whereas TopMenu, TopModal and TopPopup read the last child of
        /// their layers.
        /// </summary>
        public AbstractDialogController TopDialog {
            get {
                return dialogStack.Peek();
            }
        }

        public int DialogCount {
            get {
                return dialogStack.Count;
            }
        }
        #endregion // Dialog Logic


        #region Modal Logic
        /// <summary>
        /// Covered modals leave modalLayer for inactiveContainer but stay in modalStack. modalLayer
        /// therefore normally holds only the top modal, while modalStack keeps the full order.
        /// Unlike dialogs, modals get no OnPush, Present or Reveal calls here.
        /// </summary>
        public virtual TModalController ShowModal<TModalController>(params object[] args) where TModalController : AbstractModalController {
            AbstractModalController modal = GetModal<TModalController>(attemptDynamicLoad: true);

            if (modal != null) {
                // If we are currently presenting this modal, nothing to do here but set it up again.
                if (modal.gameObject.activeSelf && modal.transform.parent == modalLayer) {
                    modal.Setup(args);
                    modal.OnShow();
                } else {
                    // The current top comes from modalStack. It is deactivated and parked before
                    // the new modal is set up.
                    AbstractModalController topModal = modalStack.Peek();
                    if (topModal != null) {
                        topModal.gameObject.SetActive(false);
                        topModal.transform.SetParent(inactiveContainer, false);
                        topModal.OnHide();
                    }

                    modal.Setup(args);

                    int previousIndex = modalStack.MoveOrAdd(modal);
                    if (modal.transform.parent != modalLayer) {
                        modal.transform.SetParent(modalLayer, false);
                    } else {
                        modal.transform.SetAsLastSibling();
                    }

                    modal.transform.SetParent(modalLayer, false);
                    modal.gameObject.SetActive(true);
                    modal.OnShow();
                }

                OnModalStackChange();

                LogScreenToAnalytics(typeof(TModalController), args);
            } else {
                Logging.LogWarning("{0}: Modal {1} does not exist in the directory.", Logging.GetLogPrefix(this), typeof(TModalController));
            }

            return modal as TModalController;
        }

        public void HideModal<TModalController>(bool force = false) where TModalController : AbstractModalController {
            HideModal(typeof(TModalController), force);
        }

        /// <summary>
        /// Without force, only a modal on modalLayer can be hidden, which is normally the top,
        /// since covered modals are parked. WillHide lets the modal refuse: on false nothing
        /// changes and no notification is sent.
        /// </summary>
        public virtual void HideModal(Type modalType, bool force = false) {
            int index = -1;
            AbstractModalController modal = null;
            for (int i = modalStack.Count - 1; i >= 0; --i) {
                if (modalStack[i].GetType() == modalType) {
                    index = i;
                    modal = modalStack[i];
                    break;
                }
            }

            if (modal == null) {
                Logging.LogWarning("{0}: Modal {1} does not exist in the directory.", Logging.GetLogPrefix(this), modalType);
            } else if (!force && modal.transform.parent == inactiveContainer) {
                Logging.LogWarning("{0}: Modal {1} is not being displayed.", Logging.GetLogPrefix(this), modalType);
            } else {
                if (modal.WillHide()) {
                    modalStack.RemoveAt(index);

                    if (modal.transform.parent != inactiveContainer) {
                        if (modal.gameObject.activeSelf) {
                            modal.gameObject.SetActive(false);
                        }
                        modal.transform.SetParent(inactiveContainer, false);
                        modal.OnHide();

                        // The new top is restored by moving it back from inactiveContainer onto
                        // modalLayer.
                        AbstractModalController topModal = modalStack.Peek();
                        if (topModal != null) {
                            topModal.transform.SetParent(modalLayer, false);
                            topModal.gameObject.SetActive(true);
                            topModal.OnShow();
                        }
                    }

                    OnModalStackChange();
                }
            }
        }

        /// <summary>
        /// Pops the top without consulting WillHide, so a modal that would refuse HideModal(Type)
        /// is still removed here.
        /// </summary>
        public void HideModal() {
            AbstractModalController modal = modalStack.Pop();
            if (modal != null) {
                if (modal.gameObject.activeSelf) {
                    modal.gameObject.SetActive(false);
                }
                modal.transform.SetParent(inactiveContainer, false);
                modal.OnHide();

                AbstractModalController topModal = modalStack.Peek();
                if (topModal != null) {
                    topModal.transform.SetParent(modalLayer, false);
                    topModal.gameObject.SetActive(true);
                    topModal.OnShow();
                }

                OnModalStackChange();
            } else {
                Logging.LogWarning("{0}: No modal present to be dismissed.", Logging.GetLogPrefix(this));
            }
        }

        /// <summary>
        /// Walks modalStack from top to bottom and removes each modal whose WillHide agrees;
        /// refusing modals keep their order. Example: with stack A, B, C and B refusing, the stack
        /// becomes just B. Because B was parked while covered, the block below moves it back onto
        /// modalLayer and shows it.
        /// </summary>
        public void HideModals() {
            for (int i = modalStack.Count - 1; i >= 0; --i) {
                AbstractModalController modal = modalStack[i];
                if (modal.WillHide()) {
                    modal.gameObject.SetActive(false);
                    modal.transform.SetParent(inactiveContainer, false);
                    modal.OnHide();

                    modalStack.RemoveAt(i);
                }
            }

            AbstractModalController topModal = modalStack.Peek();
            if (topModal != null && topModal.transform.parent != modalLayer) {
                topModal.transform.SetParent(modalLayer, false);
                topModal.gameObject.SetActive(true);
                topModal.OnShow();
            }

            OnModalStackChange();
        }

        /// <summary>
        /// A background click closes every modal that agrees through WillHide, not just the top
        /// one.
        /// </summary>
        public void ModalBackgroundClicked() {
            HideModals();
        }

        public AbstractModalController TopModal {
            get {
                // Because ShowModal parks covered modals, this normally matches the top of
                // modalStack.
                return modalLayer.GetComponentInChild<AbstractModalController>(modalLayer.childCount - 1);
            }
        }

        /// <summary>
        /// This is the child count of modalLayer, so covered modals in modalStack are not counted.
        /// Three stacked modals normally yield 1.
        /// </summary>
        public int ModalCount {
            get {
                return modalLayer.childCount;
            }
        }
        #endregion // Modal Logic


        #region Popup Logic
        /// <summary>
        /// Popups do not stack: showing one parks whichever popup is on popupLayer, and hiding a
        /// popup reveals nothing underneath. GetComponentInChildren with default arguments finds
        /// only active components, which here means the visible popup.
        /// </summary>
        public virtual TPopupController ShowPopup<TPopupController>(params object[] args) where TPopupController : AbstractPopupController {
            AbstractPopupController popup = GetPopup<TPopupController>();

            if (popup != null) {
                // If we are currently presenting this popup, nothing to do here but set it up again.
                if (popup.gameObject.activeSelf && popup.transform.parent == popupLayer) {
                    popup.Setup(args);
                    popup.OnShow();
                } else {
                    AbstractPopupController topPopup = popupLayer.GetComponentInChildren<AbstractPopupController>();
                    if (topPopup != null) {
                        topPopup.gameObject.SetActive(false);
                        topPopup.transform.SetParent(inactiveContainer, false);
                        topPopup.OnHide();
                    }

                    popup.Setup(args);
                    popup.transform.SetParent(popupLayer, false);
                    popup.gameObject.SetActive(true);
                    popup.OnShow();
                }

                OnPopupChange();

                LogScreenToAnalytics(typeof(TPopupController), args);
            } else {
                Logging.LogWarning("{0}: Popup {1} does not exist in the directory.", Logging.GetLogPrefix(this), typeof(TPopupController));
            }

            return popup as TPopupController;
        }

        public void HidePopup<TPopupController>() where TPopupController : AbstractPopupController {
            HidePopup(typeof(TPopupController));
        }

        /// <summary>
        /// Only a cached popup currently on popupLayer is hidden. OnPopupChange runs only on that
        /// path.
        /// </summary>
        public virtual void HidePopup(Type popupType) {
            AbstractPopupController popup = null;
            popups.TryGetValue(popupType, out popup);
            if (popup == null) {
                Logging.LogWarning("{0}: Popup {1} does not exist in the directory.", Logging.GetLogPrefix(this), popupType);
            } else if (popup.transform.parent == inactiveContainer) {
                Logging.LogWarning("{0}: Popup {1} is not being displayed.", Logging.GetLogPrefix(this), popupType);
            } else {
                if (popup.gameObject.activeSelf) {
                    popup.gameObject.SetActive(false);
                }
                popup.transform.SetParent(inactiveContainer, false);
                popup.OnHide();
                OnPopupChange();
            }
        }

        /// <summary>
        /// Hides the visible popup if there is one and calls OnPopupChange either way. Calling it
        /// with nothing shown still gives OnUIStackChange a chance to start unloading.
        /// </summary>
        public void HidePopup() {
            AbstractPopupController popup = popupLayer.GetComponentInChildren<AbstractPopupController>();
            if (popup != null) {
                popup.gameObject.SetActive(false);
                popup.transform.SetParent(inactiveContainer, false);
                popup.OnHide();
            }
            OnPopupChange();
        }

        public AbstractPopupController TopPopup {
            get {
                return popupLayer.GetComponentInChild<AbstractPopupController>(popupLayer.childCount - 1);
            }
        }

        /// <summary>
        /// Under ShowPopup alone, this is 0 or 1.
        /// </summary>
        public int PopupCount {
            get {
                return popupLayer.childCount;
            }
        }
        #endregion // Popup Logic


        #region Responder Logic
        /// <summary>
        /// Clears from the topmost layer down: popup, modals, dialogs, menus. Modals whose WillHide
        /// refuses stay up, and each call sends its own change notification.
        /// </summary>
        public virtual void HideAll() {
            HidePopup();
            HideModals();
            HideDialogs();
            HideMenus();
        }

        /// <summary>
        /// Registration is static and shared by all instances. An observer added after this
        /// screen's Start hears nothing until another screen runs Start.
        /// </summary>
        public static void ObserveScreen(IScreenObserver observer) {
            observers.Add(observer);
        }

        public static void RemoveScreenObservation(IScreenObserver observer) {
            observers.Remove(observer);
        }
        #endregion // Responder Logic


        #region Common Logic
        protected void LogScreenToAnalytics(Type screenType, object[] args) {
            try {
                // Joins the arguments with "; " and writes null ones as the word null. For
                // example, args {3, null} become "3; null".
                string argumentString = string.Join("; ", args.Select(arg => { return arg != null ? arg.ToString() : "null"; }).ToArray());
                Dictionary<string, object> extraAttributes = new Dictionary<string, object>() {
                    {"args", argumentString},
                };

                SharedAnalyticsManager.LogScreen(screenType.Name, extraAttributes);
            } catch (Exception e) {
                Logging.LogException(e, "Exception logging screen analytics");
            }
        }
        #endregion // Common Logic
    }
}
