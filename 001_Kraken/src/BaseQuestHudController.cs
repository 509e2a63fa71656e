/*
 * Runs a quest HUD that shows one speech bubble at a time from a queue of QuestInfoData posted by
 * its drivers. Factories started in Start add drivers through AddDriver, which shows the HUD;
 * removing the last driver hides it. Subclasses drain the queue in ProcessQuestInfoQueue, which
 * runs on enqueue while no bubble is up, after a timed delay, on removals, and when the UI stack
 * or toast queue changes. While screens or toasts block, a shown bubble goes back to the front of
 * the queue and is dismissed.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class BaseQuestHudController : MonoBehaviour {
    [Header("Common UI elements - optional")]
    public QuestSpeechBubbleController speechBubbleController;
    public GameObject questGiverButton;
    public Image questGiverIcon;
    public LayoutElement layoutElement;
    public float questInfoProcessingInterval;

    [Header("Drivers")]
    public BaseQuestDriverFactory[] driverFactories;

    protected BaseQuestDriver activeDriver;
    protected float originalMinHeight;
    protected string currentCharacterName;
    private CanvasGroup canvasGroup;
    protected bool isHidden;

    [Header("Settings")]
    public bool blockOnUI = true;
    public bool blockOnToasts = true;

    protected List<QuestInfoData> questInfoQueue = new List<QuestInfoData>();
    protected List<BaseQuestDriver> runningDrivers = new List<BaseQuestDriver>();
    protected bool started { get; private set; }

    /// <summary>
    /// Captures the layout's min height before Hide can zero it, so Show can restore it. Falls back
    /// to a LayoutElement on this object when none is assigned.
    /// </summary>
    protected virtual void Awake() {
        this.started = false;
        if (this.layoutElement == null) {
            this.layoutElement = this.GetComponent<LayoutElement>();
        }
        if (this.layoutElement != null) {
            this.originalMinHeight = this.layoutElement.minHeight;
        }
        this.canvasGroup = this.GetComponent<CanvasGroup>();
    }

    /// <summary>
    /// Unity runs OnEnable before Start, while started is still false, so drivers added by
    /// factories here do not start observing. Calling OnEnable again after started is set starts
    /// every driver's observation and schedules the first queue pass.
    /// </summary>
    protected virtual void Start() {

        foreach (BaseQuestDriverFactory factory in driverFactories) {
            factory.StartFactory(this);
        }

        // If the factories added no drivers, the HUD starts hidden.
        if (this.runningDrivers.Count == 0) {
            this.Hide();
        }
        

        this.started = true;
        this.OnEnable();
    }

    protected virtual void OnEnable() {
        if (this.blockOnUI) {
            KrakenScreenController.Instance.ObserveUIStack(OnUIUpdate);
        }
        if (this.blockOnToasts) {
            KrakenScreenController.Instance.toastOverlay.ObserveToastQueue(OnUIUpdate);
        }

        if (this.started) {
            // We don't need to worry about restarting observations if we're not enabled
            foreach (BaseQuestDriver driver in this.runningDrivers) {
                driver.StartObserving();
            }

            // Restarts the delayed queue pass; this also stops any other coroutine running on this
            // component.
            this.ResetTimedUpdate(this.questInfoProcessingInterval);
        }

        // Reload the icon if we've already specified who the character is
        if (this.currentCharacterName != null) {
            DisplayCharacterIcon(this.currentCharacterName);
        }
    }

    protected virtual void OnDisable() {
        KrakenScreenController.Instance.RemoveUIStackObservation(OnUIUpdate);
        KrakenScreenController.Instance.toastOverlay.RemoveToastQueueObservation(OnUIUpdate);
        // Drivers stay in runningDrivers; only their observation stops, and OnEnable restarts it.
        foreach (BaseQuestDriver driver in this.runningDrivers) {
            driver.StopObserving();
        }

        if (this.activeDriver != null) {
            if (this.speechBubbleController != null && this.speechBubbleController.DisplayedContent != null) {
                //Prevents from not showing speechBubble that hasn't been canceled on LeaveSlideout
                RequeueQuestInfo(this.speechBubbleController.DisplayedContent);
                DismissSpeechBubble();
                speechBubbleController.OnDisable();//Needed for speech bubble to dismiss on exit
            }
            this.DismissQuestInfo();
        }

        // Clean up any coroutines
        this.StopAllCoroutines();

        // Clear out display info - we don't need hooks into drivers whose action items might not refresh while
        // we're out of scope
        this.Clean();
    }

    /// <summary>
    /// Clears the sprite only if a character was set, then releases the assets this HUD queried.
    /// currentCharacterName is kept so OnEnable can reload the icon.
    /// </summary>
    public virtual void Clean() {
        // Clears out display values so we can clean up
        if (this.currentCharacterName != null) {
            this.questGiverIcon.sprite = null;
        }

        AssetStore.Instance.ClearQueriedAssets(this);
    }

    /// <summary>
    /// Returns true only on the call that actually hides. The HUD collapses to zero min height, and
    /// its canvas group turns invisible and stops taking input and raycasts.
    /// </summary>
    public virtual bool Hide() {
        bool didHide = false;
        if (!this.isHidden) {
            if (this.questGiverButton != null) {
                this.questGiverButton.gameObject.SetActive(false);
            }

            if (this.layoutElement != null) {
                this.layoutElement.minHeight = 0f;
            }

            if (this.canvasGroup != null) {
                this.canvasGroup.alpha = 0f;
                this.canvasGroup.interactable = false;
                this.canvasGroup.blocksRaycasts = false;
            }

            didHide = true;
        }

        this.isHidden = true;
        return didHide;
    }

    /// <summary>
    /// Mirrors Hide, restoring the min height captured in Awake. Returns true only when the HUD was
    /// hidden before.
    /// </summary>
    public virtual bool Show() {
        bool didShow = false;
        if (this.isHidden) {
            if (this.questGiverButton != null) {
                this.questGiverButton.gameObject.SetActive(true);
            }

            if (this.layoutElement != null) {
                this.layoutElement.minHeight = this.originalMinHeight;
            }

            if (this.canvasGroup != null) {
                this.canvasGroup.alpha = 1f;
                this.canvasGroup.interactable = true;
                this.canvasGroup.blocksRaycasts = true;
            }

            didShow = true;
        }

        this.isHidden = false;
        return didShow;
    }

    public virtual void OnDisplayClicked() {
        AudioController.Instance.PlayInterfaceQuestHudOpen();
    }

    /// <summary>
    /// The count check always passes right after the Add, so every added driver shows the HUD.
    /// Observation starts here only once Start has finished.
    /// </summary>
    public virtual void AddDriver(BaseQuestDriver driver) {
        driver.Initialize(this);
        this.runningDrivers.Add(driver);

        if (started) {
            driver.StartObserving();
        }

        if (this.runningDrivers.Count > 0) {
            this.Show();
        }
    }

    /// <summary>
    /// Clean runs first, which stops the driver's observation. If this driver was on display, its
    /// info and bubble are dismissed and the queue gets another pass.
    /// </summary>
    public virtual void RemoveDriver(BaseQuestDriver driver) {
        driver.Clean();
        this.runningDrivers.Remove(driver);
        if (driver == this.activeDriver) {
            this.DismissQuestInfo();
            this.ProcessQuestInfoQueue();
        }

        if (this.runningDrivers.Count == 0) {
            this.Hide();
        }
    }

    // Details on quest info
    public void RefreshQuestInfo() {
        this.DisplayQuestDriverInfo(this.activeDriver);
    }

    /// <summary>
    /// Processing is triggered immediately only when no bubble is shown or there is no bubble
    /// controller. Otherwise the item waits for a dismissal or a later pass.
    /// </summary>
    public void EnqueueQuestInfo(QuestInfoData questInfo) {
        this.questInfoQueue.Add(questInfo);
        if (this.speechBubbleController == null || this.speechBubbleController.DisplayedContent == null) {
            this.ProcessQuestInfoQueue();
        }
    }

    /// <summary>
    /// Affects only entries from the given driver. Type ALL removes all of them; otherwise the type
    /// must match, and infoId -1 matches any id. For example, (driver, REWARD_PENDING, 5) removes
    /// that driver's REWARD_PENDING entries with id 5 but keeps id 6 and other types. The shown
    /// bubble is tested by the same rule and, if it matches, is dismissed and the queue processed
    /// again.
    /// </summary>
    public void RemoveQuestInfoFromQueue(BaseQuestDriver driver, QuestInfoData.Type contentType, int infoId = -1) {
        this.questInfoQueue.RemoveAll((bubble) => {
            return bubble.driver == driver && (
                contentType == QuestInfoData.Type.ALL
                || ( bubble.infoType == contentType && ( infoId == -1 || bubble.infoId == infoId ) )
            );
        });

        if (this.speechBubbleController != null
            && this.speechBubbleController.DisplayedContent != null
            && this.speechBubbleController.DisplayedContent.driver == driver
        ) {
            if ((this.speechBubbleController.DisplayedContent.infoType == contentType
                    && (infoId == -1 || this.speechBubbleController.DisplayedContent.infoId == infoId))
                || contentType == QuestInfoData.Type.ALL
            ) {
                this.DismissSpeechBubble();
                this.ProcessQuestInfoQueue();
            }
        }
    }

    protected bool HasQueuedQuestInfo() {
        return this.questInfoQueue.Count > 0;
    }

    /// <summary>
    /// Inserts at the front so this item is the next one dequeued.
    /// </summary>
    protected void RequeueQuestInfo(QuestInfoData questInfo) {
        this.questInfoQueue.Insert(0, questInfo);
    }

    /// <summary>
    /// Takes from the front and returns null when the queue is empty.
    /// </summary>
    protected QuestInfoData DequeueQuestInfo() {
        QuestInfoData questInfo = null;
        if (this.HasQueuedQuestInfo()) {
            questInfo = this.questInfoQueue[0];
            this.questInfoQueue.RemoveAt(0);
        }

        return questInfo;
    }

    /// <summary>
    /// Empty here; subclasses decide how queued info is shown. Enqueue, removal, the timer and UI
    /// changes all call it.
    /// </summary>
    protected virtual void ProcessQuestInfoQueue() {

    }

    /// <summary>
    /// Clean runs first to release the previous icon and queried assets. A null driver leaves the
    /// character name null and loads no icon.
    /// </summary>
    protected virtual void DisplayQuestDriverInfo(BaseQuestDriver driver) {
        this.Clean();
        if (this.questGiverIcon != null) {
            string characterName = null;
            if (driver != null) {
                characterName = driver.GetCharacterName();
            }
            
            this.currentCharacterName = characterName;

            if (characterName != null) {
                DisplayCharacterIcon(characterName);
            }
        }
    }

    /// <summary>
    /// Loads asynchronously, passing this HUD as the same key Clean hands to ClearQueriedAssets. A
    /// null asset leaves the icon unchanged.
    /// </summary>
    private void DisplayCharacterIcon(string characterName) {
        AssetBundleService.GetStoryCharacterAssetAsync(this,
            characterName,
            asset => {
                if (asset != null) {
                    this.questGiverIcon.sprite = asset.questIcon;
                }
            },
            false);
    }

    protected void DismissQuestInfo() {
        this.DismissDriverInfo();
        this.DismissSpeechBubble();
    }

    protected virtual void DismissDriverInfo() {
        if (this.activeDriver != null) {
            this.activeDriver.EndDisplay();
            this.activeDriver = null;
        }
    }

    /// <summary>
    /// Because all coroutines are stopped first, at most one timed pass is pending. No pass is
    /// started while the object is inactive in the hierarchy.
    /// </summary>
    protected void ResetTimedUpdate(float time) {
        this.StopAllCoroutines();
        if (gameObject.activeInHierarchy) {
            StartCoroutine(ExecuteTimedUpdate(time));
        }
    }

    IEnumerator ExecuteTimedUpdate(float time) {
        yield return new WaitForSeconds(time);
        this.ProcessQuestInfoQueue();
    }

    /// <summary>
    /// When UI or toasts now block, the shown item goes back to the front of the queue and the
    /// bubble is dismissed. It can reappear when a later change unblocks and this callback runs
    /// again.
    /// </summary>
    protected virtual void OnUIUpdate() {
        if (CanDisplaySpeechBubble()) {
            this.ProcessQuestInfoQueue();
        } else if (this.speechBubbleController != null && this.speechBubbleController.DisplayedContent != null) {
            this.RequeueQuestInfo(this.speechBubbleController.DisplayedContent);
            this.DismissSpeechBubble();
        }
    }

    /// <summary>
    /// Each flag makes its source blocking: with blockOnUI set, any entry on the UI stack blocks,
    /// and likewise for toasts. With both flags false, this always returns true.
    /// </summary>
    protected bool CanDisplaySpeechBubble() {
        return
            (!this.blockOnUI || KrakenScreenController.Instance.GetUIStackCount() <= 0)
            && (!this.blockOnToasts || KrakenScreenController.Instance.toastOverlay.GetToastQueueCount() <= 0);
    }

    /// <summary>
    /// With exceptRewardPendingType true, a shown REWARD_PENDING bubble is kept; any other content
    /// is cleared.
    /// </summary>
    protected void DismissSpeechBubble(bool exceptRewardPendingType = false) {
        if (this.speechBubbleController != null && this.speechBubbleController.DisplayedContent != null) {
            if (!exceptRewardPendingType || this.speechBubbleController.DisplayedContent.infoType != QuestInfoData.Type.REWARD_PENDING) {
                this.speechBubbleController.SetContent(null, false);
            }
        }
    }

    /// <summary>
    /// Forwards collection to the driver that posted the shown bubble, along with the bubble's
    /// reward animation driver.
    /// </summary>
    public void OnCollectButtonClick() {
        if (this.speechBubbleController != null) {
            if (this.speechBubbleController.DisplayedContent != null) {
                speechBubbleController.DisplayedContent.driver.OnCollect(gameObject, this.speechBubbleController.rewardBurstingDriver);
            } else {
                Debug.LogError("BaseQuestHudController - OnCollectButtonClick - speechBubbleController.DisplayedBubbleContent is null. Should not be");
            }
        }
    }
}
