/*
 * Moves the game between the City and Realm scenes, which are loaded additively, while an overlay
 * with a progress bar and tips covers the switch. NavigateToCity and NavigateToRealm set
 * targetState and start TransitionCoroutine, which runs UnloadCoroutine and then LoadCoroutine.
 * Along the way, currentState steps from the current view through UNLOADING_*, TRANSITION and
 * LOADING_* to the target. sceneLoadingControllers holds the controllers found in each set-up
 * scene; when the device config keeps scenes loaded, those entries survive, and a later visit
 * skips loading and only re-enables them. Each change to currentState notifies stateObservable and
 * refreshes a tutorial navigation trigger. Start begins the first trip to the city.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JALMELIO.Extension;
using JALMELIO.Observation;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class NavigationController : SingletonBehaviour<NavigationController>
{
    #region Details

    private static readonly string REALM_LOCK_TITLE = "Upgrade Townhall";

    /// <summary>
    /// The setter of currentState writes these numeric values into the tutorial trigger's
    /// intParameter, so changing a number changes what tutorial triggers match; TRANSITION equals
    /// the trigger's initial value of 1.
    /// </summary>
    public enum NavigationState
    {
        LOADING_CITY = 99,
        IN_CITY = 100,
        UNLOADING_CITY = 101,
        LOADING_REALM = 199,
        IN_REALM = 200,
        UNLOADING_REALM = 201,
        TRANSITION = 1
    }

    #endregion

    #region Inspector

    //main navigation cameras
    [Header("Navigation Components")]
    public Camera uiCamera;

    //transition controller
    [Header("Scene Transition Controller")]
    public TransitionOverlayController transitionOverlay;

    //transition messages
    public TMPro.TextMeshProUGUI loadingMessage;
    public TMPro.TextMeshProUGUI loadingProgress;

    //transition progress bar
    public ProgressBar progressBar;

    //loading tips controller
    public LoadingTipsController loadingTipsController;

    #endregion

    #region References

    //dedicated city scene controller
    [Header("Camera References (Don't Assign)")]
    public CityCameraController cityCameraController;

    public RealmCameraController realmCameraController;

    /// <summary>
    /// Keyed by scene name. A key is added when SceneSetupCoroutine first sets up a scene and
    /// removed on teardown only when scenes are unloaded; while the key is present, LoadCoroutine
    /// skips LoadSceneAsync.
    /// </summary>
    public Dictionary<string, List<ISceneLoadingController>> sceneLoadingControllers =
        new Dictionary<string, List<ISceneLoadingController>>();

    private SimpleObservable cameraObservable = new SimpleObservable();
    public SimpleObservable stateObservable = new SimpleObservable();

    /// <summary>
    /// Starting in TRANSITION means the first NavigateToCity never matches the current state, and
    /// its overlay animates immediately.
    /// </summary>
    private NavigationState _navigationState = NavigationState.TRANSITION;

    public NavigationState currentState
    {
        get { return _navigationState; }
        private set
        {
            _navigationState = value;
            // Observers are notified before the tutorial trigger is refreshed.
            stateObservable.NotifyObservers();

            // if there's a tutorial, update the trigger with the relevant state
            if (TutorialController.RunningInstance != null)
            {
                // The same trigger object is reused: it is removed before its parameter changes
                // and added back afterwards, so the tutorial controller evaluates it with the new
                // state value.
                TutorialController.Instance.RemoveTrigger(navTrigger, true);
                _navTrigger.intParameter = (int)value;
                TutorialController.Instance.AddTrigger(navTrigger);
            }
        }
    }

    /// <summary>
    /// Set by the Navigate methods before the coroutine starts and read throughout it; only one
    /// transition can run because both methods check inTransition.
    /// </summary>
    private NavigationState targetState = NavigationState.TRANSITION;

    private bool _sceneTransitioning;

    /// <summary>
    /// True only from the moment the UI is hidden until the target scene is loaded; inTransition
    /// also covers the overlay animations and the callbacks.
    /// </summary>
    public bool sceneTransitioning
    {
        get { return _sceneTransitioning; }
        private set { _sceneTransitioning = value; }
    }

    private bool _inTransition = false;

    public bool inTransition
    {
        get { return _inTransition; }
        private set { _inTransition = value; }
    }

    private IntTutorialTrigger _navTrigger = null;

    /// <summary>
    /// Created lazily on first use; intParameter 1 matches NavigationState.TRANSITION.
    /// </summary>
    protected TutorialTrigger navTrigger
    {
        get
        {
            if (_navTrigger == null)
            {
                _navTrigger = new IntTutorialTrigger();
                _navTrigger.triggerType = TutorialTrigger.TriggerType.NAVIGATION_TRIGGER;
                _navTrigger.intParameter = 1;
            }
            return _navTrigger;
        }
    }

    #endregion

    #region Helpers

    public bool inCityView
    {
        get { return currentState == NavigationState.IN_CITY && !sceneTransitioning; }
    }

    public bool inRealmView
    {
        get { return currentState == NavigationState.IN_REALM && !sceneTransitioning; }
    }

    public bool notInRealmView
    {
        // Also true during UNLOADING_REALM and TRANSITION, unlike inRealmView, which needs
        // IN_REALM.
        get { return currentState != NavigationState.IN_REALM && currentState != NavigationState.LOADING_REALM; }
    }

    #endregion

    #region Monobehavior

    private void Awake()
    {
        // A second instance destroys its own GameObject and leaves the first one registered.
        if (NavigationController.Instance != null && NavigationController.Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        NavigationController.Instance = this;
    }

    private void Start()
    {
        // Disabling stops Update from polling asset status but does not stop coroutines started on
        // this component; TransitionCoroutine re-enables it only while the realm waits for delayed
        // assets.
        enabled = false;

        if (loadingTipsController != null)
        {
            loadingTipsController.Setup();
        }
        // The first load shows the splash background behind the overlay.
        NavigateToCity(null, null, true);
    }

    private void Update()
    {
        if (!AssetStore.Instance.delayedDone)
        {
            UpdateStatus(AssetStore.Instance.status);
        }
    }

    #endregion

    #region SceneTransition

    public Coroutine NavigateToRealm(Action before = null, Action after = null)
    {
        // Gates are checked in order: unfolding step, then townhall level, then no running
        // transition. When any gate stops the call, it returns null and neither callback runs.
        Int32 minTHLockRealm = Singleton<ConfigStore>.Instance.GameConfig.val.realmUnlockTownhallLevel;

        if (!UnfoldingService.IsUnfolded(UnfoldingStep.REALM)){
            UnfoldingService.ShowMissingUnfoldingModal(
                UnfoldingStep.REALM,
                title: REALM_LOCK_TITLE
            );
        }
        else if (Singleton<LandStore>.Instance.townHallLevel < minTHLockRealm)
        {
            //Show Message of lock
            KrakenScreenController.Instance.ShowAlertModal(
                (string) new LocalizedString("Realm Locked!"),
                string.Format((string) new LocalizedString("You have to reach Townhall Lv{0} to proceed to the realm."),
                    minTHLockRealm));
        }
        else if (!inTransition)
        {
            targetState = NavigationState.IN_REALM;
            loadingMessage.text = (string) new LocalizedString("Loading Realm...");
            // The message is set before the coroutine starts, so it is already visible when the
            // overlay turns on.
            return StartCoroutine(TransitionCoroutine(before, after, false));
        }

        return null;
    }

    public Coroutine NavigateToCity(Action before = null, Action after = null, bool showSplashBackground = false)
    {
        if (!inTransition)
        {
            targetState = NavigationState.IN_CITY;
            loadingMessage.text = (string) new LocalizedString("Loading City...");
            return StartCoroutine(TransitionCoroutine(before, after, showSplashBackground));
        }
        return null;
    }

    private IEnumerator TransitionCoroutine(Action before, Action after, bool showSplashBackground)
    {
        inTransition = true;

        // Resets the bar to zero without animation so the previous transition's fill does not
        // animate back down.
        progressBar.SetProgress(0.0f, animate: false, animateSpeed: 2.0f);
        progressBar.Animated = true;

        // before always runs, even when no scene change follows.
        if (before != null) before();

        // Already at the target (for example NavigateToCity while IN_CITY): only the callbacks
        // run, and no overlay, unload or metrics happen.
        if (currentState == targetState)
        {
            if (after != null) after();

            inTransition = false;
            yield break;
        }

        //added for tips
        if (loadingTipsController != null)
        {
            loadingTipsController.StartDisplaying();
        }

        // true only for the three transitions that LogStartTransition names; LogEndTransition is
        // skipped otherwise.
        bool tracking = LogStartTransition(currentState, targetState);

        //transition on
        transitionOverlay.Setup(showSplashBackground);
        transitionOverlay.gameObject.SetActive(true);
        // Only the very first transition, from the initial TRANSITION state, animates the overlay
        // immediately.
        bool animateImmediate = currentState == NavigationState.TRANSITION;
        Sequence transitionAnimation = transitionOverlay.TransitionOn(animateImmediate);
        // Waits for the overlay to cover the screen before hiding the UI and tearing the scene
        // down.
        while (transitionAnimation != null && transitionAnimation.IsPlaying())
        {
            //wait for transition to be done.
            yield return null;
        }
        //hide all kraken ui
        sceneTransitioning = true;
        KrakenScreenController.Instance.HideAll();

        // Observers are told while sceneTransitioning is true, before the old scene's camera
        // reference is cleared.
        NotifyCameraObservers();
        yield return StartCoroutine(UnloadCoroutine());
        // Whatever the previous scene was, the state is TRANSITION between unload and load.
        currentState = NavigationState.TRANSITION;

        // Trims asset bundles and collects garbage while neither scene is active.
        AssetStore.Instance.TrimAssetBundlesImmediate();
        System.GC.Collect();

        // Realm only: when delayed assets are not done, the first pass starts processing them and
        // enables this component, so Update shows status text and download progress. The loop
        // polls every 0.1 s, and the original message is restored afterwards; when the assets are
        // already done, the loop body never runs.
        if (targetState == NavigationState.IN_REALM)
        {
            string originalLoadingMsg = loadingMessage.text;
            while (!AssetStore.Instance.delayedDone)
            {
                if (!this.enabled)
                {
                    AssetStore.Instance.ProcessDelayedAssets();
                    this.enabled = true;
                    loadingProgress.gameObject.SetActive(true);
                }

                yield return new WaitForSeconds(0.1f);
            }

            this.enabled = false;
            loadingProgress.gameObject.SetActive(false);
            loadingMessage.text = originalLoadingMsg;
        }

        yield return StartCoroutine(LoadCoroutine());
        // LoadCoroutine leaves the state at LOADING_*; the target state is set only after scene
        // setup completes.
        currentState = targetState;

        if (loadingTipsController != null)
        {
            loadingTipsController.Finish(true);
        }

        // Cleared before the second camera notification, so observers see inCityView or
        // inRealmView as true.
        sceneTransitioning = false;

        NotifyCameraObservers();

        yield return new WaitForEndOfFrame();
        //transition off
        transitionAnimation = transitionOverlay.TransitionOff();
        while (transitionAnimation != null && transitionAnimation.IsPlaying())
        {
            //wait for transition to be done.
            yield return null;
        }
        transitionOverlay.gameObject.SetActive(false);

        if (tracking)
        {
            LogEndTransition();
        }

        // after runs while inTransition is still true, so a Navigate call made from inside it
        // returns null.
        if (after != null) after();

        inTransition = false;
        //Notify observers, to allow fixes to happen, such as Shop Scene being hidden after BM2Realm.
        stateObservable.NotifyObservers();
    }

    private void UpdateStatus(AssetDownloadStatus status)
    {
        // The message text comes from the status; the bar and percentage update only when a
        // download is attached.
        loadingMessage.text = SingletonBehaviour<StringContainerController>.Instance.loginStringContainer.GetMessage(status);
        if (status.download != null)
        {
            float progress = status.download.progress;
            loadingProgress.text = KrakenUtility.FormatPercentage(progress);
            progressBar.SetProgress(progress, animate: true, animateSpeed: 2.0f);
        }
    }

    #endregion

    #region Metrics

    /// <summary>
    /// Shared by LogStartTransition and LogEndTransition; only one transition runs at a time, so a
    /// single context is enough.
    /// </summary>
    private Metrics.TimingMetricContext transitionContext;

    private bool LogStartTransition(NavigationState beforeState, NavigationState afterState)
    {
        // The suffix records whether the device unloads scenes; for example, city to realm with
        // unloading gives "transition_times.city_to_realm.unload_scenes".
        string unloadCriteria = "keep_loaded_scenes";
        if (Singleton<ConfigStore>.Instance.DeviceConfig.ShouldUnloadScenes)
        {
            unloadCriteria = "unload_scenes";
        }

        string name = null;
        if (beforeState == NavigationState.TRANSITION && afterState == NavigationState.IN_CITY)
        {
            name = "transition_times.first_load_to_city";
        }
        else if (beforeState == NavigationState.IN_CITY && afterState == NavigationState.IN_REALM)
        {
            name = string.Format("transition_times.city_to_realm.{0}", unloadCriteria);
        }
        else if (beforeState == NavigationState.IN_REALM && afterState == NavigationState.IN_CITY)
        {
            name = string.Format("transition_times.realm_to_city.{0}", unloadCriteria);
        }
        else
        {
            // Other pairs, such as TRANSITION to IN_REALM, are not timed.
            return false;
        }

        transitionContext.name = name;
        KrakenApplication.Instance.loadTimeMetrics.StartContext(ref transitionContext);
        return true;
    }

    private void LogEndTransition()
    {
        KrakenApplication.Instance.loadTimeMetrics.EndContext(ref transitionContext);
    }

    #endregion

    #region Unloading

    private IEnumerator UnloadCoroutine()
    {
        AsyncOperation currentOperation = null;

        string sceneName = null;
        //prepare to unload
        if (currentState == NavigationState.IN_CITY)
        {
            // The camera controller reference is dropped only when its scene will be unloaded;
            // kept scenes keep their controller.
            if (Singleton<ConfigStore>.Instance.DeviceConfig.ShouldUnloadScenes)
            {
                cityCameraController = null;
            }
            currentState = NavigationController.NavigationState.UNLOADING_CITY;
            sceneName = "City";
        }
        // A separate if, not else-if: after the city branch sets UNLOADING_CITY, this test cannot
        // match, so at most one scene is chosen.
        if (currentState == NavigationState.IN_REALM)
        {
            if (Singleton<ConfigStore>.Instance.DeviceConfig.ShouldUnloadScenes)
            {
                realmCameraController = null;
            }
            currentState = NavigationController.NavigationState.UNLOADING_REALM;
            sceneName = "Realm";
        }

        //if we've set the gameobject as the scene we should unload.
        if (sceneName != null)
        {
            // Controllers are disabled, and unloaded internally when configured, before the scene
            // itself is unloaded.
            yield return StartCoroutine(SceneTeardownCoroutine(sceneName));

            if (Singleton<ConfigStore>.Instance.DeviceConfig.ShouldUnloadScenes)
            {
                //unload scene contents
                currentOperation = SceneManager.UnloadSceneAsync(sceneName);
                while (currentOperation != null && !currentOperation.isDone)
                {
                    // Unloading fills the first tenth of the bar; for example, progress 0.5 shows
                    // 0.05.
                    progressBar.SetProgress(currentOperation.progress * 0.1f, animate: true, animateSpeed: 2.0f);
                    yield return null;
                }
            }
        }
    }

    /// <summary>
    /// Disables every registered controller of the scene. Only when scenes are unloaded does it
    /// also start their internal unload and remove the entry, so the next visit loads the scene
    /// fresh. It never yields except when it exits early.
    /// </summary>
    private IEnumerator SceneTeardownCoroutine(string sceneName)
    {
        List<ISceneLoadingController> loadControllers;
        if (!sceneLoadingControllers.TryGetValue(sceneName, out loadControllers))
        {
            yield break;
        }

        for (int i = 0; i < loadControllers.Count; i++)
        {
            loadControllers[i].DisableScene();
            if (Singleton<ConfigStore>.Instance.DeviceConfig.ShouldUnloadScenes)
            {
                loadControllers[i].StartInternalSceneUnload();
            }
        }

        if (Singleton<ConfigStore>.Instance.DeviceConfig.ShouldUnloadScenes)
        {
            sceneLoadingControllers.Remove(sceneName);
        }
    }

    #endregion

    #region Loading

    private IEnumerator LoadCoroutine()
    {
        AsyncOperation currentOperation = null;

        //load destination
        string sceneName = null;
        if (targetState == NavigationState.IN_CITY)
        {
            sceneName = "City";
            currentState = NavigationController.NavigationState.LOADING_CITY;
        }
        if (targetState == NavigationState.IN_REALM)
        {
            sceneName = "Realm";
            currentState = NavigationController.NavigationState.LOADING_REALM;
        }

        // A scene whose controllers were kept from an earlier visit is not loaded again; only
        // setup and enabling follow.
        if (!sceneLoadingControllers.ContainsKey(sceneName))
        {
            //load scene contents
            currentOperation = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
            while (currentOperation != null && !currentOperation.isDone)
            {
                //map from .1f - .5f
                progressBar.SetProgress(.1f + (currentOperation.progress * .4f), animate: true, animateSpeed: 2.0f);
                yield return null;
            }
        }

        // Snaps to 0.5 whether or not a load took place, so the asset phase always starts from the
        // same point.
        progressBar.SetProgress(0.5f, animate: true, animateSpeed: 2.0f);

        yield return StartCoroutine(SceneSetupCoroutine(sceneName));

        System.GC.Collect();
    }

    private IEnumerator SceneSetupCoroutine(string sceneName)
    {
        Scene loadedScene = SceneManager.GetSceneByName(sceneName);

        List<ISceneLoadingController> loadControllers = null;
        // Gathering and asset loading run only the first time a scene is set up; revisits skip to
        // enabling.
        if (!sceneLoadingControllers.TryGetValue(sceneName, out loadControllers))
        {
            loadControllers = new List<ISceneLoadingController>();
            sceneLoadingControllers[sceneName] = loadControllers;

            //gather external asset loading methods
            List<LoadingStatus> loadOps = new List<LoadingStatus>();
            GameObject[] roots = loadedScene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++)
            {
                // Only root objects with this tag are searched, and a tagged root without the
                // component is skipped.
                if (roots[i].CompareTag("SceneLoadingController"))
                {
                    ISceneLoadingController controller = roots[i].GetComponent<ISceneLoadingController>();

                    if (controller == null) continue;

                    loadControllers.Add(controller);

                    List<LoadingStatus> ops = controller.StartInternalSceneLoad();
                    // A controller may return null when it has nothing to load.
                    if (ops == null) continue;

                    loadOps.AddRange(ops);
                }
            }

            //step through all asset loading operations until done
            bool loadingSceneContents = true;
            while (loadingSceneContents)
            {
                loadingSceneContents = false;
                float assetLoadingProgress = 0.0f;
                for (int i = 0; i < loadOps.Count; i++)
                {
                    // An operation counts as finished on Done or Error, so a failed operation does
                    // not hold the loop.
                    loadingSceneContents |= loadOps[i].state != LoadingState.Done && loadOps[i].state != LoadingState.Error;
                    assetLoadingProgress += loadOps[i].GetNormalizedProgress();
                }

                // Average of per-operation progress. Example: two operations at 0.2 and 0.8
                // average 0.5, which shows 0.75 on the bar. With no operations, the division gives
                // NaN, but the loop ends on its first pass and that value is not shown.
                assetLoadingProgress = assetLoadingProgress / (float)loadOps.Count;

                //map from .5f - 1.0f
                if (loadingSceneContents)
                {
                    progressBar.SetProgress(.5f + (assetLoadingProgress * .5f), animate: true, animateSpeed: 2.0f);
                    yield return null;
                }
            }
            progressBar.SetProgress(1.0f, animate: true, animateSpeed: 2.0f);
        }

        //enable loaded controllers
        for(int i = 0; i < loadControllers.Count; i++)
        {
            // Runs on first setup and on every revisit, pairing with DisableScene in teardown.
            loadControllers[i].EnableScene();
        }
    }

    /// <summary>
    /// Disables, internally unloads and unloads every registered scene whatever the device config
    /// says, then empties the registry; currentState is left unchanged.
    /// </summary>
    public void UnloadAllScenes()
    {
        foreach (var controllerList in sceneLoadingControllers)
        {
            for (int i = 0, count = controllerList.Value.Count; i < count; i++)
            {
                controllerList.Value[i].DisableScene();
                controllerList.Value[i].StartInternalSceneUnload();
            }
            SceneManager.UnloadScene(controllerList.Key);
        }
        sceneLoadingControllers.Clear();
    }
    #endregion

    #region Camera Observation

    private void NotifyCameraObservers()
    {
        cameraObservable.NotifyObserversSafe();
    }

    /// <summary>
    /// Callbacks fire twice per transition: once after the UI is hidden and once after the new
    /// scene is ready.
    /// </summary>
    public void ObserveCamera(ObserverCallback callback)
    {
        cameraObservable.Observe(callback);
    }

    public void RemoveCameraObservation(ObserverCallback callback)
    {
        cameraObservable.RemoveObservation(callback);
    }

    #endregion

    #region View Target

    /// <summary>
    /// Hides the UI, then centers the realm camera on x, y once the realm transition finishes,
    /// before calling after. If NavigateToRealm refuses, the callback never runs and the UI stays
    /// hidden; if the view is already the realm, the callback runs right away.
    /// </summary>
    public void ViewTargetInRealm(int x, int y, Action before = null, Action after = null)
    {
        KrakenScreenController.Instance.HideAll();
        // set up the cameras' positions
        NavigateToRealm(
            before,
            () =>
            {
                realmCameraController.CenterAt(x, y, centerY: false);
                if (after != null) after();
            });
    }
    #endregion
}
