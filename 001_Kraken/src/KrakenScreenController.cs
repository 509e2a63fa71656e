/*
 * Manages the game's stacked UI on top of the base screen controller. It loads fixed lists of
 * control, HUD, overlay and popup prefabs from asset bundles, and caches individual views on first
 * successful lookup. It lets tutorial hooks block or pin specific UI types, or hide everything.
 * Awake sets the depth and order of the UI layers and subscribes to navigation and tutorial
 * events, and OnDestroy removes most of those subscriptions. Each stack-change override adjusts
 * its background button, the HUD configuration or crash-report keys, and then adds or removes a
 * matching tutorial trigger as that stack becomes non-empty or empty. The remaining methods switch
 * controls between city and realm views, open realm context menus and forward modal requests with
 * fixed argument orders.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using JALMELIO;
using JALMELIO.UI;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;

public class KrakenScreenController : BaseKrakenScreenController
{
    public static readonly int GROUP_TAG_TIMER_MENU = 1;

    /// <summary>
    /// Each name below is resolved on the UI asset channel and requested asynchronously in the
    /// matching Initialize step, so a view appears in its cache only once its load completes.
    /// </summary>
    [Header("Always Loaded Prefab Bundle Assets")]
    public string[] controlPrefabAssetNames;
    public string[] hudPrefabAssetNames;
    public string[] overlayPrefabAssetNames;
    public string[] popupPrefabAssetNames;

    /// <summary>
    /// The three background buttons are moved just beneath their layers in OnAwake. The dialog one
    /// fades through its FadeController while any dialog is open, and the modal and popup ones are
    /// active exactly while their stack count is above zero.
    /// </summary>
    [Header("Kraken Specific Settings")]
    public GameObject dialogBackgroundButton;
    public GameObject modalBackgroundButton;
    public GameObject popupBackgroundButton;
    public GameObject transitionOverlayMount;
    public GameObject tutorialOverlayMount;

    //hud
    [Header("Kraken Hud")]
    public HudMaterialController hudMaterialController;
    /// <summary>
    /// Applied by OnMenuStackChange whenever the top menu is missing or does not set
    /// overrideHudConfiguration.
    /// </summary>
    [Space]
    public AbstractMenuController.HudConfiguration defaultHudConfiguration;

    /// <summary>
    /// Created once and then reused, so the AddTrigger and RemoveTrigger calls in OnUIStackChange
    /// always pass the same instance to the tutorial controller.
    /// </summary>
    private TutorialTrigger _uiStackTrigger;
    protected TutorialTrigger uiStackTrigger
    {
        get
        {
            if (_uiStackTrigger == null)
            {
                _uiStackTrigger = new TutorialTrigger();
                _uiStackTrigger.triggerType = TutorialTrigger.TriggerType.UI_STACK_TRIGGER;
            }
            return _uiStackTrigger;
        }
    }
    //I am reserving the underlying names for when/if the UI stack is split again
    private TutorialTrigger _menuStackTrigger;
    /// <summary>
    /// Same lazy single instance as the UI stack trigger, but tied to the menu stack count in
    /// OnMenuStackChange.
    /// </summary>
    protected TutorialTrigger menuStackTrigger
    {
        get
        {
            if (_menuStackTrigger == null)
            {
                _menuStackTrigger = new TutorialTrigger();
                _menuStackTrigger.triggerType = TutorialTrigger.TriggerType.MENU_STACK_TRIGGER;
            }
            return _menuStackTrigger;
        }
    }
    private TutorialTrigger _dialogStackTrigger;
    /// <summary>
    /// Added and removed by OnDialogStackChange as DialogCount moves between zero and non-zero.
    /// </summary>
    protected TutorialTrigger dialogStackTrigger
    {
        get
        {
            if (_dialogStackTrigger == null)
            {
                _dialogStackTrigger = new TutorialTrigger();
                _dialogStackTrigger.triggerType = TutorialTrigger.TriggerType.DIALOG_STACK_TRIGGER;
            }
            return _dialogStackTrigger;
        }
    }
    private TutorialTrigger _modalStackTrigger;
    /// <summary>
    /// Added and removed by OnModalStackChange according to ModalCount.
    /// </summary>
    protected TutorialTrigger modalStackTrigger
    {
        get
        {
            if (_modalStackTrigger == null)
            {
                _modalStackTrigger = new TutorialTrigger();
                _modalStackTrigger.triggerType = TutorialTrigger.TriggerType.MODAL_STACK_TRIGGER;
            }
            return _modalStackTrigger;
        }
    }
    private TutorialTrigger _popupStackTrigger;
    /// <summary>
    /// Added and removed by OnPopupChange according to PopupCount.
    /// </summary>
    protected TutorialTrigger popupStackTrigger
    {
        get
        {
            if (_popupStackTrigger == null)
            {
                _popupStackTrigger = new TutorialTrigger();
                _popupStackTrigger.triggerType = TutorialTrigger.TriggerType.POPUP_STACK_TRIGGER;
            }
            return _popupStackTrigger;
        }
    }

    private ChatMenuController _chatMenu;
    /// <summary>
    /// GetMenu is called again on every access until it returns something. Because Unity's ==
    /// treats a destroyed object as null, a destroyed menu is also looked up again.
    /// </summary>
    public ChatMenuController chatMenu
    {
        get
        {
            if (_chatMenu == null)
            {
                _chatMenu = GetMenu<ChatMenuController>();
            }
            return _chatMenu;
        }
    }

    private StoreMenuController _storeMenu;
    public StoreMenuController storeMenu
    {
        get
        {
            if (_storeMenu == null)
            {
                _storeMenu = GetMenu<StoreMenuController>();
            }
            return _storeMenu;
        }
    }

    /// <summary>
    /// Each control getter below follows the same pattern: while GetControl returns null the lookup
    /// is retried on the next access, and callers such as OnCameraSwitch rely on SetViewEnabled
    /// skipping null views.
    /// </summary>
    private SideTabsController _sideTabs;
    public SideTabsController SideTabs
    {
        get
        {
            if (_sideTabs == null)
            {
                _sideTabs = GetControl<SideTabsController>();
            }
            return _sideTabs;
        }
    }

    private PowerButtonController _powerButton;
    public PowerButtonController powerButton
    {
        get
        {
            if (_powerButton == null)
            {
                _powerButton = GetControl<PowerButtonController>();
            }
            return _powerButton;
        }
    }

    private PinBarController _pinBar;
    public PinBarController pinBar
    {
        get
        {
            if (_pinBar == null)
            {
                _pinBar = GetControl<PinBarController>();
            }
            return _pinBar;
        }
    }

    private RealmDiscoveryController _realmDiscovery;
    public RealmDiscoveryController realmDiscovery
    {
        get
        {
            if (_realmDiscovery == null)
            {
                _realmDiscovery = GetControl<RealmDiscoveryController>();
            }
            return _realmDiscovery;
        }
    }

    private CityContextControlController _cityMenu;
    public CityContextControlController cityMenu
    {
        get
        {
            if (_cityMenu == null)
            {
                _cityMenu = GetControl<CityContextControlController>();
            }
            return _cityMenu;
        }
    }

    private CityCreationControlController _cityCreation;
    public CityCreationControlController cityCreation
    {
        get
        {
            if (_cityCreation == null)
            {
                _cityCreation = GetControl<CityCreationControlController>();
            }
            return _cityCreation;
        }
    }

    private RealmContextControlController _realmContextControl;
    public RealmContextControlController realmContextControl
    {
        get
        {
            if (_realmContextControl == null)
            {
                _realmContextControl = GetControl<RealmContextControlController>();
            }
            return _realmContextControl;
        }
    }

    private RealmLoadingIndicatorController _realmLoadingIndicator;
    public RealmLoadingIndicatorController realmLoadingIndicator
    {
        get
        {
            if (_realmLoadingIndicator == null)
            {
                _realmLoadingIndicator = GetControl<RealmLoadingIndicatorController>();
            }
            return _realmLoadingIndicator;
        }
    }

    private WorldMapButtonController _worldMapButton;
    public WorldMapButtonController worldMapButton
    {
        get
        {
            if (_worldMapButton == null)
            {
                _worldMapButton = GetControl<WorldMapButtonController>();
            }
            return _worldMapButton;
        }
    }

    private AttackIndicatorController _attackIndicator;
    /// <summary>
    /// Disabled during OnAwake; nothing else here turns it back on.
    /// </summary>
    public AttackIndicatorController attackIndicator
    {
        get
        {
            if (_attackIndicator == null)
            {
                _attackIndicator = GetHud<AttackIndicatorController>();
            }
            return _attackIndicator;
        }
    }



    private TopHudController _topHud;
    /// <summary>
    /// On the first successful lookup, the top HUD is registered with the material controller and
    /// its rect changes are routed to OnHudChanged. These two steps run again only if the cached
    /// reference becomes null and a new lookup succeeds.
    /// </summary>
    public TopHudController topHud {
        get {
            if (_topHud == null) {
                _topHud = GetHud<TopHudController>();
                if (_topHud != null) {
                    hudMaterialController.AddHudObject(_topHud.gameObject);

                    //bind
                    _topHud.rectTransformChanged.Observe (OnHudChanged);
                }
            }
            return _topHud;
        }
    }

    private ResourceTopHudController _resourceTopHud;
    public ResourceTopHudController resourceTopHud {
        get {
            // Registered with the material controller like the top HUD, but its rect changes are
            // not observed.
            if (_resourceTopHud == null) {
                _resourceTopHud = GetHud<ResourceTopHudController>();
                if (_resourceTopHud != null) {
                    hudMaterialController.AddHudObject(_resourceTopHud.gameObject);
                }
            }
            return _resourceTopHud;
        }
    }

    private ChatBarController _chatBar;
    public ChatBarController chatBar {
        get {
            // The chat bar is a component on the bottom HUD's own GameObject, so the object
            // registered here is the same one the bottomHud getter registers.
            if (_chatBar == null) {
                // Chat bar is a part of the bottom hud
                _chatBar = GetHud<BottomHudController>().GetComponent<ChatBarController>();
                if (_chatBar != null) {
                    hudMaterialController.AddHudObject(_chatBar.gameObject);
                }
            }
            return _chatBar;
        }
    }

    private BottomHudController _bottomHud;
    public BottomHudController bottomHud {
        get {
            if (_bottomHud == null) {
                _bottomHud = GetHud<BottomHudController>();
                if (_bottomHud != null) {
                    hudMaterialController.AddHudObject(_bottomHud.gameObject);
                }
            }
            return _bottomHud;
        }
    }

    private RealmButtonController _realmButton;
    public RealmButtonController realmButton {
        get {
            // Unlike the other HUD getters, this one does not register the view with
            // hudMaterialController.
            if (_realmButton == null) {
                _realmButton = GetHud<RealmButtonController> ();
            }
            return _realmButton;
        }
    }

    //overlays
    private KrakenToastOverlayController _toastOverlay;
    /// <summary>
    /// Overlay getters resolve through GetOverlay and follow the same lazy pattern: retry while
    /// null, cache once found.
    /// </summary>
    public KrakenToastOverlayController toastOverlay
    {
        get
        {
            if (_toastOverlay == null)
            {
                _toastOverlay = GetOverlay<KrakenToastOverlayController>();
            }
            return _toastOverlay;
        }
    }

    private NoInternetConnectionOverlayController _noInternetConnectionOverlayController;
    public NoInternetConnectionOverlayController noInternetConnectionOverlayController
    {
        get
        {
            if (_noInternetConnectionOverlayController == null)
            {
                _noInternetConnectionOverlayController = GetOverlay<NoInternetConnectionOverlayController>();
            }
            return _noInternetConnectionOverlayController;
        }
    }

    private RewardBurstingCollectingAnimationController _rewardBurstingController;
    public RewardBurstingCollectingAnimationController rewardBurstingController {
        get{
            if(_rewardBurstingController == null){
                _rewardBurstingController = GetOverlay<RewardBurstingCollectingAnimationController>();
            }
            return _rewardBurstingController;
        }
    }

    private ConversationOverlayController _conversationOverlayController;
    public ConversationOverlayController conversationOverlayController {
        get{
            if(_conversationOverlayController == null){
                _conversationOverlayController = GetOverlay<ConversationOverlayController>();
            }
            return _conversationOverlayController;
        }
    }

    /// <summary>
    /// Z offset applied per layer index in OnAwake. With -400 the dialog, modal, overlay and popup
    /// layers get z = 0, -400, -800 and -1200.
    /// </summary>
    [Space]
    public float uiLayerSpacing = -400f;
    /// <summary>
    /// Notified by SetupHud and whenever the top HUD's rect changes; its observers are cleared in
    /// OnDestroy.
    /// </summary>
    public SimpleObservable hudConfigurationChanged = new SimpleObservable();

    //Kraken has a static mapping of prefab names to constructor types for UI
    // Use string lookups for controllers from Tutorial Hooks since we  can't use code for discrete object mapping, this makes the initialize  a bit quicker :)
    private Dictionary<string, Type> typeMapping = new Dictionary<string, Type>();
    /// <summary>
    /// Types named by force-show hooks: the Hide overrides do nothing for them. The set can hold
    /// null when a hook names a type that was not found.
    /// </summary>
    private HashSet<Type> forceShowTypes = new HashSet<Type>();
    /// <summary>
    /// Types named by force-hide hooks: the Show overrides return null for them. It is rebuilt in
    /// full on each hook change.
    /// </summary>
    private HashSet<Type> forceHideTypes = new HashSet<Type>();
    /// <summary>
    /// Becomes true once, on the first navigation state that is not in transition, so OnLoad runs a
    /// single time.
    /// </summary>
    private bool gameStarted = false;
    /// <summary>
    /// While true, ShowDialog and ShowMenu return null. ShowModal and ShowPopup do not check it.
    /// </summary>
    private bool forceHideAllUI = false;

    /// <summary>
    /// The `as` cast yields null if the base singleton is some other BaseScreenController subclass.
    /// </summary>
    public static KrakenScreenController Instance
    {
        get { return (SingletonBehaviour<BaseScreenController>.Instance as KrakenScreenController); }
    }

    protected override void OnAwake()
    {
        gameStarted = false;
        base.OnAwake();

        //adjust layering
        RectTransform[] layers = { dialogLayer, modalLayer, overlayLayer, popupLayer };
        // Each layer's z is uiLayerSpacing times its index in this array, so later layers sit
        // further along z. Running the loop backwards does not change the result.
        for (int i = layers.Length - 1; i >= 0; i--)
        {
            RectTransform layer = layers[i];
            layer.localPosition = new Vector3(layer.localPosition.x, layer.localPosition.y, uiLayerSpacing * i);
        }

        //order the static background handlers
        dialogBackgroundButton.transform.SetSiblingIndex(dialogLayer.GetSiblingIndex() - 1);
        // Together with the sibling move above, this puts the dialog background directly before
        // the dialog layer in draw order and gives it the same depth.
        dialogBackgroundButton.transform.localPosition = dialogLayer.transform.localPosition;

        modalBackgroundButton.transform.SetSiblingIndex(modalLayer.GetSiblingIndex() - 1);
        modalBackgroundButton.transform.localPosition = modalLayer.transform.localPosition;
        // ignoreParentGroups lets the modal layer keep its own interactable setting even when a
        // parent CanvasGroup disables interaction.
        CanvasGroup modalCG = modalLayer.gameObject.AddComponent<CanvasGroup>();
        modalCG.interactable = true;
        modalCG.ignoreParentGroups = true;

        //overlays, the overlays themselves take care of whether they block or not
        CanvasGroup overlayCG = overlayLayer.gameObject.AddComponent<CanvasGroup>();
        // Same treatment as the modal layer, so overlays are not disabled by parent groups.
        overlayCG.interactable = true;
        overlayCG.ignoreParentGroups = true;

        popupBackgroundButton.transform.SetSiblingIndex(popupLayer.GetSiblingIndex() - 1);
        popupBackgroundButton.transform.localPosition = popupLayer.transform.localPosition;
        CanvasGroup popupCG = popupLayer.gameObject.AddComponent<CanvasGroup>();
        popupCG.interactable = true;
        popupCG.ignoreParentGroups = true;

        //overlays that are above everything else
        tutorialOverlayMount.transform.SetSiblingIndex(modalLayer.GetSiblingIndex() - 2);
        // These indices are read after the background buttons have been moved, so the offset of
        // two is counted from the adjusted order. Moving these lines above the background
        // placement would change where the mounts end up.
        transitionOverlayMount.transform.SetSiblingIndex(popupLayer.GetSiblingIndex() - 2);

        //base settings
        SetViewEnabled(attackIndicator, false);
        // SetViewEnabled ignores null, so a view not found yet is left as it is. Reading
        // resourceTopHud here also registers it with the material controller if it is found.
        SetViewEnabled(resourceTopHud, false);
        SetViewEnabled(realmLoadingIndicator, false);

        NavigationController.Instance.ObserveCamera(OnCameraSwitch);
        // OnNavigationStateChange removes this subscription itself after its first successful run.
        NavigationController.Instance.stateObservable.Observe(OnNavigationStateChange);

        //observe tutorial
        TutorialController.Instance.activeHooksByType.ObserveKey(TutorialHook.HookType.FORCE_HIDE_ALL_UI, OnTutorialForceHideAllUI);
        // Each handler is called right after subscribing, with the current hook set. Hooks already
        // active before this controller woke therefore take effect at once, and GetValueOrNull's
        // null is treated as an empty set.
        OnTutorialForceHideAllUI(null, TutorialController.Instance.activeHooksByType.BackingDictionary().GetValueOrNull(TutorialHook.HookType.FORCE_HIDE_ALL_UI));
        TutorialController.Instance.activeHooksByType.ObserveKey(TutorialHook.HookType.FORCE_HIDE_UI, OnTutorialForceHideUI);
        OnTutorialForceHideUI(null, TutorialController.Instance.activeHooksByType.BackingDictionary().GetValueOrNull(TutorialHook.HookType.FORCE_HIDE_UI));
        TutorialController.Instance.activeHooksByType.ObserveKey(TutorialHook.HookType.FORCE_SHOW_UI, OnTutorialForceShowUI);
        OnTutorialForceShowUI(null, TutorialController.Instance.activeHooksByType.BackingDictionary().GetValueOrNull(TutorialHook.HookType.FORCE_SHOW_UI));

        // Takes the screen size in pixels at Awake time; a later change of resolution is not
        // applied here.
        TouchKit.instance.designTimeResolution = new Vector2(Screen.width, Screen.height);

    }

    #region Client Events
    /// <summary>
    /// Each Initialize override runs the base step first and then requests that kind's
    /// always-loaded prefabs into its cache and layer.
    /// </summary>
    protected override void InitializeControls()
    {
        base.InitializeControls();
        LoadViewControllersFromBundle(controlPrefabAssetNames, controls, controlLayer);
    }

    protected override void InitializeHuds()
    {
        base.InitializeHuds();
        LoadViewControllersFromBundle(hudPrefabAssetNames, huds, hudLayer);
    }

    protected override void InitializeOverlays()
    {
        base.InitializeOverlays();
        LoadViewControllersFromBundle(overlayPrefabAssetNames, overlays, overlayLayer);
    }

    protected override void InitializePopups()
    {
        base.InitializePopups();
        LoadViewPopupsFromBundle(popupPrefabAssetNames);
    }

    private void LoadViewControllersFromBundle(string[] prefabAssetNames, Dictionary<Type, AbstractViewController> cache, Transform parentTransform)
    {
        foreach (string assetName in prefabAssetNames)
        {
            // The request returns before the asset is ready. The callback stores the view under
            // its runtime type, so a later prefab of the same type replaces the earlier entry, and
            // it records the type in staticPrefabTypes.
            AssetStore.Instance.GetManagedAssetAsync<AbstractViewController>(AssetStore.GetAssetName(AssetChannel.UI, assetName), null, parentTransform, hud =>
                {
                    hud.parentScreenController = this;
                    cache[hud.GetType()] = hud;
                    staticPrefabTypes.Add(hud.GetType());
                });
        }
    }

    private void LoadViewPopupsFromBundle(string[] prefabAssetNames)
    {
        foreach (string assetName in prefabAssetNames)
        {
            // Popups are parented to the inactive container and deactivated, so they sit cached
            // and hidden until a ShowPopup call brings them out.
            AssetStore.Instance.GetManagedAssetAsync<AbstractPopupController>(AssetStore.GetAssetName(AssetChannel.UI, assetName), null, inactiveContainer, popup =>
                {
                    popup.gameObject.SetActive(false);
                    popup.parentScreenController = this;
                    popups[popup.GetType()] = popup;
                    staticPrefabTypes.Add(popup.GetType());
                });
        }
    }

    void Start()
    {
        // Closes all stacks and context menus before OnStart runs, so the first frame starts from
        // an empty UI.
        HideAll();
        OnStart();
    }
    #endregion

    #region Unity Events
    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The singletons below are null-checked because they may already be gone during teardown.
        hudConfigurationChanged.ClearObservation();

        if (NavigationController.Instance != null)
        {
            NavigationController.Instance.RemoveCameraObservation(OnCameraSwitch);
        }

        if (TutorialController.Instance != null)
        {
            TutorialController.Instance.activeHooksByType.RemoveObservationOnKey(TutorialHook.HookType.FORCE_HIDE_ALL_UI, OnTutorialForceHideAllUI);
            TutorialController.Instance.activeHooksByType.RemoveObservationOnKey(TutorialHook.HookType.FORCE_HIDE_UI, OnTutorialForceHideUI);
            TutorialController.Instance.activeHooksByType.RemoveObservationOnKey(TutorialHook.HookType.FORCE_SHOW_UI, OnTutorialForceShowUI);
        }

        // Releases assets requested with this controller as owner, which includes the ones loaded
        // by LoadDynamicUIPrefab and its background variant.
        AssetStore.Instance.ClearQueriedAssets(this);
    }
    #endregion

    #region Camera Events
    public void OnNavigationStateChange()
    {
        // Waits for a settled navigation state; gameStarted also stops a repeat if another
        // notification arrives before the observation is removed.
        if (!NavigationController.Instance.inTransition && !gameStarted)
        {
            gameStarted = true;
            OnLoad();
            NavigationController.Instance.stateObservable.RemoveObservation(OnNavigationStateChange);
        }
    }

    public void OnCameraSwitch()
    {
        var nav = NavigationController.Instance;
        // Neither branch runs when the view is neither city nor realm, so every control keeps its
        // state in that case.
        if (nav.inCityView)
        {
            SetViewEnabled(powerButton, true);
            SetViewEnabled(pinBar, false);
            SetViewEnabled(realmDiscovery, false);
            SetViewEnabled(realmLoadingIndicator, false);
            SetViewEnabled(worldMapButton, false);
            SetViewEnabled(realmContextControl, false);

            // These calls set the city menus to their current activeSelf, so switching to city
            // view leaves them as they were.
            SetViewEnabled(cityMenu, cityMenu != null && cityMenu.gameObject.activeSelf);
            SetViewEnabled(cityCreation, cityCreation != null && cityCreation.gameObject.activeSelf);

        }
        else if (nav.inRealmView)
        {
            SetViewEnabled(powerButton, false);
            SetViewEnabled(pinBar, true);
            SetViewEnabled(realmDiscovery, true);
            SetViewEnabled(realmLoadingIndicator, true);
            // The world map asset is named from the current world's meta filename. If it should
            // not exist, the button is left in whatever state it had.
            var worlMapName = AssetStore.GetAssetName(AssetChannel.WorldMap, RealmStore.Instance.CurrentWorld.meta.filename);
            if (AssetStore.Instance.ShouldAssetExist(worlMapName))
            {
                SetViewEnabled(worldMapButton, true);
            }
            SetViewEnabled(cityMenu, false);
            SetViewEnabled(cityCreation, false);
        }
    }
    #endregion
    #region Tutorial Integration
    public void OnTutorialForceHideAllUI(HashSet<TutorialHook> oldSet, HashSet<TutorialHook> newSet)
    {
        // True when at least one hook of this type is active. Clearing it only lets later Show
        // calls through; nothing hidden earlier is shown again.
        forceHideAllUI = newSet != null && newSet.Count > 0;

        if(forceHideAllUI)
        {
            HideAll();
        }
    }

    public void OnTutorialForceHideUI(HashSet<TutorialHook> oldSet, HashSet<TutorialHook> newSet)
    {
        // remove old ones
        forceHideTypes.Clear();
        // Add new ones
        if (newSet != null)
        {
            // The set was just cleared, so it reflects only the hooks in newSet. Hooks that are
            // not StringTutorialHook are skipped.
            foreach (TutorialHook tHook in newSet)
            {
                StringTutorialHook sHook = tHook as StringTutorialHook;
                if (sHook != null)
                {
                    Type type = GetTypeMapping(sHook.strParameter);
                    forceHideTypes.Add(type);
                    // The first matching category wins. A null type matches none, because
                    // IsAssignableFrom(null) is false. The hide goes through the overrides, so a
                    // type also in forceShowTypes stays visible while still being blocked from
                    // opening.
                    if (typeof(KrakenDialogController).IsAssignableFrom(type))
                    {
                        HideDialog(type);
                    }
                    else if (typeof(KrakenMenuController).IsAssignableFrom(type))
                    {
                        HideMenu(type);
                    }
                    else if (typeof(KrakenModalController).IsAssignableFrom(type))
                    {
                        HideModal(type);
                    }
                    else if (typeof(KrakenPopupController).IsAssignableFrom(type))
                    {
                        HidePopup(type);
                    }
                }
            }
        }

    }

    public void OnTutorialForceShowUI(HashSet<TutorialHook> oldSet, HashSet<TutorialHook> newSet)
    {
        // remove old ones
        forceShowTypes.Clear();
        // Add new ones
        if (newSet != null)
        {
            // Only records the types. Nothing is opened here; the effect is that later Hide calls
            // for these types are ignored.
            foreach (TutorialHook tHook in newSet)
            {
                StringTutorialHook sHook = tHook as StringTutorialHook;
                if (sHook != null)
                {
                    Type type = GetTypeMapping(sHook.strParameter);
                    forceShowTypes.Add(type);
                }
            }
        }

    }
    #endregion
    #region Private Helper Methods
    private Type GetTypeMapping(string hookType)
    {
        Type type = null;
        //cache the lookup
        if (!typeMapping.TryGetValue(hookType, out type))
        {
            // The name must be a full type name found in this class's assembly. Assembly.GetType
            // returns null without throwing for an unknown name, so the log line runs only when
            // the lookup itself throws. The null result is cached as well, so a bad name is looked
            // up once.
            try
            {
                var assembly = typeof(KrakenScreenController).Assembly;
                type = assembly.GetType(hookType);
            }
            catch (Exception)
            {
                Logging.LogError("Failed to find type for Tutorial Hooks: {0}", hookType);
                type = null;
            }
            typeMapping[hookType] = type;
        }
        return type;
    }
    #endregion

    #region Controller Resolution and Caching
    protected override TViewController LoadDynamicUIPrefab<TViewController, TBaseController>()
    {
        // The asset name comes from the base class's naming helper. The load is synchronous and
        // owned by this controller, which OnDestroy's ClearQueriedAssets relies on.
        string assetName = GetDynamicUIPrefabNameFromController<TViewController, TBaseController>();
        return AssetStore.Instance.GetAsset<TViewController>(this, AssetChannel.UI, assetName);
    }

    protected override void LoadDynamicUIPrefabInBackground<TViewController, TBaseController>(Action<TViewController> callback)
    {
        // Same naming and ownership as the synchronous load, but the view is passed to the
        // callback when it is ready.
        string assetName = GetDynamicUIPrefabNameFromController<TViewController, TBaseController>();
        AssetStore.Instance.GetAssetInBackground<TViewController>(this, AssetChannel.UI, assetName, callback);
    }
    #endregion

    #region Dialog Controller
    public override TDialogController ShowDialog<TDialogController>(params object[] args)
    {
        // Returns null when blocked, so callers must handle a null dialog.
        if ((!forceHideAllUI) && (!forceHideTypes.Contains(typeof(TDialogController))))
        {
            return base.ShowDialog<TDialogController>(args);
        }
        return null;
    }

    public override void HideDialog(Type dialogType, bool force = false)
    {
        // A force-shown type is not hidden, even when force is true.
        if (!forceShowTypes.Contains(dialogType))
        {
            base.HideDialog(dialogType, force);
        }
    }
    #endregion

    #region MenuController
    public override TMenuController ShowMenu<TMenuController>(params object[] args)
    {
        // Same gating as ShowDialog: both hide-all and per-type force-hide block it.
        if ((!forceHideAllUI) && (!forceHideTypes.Contains(typeof(TMenuController))))
        {
            return base.ShowMenu<TMenuController>(args);
        }
        return null;
    }

    public override void HideMenu(Type menuType)
    {
        // Force-shown menu types stay open.
        if (!forceShowTypes.Contains(menuType))
        {
            base.HideMenu(menuType);
        }
    }
    #endregion
    #region ModalController
    public override TModalController ShowModal<TModalController>(params object[] args)
    {
        // Only per-type force-hide blocks modals. Open modals are still closed when hide-all
        // starts, because its handler calls HideAll.
        if (!forceHideTypes.Contains(typeof(TModalController)))
        {
            return base.ShowModal<TModalController>(args);
        }
        return null;
    }

    public override void HideModal(Type modalType, bool force = false)
    {
        // The force flag is passed on only for types that are not force-shown.
        if (!forceShowTypes.Contains(modalType))
        {
            base.HideModal(modalType, force);
        }
    }
    #endregion

    #region PopupController

    public override TPopupController ShowPopup<TPopupController>(params object[] args)
    {
        // Like modals, popups ignore forceHideAllUI and check only the per-type set.
        if (!forceHideTypes.Contains(typeof(TPopupController)))
        {
            return base.ShowPopup<TPopupController>(args);
        }
        return null;
    }

    public override void HidePopup(Type popupType)
    {
        // Force-shown popup types are not hidden.
        if (!forceShowTypes.Contains(popupType))
        {
            base.HidePopup(popupType);
        }
    }

    #endregion

    protected override void OnUIStackChange()
    {
        base.OnUIStackChange();
        // Triggers are changed only while a tutorial is running. The count comes from the
        // GetUIStackCount override, so open city menus count too.
        if (TutorialController.RunningInstance != null)
        {
            if (GetUIStackCount() == 0)
            {
                TutorialController.Instance.RemoveTrigger(uiStackTrigger);
            }
            else
            {
                TutorialController.Instance.AddTrigger(uiStackTrigger);
            }
        }
    }


    protected override void OnMenuStackChange()
    {
        base.OnMenuStackChange();

        // Example: a top menu with overrideHudConfiguration false, or no menu at all, applies
        // defaultHudConfiguration.
        AbstractMenuController.HudConfiguration config = defaultHudConfiguration;
        var menu = TopMenu;
        if (menu != null && menu.overrideHudConfiguration)
        {
            config = menu.hudConfiguration;
        }
        SetupHud(config);
        if (TutorialController.RunningInstance != null)
        {
            // Added while any menu is open and removed when the menu stack empties.
            if (MenuCount == 0)
            {
                TutorialController.Instance.RemoveTrigger(menuStackTrigger);
            }
            else
            {
                TutorialController.Instance.AddTrigger(menuStackTrigger);
            }
        }
    }

    public override void HideDialogs()
    {
        base.HideDialogs();
        // In city view, closing all dialogs also calls the city layout's OnLandClicked with -1,
        // the same value HideAll passes to the city menus.
        if (NavigationController.Instance.inCityView)
        {
            CityLayoutController.Instance.OnLandClicked(-1, true);
        }
    }

    protected override void OnDialogStackChange()
    {
        base.OnDialogStackChange();

        int dCount = DialogCount;
        // These keys record the dialog count and, when it is non-zero, the top dialog's GameObject
        // name, so they appear with any crash report.
        CrashlyticsHelper.SetKeyValue("DialogCount", dCount.ToString());

        FadeController backgroundCtrler = dialogBackgroundButton.GetComponent<FadeController>();
        if (dCount > 0)
        {
            CrashlyticsHelper.SetKeyValue("LastDialogDisplayed", TopDialog.name);
            // Fades in or out to match whether any dialog remains.
            backgroundCtrler.FadeIn(true);
        }
        else
        {
            backgroundCtrler.FadeOut(true);
        }

        if (TutorialController.RunningInstance != null)
        {
            if (DialogCount == 0)
            {
                TutorialController.Instance.RemoveTrigger(dialogStackTrigger);
            }
            else
            {
                TutorialController.Instance.AddTrigger(dialogStackTrigger);
            }
        }
    }

    protected override void OnModalStackChange()
    {
        base.OnModalStackChange();
        // The background is active exactly while one or more modals are open.
        modalBackgroundButton.SetActive(ModalCount > 0);

        if (TutorialController.RunningInstance != null)
        {
            if (ModalCount == 0)
            {
                TutorialController.Instance.RemoveTrigger(modalStackTrigger);
            }
            else
            {
                TutorialController.Instance.AddTrigger(modalStackTrigger);
            }
        }
    }

    protected override void OnPopupChange()
    {
        base.OnPopupChange();
        // The background is active exactly while one or more popups are open.
        popupBackgroundButton.SetActive(PopupCount > 0);

        if (TutorialController.RunningInstance != null)
        {
            if (PopupCount == 0)
            {
                TutorialController.Instance.RemoveTrigger(popupStackTrigger);
            }
            else
            {
                TutorialController.Instance.AddTrigger(popupStackTrigger);
            }
        }
    }

    public override int GetUIStackCount()
    {
        // Each active city context or creation control adds one. Example: a base count of 2 with
        // only the city menu active gives 3.
        var menu = (cityMenu != null && cityMenu.gameObject.activeSelf ? 1 : 0);
        var createMenu = (cityCreation != null && cityCreation.gameObject.activeSelf ? 1 : 0);
        return base.GetUIStackCount() + menu + createMenu;
    }

    /**
     * Hides all window stacks but does not get rid of the dynamic prefabs or their references
     */
    public override void HideAll()
    {
        // Calls OnUIStackChange twice through the two city menu updates, so tutorial triggers are
        // recounted after everything is hidden. The realm menu is closed with its sound enabled.
        base.HideAll();
        HideMovingHud();
        HideRealmMenu();
        UpdateCityMenu(-1);
        UpdateCreationMenu(-1);
    }

    private void SetViewEnabled(AbstractViewController view, bool enabled)
    {
        // Null views are ignored, which lets callers pass lazy getters that have not resolved yet.
        if (view != null)
        {
            view.gameObject.SetActive(enabled);
        }
    }

    #region Hud Configuration
    public void SetupHud(AbstractMenuController.HudConfiguration config)
    {
        //Adjust the tophud configuration
        if (topHud != null)
        {
            // The three flags are applied only once the top HUD exists. This branch assumes the
            // resource and bottom HUDs are present too.
            topHud.gameObject.SetActive(config.topHud);
            resourceTopHud.gameObject.SetActive(config.resourceTopHud);

            bottomHud.gameObject.SetActive(config.bottomHud);
        }

        // Observers are notified even when the HUDs were not found.
        OnHudChanged();
    }

    private void OnHudChanged()
    {
        // Also the handler for the top HUD's rect changes, so layout changes reach the same
        // observers.
        hudConfigurationChanged.NotifyObservers();
    }

    /// <summary>
    /// The part of the screen between the shown top and bottom HUD bars, as the camera's viewport
    /// rect (0 to 1, from the bottom). False when neither bar is shown, so the camera keeps its own
    /// rect.
    /// </summary>
    public bool GetHudViewRect(Camera camera, out Rect viewRect)
    {
        // Example on a 1000-pixel-tall screen: a top bar whose screen rect ends at yMax 100 gives
        // top 0.9, and a bottom bar starting at yMin 850 gives bottom 0.15, so the rect is y 0.15
        // with height 0.75. An edge whose bar is hidden stays at 1 or 0.
        float top = 1f;
        float bottom = 0f;
        bool found = false;
        if (topHud != null && topHud.gameObject.activeInHierarchy)
        {
            Canvas canvas = topHud.GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                // The screen rect runs from the top, so its yMax is the bar's lower edge.
                top = 1f - ((RectTransform)topHud.transform).GetScreenRect(canvas).yMax / Screen.height;
                // Without a parent Canvas the screen rect can't be computed, so that bar is
                // treated as not shown.
                found = true;
            }
        }
        if (bottomHud != null && bottomHud.gameObject.activeInHierarchy)
        {
            Canvas canvas = bottomHud.GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                // yMin is the bottom bar's upper edge measured from the top, so one minus its
                // fraction of the height gives the edge measured from the bottom.
                bottom = 1f - ((RectTransform)bottomHud.transform).GetScreenRect(canvas).yMin / Screen.height;
                found = true;
            }
        }
        // Clamping keeps bars that extend off screen inside 0 to 1.
        top = Mathf.Clamp01(top);
        bottom = Mathf.Clamp01(bottom);
        viewRect = new Rect(camera.rect.x, bottom, camera.rect.width, top - bottom);
        // A zero or negative height, which means the bars meet or overlap, is reported as false.
        return found && viewRect.height > 0f;
    }


    #endregion

    #region Static Handing
    public void ShowConfirmationModal(string title, string description, Sprite icon = null, Action continueCallback = null, Action cancelCallback = null, string continueText = null, string cancelText = null, ExtendedResourceType? costType = null, int? cost = null)
    {
        // The arguments are passed by position as params, so their order must match what the
        // confirmation modal reads.
        ShowModal<ConfirmationModalController>(title, description, icon, continueCallback, cancelCallback, continueText, cancelText, costType, cost);
    }

    //------------alert modal
    public void ShowAlertModal(string title, string description, Sprite icon = null, Action continueCallback = null, string continueText = null)
    {
        // The order here differs from the confirmation modal: icon, then text, then callback. A
        // null continueText falls back to the localized default.
        ShowModal<AlertModalController>(title, description, icon, continueText ?? new LocalizedString("GOT IT!") , continueCallback);
    }

    public void ShowAlertModalAsync(string title, string description, Action<object, Action<Sprite>> getIcon = null, Action continueCallback = null, string continueText = null)
    {
        // Passes the icon-fetching delegate in the icon slot, so the modal receives a delegate
        // rather than a Sprite.
        ShowAlertModalAsync<Sprite>(title, description, getIcon, continueCallback, continueText);
    }

    public void ShowAlertModalAsyncWithPrefab(string title, string description, Action<object, Action<GameObject>> getPrefab, Action continueCallback = null, string continueText = null)
    {
        // Same as the async icon variant, but the delegate supplies a GameObject prefab.
        ShowAlertModalAsync<GameObject>(title, description, getPrefab, continueCallback, continueText);
    }

    public void ShowAlertModalAsync<T>(string title, string description, Action<object, Action<T>> getAsset, Action continueCallback, string continueText = null)
    {
        // Both async variants end here, with the delegate in the slot where ShowAlertModal passes
        // the icon.
        ShowModal<AlertModalController>(title, description, getAsset, continueText ?? new LocalizedString("GOT IT!"), continueCallback);
    }

    //------------cost modal
    public void ShowCostConfirmationModal(string title, string message, ExtendedResourceType resourceType, int cost, ActionCostButtonController.Action actionType, Action callback, string actionName = null)
    {
        // Forwards six values positionally; actionName is not among them.
        ShowModal<CostConfirmationModalController>(title, message, resourceType, cost, actionType, callback);
    }

    public void ShowConfirmationModalWithCost(string title, string description, string actionName, ExtendedResourceType resourceType, int cost, Action cancelCallback, Action continueCallback)
    {
        // actionName becomes the continue button text. The icon and cancel text are null, which
        // leaves them to the confirmation modal.
        ShowConfirmationModal(title, description, null, continueCallback, cancelCallback, actionName, null, resourceType, cost);
    }

    public void HideMovingHud()
    {
        if (bottomHud != null)
        {
            // The moving HUD lives on the bottom HUD, so nothing happens until the bottom HUD has
            // been found.
            bottomHud.CloseMovingHud();
        }
    }

    //City Menu
    public void UpdateCityMenu(int landId, Transform contextPoint = null)
    {
        if (cityMenu != null)
        {
            // While the creation control is active in the hierarchy, the city menu gets -1 in
            // place of landId. The stack recount after this updates the UI stack tutorial trigger.
            cityMenu.Setup(cityCreation != null && cityCreation.gameObject.activeInHierarchy ? -1 : landId, contextPoint);
        }
        OnUIStackChange();
    }

    //Creation Menu
    public void UpdateCreationMenu(int landId)
    {
        if (cityCreation != null)
        {
            // Passing -1 is how HideAll resets this control; the recount below keeps the tutorial
            // trigger in step.
            cityCreation.Setup(landId);
        }
        OnUIStackChange();
    }

    #endregion

    #region Realm Menu
    public void ShowRealmMenuOrCenterAt(Site site, int x, int y)
    {
        // With a site, the menu opens with force so it works outside realm view. Without one, the
        // code navigates to the realm and centers the camera at x, y once navigation calls back.
        if (site != null)
        {
            //if theres a site go ahead and open the menu for it

                ShowRealmMenu(site,true);
        }
        else
        {
            var nav = NavigationController.Instance;
            nav.NavigateToRealm(null, () =>
            {
                nav.realmCameraController.CenterAt(x, y);
            });
        }
    }

    //Shows the relevant realm context menu for a site or tribe.
    public void ShowRealmMenu(Site site, bool force = false)
    {
        // Outside realm view the call does nothing unless force is set. The site is dereferenced,
        // so it must not be null.
        if (!NavigationController.Instance.inRealmView && !force)
        {
            return;
        }
        if (site.siteType == SiteType.USER_CITY)
        {
            realmContextControl.Show(site, null, null);
            realmContextControl.gameObject.SetActive(true);
        }
        else if (site.siteType == SiteType.WORLD_PVE)
        {
            //attempting to do dialog
            ShowDialog<PvePreviewDialogController>(PvePreviewDialogController.Mode.SITE, site);
        }
        else if (site.siteType == SiteType.RESOURCE_NODE)
        {
            // Each site type has its own preview dialog. Any type not listed returns before a
            // sound is played.
            ShowDialog<RewardNodePreviewDialogController>(site);
        }
        else if (KrakenUtility.wonderSiteTypes.Contains(site.siteType))
        {
            ShowDialog<WonderPreviewDialogController>(site);
        }
        else
        {
            return;
        }

        //Play interface sounds
        if (site.siteType == SiteType.USER_CITY && site.OwnedByMe)
        {
            // The home sound plays only for a user city owned by the player; every other handled
            // type plays the generic open sound.
            AudioController.Instance.PlayInterfaceRealmContextHomeOpen();
        }
        else
        {
            AudioController.Instance.PlayInterfaceRealmContextOpen();
        }
    }

    //Shows the March Menu
    public void ShowRealmMenu(March march, bool force = false)
    {
        // The context control is shown with only the march set; the site and tile arguments are
        // null.
        if (!NavigationController.Instance.inRealmView && !force)
        {
            return;
        }
        realmContextControl.Show(null, march, null);
        realmContextControl.gameObject.SetActive(true);

        //Play interface sounds
        AudioController.Instance.PlayInterfaceRealmContextOpen();
    }

    //Shows the Tile Menu
    public void ShowRealmMenu(RealmLayoutTileController tile, bool force = false)
    {
        // Same guard as the other overloads; only the tile argument is passed on.
        if (!NavigationController.Instance.inRealmView && !force)
        {
            return;
        }

        realmContextControl.Show(null, null, tile);
        realmContextControl.gameObject.SetActive(true);

        //Play interface sounds
        AudioController.Instance.PlayInterfaceRealmContextOpen();

    }


    //Hides the realm menu
    public void HideRealmMenu()
    {
        // Closing with the sound is the default used by HideAll.
        HideRealmMenu(true);
    }

    public void HideRealmMenu(bool interfaceSound)
    {
        bool menuActive = false;
        bool shouldPlayHome = false;

        if (realmContextControl != null)
        {
            // Whether the home sound should play is read before deactivation, from the site the
            // context control was showing.
            shouldPlayHome = realmContextControl.site != null && realmContextControl.site.siteType == SiteType.USER_CITY && realmContextControl.site.OwnedByMe;
            realmContextControl.gameObject.SetActive(false);
            menuActive = true;
        }


        //Play interface sound
        if (interfaceSound && menuActive && NavigationController.Instance.inRealmView)
        {
            //Play interface sounds
            if(shouldPlayHome)
            {
                // A close sound plays only when sound was requested, the control exists and the
                // camera is in realm view.
                AudioController.Instance.PlayInterfaceRealmContextHomeClose();
            }
            else
            {
                AudioController.Instance.PlayInterfaceRealmContextClose();
            }

        }
    }
    #endregion
}
