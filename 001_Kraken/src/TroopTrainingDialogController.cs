/*
 * Runs a troop training dialog: a carousel of trainable troops, the selected troop's stats, a
 * slider for how many to train with the time and cost, and a speedup panel while a training runs.
 * OnShow registers store observers and then ReloadData rebuilds the carousel. Unlocked troops come
 * first and locked ones after them. Each page change goes through OnScrollViewPageUpdated, which
 * loads nearby items, updates tutorial triggers and refreshes stats and the slider. Store
 * notifications go through UpdateTroopTrainingViews and UpdateSliderLimits, and both end in
 * OnSliderValueChanged for the cost text and the train button. Setup must run before OnShow for
 * its scroll flag to take effect, and OnHide undoes the observers and the items.
 */
using System;
using System.Collections.Generic;
using Kraken;
using JALMELIO.Observation;
using JALMELIO;
using Kraken.AnimationExtentions;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO.UI;

/// <summary>
/// OnShow registers this as the slider's action source, and OnSliderValueChanged is the public
/// handler that re-derives the texts, the tutorial trigger and the train button.
/// </summary>
public class TroopTrainingDialogController : KrakenDialogController, ISliderMenuActionSource
{
    [Header("Carousel")]
    public ScrollViewController scrollView;

    public ObjectPool scrollViewItemPool;

    public Transform projectionCameraTarget;

    [Header("Stats")]
    public GameObject troopUnlockedContainer;

    public TextMeshProUGUI troopTitleText;

    public TextMeshProUGUI troopCountText;

    public GameObject statsContainer;

    public TextMeshProUGUI troopAttackText;

    public TextMeshProUGUI troopDefenceText;

    public TextMeshProUGUI troopGatherText;

    public TextMeshProUGUI troopSpeedText;

    public GameObject lockedContainer;

    public TextMeshProUGUI lockedMessageText;

    public GameObject troopLockedContainer;

    public TextMeshProUGUI troopDescriptionText;

    public CanvasGroup troopDescriptionPanel;

    [Header("Training")]
    public GameObject trainingContainer;

    public GameObject trainingTextContainer;

    public CustomSliderView sliderMenu;

    public TextMeshProUGUI trainingLabelText;    

    public TextMeshProUGUI trainingCountText;

    public TextMeshProUGUI trainingMaxCountText;

    public TextMeshProUGUI trainingTimeText;

    [Header("Speedup")]
    public GameObject speedupContainer;

    public ProgressBarStyleController progressBar;

    public ProgressBarTimeDriver progressDriver;

    public TextMeshProUGUI progressLabelText;

    public TextMeshProUGUI progressCountText;

    [Header("Dialog Actions")]
    public ButtonStyleController trainButton;

    public CostLayoutController trainingCostLayout;

    public ButtonStyleTimerDriver speedupButton;

    public ButtonStyleController researchButton;

    /// <summary>
    /// scrollViewItems, troops and sliderPositions are filled together in ReloadData, so the same
    /// index means the same page in all three.
    /// </summary>
    readonly List<TroopScrollViewItem> scrollViewItems = new List<TroopScrollViewItem>();

    readonly List<Troop> troops = new List<Troop>();

    /// <summary>
    /// Slider value last used on each page, so it can be restored when the user comes back to that
    /// page; -1 means nothing has been saved yet.
    /// </summary>
    readonly List<float> sliderPositions = new List<float>();

    /// <summary>
    /// Ids of trainable troops whose TRAINING_UNLOCK query returned zero or less; these load as
    /// locked items and get a disabled slider.
    /// </summary>
    readonly HashSet<int> lockedTroopIds = new HashSet<int>();

    /// <summary>
    /// Set by Setup and used once by ReloadData, which clears it after jumping to the first troop
    /// with an active training.
    /// </summary>
    bool scrollToTrainingTroop = false;

    /// <summary>
    /// -1 means no page is selected. ReloadData resets it to -1 so that its own call to
    /// OnScrollViewPageUpdated is not skipped by the same-page check.
    /// </summary>
    int selectedPage = -1;
    /// <summary>
    /// First entry of TroopStore.troopTrainings, or null when nothing is training;
    /// UpdateTroopScrollViewItem compares against it to mark the training item.
    /// </summary>
    TroopTraining troopTraining;

    DateTime troopTrainingCompletionDateTime;

    /// <summary>
    /// Keeps the previous training state, so the finish sound plays only on the change from
    /// training to idle and not on every later notification.
    /// </summary>
    bool trainingInProgress;

    protected IntTutorialTrigger _scrollViewTrigger;

    /// <summary>
    /// Built lazily and then reused, so every AddTrigger and RemoveTrigger call refers to the same
    /// object; intParameter is set to the selected troop id on each page change.
    /// </summary>
    protected IntTutorialTrigger scrollViewTrigger
    {
        get
        {
            if (this._scrollViewTrigger == null)
            {
                this._scrollViewTrigger = new IntTutorialTrigger();
                this._scrollViewTrigger.triggerType = TutorialTrigger.TriggerType.TROOP_SELECTION_ID_TRIGGER;
                this._scrollViewTrigger.intParameter = 0;
            }
            return this._scrollViewTrigger;
        }
    }

    protected IntTutorialTrigger _troopCountTrigger;

    /// <summary>
    /// Added while the slider sits at its maximum and removed otherwise (see OnSliderValueChanged);
    /// its id follows the selected troop.
    /// </summary>
    protected IntTutorialTrigger troopCountTrigger
    {
        get
        {
            if (this._troopCountTrigger == null)
            {
                this._troopCountTrigger = new IntTutorialTrigger();
                this._troopCountTrigger.triggerType = TutorialTrigger.TriggerType.TROOP_SELECTION_MAX_TRIGGER;
                this._troopCountTrigger.intParameter = 0;
            }
            return this._troopCountTrigger;
        }
    }

    protected override void Awake()
    {
        base.Awake();

        // Subscribed once in Awake rather than in OnShow, so it stays attached across repeated
        // show and hide cycles.
        this.scrollView.onPageUpdated.AddListener(OnScrollViewPageUpdated);
    }

    public override void Setup(params object[] args)
    {
        // More than one argument logs an error and leaves the flag unchanged. One argument is
        // unboxed to bool, so a non-bool value throws InvalidCastException. No arguments keep
        // whatever value was last set.
        if (args.Length > 1)
        {
            JALMELIO.Utility.Logging.LogError("{0}: 1 or less parameter expected [(bool) scrollToTrainingTroop], got {1}", JALMELIO.Utility.Logging.GetLogPrefix(this), args.Length);
            return;
        }
        else if (args.Length > 0)
        {
            scrollToTrainingTroop = (bool)args[0];
        }
    }

    public override void OnShow()
    {
        // Register for troop updates
        RegisterObservers();

        // Load data for view
        ReloadData();

        // Dismisses any toasts in the TroopTrainingComplete category while this dialog is showing.
        KrakenScreenController.Instance.toastOverlay.DismissCategory(ToastType.TroopTrainingComplete);
        this.sliderMenu.SetActionSource(this);
        base.OnShow();
    }


    /// <summary>
    /// Observers are removed first, so store callbacks cannot run against the lists that are
    /// cleared below.
    /// </summary>
    public override void OnHide()
    {
        UnregisterObservers();

        // unload view items to return them to the pool
        for (int i = 0; i < this.scrollViewItems.Count; i++)
        {
            TroopScrollViewItem item = this.scrollViewItems[i];
            item.Unload();
            item.Destroy();
        }

        // Casting to UnityEngine.Object uses Unity's overloaded equality, so a destroyed tutorial
        // controller also counts as absent.
        if ((UnityEngine.Object)TutorialController.RunningInstance != (UnityEngine.Object)null)
        {
            SingletonBehaviour<TutorialController>.Instance.RemoveTrigger((TutorialTrigger)this.scrollViewTrigger, true);
            SingletonBehaviour<TutorialController>.Instance.RemoveTrigger((TutorialTrigger)this.troopCountTrigger, true);
        }

        this.troops.Clear();
        this.scrollViewItems.Clear();
        lockedTroopIds.Clear();
        base.OnHide();
    }

    /// <summary>
    /// All three troop collections share one handler, and it is called once right away to match the
    /// current state. Resource changes and the four cap attributes only recompute the slider range.
    /// </summary>
    void RegisterObservers()
    {
        Singleton<TroopStore>.Instance.troopTrainings.Observe(UpdateTroopTrainingViews);
        Singleton<TroopStore>.Instance.cityTroops.Observe(UpdateTroopTrainingViews);
        Singleton<TroopStore>.Instance.marchTroops.Observe(UpdateTroopTrainingViews);
        UpdateTroopTrainingViews();

        Singleton<ResourceStore>.Instance.displayedResources.Observe(UpdateSliderLimits);

        Singleton<AttributeStore>.Instance.attributes.ObserveKey(AttributeKey.TROOP_CAP_ADDITION, OnTroopCapAttributeChanged);
        Singleton<AttributeStore>.Instance.attributes.ObserveKey(AttributeKey.TROOP_CAP_BONUS, OnTroopCapAttributeChanged);
        Singleton<AttributeStore>.Instance.attributes.ObserveKey(AttributeKey.TRAINING_CAP_ADDITION, OnTroopCapAttributeChanged);
        Singleton<AttributeStore>.Instance.attributes.ObserveKey(AttributeKey.TRAINING_CAP_BONUS, OnTroopCapAttributeChanged);

        UpdateSliderLimits();
    }

    /// <summary>
    /// Adapts the key-observer signature to UpdateSliderLimits; the old and new values are not
    /// used.
    /// </summary>
    void OnTroopCapAttributeChanged(object oldValue, object newValue)
    {
        UpdateSliderLimits();
    }

    /// <summary>
    /// Must remove exactly the delegates added in RegisterObservers, or later store changes would
    /// still call into a hidden dialog.
    /// </summary>
    void UnregisterObservers()
    {
        Singleton<TroopStore>.Instance.troopTrainings.RemoveObservation(UpdateTroopTrainingViews);
        Singleton<TroopStore>.Instance.cityTroops.RemoveObservation(UpdateTroopTrainingViews);
        Singleton<TroopStore>.Instance.marchTroops.RemoveObservation(UpdateTroopTrainingViews);

        Singleton<ResourceStore>.Instance.displayedResources.RemoveObservation(UpdateSliderLimits);

        Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.TROOP_CAP_ADDITION, OnTroopCapAttributeChanged);
        Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.TROOP_CAP_BONUS, OnTroopCapAttributeChanged);
        Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.TRAINING_CAP_ADDITION, OnTroopCapAttributeChanged);
        Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.TRAINING_CAP_BONUS, OnTroopCapAttributeChanged);
    }

    /// <summary>
    /// Returns null when currentPage is at or past the troop count, for example right after OnHide
    /// cleared the list.
    /// </summary>
    Troop GetSelectedTroop()
    {
        return this.scrollView.currentPage < this.troops.Count ? this.troops[this.scrollView.currentPage] : null;
    }

    /// <summary>
    /// Checks troops.Count while indexing scrollViewItems, which relies on both lists having the
    /// same length.
    /// </summary>
    TroopScrollViewItem GetSelectedScrollViewItem()
    {
        return this.scrollView.currentPage < this.troops.Count ? this.scrollViewItems[this.scrollView.currentPage] : null;
    }

    /// <summary>
    /// Rebuilds everything from the tech tree: it empties the lists, sorts and splits the troops,
    /// creates one pooled item per troop, then forces a full page update.
    /// </summary>
    void ReloadData()
    {
        // unload items
        for (int i = 0; i < this.scrollViewItems.Count; i++)
        {
            TroopScrollViewItem item = this.scrollViewItems[i];
            item.Unload();
            item.Destroy();
        }
        this.troops.Clear();
        this.scrollViewItems.Clear();
        this.sliderPositions.Clear();
        this.lockedTroopIds.Clear();

        this.selectedPage = -1;

        List<Troop> allTroops = new List<Troop>();
        allTroops.AddRange(Singleton<TechTreeStore>.Instance.techTree.troops.Values);
        // Negating CompareTo sorts in descending sortRank order; ranks 1, 3, 2 become 3, 2, 1.
        allTroops.Sort((Troop troop1, Troop troop2) => -troop1.sortRank.CompareTo(troop2.sortRank));

        // Build up list of traing troops in sortRank order and move locked traininable troops to the end
        List<Troop> lockedTroops = new List<Troop>();
        foreach (Troop troop in allTroops)
        {
            // Let's ignore the ones that are not trainable
            if (!troop.allowTraining)
            {
                continue;
            }
            // A troop counts as unlocked when the TRAINING_UNLOCK query, with base 0 for this
            // troop id, returns more than zero.
            bool isTroopUnlocked = Singleton<AttributeStore>.Instance.QuerySingleIndexed(
                AttributeType.TRAINING_UNLOCK,
                0.0f,
                AttributeContext.NONE,
                AttributeTarget.TROOPS,
                AttributeModifier.ALL,
                AttributeTarget.PER_TROOP,
                troop.id) > 0;

            if (isTroopUnlocked)
            {
                this.troops.Add(troop);
            }
            else
            {
                lockedTroops.Add(troop);
                lockedTroopIds.Add(troop.id);
            }
        }

        // Add at the end the locked troops, in ascending sortRank order
        for (int i = lockedTroops.Count - 1; i >= 0; i--)
        {
            this.troops.Add(lockedTroops[i]);
        }

        List<Transform> itemTransforms = new List<Transform>();

        // create item list
        for (var i = 0; i < this.troops.Count; i++)
        {
            TroopScrollViewItem item = GetItemForPage(i);
            this.scrollViewItems.Add(item);
            itemTransforms.Add(item.transform);
            // Each new page starts with no saved slider value.
            this.sliderPositions.Add(-1);

            // if scrollToTrainingTroop, centre UI on the first training troop in the item list
            if (this.scrollToTrainingTroop && Singleton<TroopStore>.Instance.troopTrainings.ContainsKey(item.troop.id))
            {
                this.scrollToTrainingTroop = false;
                scrollView.SetCurrentPage(i);
            }
        }

        // init scroll view
        this.scrollView.UpdatePages(itemTransforms, true);

        // update scroll view item and table states
        OnScrollViewPageUpdated(this.scrollView.currentPage, 0.0f);
    }

    /// <summary>
    /// troops[page] must already be filled. OnLoaded routes back to UpdateTroopScrollViewItem, so
    /// an item gets its training mark again each time it loads.
    /// </summary>
    TroopScrollViewItem GetItemForPage(int page)
    {
        TroopScrollViewItem item = this.scrollViewItemPool.GetObject().GetComponent<TroopScrollViewItem>();
        item.troop = this.troops[page];
        item.OnLoaded = UpdateTroopScrollViewItem;
        return item;
    }

    /// <summary>
    /// Returns early when the page has not changed. As a result, deviation only affects which items
    /// are loaded when a new page is reported.
    /// </summary>
    void OnScrollViewPageUpdated(int page, float deviation)
    {
        if (page == this.selectedPage)
        {
            return;
        }

        // just hide’em/show’em instead of recreating them
        for (int i = this.scrollViewItems.Count - 1; i >= 0; i--)
        {
            // Only items within 2.5 pages of the fractional position stay loaded. For page 3 with
            // deviation 0, items 1 to 5 load (|3-1| = 2) and item 0 unloads (|3-0| = 3).
            var isWithinRange = Mathf.Abs(page + deviation - i) < 2.5f;
            if (isWithinRange)
            {
                TroopScrollViewItem item = this.scrollViewItems[i];
                if (((item.troop != null) && lockedTroopIds.Contains(item.troop.id)) )
                {
                    // The last argument is true only for troops listed in lockedTroopIds.
                    item.Load(i, this.scrollViewItems.Count, TroopScrollViewItem.UsageType.Training, true);
                }
                else
                {
                    item.Load(i, this.scrollViewItems.Count, TroopScrollViewItem.UsageType.Training, false);
                }
            }
            else
            {
                this.scrollViewItems[i].Unload();
            }
        }

        Troop troop = (page < this.troops.Count) ? this.troops[page] : null;

        // With no troop for this page, both tutorial triggers are removed and the stat panels keep
        // their previous content.
        if (troop == null)
        {
            if ((UnityEngine.Object)TutorialController.RunningInstance != (UnityEngine.Object)null)
            {
                SingletonBehaviour<TutorialController>.Instance.RemoveTrigger((TutorialTrigger)this.scrollViewTrigger, true);
                SingletonBehaviour<TutorialController>.Instance.RemoveTrigger((TutorialTrigger)this.troopCountTrigger, true);
            }
            return;
        }

        // The selection trigger is re-added with the new troop id. The max-count trigger is
        // removed only if it pointed at another troop, then retargeted to this one.
        if ((UnityEngine.Object)TutorialController.RunningInstance != (UnityEngine.Object)null)
        {
            SingletonBehaviour<TutorialController>.Instance.RemoveTrigger((TutorialTrigger)this.scrollViewTrigger, false);
            if (this.troopCountTrigger.intParameter != troop.id)
            {
                SingletonBehaviour<TutorialController>.Instance.RemoveTrigger((TutorialTrigger)this.troopCountTrigger, false);
            }
            this.scrollViewTrigger.intParameter = troop.id;
            this.troopCountTrigger.intParameter = troop.id;
            SingletonBehaviour<TutorialController>.Instance.AddTrigger((TutorialTrigger)this.scrollViewTrigger);
        }

        // Saves the slider value of the page being left before selectedPage changes, so
        // SetupSlider can restore it when the user returns.
        var lastPage = this.selectedPage;
        if (lastPage >= 0 && lastPage < this.sliderPositions.Count)
        {
           this.sliderPositions[lastPage] = this.sliderMenu.currentValue;
        }

        this.selectedPage = page;

        // The LEVEL_UNLOCK level doubles as the lock flag: 0 means locked. Stats are read at level
        // max(level, 1), so a locked troop still shows its level 1 description.
        int unlockLevel = (int)Singleton<AttributeStore>.Instance.QuerySingleIndexed(
           AttributeType.LEVEL_UNLOCK,
           0.0f,
           AttributeContext.NONE,
           AttributeTarget.TROOPS,
           AttributeModifier.ALL,
           AttributeTarget.PER_TROOP,
           troop.id);

        bool unlocked = unlockLevel > 0;

        TroopStats stats = troop.stats[Mathf.Max(unlockLevel, 1)];
        float attack = Singleton<AttributeStore>.Instance.QuerySingleIndexed(
            AttributeType.ATTACK,
            stats.attack,
            AttributeContext.NONE,
            AttributeTarget.TROOPS,
            AttributeModifier.ALL,
            AttributeTarget.PER_TROOP,
            troop.id);
        float defence = Singleton<AttributeStore>.Instance.QuerySingleIndexed(
            AttributeType.DEFENCE,
            stats.defence,
            AttributeContext.NONE,
            AttributeTarget.TROOPS,
            AttributeModifier.ALL,
            AttributeTarget.PER_TROOP,
            troop.id);
        float load = Singleton<AttributeStore>.Instance.QuerySingleIndexed(
            AttributeType.LOAD,
            stats.load,
            AttributeContext.NONE,
            AttributeTarget.TROOPS,
            AttributeModifier.ALL,
            AttributeTarget.PER_TROOP,
            troop.id);
        // March speed is scaled by 100 before formatting; a queried 1.25 is displayed as 125.
        float marchSpeed = Singleton<AttributeStore>.Instance.QuerySingleIndexed(
            AttributeType.MARCH_SPEED,
            stats.marchSpeed,
            AttributeContext.NONE,
            AttributeTarget.TROOPS,
            AttributeModifier.ALL,
            AttributeTarget.PER_TROOP,
            troop.id) * 100;
        // This local reads the store directly; the field of the same name is only updated in
        // UpdateTroopTrainingViews.
        var trainingInProgress = Singleton<TroopStore>.Instance.troopTrainings.Count > 0;

        this.troopLockedContainer.SetActive(!unlocked);
        this.trainingTextContainer.SetActive(unlocked);

        bool hasDescription = !string.IsNullOrEmpty(stats.description);
        // The description panel fades out when the description is empty and fades in otherwise.
        this.troopDescriptionPanel.AnimateFade(hasDescription ? 1 : 0);
        if (hasDescription)
        {
            AnimationExtension.AnimateTextPop(this.troopDescriptionText, stats.description, 0.05f);
        }

        // The slider is only reset when nothing is training; during a training the training
        // controls are hidden by UpdateTroopTrainingViews.
        if (!trainingInProgress)
        {
            SetupSlider(troop);
        }

        // The train button shows only for an unlocked troop with no training running, and the
        // research button shows only for a locked troop.
        this.trainButton.gameObject.SetActive(unlocked && !trainingInProgress);
        this.researchButton.gameObject.SetActive(!unlocked);
        // Taps on the research button while it is not actionable are routed to OnResearchClicked.
        this.researchButton.Actionable = ResearchService.ResearchUnfolded(false);
        this.researchButton.SetUnactionableAction(OnResearchClicked);

        UpdateTroopCountText();

        this.statsContainer.SetActive(unlocked);

        if (unlocked)
        {
            AnimationExtension.AnimateTextPop(this.troopAttackText, KrakenUtility.FormatDouble(attack), 0.15f);
            AnimationExtension.AnimateTextPop(this.troopDefenceText, KrakenUtility.FormatDouble(defence), 0.15f);
            AnimationExtension.AnimateTextPop(this.troopGatherText, KrakenUtility.FormatDouble(load), 0.15f);
            AnimationExtension.AnimateTextPop(this.troopSpeedText, KrakenUtility.FormatDouble(marchSpeed), 0.15f);
        }
        this.lockedContainer.SetActive(!unlocked);

        if (!unlocked)
        {
            // The required research name falls back to a localized "Unknown" when no requirement
            // is found.
            Requirement requirement = Singleton<TechTreeStore>.Instance.GetTroopResearch(GetSelectedTroop().id);
            string researchName = (requirement != null) ? requirement.name : (string)new LocalizedString("Unknown");
            AnimationExtension.AnimateTextPop(this.lockedMessageText, String.Format((string)new LocalizedString("Requires Research: {0}"), researchName), 0.15f);
        }

        AnimationExtension.AnimateTextPop(this.troopTitleText, troop.name, 0.1f);
        this.trainingLabelText.text = String.Format((string)new LocalizedString("Train {0}: "), (object)troop.name);
    }

    /// <summary>
    /// Switches between the speedup panel and the training controls, then refreshes the timer,
    /// slider range, troop count and item marks in that order.
    /// </summary>
    void UpdateTroopTrainingViews()
    {
        this.troopTraining = null;
        if (Singleton<TroopStore>.Instance.troopTrainings.Count > 0)
        {
            this.trainingInProgress = true;
            TrainingTimerTracker tracker = null;
            // Only the first entry of troopTrainings is used. Its key also selects the timer
            // tracker that the speedup button shows and passes to the speedup link.
            using (Dictionary<int, TroopTraining>.Enumerator enumerator = Singleton<TroopStore>.Instance.troopTrainings.GetEnumerator())
                if (enumerator.MoveNext())
                {
                    this.troopTraining = enumerator.Current.Value;
                    this.troopTrainingCompletionDateTime = BaseUtility.TimestampToDateTime(this.troopTraining.completionDate);
                    tracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.TRAINING, enumerator.Current.Key) as TrainingTimerTracker;
                }

            Troop troop = Singleton<TechTreeStore>.Instance.techTree.troops[this.troopTraining.troopId];
            this.progressLabelText.text = (String.Format((string)new LocalizedString("Training {0}: "), troop.name));
            this.progressCountText.text = KrakenUtility.FormatDecimal((long)this.troopTraining.amount);

            this.trainingContainer.SetActive(false);
            this.trainButton.gameObject.SetActive(false);
            this.speedupContainer.SetActive(true);
            this.speedupButton.gameObject.SetActive(true);
            speedupButton.Setup(tracker, null, null, delegate()
            {
                InventoryService.TroopTrainingSpeedupLink(tracker);
            });
       }
        else
        {
            // On the change from training to idle the finish sound plays once, and the field is
            // cleared so that later idle notifications stay silent.
            if (this.trainingInProgress)
            {
                this.trainingInProgress = false;
                AudioController.Instance.PlayInterfaceTroopTrainingFinished();
            }

            this.trainingContainer.SetActive(true);
            this.trainButton.gameObject.SetActive(true);
            this.speedupContainer.SetActive(false);
            this.speedupButton.gameObject.SetActive(false);
        }

        UpdateTroopTrainingTimer();
        UpdateSliderLimits();

        UpdateTroopCountText();
        UpdateTroopScrollViewItems();
    }

    /// <summary>
    /// Drives the progress bar from the training's start and completion timestamps, or shows it
    /// empty when nothing is training.
    /// </summary>
    void UpdateTroopTrainingTimer()
    {
        if (this.troopTraining != null)
        {
            this.progressDriver.Setup(this.troopTraining.startDate, this.troopTraining.completionDate);
        }
        else
        {
            this.progressDriver.SetupEmpty();
        }
    }

    void UpdateSliderLimits()
    {
        UpdateSliderLimits(GetSelectedTroop());
    }

    /// <summary>
    /// Sets the slider range for the given troop. A locked troop gets 0..0 and is not interactable.
    /// Every path ends in OnSliderValueChanged, so the texts and the train button always follow the
    /// new range.
    /// </summary>
    void UpdateSliderLimits(Troop selectedTroop)
    {
        sliderMenu.minValue = 0;
        if (selectedTroop != null)
        {

            var troopLocked = lockedTroopIds.Contains(selectedTroop.id);
            if (troopLocked)
            {
                sliderMenu.sliderInteractable = false;
                sliderMenu.maxValue = 0;
                sliderMenu.currentValue = 0;

            }
            else
            {
                ulong troopCap = (ulong)Singleton<AttributeStore>.Instance.Query(
                    AttributeType.TROOP_CAP,
                    0.0f,
                    AttributeContext.NONE,
                    AttributeTarget.GENERAL,
                    AttributeModifier.ALL);

                ulong trainingCap = (ulong)Singleton<AttributeStore>.Instance.Query(
                    AttributeType.TRAINING_CAP,
                    0.0f,
                    AttributeContext.NONE,
                    AttributeTarget.GENERAL,
                    AttributeModifier.ALL);

                ulong curTroopCount = Singleton<TroopStore>.Instance.GetTroopCount();
                // Room left under the troop cap, clamped to 0 before subtracting, since ulong
                // subtraction would otherwise wrap around. With a cap of 1000, 950 troops owned
                // and a training cap of 200, the maximum is min(50, 200) = 50.
                ulong maxTroopsTrainable = troopCap > curTroopCount ? troopCap - curTroopCount : 0;
                ulong maxAffordableTroops = System.Math.Min(maxTroopsTrainable, trainingCap);
                if (maxAffordableTroops > 0)
                {
                    sliderMenu.maxValue = (float)maxAffordableTroops;
                    sliderMenu.sliderInteractable = true;
                }
                else
                {
                    // With no room left the slider is disabled and pinned at 1 of 1;
                    // UpdateSliderText still shows 0/0 for this state.
                    sliderMenu.sliderInteractable = false;
                    sliderMenu.maxValue = 1;
                    sliderMenu.currentValue = 1;
                }
            }
        }
        OnSliderValueChanged(sliderMenu.currentValue);
    }

    /// <summary>
    /// Shows count, maximum, time and cost for the current slider value. It does nothing when no
    /// troop is selected.
    /// </summary>
    void UpdateSliderText()
    {
        var troopToUpdate = GetSelectedTroop();
        if (troopToUpdate == null)
        {
            return;
        }

        ColorAssetContainer colorAsset = SingletonBehaviour<AssetContainerController>.Instance.colorAsset;

        if (sliderMenu.sliderInteractable)
        {
            this.trainingCountText.text = KrakenUtility.FormatDouble(sliderMenu.currentValue);
            this.trainingMaxCountText.text = String.Format((string)new LocalizedString("/{0}"), KrakenUtility.FormatDouble(sliderMenu.maxValue));
        }
        else
        {
            this.trainingCountText.text = "0";
            this.trainingMaxCountText.text = (String)new LocalizedString("/0");
        }

        AttributeTarget target = Singleton<AttributeStore>.Instance.GetAttributeTarget(troopToUpdate);
        ulong troopCap = (ulong)Singleton<AttributeStore>.Instance.Query(
            AttributeType.TROOP_CAP,
            0.0f,
            AttributeContext.NONE,
            AttributeTarget.GENERAL,
            AttributeModifier.ALL);

        // The training time is only recomputed while the troop count is below the cap; otherwise
        // the previous text stays.
        if (Singleton<TroopStore>.Instance.GetTroopCount() < troopCap)
        {
            // The base time is the per-troop training time multiplied by the slider count, passed
            // through the TRAINING_TIMER modifiers for this troop and truncated to whole seconds.
            int trainingTimerTotalSeconds = (int)Singleton<AttributeStore>.Instance.QuerySingleIndexed(
                AttributeType.TRAINING_TIMER,
                troopToUpdate.trainingTime * sliderMenu.currentValue,
                AttributeContext.NONE,
                target,
                AttributeModifier.ALL,
                AttributeTarget.PER_TROOP,
                troopToUpdate.id);
            this.trainingTimeText.text = KrakenUtility.FormatAbbreviatedTimeSpan(System.TimeSpan.FromSeconds(trainingTimerTotalSeconds));
        }

        // Each cost is the per-troop amount multiplied by the slider count, passed through
        // TRAINING_COST modifiers and truncated to int.
        int trainingFoodCost = (int)Singleton<AttributeStore>.Instance.QuerySingleIndexed(
            AttributeType.TRAINING_COST,
            troopToUpdate.res1 * sliderMenu.currentValue,
            AttributeContext.NONE,
            target,
            AttributeModifier.ALL,
            AttributeTarget.PER_TROOP,
            troopToUpdate.id);
        int trainingWoodCost = (int)Singleton<AttributeStore>.Instance.QuerySingleIndexed(
            AttributeType.TRAINING_COST,
            troopToUpdate.res2 * sliderMenu.currentValue,
            AttributeContext.NONE,
            target,
            AttributeModifier.ALL,
            AttributeTarget.PER_TROOP,
            troopToUpdate.id);

        // Entries 1 and 2 of displayedResources are compared with the food and wood costs; a cost
        // larger than the amount held is shown in the warning color.
        long foodInBank = (long)Singleton<ResourceStore>.Instance.displayedResources[1].amount;
        long woodInBank = (long)Singleton<ResourceStore>.Instance.displayedResources[2].amount;
        
        UnityEngine.Color foodColor = foodInBank >= trainingFoodCost ? Color.white : colorAsset.textWarning;
        UnityEngine.Color woodColor = woodInBank >= trainingWoodCost ? Color.white : colorAsset.textWarning;
        
        this.trainingCostLayout.Setup(trainingFoodCost, trainingWoodCost, foodColor, woodColor);
    }

    /// <summary>
    /// Shows the owned count of the selected troop type, abbreviated with the kilo suffix; it does
    /// nothing when no troop is selected.
    /// </summary>
    void UpdateTroopCountText()
    {
       Troop curTroop = GetSelectedTroop();
        if (curTroop != null)
        {
            ulong curTroopCount = Singleton<TroopStore>.Instance.GetTroopCountForType(curTroop.id);
            this.troopCountText.text = String.Format(KrakenUtility.FormatDecimal(curTroopCount, KrakenUtility.NameOfNumber.k_KILO));
        }
    }

    /// <summary>
    /// Applies the range first, then stops any running slider tween before starting a new one, so
    /// an older tween cannot overwrite the new value.
    /// </summary>
    void SetupSlider(Troop selectedTroop)
    {
        if (selectedTroop != null)
        {
            UpdateSliderLimits(selectedTroop);

            sliderMenu.slider.DOKill();
            if (sliderMenu.sliderInteractable)
            {
                float sliderPosition;
                // An active PREVENT_AUTO_FILL tutorial hook forces the slider to 0. Otherwise a
                // saved position for this page wins over auto-fill.
                if ((UnityEngine.Object)TutorialController.RunningInstance != (UnityEngine.Object)null && SingletonBehaviour<TutorialController>.Instance.ActiveHookCount(TutorialHook.HookType.PREVENT_AUTO_FILL) > 0)
                {
                    sliderPosition = 0f;
                }
                else if (this.selectedPage >= 0 && this.sliderPositions[this.selectedPage] >= 0.0f)
                {
                    sliderPosition = this.sliderPositions[this.selectedPage];
                }
                else
                {
                    // Auto-fill uses resources held divided by the per-troop cost, passed through
                    // TRAINING_COST modifiers. Wood is used only when the food cost is 0. For
                    // example, 5000 food at 40 each gives a base of 125, and the result is never
                    // below 1.
                    AttributeTarget target = Singleton<AttributeStore>.Instance.GetAttributeTarget(selectedTroop);
                    int maxTrainingCountForFood = 0;
                    int maxTrainingCountForWood = 0;
                    if (selectedTroop.res1 > 0)
                    {
                        maxTrainingCountForFood = (int)Singleton<AttributeStore>.Instance.QuerySingleIndexed(
                            AttributeType.TRAINING_COST,
                            (int)(Singleton<ResourceStore>.Instance.displayedResources[1].amount / selectedTroop.res1),
                            AttributeContext.NONE,
                            target,
                            AttributeModifier.ALL,
                            AttributeTarget.PER_TROOP,
                            selectedTroop.id);
                    }
                    else if (selectedTroop.res2 > 0)
                    {
                        maxTrainingCountForWood = (int)Singleton<AttributeStore>.Instance.QuerySingleIndexed(
                            AttributeType.TRAINING_COST,
                            (int)(Singleton<ResourceStore>.Instance.displayedResources[2].amount / selectedTroop.res2),
                            AttributeContext.NONE,
                            target,
                            AttributeModifier.ALL,
                            AttributeTarget.PER_TROOP,
                            selectedTroop.id);
                    }

                    sliderPosition = Mathf.Max(maxTrainingCountForFood, maxTrainingCountForWood, 1);
                }
                float sliderChangeInSeconds = 0.2f;
                // The slider moves to the chosen value over 0.2 seconds instead of jumping.
                sliderMenu.slider.DOValue(sliderPosition, sliderChangeInSeconds);
            }
            else
            {
                // A non-interactable slider is set straight to 1, with no tween.
                sliderMenu.currentValue = 1;
            }
        }
        else
        {
            // Without a troop, only the range is reset, to 0..1.
            sliderMenu.minValue = 0;
            sliderMenu.maxValue = 1;
        }

        OnSliderValueChanged(sliderMenu.currentValue);
    }

    void UpdateTroopScrollViewItems()
    {
        for (int i = 0; i < this.scrollViewItems.Count; i++)
        {
            TroopScrollViewItem item = this.scrollViewItems[i];
            this.UpdateTroopScrollViewItem(item);
        }
    }

    /// <summary>
    /// Items whose troopController is not set are skipped. IsTraining is true only for the item
    /// whose troop matches the current training.
    /// </summary>
    void UpdateTroopScrollViewItem(TroopScrollViewItem item)
    {
        if (item.troopController == null)
        {
            return;
        }
        var isTraining = this.troopTraining != null && this.troopTraining.troopId == item.troop.id;
        item.IsTraining = isTraining;
    }

    /// <summary>
    /// The selected item is captured before the request starts. The count is the slider value
    /// rounded down, so 12.7 trains 12.
    /// </summary>
    public void OnTrainClicked()
    {
        TroopScrollViewItem item = this.GetSelectedScrollViewItem();
        TroopService.TrainTroops(this.gameObject, this.GetSelectedTroop(), Mathf.FloorToInt(this.sliderMenu.currentValue), (ObserverCallback)(() =>
        {
            // The callback may run after the item was unloaded or the dialog was closed, so the
            // effect and sound play only if the item still exists and is active.
            if (!((UnityEngine.Object)item != (UnityEngine.Object)null) || !((UnityEngine.Behaviour)item).isActiveAndEnabled)
            {
                return;
            }
            item.PlayFlareFx();
            AudioController.Instance.PlayInterfaceTroopTrainingStarted();
        }), null);
    }

    /// <summary>
    /// Shown when the train button is tapped while not actionable; the speaker icon is loaded
    /// asynchronously and passed back through OnIconUpdate.
    /// </summary>
    static void OnTrainUnactionable()
    {
        KrakenScreenController.Instance.ShowAlertModalAsync((string)new LocalizedString("Err, Whatsit?"),
           (string)new LocalizedString("You can't train 0 troops! Use that darn slider to pick how many you want. We need em fast!"),
            delegate (object caller, Action<Sprite> OnIconUpdate)
            {
                AssetStore.Instance.GetConversationSpriteAsync(caller, "Cedric_Tutorial_Large", OnIconUpdate);
            });
    }

    /// <summary>
    /// Called for slider changes and at the end of every range or setup update.
    /// </summary>
    public void OnSliderValueChanged(float value) {
        this.UpdateSliderText();

        if ((UnityEngine.Object)TutorialController.RunningInstance != (UnityEngine.Object)null)
        {
            // The max-count tutorial trigger stays active only while an interactable slider sits
            // exactly at its maximum.
            if (sliderMenu.sliderInteractable && sliderMenu.currentValue == sliderMenu.maxValue)
                SingletonBehaviour<TutorialController>.Instance.AddTrigger((TutorialTrigger)this.troopCountTrigger);
            else
                SingletonBehaviour<TutorialController>.Instance.RemoveTrigger((TutorialTrigger)this.troopCountTrigger, true);
        }

        // Training needs an interactable slider and a value above 0; a tap in any other state
        // shows the alert from OnTrainUnactionable.
        trainButton.Actionable = sliderMenu.sliderInteractable && sliderMenu.currentValue > 0;
        trainButton.SetUnactionableAction(OnTrainUnactionable);
    }


    public void OnResearchClicked()
    {
        // Opens the research link for the requirement that unlocks the selected troop.
        ResearchService.ResearchLink(Singleton<TechTreeStore>.Instance.GetTroopResearch(GetSelectedTroop().id));
    }
}
