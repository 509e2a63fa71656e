/*
 * Shows one realm march as a pooled Unity object. It labels the march, spawns figures for its
 * troops and dragons, and moves its transform toward the march's current position each frame. It
 * also tells combat and gathering activity controllers when the march leaves its source or reaches
 * its destination. Setup subscribes to the store's entry for the march, and OnMarchUpdate feeds
 * each change into UpdateModel, which compares the old and new march to decide whether to rebuild
 * the figures or turn them around. Update uses the shared flags sourceTimePast, arrivalTimePast
 * and characterArriving so that each departure and arrival step runs once per leg. Destroy
 * unsubscribes, clears the figures and resets those flags so the pooled instance can be reused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JALMELIO.Extension;
using JALMELIO.Observation;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Also receives clicks through IClickListener; a click opens the realm menu for this march.
/// </summary>
public class MarchController : PoolableObject, IClickListener
{
	/// <summary>
	/// Holds the model currently shown and is set to null by Destroy. Update and Destroy read it
	/// without a null check, so Setup must run before the first frame.
	/// </summary>
	public March march { get; private set; }

	public Transform characterContainer;
	public Text nameLabel;
	public Text sizeLabel;

	/// <summary>
	/// Holds one entry per spawned figure, troops and dragons alike. The characters and dragons
	/// sets below record which kind each key is, and ClearCharacters removes entries from this map
	/// as it destroys each figure.
	/// </summary>
	public readonly Dictionary<RealmCharacterController, CharacterPositionInfo> positionInfo = new Dictionary<RealmCharacterController, CharacterPositionInfo>();
	public readonly HashSet<RealmDragonController> dragons = new HashSet<RealmDragonController>();
	public readonly HashSet<RealmCharacterController> characters = new HashSet<RealmCharacterController>();

	/// <summary>
	/// The snap distance is measured in units of march.speed times TILE_SIZE. If the transform lags
	/// further than that behind the march position, Update jumps to the position instead of
	/// smoothing toward it.
	/// </summary>
	private static readonly float MARCH_SMOOTH_INTERPOLATION_THRESHOLD = 1f;
	/// <summary>
	/// Other players' marches that are already past their destination are replayed faster. Their
	/// departure and arrival delays are divided by this value.
	/// </summary>
	private static readonly int MARCH_FASTPLAY_SPEED = 4;
	/// <summary>
	/// This caps the travel time of a replayed march. Example: a 100-step trip becomes min(2,
	/// max(1, 25)) = 2.
	/// </summary>
	private static readonly int MARCH_FASTPLAY_MAX_DURATION = 2;
	/// <summary>
	/// Dragons spawn on this inner ring, and troops spawn on the outer ring below.
	/// </summary>
	private static readonly float CHARACTER_SPAWN_RADIUS_MIN = RealmLayoutTileController.TILE_SIZE / 8f;
	private static readonly float CHARACTER_SPAWN_RADIUS_MAX = RealmLayoutTileController.TILE_SIZE / 4f;

	/// <summary>
	/// This is the upper limit on how long before the destination time the figures start arriving.
	/// </summary>
	public static readonly float CHARACTER_ARRIVING_MAX_DURATION = 10f;

	private bool characterArriving = false;
	private bool destroyOnArrival = false;
	private bool sourceTimePast = false;
	private bool arrivalTimePast = false;

	/// <summary>
	/// These angles are read in positionInfo iteration order when Update sends figures to their
	/// destination slots.
	/// </summary>
	private float[] characterAngles = null;
	private float[] dragonAngles = null;

	public void UpdateModel(March march)
	{
		// The previous model is kept so the code can tell a first load, a new leg or a reversal
		// from a plain refresh.
		March prevMarch = this.march;

		int currentTimestamp = (int)Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp;
		// A new timeline is built only on the first model or when the returning flag flips. It is
		// written into the passed-in march object itself. Example: at time 1000, with delays of 8
		// and 12 and a trip of 100, the times become departure 1000, source 1002, destination 1004
		// and arrival 1007.
		if (prevMarch == null || prevMarch.returning != march.returning)
		{
			if (currentTimestamp >= march.destinationTime && !march.isStationing && !march.OwnedByMe)
			{
				int sourceDelayFastPlayed = march.DepartureDelay / MARCH_FASTPLAY_SPEED;
				int arrivalDelayFastPlayed = march.ArrivalDelay / MARCH_FASTPLAY_SPEED;
				int marchDurationFastPlayed = Mathf.Min(MARCH_FASTPLAY_MAX_DURATION, Mathf.Max(1,
					(march.destinationTime - march.sourceTime) / MARCH_FASTPLAY_SPEED));

				march.departureTime = currentTimestamp;
				march.sourceTime = march.departureTime + sourceDelayFastPlayed;
				march.destinationTime = march.sourceTime + marchDurationFastPlayed;
				march.arrivalTime = march.destinationTime + arrivalDelayFastPlayed;
			}
		}

		this.march = march;
		bool returning = this.march.returning;

		this.gameObject.name = string.Format(new LocalizedString("March ({0}, {1}): {2}"),
			this.march.marchType.ToString(), this.march.objectId, this.march.name);

		this.nameLabel.text = this.march.displayName;

		// Any owner color type other than CLAN, ENEMY or OTHER keeps the label white.
		RealmHelper.OwnerColorType ownerColorType = RealmHelper.GetOwnerColorType(this.march.ownerUserId, this.march.ownerGroupId, false);
		Color ownerColor = Color.white;
		switch (ownerColorType)
		{
			case RealmHelper.OwnerColorType.CLAN:
				ownerColor = SingletonBehaviour<AssetContainerController>.Instance.colorAsset.troopClan;
				break;
			case RealmHelper.OwnerColorType.ENEMY:
				ownerColor = SingletonBehaviour<AssetContainerController>.Instance.colorAsset.troopEnemy;
				break;
			case RealmHelper.OwnerColorType.OTHER:
				ownerColor = SingletonBehaviour<AssetContainerController>.Instance.colorAsset.troopOther;
				break;
		}
		this.sizeLabel.color = ownerColor;
		this.nameLabel.color = ownerColor;

		switch (this.march.marchType)
		{
			case MarchType.USER_OFFENSIVE_STATIC:
			case MarchType.USER_DEFENSIVE:
			case MarchType.USER_RALLY_JOIN:
				// The size is shown only on the outbound leg and only when the march carries a
				// size.
				this.sizeLabel.text = returning || !this.march.size.HasValue
					? string.Empty : string.Format(new LocalizedString("({0})"),
						KrakenUtility.FormatDecimal(this.march.size.Value, KrakenUtility.NameOfNumber.NONE, false));
				break;
			default:
				this.sizeLabel.text = string.Empty;
				break;
		}

		// Figures are rebuilt or turned around only when there is no previous model, the
		// destination moved, or the new departure comes after the previous arrival (a new trip).
		if (prevMarch == null || prevMarch.DestinationPosition != this.march.DestinationPosition
			|| prevMarch.arrivalTime < this.march.departureTime)
		{
			// Resetting these flags lets Update fire the departure and arrival handling again for
			// the new leg.
			this.sourceTimePast = false;
			this.arrivalTimePast = false;

			// A first load or a lost march clears troops but not dragons before creating a new
			// set.
			if (prevMarch == null || this.march.state == (int)MarchState.LOSS)
			{
				this.ClearCharacters(true, false);
				this.CreateCharacters();
				// Show the troops first then move them to the source position
				foreach (KeyValuePair<RealmCharacterController, CharacterPositionInfo> valuePair in this.positionInfo)
				{
					// Each figure is placed at its stored offset first, so Leave starts from the
					// formation slot.
					valuePair.Key.transform.localPosition = valuePair.Value.position;
					valuePair.Key.Leave();
				}
			}
			else if (prevMarch.returning)
			{
				// The previous leg was a return, so this is a fresh outbound trip and every figure
				// is rebuilt.
				this.ClearCharacters();
				this.CreateCharacters();
				// Show the troops first then move them to the destination position
				foreach (KeyValuePair<RealmCharacterController, CharacterPositionInfo> valuePair in this.positionInfo)
				{
					valuePair.Key.transform.localPosition = valuePair.Value.position;
					valuePair.Key.Leave();
				}
			}
			else
			{
				// Characters should be shown at relative positions that is opposite to the source position
				bool characterComesFromDestination = returning && !march.state.HasValue
					&& this.march.SourcePosition != prevMarch.DestinationPosition;

				foreach (KeyValuePair<RealmCharacterController, CharacterPositionInfo> valuePair in this.positionInfo)
				{
					Vector2 position = valuePair.Value.position;
					if (!characterComesFromDestination)
					{
						// Reflect the position across the march origin.
						position = -position;
					}
					// The existing entry takes the new offset and the new march direction.
					valuePair.Value.Update(new CharacterPositionInfo(position, this.march.direction));
				}
				// Offsets changed, so projections are measured again from the nearest figure.
				this.CalibrateCharacterProjection();

				// The march has not moved off its source yet, so the figures are set to idle and
				// facing the new heading.
				if ((this.march.CurrentPosition - this.march.SourcePosition).magnitude <= 0.0001f)
				{
					// If not in smooth transition, make sure every character is in idle and face the right direction
					foreach (KeyValuePair<RealmCharacterController, CharacterPositionInfo> valuePair in this.positionInfo)
					{
						valuePair.Key.Idle();
						valuePair.Key.facing = this.march.direction;
					}
				}

				// The coroutine waits until the march actually moves before the figures leave.
				SingletonBehaviour<CoroutineRunner>.Instance.StartCoroutine(new CoroutineFunction(this.ReturnMarchCharacters), this);
			}
		}

		this.UpdateLabelVisibility();
	}

	/// <summary>
	/// When arrived is true, the store is not observed. Only the given model plays out, and Update
	/// destroys the controller once arrival time passes.
	/// </summary>
	public void Setup(March march, bool arrived = false)
	{
		if (!arrived)
		{
			Singleton<RealmStore>.Instance.marches.ObserveKey(march.key, this.OnMarchUpdate);
		}

		this.UpdateModel(march);
		this.destroyOnArrival = arrived;

		if (march != null)
		{
			// The transform is placed directly so the first Update does not smooth from a previous
			// pooled position.
			this.transform.localPosition = march.CurrentPosition;
		}
	}

	///<summary>
	/// Force: Deactivate the march and ensure it is recalled even if it belongs to the player (intended for GC use)
	/// Not Force: Only Deactivate the march if it doesn't belong to the player
	///</summary>
	public void Deactivate(bool force)
	{
		// Without force, the controller is destroyed only when the march owner differs from the
		// signed-in user.
		if (force || march.ownerUserId != UserStore.Instance.gameUser.userId)
		{
			this.Destroy();
		}
	}

	public void OnMarchUpdate(March oldValue, March newValue)
	{
		// Updates that arrive while the store is paused are dropped, not queued.
		if (Singleton<RealmStore>.Instance.Paused)
		{
			return;
		}

		// A null value means the entry was removed. Observation stops, and the last known copy, if
		// any, is replayed with arrival handling re-armed. The controller then destroys itself
		// once arrival time has passed.
		if (newValue == null)
		{
			RealmStore store = Singleton<RealmStore>.Instance;
			store.marches.RemoveObservationOnKey(this.march.key, this.OnMarchUpdate);
			March tmpMarch = store.lastMarches.GetValueOrDefault(this.march.key);
			if (tmpMarch != null)
			{
				UpdateModel(tmpMarch);
				this.arrivalTimePast = false;
			}
			this.destroyOnArrival = true;
		}
		else
		{
			UpdateModel(newValue);
		}
	}

	private IEnumerator ReturnMarchCharacters()
	{
		// This waits one frame at a time while the march still sits on its source position.
		while (this.march.CurrentPosition == this.march.SourcePosition)
		{
			yield return null;
		}

		foreach (KeyValuePair<RealmCharacterController, CharacterPositionInfo> valuePair in this.positionInfo)
		{
			// After a win, figures start leaving from the tile's upper center instead of their
			// formation slot.
			if (this.march.state == (int)MarchState.WIN)
			{
				valuePair.Key.transform.localPosition = RealmLayoutTileController.TILE_UPPER_CENTER;
			}
			valuePair.Key.Leave();
		}

		// Clearing this flag lets Update start the arrival sequence again for the return leg.
		this.characterArriving = false;
	}

	/// <summary>
	/// The flags choose which kind of figure to remove. Each removed figure is also taken out of
	/// positionInfo and destroyed.
	/// </summary>
	private void ClearCharacters(bool clearTroops = true, bool clearDragons = true)
	{
		if (clearTroops && this.characters.Count > 0)
		{
			foreach (RealmCharacterController character in this.characters)
			{
				this.positionInfo.Remove(character);
				character.Destroy();
			}
			this.characters.Clear();
		}

		if (clearDragons && this.dragons.Count > 0)
		{
			foreach (RealmDragonController dragon in this.dragons)
			{
				this.positionInfo.Remove(dragon);
				dragon.Destroy();
			}
			this.dragons.Clear();
		}

		this.characterArriving = false;
	}

	/// <summary>
	/// Army-type marches get a troop formation plus dragons. Scouting, casting and resource marches
	/// get a single figure. Any other type gets none.
	/// </summary>
	private void CreateCharacters()
	{
		if (this.march.marchType == MarchType.USER_OFFENSIVE_STATIC || this.march.marchType == MarchType.USER_DEFENSIVE
			|| this.march.marchType == MarchType.USER_GATHERING || this.march.marchType == MarchType.USER_RALLY_JOIN)
		{
			// A losing march returning at level 1 shows one hidden medic and returns before the
			// projection and angle setup at the end.
			if (this.march.returning && this.march.state == (int)MarchState.LOSS
				&& this.march.level.HasValue && this.march.level.Value == 1) //empty return
			{
				RealmCharacterController medic = SingletonBehaviour<RealmController>.Instance.InstantiateRealmCharacter();
				medic.transform.SetParent(this.characterContainer, true);
				medic.Setup(gameObject, RealmCharacterType.Medic, CombatSide.NONE);
				medic.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.MARCH);
				this.positionInfo[medic] = new CharacterPositionInfo(Vector2.zero, this.march.direction);
				this.characters.Add(medic);
				medic.gameObject.SetActive(false);

				return;
			}

			List<DisplayedTroop> troops = new List<DisplayedTroop>();
			List<DisplayedHero> heroes = new List<DisplayedHero>();

			AccessibleTechTree techTree = TechTreeStore.Instance.techTree;

			// For dragon components, size carries the rank used to look up hero stats.
			foreach (RealmComponent component in this.march.components)
			{
				if (component.componentType == RealmComponentType.TROOP)
				{
					troops.Add(new DisplayedTroop
					{
						troopId = component.componentId,
						level = component.level,
						stats = techTree.troops[component.componentId].stats[component.level],
						amount = component.size
					});
				}
				else if (component.componentType == RealmComponentType.DRAGON)
				{
					heroes.Add(new DisplayedHero
					{
						heroType = component.componentId,
						heroRank = (int)component.size,
						heroTier = 1,
						level = component.level,
						stats = techTree.heroRanks[component.componentId][(int)component.size]
					});
				}
			}

			// Sort troops decsendingly by count
			troops.Sort((DisplayedTroop dt1, DisplayedTroop dt2) => -dt1.amount.CompareTo(dt2.amount));
			// Sort heroes decsendingly by rank
			heroes.Sort((DisplayedHero dh1, DisplayedHero dh2) => -dh1.heroRank.CompareTo(dh2.heroRank));

			// Slots spread over a half circle centered on the march direction. With 4 slots the
			// step is 45°, giving -67.5°, -22.5°, 22.5° and 67.5°. With no heroes the dragon step
			// is infinite but unused.
			float characterAngleStep = 180f / RealmHelper.CHARACTER_COUNT;
			float dragonAngleStep = 180f / heroes.Count;
			Vector2[] characterPositions = new Vector2[RealmHelper.CHARACTER_COUNT];
			Vector2[] dragonPositions = new Vector2[heroes.Count];
			for (int i = 0; i < RealmHelper.CHARACTER_COUNT; i ++)
			{
				Quaternion quat = Quaternion.Euler(0, 0, -90f + (characterAngleStep * (i + 0.5f)));
				characterPositions[i] = quat * this.march.direction * CHARACTER_SPAWN_RADIUS_MAX;
			}
			for (int i = 0; i < heroes.Count; i ++)
			{
				Quaternion quat = Quaternion.Euler(0, 0, -90f + (dragonAngleStep * (i + 0.5f)));
				dragonPositions[i] = quat * this.march.direction * CHARACTER_SPAWN_RADIUS_MIN;
			}

			CombatSide combatSide = CombatSide.NONE;
			if (this.march.marchType == MarchType.USER_OFFENSIVE_STATIC)
			{
				combatSide = CombatSide.ATTACKER;
			}
			else if (this.march.marchType == MarchType.USER_DEFENSIVE)
			{
				combatSide = CombatSide.DEFENDER;
			}

			// Fill the characters up to max count
			for (int i = 0; troops.Count > 0 && i < RealmHelper.CHARACTER_COUNT; i ++)
			{
				RealmTroopController troop = SingletonBehaviour<RealmController>.Instance.InstantiateRealmTroop();
				troop.transform.SetParent(this.characterContainer, true);
				troop.Setup(gameObject, RealmCharacterType.Troop, combatSide, troops[i % troops.Count]);
				troop.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.MARCH);
				this.positionInfo[troop] = new CharacterPositionInfo(characterPositions[i], this.march.direction);
				this.characters.Add(troop);
			}

			// Create a dragon for each component.
			for (int i = 0; i < heroes.Count; i ++)
			{
				RealmDragonController dragon = SingletonBehaviour<RealmController>.Instance.InstantiateRealmDragon();
				dragon.transform.SetParent(this.characterContainer, true);
				dragon.Setup(gameObject, RealmCharacterType.Dragon, combatSide, heroes[i]);
				dragon.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.MARCH);
				this.positionInfo[dragon] = new CharacterPositionInfo(dragonPositions[i], this.march.direction);
				this.dragons.Add(dragon);
			}
		}
		else if (this.march.marchType == MarchType.USER_SCOUTING)
		{
			RealmCharacterController scout = SingletonBehaviour<RealmController>.Instance.InstantiateRealmCharacter();
			scout.transform.SetParent(this.characterContainer, true);
			scout.Setup(gameObject, RealmCharacterType.Scout, CombatSide.NONE);
			scout.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.MARCH);
			this.positionInfo[scout] = new CharacterPositionInfo(RealmLayoutTileController.TILE_UPPER_CENTER, this.march.direction);
			this.characters.Add(scout);
		}
		else if (this.march.marchType == MarchType.USER_CASTING)
		{
			RealmCharacterController wizard = SingletonBehaviour<RealmController>.Instance.InstantiateRealmCharacter();
			wizard.transform.SetParent(this.characterContainer, true);
			wizard.Setup(gameObject, RealmCharacterType.Wizard, CombatSide.NONE);
			wizard.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.MARCH);
			this.positionInfo[wizard] = new CharacterPositionInfo(RealmLayoutTileController.TILE_UPPER_CENTER, this.march.direction);
			this.characters.Add(wizard);
		}
		else if (this.march.marchType == MarchType.USER_RESOURCE)
		{
			RealmCharacterController trader = SingletonBehaviour<RealmController>.Instance.InstantiateRealmCharacter();
			trader.transform.SetParent(this.characterContainer, true);
			trader.Setup(gameObject, RealmCharacterType.Trader, CombatSide.NONE);
			trader.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.MARCH);
			this.positionInfo[trader] = new CharacterPositionInfo(RealmLayoutTileController.TILE_UPPER_CENTER, this.march.direction);
			this.characters.Add(trader);
		}

		// Angles are computed from the final counts so Update has one angle per figure.
		this.CalibrateCharacterProjection();

		this.characterAngles = RealmHelper.CalculateCharacterAngles(this.characters.Count);
		this.dragonAngles = RealmHelper.CalculateCharacterAngles(this.dragons.Count);
	}

	/// <summary>
	/// Each projection is shifted so the smallest becomes zero. Example: 3, 5 and -1 become 4, 6
	/// and 0. With no figures nothing changes.
	/// </summary>
	private void CalibrateCharacterProjection()
	{
		// Calibrate character position relative to the source position of the march.
		float minProj = float.MaxValue;
		foreach (CharacterPositionInfo positionInfo in this.positionInfo.Values)
		{
			if (positionInfo.projection < minProj)
			{
				minProj = positionInfo.projection;
			}
		}

		// Set relative projection from march source to zero.
		foreach (CharacterPositionInfo positionInfo in this.positionInfo.Values)
		{
			// Entries are changed in place, so UpdateModel sees the shifted values.
			positionInfo.projection -= minProj;
		}
	}

	public void SetCharactersActive(bool active)
	{
		foreach (RealmCharacterController character in this.positionInfo.Keys)
		{
			character.gameObject.SetActive(active);
		}
	}

	/// <summary>
	/// Before the destination time both labels show. After it, only the name stays, and only for
	/// the owner's own-initiated offensive, scouting, casting or resource marches.
	/// </summary>
	private void UpdateLabelVisibility()
	{
		// Show only show the size of the march if there is any.
		if (Singleton<TimeSyncStore>.Instance.CurrentServerTime >= this.march.DestinationDateTime)
		{
			if (this.march.marchType == MarchType.USER_OFFENSIVE_STATIC && this.march.targetActivityInitiatorId == this.march.ownerUserId
				|| this.march.marchType == MarchType.USER_SCOUTING
				|| this.march.marchType == MarchType.USER_CASTING
				|| this.march.marchType == MarchType.USER_RESOURCE)
			{
				this.nameLabel.gameObject.SetActive(true);
				this.sizeLabel.gameObject.SetActive(false);
			}
			else
			{
				this.nameLabel.gameObject.SetActive(false);
				this.sizeLabel.gameObject.SetActive(false);
			}
		}
		else
		{
			this.nameLabel.gameObject.SetActive(true);
			this.sizeLabel.gameObject.SetActive(true);
		}
	}

	private void Update()
	{
		DateTime currentServerTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
		Vector3 curPosition = this.transform.localPosition;
		Vector2 nextPosition = this.march.CurrentPosition;

		// Beyond the threshold the transform snaps to the march position; within it, it moves
		// smoothly.
		if (((Vector2)curPosition - nextPosition).magnitude
			> this.march.speed * RealmLayoutTileController.TILE_SIZE * MARCH_SMOOTH_INTERPOLATION_THRESHOLD)
		{
			this.transform.localPosition = nextPosition;
		}
		else
		{
			this.transform.localPosition = this.march.GetSmoothPosition(currentServerTime, curPosition);
		}

		// Some march specific onDepart event handling.
		if (currentServerTime >= this.march.SourceDateTime && !this.sourceTimePast)
		{
			if (this.march.returning)
			{
				if (this.march.marchType == MarchType.USER_OFFENSIVE_STATIC)
				{
					RealmKey combatKey = RealmObject.GetObjectKey(ObjectType.ACTIVITY_COMBAT, this.march.targetActivityId.Value);
					CombatActivityController combatController = SingletonBehaviour<RealmController>.Instance.GetActivityController(combatKey) as CombatActivityController;
					if (combatController != null)
					{
						combatController.OnOffensiveMarchLeft(this);
					}
				}
				else if (this.march.marchType == MarchType.USER_GATHERING)
				{
					RealmKey combatKey = RealmObject.GetObjectKey(ObjectType.ACTIVITY_GATHERING, this.march.targetActivityId.Value);
					GatheringActivityController gatheringController = SingletonBehaviour<RealmController>.Instance.GetActivityController(combatKey) as GatheringActivityController;
					if (gatheringController != null)
					{
						gatheringController.OnGatheringMarchLeft(this);
					}

					// Try to let the defending troop returning.
					Site site = Singleton<RealmStore>.Instance.GetSiteAt(this.march.sourceX, this.march.sourceY);
					if (site != null)
					{
						Dictionary<RealmKey, ActivityController> siteControllers = SingletonBehaviour<RealmController>.Instance.GetSiteActivityControllers(site.key);
						if (siteControllers != null)
						{
							CombatActivityController defenceActivityController = null;
							foreach (ActivityController controller in siteControllers.Values)
							{
								CombatActivityController combatActivityController = controller as CombatActivityController;
								if (combatActivityController != null && combatActivityController.activity != null)
								{
									Combat cbt = CombatStore.Instance.combatResults.GetValueOrDefault(combatActivityController.activity.objectId);
									if (cbt != null && cbt.attackerSuccess && this.march.ownerUserId.HasValue
										&& this.march.ownerUserId.Value == cbt.defenderId)
									{
										defenceActivityController = combatActivityController;
									}
								}
							}

							if (defenceActivityController != null)
							{
								defenceActivityController.OnDefensiveMarchLeft(this);
							}
						}
					}
				}
			}
			this.sourceTimePast = true;
		}

		// Start arriving animation for characters
		float arrivingAnimationDuration = Mathf.Min(CHARACTER_ARRIVING_MAX_DURATION,
			this.march.destinationTime - this.march.sourceTime);
		if (!this.characterArriving && (this.march.DestinationDateTime - currentServerTime).TotalSeconds < arrivingAnimationDuration)
		{
			bool allCharactersArriving = true;

			bool shouldJoin = false;
			// An outbound offensive march joins the combat unless its owner started it. In that
			// case it joins only if the activity allows joining.
			if (this.march.marchType == MarchType.USER_OFFENSIVE_STATIC && !this.march.returning)
			{
				shouldJoin = this.march.targetActivityInitiatorId != this.march.ownerUserId;
				if (!shouldJoin)
				{
					RealmKey activityKey = RealmObject.GetObjectKey(ObjectType.ACTIVITY_COMBAT, this.march.targetActivityId.Value);
					Activity activity = RealmStore.Instance.activities.GetValueOrDefault(activityKey);
					if (activity != null && activity.AllowJoin)
					{
						shouldJoin = true;
					}
				}
			}

			int characterIndex = 0;
			int dragonIndex = 0;
			// The two counters step through the angle arrays in the same order the arrays were
			// built.
			foreach (KeyValuePair<RealmCharacterController, CharacterPositionInfo> valuePair in this.positionInfo)
			{
				float angle = 0;
				if (valuePair.Key.character == RealmCharacterType.Dragon)
				{
					angle = this.dragonAngles[dragonIndex ++];
				}
				else
				{
					angle = this.characterAngles[characterIndex ++];
				}

				// Only figures still under the container and moving are sent to their slots.
				// Others that are not yet arriving or arrived keep characterArriving false, so the
				// loop retries next frame.
				if (valuePair.Key.transform.parent == this.characterContainer
					&& valuePair.Key.FsmActiveStateEquals(RealmCharacterController.MARCH_STATE_MOVING))
				{
					Vector2 destPosition = RealmHelper.CalculateCharacterDestinationPosition(this.march, valuePair.Key, angle, shouldJoin);
					valuePair.Key.Arrive(destPosition, shouldJoin);
				}
				else if (!valuePair.Key.FsmActiveStateEquals(RealmCharacterController.MARCH_STATE_ARRIVING)
					&& !valuePair.Key.FsmActiveStateEquals(RealmCharacterController.MARCH_STATE_ARRIVED))
				{
					allCharactersArriving = false;
				}
			}

			if (allCharactersArriving)
			{
				this.characterArriving = true;
			}
		}
		if (!this.arrivalTimePast && (this.march.DestinationDateTime - currentServerTime).TotalSeconds < arrivingAnimationDuration)
		{
			foreach (KeyValuePair<RealmCharacterController, CharacterPositionInfo> valuePair in this.positionInfo)
			{
				if (valuePair.Key.FsmActiveStateEquals(RealmCharacterController.MARCH_STATE_ARRIVED))
				{
					// The offset added is the opposite of the march's move this frame, which keeps
					// arrived figures in place while the march moves.
					valuePair.Key.transform.localPosition += curPosition - this.transform.localPosition;
				}
			}
		}

		// Some march specific onArrival event handling.
		if (currentServerTime >= this.march.DestinationDateTime && currentServerTime >= this.march.ArrivalDateTime && !this.arrivalTimePast)
		{
			if (this.march.returning)
			{
				foreach (RealmCharacterController character in this.positionInfo.Keys)
				{
					// A return ends by hiding the figures.
					character.gameObject.SetActive(false);
				}
			}
			else if (this.march.marchType == MarchType.USER_OFFENSIVE_STATIC)
			{
				RealmKey combatKey = RealmObject.GetObjectKey(ObjectType.ACTIVITY_COMBAT, this.march.targetActivityId.Value);
				CombatActivityController combatController = SingletonBehaviour<RealmController>.Instance.GetActivityController(combatKey) as CombatActivityController;
				if (combatController != null)
				{
					combatController.OnOffensiveMarchArrived(this);
				}
			}
			else if (this.march.marchType == MarchType.USER_GATHERING)
			{
				// Find the combat activity associated with this march.
				CombatActivityController combatActivityController = null;
				// The combat for a gathering march is the ongoing one at the destination whose
				// owner matches and which starts at the march's arrival time. The last match wins.
				List<Activity> combatActivities = RealmStore.Instance.GetOngoingCombatActivities(false, this.march.DestinationSiteKey);
				foreach (Activity combatActivity in combatActivities)
				{
					if (combatActivity.ownerUserId.HasValue && combatActivity.ownerUserId == this.march.ownerUserId
						&& combatActivity.startTime.HasValue && combatActivity.startTime.Value == this.march.arrivalTime)
					{
						combatActivityController = SingletonBehaviour<RealmController>.Instance.GetActivityController(RealmObject.GetObjectKey(
							ObjectType.ACTIVITY_COMBAT, combatActivity.objectId)) as CombatActivityController;
					}
				}

				if (combatActivityController != null)
				{
					combatActivityController.OnOffensiveMarchArrived(this);
				}
			}

			this.arrivalTimePast = true;
		}

		this.UpdateLabelVisibility();

		// This completes the removal delayed by Setup(arrived) or by OnMarchUpdate receiving null.
		if (this.arrivalTimePast && this.destroyOnArrival)
		{
			this.Destroy();
		}
	}

	public override bool Destroy()
	{
		// The march must still be set here. Its key is used to unsubscribe and unregister before
		// pooling.
		RealmKey marchKey = this.march.key;
		Singleton<RealmStore>.Instance.marches.RemoveObservationOnKey(marchKey, this.OnMarchUpdate);
		SingletonBehaviour<RealmController>.Instance.RemoveMarchController(marchKey);

		bool destroyed = base.Destroy();
		// State is reset only when the base class reports that the object was actually destroyed.
		if (destroyed)
		{
			SingletonBehaviour<CoroutineRunner>.Instance.StopCoroutine(new CoroutineFunction(this.ReturnMarchCharacters), this);

			this.ClearCharacters();

			// This cancels any pending Invoke of Destroy on this component.
			this.CancelInvoke("Destroy");
			this.characterArriving = false;
			this.destroyOnArrival = false;
			this.sourceTimePast = false;
			this.arrivalTimePast = false;
			this.characterAngles = null;
			this.dragonAngles = null;
			this.march = null;
		}

		return destroyed;
	}

	public bool OnClick()
	{
		if (this.march != null)
		{
			// The menu opens only after the camera has finished centering on the march. True tells
			// the caller the click was handled.
			SingletonBehaviour<NavigationController>.Instance.NavigateToRealm(null, () =>
			{
				SingletonBehaviour<NavigationController>.Instance.realmCameraController.CenterAt(this.march, RealmHelper.OBJECT_ONSCREEN_OFFSET,
					true, null, () =>
				{
					KrakenScreenController.Instance.ShowRealmMenu(this.march, false);
				});
			});
			return true;
		}

		return false;
	}
}
