using System;
using System.Collections.Generic;
using JALMELIO.Extension;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Manages the combat between sides and updates the display according to the current outcome.
/// NOTE: 'instanceId' is the identifier of a combat instance of a given site, NOT to be confused with CombatActivity.activityId.
/// </summary>
[RequireComponent(typeof(CombatAudioController))]
public class CombatActivityController : ActivityController
{
	#region Constants

	/// <summary>
	/// The amount of time that to wait between idle animations.
	/// </summary>
	public static readonly float IDLE_CHARACTER_REACTION_DELAY = 1.0f;

	/// <summary>
	/// Arbitrary delay before combat should complete -- just a subjectively reasonable time for the activity to live before ending.
	/// </summary>
	public static readonly float COMBAT_COMPLETION_DELAY_WIN = 18f;
	public static readonly float COMBAT_COMPLETION_DELAY_LOSE = 8f;
	public static readonly float COMBAT_COMPLETION_DELAY_OTHER = 5f;

	private static readonly Color PVE_HP_LOSS_START_COLOR = new Color(1f, 1f, 76f / 255f);
	private static readonly Color PVE_HP_LOSS_COMPLETE_COLOR = new Color(1f, 1f, 76f / 255f, 0f);

	#endregion

	#region Public Members

	public CombatAudioController audioController { get; private set; }

	public readonly List<RealmDragonController> offensiveDragons = new List<RealmDragonController>();
	public readonly List<RealmCharacterController> offensiveTroops = new List<RealmCharacterController>();

	public readonly List<RealmDragonController> defensiveDragons = new List<RealmDragonController>();
	public readonly List<RealmCharacterController> defensiveTroops = new List<RealmCharacterController>();

	public RealmTitanController titan { get; private set; }

	public Combat combat { get; private set; }

	#region Private Members

	private AssetStore assetStore
	{
		get { return AssetStore.Instance; }
	}

	private int combatInstanceId;

	private int pveVictoryCombatId;

	private bool tentLoading = false;
	private GameObject tent;
	private Vector2 tentPosition;

	private ParticleSystem lootingEffect;
	private ParticleSystem goreEffect;

	public Text pveHpLoss;

	private bool offensiveMarchArrived = false;
	private MarchController arrivedOffensiveMarchController;

	private bool charactersDeployed = false;
	private bool destroyInvokeScheduled = false;

	public override bool IsDestroying
	{
		get
		{
			return destroyInvokeScheduled;
		}
	}

	private bool IsElitePve
	{
		get
		{
			Site site;
			if (Singleton<RealmStore>.Instance.sites.TryGetValue(activity.siteKey, out site)) {
				WorldPve pve = Singleton<TechTreeStore>.Instance.techTree.pves.GetValueOrDefault((int) site.level);
				if (pve != null && pve.isElite)
					return true;
			}

			return false;
		}
	}

	#endregion

	/// <summary>
	/// Called before Start(). Use this for references.
	/// </summary>
	void Awake()
	{
		this.audioController = GetComponent<CombatAudioController>();
	}

	#endregion

	#region Public Functions

	/// <summary>
	/// Call this to update the data used to represent this activity.
	/// </summary>
	/// <param name="activity">The activity data.</param>
	public override void UpdateModel(Activity activity)
	{
		Activity oldActivity = this.activity;

		base.UpdateModel(activity);

		this.combatInstanceId = activity.objectId;

		this.tentPosition = Singleton<RealmStore>.Instance.activityPositions.GetValueOrDefault(
        activity.key, RealmLayoutTileController.TILE_LOWER_CENTER);

		// A new combat instance in the same activity: the old observer, tent and audio are
		// dropped, and the code then sets up as if from scratch.
		if (oldActivity != null && oldActivity.objectId != combatInstanceId)
		{
			Singleton<CombatStore>.Instance.combatResults.RemoveObservationOnKey(oldActivity.objectId, OnCombatUpdate);

			DestroyTent();

			oldActivity = null;

			audioController.Reset();
		}

		if (oldActivity == null)
		{
			SiteController siteController = RealmController.Instance.GetSiteController(activity.siteKey);
			if (siteController != null) {
				siteController.OnTargetedInCombat();
			}

			// Ids of zero or below mean there is no combat to observe.
			if (combatInstanceId > 0)
			{
				Singleton<CombatStore>.Instance.combatResults.ObserveKey(combatInstanceId, OnCombatUpdate);
				combat = Singleton<CombatStore>.Instance.combatResults.GetValueOrDefault(combatInstanceId);
			}
			else
			{
				combat = null;
			}

			InitializeTent();

			if (combat != null)
			{
				RefreshCombat();
			}
		}

		// HACK: I really don't like this, but we don't have a consistent method for receiving combat updates, which we need for this.
		// This is basically just a way to notify the audio that it needs to update, since it has no observer.
		if (combat != null)
		{
			audioController.OnCombatUpdate(combat);
		}
	}

	public override void OnActivityUpdate(Activity oldValue, Activity newValue)
	{
		if (Singleton<RealmStore>.Instance.Paused)
			return;
		
		if (newValue == null)
		{
			RealmKey key = activity.key;
			var realmStore = Singleton<RealmStore>.Instance;
			realmStore.activities.RemoveObservationOnKey(key, OnActivityUpdate);

			var lastActivity = realmStore.lastActivities.GetValueOrDefault(key);
			// Falls back to the current activity when there is no last snapshot.
			lastActivity = lastActivity ?? activity;

			if (lastActivity != null)
			{
				OnActivityDeleted(lastActivity);
			}
			else
			{
				base.OnActivityUpdate(oldValue, newValue);
			}
		}
		else
		{
			base.OnActivityUpdate(oldValue, newValue);
		}
	}

	/// <summary>
	/// If the activity is deleted, stop updating as we are about to be destroyed.
	/// </summary>
	/// <param name="oldActivity">Activity.</param>
	private void OnActivityDeleted(Activity oldActivity)
	{
		IsActivityEnding = true;

		Combat latestCombat = Singleton<CombatStore>.Instance.combatResults.GetValueOrDefault(combatInstanceId);
		// A combat already completed is replayed as a final update, so the ending plays before
		// teardown.
		if (latestCombat != null && latestCombat.completed)
		{
			OnCombatUpdate(combat, latestCombat);
		}
		else
		{
			if (oldActivity != null)
			{
				CancelInvoke("RefreshCombat");
			}
			else
			{
				Destroy();
			}
		}
	}

	public override bool Destroy()
	{
		if (combatInstanceId > 0)
		{
			Singleton<CombatStore>.Instance.combatResults.RemoveObservationOnKey(combatInstanceId, OnCombatUpdate);
		}

		pveVictoryCombatId = 0;

		CancelInvoke("Destroy");
		CancelInvoke("RefreshCombat");

		offensiveMarchArrived = false;
		arrivedOffensiveMarchController = null;

		charactersDeployed = false;
		destroyInvokeScheduled = false;

		DestroyTent();

		if (lootingEffect != null)
		{
			UnityEngine.Object.Destroy(lootingEffect.gameObject);
		}

		if (goreEffect != null)
		{
			UnityEngine.Object.Destroy(goreEffect.gameObject);
		}

		ResetPveHpLoss();

		if (combat != null)
		{
			// NOTE: Not a pool call because it will be destroyed by the lib if won.
			if (activity != null && combat.defenderType == SiteType.WORLD_PVE && combat.attackerSuccess && !combat.targetSurvival)
			{
				RealmKey siteKey = activity.siteKey;
				SiteController siteController = RealmController.Instance.GetSiteController(siteKey);

				if (siteController != null)
				{
					siteController.Destroy();
				}

				SiteCanvasController canvasController = RealmController.Instance.GetSiteCanvasController(siteKey);

				if (canvasController != null)
				{
					canvasController.Destroy();
				}
			}

			if (combat.defenderType == SiteType.WORLD_PVE && !combat.attackerSuccess)
			{
				if (IsElitePve && titan != null)
				{
					titan.Celebrate();
				}
			}
		}

		this.assetStore.ClearQueriedAssets(this);

		// Reset to -1, so the combatInstanceId > 0 guard skips unobserving on a second Destroy.
		combatInstanceId = -1;
		combat = null;

		offensiveTroops.Clear();
		offensiveDragons.Clear();

		defensiveTroops.Clear();
		defensiveDragons.Clear();

		audioController.Reset();

		return base.Destroy();
	}

	public void DestroyWithDelay()
	{
		// HACK: This is a bit overkill, but whatever.  Play animation.
		float delay = COMBAT_COMPLETION_DELAY_WIN;
		if (combat != null && combat.completed) {
			if (combat.attackerSuccess) {
				delay = COMBAT_COMPLETION_DELAY_WIN;
			}
			else if (combat.result == CombatResult.NORMAL) {
				delay = COMBAT_COMPLETION_DELAY_LOSE;
			}
			else {
				delay = COMBAT_COMPLETION_DELAY_OTHER;
			}
			
			// Time already gone since the server ended the combat is taken off the delay. For
			// example, with a win delay of 18 s and an end 5 s ago, the scene lasts 13 s more; if
			// the delay comes out at zero or below, Destroy runs at once.
			delay -= (float)(Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp - combat.endTime);
		}

		DestroyWithDelay(delay);
	}

	/// <summary>
	/// Schedules a Destroy call for the given delay.
	/// Delay is typically the length of the animation.
	/// NOTE: This could potentially cause problems if Destroy is called multiple times. It should only be used for death competion delays.
	/// </summary>
	/// <param name="delay">Delay.</param>
	public void DestroyWithDelay(float delay)
	{
		// HACK: Slightly gross, but keep the marches which have artifacts alive.
		if ((activity.siteSiteType == SiteType.RESOURCE_NODE || KrakenUtility.wonderSiteTypes.Contains(activity.siteSiteType)) &&
			combat != null && combat.attackerSuccess)
		{
			// As long as it's not a pve or pvp attack, the wonder will stay alive for the event -- so should the marches with artifacts.
		}
		else {
			March startMarch = Singleton<RealmStore>.Instance.marches.GetValueOrDefault(activity.initiatorMarchKey);
			if (startMarch != null && startMarch.returning) {
				// When we get back to the map, we should disappear.
				delay = (float)(startMarch.sourceTime - Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp);
			}
		}

		// A delay of zero or less destroys at once; otherwise IsDestroying reports true until the
		// timer fires.
		if (delay > 0f)
		{
			destroyInvokeScheduled = true;
			Invoke("Destroy", delay);
		}
		else
		{
			Destroy();
		}
	}

	/// <summary>
	/// Called from the store's OnUpdate handler.
	/// </summary>
	/// <param name="oldValue">The current observed value of the given target.</param>
	/// <param name="newValue">The new value, which we will use to either initialize or update the target.</param>
	public void OnCombatUpdate(Combat oldValue, Combat newValue)
	{
		if (newValue == null)
		{
			return;
		}

		// Make sure this will be set before we nullify older since we use it in the castle defense case.
		bool combatJustCompleted = (oldValue == null || !oldValue.completed) && newValue.completed;
		// Also check if the target kraken died. Otherwise, target survival (TL) win will count as win and the target will be destroyed.
		bool attackerVictoryIncoming = combatJustCompleted && !newValue.targetSurvival;

		combat = newValue;

		bool activityIsExpired = false;

		if (activity != null)
		{
			// If we have received an activity update that has expired this activity, ignore this combat and wait for the activity to delete itself.
			activityIsExpired = !Singleton<RealmStore>.Instance.activities.ContainsKey(activity.key);
		}
		
		// If the activity ends prior to the combat ending somehow (montage in dev, for example),
		// wait for the combat to finish to do so.
		if ((activity == null || activity.IsEnded || activityIsExpired) && combat.completed)
		{
			// Stop observing and stop the refresh timer, so that no more updates replay the
			// ending.
			if (IsActivityEnding)
			{
				CancelInvoke("RefreshCombat");
				Singleton<CombatStore>.Instance.combatResults.RemoveObservationOnKey(combat.combatInstanceId, OnCombatUpdate);
			}

			RealmKey siteKey = combat.SiteKey;

			if (goreEffect != null)
			{
				goreEffect.gameObject.SetActive(false);
			}

			// As long as we don't have anyone to move, finish the combat.
			if (combat.IsInstant)
			{
				PlayInstantCombat(null);
			}
			else
			{
				List<RealmCharacterController> winningTroops = null;
				List<RealmDragonController> winningDragons = null;

				List<RealmCharacterController> losingTroops = null;
				List<RealmDragonController> losingDragons = null;

				if (combat.attackerSuccess)
				{
					winningTroops = offensiveTroops;
					winningDragons = offensiveDragons;
					losingTroops = defensiveTroops;
					losingDragons = defensiveDragons;
				}
				else
				{
					winningTroops = defensiveTroops;
					winningDragons = defensiveDragons;
					losingTroops = offensiveTroops;
					losingDragons = offensiveDragons;
				}

				// Handle the losing troops.
				foreach (RealmCharacterController losingTroop in losingTroops)
				{
					if (losingTroop == null || losingTroop.IsKilled)
					{
						continue;
					}

					losingTroop.OnKilled();
				}

				// Handle the losing dragons.
				foreach (RealmDragonController losingDragon in losingDragons)
				{
					if (losingDragon == null || losingDragon.IsKilled)
					{
						continue;
					}

					losingDragon.OnKilled();
				}

				if (combat.attackerSuccess && titan != null)
				{
					titan.OnKilled();
				}

				bool handledCustomCase = false;

				if (!combat.attackerSuccess && combat.defenderType == SiteType.WORLD_PVE)
				{
					SiteController controller = RealmController.Instance.GetSiteController(siteKey);

					if (controller != null && controller.site.pve != null)
					{
						List<RealmCharacterController> takenOverTroops = null;

						// Handle the winning troops.
						foreach (RealmCharacterController winningTroop in winningTroops)
						{
							if (winningTroop == null)
							{
								// Null entries are gathered along with the taken-over ones, so
								// they are stripped from the winning list as well.
								if (takenOverTroops == null)
								{
									takenOverTroops = new List<RealmCharacterController>();
								}

								takenOverTroops.Add(winningTroop);
								continue;
							}

							// Defensive from A ply.
							if (winningTroop.troop.troopId == controller.site.pve.displayedTroopId)
							{
								// The slot index is the site's current defender count plus one,
								// wrapped around the spawn angles.
								float angle = controller.SpawnAngles[(controller.defensiveTroops.Count + 1) % controller.SpawnAngles.Length];

								Vector2 position = RealmHelper.CalculateCharacterPosition(RealmLayoutTileController.TILE_UPPER_CENTER,
														   RealmLayoutTileController.TILE_LOWER_CENTER, angle, RealmHelper.PVE_CHARACTER_DISTANCE_MULTIPLIER, true);

								// Only a troop the site accepts changes sides and walks to the
								// site's own slot; others just celebrate and are kept here.
								if (controller.TakeOverCharacter(winningTroop))
								{
									if (takenOverTroops == null)
									{
										takenOverTroops = new List<RealmCharacterController>();
									}

									takenOverTroops.Add(winningTroop);

									// Switch the side to which the troop belongs, it will be used when the troops reloads again and then use the defense logic.
									winningTroop.Celebrate(false, position);
								}
								else
								{
									// They descend from above to celebrate.
									winningTroop.Celebrate(true, RealmLayoutTileController.TILE_UPPER_CENTER);
								}
							}
							else {
								// They descend from above to celebrate.
								winningTroop.Celebrate(true, RealmLayoutTileController.TILE_UPPER_CENTER);
							}
						}

						// Removal happens after the loop, because changing winningTroops while
						// enumerating it would throw.
						if (takenOverTroops != null && takenOverTroops.Count > 0)
						{
							foreach (RealmCharacterController takenOverTroop in takenOverTroops)
							{
								winningTroops.Remove(takenOverTroop);
							}
						}

						// Handle the winning dragons.
						foreach (RealmDragonController winningDragon in winningDragons)
						{
							if (winningDragon == null)
							{
								continue;
							}

							// They descend from above to celebrate.
							winningDragon.Celebrate(true, RealmLayoutTileController.TILE_UPPER_CENTER);
						}

						if (titan != null)
						{
							titan.Celebrate();
						}

						if (combat.IsPlayerAttacker)
						{
							PlayPveCombatResultAnimation(false, controller.transform);
						}

						handledCustomCase = true;
					}
				}
				else if (combat.siteType == SiteType.RESOURCE_NODE)
				{
					Dictionary<RealmKey, ActivityController> siteActivityControllers = RealmController.Instance.GetSiteActivityControllers(siteKey);

					GatheringActivityController gatheringActivityController = null;

					// The gathering activity of the winning user, on either side, takes over the
					// winning characters.
					int winnerId = combat.attackerSuccess ? combat.attackerId : combat.defenderId;

					if (siteActivityControllers != null)
					{
						foreach (ActivityController activityController in siteActivityControllers.Values)
						{
							if (activityController.activity != null && activityController.activity.activityType == ActivityType.RESOURCE_GATHERING)
							{
								// The explicit null check stops a missing owner, read as 0, from
								// matching a winner id of 0.
								if (activityController.activity.ownerUserId.GetValueOrDefault() == winnerId && activityController.activity.ownerUserId != null)
								{
									gatheringActivityController = activityController as GatheringActivityController;
									break;
								}
							}
						}
					}

					if (gatheringActivityController != null)
					{
						#region Winner Characters Handling

						// Handle the winning troops.
						List<RealmCharacterController> winnerTroopsToRemove = new List<RealmCharacterController>();

						for (int i = 0; i < winningTroops.Count; i++)
						{
							RealmCharacterController winningTroop = winningTroops[i];

							if (winningTroop == null)
							{
								winnerTroopsToRemove.Add(winningTroop);
								continue;
							}

							if (gatheringActivityController.TakeOverCharacter(winningTroop))
							{
								winnerTroopsToRemove.Add(winningTroop);

								// The loop index picks the gathering slot, so slots follow the
								// order of the winning list.
								Vector2 position = gatheringActivityController.GetTroopPosition(i);

								// Switch the side to which the troop belongs, it will be used when the troops reloads again and then use the defense logic.
								winningTroop.Celebrate(false, position);
							}
							else
							{
								// They descend from above to celebrate.
								winningTroop.Celebrate(true, RealmLayoutTileController.TILE_UPPER_CENTER);
							}
						}

						foreach (RealmCharacterController winnerTroopToRemove in winnerTroopsToRemove)
						{
							winningTroops.Remove(winnerTroopToRemove);
						}

						// Handle the winning dragons.
						List<RealmDragonController> dragonsToRemove = new List<RealmDragonController>();

						for (int i = 0; i < winningDragons.Count; i++)
						{
							RealmDragonController winningDragon = winningDragons[i];

							if (winningDragon == null)
							{
								dragonsToRemove.Add(winningDragon);
								continue;
							}

							if (gatheringActivityController.TakeOverCharacter(winningDragon))
							{
								dragonsToRemove.Add(winningDragon);

								Vector2 position = gatheringActivityController.GetDragonGatheringPosition(i);

								// Switch the side to which the troop belongs, it will be used when the troops reloads again and then use the defense logic.
								winningDragon.Celebrate(false, position);
							}
							else
							{
								// They descend from above to celebrate.
								winningDragon.Celebrate(true, RealmLayoutTileController.TILE_UPPER_CENTER);
							}
						}

						foreach (RealmDragonController dragonToRemove in dragonsToRemove)
						{
							winningDragons.Remove(dragonToRemove);
						}

						#endregion

						handledCustomCase = true;

						// Marks the gathering activity's characters as present, because they were
						// handed over instead of spawned.
						gatheringActivityController.SetCharactersSpawned(true);
					}
				}

				if (!handledCustomCase)
				{
					foreach (RealmCharacterController winningTroop in winningTroops)
					{
						if (winningTroop == null || winningTroop.IsKilled)
						{
							continue;
						}

						// ANIMATION: Either delete them as they teleport around the world or send them back to their start site.
						// PVP the attacker already arrived in ally castle, no need to play victory animation
						if (combat.result == CombatResult.PVP_TELEPORT)
						{
							winningTroop.gameObject.SetActive(false);
						}
						else {
							// They descend from above to celebrate.
							winningTroop.Celebrate(true, RealmLayoutTileController.TILE_UPPER_CENTER);
						}
					}

					foreach (RealmDragonController winningDragon in winningDragons)
					{
						if (winningDragon == null)
						{
							continue;
						}

						// ANIMATION: Either delete them as they teleport around the world or send them back to their start site.
						if (combat.result == CombatResult.PVP_TELEPORT)
						{
							winningDragon.gameObject.SetActive(false);
						}
						else if (combat.attackerSuccess)
						{
							// They walk off to their home offensive positions.
							winningDragon.Celebrate(false, (Vector2)winningDragon.transform.localPosition);
						}
						else
						{
							// They descend from above to celebrate.
							winningDragon.Celebrate(true, RealmLayoutTileController.TILE_UPPER_CENTER);
						}
					}
				}

				// Stand losers back on their home positions.
				foreach (RealmDragonController losingDragon in losingDragons)
				{
					if (losingDragon == null)
					{
						continue;
					}

					losingDragon.Idle();
				}

				// HP loss animation for PVE.
				if (combat.attackerSuccess && combat.IsWorldPve)
				{
					AnimatePveHpLoss();

					// Only show victory banner on last combat
					if (pveVictoryCombatId == combat.combatInstanceId)
					{
						pveVictoryCombatId = 0;

						SiteController pveSiteController = RealmController.Instance.GetSiteController(siteKey);

						if (pveSiteController != null)
						{
							PlayPveCombatResultAnimation(true, pveSiteController.transform);
						}
					}
				}

				DestroyWithDelay();
			}
		}
		else if (activity != null && activity.IsStarted && !IsActivityEnding)
		{
			// Nothing is deployed until either side reports troops.
			if (combat.processedData.attacker.HasTroops || combat.processedData.defender.HasTroops)
			{
				if (!charactersDeployed)
				{
					InitializeCharacters();

					foreach (RealmCharacterController troop in offensiveTroops)
					{
						if (troop == null)
						{
							continue;
						}

						troop.Deploy(troop.transform.localPosition, CombatSide.ATTACKER);
					}

					// The dragon index picks a fixed slot, so each list must not hold more dragons
					// than there are position entries.
					for (int i = 0; i < offensiveDragons.Count; i++)
					{
						RealmDragonController dragon = offensiveDragons[i];
						if (dragon == null)
						{
							continue;
						}

						dragon.Deploy(RealmHelper.OFFENSIVE_DRAGON_POSITIONS[i], CombatSide.ATTACKER);
					}

					foreach (RealmCharacterController troop in defensiveTroops)
					{
						if (troop == null)
						{
							continue;
						}


						troop.Deploy(troop.transform.localPosition, CombatSide.DEFENDER);
					}

					for (int i = 0; i < defensiveDragons.Count; i++)
					{
						RealmDragonController dragon = defensiveDragons[i];
						if (dragon == null)
						{
							continue;
						}

						dragon.Deploy(RealmHelper.DEFENSIVE_DRAGON_POSITIONS[i], CombatSide.DEFENDER);
					}

					charactersDeployed = true;
				}

				// Since this is already done when we deploy, we can just update their current positions if !charactersDeployed.
				UpdateCharacters(CombatSide.ATTACKER, combat.processedData.attacker, offensiveTroops, offensiveDragons, !charactersDeployed);
				
				UpdateCharacters(CombatSide.DEFENDER, combat.processedData.defender, defensiveTroops, defensiveDragons, !charactersDeployed);
			}
		}
		else if (activity != null && !activity.IsStarted)
		{
			// If the activity has not started yet, invoke the update at its start time instead of the idle timer.
			float delay = Mathf.Max(0f, (float) (combat.StartDateTime - Singleton<TimeSyncStore>.Instance.CurrentServerTime).TotalSeconds);
			CancelInvoke("RefreshCombat");
			Invoke("RefreshCombat", delay);
		}

		// Armed after the branch above, so the banner check runs on a later update, such as the
		// refresh from the completion, not on this one.
		if (attackerVictoryIncoming && combat.IsPlayerAttacker)
		{
			pveVictoryCombatId = combat.combatInstanceId;
		}

		// HACK: I really don't like this, but we don't have a consistent method for receiving combat updates, which we need for this.
		// This is basically just a way to notify the audio that it needs to update, since it has no observer.
		audioController.OnCombatUpdate(newValue);
	}

	private void PlayPveCombatResultAnimation(bool attackerSuccess, Transform parent)
	{
		string prefabName = attackerSuccess ? "PVE_BattleResult_Victory" : "PVE_BattleResult_Defeat";

		AssetStore.Instance.GetManagedAssetAsync(AssetStore.GetAssetName(AssetChannel.MapFx, prefabName),
			(GameObject instance) =>
			{
				// The async callback checks the controller still exists, as it may have been
				// destroyed while the asset loaded.
				if (this != null && this.gameObject != null)
				{
					var realmController = RealmController.Instance;
					Transform parentContainer = realmController.transform;
					Vector3 fromLocalToParent = parentContainer.InverseTransformPoint(parent.position);
					instance.transform.SetParent(parentContainer, false);
					// A z offset of -1.5 places the result in front of the site.
					instance.transform.localPosition = fromLocalToParent + new Vector3(0f, 0f, -1.5f); // slightly offset from pve

					if (attackerSuccess)
					{
						AudioController.Instance.PlayInterfaceCityCombatVictory();
					}
					else
					{
						AudioController.Instance.PlayInterfaceCityCombatDefeat();
					}
				}
			});
	}

	// Instant combats don't have a breakdown, so we should just play the winner having killed X and the loser standing with X. Not so fun to watch.
	private void PlayInstantCombat(Activity oldActivity)
	{
		// A won instant combat waits until the offensive march has arrived;
		// OnOffensiveMarchArrived triggers a refresh then.
		if (combat.attackerSuccess && !offensiveMarchArrived)
		{
			return;
		}

		// NOTE: This is a bit rough, but we don't always receive updates about combats ending.
		// When they're supposed to, we should subtract the time that elapsed since
		// Yes, hack this is too...take the time difference of OnCombatUpdate and add it for every destroy call.
		float elapsedTime = 0f;
		if (oldActivity != null)
		{
			TimeSyncStore timeStore = Singleton<TimeSyncStore>.Instance;
			if (oldActivity.endTime.HasValue) {
				elapsedTime = (float)(timeStore.CurrentServerTime - oldActivity.EndDateTime.Value).TotalSeconds;
			}
		}

		// The attacker walked back automatically.
		if ((combat.result == CombatResult.PVE_WITHDRAW && combat.startTime >= combat.endTime) ||
				(combat.result == CombatResult.PVP_WITHDRAW && !combat.attackerSuccess)) {
			Destroy();
		}
		// If we won, kill off the defensive troops and play a basic attack animation, then finish off.
		else if (combat.attackerSuccess)
		{
			// Let it destroy itself, either by lifetime or the defensive troops finishing.
			if (arrivedOffensiveMarchController != null)
			{
				arrivedOffensiveMarchController.SetCharactersActive(false);
			}

			float[] angles = null;

			// Sometimes myMarch doesn't show up before realm refresh, so be sure to spawn our attackers.
			if (offensiveTroops.Count <= 0 && combat.processedData.attacker.HasTroops)
			{
				Dictionary<int, long> totalTroops = combat.processedData.attacker.currentTroops;
				List<DisplayedTroop> displayTroops = GetDisplayTroops(totalTroops);

				for (int i = 0; i < displayTroops.Count; i++)
				{
					RealmCharacterController myTroop = RealmHelper.CreateCharacter(this.gameObject, characterContainer, displayTroops[i], null, CombatSide.ATTACKER, tentPosition);
					myTroop.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.ACTIVITY);

					offensiveTroops.Add(myTroop);
				}

				// Angles are computed only for troops spawned here; otherwise each troop deploys
				// at its current position.
				angles = RealmHelper.CalculateCharacterAngles(offensiveTroops.Count);
			}

			if (offensiveDragons.Count <= 0)
			{
				var heroRanks = Singleton<TechTreeStore>.Instance.techTree.heroRanks;
				List<DisplayedHero> displayDragons = new List<DisplayedHero>();

				foreach (CombatHero combatHero in combat.processedData.attacker.initiator.heroes)
				{
					displayDragons.Add(new DisplayedHero
					{
						heroType = combatHero.heroType,
						heroRank = combatHero.heroRank,
						heroTier = combatHero.heroTier,
						level = combatHero.level,
						stats = heroRanks[combatHero.heroType][combatHero.heroRank]
					});
				}

				for (int i = 0; i < displayDragons.Count; i++)
				{
					RealmDragonController myDragon = RealmHelper.CreateCharacter(this.gameObject, characterContainer, null, displayDragons[i], CombatSide.ATTACKER, tentPosition) as RealmDragonController;
					myDragon.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.ACTIVITY);

					offensiveDragons.Add(myDragon);
				}
			}

			if (!charactersDeployed)
			{
				// Calculate a deployment angle.
				for (int i = 0; i < offensiveTroops.Count; i++)
				{
					Vector2 deployPosition = angles == null ? 
						(Vector2)offensiveTroops[i].transform.localPosition : 
						RealmHelper.CalculateCharacterPosition(RealmLayoutTileController.TILE_LOWER_CENTER, RealmLayoutTileController.TILE_UPPER_CENTER, angles[i]);

					offensiveTroops[i].Deploy(deployPosition, CombatSide.ATTACKER, 0f, true);
				}

				for (int i = 0; i < offensiveDragons.Count; i++)
				{
					Vector2 deployPosition = RealmHelper.OFFENSIVE_DRAGON_POSITIONS[i];

					offensiveDragons[i].Deploy(deployPosition, CombatSide.ATTACKER, 0f, true);
				}

				// We shouldn't be redeploying after this.
				charactersDeployed = true;

				// Schedule a delay to make sure the characters are on the screen for a bit before disappearing.
				DestroyWithDelay(COMBAT_COMPLETION_DELAY_WIN - elapsedTime);

				// Kill off the defensive players.
				foreach (RealmCharacterController defensiveTroop in defensiveTroops)
				{
					// Defensive troop entries are used without a null check here, unlike the other
					// loops.
					if (!defensiveTroop.IsKilled)
					{
						defensiveTroop.OnKilled();
					}
				}
			}
		}
		else {
			DestroyWithDelay(COMBAT_COMPLETION_DELAY_LOSE - elapsedTime);
		}
	}

	#endregion

	#region Private Functions

	private void RefreshCombat()
	{
		OnCombatUpdate(combat, combat);
	}

	private void InitializeCharacters()
	{
		if (combat.defenderType == SiteType.WORLD_PVE)
		{
			// If it's a pve, and we don't have one, use the one the civ created.
			SiteController defensiveController = RealmController.Instance.GetSiteController(activity.siteKey);

			if (defensiveController != null)
			{
				if (defensiveController.titan != null)
				{
					titan = defensiveController.titan;
				}
				else
				{
					List<RealmCharacterController> newTroops = defensiveController.HandoffCharacters(this);

					foreach (RealmCharacterController newTroop in newTroops)
					{
						if (newTroop as RealmTroopController != null)
						{
							defensiveTroops.Add(newTroop as RealmTroopController);
						}
						else if (newTroop as RealmDragonController != null)
						{
							defensiveDragons.Add(newTroop as RealmDragonController);
						}

						newTroop.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.ACTIVITY);
					}
				}
			}
		}
		// If I'm the defense gatherer, use the defenders as mine
		else if (combat.defenderType == SiteType.USER_CITY && combat.siteType == SiteType.RESOURCE_NODE)
		{
			Dictionary<RealmKey, ActivityController> siteActivityControllers = RealmController.Instance.GetSiteActivityControllers(activity.siteKey);

			GatheringActivityController defensiveActivity = null;

			if (siteActivityControllers != null)
			{
				foreach (ActivityController ac in siteActivityControllers.Values)
				{
					if (ac.activity.activityType == ActivityType.RESOURCE_GATHERING)
					{
						// Note: AP-***** - A user can have multiple gathering activities, but we don't want to show all of them
						// so we just want to use the gathering activity of the user assigned to this combat.
						if (ac.activity.ownerUserId.GetValueOrDefault() == combat.defenderId && ac.activity.ownerUserId != null)
						{
							defensiveActivity = ac as GatheringActivityController;
							break;
						}
					}
				}
			}

			if (defensiveActivity != null)
			{
				List<RealmCharacterController> newTroops = defensiveActivity.HandoffCharacters(this);

				foreach (RealmCharacterController newTroop in newTroops)
				{
					if (newTroop as RealmTroopController != null)
					{
						defensiveTroops.Add(newTroop as RealmTroopController);
					}
					else if (newTroop as RealmDragonController != null)
					{
						defensiveDragons.Add(newTroop as RealmDragonController);
					}

					newTroop.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.ACTIVITY);
				}
			}
		}

		// Check to see if the march has arrived or not.
		MarchController marchController = this.arrivedOffensiveMarchController;

		// Sometimes myMarch doesn't show up before realm refresh, so be sure to spawn our attackers.
		if (marchController == null)
		{
			HashSet<MarchType> allowedType = new HashSet<MarchType>();
			allowedType.Add(MarchType.USER_GATHERING);

			List< March > marches = Singleton<RealmStore>.Instance.GetMarchesToSite(this.activity.siteKey, allowedType);
			foreach ( March march in marches)
			{
				// Among the matching gathering marches, the last one found wins.
				if ( march.ownerUserId != null  && 
				     march.ownerUserId.GetValueOrDefault() == this.activity.ownerUserId.GetValueOrDefault() && 
				     march.ownerUserId != null && this.activity.ownerUserId != null &&
				     this.activity.startTime != null && this.activity.startTime.Value == march.arrivalTime )
				{
					marchController = RealmController.Instance.GetMarchController(march.key);
				}
			}
		}
		
		IList<March> activityMarches = Singleton<RealmStore>.Instance.GetMarchesWithTargetActivity(activity.key);
		foreach ( March march in activityMarches)
		{
			// Only static offensive marches that have already arrived count.
			if ( march.marchType != MarchType.USER_OFFENSIVE_STATIC || march.ArrivalDateTime > Singleton<TimeSyncStore>.Instance.CurrentServerTime )
				continue;

			MarchController controller = RealmController.Instance.GetMarchController(march.key);
			if ( controller != null )
			{
				// A march of the activity owner replaces any march chosen before; the march not
				// chosen has its characters hidden, so only one set shows.
				if ( marchController == null || 
				     controller.march.ownerUserId == this.activity.ownerUserId )
				{
					if ( marchController != null )
						marchController.SetCharactersActive( false );
					
					marchController = controller;
				}

				if ( controller != marchController)
				{
					controller.SetCharactersActive( false );
				}
			}
		}

		// Update the characters to use the character positions provided by the server.
		if (marchController != null)
		{
			UpdateCharacters(CombatSide.ATTACKER, marchController, offensiveTroops, offensiveDragons, true);
		}
	}

	private void UpdateCharacters(CombatSide side, MarchController marchController, List<RealmCharacterController> troops, List<RealmDragonController> dragons, bool immediate = false)
	{
		if (marchController == null)
		{
			return;
		}

		var existingTroops = new List<RealmTroopController>();

		foreach (RealmCharacterController ch in marchController.characters)
		{
			var troopCharacter = ch as RealmTroopController;
			if (troopCharacter != null)
			{
				existingTroops.Add(troopCharacter);
			}
		}

		var displayTroops = new List<DisplayedTroop>();
		var deployPositions = new Vector2[existingTroops.Count];

		foreach (RealmTroopController troopController in existingTroops)
		{
			displayTroops.Add(troopController.troop);
			// Index is the count minus one, which keeps positions in step with displayTroops.
			deployPositions[displayTroops.Count - 1] = troopController.transform.localPosition;
		}

		InternalUpdateTroops(side, displayTroops, deployPositions, troops, immediate);

		var existingHeroes = new List<DisplayedHero>();
		var dragonPositions = new Vector2[marchController.dragons.Count];

		foreach (RealmDragonController dragonController in marchController.dragons)
		{
			existingHeroes.Add(dragonController.hero);
			dragonPositions[existingHeroes.Count - 1] = dragonController.transform.localPosition;
		}

		InternalUpdateDragons(side, existingHeroes, dragonPositions, dragons);

		// The march's own characters are hidden once copies exist here, so none show twice.
		marchController.SetCharactersActive(false);
	}

	private void UpdateCharacters(CombatSide side, CombatSideCollection sideCollection, List<RealmCharacterController> troops, List<RealmDragonController> dragons, bool immediate = false)
	{
		List<DisplayedTroop> displayTroops = GetDisplayTroops(sideCollection.currentTroops);

		if (displayTroops == null || displayTroops.Count <= 0)
		{
			return;
		}

		float[] angles = RealmHelper.CalculateCharacterAngles(displayTroops.Count);
		Vector2[] deployPositions = new Vector2[displayTroops.Count];

		// Attackers come from the bottom tile towards the upper centre, and defenders the other
		// way round.
		Vector2 sourceTile = side == CombatSide.ATTACKER ? RealmLayoutTileController.TILE_BOTTOM : RealmLayoutTileController.TILE_UPPER_CENTER;
		Vector2 targetTile = side == CombatSide.ATTACKER ?  RealmLayoutTileController.TILE_UPPER_CENTER : RealmLayoutTileController.TILE_BOTTOM;
	    
		for (int i = 0; i < angles.Length; i++) {
			deployPositions[i] = RealmHelper.CalculateCharacterPosition(sourceTile, targetTile, angles[i], 1f, immediate);
		}
		InternalUpdateTroops(side, displayTroops, deployPositions, troops, immediate);

		var heroRanks = Singleton<TechTreeStore>.Instance.techTree.heroRanks;

		List<DisplayedHero> displayDragons = new List<DisplayedHero>();
		foreach (CombatHero attackerHero in sideCollection.initiator.heroes)
		{
			displayDragons.Add(new DisplayedHero
			{
				heroType = attackerHero.heroType,
				heroRank = attackerHero.heroRank,
				heroTier = attackerHero.heroTier,
				level = attackerHero.level,
				stats = heroRanks[attackerHero.heroType][attackerHero.heroRank]
			});
		}

		// Reinforcer heroes only fill places that the initiator's heroes leave free, up to
		// CHARACTER_COUNT.
		for (int i = 0; displayDragons.Count < RealmHelper.CHARACTER_COUNT && i < sideCollection.reinforcers.heroes.Count; i++)
		{
			CombatHero reinforcerHero = sideCollection.reinforcers.heroes[i];

			displayDragons.Add(new DisplayedHero
			{
				heroType = reinforcerHero.heroType,
				heroRank = reinforcerHero.heroRank,
				heroTier = reinforcerHero.heroTier,
				level = reinforcerHero.level,
				stats = heroRanks[reinforcerHero.heroType][reinforcerHero.heroRank]
			});
		}

		InternalUpdateDragons(side, displayDragons, null, dragons);
	}
	
	private void InternalUpdateTroops(CombatSide side, List<DisplayedTroop> displayTroops, Vector2[] deployPositions, List<RealmCharacterController> troops, bool immediate = false)
	{
		// Make sure it's in the right order.
		var sameTroops = new bool[displayTroops.Count];
		displayTroops.Sort(RealmHelper.CompareTroops);

		List<RealmCharacterController> filteredTroops = new List<RealmCharacterController>();

		// Troops already flagged for removal are left out, so they can't be matched again and
		// revived.
		foreach (RealmCharacterController existingTroop in troops)
		{
			if (!existingTroop.ShouldBeRemoved)
			{
				filteredTroops.Add(existingTroop);
			}
		}

		filteredTroops.Sort(delegate (RealmCharacterController c1, RealmCharacterController c2)
		{
			return RealmHelper.CompareTroops(c1.troop, c2.troop);
		});

		bool[] sameExistingTroops = new bool[filteredTroops.Count];

		// Merge walk over two lists sorted by the same comparer: equal entries pair up and mark
		// each other as kept, otherwise the smaller side advances. Both lists must be sorted with
		// RealmHelper.CompareTroops first, or matches are missed and characters are respawned
		// needlessly.
		for (int i = 0, ii = 0; i < filteredTroops.Count && ii < displayTroops.Count;)
		{
			int comparison = RealmHelper.CompareTroops(filteredTroops[i].troop, displayTroops[ii]);

			if (comparison == 0)
			{
				sameExistingTroops[i] = true;
				sameTroops[ii] = true;
				i++;
				ii++;
			}
			else if (comparison < 0)
			{
				i++;
			}
			else
			{
				ii++;
			}
		}

		// Number of surplus on-screen troops. For example, 7 existing and 5 displayed gives 2 to
		// retire; when there are more displayed than existing it is negative and the loop below
		// does nothing.
		int missingTroops = (filteredTroops.Count - displayTroops.Count);
		for (int i = 0, ii = 0; i < filteredTroops.Count && ii < missingTroops; i++)
		{
			if (!sameExistingTroops[i] && !filteredTroops[i].ShouldBeRemoved)
			{
				filteredTroops[i].ShouldBeRemoved = true;
				
				// With immediate set, removal happens at once instead of waiting for a kill
				// animation to play.
				if (immediate) {
					filteredTroops[i].OnKilled();
					filteredTroops[i].gameObject.SetActive(false);
				}

				ii++;
			}
		}

		// Instantiate any new characters.
		Vector2 startPosition = side == CombatSide.ATTACKER ? tentPosition : RealmLayoutTileController.TILE_UPPER_CENTER;

		// Any unmatched existing troop left over is swapped for an unmatched displayed troop: the
		// old one is flagged for removal and a new one is spawned in its place. i and ii only
		// advance together on a swap, so each displayed entry is used at most once.
		for (int i = 0, ii = 0; i < filteredTroops.Count && ii < displayTroops.Count;)
		{
			RealmCharacterController existingTroop = filteredTroops[i];

			if (!sameTroops[ii])
			{
				if (!sameExistingTroops[i] && !existingTroop.ShouldBeRemoved)
				{
					existingTroop.ShouldBeRemoved = true;
				
					if (immediate) {
						existingTroop.OnKilled();
						existingTroop.gameObject.SetActive(false);
					}

					RealmCharacterController myTroop = RealmHelper.CreateCharacter(this.gameObject, characterContainer, displayTroops[ii], null, side, startPosition);
					myTroop.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.ACTIVITY);

					troops.Add(myTroop);

					DeployCharacter(myTroop, side, deployPositions[ii], immediate);

					sameTroops[ii] = true;

					i++;
					ii++;
				}
				else
				{
					i++;
				}
			}
			else
			{
				ii++;
			}
		}

		// Spawns the displayed troops still unmatched once existing slots run out. i counts the
		// spawns and caps them at displayTroops.Count minus filteredTroops.Count; when that
		// difference is zero or negative, nothing is spawned.
		for (int i = 0, ii = 0; i < displayTroops.Count - filteredTroops.Count && ii < displayTroops.Count; ii++)
		{
			if (!sameTroops[ii])
			{
				RealmCharacterController myTroop = RealmHelper.CreateCharacter(this.gameObject, characterContainer, displayTroops[ii], null, side, startPosition);
				myTroop.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.ACTIVITY);

				troops.Add(myTroop);

				i++;

				DeployCharacter(myTroop, side, deployPositions[ii], immediate);
				
				sameTroops[ii] = true;
			}
		}
	}

	private void InternalUpdateDragons(CombatSide side, List<DisplayedHero> displayDragons, Vector2[] startPositions, List<RealmDragonController> dragons, bool immediate = false)
	{
		// The scene never shows more than CHARACTER_COUNT dragons per side; once full, no update
		// is applied.
		if (dragons.Count >= RealmHelper.CHARACTER_COUNT)
		{
			return;
		}

		// Counts the dragons already on screen by heroType, so a displayed hero of a type that is
		// still available reuses it instead of spawning a duplicate.
		Dictionary<int, int> sameDragons = new Dictionary<int, int>();
		foreach (RealmDragonController dragon in dragons)
		{
			sameDragons[dragon.hero.heroType] = sameDragons.GetValueOrDefault(dragon.hero.heroType, 0) + 1;
		}

		// Make sure not to spawn too many dragons.
		// NOTE: This does not account for dragons that will be hopefully ready eventually.
		int addedDragonCount = Mathf.Min(displayDragons.Count, RealmHelper.CHARACTER_COUNT - dragons.Count);

		if (addedDragonCount < displayDragons.Count)
		{
			displayDragons = displayDragons.GetRange(0, addedDragonCount);
		}

		// If we have more than we have registered, we must have changed team between marches or an instant combat.
		// Calculate the deployment position based on the new side angles.
		Vector2[] deployPositions = side == CombatSide.ATTACKER ? RealmHelper.OFFENSIVE_DRAGON_POSITIONS : RealmHelper.DEFENSIVE_DRAGON_POSITIONS;
		Vector2 startPosition = side == CombatSide.ATTACKER ? tentPosition : RealmLayoutTileController.TILE_UPPER_CENTER;

		foreach (DisplayedHero heroToSpawn in displayDragons)
		{
			int amount = sameDragons.GetValueOrDefault(heroToSpawn.heroType, 0);

			if (amount > 0)
			{
				sameDragons[heroToSpawn.heroType]--;
			}
			else
			{
				// startPositions is indexed by the current dragon count, so it must hold at least
				// as many entries as the dragons that can end up in the list.
				Vector2 position = startPositions == null ? startPosition : startPositions[dragons.Count];
				RealmDragonController newDragon = RealmHelper.CreateCharacter(this.gameObject, characterContainer, null, heroToSpawn, side, position) as RealmDragonController;
				newDragon.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.ACTIVITY);
				dragons.Add(newDragon);

				// The deploy slot is the new dragon's index in the list, so
				// OFFENSIVE/DEFENSIVE_DRAGON_POSITIONS must hold at least CHARACTER_COUNT entries.
				DeployCharacter(newDragon, side, deployPositions[dragons.Count - 1], immediate);
			}
		}
	}

	private void DeployCharacter(RealmCharacterController character, CombatSide side, Vector2 deployPosition, bool updatePositionOnly)
	{
		
		// We received the update after the character was meant to be spawned earier, so don't pull the character into the deploy animation, but deploy them in place.
		if (updatePositionOnly)
		{
			character.transform.localPosition = deployPosition;
		}
		else {
			// Seconds until the combat start; this is negative once the combat has begun.
			float offset = 0;
			if( combat != null )
				offset = (float)(combat.StartDateTime - Singleton<TimeSyncStore>.Instance.CurrentServerTime).TotalSeconds;

			// If the start passed more than one march-speed unit ago, the character is snapped to
			// its slot first, so it doesn't walk in from far behind.
			if (offset < -1.0f / March.DEFAULT_MARCH_SPEED)
			{
				character.transform.localPosition = deployPosition;
			}

			character.Deploy(deployPosition, side);
		}

	}

	private List<DisplayedTroop> GetDisplayTroops(Dictionary<int, long> totalTroops)
	{
		int maxTroopCount = RealmHelper.CHARACTER_COUNT;
		var displayTroops = new List<DisplayedTroop>();

		// Elite PVE fights show no troops, and an empty list makes the callers skip spawning.
		if (IsElitePve)
		{
			return displayTroops;
		}

		if (totalTroops.Count > 0)
		{
			List<KeyValuePair<int, long> > troopAmounts = new List<KeyValuePair<int, long> >();
			foreach (KeyValuePair<int, long> kvp in totalTroops)
			{
				troopAmounts.Add(kvp);
			}

			// Sorted by amount, largest first, so the most numerous troop types fill the limited
			// display slots.
			troopAmounts.Sort(delegate (KeyValuePair<int, long> t1, KeyValuePair<int, long> t2) {
				return -t1.Value.CompareTo(t2.Value);
			});

			TechTreeDictionary<int, Troop> troops = Singleton<TechTreeStore>.Instance.techTree.troops;
			for (int i = 0; i < troopAmounts.Count; i++)
			{
				if (displayTroops.Count < maxTroopCount)
				{
					// Display stats always come from level 1 of the troop definition, whatever the
					// real level is.
					int level = 1;
					var troopAmount = troopAmounts[i];

					displayTroops.Add(new DisplayedTroop
					{
						troopId = troopAmount.Key,
						level = level,
						stats = troops[troopAmount.Key].stats[level],
						amount = (ulong) troopAmount.Value
					});
				}
				else {
					break;
				}
			}

			// Fill in any gaps of characters with clones.
			int missing = maxTroopCount - displayTroops.Count;
			for (int i = 0; i < missing; i++)
			{
				displayTroops.Add(displayTroops[i]);
			}
		}

		return displayTroops;
	}

	private void InitializeTent()
	{
		// At most one tent per controller: it is skipped while loading or when already shown.
		if (activity == null || !activity.AllowJoin || tent != null || tentLoading)
		{
			return;
		}

		// If we have a gathering march going out and arriving, then we should show the tent -- otherwise, don't since it's empty.
		bool firstGathering = false;
		IList<March> marches = Singleton<RealmStore>.Instance.GetMarchesWithTargetActivity(activity.key);
		foreach (March march in marches)
		{
			if (march.marchType == MarchType.USER_OFFENSIVE_STATIC && march.ArrivalDateTime < Singleton<TimeSyncStore>.Instance.CurrentServerTime)
			{
				firstGathering = true;
				break;
			}
		}

		if (firstGathering)
		{
			ShowTent();
		}
	}

	private void ShowTent()
	{
		if (tent != null || tentLoading)
		{
			return;
		}

		tentLoading = true;

		string assetKey = AssetStore.GetAssetName(AssetChannel.RealmBuilding, "Tent");

		assetStore.GetAssetAsync<GameObject>(this, assetKey, delegate (GameObject tentPrefab)
			{
				// If DestroyTent ran while loading, this callback still creates a tent.
				tentLoading = false;

				tent = RealmController.Instance.GetRealmComponent(tentPrefab);
				tent.transform.SetParent(this.gameObject.transform);
				tent.transform.localPosition = tentPosition;
				tent.GetComponent<SpriteRenderer>().sortingOrder = RealmHelper.GetActivitySortingOrder();

				// The callback uses the controller's fields, so the controller must still exist
				// when the asset arrives.
				this.popup.PerformPopup(new Transform[] { tent.transform });
			}
		);
	}
	
	private void DestroyTent()
	{
		this.tentLoading = false;

		if( tent != null )
		{
			RealmController.Instance.ReturnRealmComponent(tent);
			tent = null;
		}
	}
	
	private void AnimatePveHpLoss()
	{
		TechTreeDictionary<int, WorldPve> pves = Singleton<TechTreeStore>.Instance.techTree.pves;
		WorldPve pve = pves.GetValueOrDefault((int)this.combat.defenderGroupId);

		if (pve != null)
		{
			// Resetting first restarts the label from its start colour and position if it is still
			// animating.
			this.ResetPveHpLoss();
			RectTransform pveHpLossRectTransform = this.pveHpLoss.transform as RectTransform;

			// For example, 250 killed against 1000 hitpoints gives 0.25, shown as a percentage
			// with two decimals.
			float lostHealthRatio = (float)this.combat.processedData.defender.initiator.troopKilledCount / (float) pve.hitpoints;

			this.pveHpLoss.text = string.Format(new LocalizedString("-{0}"), KrakenUtility.FormatPercentage(lostHealthRatio, 2, 2));

			this.pveHpLoss.gameObject.SetActive(true);
			float duration = 2.5f;
			float completeOffset = 1f;
			pveHpLossRectTransform.DOAnchorPosY(50f, duration, false).SetEase(Ease.OutQuart);
			// The fade starts 1 s in and lasts 1.5 s, so it ends together with the 2.5 s rise.
			this.pveHpLoss.DOColor(PVE_HP_LOSS_COMPLETE_COLOR, duration - completeOffset).SetDelay(completeOffset).SetEase(Ease.OutQuart).OnComplete(delegate()
				{
					this.pveHpLoss.gameObject.SetActive(false);
				});
		}
	}

	private void ResetPveHpLoss()
	{
		if (this.pveHpLoss != null)
		{
			this.pveHpLoss.color = PVE_HP_LOSS_START_COLOR;
			(this.pveHpLoss.transform as RectTransform).anchoredPosition = Vector2.zero;

			if (this.pveHpLoss.gameObject != null)
			{
				this.pveHpLoss.gameObject.SetActive(false);
			}
		}
	}

	#endregion

	#region Public Callbacks

	public void OnOffensiveMarchArrived(MarchController marchController)
	{
		if (!offensiveMarchArrived)
		{
			// Only the activity owner's march counts as the arrival, and the flag is set once.
			if (marchController.march.ownerUserId == activity.ownerUserId) 
			{
				this.offensiveMarchArrived = true;
				this.arrivedOffensiveMarchController = marchController;

				this.RefreshCombat();
			}
		}
		else if (offensiveTroops.Count <= 0 && offensiveDragons.Count <= 0 )
		{
			UpdateCharacters(CombatSide.ATTACKER, marchController, offensiveTroops, offensiveDragons, true);
		}
		else
		{
			marchController.SetCharactersActive(false);
		}
	}

	public void OnOffensiveMarchLeft(MarchController marchController)
	{
		if ( marchController.march == null || 
		     marchController.march.ownerUserId == activity.ownerUserId )
		{
			// Removing the timer that activity removes it self if the character still stay. if not it will keep the character forever.
			CancelInvoke("Destroy");
			this.Destroy();
		}
	}

	public void OnDefensiveMarchLeft(MarchController marchController)
	{
		if (activity.siteSiteType == SiteType.RESOURCE_NODE || KrakenUtility.wonderSiteTypes.Contains(activity.siteSiteType))
		{
			// Best to destroy now since the inner defenders are staying.
			Destroy();
		}
	}

	public void OnOffensiveCharacterLooting()
	{
		if (lootingEffect != null)
		{
			return;
		}

		GameObject lootingEffectPrefab = this.assetStore.GetAsset<GameObject>(this, AssetChannel.MapFx, "LootingEffect");

		GameObject lootingEffectGameObject = UnityEngine.Object.Instantiate(lootingEffectPrefab, Vector3.zero, Quaternion.identity);
		lootingEffectGameObject.transform.SetParent(this.transform, false);
		lootingEffectGameObject.transform.localPosition = RealmLayoutTileController.TILE_UPPER_CENTER;
		lootingEffect = lootingEffectGameObject.GetComponent<ParticleSystem>();
		lootingEffect.Play();
	}

	public void OnCharacterFighting(Transform attacker, Transform target)
	{
		if (goreEffect != null)
		{
			return;
		}

		GameObject goreEffectPrefab = this.assetStore.GetAsset<GameObject>(this, AssetChannel.MapFx, "GoreEffect");

		GameObject goreEffectGameObject = UnityEngine.Object.Instantiate(goreEffectPrefab, Vector3.zero, Quaternion.identity);
		goreEffectGameObject.transform.SetParent(this.transform, false);
		// The effect sits midway between the two fighters, and only one plays at a time.
		goreEffectGameObject.transform.localPosition = (attacker.localPosition + target.localPosition) / 2f;
		goreEffectGameObject.transform.localRotation = Quaternion.Euler(new Vector3(180f, 0f, 0f));

		goreEffect = goreEffectGameObject.GetComponent<ParticleSystem>();
		goreEffect.Play();
	}

	#endregion
}
