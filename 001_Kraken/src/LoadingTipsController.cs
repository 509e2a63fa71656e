/*
 * Shows a rotating series of loading tips in a speech bubble while the game loads. The tip list
 * and the seconds between tips are cached as JSON under the persistent data path, read lazily on
 * first access, and replaced when login supplies new tips or the game config reports a new
 * interval. Awake must run before either cached property is read, because it sets the file paths.
 * StartDisplaying schedules DisplayTip repeatedly by method name, and Finish or disabling the
 * component cancels that schedule.
 */
using System.Collections.Generic;
using JALMELIO.Extension;

using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.EventSystems;

public class LoadingTipsController : UIBehaviour {
    public GameObject tipsContainer;
    public SpeechBubbleController speechBubbleController;

    private int loadingTipIndex;
    private bool isDisplaying;

    /// <summary>
    /// Set in Awake; both cache files sit in the same tips_cache folder.
    /// </summary>
    private string TIPS_CACHE_PATH;
    private string TIPS_INTERVAL_CACHE_PATH;
    private List<LoadingTip> cachedLoadingTips;
    /// <summary>
    /// Stays null until a number has been parsed from the cache file or set from config; while it
    /// is null, each read of CachedLoadingTipsInterval loads the file again.
    /// </summary>
    private float? cachedLoadingTipsInterval;

    public List<LoadingTip> CachedLoadingTips {
        get {
            if (cachedLoadingTips == null) {
                // If Load returns null an empty list is used instead. The four defaults below are
                // added only to the in-memory list and are not saved.
                cachedLoadingTips = JsonSerializationUtility.Load<List<LoadingTip>>(TIPS_CACHE_PATH) ??
                                    new List<LoadingTip>();

                if (cachedLoadingTips.Count == 0) {
                    // Default tips:
                    cachedLoadingTips.Add(new LoadingTip(
                        "Kick those trespassing Goblins out of your city to unlock new lands and build more buildings!",
                        string.Empty));
                    cachedLoadingTips.Add(new LoadingTip(
                        "Monsters in the Realm have lots of resources and loot for you and your Dragons. I’m sure they stole it from someone else, so don’t feel bad taking it back.",
                        string.Empty));
                    cachedLoadingTips.Add(new LoadingTip(
                        "Heckfire is best enjoyed with friends. Build a Clan Tavern to join a Clan and invite your friends! Earn Slayer chests, get Clan gifts, and unlock Clan chests.",
                        string.Empty));
                    cachedLoadingTips.Add(new LoadingTip(
                        "There are piles of loot just laying on the ground! Send troops to collect Gold, Food and Ore Resources in the Realm.",
                        string.Empty));
                }

                // Shuffle tips to randomize them
                cachedLoadingTips.FisherYatesTripleShuffle();
            }
            return cachedLoadingTips;
        }
        protected set {
            // A null or empty list is ignored and the current tips stay. The list is saved before
            // the shuffle, so the file keeps the order it was received in, and each later load
            // shuffles it again.
            if (value != null && value.Count > 0) {
                // Set and cache tips
                cachedLoadingTips = value;
                JsonSerializationUtility.Save(TIPS_CACHE_PATH, cachedLoadingTips);

                // Shuffle tips to randomize them
                cachedLoadingTips.FisherYatesTripleShuffle();
            }
        }
    }

    public float CachedLoadingTipsInterval {
        get {
            if (!cachedLoadingTipsInterval.HasValue) {
                var loadedIntervalCache = JsonSerializationUtility.Load<string>(TIPS_INTERVAL_CACHE_PATH);
                float testParsedResult;
                if (loadedIntervalCache != null && float.TryParse(loadedIntervalCache, out testParsedResult)) {
                    cachedLoadingTipsInterval = testParsedResult;
                }
            }
            // Zero, negative or missing values fall back to 6 seconds. For example, a config value
            // of 0 is stored as it is but reads as 6.
            if (cachedLoadingTipsInterval.HasValue && cachedLoadingTipsInterval.Value > 0) {
                return cachedLoadingTipsInterval.Value;
            }
            // Default wait value of 6 seconds
            return 6f;
        }
        protected set {
            // Set and cache the tips interval
            cachedLoadingTipsInterval = value;
            JsonSerializationUtility.Save(TIPS_INTERVAL_CACHE_PATH, cachedLoadingTipsInterval.ToString());
        }
    }

    protected override void Awake() {
        base.Awake();

        TIPS_CACHE_PATH = Application.persistentDataPath + "/tips_cache/tips.cache";
        TIPS_INTERVAL_CACHE_PATH = Application.persistentDataPath + "/tips_cache/tips_interval.cache";
    }

    public void Setup() {
        if (!tipsContainer.gameObject.activeSelf) {
            tipsContainer.SetActive(true);
        }

        isDisplaying = false;
    }

    public void StartDisplaying(float startDelay = 0) {
        // The interval is read only here, so a new interval from config takes effect only on the
        // next start. The guard stops a second call from restarting the cycle.
        if (!isDisplaying) {
            CancelInvoke("DisplayTip");
            InvokeRepeating("DisplayTip", startDelay, CachedLoadingTipsInterval);

            isDisplaying = true;
        }
    }

    public void Finish(bool keepActive = false) {
        CancelInvoke("DisplayTip");
        isDisplaying = false;

        // With keepActive, the last tip and the container stay visible after the cycle stops.
        if (!keepActive) {
            speechBubbleController.SetContent(null, false);
            tipsContainer.SetActive(false);
        }
    }

    protected override void OnEnable() {
        base.OnEnable();

        // Keeps the interval cache in step with the config value while enabled; OnDisable removes
        // the observer.
        Singleton<ConfigStore>.Instance.GameConfig.Observe(UpdateLoadingTipInterval);
    }

    protected override void OnDisable() {
        Singleton<ConfigStore>.Instance.GameConfig.RemoveObservation(UpdateLoadingTipInterval);
        Finish();

        base.OnDisable();
    }

    public void UpdateLoadingTips(List<LoadingTip> loadingTips) {
        CachedLoadingTips = loadingTips;
    }

    private void UpdateLoadingTipInterval() {
        CachedLoadingTipsInterval = Singleton<ConfigStore>.Instance.GameConfig.val.loadingTipsInterval;
    }

    private void DisplayTip() {
        if (CachedLoadingTips != null && CachedLoadingTips.Count > 0) {
            if (!tipsContainer.gameObject.activeSelf) {
                tipsContainer.SetActive(true);
            }

            // Wrapping here also covers a replaced list that is shorter than the previous one.
            // With four tips, an index of 4 resets to 0, tip 0 is shown, and the index is left at
            // 1.
            if (loadingTipIndex >= CachedLoadingTips.Count || loadingTipIndex < 0) {
                loadingTipIndex = 0;
            }

            speechBubbleController.SetContent(null, false);

            var loadingTip = (CachedLoadingTips[loadingTipIndex++]);
            speechBubbleController.SetContent(new BaseSpeechBubbleContent(loadingTip.message, loadingTip.audioAsset, false), false);
        }
    }
}
