/*
 * Drives a hospital dialog that lists injured troop types as pages in a carousel, shows the
 * selected type's stats, and lets the player pick how many to heal with a slider, or shows
 * progress and a speedup button while a healing runs. Setup and Start choose the opening page.
 * OnShow registers store observers, rebuilds the troop list and carousel pages, and refreshes
 * every view; OnHide tears pages, observers and tutorial triggers back down. Page, store and
 * attribute changes all lead into UpdateDialogViews, UpdatePageViews and UpdateSliderLimits, which
 * share the selected page, the current healing record, the injured totals and whether energy pays
 * for the heal.
 */
using UnityEngine;
using TMPro;
using Kraken.AnimationExtentions;
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.Extension;
using JALMELIO.UI;
using JALMELIO.Utility;
using System.Collections.Generic;
using System;
using Kraken;

/// <summary>
/// Registers itself with the slider menu as its action source in SetupVisuals, and
/// OnSliderValueChanged turns the slider value into cost, time and button state.
/// </summary>
public class TroopHospitalDialogController : KrakenDialogController, ISliderMenuActionSource
{
	[Header("Carousel")]
	public ScrollViewController scrollView;
	public ObjectPool scrollViewItemPool;
	public Transform projectionCameraTarget;
	
	[Header("Stats")]
	public GameObject troopCountContainer;
	public TextMeshProUGUI troopTitleText;
	public TextMeshProUGUI troopCountText;
	public GameObject noTroopContainer;
	public TextMeshProUGUI troopAttackText;
	public TextMeshProUGUI troopDefenceText;
	public TextMeshProUGUI troopGatherText;
	public TextMeshProUGUI troopSpeedText;
	
	[Header("Healing Section")]
	public TextMeshProUGUI capacityText;
	public GameObject healingContainer;
	public CustomSliderView sliderMenu;
	public ProgressBarStyleController sliderBar;
	public TextMeshProUGUI healingCountText;
	public TextMeshProUGUI healingMaxText;
	public TextMeshProUGUI healingTimeText;
		
	[Header("Speedup Section")]
	public GameObject speedupContainer;
	public ProgressBarStyleController progressBar;
	public ProgressBarTimeDriver progressDriver;
	public TextMeshProUGUI progressLabelText;
	public TextMeshProUGUI progressCountText;
	
	[Header("Dialog Actions")]
	public ButtonStyleController healButton;
	public CostLayoutController healCostLayout;
	public GameObject healTextLayout;
	public ButtonStyleController freeHealButton;
    public ButtonStyleTimerDriver speedupButton;

    /// <summary>
    /// Created once with parameter 0 and then reused, so RemoveTrigger can find the same instance.
    /// OnScrollViewPageUpdated sets its parameter to the selected troop id before adding it.
    /// </summary>
    protected IntTutorialTrigger scrollViewTrigger
    {
        get {
            if (_scrollViewTrigger == null) {
                _scrollViewTrigger = new IntTutorialTrigger();
                _scrollViewTrigger.triggerType = TutorialTrigger.TriggerType.TROOP_SELECTION_ID_TRIGGER;
                _scrollViewTrigger.intParameter = 0;
            }
            return _scrollViewTrigger;
        }
    }
    private IntTutorialTrigger _scrollViewTrigger;

    /// <summary>
    /// Added by OnSliderValueChanged when the slider sits at its maximum. On a page change it is
    /// removed only if its parameter belongs to a different troop.
    /// </summary>
    protected IntTutorialTrigger troopCountTrigger
    {
        get {
            if (_troopCountTrigger == null) {
                _troopCountTrigger = new IntTutorialTrigger();
                _troopCountTrigger.triggerType = TutorialTrigger.TriggerType.TROOP_SELECTION_MAX_TRIGGER;
                _troopCountTrigger.intParameter = 0;
            }
            return _troopCountTrigger;
        }
    }
    private IntTutorialTrigger _troopCountTrigger;


    /// <summary>
    /// Its trigger type is switched between FREE_HEAL_TRIGGER and PAID_HEAL_TRIGGER in
    /// UpdateSliderLimits, depending on whether energy pays for the heal.
    /// </summary>
    protected IntTutorialTrigger healTutorialTrigger
    {
        get
        {
            if (_healTutorialTrigger == null)
            {
                _healTutorialTrigger = new IntTutorialTrigger();
                _healTutorialTrigger.triggerType = TutorialTrigger.TriggerType.FREE_HEAL_TRIGGER;
                _healTutorialTrigger.intParameter = 0;
            }
            return _healTutorialTrigger;
        }
    }
    private IntTutorialTrigger _healTutorialTrigger;

    /// <summary>
    /// Parallel to troops: item i shows troops[i]. Both lists are rebuilt together in ReloadData.
    /// </summary>
    private List<TroopScrollViewItem> scrollViewItems = new List<TroopScrollViewItem>();
	/// <summary>
	/// Holds a single null entry when no troop qualifies, so the carousel still has one page to
	/// show.
	/// </summary>
	private List<Troop> troops = new List<Troop>();
	/// <summary>
	/// Last page passed to OnScrollViewPageUpdated. It starts at -1 so the first call never hits
	/// the same-page early return.
	/// </summary>
	private int visiblePage = -1;
	
	/// <summary>
	/// Healing record whose progress is shown. It is set in UpdateDialogViews and reassigned in
	/// UpdateTroopHealingTimer.
	/// </summary>
	private TroopHealing troopHealing;
	/// <summary>
	/// Sum of amounts in all healing records plus every city injured count. It is shown against the
	/// healing cap and becomes the slider's injured amount when no troop is selected.
	/// </summary>
	private ulong totalInjured;

	private int openingPage = 0;
	/// <summary>
	/// When set by Setup and found in troops, it takes precedence over openingPage.
	/// </summary>
	private int? openingTroopId = null;
	/// <summary>
	/// Injured count the slider ranges over, recomputed in UpdateSliderLimits. Zero disables both
	/// the slider and the cost text.
	/// </summary>
	private ulong selectedInjuredAmount = 0;
	private bool selectedCanUseEnergy = false;

	/// <summary>
	/// Remembers that a healing was shown, so the finished sound plays once, when the healing list
	/// first becomes empty.
	/// </summary>
	private bool healingInProgress = false;

	/// <summary>
	/// The page listener lives for the whole object lifetime, while the store observers are added
	/// and removed on every show and hide.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		scrollView.onPageUpdated.AddListener(OnScrollViewPageUpdated);
	}
	
	protected override void Start()
	{
		base.Start();
		// Clicks on a non-actionable heal button are routed to OnHealUnactionableClicked, which
		// explains why healing is blocked.
		healButton.SetUnactionableAction(OnHealUnactionableClicked);
		
		// Applies the opening page after Setup may already have set openingTroopId.
		scrollView.SetCurrentPage(GetOpeningPage());
	}
	
	/// <summary>
	/// Example: openingTroopId 7 with troops ids [12, 7, 3] gives page 1. An id that is absent or
	/// unset falls back to openingPage, which is 0 unless changed.
	/// </summary>
	private int GetOpeningPage()
	{
		if(openingTroopId != null)
		{
			int index = troops.FindIndex(troop => troop != null && troop.id == openingTroopId);
			if(index >= 0) return index;
		}
		return openingPage;
	}
	
	/// <summary>
	/// Accepts zero or one argument; more than one logs an error and changes nothing. If the dialog
	/// is already active the page jumps at once; otherwise the chosen troop waits for Start.
	/// </summary>
	public override void Setup(params object[] args)
	{
		if(args.Length > 1)
		{
			Logging.LogError("{0}: Less than or eqaul to 1 parameters expected [(bool) scrollToHealingTroop], got {1}", Logging.GetLogPrefix(this), args.Length);
			return;
		}
		
		// A missing argument counts as false.
		bool scrollToHealingTroop = args.Length == 1 && Convert.ToBoolean(args[0]);
		if(scrollToHealingTroop)
		{
			// Only the first entry of the healing dictionary is inspected, because the loop breaks
			// after one pass whether or not that entry has a troop id.
			foreach(KeyValuePair<int, TroopHealing> pair in TroopStore.Instance.troopHealings)
			{
				if(pair.Value.troopId != null)
				{
					openingTroopId = pair.Value.troopId;
				}
				break;
			}
		}
		
		if(IsActive()) scrollView.SetCurrentPage(GetOpeningPage());
	}
	
	public override void OnShow()
	{
		// Visuals are built before base.OnShow so the dialog appears with current data.
		SetupVisuals();
		base.OnShow();
	}

	public override void OnReveal()
    {
		// forceReload makes the visible items load even when the page equals visiblePage.
		OnScrollViewPageUpdated(scrollView.currentPage, 0, true);
		base.OnReveal();
	}

	private void SetupVisuals()
	{
		// Observers are registered before the first reload, so store changes during the rest of
		// the show are caught.
		RegisterObservers();
		
		ReloadData();
		UpdateDialogViews();
		
		// Dismisses pending healing-complete toasts, since the dialog now shows that state itself.
		KrakenScreenController.Instance.toastOverlay.DismissCategory(ToastType.TroopHealingComplete);

		sliderMenu.SetActionSource(this);
	}
	
	public override void OnHide()
	{
		// Unloads and destroys every page item, then clears the list so the next ReloadData starts
		// empty.
		foreach(TroopScrollViewItem item in scrollViewItems)
		{
			item.Unload();
    		item.Destroy();
		}
		scrollViewItems.Clear();
		
		UnregisterObservers();

		// Removes all three tutorial triggers, only when a tutorial controller is running.
		if(TutorialController.RunningInstance != null)
		{
			 TutorialController.Instance.RemoveTrigger(scrollViewTrigger, true);
			 TutorialController.Instance.RemoveTrigger(troopCountTrigger, true);
             TutorialController.Instance.RemoveTrigger(healTutorialTrigger, true);
		}

		base.OnHide();
	}
	
	/// <summary>
	/// Each subscription must have a matching removal in UnregisterObservers with the same method
	/// group, or handlers stay attached after the dialog hides.
	/// </summary>
	private void RegisterObservers()
	{
		ResourceStore.Instance.displayedResources.Observe(UpdateSliderText);
		TroopStore.Instance.troopHealings.Observe(UpdateDialogViews);
		TroopStore.Instance.cityInjuredTroops.Observe(OnHealableTroopsUpdated);
		AttributeStore.Instance.attributes.ObserveKey(AttributeKey.HEALING_CAP_ADDITION, OnHealingCapAttributeChanged);
		AttributeStore.Instance.attributes.ObserveKey(AttributeKey.HEALING_CAP_BONUS, OnHealingCapAttributeChanged);
		AttributeStore.Instance.attributes.ObserveKey(AttributeKey.HEALING_COST_BOOST, OnHealingBoostAttributeChanged);
		AttributeStore.Instance.attributes.ObserveKey(AttributeKey.HEALING_TIMER_BOOST, OnHealingBoostAttributeChanged);
		ResourceStore.Instance.userEnergy.ObserveKey((int)EnergyType.TROOP_HEAL, OnEnergyUpdate);
	}

	/// <summary>
	/// The list may shrink, so the page is clamped to the last page. Example: on page 3 when only 2
	/// pages remain, page 1 is reloaded.
	/// </summary>
	private void OnHealableTroopsUpdated()
	{
		ReloadData();
		UpdateDialogViews();
		OnScrollViewPageUpdated(Mathf.Min(scrollView.currentPage, scrollView.pageCount - 1), 0, true);
	}

	/// <summary>
	/// Cap changes only affect the capacity text and progress driver.
	/// </summary>
	private void OnHealingCapAttributeChanged(object oldValue, object newValue)
	{
		UpdateTroopHealingTimer();
	}

	private void OnHealingBoostAttributeChanged(object oldValue, object newValue)
	{
		UpdateDialogViews();
	}

	/// <summary>
	/// Energy changes only affect the slider and the free-heal choice.
	/// </summary>
	private void OnEnergyUpdate(object oldValue, object newValue)
	{
		UpdateSliderLimits();
	}

	private void UnregisterObservers()
	{
		ResourceStore.Instance.displayedResources.RemoveObservation(UpdateSliderText);
		TroopStore.Instance.troopHealings.RemoveObservation(UpdateDialogViews);
		TroopStore.Instance.cityInjuredTroops.RemoveObservation(OnHealableTroopsUpdated);
		AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeKey.HEALING_CAP_ADDITION, OnHealingCapAttributeChanged);
		AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeKey.HEALING_CAP_BONUS, OnHealingCapAttributeChanged);
		AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeKey.HEALING_COST_BOOST, OnHealingBoostAttributeChanged);
		AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeKey.HEALING_TIMER_BOOST, OnHealingBoostAttributeChanged);
		ResourceStore.Instance.userEnergy.RemoveObservationOnKey((int)EnergyType.TROOP_HEAL, OnEnergyUpdate);
	}
	
	/// <summary>
	/// Returns null for an out-of-range page and for the placeholder null page.
	/// </summary>
	private Troop GetSelectedTroop()
	{
		return scrollView.currentPage >= 0 && scrollView.currentPage < troops.Count ? troops[scrollView.currentPage] : null;
	}
	
	private TroopScrollViewItem GetSelectedScrollViewItem()
	{
		// Bounded by troops.Count, which equals scrollViewItems.Count right after ReloadData.
		return scrollView.currentPage >= 0 && scrollView.currentPage < troops.Count ? scrollViewItems[scrollView.currentPage] : null;
	}
	
	/// <summary>
	/// Destroys the old page items, then rebuilds troops and pages from the tech tree and the
	/// current injured counts.
	/// </summary>
	private void ReloadData()
	{
		for(int i = 0; i < scrollViewItems.Count; ++i)
		{
			TroopScrollViewItem item = scrollViewItems[i];
			item.Unload();
    		item.Destroy();
		}
		troops.Clear();
		scrollViewItems.Clear();
		
		List<Troop> sortedTroops = new List<Troop>();
		sortedTroops.AddRange(TechTreeStore.Instance.techTree.troops.Values);
		// The negated comparison sorts by descending sortRank. Example: ranks 1, 5, 3 become 5, 3,
		// 1.
		sortedTroops.Sort((troop1, troop2) => { return -troop1.sortRank.CompareTo(troop2.sortRank); });
		
		foreach(Troop troop in sortedTroops)
		{
			// Skips troops that cannot be injured.
			if(!troop.allowInjury) continue;
			// Troops that are untrainable or locked stay only if the player owns at least one of
			// that type.
			if(!troop.allowTraining || !TroopStore.IsTroopUnlocked(troop.id)) if(TroopStore.Instance.GetTroopCountForType(troop.id) == 0) continue;
			// Every kept troop must have injured troops in the city.
			if(TroopStore.Instance.GetCityInjuredTroopCount(troop.id) <= 0) continue;
			troops.Add(troop);
		}
		
		if(troops.Count == 0) troops.Add(null);
		
		List<Transform> scrollViewPageTransforms = new List<Transform>();
		for(int i = 0; i < troops.Count; i++)
		{
			TroopScrollViewItem item = GetItemForPage(i);
			scrollViewItems.Add(item);
			scrollViewPageTransforms.Add(item.transform);
		}
		
		scrollView.UpdatePages(scrollViewPageTransforms);
		// Not forced, so an unchanged page returns early through the visiblePage check.
		OnScrollViewPageUpdated(scrollView.currentPage, 0);
	}
	
	private TroopScrollViewItem GetItemForPage(int page)
	{
		// Takes an item from the pool and assigns its troop, which may be the null placeholder.
		TroopScrollViewItem item = scrollViewItemPool.GetObject().GetComponent<TroopScrollViewItem>();
		item.troop = troops[page];
		return item;
	}
	
	/// <summary>
	/// Two-argument form that Awake adds as the page listener; it never forces a reload.
	/// </summary>
	private void OnScrollViewPageUpdated(int page, float deviation)
	{
		OnScrollViewPageUpdated(page, deviation, false);
	}
	
	private void OnScrollViewPageUpdated(int page, float deviation, bool forceReload)
	{
		if(page == visiblePage && forceReload == false) return;
		visiblePage = page;
		
		// Loads items within 2.5 pages of the fractional scroll position and unloads the rest.
		// Example: page 4 with deviation 0.3 gives 4.3, so items 2 to 6 load; item 7 is 2.7 away
		// and unloads.
		for(int i = scrollViewItems.Count - 1; i >= 0; i--)
		{
			if(Mathf.Abs(page + deviation - i) < 2.5f)
			{
				scrollViewItems[i].Load(i, troops.Count, TroopScrollViewItem.UsageType.Hospital);
			}
			else
			{
				scrollViewItems[i].Unload();
			}
		}
		
		Troop selectedTroop = page >= 0 && page < troops.Count ? troops[page] : null;

        // With no troop selected, all tutorial triggers are withdrawn.
        if(selectedTroop == null)
        {
            if(TutorialController.RunningInstance != null)
            {
                 TutorialController.Instance.RemoveTrigger(scrollViewTrigger, true);
                 TutorialController.Instance.RemoveTrigger(troopCountTrigger, true);
				 TutorialController.Instance.RemoveTrigger(healTutorialTrigger, true);
            }
        }
        else
        {
            if(TutorialController.RunningInstance != null)
            {
                // The scroll trigger is removed and re-added with the new troop id.
                TutorialController.Instance.RemoveTrigger(scrollViewTrigger, false);
                if(troopCountTrigger.intParameter != selectedTroop.id)
                    TutorialController.Instance.RemoveTrigger(troopCountTrigger, false);

                scrollViewTrigger.intParameter = selectedTroop.id;
                troopCountTrigger.intParameter = selectedTroop.id;
				healTutorialTrigger.intParameter = selectedTroop.id;

                TutorialController.Instance.AddTrigger(scrollViewTrigger);
            }
        }

		// Both views use the troop for this page rather than re-reading scrollView.currentPage.
		UpdatePageViews(selectedTroop);
		UpdateSliderLimits(selectedTroop);
	}
	
	/// <summary>
	/// With any healing running, it picks the record finishing first, shows its label, count and
	/// speedup, and hides the heal controls. Otherwise it shows the heal controls. Either way it
	/// then refreshes the capacity, items, page and slider.
	/// </summary>
	private void UpdateDialogViews()
	{
        troopHealing = null;
        if(TroopStore.Instance.troopHealings.Count > 0)
        {
			healingInProgress = true;
			HealingTimerTracker tracker = null;
			foreach(KeyValuePair<int, TroopHealing> pair in TroopStore.Instance.troopHealings)
			{
				// Keeps the earliest completion. Example: records finishing in 300 s and 120 s
				// leave the 120 s record and its timer tracker.
				if(troopHealing == null || pair.Value.completionDate < troopHealing.completionDate)
				{
					troopHealing = pair.Value;
					tracker = (HealingTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.HEALING, pair.Key);
				}
			}

			// A record without a troop id is labelled with the generic "Troops" text.
			string troopToken = (troopHealing.troopId != null) ? TechTreeStore.Instance.techTree.troops[(int)troopHealing.troopId].name : (string)new LocalizedString("Troops");
			progressLabelText.text = string.Format((string)new LocalizedString("Healing {0}: "), troopToken);
			progressCountText.text = KrakenUtility.FormatTroopCount(troopHealing.amount);

            healingContainer.SetActive(false);
            healButton.gameObject.SetActive(false);
            freeHealButton.gameObject.SetActive(false);

            speedupContainer.SetActive(true);
            speedupButton.gameObject.SetActive(true);
            // The last argument builds the inventory speedup link for the chosen tracker.
            speedupButton.Setup(tracker, null, null, () => InventoryService.TroopHealingSpeedupLink(tracker));
        }
        else
        {
			if(healingInProgress)
			{
				healingInProgress = false;
				AudioController.Instance.PlayInterfaceTroopHealingFinished();
			}

            healingContainer.SetActive(true);
            speedupContainer.SetActive(false);
            speedupButton.gameObject.SetActive(false);
        }
		
		UpdateTroopHealingTimer();
		
		UpdateScrollViewItems();
		UpdatePageViews();
		UpdateSliderLimits();
	}
	
	private void UpdateScrollViewItems()
	{
		foreach(TroopScrollViewItem item in scrollViewItems)
		{
			// Marks only the item whose troop id matches the shown healing record.
			item.IsHealing = troopHealing != null && item.troop != null && troopHealing.troopId == item.troop.id;
		}
	}
	
	private void UpdatePageViews()
	{
		UpdatePageViews(GetSelectedTroop());
	}
	
	/// <summary>
	/// Shows stats only when the troop exists and has injured troops in the city; otherwise every
	/// stat text pops to "0".
	/// </summary>
	private void UpdatePageViews(Troop selectedTroop)
	{
		ulong cityInjuredCount = 0;
		if(selectedTroop != null) cityInjuredCount = TroopStore.Instance.GetCityInjuredTroopCount(selectedTroop.id);
		
		if(selectedTroop != null && cityInjuredCount > 0)
		{
			troopCountContainer.SetActive(true);
			noTroopContainer.SetActive(false);
			
			TroopStats stats = TroopService.GetTroopStats(selectedTroop);
			// Base stats pass through attribute queries for this troop id, so displayed values
			// include modifiers.
			float attack = AttributeStore.Instance.QuerySingleIndexed(AttributeType.ATTACK, stats.attack, AttributeContext.NONE, AttributeTarget.TROOPS, AttributeModifier.ALL, AttributeTarget.PER_TROOP, selectedTroop.id);
			float defence = AttributeStore.Instance.QuerySingleIndexed(AttributeType.DEFENCE, stats.defence, AttributeContext.NONE, AttributeTarget.TROOPS, AttributeModifier.ALL, AttributeTarget.PER_TROOP, selectedTroop.id);
			float carry = AttributeStore.Instance.QuerySingleIndexed(AttributeType.LOAD, stats.load, AttributeContext.NONE, AttributeTarget.TROOPS, AttributeModifier.ALL, AttributeTarget.PER_TROOP, selectedTroop.id);
			// March speed is scaled by 100 before it is displayed.
			float speed = AttributeStore.Instance.QuerySingleIndexed(AttributeType.MARCH_SPEED, stats.marchSpeed, AttributeContext.NONE, AttributeTarget.TROOPS, AttributeModifier.ALL, AttributeTarget.PER_TROOP, selectedTroop.id) * 100;
			
			troopCountText.AnimateTextPop(KrakenUtility.FormatDouble(cityInjuredCount, true, true), 0.15f);
			troopAttackText.AnimateTextPop(KrakenUtility.FormatDouble(attack, true, true), 0.15f);
			troopDefenceText.AnimateTextPop(KrakenUtility.FormatDouble(defence, true, true), 0.15f);
			troopGatherText.AnimateTextPop(KrakenUtility.FormatDouble(carry, true, true), 0.15f);
			troopSpeedText.AnimateTextPop(KrakenUtility.FormatDouble(speed, true, true), 0.15f);
			
			troopTitleText.AnimateTextPop(selectedTroop.name, 0.1f);
		}
		else
		{
			troopCountContainer.SetActive(false);
			noTroopContainer.SetActive(true);
			
			troopCountText.AnimateTextPop("0", 0.15f);
			troopAttackText.AnimateTextPop("0", 0.15f);
			troopDefenceText.AnimateTextPop("0", 0.15f);
			troopGatherText.AnimateTextPop("0", 0.15f);
			troopSpeedText.AnimateTextPop("0", 0.15f);
		}
	}
	
	/// <summary>
	/// Sums healing and city injured troops against the healing cap. Example: a healing of 200 plus
	/// city counts 150 and 50 shows 400 over the cap.
	/// </summary>
	public void UpdateTroopHealingTimer()
	{
		totalInjured = 0;
		foreach(TroopHealing healing in TroopStore.Instance.troopHealings.Values)
		{
			// troopHealing is reassigned on each pass and keeps the last record enumerated, which
			// then drives the progress bar.
			troopHealing = healing;
			totalInjured += troopHealing.amount;
		}
		foreach(ulong injuredTroops in TroopStore.Instance.cityInjuredTroops.Values)
		{
			totalInjured += injuredTroops;
		}

		// The cap comes from the HEALING_CAP attribute on a base of 0, truncated to int.
		int healingCap = (int)AttributeStore.Instance.Query(AttributeType.HEALING_CAP, 0.0f, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL);
		
		capacityText.text = string.Format((string)new LocalizedString("{0}/{1}"), KrakenUtility.FormatDecimal(totalInjured, KrakenUtility.NameOfNumber.k_KILO, false), KrakenUtility.FormatDecimal((long)healingCap, true, false));
		
		if(troopHealing != null) progressDriver.Setup(troopHealing.startDate, troopHealing.completionDate);
		else progressDriver.SetupEmpty();
	}
	
	private void UpdateSliderLimits()
	{
		UpdateSliderLimits(GetSelectedTroop());
	}
	
	/// <summary>
	/// Recomputes the slider range and value, free or paid mode, button and bar style, and heal
	/// tutorial triggers for the selected troop. It does nothing while any healing runs.
	/// </summary>
	private void UpdateSliderLimits(Troop selectedTroop)
	{
		if(TroopStore.Instance.troopHealings.Count > 0) return;
		
        selectedCanUseEnergy = false;

		long availableResouceUnits = 0;

		// With no troop selected, the slider covers the total injured count.
		if (selectedTroop != null) {
			selectedInjuredAmount = TroopStore.Instance.GetCityInjuredTroopCount(selectedTroop.id);
		} else {
			selectedInjuredAmount = totalInjured;
		}

		Energy energy = ResourceStore.Instance.userEnergy.GetValueOrNull((int)EnergyType.TROOP_HEAL);
		int energyCount = energy != null ? energy.DisplayedAmount : 0;

		// cancel out triggers
		if(TutorialController.Instance != null)
		{
            TutorialController.Instance.RemoveTrigger(healTutorialTrigger, true);
		}

		// Energy is tried first; if it covers at least one troop, the heal is free and the slider
		// is locked.
		if(energyCount > 0)
		{
			if (selectedTroop != null)
			{
				var troopStats = TroopService.GetTroopStats(selectedTroop);
				availableResouceUnits = GetEnergyHealableUnits(selectedTroop, troopStats , energyCount);
			}

			if(availableResouceUnits > 0)
			{
				selectedCanUseEnergy = true;

                // tutorial
                if(TutorialController.RunningInstance != null)
                {
                    healTutorialTrigger.triggerType = TutorialTrigger.TriggerType.FREE_HEAL_TRIGGER;
                    TutorialController.Instance.AddTrigger(healTutorialTrigger);
                }
			}
		}

		if(!selectedCanUseEnergy)
		{
            // An active PREVENT_AUTO_FILL hook zeroes the amount, which empties the slider.
            if(TutorialController.RunningInstance != null && TutorialController.Instance.ActiveHookCount(TutorialHook.HookType.PREVENT_AUTO_FILL) > 0)
            {
                selectedInjuredAmount = 0;
            }
            else
            {
                var resourcesDictionary = ResourceStore.Instance.displayedResources;

                // The value read here is the gold amount.
                var energyAmount = resourcesDictionary[(int)ResourceType.GOLD].amount;
                var foodAmount = resourcesDictionary[(int)ResourceType.FOOD].amount;

                if (selectedTroop != null)
                {
                    availableResouceUnits = GetHealableUnits(selectedTroop, energyAmount, foodAmount);
                }
            }

			if(availableResouceUnits > 0)
			{
                // tutorial
                if(TutorialController.RunningInstance != null)
                {
                    healTutorialTrigger.triggerType = TutorialTrigger.TriggerType.PAID_HEAL_TRIGGER;
                    TutorialController.Instance.AddTrigger(healTutorialTrigger);
                }
			}
		}

		
		// Only paid heals with something to heal let the player drag the slider.
		sliderMenu.sliderInteractable = selectedInjuredAmount > 0 && !selectedCanUseEnergy;
		
		sliderMenu.minValue = 0;
		// Example: 80 injured with resources for 30 gives max 80 and value 30; resources for none
		// still give value 1.
		if(selectedInjuredAmount > 0)
		{
			sliderMenu.maxValue = Mathf.Max(1, selectedInjuredAmount);
			sliderMenu.currentValue = Mathf.Max(1, availableResouceUnits);
		}
		else
		{
			sliderMenu.maxValue = 1;
			sliderMenu.currentValue = 0;
		}

		// A free heal swaps in the free button and a purple bar; otherwise the paid button and a
		// green bar are shown.
		if(selectedInjuredAmount > 0 && selectedCanUseEnergy) 
		{
            healButton.gameObject.SetActive(false);
            freeHealButton.gameObject.SetActive(true);
            sliderBar.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_PURPLE, ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_LIGHT);
		} 
		else
		{
            healButton.gameObject.SetActive(true);
            freeHealButton.gameObject.SetActive(false);
            sliderBar.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_GREEN, ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_LIGHT);
		}

		// Refreshes the cost text and the heal button's actionable state for the new value.
		OnSliderValueChanged(sliderMenu.currentValue);
	}
	
	private void UpdateSliderText()
	{
		UpdateSliderText(GetSelectedTroop());
	}
	
	/// <summary>
	/// Shows placeholder text when there is nothing to heal. Otherwise it fills count, maximum,
	/// time and costs from the slider, coloring any cost above the displayed resource amount with
	/// the warning color.
	/// </summary>
	private void UpdateSliderText(Troop selectedTroop)
	{
		if(selectedTroop == null || selectedInjuredAmount == 0)
		{
			healCostLayout.gameObject.SetActive(false);
			healTextLayout.SetActive(true);
			
			healingCountText.text = "0";
			healingMaxText.text = (string)new LocalizedString("/0");
			return;
		}
		
		healingCountText.text = KrakenUtility.FormatDouble(sliderMenu.currentValue, true, true);
		healingMaxText.text = string.Format((string)new LocalizedString("/{0}"), KrakenUtility.FormatDouble(sliderMenu.maxValue, true, true));
		
		ColorAssetContainer colorAsset = AssetContainerController.Instance.colorAsset;
		
		// The count is floored and kept at least 1, so costs are never shown for zero troops.
		long count = (long)Mathf.Floor(sliderMenu.currentValue);
		count = Math.Max(count, 1);
		
		int goldCost = GetGoldCost(selectedTroop, count);
		int foodCost = GetFoodCost(selectedTroop, count);
		int time = GetHealingTime(selectedTroop, count);

		if(selectedCanUseEnergy)
		{
			// A free energy heal is shown as taking no time.
			time = 0;
		}

		healingTimeText.text = KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(time));
		
		healCostLayout.gameObject.SetActive(true);
		healTextLayout.SetActive(false);
		
		ObservableDictionary<int, Resource> resources = ResourceStore.Instance.displayedResources;
		Color goldCostColor = resources[(int)ResourceType.GOLD].amount >= goldCost ? Color.white : colorAsset.textWarning;
		Color foodCostColor = resources[(int)ResourceType.FOOD].amount >= foodCost ? Color.white : colorAsset.textWarning;
		healCostLayout.Setup(goldCost, foodCost, goldCostColor, foodCostColor);
	}
	
	/// <summary>
	/// A per-troop cost of zero or less leaves that resource's unit count at 0, and the result
	/// never exceeds the city injured count for the troop.
	/// </summary>
	private static long GetHealableUnits(Troop troop, float res1, float res2)
	{
		ulong troopCount = TroopStore.Instance.cityInjuredTroops.GetValueOrDefault(troop.id);
		long res1Units = 0;
		long res2Units = 0;
		if (troop.healingRes1 > 0) res1Units = (long)Mathf.Floor(res1 / troop.healingRes1);
		if (troop.healingRes2 > 0) res2Units = (long)Mathf.Floor(res2 / troop.healingRes2);
		
		return (long)Mathf.Min(troopCount, Mathf.Max(res1Units, res2Units));
	}

	private static long GetEnergyHealableUnits(Troop troop, TroopStats troopStats, int energyAmount)
	{
		ulong troopCount = TroopStore.Instance.cityInjuredTroops.GetValueOrDefault(troop.id);
		return (long)Mathf.Min(troopCount, Mathf.Floor((energyAmount/troopStats.attack)));
	}
	
	/// <summary>
	/// Base cost is healingRes1 times the amount, passed through the HEALING_COST attribute for the
	/// troop and truncated. Example: 10 per troop times 30 gives a base of 300 before modifiers.
	/// </summary>
	private static int GetGoldCost(Troop troop, long amount)
	{
		AttributeTarget attributeTarget = AttributeStore.Instance.GetAttributeTarget(troop);
		return (int)AttributeStore.Instance.QuerySingleIndexed(AttributeType.HEALING_COST, troop.healingRes1 * amount, AttributeContext.NONE, attributeTarget, AttributeModifier.ALL, AttributeTarget.PER_TROOP, troop.id);
	}
	
	/// <summary>
	/// Same as the gold cost, but using healingRes2.
	/// </summary>
	private static int GetFoodCost(Troop troop, long amount)
	{
		AttributeTarget attributeTarget = AttributeStore.Instance.GetAttributeTarget(troop);
		return (int)AttributeStore.Instance.QuerySingleIndexed(AttributeType.HEALING_COST, troop.healingRes2 * amount, AttributeContext.NONE, attributeTarget, AttributeModifier.ALL, AttributeTarget.PER_TROOP, troop.id);
	}
	
	/// <summary>
	/// Result is in seconds; UpdateSliderText passes it to TimeSpan.FromSeconds.
	/// </summary>
	private static int GetHealingTime(Troop troop, long amount)
	{
		AttributeTarget attributeTarget = AttributeStore.Instance.GetAttributeTarget(troop);
		return (int)AttributeStore.Instance.QuerySingleIndexed(AttributeType.HEALING_TIMER, troop.healingTime * amount, AttributeContext.NONE, attributeTarget, AttributeModifier.ALL, AttributeTarget.PER_TROOP, troop.id);
	}
	
	public void OnSliderValueChanged(float value)
	{
		UpdateSliderText();

		if(TutorialController.RunningInstance != null)
		{
			// The count trigger is present only while the slider sits exactly at its maximum.
			if(sliderMenu.currentValue == sliderMenu.maxValue)
				TutorialController.Instance.AddTrigger(troopCountTrigger);
			else
				TutorialController.Instance.RemoveTrigger(troopCountTrigger, true);
		}

		// Healing needs an injured amount and a positive slider value.
		healButton.Actionable = selectedInjuredAmount > 0 && sliderMenu.currentValue > 0;
	}
	
	public void OnHealClicked()
    {
		// Floors the slider value and clamps it to zero or more before converting it to ulong.
		ulong injuredAmount = (ulong)Mathf.Max(Mathf.FloorToInt(sliderMenu.currentValue), 0);
		// The item is captured at click time, so the flare plays on the clicked page even if the
		// page changes before the callback.
		TroopScrollViewItem item = GetSelectedScrollViewItem();
		// selectedCanUseEnergy tells the service whether this is the free energy heal.
		TroopService.HealTroops(gameObject, GetSelectedTroop(), injuredAmount, selectedCanUseEnergy, () =>
		{
			if(item != null) 
			{
				item.PlayFlareFx();
				AudioController.Instance.PlayInterfaceTroopHealingStarted();
			}
		});
	}

	public void OnHealUnactionableClicked()
	{
		// Uses the total city injured count to choose between "no selection" and "no injured
		// troops".
		if(TroopStore.Instance.GetCityInjuredTroopCount() > 0)
		{
			KrakenScreenController.Instance.ShowAlertModal((string)new LocalizedString("No Troops Selected!"), (string)new LocalizedString("You must select at least 1 troop to heal them."));
		}
		else
		{
			KrakenScreenController.Instance.ShowAlertModal((string)new LocalizedString("No Injured Troops!"), (string)new LocalizedString("You don't have any injured troops to heal. Injured troops come from PVP combat."));
		}
	}
}
