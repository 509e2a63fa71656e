/*
 * Lets the player spend speedup tokens on one running timer and shows that timer's progress bar,
 * title and speedup button. Setup takes a single timer tracker and keeps it as the generic
 * tracker. It then passes the tracker to the TrySetup methods in a fixed order; the first one that
 * matches the tracker's concrete type and finds its store record fills in the title, progress bar
 * and button. OnShow runs after Setup: it subscribes to item changes and timer state and turns off
 * completion toasts for that timer type, and OnHide undoes both. When the timer finishes or is
 * cleaned, OnTimerStateUpdate turns the toasts back on, releases the tracker and closes the
 * inventory dialog.
 */
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.UI;
using DG.Tweening;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Tacticsoft;
using UnityEngine;

public class SpeedupInventoryController : AbstractInventoryController
{
	public TMPro.TextMeshProUGUI titleText;

	public ProgressBarTimerDriver progressBarTimerDriver;

	public ButtonStyleTimerDriver speedupButton;

	[Header("Displays")]
	public UIBuildingController landDisplay;

	public ResearchInventoryDisplayController researchDisplay;

	public TroopTrainingInventoryDisplayController troopTrainingDisplay;

	public TroopHealingInventoryDisplayController troopHealingDisplay;

	/// <summary>
	/// The speedup tokens the player owns, with one table row per entry; the list is refilled from
	/// the item store and re-sorted on each item update.
	/// </summary>
	private List<InventoryCounterUnit> speedupTokens = new List<InventoryCounterUnit>(16);

	/// <summary>
	/// The tracker passed to Setup, kept even when no TrySetup method accepts it; TargetValue,
	/// toast toggling and the state observation all read it, and it becomes null once the timer
	/// finishes or is cleaned.
	/// </summary>
	private AbstractTimerTracker abstractTimerTracker;

	/// <summary>
	/// Each typed tracker field is set by the as-cast in its TrySetup method, so a tracker of
	/// another type leaves it null; Use, OnShow and OnHide test these fields in this order to
	/// choose a branch.
	/// </summary>
	private ConstructionTimerTracker constructionTimerTracker;

	private ExplorationTimerTracker explorationTimerTracker;

	private ResearchTimerTracker researchTimerTracker;

	private TrainingTimerTracker trainingTimerTracker;

	private HealingTimerTracker healingTimerTracker;

	private HeroTierTimerTracker heroTierTimerTracker;

	/// <summary>
	/// Maps each timer type to its completion toast category; DisableToasts and EnableToasts look
	/// up this map, and a timer type that is not listed leaves toasts untouched.
	/// </summary>
	private Dictionary<TimerType, ToastType> toastMapping = new Dictionary<TimerType, ToastType>
	{
		{
			TimerType.CONSTRUCTION,
			ToastType.ConstructionComplete
		},
		{
			TimerType.EXPLORATION,
			ToastType.ExploreComplete
		},
		{
			TimerType.RESEARCH,
			ToastType.ResearchComplete
		},
		{
			TimerType.TRAINING,
			ToastType.TroopTrainingComplete
		},
		{
			TimerType.HEALING,
			ToastType.TroopHealingComplete
		},
		{
			TimerType.HERO_TIER,
			ToastType.HeroTieredUp
		}
	};

	/// <summary>
	/// While a tracker is held, the target is that timer's remaining time; once OnTimerStateUpdate
	/// clears the field, the base value is used instead.
	/// </summary>
	public override float TargetValue => (!(abstractTimerTracker != null)) ? base.TargetValue : abstractTimerTracker.GetTimeRemaining();

	/// <summary>
	/// Sends the token spend to the service that matches whichever typed tracker Setup left set,
	/// and the sound plays only from that service's completion callback; if no typed tracker is
	/// set, nothing is sent.
	/// </summary>
	public override void Use(InventoryCounterUnit inventoryCounterUnit, int amount)
	{
		// Shared success action; its JObject argument is ignored, so every branch passes null.
		Action<JObject> successCallback = delegate
		{
			AudioController.Instance.PlayInterfaceInventorySpeedupUsed();
		};
		if (constructionTimerTracker != null)
		{
			LandService.ConstructionSpeedupToken(base.gameObject, constructionTimerTracker, inventoryCounterUnit.id, amount, delegate
			{
				successCallback(null);
			});
		}
		else if (explorationTimerTracker != null)
		{
			LandService.ExplorationSpeedupToken(base.gameObject, explorationTimerTracker, inventoryCounterUnit.id, amount, delegate
			{
				successCallback(null);
			});
		}
		else if (researchTimerTracker != null)
		{
			ResearchService.ResearchSpeedupToken(base.gameObject, researchTimerTracker, inventoryCounterUnit.id, amount, delegate
			{
				successCallback(null);
			});
		}
		else if (trainingTimerTracker != null)
		{
			TroopService.TrainingSpeedupToken(base.gameObject, trainingTimerTracker, inventoryCounterUnit.id, amount, delegate
			{
				successCallback(null);
			});
		}
		else if (healingTimerTracker != null)
		{
			TroopService.HealingSpeedupToken(base.gameObject, healingTimerTracker, inventoryCounterUnit.id, amount, delegate
			{
				successCallback(null);
			});
		}
		else if (heroTierTimerTracker != null)
		{
			HeroService.HeroTierSpeedupToken(base.gameObject, heroTierTimerTracker, inventoryCounterUnit.id, amount, delegate
			{
				successCallback(null);
			});
		}
	}

	public override void Setup(params object[] args)
	{
		// Setup can run again on a reused controller, so the displays are cleaned and every typed
		// tracker and the previous state observation are dropped before the new argument is
		// examined.
		Clean();
		constructionTimerTracker = null;
		explorationTimerTracker = null;
		researchTimerTracker = null;
		trainingTimerTracker = null;
		healingTimerTracker = null;
		heroTierTimerTracker = null;
		if (abstractTimerTracker != null)
		{
			abstractTimerTracker.RemoveStateObservation(OnTimerStateUpdate);
			abstractTimerTracker = null;
		}
		bool accepted = false;
		// Only a single-argument call is examined; any other count, or an argument that is not a
		// tracker (the as-cast yields null and every TrySetup returns false), ends in the error
		// log.
		if (args.Length == 1)
		{
			AbstractTimerTracker abstractTimerTracker = args[0] as AbstractTimerTracker;
			this.abstractTimerTracker = abstractTimerTracker;
			// Each TrySetup runs only while nothing has accepted yet, so the first match wins;
			// each one also assigns its typed field from the cast, which leaves that field null
			// when the type differs.
			if (!accepted)
			{
				accepted = TrySetupConstruction(abstractTimerTracker);
			}
			if (!accepted)
			{
				accepted = TrySetupExploration(abstractTimerTracker);
			}
			if (!accepted)
			{
				accepted = TrySetupResearch(abstractTimerTracker);
			}
			if (!accepted)
			{
				accepted = TrySetupTroopTraining(abstractTimerTracker);
			}
			if (!accepted)
			{
				accepted = TrySetupTroopHealing(abstractTimerTracker);
			}
			if (!accepted)
			{
				accepted = TrySetupHeroTier(abstractTimerTracker);
			}
		}
		if (!accepted)
		{
			JALMELIO.Utility.Logging.LogError("could not convert argument to anything that accepts speedups");
		}
	}

	/// <summary>
	/// Accepts a construction tracker only when its ID is found in the land store and that land has
	/// a construction; otherwise it returns false, but the typed field keeps the cast result.
	/// </summary>
	private bool TrySetupConstruction(AbstractTimerTracker abstractTimerTracker)
	{
		bool accepted = false;
		constructionTimerTracker = (abstractTimerTracker as ConstructionTimerTracker);
		if (constructionTimerTracker != null)
		{
			int landId = constructionTimerTracker.ID;
			Land land;
			if (!Singleton<LandStore>.Instance.lands.TryGetValue(landId, out land))
			{
				return accepted;
			}
			if (land.construction != null)
			{
				int level = land.construction.level;
				progressBarTimerDriver.Setup(constructionTimerTracker);
				Building building = Singleton<TechTreeStore>.Instance.techTree.buildings[land.construction.levelRegenUnitId];
				// A construction level of zero or less falls back to the built level; e.g.
				// construction level 0 with built level 3 shows 3 with the Upgrading text, and
				// only a result of 0 or less picks Constructing.
				int displayedLevel = (level <= 0) ? land.userBuilding.level : land.construction.level;
				string format = displayedLevel <= 0 ? ((string)new LocalizedString("Constructing {0} - level {1}")) : ((string)new LocalizedString("Upgrading {0} - level {1}"));
				titleText.text = string.Format(format, building.name, displayedLevel);
				// After the tracker and a null argument come four callbacks: a help request, then
				// three calls to the same speedup service that play the speedup, free-speedup and
				// completed sounds respectively.
				speedupButton.Setup(constructionTimerTracker, null, delegate
				{
					AudioController.Instance.PlayInterfaceGenericHelpButton();
					TimerService.RequestConstructionTimerHelp(base.gameObject, constructionTimerTracker);
				}, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextUpgradeButtonSpeedup();
					LandService.ConstructionSpeedup(base.gameObject, constructionTimerTracker);
				}, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextUpgradeButtonSpeedupFree();
					LandService.ConstructionSpeedup(base.gameObject, constructionTimerTracker);
				}, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextUpgradeButtonCompleted();
					LandService.ConstructionSpeedup(base.gameObject, constructionTimerTracker);
				});
				accepted = true;
			}
		}
		return accepted;
	}

	private bool TrySetupExploration(AbstractTimerTracker abstractTimerTracker)
	{
		bool accepted = false;
		explorationTimerTracker = (abstractTimerTracker as ExplorationTimerTracker);
		if (explorationTimerTracker != null)
		{
			int landId = explorationTimerTracker.ID;
			Land land;
			if (!Singleton<LandStore>.Instance.lands.TryGetValue(landId, out land))
			{
				return accepted;
			}
			if (land.exploration != null)
			{
				progressBarTimerDriver.Setup(explorationTimerTracker);
				// Exploration uses a fixed title; unlike construction, no building name or level
				// is shown.
				titleText.text = (string)new LocalizedString("Clearing corpses");
				speedupButton.Setup(explorationTimerTracker, null, delegate
				{
					AudioController.Instance.PlayInterfaceGenericHelpButton();
					TimerService.RequestExplorationTimerHelp(base.gameObject, explorationTimerTracker);
				}, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextExploreButtonSpeedup();
					LandService.ExplorationSpeedup(base.gameObject, explorationTimerTracker);
				}, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextExploreButtonSpeedupFree();
					LandService.ExplorationSpeedup(base.gameObject, explorationTimerTracker);
				}, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextUpgradeButtonCompleted();
					LandService.ExplorationSpeedup(base.gameObject, explorationTimerTracker);
				});
				accepted = true;
			}
		}
		return accepted;
	}

	private bool TrySetupResearch(AbstractTimerTracker timerTracker)
	{
		bool accepted = false;
		researchTimerTracker = (timerTracker as ResearchTimerTracker);
		if (researchTimerTracker != null)
		{
			// Researches are keyed by the tracker ID; if there is no entry, this tracker is
			// rejected.
			if (!Singleton<RequirementStore>.Instance.researches.TryGetValue(researchTimerTracker.ID, out Research research))
			{
				return accepted;
			}
			if (research != null)
			{
				progressBarTimerDriver.Setup(researchTimerTracker);
				// Formats in two steps: the localized pattern first takes the requirement's
				// NameFormat, and the result is then used as a format for the name and level; e.g.
				// a NameFormat of "{0} {1}" gives "Researching {0} {1}", which is then filled with
				// the name and level.
				string arg = string.Format((string)new LocalizedString("Researching {0}"), research.Requirement.NameFormat);
				titleText.text = string.Format(arg, research.Requirement.name, research.level);
				speedupButton.Setup(timerTracker, null, delegate
				{
					AudioController.Instance.PlayInterfaceGenericHelpButton();
					TimerService.RequestResearchTimerHelp(base.gameObject, researchTimerTracker);
				}, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextUpgradeButtonSpeedup();
					ResearchService.ResearchSpeedup(base.gameObject, researchTimerTracker);
				}, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextUpgradeButtonSpeedupFree();
					ResearchService.ResearchSpeedup(base.gameObject, researchTimerTracker);
				}, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextUpgradeButtonCompleted();
					ResearchService.ResearchSpeedup(base.gameObject, researchTimerTracker);
				});
				accepted = true;
			}
		}
		return accepted;
	}

	private bool TrySetupTroopTraining(AbstractTimerTracker timerTracker)
	{
		bool accepted = false;
		trainingTimerTracker = (timerTracker as TrainingTimerTracker);
		if (trainingTimerTracker != null)
		{
			if (!Singleton<TroopStore>.Instance.troopTrainings.TryGetValue(trainingTimerTracker.ID, out TroopTraining training))
			{
				return accepted;
			}
			if (training != null)
			{
				progressBarTimerDriver.Setup(trainingTimerTracker);
				titleText.text = string.Format((string)new LocalizedString("Training {0}"), training.ToString());
				// Training passes null for both the second argument and the help slot and gives
				// only one further callback, which calls the training speedup.
				speedupButton.Setup(timerTracker, null, null, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextUpgradeButtonSpeedup();
					TroopService.TrainingSpeedup(base.gameObject, trainingTimerTracker);
				});
				accepted = true;
			}
		}
		return accepted;
	}

	private bool TrySetupTroopHealing(AbstractTimerTracker timerTracker)
	{
		bool accepted = false;
		healingTimerTracker = (timerTracker as HealingTimerTracker);
		if (healingTimerTracker != null)
		{
			if (!Singleton<TroopStore>.Instance.troopHealings.TryGetValue(healingTimerTracker.ID, out TroopHealing healing))
			{
				return accepted;
			}
			if (healing != null)
			{
				progressBarTimerDriver.Setup(healingTimerTracker);
				titleText.text = string.Format((string)new LocalizedString("Healing {0}"), healing.ToString());
				// Healing, like training, has no help callback and gives a single speedup
				// callback.
				speedupButton.Setup(healingTimerTracker, null, null, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextUpgradeButtonSpeedup();
					TroopService.HealingSpeedup(base.gameObject, healingTimerTracker);
				});
				accepted = true;
			}
		}
		return accepted;
	}

	private bool TrySetupHeroTier(AbstractTimerTracker timerTracker)
	{
		bool accepted = false;
		heroTierTimerTracker = (timerTracker as HeroTierTimerTracker);
		if (heroTierTimerTracker != null)
		{
			// Hero tier timers look up the user's hero by the model's heroType rather than the
			// tracker ID, and expectedValue is shown as the target tier.
			HeroTierTimer model = heroTierTimerTracker.Model;
			if (!Singleton<HeroStore>.Instance.userHeroes.TryGetValue(model.heroType, out UserHero userHero))
			{
				return false;
			}
			if (userHero != null)
			{
				progressBarTimerDriver.Setup(heroTierTimerTracker);
				titleText.text = string.Format((string)new LocalizedString("Evolving {0} to tier {1}"), userHero.HeroTier.name, model.expectedValue);
				speedupButton.Setup(timerTracker, null, delegate
				{
					AudioController.Instance.PlayInterfaceGenericHelpButton();
					TimerService.RequestHeroTierTimerHelp(base.gameObject, heroTierTimerTracker);
				}, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextUpgradeButtonSpeedup();
					HeroService.HeroTierSpeedup(base.gameObject, heroTierTimerTracker);
				}, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextUpgradeButtonSpeedupFree();
					HeroService.HeroTierSpeedup(base.gameObject, heroTierTimerTracker);
				}, delegate
				{
					AudioController.Instance.PlayInterfaceCityContextUpgradeButtonCompleted();
					HeroService.HeroTierSpeedup(base.gameObject, heroTierTimerTracker);
				});
				accepted = true;
			}
		}
		return accepted;
	}

	public override void OnShow()
	{
		// Subscribes before the first fill so that later item changes reload the table; the first
		// fill skips the reload and leaves it to the DelayedTableRefresh coroutine started next.
		Singleton<ItemStore>.Instance.userItems.Observe(OnUserItemsUpdate);
		OnUserItemsUpdate(refreshTable: false);
		StartCoroutine(DelayedTableRefresh());
		if (abstractTimerTracker != null)
		{
			// Completion toasts for this timer type stay off while the dialog is open; OnHide or
			// OnTimerStateUpdate turns them back on.
			abstractTimerTracker.ObserveState(OnTimerStateUpdate, true);
			DisableToasts(abstractTimerTracker);
		}
		// Exploration and hero tier timers have no extra display, and the land display receives
		// the generic tracker rather than the typed one.
		if (constructionTimerTracker != null)
		{
			landDisplay.Setup(abstractTimerTracker);
		}
		else if (researchTimerTracker != null)
		{
			researchDisplay.Setup(researchTimerTracker);
		}
		else if (trainingTimerTracker != null)
		{
			troopTrainingDisplay.Setup(trainingTimerTracker);
		}
		else if (healingTimerTracker != null)
		{
			troopHealingDisplay.Setup(healingTimerTracker);
		}
	}

	protected void DisableToasts(AbstractTimerTracker timerTracker)
	{
		if (timerTracker != null && toastMapping.TryGetValue(timerTracker.GetTimerType(), out var toastType))
		{
			KrakenScreenController.Instance.toastOverlay.DisableCategory(toastType);
		}
	}

	protected void EnableToasts(AbstractTimerTracker timerTracker)
	{
		if (timerTracker != null && toastMapping.TryGetValue(timerTracker.GetTimerType(), out var toastType))
		{
			KrakenScreenController.Instance.toastOverlay.EnableCategory(toastType);
		}
	}

	public override void OnHide()
	{
		// Uses the same branch order as OnShow, so only the display set up there is cleaned.
		if (constructionTimerTracker != null)
		{
			landDisplay.Clean();
		}
		else if (researchTimerTracker != null)
		{
			researchDisplay.Clean();
		}
		else if (trainingTimerTracker != null)
		{
			troopTrainingDisplay.Clean();
		}
		else if (healingTimerTracker != null)
		{
			troopHealingDisplay.Clean();
		}
		// If the timer already finished, OnTimerStateUpdate re-enabled the toast category and
		// nulled the tracker, so this block is skipped.
		if (abstractTimerTracker != null)
		{
			EnableToasts(abstractTimerTracker);
			abstractTimerTracker.RemoveStateObservation(OnTimerStateUpdate);
		}
		Singleton<ItemStore>.Instance.userItems.RemoveObservation(OnUserItemsUpdate);
	}

	/// <summary>
	/// Cleans all four displays whatever the timer type; Setup calls this first.
	/// </summary>
	public override void Clean()
	{
		landDisplay.Clean();
		researchDisplay.Clean();
		troopTrainingDisplay.Clean();
		troopHealingDisplay.Clean();
	}

	/// <summary>
	/// Both the finished and the cleaned state close the inventory dialog; the null check stops a
	/// repeated notification from restoring toasts or removing the observation twice.
	/// </summary>
	private void OnTimerStateUpdate(TimerState timerState)
	{
		if (timerState == TimerState.STATE_FINISHED || timerState == TimerState.STATE_CLEANED)
		{
			if (abstractTimerTracker != null)
			{
				EnableToasts(abstractTimerTracker);
				abstractTimerTracker.RemoveStateObservation(OnTimerStateUpdate);
				abstractTimerTracker = null;
			}
			KrakenScreenController.Instance.HideDialog<InventoryDialogController>(false);
		}
	}

	/// <summary>
	/// Parameterless form registered as the item store observer, so every store change reloads the
	/// table.
	/// </summary>
	private void OnUserItemsUpdate()
	{
		OnUserItemsUpdate(refreshTable: true);
	}

	private void OnUserItemsUpdate(bool refreshTable)
	{
		// Rebuilds the list from scratch on each call, so used-up tokens drop out; the order comes
		// from InventoryCounterUnitComparer.
		speedupTokens.Clear();
		speedupTokens.AddRange(Singleton<ItemStore>.Instance.GetItemsOfType<InventoryCounterUnit>(CounterUnitType.SpeedupToken));
		speedupTokens.Sort(new InventoryCounterUnitComparer());
		if (refreshTable)
		{
			tableView.ReloadData();
		}
	}

	public override int GetNumberOfRowsForTableView(Tacticsoft.TableView tableView)
	{
		return speedupTokens.Count;
	}

	public override Tacticsoft.TableViewCell GetCellForRowInTableView(Tacticsoft.TableView tableView, int row)
	{
		Tacticsoft.TableViewCell cell = tableView.GetOrCreateCell<InventoryItemController>(itemPrefab, itemParent, itemPrefab.reuseIdentifier, out InventoryItemController itemController);
		// Reads each value as seconds and formats it as an abbreviated time span; e.g. 3600
		// becomes a one-hour span before it is abbreviated.
		InventoryItemController.InventoryValueFormatter inventoryValueFormatter = (float value) => KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(value), true, 0);
		// Passes this controller and the row's token, and the same formatter fills both formatter
		// slots.
		itemController.Setup(this, speedupTokens[row], inventoryValueFormatter, inventoryValueFormatter, true, true, true);
		return cell;
	}
}
