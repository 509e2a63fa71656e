/*
 * Opens the inventory dialog on one category of items for the caller's current need. Each public
 * method asks AssetStore for the tab list of one InventoryTabType and passes a callback that runs
 * once the list is available. The callback wraps every tab asset in InventoryDialogTabArgs with a
 * visibility flag and an object[] payload, then shows InventoryDialogController with the reference
 * holder and the tab array. The payload's contents and order depend on the category, so the
 * dialog's tabs must read them in the same order.
 */
using UnityEngine;
using JALMELIO;
using JALMELIO.Utility;

public class InventoryService : AbstractPointsService
{
	
	#region Speedup links
	/// <summary>
	/// Each typed entry point only narrows which tracker kinds callers may pass; all of them share
	/// one helper.
	/// </summary>
	public static void ConstructionSpeedupLink(ConstructionTimerTracker tracker) {
		SpeedupLink(tracker);
	}
	
	public static void ExplorationSpeedupLink(ExplorationTimerTracker tracker) {
		SpeedupLink(tracker);
	}
	
	public static void ResearchSpeedupLink(ResearchTimerTracker tracker) {
		SpeedupLink(tracker);
	}
	
	public static void TroopTrainingSpeedupLink(TrainingTimerTracker tracker) {
		SpeedupLink(tracker);
	}
	
	public static void TroopHealingSpeedupLink(HealingTimerTracker tracker) {
		SpeedupLink(tracker);
	}
	
	public static void HeroTierUpSpeedupLink(HeroTierTimerTracker tracker) {
		SpeedupLink(tracker);
	}
	
	/// <summary>
	/// Every speedup tab is visible and gets the same tracker as its only payload item, so any tab
	/// can apply a speedup to that timer.
	/// </summary>
	private static void SpeedupLink(AbstractTimerTracker tracker) {
		AssetStore.Instance.GetInventoryTabListManaged (InventoryTabType.Speedup, (referenceHolder, tabListAsset) => {
			var abstractTabs = tabListAsset.tabs;
			var tabs = new InventoryDialogTabArgs[abstractTabs.Length];
			for(int i = 0; i < abstractTabs.Length; i++) {
				tabs[i] = new InventoryDialogTabArgs(abstractTabs[i], true, new object[] {
					tracker
				});
			}

			// Arguments are positional in an object[], so the reference holder must stay first and
			// the tab array second.
			KrakenScreenController.Instance.ShowDialog<InventoryDialogController>(new object[] {
				referenceHolder,
				tabs
			});
		});
	}
	#endregion	
	
	#region Resource links
	/// <summary>
	/// Requirements default to 0, so callers may pass only the resource they lack.
	/// </summary>
	public static void ResourceTokenLink(ResourceType initialDisplay, float requiredGold = 0, float requiredFood = 0, float requiredStone = 0) {
		AssetStore.Instance.GetInventoryTabListManaged (InventoryTabType.Resource, (referenceHolder, tabListAsset) => {
			var abstractTabs = tabListAsset.tabs;
			var tabs = new InventoryDialogTabArgs[abstractTabs.Length];
			for(int i = 0; i < abstractTabs.Length; i++) {
				var abstractTab = abstractTabs[i];
				var meter = abstractTab.tabPrefab.GetComponent<ResourceMeterController>();
				// Returning here leaves the whole callback, so one tab prefab without a
				// ResourceMeterController means no dialog opens at all, not just a missing tab.
				if (meter == null) {
					return;
				}

				// Only the tab matching initialDisplay is flagged visible; the other tabs are
				// still built.
				var showTab = meter.resourceType == initialDisplay;
				
				float requirement = 0;
				if (meter.resourceType == ResourceType.GOLD) {
					requirement = requiredGold;
				}
				else if (meter.resourceType == ResourceType.FOOD) {
					requirement = requiredFood;
				}
				else if (meter.resourceType == ResourceType.STONE) {
					requirement = requiredStone;
				}
				else {
					Logging.LogError("Unknown resource");
					// Leaves the callback as well, so no dialog is shown.
					return;
				}
				
				// Example: ResourceTokenLink(FOOD, requiredFood: 500) gives the FOOD tab showTab
				// true and payload {(int)FOOD, 500f}, and the GOLD tab showTab false and
				// {(int)GOLD, 0f}.
				tabs[i] = new InventoryDialogTabArgs(abstractTab, showTab, new object[] {
					(int)meter.resourceType,
					requirement
				});
			}

			KrakenScreenController.Instance.ShowDialog<InventoryDialogController>(new object[] {
				referenceHolder,
				tabs
			});
		});
	}	
	#endregion
	
	#region PvE energy links
	/// <summary>
	/// A requirement of 0 opens the dialog with no amount to reach.
	/// </summary>
	public static void PveEnergyLink() {
		PveEnergyLink(0);
	}

	public static void PveEnergyLink(float requiredEnergy) {
		AssetStore.Instance.GetInventoryTabListManaged (InventoryTabType.PveEnergy, (referenceHolder, tabListAsset) => {
			var abstractTabs = tabListAsset.tabs;
			var tabs = new InventoryDialogTabArgs[abstractTabs.Length];
			for(int i = 0; i < abstractTabs.Length; i++) {
				tabs[i] = new InventoryDialogTabArgs(abstractTabs[i], true, new object[] {
					requiredEnergy
				});
			}
			
			KrakenScreenController.Instance.ShowDialog<InventoryDialogController>(new object[] {
				referenceHolder,
				tabs
			});
		});
	}
	#endregion

	#region Dragon links
	public static void FeedDragonLink(UserHero userHero) {
		AssetStore.Instance.GetInventoryTabListManaged (InventoryTabType.FeedDragon, (referenceHolder, tabListAsset) => {
			var abstractTabs = tabListAsset.tabs;
			var tabs = new InventoryDialogTabArgs[abstractTabs.Length];
			for(int i = 0; i < abstractTabs.Length; i++) {
				tabs[i] = new InventoryDialogTabArgs(abstractTabs[i], true, new object[] {
					userHero
				});
			}
			
			KrakenScreenController.Instance.ShowDialog<InventoryDialogController>(new object[] {
				referenceHolder,
				tabs
			});
		});
	}
	#endregion

	#region Special links
	public static void ShieldLink() {
		AssetStore.Instance.GetInventoryTabListManaged (InventoryTabType.Shield, (referenceHolder, tabListAsset) => {
			var abstractTabs = tabListAsset.tabs;
			var tabs = new InventoryDialogTabArgs[abstractTabs.Length];
			for(int i = 0; i < abstractTabs.Length; i++) {
				// Shield tabs get an empty payload, since they need no target or amount.
				tabs[i] = new InventoryDialogTabArgs(abstractTabs[i], true, new object[] {});
			}
			
			KrakenScreenController.Instance.ShowDialog<InventoryDialogController>(new object[] {
				referenceHolder,
				tabs
			});
		});
	}
	
	/// <summary>
	/// Unpacks the coordinate so both overloads give the tabs the same {x, y} payload.
	/// </summary>
	public static void TeleportLink(RealmCoordinate coordinate) {
		TeleportLink(coordinate.x, coordinate.y);
	}

	public static void TeleportLink(int x, int y) {
		AssetStore.Instance.GetInventoryTabListManaged (InventoryTabType.Teleport, (referenceHolder, tabListAsset) => {
			var abstractTabs = tabListAsset.tabs;
			var tabs = new InventoryDialogTabArgs[abstractTabs.Length];
			for(int i = 0; i < abstractTabs.Length; i++) {
				tabs[i] = new InventoryDialogTabArgs(abstractTabs[i], true, new object[] {x, y});
			}

			KrakenScreenController.Instance.ShowDialog<InventoryDialogController>(new object[] {
				referenceHolder,
				tabs
			});
		});
	}
	#endregion
}
