/*
 * Keeps local copies of combat, scout and resource-gathering records keyed by id, and merges in
 * both partial server responses and full game-state snapshots. Each handler treats a null value as
 * a deletion and otherwise overwrites the entry. Combat updates first compare the incoming record
 * with the stored one to decide whether to queue a rally toast. Scout results are also indexed by
 * target user, so GetScoutResult can find the most recent scout of a given user.
 */
using UnityEngine;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Observation;

public class CombatStore : KrakenBaseStore<CombatStore> {
	public ObservableDictionary<int, Combat> combatResults;
	public ObservableDictionary<int, ScoutResult> scoutResults;
	public ObservableDictionary<int, ResourceGathering> gatheringResults;

	/// <summary>
	/// Written on every non-null scout update and left in place when a scout result is removed. A
	/// later scout of the same target overwrites the id, so the entry points at the most recently
	/// received scout.
	/// </summary>
	public Dictionary<int, int> scoutByUser = new Dictionary<int, int>(); // Target User Id -> Scout Instance Id

	public CombatStore() : base() {
		storeTrx.Add(combatResults = new ObservableDictionary<int, Combat>());
		storeTrx.Add(scoutResults = new ObservableDictionary<int, ScoutResult>());
		storeTrx.Add(gatheringResults = new ObservableDictionary<int, ResourceGathering>());

		RemoteClient remoteClient = KrakenApplication.Instance.remoteClient;
		remoteClient.AddResponseHook<Dictionary<int, Combat>>("combats", this, UpdateCombatResults);
		remoteClient.AddResponseHook<Dictionary<int, ScoutResult>>("scout_results", this, UpdateScoutResults);
        remoteClient.AddResponseHook<Dictionary<int, ResourceGathering>>("resource_gatherings", this, UpdateGatheringResults);
    }

	public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast) {
		Singleton<NoticeStore>.Instance.OnToastClick(toast);
	}

	/// <summary>
	/// The toast check runs before the stored record is overwritten, because it needs the previous
	/// record to spot a transition such as not-completed becoming completed.
	/// </summary>
	public void UpdateCombatResults(Dictionary<int, Combat> combatResults) {
		if (combatResults == null) return;

		foreach (KeyValuePair<int, Combat> kv in combatResults) {
			if(kv.Value != null) {
				if(this.combatResults.ContainsKey(kv.Key)) {
					CheckForToastsUpdate(kv.Value, this.combatResults[kv.Key]);
				} else {
					CheckForToastsUpdate(kv.Value, null);
				}
				// Assigning only after the toast check keeps the old record readable during the
				// comparison.
				this.combatResults[kv.Key] = kv.Value;
			} else {
				this.combatResults.Remove(kv.Key);
			}
		}
	}

	public void UpdateScoutResults(Dictionary<int, ScoutResult> scoutResults) {
		if (scoutResults == null) return;

		foreach (KeyValuePair<int, ScoutResult> kv in scoutResults) {
			if(kv.Value != null) {
				this.scoutResults[kv.Key] = kv.Value;

				scoutByUser[kv.Value.targetId] = kv.Value.scoutInstanceId;
			} else {
				this.scoutResults.Remove(kv.Key);
			}
		}
	}

	public void UpdateGatheringResults(Dictionary<int, ResourceGathering> gatheringResults) {
		if (gatheringResults == null) return;

		foreach (KeyValuePair<int, ResourceGathering> kv in gatheringResults) {
			if(kv.Value != null) {
				this.gatheringResults[kv.Key] = kv.Value;
			} else {
				this.gatheringResults.Remove(kv.Key);
			}
		}
	}

	/// <summary>
	/// A snapshot section that is null is skipped by each handler's own null check, so that
	/// collection stays as it was.
	/// </summary>
	public void OnGameStateUpdate(GameState gameState) {
		UpdateCombatResults(gameState.combats);

		UpdateScoutResults(gameState.scoutResults);

        UpdateGatheringResults(gameState.resourceGatherings);
    }

	public ScoutResult GetScoutResult(int userId) {
		ScoutResult scoutResult = null;

		int scoutInstanceId = -1;
		// Dictionary.TryGetValue sets the out value to 0 on a miss, overwriting the -1. The "> 0"
		// test therefore skips the second lookup for unknown users and returns null.
		scoutByUser.TryGetValue(userId, out scoutInstanceId);
		// An id whose scout result has since been removed also yields null here, because this
		// lookup finds nothing.
		if (scoutInstanceId > 0) scoutResults.TryGetValue(scoutInstanceId, out scoutResult);

		return scoutResult;
	}

	/// <summary>
	/// Two cases raise toasts. The first is a newly seen, unfinished rally started by someone else.
	/// The second is a known rally that has just completed as a PVP_WITHDRAW without attacker
	/// success.
	/// </summary>
	private void CheckForToastsUpdate(Combat newCombat, Combat oldCombat) {
		if (oldCombat == null) {
			if(newCombat.IsRallyCombat && !newCombat.completed && newCombat.attackerId != UserStore.Instance.gameUser.userId) {
				if(newCombat.attackerGroupId == Singleton<GroupStore>.Instance.groupId) {
					ToastOverlayController<ToastType>.ToastNotification toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.AllyOffensiveReinforcementInitiate, OnToastClick);
					toast.arguments = new object[2] { newCombat.attackerName, newCombat.defenderName };
					EnqueueToast(toast);
				} else if (newCombat.defenderId != UserStore.Instance.gameUser.userId && newCombat.defenderGroupId.HasValue && newCombat.defenderGroupId == Singleton<GroupStore>.Instance.groupId) {
					ToastOverlayController<ToastType>.ToastNotification toast = null;
					// The wording depends on whether the local user has an active defensive march
					// at the defender's site.
					March userMarch = Singleton<RealmStore>.Instance.GetUserMarchToSite(newCombat.defenderType, newCombat.defenderId, new HashSet<MarchType>{ MarchType.USER_DEFENSIVE });
					if(userMarch != null && userMarch.inActivity) {
						toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.EnemyOffensiveReinforcementInitiateOnDefendedCity, OnToastClick);
					} else {						
						toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.EnemyOffensiveReinforcementInitiateOnClanMember, OnToastClick);
					}
					toast.arguments = new object[2] { newCombat.attackerName, newCombat.defenderName };
					EnqueueToast(toast);
				}
			}
		}

		// A transition can only be detected when an older record existed, so first sightings never
		// reach this branch.
		if(oldCombat != null && !oldCombat.completed && newCombat.completed) {
			if (newCombat.IsRallyCombat && newCombat.attackerId != UserStore.Instance.gameUser.userId && !newCombat.attackerSuccess && newCombat.result == CombatResult.PVP_WITHDRAW) {
				if(newCombat.attackerGroupId == Singleton<GroupStore>.Instance.groupId) {

					var localRallyUserMarch = false;

					// The cancel toast for an allied rally is shown only when one of the user's
					// own rally-join marches targets this combat.
					foreach (var march in Singleton<RealmStore>.Instance.userMarches.Values) {
						if (march.marchType == MarchType.USER_RALLY_JOIN) {
							var combatId = march.targetActivityId;
							// A march with a null target activity never matches.
							if (combatId == newCombat.combatInstanceId && combatId != null) {
								localRallyUserMarch = true;
								break;
							}
						}
					}

					if (localRallyUserMarch) {
						ToastOverlayController<ToastType>.ToastNotification toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.AllyOffensiveReinforcementCancel, OnToastClick);
						toast.arguments = new object[2] { newCombat.attackerName, newCombat.defenderName };
						EnqueueToast(toast);
					}

				} else if (newCombat.defenderId == UserStore.Instance.gameUser.userId) {
					ToastOverlayController<ToastType>.ToastNotification toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.EnemyOffensiveReinforcementCancel, OnToastClick);
					toast.arguments = new object[2] { newCombat.attackerName, new LocalizedString("you") };
					EnqueueToast(toast);
				}
			}
		}
	}
}
