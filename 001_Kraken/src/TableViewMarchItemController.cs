/*
 * An expandable table cell for one march. It shows a title, a progress timer, a troop breakdown, a
 * target, and recall, speed-up and send-back buttons. Setup binds the march and its timer trackers
 * and decides which buttons to show, then calls RefreshContent. RefreshContent rebuilds the troop
 * rows from an object pool. A march-delay tracker is observed so that the title switches to
 * "Marching" when the delay finishes. Button clicks send the march to the parent controller, which
 * is reached through the expansion delegate. The arrow toggles expansion through a coroutine, and
 * the arrow stays disabled until the toggle completes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Tacticsoft;
using System.Collections;
using System.Collections.Generic;

public class TableViewMarchItemController : ExpandableTableViewCell
{
	public TextMeshProUGUI title;
	public LayoutElement progress;
	public ProgressBarTimerDriver timer;

	public TextMeshProUGUI totalTroopTitle;
	public TextMeshProUGUI totalTroopValue;
	public Button arrowButton;

	[Space]
	public GameObject detailedContentContainer;
	public GameObject troopDetailContainer;
	public ObjectPool troopDetailItemPool;
	public TextMeshProUGUI targetName;
	public ButtonStyleController recallButton;
	public ButtonStyleController speedupButton;
	public ButtonStyleController sendbackButton;
	public GameObject buttonContainer;

	private March march;
	private AbstractTimerTracker delayedTracker;
	private LayoutElement _layoutElement;
	/// <summary>
	/// Rows taken from troopDetailItemPool. It is cleared together with the pool reset in
	/// RefreshContent.
	/// </summary>
	private IList<TroopActivityDialogTroopDetailItemController> troopDetailItems = new List<TroopActivityDialogTroopDetailItemController>();

	public March March { get { return march; } }
	/// <summary>
	/// Replacing the tracker or setting it to null removes the old state observer, so a reused cell
	/// stops getting timer updates for its previous march.
	/// </summary>
	private AbstractTimerTracker DelayedTracker
	{
		get
		{
			return delayedTracker;
		}
		set
		{
			if (delayedTracker != null && delayedTracker != value)
			{
				delayedTracker.RemoveStateObservation(OnTimerStateUpdate);
			}
			delayedTracker = value;
		}
	}

	/// <summary>
	/// The component lookup runs once and the result is cached.
	/// </summary>
	public LayoutElement layoutElement
	{
		get
		{
			if (_layoutElement == null)
			{
				_layoutElement = GetComponent<LayoutElement>();
			}
			return _layoutElement;
		}
	}

	public void Setup(March march, ITableViewExpansionStateDelegate parent, int row, bool isExpanded = false)
	{
		base.Setup(parent, row);

		this.march = march;
		this.expansionDelegate = parent;

		// The progress bar is hidden for a defensive march that is already at its site, and for a
		// joined rally that is already in its activity.
		bool discardProgress = (march.marchType == MarchType.USER_DEFENSIVE && march.inSite) ||
		                       (march.marchType == MarchType.USER_RALLY_JOIN && march.inActivity);
		progress.gameObject.SetActive(!discardProgress);
		bool isDelayed;
		// If the first tracker is delayed, it is both the shown timer and the delay tracker.
		// Otherwise the delay tracker is requested separately, with the second argument set to
		// true.
		var tracker = RealmStore.Instance.GetMarchTracker(march, false, out isDelayed);
		timer.Setup(tracker);
		if (isDelayed)
		{
			DelayedTracker = tracker;
		}
		else
		{
			DelayedTracker = RealmStore.Instance.GetMarchTracker(march, true, out isDelayed);
		}

		// Only a march-delay tracker is observed. Other timer types leave the title alone.
		if (DelayedTracker != null && DelayedTracker.GetTimerType() == TimerType.REALM_MARCH_DELAY) {
			DelayedTracker.ObserveState(OnTimerStateUpdate);
		}

		if (march.OwnedByMe)
		{
			title.text = march.shortAction;
		}
		else
		{
			title.text = march.displayName;
		}

		speedupButton.gameObject.SetActive(march.speedable);
		Activity activity = null;
		// A rally initiator cannot recall once its activity exists in the store. Without a target
		// activity key, the lookup is skipped and recall stays allowed.
		if (march.isRallyInitiator)
		{
			var activityKey = RealmObject.GetObjectKeyOrNull(ObjectType.ACTIVITY, march.targetActivityId);
			if (activityKey != null)
			{
				RealmStore.Instance.activities.TryGetValue(activityKey, out activity);
			}
		}
		recallButton.gameObject.SetActive(march.recallable && (!march.isRallyInitiator || activity == null));
		sendbackButton.gameObject.SetActive(march.sendbackable);

		// activeSelf reflects the three flags just set. The container is hidden when no button is
		// shown.
		buttonContainer.SetActive(speedupButton.gameObject.activeSelf || recallButton.gameObject.activeSelf || sendbackButton.gameObject.activeSelf);

		// The stored expansion state is applied instantly, with no tween.
		if (expansionControl != null)
		{
			if (isExpanded)
			{
				expansionControl.InstantExpand();
			}
			else
			{
				expansionControl.InstantCollapse(true);
			}
		}

		// A recycled cell may have been disabled in the middle of a toggle, so the arrow is turned
		// back on.
		arrowButton.interactable = true;

		RefreshContent();
	}

	private void OnTimerStateUpdate(TimerState state)
	{
		if (state == TimerState.STATE_FINISHED)
		{
			DelayedTracker = null;
			title.text = (LocalizedString)"Marching";
		}
	}

	/// <summary>
	/// The cell collapses, and it stops observing the delay timer while inactive.
	/// </summary>
	protected override void OnDisable()
	{
		base.OnDisable();

		if (expansionControl != null)
		{
			expansionControl.InstantCollapse(false);
		}

		DelayedTracker = null;
	}

	public bool IsAnimating()
	{
		return expansionControl != null && expansionControl.IsTweening();
	}

	private void RefreshContent()
	{
		troopDetailItemPool.Reset();
		troopDetailItems.Clear();

		ulong total = 0;
		ulong totalInjured = 0;
		if (march.components != null)
		{
			var goodTroops = new List<KeyValuePair<int, ulong>>();
			var badTroops = new List<KeyValuePair<int, ulong>>();
			// Only troop and injured-troop components are counted, and injured troops are not
			// added to total. Healthy rows come first. Only when injured troops exist are a
			// highlighted "Injured Troops" row and their rows added.
			foreach (var component in march.components)
			{
				if (component.componentType == RealmComponentType.TROOP)
				{
					var troop = component.AsTroopItem();
					total += troop.amount;
					goodTroops.Add(new KeyValuePair<int, ulong>(troop.troopId, troop.amount));
				}
				else if (component.componentType == RealmComponentType.INJURED_TROOP)
				{
					var injuredTroops = component.AsInjuredTroopItem();
					totalInjured += injuredTroops.amount;
					badTroops.Add(new KeyValuePair<int, ulong>(injuredTroops.troopId, injuredTroops.amount));
				}
			}
			AddTroopDetails(goodTroops);
			if (totalInjured > 0)
			{
				AddTroopDetail(((LocalizedString)"Injured Troops"), totalInjured, true);
				AddTroopDetails(badTroops);
			}
		}

		// Fallback for when no troop rows were added: a configured name for this object type
		// becomes a single row of 1, and that row is counted in total.
		if (troopDetailItems.Count == 0 && ConfigStore.Instance.marchComponentTroopNameOverrides != null && ConfigStore.Instance.marchComponentTroopNameOverrides.Count > 0)
		{
			string marchCompTroopName;
			if (ConfigStore.Instance.marchComponentTroopNameOverrides.TryGetValue(march.objectType.ToString(), out marchCompTroopName))
			{
				AddTroopDetail(marchCompTroopName, 1, false);
				++total;
			}
		}

		// Example: 100 healthy and 5 injured troops on a non-defensive march shows "Survived
		// Troops: 100". A defensive march always shows "Defending Troops".
		LocalizedString title = "Total Troops";
		if (march.marchType == MarchType.USER_DEFENSIVE)
		{
			title = "Defending Troops";
		}
		else if (totalInjured > 0 || total == 0)
		{
			title = "Survived Troops";
		}
		totalTroopTitle.text = (string) title;
		totalTroopValue.text = KrakenUtility.FormatTroopCount(total);

		var colorAsset = AssetContainerController.Instance.colorAsset;
		string targetNameString = KrakenUtility.FormatUsernameWithColor(march.targetName, march.targetGroupId, march.targetGroupTag, colorAsset.titleNormal, colorAsset.textClan, colorAsset.textOther);
		// Another player's static offensive march against the current user's own realm shows a
		// warning. A returning march shows the current user as its target.
		if (!march.OwnedByMe && march.marchType == MarchType.USER_OFFENSIVE_STATIC && march.destinationSiteObjectType == ObjectType.USER_REALM && march.destinationSiteObjectId == UserStore.Instance.gameUser.userId)
		{
			targetNameString = (LocalizedString)"Attacking Your City!";
		}
		else if (march.returning)
		{
			targetNameString = KrakenUtility.FormatUsernameWithColor(UserStore.Instance.gameUser.username, GroupStore.Instance.groupId, GroupStore.Instance.groupTag, colorAsset.titleNormal, colorAsset.textClan, colorAsset.textOther);
		}
		targetName.text = targetNameString;
	}

	private void AddTroopDetails(List<KeyValuePair<int, ulong>> troops)
	{
		// Troop ids missing from the tech tree get no row.
		foreach (KeyValuePair<int, ulong> pair in troops)
		{
			Troop troopRule = null;
			TechTreeStore.Instance.techTree.troops.TryGetValue(pair.Key, out troopRule);
			if (troopRule != null)
			{
				AddTroopDetail(troopRule.name, pair.Value, false);
			}
		}
	}

	private void AddTroopDetail(string troopName, ulong amount, bool turnOnBackground)
	{
		TroopActivityDialogTroopDetailItemController troopDetailItemController = troopDetailItemPool.GetObject<TroopActivityDialogTroopDetailItemController>();
		troopDetailItemController.Setup(troopName, amount, turnOnBackground);
		// After reparenting, the scale is reset to one.
		troopDetailItemController.transform.SetParent(troopDetailContainer.transform);
		troopDetailItemController.transform.localScale = Vector3.one;
		troopDetailItems.Add(troopDetailItemController);
	}

	public void OnRecallButtonClicked()
	{
		// The expansion delegate must be the march parent controller. Otherwise the click is only
		// logged.
		var parent = expansionDelegate as TableViewMarchItemControllerParentBaseController;
		if (parent != null)
		{
			parent.RecallMarch(march);
		}
		else
		{
			Debug.LogError("OnRecallButtonClicked - Parent is invalid. Should not happen.");
		}
	}

	public void OnSpeedupButtonClicked()
	{
		var parent = expansionDelegate as TableViewMarchItemControllerParentBaseController;
		if (parent != null)
		{
			parent.SpeedupMarch(march);
		}
		else
		{
			Debug.LogError("OnSpeedupButtonClicked - Parent is invalid. Should not happen.");
		}
	}

	public void OnSendbackButtonClicked()
	{
		var parent = expansionDelegate as TableViewMarchItemControllerParentBaseController;
		if (parent != null)
		{
			parent.SendbackMarch(march);
		}
		else
		{
			Debug.LogError("OnSendbackButtonClicked - Parent is invalid. Should not happen.");
		}
	}

	public void OnArrowClicked()
	{
		arrowButton.interactable = false;
		StartCoroutine(ToggleExpansionCoroutine());
	}

	/// <summary>
	/// When the cell is collapsed, the details are kept active at zero scale for one frame, then
	/// restored and deactivated before the toggle. The completion callback re-enables the arrow.
	/// </summary>
	private IEnumerator ToggleExpansionCoroutine()
	{
		if (!expansionDelegate.IsExpanded(row))
		{
			detailedContentContainer.SetActive(true);
			detailedContentContainer.transform.localScale = Vector3.zero;
			yield return null;
			detailedContentContainer.transform.localScale = Vector3.one;
			detailedContentContainer.SetActive(false);
		}
		var complete = new System.Action(() =>
		{
			arrowButton.interactable = true;
		});
		ToggleExpansion(null, complete);
	}

	public void OnTargetViewButtonClicked()
	{
		// This moves the realm view to the march's destination coordinates.
		NavigationController.Instance.ViewTargetInRealm(march.destinationX, march.destinationY, null, null);
	}

	public void OnAvatarClicked()
	{
		// The profile opens only if the march has an owner id. Otherwise the click is logged.
		if (march.ownerUserId.HasValue)
		{
			ProfileService.ProfileLink(march.ownerUserId.Value);
		}
		else
		{
			Debug.LogError("TroopActivityDialogMarchItemController - OnAvatarClicked - march.ownerUserId does not have a value. Should not happen");
		}
	}
}
