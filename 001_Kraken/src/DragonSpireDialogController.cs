/*
 * Drives a dialog that browses the player's dragons in a 3D carousel and shows, for the selected
 * one, a header with level, XP and tier, plus three tabbed panels for abilities and rank shards,
 * relics and evolving, and feeding. Setup stores the launch arguments, then OnShow registers store
 * observers that call back into ReloadDragons, the timer and item reloaders. ReloadDragons
 * rebuilds the filtered, sorted hero list, reuses or rebuilds the pooled carousel items and forces
 * OnDragonPageUpdated, which refreshes every panel for that page. visiblePageIndex,
 * _initialUserHero and forcePageUpdate are the shared state that decides which hero every other
 * method acts on.
 */
using Kraken;
using Kraken.AnimationExtentions;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DragonSpireDialogController : KrakenDialogController
{
    /// <summary>
    /// Chooses which tab toggle OnShow turns on; it arrives as the optional third Setup argument.
    /// </summary>
    public enum Tab
    {
        ABILITIES,
        RELICS,
        FEEDING
    }

    /// <summary>
    /// Records, per hero type, what ReloadDragons saw change so PlayDragonEvolveOrTierEffects can
    /// pick the matching sound.
    /// </summary>
    public enum HeroUpdateType
    {
        TIERED_UP,
        RANKED_UP
    }

    /// <summary>
    /// Sentinel for visiblePageIndex and the min/max actionable page indexes; being negative, it
    /// fails the &gt;= 0 range checks in CurrentUserHero and CurrentDragonItem.
    /// </summary>
    private const int NO_ACTIONABLE_PAGE = -1;

    [Header("Top")]
    public TextMeshProUGUI dragonNameText;
    public TextMeshProUGUI levelText;
    public TextMeshProUGUI experienceText;
    public TextMeshProUGUI experienceNeededText;

    public ProgressBarStyleController experienceProgressBar;

    public Image tierIcon;

    public Button defenderButton;
    public GameObject defenderAssignedLabel;

    [Header("Carousel")]
    public CanvasGroup dialogLockGroup;
    public CanvasGroup scrollRectLockGroup;

    [Space]
    public ScrollViewController carousel;
    public ObjectPool dragonItemPool;

    public Button previousButton;
    public GameObject previousButtonBadge;

    public Button nextButton;
    public GameObject nextButtonBadge;

    public Button hatchButton;
    public TextMeshProUGUI hatchText;

    [Space]
    public Transform portalCameraTransform;
    public AnimationCurve cameraMoventCurve;

    public ParticleSystem evolveParticleEffect;
    public ParticleSystem feedParticleEffect;

    [Header("Tabs")]
    public Toggle statsToggle;
    public Toggle relicToggle;
    public Toggle feedingToggle;

    [Header("Content Headers")]
    public CanvasGroup contentPanel;

    [Header("Stats Panel")]
    public GameObject statsPanel;
    public GameObject statsPanelBadge;

    public Image shardIcon;

    public TextMeshProUGUI rankText;
    public TextMeshProUGUI rankProgressText;
    public ProgressBarStyleController rankProgressBar;

    public ButtonStyleController rankButton;
    public GameObject rankBadge;

    public ProgressBarTimerDriver rankUpTimerDriver;
    public ButtonStyleTimerDriver rankSpeedupButton;

    public ObjectPool abilityItemPool;
    public LayoutGroup abilityLayout;

    public TextMeshProUGUI dragonType;
    public TextMeshProUGUI attackBonus;
    public TextMeshProUGUI maxTierText;

    [Header("Relic Panel")]
    public GameObject relicPanel;
    public ObjectPool relicItemPool;
    public LayoutGroup relicLayout;
    public GameObject relicPanelBadge;
    
    public ButtonStyleController evolveButton;
    public ProgressBarTimerDriver evolveProgressBar;
    public ButtonStyleTimerDriver evolveSpeedupButton;

    [Header("Feeding Panel")]
    public GameObject feedingPanel;
    public GameObject feedingPanelBadge;

    public ButtonStyleController feedButton;
    public ObjectPool foodItemPool;
    public LayoutGroup foodList;
    public TextMeshProUGUI totalFoodXpText;
    public TextMeshProUGUI noMoreFoodText;

    [Header("Tray")]
    public DialogTrayStateController trayController;
    public DragonActionContextTray contextTray;

    [Header("3D Dragons")]
    public Color ambientLight = new Color(0.992f, 0.839f, 0.196f, 1f);

    /// <summary>
    /// Sentinel for justHatchedHeroType meaning no hero was just hatched; ReloadDragons restores it
    /// after every reload.
    /// </summary>
    private const int NO_HERO_TYPE_HATCHED = -1;

    /// <summary>
    /// True while this dialog has paused the conversation overlay; every pause and resume checks it
    /// so they stay paired, and OnHide resumes if it is still set.
    /// </summary>
    private bool blockingConversations = false;

    /// <summary>
    /// Set only for the span of ForceDragonPageUpdate, so OnDragonPageUpdated refreshes even when
    /// the page has not changed.
    /// </summary>
    private bool forcePageUpdate = false;
    private int visiblePageIndex = NO_ACTIONABLE_PAGE;

    /// <summary>
    /// Running total of XP from the selected food; OnFoodValueChanged adjusts it by deltas,
    /// RefreshHeroXpBonus recomputes it from the items and ClearFoodItems zeroes it.
    /// </summary>
    private int totalFoodXp = 0;

    private Tab tabToOpenOnShow = Tab.ABILITIES;

    /// <summary>
    /// Hero passed to Setup; it outranks the page index until the first ReloadDragons reads it as
    /// the old selection and clears it, so the carousel can open on that hero's page.
    /// </summary>
    private UserHero _initialUserHero = null;

    /// <summary>
    /// Resolves the acting hero: the Setup hero if still set, otherwise the hero at
    /// visiblePageIndex, or null when the index is out of range or still the -1 sentinel.
    /// </summary>
    private UserHero CurrentUserHero
    {
        get
        {
            if (_initialUserHero != null)
            {
                return _initialUserHero;
            }
            if (visiblePageIndex >= 0 && visiblePageIndex < userHeroes.Count)
            {
                return userHeroes[visiblePageIndex];
            }
            return null;
        }
    }


    private HeroTier CurrentHeroTier
    {
        get
        {
            UserHero userHero = CurrentUserHero;
            return (userHero == null ? null : userHero.HeroTier);
        }
    }

    private HeroRank CurrentHeroRank
    {
        get
        {
            UserHero userHero = CurrentUserHero;
            return (userHero == null ? null : userHero.HeroRank);
        }
    }

    private DragonSpireDialogDragonItemController CurrentDragonItem
    {
        get
        {
            if (visiblePageIndex >= 0 && visiblePageIndex < dragonItems.Count)
            {
                return dragonItems[visiblePageIndex];
            }
            return null;
        }
    }

    private List<DragonSpireDialogDragonItemController> dragonItems = new List<DragonSpireDialogDragonItemController>();
    private List<DragonSpireDialogRelicItemController> relicItems = new List<DragonSpireDialogRelicItemController>();
    private List<DragonSpireDialogAbilityItemController> abilityItems = new List<DragonSpireDialogAbilityItemController>();
    private List<DragonSpireDialogFoodItemController> foodItems = new List<DragonSpireDialogFoodItemController>();
    /// <summary>
    /// Food unit to chosen count, sent as-is to HeroService.FeedHero; emptied after a successful
    /// feed and whenever the food list is rebuilt.
    /// </summary>
    private Dictionary<DragonFoodCounterUnit, int> dragonFoodAmount = new Dictionary<DragonFoodCounterUnit, int>();

    private List<UserHero> userHeroes = new List<UserHero>();
    /// <summary>
    /// Filled by ReloadDragons when a hero's rank or tier rose since the previous reload and
    /// cleared at the end of that same reload, so only the selected hero's change ever plays an
    /// effect.
    /// </summary>
    private Dictionary<int, HeroUpdateType> pendingHeroTierOrRankUpdates = new Dictionary<int, HeroUpdateType>();

    private int justHatchedHeroType = NO_HERO_TYPE_HATCHED;

    /// <summary>
    /// One-shot flag: only the first ReloadDragons after Setup may jump to the first actionable
    /// page, and that reload sets it false.
    /// </summary>
    private bool jumpToActionablePage = true;
    /// <summary>
    /// Lowest and highest carousel indexes whose hero reports IsActionable, or -1 when none; these
    /// drive the jump on open and the previous/next badges.
    /// </summary>
    private int minActionablePageIndex = NO_ACTIONABLE_PAGE;
    private int maxActionablePageIndex = NO_ACTIONABLE_PAGE;

    private float heroXpBonus = 100/100f;

    /// <summary>
    /// Reads the selected hero from args[0], the optional jump flag from args[1] (default true) and
    /// the optional tab from args[2] (default ABILITIES). A wrong count is only logged. It has to
    /// run before OnShow, which reads the tab and lets ReloadDragons use the stored hero.
    /// </summary>
    public override void Setup(params object[] args)
    {
        int requiredParamCount = 1;
        int optionalParamCount = 3;

        if (args.Length < requiredParamCount || args.Length > optionalParamCount)
        {
            Logging.LogError("{0}: {1} or {2} parameters expected [(UserHero) selectedUserHero, (bool) jumpToDragonEggPage = true, (Tab) tabToOpen = Tab.ABILITIES], got {3}",
                Logging.GetLogPrefix(this), requiredParamCount, optionalParamCount, args.Length);
        }

        _initialUserHero = (UserHero)args[0];
        jumpToActionablePage = args.Length > 1 ? (bool)args[1] : true;
        tabToOpenOnShow = args.Length > 2 ? (Tab)args[2] : Tab.ABILITIES;
    }

    public override void OnShow()
    {
        // Each observer registered here is removed again in OnHide with the same callback, so the
        // pairs must be edited together.
        HeroStore.Instance.userHeroes.Observe(ReloadDragons);
        HeroStore.Instance.heroTierTimers.Observe(OnDragonTimerUpdate);
        HeroStore.Instance.heroRankTimers.Observe(OnDragonTimerUpdate);
        HeroStore.Instance.heroRankTimers.Observe(UpdateRankShards);
        ItemStore.Instance.userItems.Observe(ReloadRelicItems);
        ItemStore.Instance.userItems.Observe(ReloadDragonFood);

        AttributeStore.Instance.attributes.ObserveKey(AttributeKey.HERO_EXPERIENCE_BONUS, OnHeroXpBonusUpdated);

        // Hero rank and tier toasts stay off while the dialog is open, because the dialog plays
        // its own effects; OnHide turns them back on.
        KrakenScreenController.Instance.toastOverlay.DisableCategory(ToastType.HeroRankedUp);
        KrakenScreenController.Instance.toastOverlay.DisableCategory(ToastType.HeroTieredUp);

        // Kills any fade still running on the panel from an earlier page change before forcing it
        // fully visible.
        contentPanel.DOKill();
        contentPanel.alpha = 1.0f;
        contentPanel.blocksRaycasts = true;

        // The toggle must be set before ReloadDragons, because the forced page update ends in
        // OnTabClicked, which reads these toggles to pick the panel to show and fill.
        switch (tabToOpenOnShow)
        {
            case Tab.ABILITIES:
                statsToggle.isOn = true;
                break;
            case Tab.RELICS:
                relicToggle.isOn = true;
                break;
            case Tab.FEEDING:
                feedingToggle.isOn = true;
                break;
            default:
                statsToggle.isOn = true;
                break;
        }

        RefreshHeroXpBonus();

        ReloadDragons();

        base.OnShow();
    }

    /// <summary>
    /// Undoes OnShow: it removes the observers and turns the toasts back on. StopAllCoroutines can
    /// cancel the hatch celebration wait, so a still-paused conversation is resumed here instead.
    /// It then returns all pooled items and releases the assets queried for this dialog.
    /// </summary>
    public override void OnHide()
    {
        HeroStore.Instance.userHeroes.RemoveObservation(ReloadDragons);
        HeroStore.Instance.heroTierTimers.RemoveObservation(OnDragonTimerUpdate);
        HeroStore.Instance.heroRankTimers.RemoveObservation(OnDragonTimerUpdate);
        HeroStore.Instance.heroRankTimers.RemoveObservation(UpdateRankShards);
        ItemStore.Instance.userItems.RemoveObservation(ReloadRelicItems);
        ItemStore.Instance.userItems.RemoveObservation(ReloadDragonFood);

        AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeKey.HERO_EXPERIENCE_BONUS, OnHeroXpBonusUpdated);

        KrakenScreenController.Instance.toastOverlay.EnableCategory(ToastType.HeroRankedUp);
        KrakenScreenController.Instance.toastOverlay.EnableCategory(ToastType.HeroTieredUp);
        StopAllCoroutines();

        if (blockingConversations)
        {
            KrakenScreenController.Instance.conversationOverlayController.ResumeConversation();
            blockingConversations = false;
        }

        trayController.Clean();
        contextTray.Clean();
        CleanRelicItems();
        CleanDragonItems();
        ClearFoodItems();

        assetStore.ClearQueriedAssets(this);

        base.OnHide();
    }

    private void OnHeroXpBonusUpdated(object oldVal, object newVal)
    {
        RefreshHeroXpBonus();
    }

    /// <summary>
    /// Rebuilds totalFoodXp from scratch: each food item gets the current tier's biome as an
    /// attribute target and reports its selected XP, which is summed. With no current tier the
    /// total stays 0, and UpdateTotalFoodXpUI then disables the feed button.
    /// </summary>
    private void RefreshHeroXpBonus()
    {
        totalFoodXp = 0;
        if (CurrentHeroTier != null)
        {
            IndexedAttributeTarget[] indexedAttributeTargets = new IndexedAttributeTarget[]
            {
                new IndexedAttributeTarget(){target = AttributeTarget.PER_HERO_BIOME, index = CurrentHeroTier.biome}
            };
            foreach (DragonSpireDialogFoodItemController food in foodItems)
            {
                food.OnHeroXpBonusUpdated(indexedAttributeTargets);
                totalFoodXp += food.SelectedFoodXp;
            }
        }
        UpdateTotalFoodXpUI();
    }

    #region BUTTON CALLBACKS
    /// <summary>
    /// The eating animation starts at once, but only when the item at visiblePageIndex shows the
    /// same hero type. While the Setup hero is still set, that item may hold a different hero. The
    /// server callback clears the selection and ends the animation.
    /// </summary>
    public void OnFeedButtonClicked()
    {
        UserHero currentUserHero = CurrentUserHero;
        if (currentUserHero == null)
        {
            return;
        }

        DragonSpireDialogDragonItemController dragonItem = dragonItems[visiblePageIndex];
        if (dragonItem.UserHeroTypeId == currentUserHero.heroType)
        {
            dragonItem.Eat(true);
        }

        HeroService.FeedHero(gameObject, currentUserHero.heroType, dragonFoodAmount, () =>
        {
            dragonFoodAmount.Clear();

            dragonItem.Eat(false);
        });
    }

    /// <summary>
    /// Tab badges refresh on every call. Panels switch and reload only when active is true, so a
    /// call with false, as OnDragonPageUpdated makes for an unhatched dragon, leaves the panel
    /// contents alone. Each branch also installs the alert shown when that panel's disabled button
    /// is pressed.
    /// </summary>
    public void OnTabClicked(bool active)
    {
        UpdateTabBadging();

        if (active)
        {
            statsPanel.SetActive(statsToggle.isOn);
            relicPanel.SetActive(relicToggle.isOn);
            feedingPanel.SetActive(feedingToggle.isOn);

            if (statsToggle.isOn)
            {
                ReloadAbilityItems();
            }
            else if (relicToggle.isOn)
            {
                evolveButton.SetUnactionableAction(() =>
                {
                    // Reasons are checked in order: missing relics first, then another rank or
                    // evolve timer, falling back to the generic message.
                    string message = (string)new LocalizedString("Cannot evolve dragon right now. Please try again later.");

                    if (!CurrentUserHero.CanTierUp())
                    {
                        message = (string)new LocalizedString("Equip all relics to evolve.");
                    }
                    else if (HeroStore.Instance.IsProgressTimerRunning())
                    {
                        message = (string)new LocalizedString("Another dragon is currently ranking/evolving. You can only rank/evolve one dragon at a time.");
                    }

                    KrakenScreenController.Instance.ShowAlertModal(
                        (string)new LocalizedString("Cannot Evolve"), message);
                });
                ReloadRelicItems();
            }
            else if (feedingToggle.isOn)
            {
                feedButton.SetUnactionableAction(() =>
                {
                    KrakenScreenController.Instance.ShowAlertModal(
                        (string)new LocalizedString("Cannot Feed Dragon"), (string)new LocalizedString("No food amount selected to feed the dragon."));
                });
                ReloadDragonFood();
            }
        }
    }

    /// <summary>
    /// Opens the context tray in its highlight state and, once the transition ends, fills it with
    /// the tier-up confirmation. The evolve button stays disabled until OnTrayCancelled
    /// re-evaluates it.
    /// </summary>
    public void OnTierUpClicked()
    {
        trayController.BeginTransition(DialogTrayStateController.State.HIGHLIGHT, () =>
        {
            KrakenScreenController.Instance.toastOverlay.DismissCategory(ToastType.HeroTieredUp);
            contextTray.SetupTierUp(CurrentUserHero);
            evolveButton.Actionable = false;
        });
    }

    /// <summary>
    /// Requests the next tier, for example tier 2 asks for 3. Success disables evolve because a
    /// tier timer now runs, and refreshes the badges.
    /// </summary>
    public void OnTierUpConfirmed()
    {
        UserHero currentUserHero = CurrentUserHero;
        HeroService.HeroTierStart(gameObject, currentUserHero.heroType, currentUserHero.heroTier + 1, () =>
        {
            evolveButton.Actionable = false;
            UpdateTabBadging();
        });
    }

    public void OnRankUpClicked()
    {
        trayController.BeginTransition(DialogTrayStateController.State.HIGHLIGHT, () =>
        {
            KrakenScreenController.Instance.toastOverlay.DismissCategory(ToastType.HeroRankedUp);
            contextTray.SetupRankUp(CurrentUserHero);
        });
    }

    public void OnRankUpConfirmed()
    {
        UserHero currentUserHero = CurrentUserHero;
        // Requests the next rank; the resulting timer reaches the UI through the heroRankTimers
        // observers instead of a callback.
        HeroService.HeroRankStart(gameObject, currentUserHero.heroType, currentUserHero.heroRank + 1);
    }

    /// <summary>
    /// Evolve is possible only when the hero can tier up and no progress timer runs for any dragon,
    /// since only one dragon may rank or evolve at a time. Nothing changes when there is no current
    /// hero.
    /// </summary>
    public void UpdateEvolveButtonActionableState()
    {
        UserHero currentUserHero = CurrentUserHero;
        if (currentUserHero != null)
        {
            bool actionable = currentUserHero.CanTierUp() && !HeroStore.Instance.IsProgressTimerRunning();
            evolveButton.Actionable = actionable;
        }
    }

    public void OnTrayCancelled()
    {
        // Cleans the tray after the hide transition, then re-enables evolve if it is allowed,
        // since OnTierUpClicked disabled it.
        trayController.BeginTransition(DialogTrayStateController.State.HIDDEN, contextTray.Clean);
        UpdateEvolveButtonActionableState();
    }

    public void OnDragonListButtonClicked()
    {
        KrakenScreenController.Instance.ShowDialog<DragonListDialogController>();
    }

    /// <summary>
    /// Blocks input on the dialog and the carousel scroll view during a hatch request;
    /// ReleaseCarousel restores all three flags.
    /// </summary>
    public void LockCarousel()
    {
        dialogLockGroup.interactable = false;
        scrollRectLockGroup.interactable = false;
        scrollRectLockGroup.blocksRaycasts = false;
    }

    public void ReleaseCarousel()
    {
        dialogLockGroup.interactable = true;
        scrollRectLockGroup.interactable = true;
        scrollRectLockGroup.blocksRaycasts = true;
    }

    /// <summary>
    /// Shows rank-shard progress for the current hero and is also a heroRankTimers observer.
    /// Without a rank timer the step runs from rankShardsStart to RankShardsEnd. During a rank-up
    /// the step runs from RankShardsEnd to the shards required for heroRank + 2, the rank after the
    /// one in progress. A null maximum means the top rank and shows MAX.
    /// </summary>
    public void UpdateRankShards()
    {
        UserHero currentUserHero = CurrentUserHero;
        int progressNum = 0;
        int? progressMax = null;
        bool rankInProgress = HeroStore.Instance.heroRankTimers.ContainsKey(currentUserHero.heroType);
        if (!rankInProgress)
        {
            progressNum = currentUserHero.rankShardsStart;
            progressMax = currentUserHero.RankShardsEnd;
        }
        else
        {
            progressNum = currentUserHero.RankShardsEnd != null ? (int)currentUserHero.RankShardsEnd : 0;
            progressMax = HeroRank.GetShardsRequiredForRank(CurrentUserHero.heroType, currentUserHero.heroRank + 2);
        }

        if (progressMax != null)
        {
            // The bar shows shards gained within the current step over the step's size. For
            // example, start 20, end 40 and 30 owned shards show "10/20", which leaves 10 more to
            // rank up. The gain is clamped at 0.
            int shardsEarned = Mathf.Max(0, currentUserHero.shards - progressNum);
            int? shardsInStep = progressMax - progressNum;
            int shardsNumerator = shardsEarned;

            // Hatched dragons get the numeric bar and the hatch prompt fades out; unhatched ones
            // get a prompt in place of the bar.
            if (currentUserHero.active)
            {
                rankProgressText.text = string.Format((string)new LocalizedString("{0}/{1}"), shardsEarned, shardsInStep);
                rankProgressBar.Setup(shardsInStep.Value);
                rankProgressBar.SetProgress(shardsEarned);

                hatchText.DOComplete();
                hatchText.DOFade(0, 0.15f);
            }
            else
            {
                hatchText.DOComplete();
                hatchText.alpha = 1;
                string hatchTextString = (string)new LocalizedString("TAP TO SUMMON!");
                // The prompt stays at "TAP TO SUMMON!" when CanHatch is true. Otherwise it reads
                // LOCKED when not unlocked, plural when more than one shard is missing, and
                // singular in all other cases. For example a 20-shard step with 19 earned leaves 1
                // and uses the singular text.
                if (!currentUserHero.active && !currentUserHero.CanHatch())
                {
                    int? shardsRemainingToHatch = shardsInStep - shardsNumerator;
                    if (!currentUserHero.unlocked)
                    {
                        hatchTextString = (string)new LocalizedString("LOCKED!");
                    }
                    else if (shardsRemainingToHatch != null && shardsRemainingToHatch > 1)
                    {
                        hatchTextString = string.Format((string)new LocalizedString("{0} MORE SHARDS TO HATCH!"), shardsRemainingToHatch);
                    }
                    else
                    {
                        hatchTextString = string.Format((string)new LocalizedString("{0} MORE SHARD TO HATCH!"), shardsRemainingToHatch);
                    }
                }

                hatchText.AnimateTextPop(hatchTextString, 0.15f);
            }
            // Captured by the alert closure below, which is rebuilt on each refresh, so the alert
            // states the shortfall as of the last refresh, for example 10 from the "10/20" case.
            int? remainingShardsToRankUp = shardsInStep - shardsNumerator;
            rankButton.SetUnactionableAction(() =>
            {
                string message = (string)new LocalizedString("Cannot rank up at the moment. Please try again later.");

                if (!currentUserHero.CanRankUp())
                {
                    string shardsString = (remainingShardsToRankUp != 1 || remainingShardsToRankUp == null) ? (string)new LocalizedString("Collect {0} more shards to rank up.") : (string)new LocalizedString("Collect {0} more shard to rank up.");
                    message = string.Format(shardsString, remainingShardsToRankUp);
                }
                else if (HeroStore.Instance.IsProgressTimerRunning())
                {
                    message = (string)new LocalizedString("Another dragon is currently ranking/evolving. You can only rank/evolve one dragon at a time.");
                }

                // The alert's icon arrives asynchronously through the asset store.
                KrakenScreenController.Instance.ShowAlertModalAsync((string)new LocalizedString("Cannot Rank Up"), message, (caller, OnIconUpdate) =>
                {
                    assetStore.GetHeroRankAssetAsync(this, currentUserHero.heroType, OnIconUpdate, false);
                });
            });
        }
        else
        {
            // At the top rank the bar is pinned full with Setup(1) and SetProgress(1).
            rankProgressText.text = (string)new LocalizedString("MAX");
            rankProgressBar.Setup(1);
            rankProgressBar.SetProgress(1);
        }
    }

    /// <summary>
    /// The dragon item comes from carousel.currentPage and the hero from CurrentUserHero. The
    /// userHeroes observer is removed first so a store update during the request cannot rebuild the
    /// carousel under the hatch animation. The carousel is locked and conversations are paused. The
    /// first callback hides the button and starts HatchDragon. The second re-registers the
    /// observer, unlocks, resumes and reloads.
    /// </summary>
    public void OnDragonHatchButtonClicked()
    {
        UserHero userHero = CurrentUserHero;

        DragonSpireDialogDragonItemController dragonItem = dragonItems[carousel.currentPage];

        ObserverCallback ActionOnSuccess = () =>
        {
            hatchButton.gameObject.SetActive(false);

            dragonItem.HatchDragon();
        };

        Action<JObject, string> OnSuccess = ( data,  message) =>
        {
            ReleaseCarousel();

            if (blockingConversations)
            {
                KrakenScreenController.Instance.conversationOverlayController.ResumeConversation();
                blockingConversations = false;
            }

            HeroStore.Instance.userHeroes.Observe(ReloadDragons);
            ReloadDragons();
        };

        HeroStore.Instance.userHeroes.RemoveObservation(ReloadDragons);

        LockCarousel();

        if (!blockingConversations)
        {
            KrakenScreenController.Instance.conversationOverlayController.PauseConversation();
            blockingConversations = true;
        }

        HeroService.HeroHireStart(gameObject, userHero.heroType, ActionOnSuccess, OnSuccess);
    }

    /// <summary>
    /// Re-registers the observer in case the request path did not. The hero type is stored before
    /// ReloadDragons so Setup gets the just-hatched flag for that item, and the reload then resets
    /// it. Conversations resume after the celebration delay, not here.
    /// </summary>
    public void OnDragonHatchAnimationComplete()
    {
        ReleaseCarousel();

        // Make sure our observation gets added back
        HeroStore.Instance.userHeroes.Observe(ReloadDragons);

        justHatchedHeroType = CurrentUserHero.heroType;
        ReloadDragons();

        StartCoroutine(OnDragonHatchCelebrationComplete());
    }

    public IEnumerator OnDragonHatchCelebrationComplete()
    {
        // Gives the celebration 1.5 seconds before conversations resume; OnHide's
        // StopAllCoroutines can cut this short.
        yield return new WaitForSeconds(1.5f);

        if (blockingConversations)
        {
            KrakenScreenController.Instance.conversationOverlayController.ResumeConversation();
            blockingConversations = false;
        }
    }
    #endregion

    /// <summary>
    /// Carousel callback with a whole page and a fractional deviation. Visibility and camera depth
    /// update on every call. Only a page change or a forced call goes on to rebuild the panels.
    /// </summary>
    public void OnDragonPageUpdated(int page, float deviation)
    {
        assetStore.ClearQueriedAssets(this);

        // Only dragons next to the current carousel position are shown
        for (int i = dragonItems.Count - 1; i >= 0; i--)
        {
            // Keeps items within 1.5 of the continuous position. At page 2 with deviation 0.3
            // (position 2.3), items 1, 2 and 3 are shown, while 0 (2.3 away) and 4 (1.7 away) are
            // hidden.
            if (Mathf.Abs(page + deviation - i) < 1.5f)
            {
                dragonItems[i].SetVisibility(true);
            }
            else
            {
                dragonItems[i].SetVisibility(false);
            }
        }

        // Doubles the deviation as the curve input, so a deviation of 0.25 samples the curve at
        // 0.5, and the result pulls the camera back along -Z by up to 70 times the curve value.
        float curvePosition = Mathf.Abs(deviation) * 2;
        float cameraPositionOverCurve = cameraMoventCurve.Evaluate(curvePosition);
        Vector3 cameraCurveAdjustment = Vector3.forward * -70 * cameraPositionOverCurve;
        portalCameraTransform.localPosition = cameraCurveAdjustment;

        if(page == visiblePageIndex && !forcePageUpdate)
        {
            return;
        }

        visiblePageIndex = page;

        // Any open confirmation tray is hidden because it belongs to the previous page's hero.
        trayController.BeginTransition(DialogTrayStateController.State.HIDDEN, contextTray.Clean);

        UserHero userHero = null;
        // A forced update takes its hero from CurrentUserHero, which ReloadDragons has already
        // reduced to the hero at this page.
        if (forcePageUpdate)
        {
            userHero = CurrentUserHero;
        }
        else if (page >= 0 && page < userHeroes.Count)
        {
            userHero = userHeroes[page];
        }
        if (userHero == null)
        {
            return;
        }

        bool activeHero = userHero.active;
        // Unhatched dragons fade the tab content out and stop it taking clicks.
        contentPanel.AnimateFade(activeHero ? 1 : 0);
        contentPanel.blocksRaycasts = activeHero;

        // hatch button
        hatchButton.gameObject.SetActive(userHero.CanHatch());

        // leave up experience progress bar
        experienceProgressBar.gameObject.SetActive(activeHero);

        // leave up tier icon
        tierIcon.gameObject.SetActive(activeHero);

        // leave up defenderButton
        defenderButton.gameObject.SetActive(activeHero);

        // toggle defending label
        defenderAssignedLabel.SetActive(userHero.defending);

        // toggle dragon stat texts
        levelText.enabled = activeHero;
        experienceText.enabled = activeHero;
        experienceNeededText.enabled = activeHero;

        if (activeHero)
        {
            // Level
            levelText.AnimateTextPop(string.Format((string)new LocalizedString("Lv {0}: "), userHero.level), 0.15f);

            // Exp
            if (userHero.levelExperienceEnd != null)
            {
                experienceText.text = KrakenUtility.FormatDecimal(userHero.experience - userHero.levelExperienceStart);
                experienceNeededText.text = string.Format((string)new LocalizedString("/{0}"), KrakenUtility.FormatDecimal(((long)userHero.levelExperienceEnd) - userHero.levelExperienceStart));
                experienceProgressBar.Setup(((long)userHero.levelExperienceEnd) - userHero.levelExperienceStart);
                experienceProgressBar.SetProgress(userHero.experience - userHero.levelExperienceStart);
            }
            else
            {
                experienceText.text = (string)new LocalizedString("MAX");
                experienceNeededText.text = string.Empty;
                experienceProgressBar.Setup(1);
                experienceProgressBar.SetProgress(1);
            }

            // Dragon Type/Sprite
            dragonType.AnimateTextPop(WorldService.GetBiomeName(userHero.HeroTier.biome), 0.15f);

            // Attack Bonus
            float attackBonusValue = AttributeStore.Instance.Query(
                AttributeType.ATTACK_MULTIPLIER, 0, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, new List<int>(1) { userHero.heroType });
            attackBonus.AnimateTextPop(string.Format((string)new LocalizedString("+{0}"), AttributeDisplayRule.DisplayPercent.ApplyRule(attackBonusValue)), 0.15f);

            // Sprites arrive asynchronously; OnDragonPageUpdated first cleared this dialog's
            // queried assets, which OnHide also does.
            assetStore.GetHeroTierAssetAsync(this, userHero.heroTier, (sprite) =>
            {
                tierIcon.sprite = sprite;
            });

            // Ranks
            dragonNameText.AnimateTextPop(CurrentHeroRank.name, 0.15f);
            assetStore.GetHeroRankAssetAsync(this, userHero.heroType, (sprite) =>
            {
                shardIcon.sprite = sprite;
            }, false);

            rankText.AnimateTextPop(string.Format((string)new LocalizedString("Rank {0}"), userHero.heroRank), 0.15f);
        }
        else
        {
            // Unhatched dragons are named after their rank-1 entry, or UNKNOWN when it is missing.
            HeroRank firstRank = HeroRank.GetHeroRank(userHero.heroType, 1);

            dragonNameText.AnimateTextPop(firstRank != null ? firstRank.name : (string)new LocalizedString("UNKNOWN"), 0.15f);
        }

        // Update shards
        UpdateRankShards();

        ReloadDragonTimers();

        // Update tab badging
        OnTabClicked(activeHero);

        UpdatePageButtonBadging();
    }

    public void OnHelpButtonClicked()
    {
        KrakenScreenController.Instance.ShowModal<DragonInfoModalController>();
    }

    /// <summary>
    /// Plays the tier-up effect on the current hero.
    /// </summary>
    public void PlayDragonEvolveOrTierEffects()
    {
        PlayDragonEvolveOrTierEffects(CurrentUserHero, HeroUpdateType.TIERED_UP);
    }

    /// <summary>
    /// Spawns the evolve particles on the hero's carousel item, makes it celebrate and plays the
    /// tier or rank sound. It stops with a warning when the hero is null, absent from the list,
    /// off-screen or without a skinned mesh.
    /// </summary>
    private void PlayDragonEvolveOrTierEffects(UserHero userHero, HeroUpdateType updateType)
    {
        if (userHero == null)
        {
            Logging.LogWarning("No user hero provided for tier up completion.");
            return;
        }

        int dragonIndex = userHeroes.FindIndex(obj => obj.heroType == userHero.heroType);

        if (dragonIndex < 0)
        {
            Logging.LogWarning(string.Format("Hero of type {0} not found in current list of heroes.", userHero.heroType));
            return;
        }

        DragonSpireDialogDragonItemController dragonItem = dragonItems[dragonIndex];

        if (!dragonItem.IsVisible())
        {
            Logging.LogWarning("Tiered up dragon is not currently visible.");
            return;
        }

        SkinnedMeshRenderer meshRenderer = dragonItem.GetComponentInChildren<SkinnedMeshRenderer>();
        if (meshRenderer == null)
        {
            Logging.LogWarning("No dragon mesh found to parent tier up particle effects to.");
            return;
        }

        ParticleSystem ps = Instantiate(evolveParticleEffect);

        Transform parentTransform = meshRenderer.transform;
        Transform ps_transform = ps.transform;

        Transform dragonTransform = dragonItem.transform;
        Transform dragonLocationTransform = dragonItem.dragonLocation.transform;

        // Targets the front face of the mesh bounds: mesh local position plus bounds center plus
        // the z extent forward, scaled by the dragon location's z scale to match the particle
        // scale set below.
        Vector3 offsetPosition = (parentTransform.localPosition + meshRenderer.localBounds.center + Vector3.forward * meshRenderer.localBounds.extents.z) * dragonLocationTransform.localScale.z;

        ps_transform.SetParent(dragonTransform);
        ps_transform.localScale = dragonLocationTransform.localScale;
        ps_transform.localRotation = Quaternion.identity;
        ps_transform.localPosition = dragonLocationTransform.localPosition + offsetPosition;

        ps.Play();

        // The clone destroys itself after its duration plus start delay.
        Destroy(ps.gameObject, ps.duration + ps.startDelay);

        dragonItem.Celebrate();

        if (updateType == HeroUpdateType.TIERED_UP)
        {
            AudioController.Instance.PlayInterfaceHeroTierUpCompleted();
        }
        else if (updateType == HeroUpdateType.RANKED_UP)
        {
            AudioController.Instance.PlayInterfaceHeroRankUpCompleted();
        }
    }

    /// <summary>
    /// Observer for both the tier and rank timer dictionaries. Any timer change can alter which
    /// pages are actionable and which badges show.
    /// </summary>
    private void OnDragonTimerUpdate()
    {
        ReloadDragonTimers();

        UpdateMinMaxActionablePages();
        UpdatePageButtonBadging();
        UpdateTabBadging();
    }

    /// <summary>
    /// Every timer widget is hidden first and only the state's widgets are reshown. A tier timer
    /// wins over a rank timer, and either one closes any open confirmation tray. With no timer, the
    /// bar, the evolve button and the rank button come back, and the rank button and its badge need
    /// CanRankUp and no global timer.
    /// </summary>
    private void ReloadDragonTimers()
    {
        UserHero userHero = CurrentUserHero;

        bool tierUpInProgress = HeroStore.Instance.heroTierTimers.ContainsKey(userHero.heroType);
        bool rankUpInProgress = HeroStore.Instance.heroRankTimers.ContainsKey(userHero.heroType);

        rankSpeedupButton.gameObject.SetActive(false);
        rankUpTimerDriver.gameObject.SetActive(false);

        evolveProgressBar.gameObject.SetActive(false);
        evolveSpeedupButton.gameObject.SetActive(false);
        evolveButton.gameObject.SetActive(false);
        
        if (tierUpInProgress)
        {
            OnTrayCancelled();

            AbstractTimerTracker heroTierTimerTracker = TimerTrackingController.Instance.GetTracker(TimerType.HERO_TIER, userHero.heroType);
            evolveProgressBar.Setup(heroTierTimerTracker);

            HeroTierTimerTracker tierTracker = heroTierTimerTracker as HeroTierTimerTracker;

            evolveSpeedupButton.gameObject.SetActive(true);
            // The four callbacks ask for help, open the speedup item link or speed up directly;
            // the final flag differs from the rank setup below.
            evolveSpeedupButton.Setup(heroTierTimerTracker, null,
                () =>
                {
                    TimerService.RequestHeroTierTimerHelp(gameObject, tierTracker);
                },
                () =>
                {
                    InventoryService.HeroTierUpSpeedupLink(tierTracker);
                },
                () =>
                {
                    HeroService.HeroTierSpeedup(gameObject, tierTracker);
                },
                () =>
                {
                    HeroService.HeroTierSpeedup(gameObject, tierTracker);
                },
                null, true);

            evolveProgressBar.gameObject.SetActive(true);
            evolveButton.gameObject.SetActive(false);
            evolveButton.Actionable = false;

            rankButton.Actionable = false;
            rankBadge.SetActive(false);
        }
        else if (rankUpInProgress)
        {
            OnTrayCancelled();

            AbstractTimerTracker heroRankTimerTracker = TimerTrackingController.Instance.GetTracker(TimerType.HERO_RANK, userHero.heroType);
            rankUpTimerDriver.Setup(heroRankTimerTracker);

            HeroRankTimerTracker rankTracker = heroRankTimerTracker as HeroRankTimerTracker;

            rankSpeedupButton.gameObject.SetActive(true);
            rankSpeedupButton.Setup(heroRankTimerTracker, null,
                () =>
                {
                    TimerService.RequestHeroRankTimerHelp(gameObject, rankTracker);
                },
                () =>
                {
                    HeroService.HeroRankSpeedup(gameObject, rankTracker);
                },
                () =>
                {
                    HeroService.HeroRankSpeedup(gameObject, rankTracker);
                },
                () =>
                {
                    HeroService.HeroRankSpeedup(gameObject, rankTracker);
                },
                null, false);

            evolveButton.gameObject.SetActive(false);
            evolveButton.Actionable = false;

            rankButton.Actionable = false;
            rankProgressText.gameObject.SetActive(false);
            rankProgressBar.gameObject.SetActive(false);
            rankUpTimerDriver.gameObject.SetActive(true);
            rankBadge.SetActive(false);
        }
        else
        {
            rankProgressText.gameObject.SetActive(true);
            rankProgressBar.gameObject.SetActive(true);
            evolveButton.gameObject.SetActive(true);
            UpdateEvolveButtonActionableState();
            bool rankable = userHero.CanRankUp() && !HeroStore.Instance.IsProgressTimerRunning();
            rankButton.Actionable = rankable;
            rankBadge.SetActive(rankable);
        }
    }

    /// <summary>
    /// Keeps the old selection before clearing the Setup hero, then snapshots the old heroes by
    /// type to detect changes. A hero is kept if it is hatched, has shards or is unlocked. The list
    /// is sorted in reverse of the default comparer. Items are reused when the count matches and
    /// rebuilt otherwise, and the page is set without animation and then forced.
    /// </summary>
    private void ReloadDragons()
    {
        UserHero oldSelectedHero = CurrentUserHero;
        _initialUserHero = null;
        Dictionary<int, UserHero> oldHeroes = new Dictionary<int, UserHero>();
        foreach (UserHero oldHero in userHeroes)
        {
            oldHeroes.Add(oldHero.heroType, oldHero);
        }
        userHeroes.Clear();

        foreach (UserHero userHero in HeroStore.Instance.userHeroes.Values)
        {
            if (userHero.active || userHero.shards > 0 || userHero.unlocked)
            {
                userHeroes.Add(userHero);
            }

            UserHero oldHero = null;
            if (oldHeroes.TryGetValue(userHero.heroType, out oldHero))
            {
                // Queue an effect if the hero ranked up or evolved since the last reload
                bool evolvedToNewRank = oldHero.heroRank < userHero.heroRank && userHero.heroRank > 1;
                bool evolvedToNewTier = oldHero.heroTier < userHero.heroTier && userHero.heroTier > 1;
                if (evolvedToNewRank || evolvedToNewTier)
                {
                    HeroUpdateType updateType = evolvedToNewTier ? HeroUpdateType.TIERED_UP : HeroUpdateType.RANKED_UP;
                    pendingHeroTierOrRankUpdates.Add(userHero.heroType, updateType);
                }
            }
        }

        userHeroes.Sort((a, b) => -UserHero.Sort.DEFAULT.Compare(a, b));

        int currentPage;
        if (userHeroes.Count == dragonItems.Count)
        {
            currentPage = SoftResetDragonItems(oldSelectedHero);
        }
        else
        {
            currentPage = HardResetDragonItems(oldSelectedHero);
        }

        //Get actionable pages
        UpdateMinMaxActionablePages();

        // If we are to jump to page, this time only, go to the first actionable page
        if (jumpToActionablePage && minActionablePageIndex != NO_ACTIONABLE_PAGE)
        {
            currentPage = minActionablePageIndex;
        }

        // Always reset the state back to false
        jumpToActionablePage = false;

        // Reset just hatched state
        justHatchedHeroType = NO_HERO_TYPE_HATCHED;

        // Make sure our current page stays set (without animating)
        carousel.SetCurrentPage(currentPage, false);
        ForceDragonPageUpdate(currentPage, 0);

        // Check to see if our current dragon ranked up or evolved and play its effects
        if (oldSelectedHero != null && pendingHeroTierOrRankUpdates.ContainsKey(oldSelectedHero.heroType))
        {
            PlayDragonEvolveOrTierEffects(oldSelectedHero, pendingHeroTierOrRankUpdates[oldSelectedHero.heroType]);
        }
        pendingHeroTierOrRankUpdates.Clear();
    }

    /// <summary>
    /// Transforms of dragonItems in the same order, handed to the carousel as its pages;
    /// CleanDragonItems clears both lists together.
    /// </summary>
    private readonly List<Transform> pages = new List<Transform>();

    /// <summary>
    /// Returns every item to the pool and builds one per hero, giving each its index, the total and
    /// the just-hatched flag. It returns the index whose type matches the given hero, or 0 when
    /// none matches.
    /// </summary>
    private int HardResetDragonItems(UserHero currentUserHero)
    {
        CleanDragonItems();

        int currentPage = 0;
        for (int i = 0; i < userHeroes.Count; i++)
        {
            UserHero userHero = userHeroes[i];

            DragonSpireDialogDragonItemController dragonItem = dragonItemPool.GetObject().GetComponent<DragonSpireDialogDragonItemController>();
            dragonItem.Setup(i, userHeroes.Count, userHero, this, userHero.heroType == justHatchedHeroType);
            dragonItems.Add(dragonItem);
            pages.Add(dragonItem.transform);

            if (currentUserHero != null && currentUserHero.heroType == userHero.heroType)
            {
                currentPage = i;
            }
        }
        carousel.UpdatePages(pages);

        return currentPage;
    }

    /// <summary>
    /// Only valid when the item count equals the hero count. It re-assigns heroes to the existing
    /// items by index, and since the sort may have reordered heroes an item can now show a
    /// different one. The carousel pages are unchanged, so UpdatePages is skipped.
    /// </summary>
    private int SoftResetDragonItems(UserHero currentUserHero)
    {
        int currentPage = 0;
        for (int i = 0; i < dragonItems.Count; i++)
        {
            DragonSpireDialogDragonItemController dragonItem = dragonItems[i];
            UserHero userHero = userHeroes[i];

            dragonItem.Setup(i, userHeroes.Count, userHero, this, userHero.heroType == justHatchedHeroType);

            if (currentUserHero != null && currentUserHero.heroType == userHero.heroType)
            {
                currentPage = i;
            }
        }

        return currentPage;
    }

    /// <summary>
    /// Scans ascending, so the first actionable index becomes the minimum and the last becomes the
    /// maximum; both stay -1 when none qualifies.
    /// </summary>
    private void UpdateMinMaxActionablePages()
    {
        minActionablePageIndex = NO_ACTIONABLE_PAGE;
        maxActionablePageIndex = NO_ACTIONABLE_PAGE;

        for (int i = 0; i < userHeroes.Count; i++)
        {
            UserHero userHero = userHeroes[i];

            if (userHero.IsActionable())
            {
                if (minActionablePageIndex == NO_ACTIONABLE_PAGE || i < minActionablePageIndex)
                {
                    minActionablePageIndex = i;
                }

                if (maxActionablePageIndex == NO_ACTIONABLE_PAGE || i > maxActionablePageIndex)
                {
                    maxActionablePageIndex = i;
                }
            }
        }
    }

    private void UpdatePageButtonBadging()
    {
        if (previousButtonBadge == null || nextButtonBadge == null)
        {
            return;
        }

        // With actionable pages 1 to 5 and the carousel on page 3 both badges show. On page 5 only
        // the previous badge shows.
        previousButtonBadge.SetActive(minActionablePageIndex != NO_ACTIONABLE_PAGE && minActionablePageIndex < carousel.currentPage);
        nextButtonBadge.SetActive(maxActionablePageIndex != NO_ACTIONABLE_PAGE && maxActionablePageIndex > carousel.currentPage);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the relic badge shows for any relic to equip or craft,
    /// or for a tier-up when no timer runs. The feeding badge shows when any owned food is valid
    /// for this hero.
    /// </summary>
    private void UpdateTabBadging()
    {
        UserHero userHero = CurrentUserHero;

        if (userHero == null)
        {
            relicPanelBadge.SetActive(false);
            statsPanelBadge.SetActive(false);
            feedingPanelBadge.SetActive(false);

            return;
        }

        relicPanelBadge.SetActive(userHero.HasRelicToEquipOrCraft() || userHero.CanTierUp() && !HeroStore.Instance.IsProgressTimerRunning());
        statsPanelBadge.SetActive(userHero.CanRankUp() && !HeroStore.Instance.IsProgressTimerRunning());
        feedingPanelBadge.SetActive(GetFoodForDragon(userHero).Count > 0);
    }

    /// <summary>
    /// Wraps OnDragonPageUpdated so it redoes the full refresh on an unchanged page, then clears
    /// the flag so carousel callbacks go back to comparing pages.
    /// </summary>
    private void ForceDragonPageUpdate(int currentPage, float deviation)
    {
        forcePageUpdate = true;
        OnDragonPageUpdated(currentPage, deviation);
        forcePageUpdate = false;
    }
    
    /// <summary>
    /// Builds relic slots only while the relic tab is on, in ascending slot-key order, and shows
    /// the max-tier text when the tier has no slots. Actionable pages and page badges refresh on
    /// every call, since this also observes item changes that can make relics available.
    /// </summary>
    private void ReloadRelicItems()
    {
        CleanRelicItems();

        if (relicToggle.isOn)
        {
            HeroTier heroTier = CurrentHeroTier;
            if (heroTier == null)
            {
                return;
            }

            // Sort relics so they show up in slot order
            List<KeyValuePair<int, HeroTierRelicSlot>> sortedTierRelics = heroTier.relicSlots.ToList();
            sortedTierRelics.Sort((a, b) => a.Key - b.Key);

            foreach (KeyValuePair<int, HeroTierRelicSlot> pair in sortedTierRelics)
            {
                DragonSpireDialogRelicItemController item = relicItemPool.GetObject().GetComponent<DragonSpireDialogRelicItemController>();
                item.Setup(CurrentUserHero, pair.Key, pair.Value);
                item.transform.SetParent(relicLayout.transform, false);
                item.transform.SetAsLastSibling();

                relicItems.Add(item);
            }

            maxTierText.gameObject.SetActive(relicItems.Count == 0);
        }

        UpdateMinMaxActionablePages();
        UpdatePageButtonBadging();
    }

    private void CleanRelicItems()
    {
        foreach (DragonSpireDialogRelicItemController item in relicItems)
        {
            item.Clean();
            item.Destroy();
        }

        relicItems.Clear();
    }

    /// <summary>
    /// Returns each item to the pool and clears pages along with dragonItems so both stay parallel.
    /// </summary>
    private void CleanDragonItems()
    {
        foreach (DragonSpireDialogDragonItemController item in dragonItems)
        {
            item.OnReturnedToPool();
            item.Destroy();
        }
        dragonItems.Clear();
        pages.Clear();
    }


    /// <summary>
    /// Rebuilds one pooled item per ability of the current rank; with no rank the list stays empty.
    /// </summary>
    private void ReloadAbilityItems()
    {
        // Clear Our Objects
        foreach (DragonSpireDialogAbilityItemController item in abilityItems)
        {
            item.Destroy();
        }
        abilityItems.Clear();

        // Add ability items
        if (CurrentHeroRank != null)
        {
            foreach (HeroAbility ability in CurrentHeroRank.Abilities)
            {
                DragonSpireDialogAbilityItemController item = abilityItemPool.GetObject().GetComponent<DragonSpireDialogAbilityItemController>();
                item.Setup(ability);
                item.transform.SetParent(abilityLayout.transform, false);
                abilityItems.Add(item);
            }
        }
    }

    /// <summary>
    /// Also drops the food selection and zeroes the total, so a rebuild always starts with nothing
    /// chosen.
    /// </summary>
    private void ClearFoodItems()
    {
        // Clear Our Objects
        foreach (DragonSpireDialogFoodItemController item in foodItems)
        {
            item.Clean();
            item.Destroy();
        }
        foodItems.Clear();
        dragonFoodAmount.Clear();
        totalFoodXp = 0;
    }

    /// <summary>
    /// Filters owned hero food to what is valid for this hero's type; it feeds both the food list
    /// and the feeding badge.
    /// </summary>
    private List<DragonFoodCounterUnit> GetFoodForDragon(UserHero userHero)
    {
        List<DragonFoodCounterUnit> result = new List<DragonFoodCounterUnit>();

        foreach (DragonFoodCounterUnit food in ItemStore.Instance.ownedHeroFoodItems.Values)
        {
            if (!food.ValidForHero(userHero.heroType))
            {
                continue;
            }
            result.Add(food);
        }

        return result;
    }

    /// <summary>
    /// Rebuilds the food list ascending by sortType and gives each item the tier's biome target
    /// plus OnFoodValueChanged. Because it clears first, any item-store change resets the
    /// selection, and the XP text drops to 0 with the feed button disabled.
    /// </summary>
    private void ReloadDragonFood()
    {
        // Clear Our Objects
        ClearFoodItems();

        UserHero userHero = CurrentUserHero;
        if (userHero == null)
        {
            return;
        }

        HeroTier heroTier = userHero.HeroTier;
        if (heroTier != null)
        {
            List<DragonFoodCounterUnit> foodList = GetFoodForDragon(userHero);

            // Sort
            foodList.Sort((x, y) => x.sortType - y.sortType);

            IndexedAttributeTarget[] indexedAttributeTargets = new IndexedAttributeTarget[]
            {
                new IndexedAttributeTarget()
                {
                    target = AttributeTarget.PER_HERO_BIOME,
                    index = heroTier.biome
                }
            };

            foreach (DragonFoodCounterUnit food in foodList)
            {
                // Add Food Items
                DragonSpireDialogFoodItemController item = foodItemPool.GetObject<DragonSpireDialogFoodItemController>();
                item.Setup(food, indexedAttributeTargets, OnFoodValueChanged);
                item.transform.SetParent(this.foodList.transform, false);
                foodItems.Add(item);
            }
        }

        noMoreFoodText.gameObject.SetActive(foodItems.Count == 0);

        UpdateTotalFoodXpUI();
    }

    /// <summary>
    /// Applies the difference, not the whole amount. Going from 2 to 5 of a food worth 100 adds
    /// 300, and a food seen for the first time counts from 0.
    /// </summary>
    private void OnFoodValueChanged(DragonFoodCounterUnit dragonFood, int newAmountValue, int foodXpBaseValue)
    {
        int oldAmountValue = 0;

        dragonFoodAmount.TryGetValue(dragonFood, out oldAmountValue);

        int amountChange = newAmountValue - oldAmountValue;

        totalFoodXp += amountChange * foodXpBaseValue;
        UpdateTotalFoodXpUI();

        dragonFoodAmount[dragonFood] = newAmountValue;
    }

    /// <summary>
    /// Feeding is only actionable with a positive total, which also makes the feed tab's
    /// unactionable alert reachable at 0.
    /// </summary>
    private void UpdateTotalFoodXpUI()
    {
        totalFoodXpText.AnimateTextPop(string.Format((string)new LocalizedString("{0} XP"), totalFoodXp), 0.15f);

        feedButton.Actionable = totalFoodXp > 0;
    }

    #region Defender Button

    /// <summary>
    /// Opens the city defence dialog.
    /// </summary>
    public void OnDefenderButtonClicked()
    {
        KrakenScreenController.Instance.ShowDialog<CityDefenceDialogController>();
    }

    #endregion
}
