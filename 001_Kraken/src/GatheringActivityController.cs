/*
 * Drives the visuals of a resource gathering site: a pooled looting particle effect, an owner
 * indicator sprite and copies of the gathering march's troops and dragons standing at fixed slots
 * around the site. UpdateModel runs on each activity change and spawns characters once the
 * gathering march has arrived, unless the same owner is fighting at this site. When the activity
 * disappears, OnActivityUpdate and OnActivityDeleted choose between destroying at once, waiting
 * for the gathering result to complete, or waiting until the returning march reaches home.
 * Characters can be passed to a combat controller with HandoffCharacters and received back with
 * TakeOverCharacter, and both lists are capped at CHARACTER_COUNT entries.
 */
using JALMELIO;
using JALMELIO.Extension;
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(AudioEmitter))]
public class GatheringActivityController : ActivityController
{
    public readonly List<RealmDragonController> defensiveDragons = new List<RealmDragonController>();
    public readonly List<RealmTroopController> defensiveTroops = new List<RealmTroopController>();
    /// <summary>
    /// Slot angles shared by troops and dragons, indexed by their position in defensiveTroops or
    /// defensiveDragons.
    /// </summary>
    public readonly float[] SpawnAngles = RealmHelper.CalculateCharacterAngles(RealmHelper.CHARACTER_COUNT);

    /// <summary>
    /// Key of the gathering result to observe; -1 when no gathering is bound, which is also what
    /// Destroy resets it to.
    /// </summary>
    private int gatheringInstanceId = -1;
    private bool deleting = false;
    public Sprite[] siteOwnerIndicators;
    public SpriteRenderer siteOwnerIndicator;

    private ParticleSystem lootingEffect;

    private AssetStore assetStore
    {
        get
        {
            return AssetStore.Instance;
        }
    }

    /// <summary>
    /// True only while DestroyWithDelay has a Destroy call pending.
    /// </summary>
    public override bool IsDestroying
    {
        get
        {
            return destroyInvokeScheduled;
        }
    }

    private bool charactersSpawned;
    private bool destroyInvokeScheduled;

    public override void UpdateModel(Activity activity)
    {
        // Keeps the previous model before base.UpdateModel replaces this.activity, so a change of
        // gathering object can be detected.
        Activity oldActivity = this.activity;
        base.UpdateModel(activity);

        gatheringInstanceId = activity.objectId;

        // A different gathering object now uses this controller, so observing the old result and
        // keeping its effect would act on the wrong gathering.
        if (oldActivity != null && oldActivity.objectId != gatheringInstanceId)
        {
            Singleton<CombatStore>.Instance.gatheringResults.RemoveObservationOnKey(oldActivity.objectId, OnGatheringUpdate);
            oldActivity = null;

            DisableLootingEffect();
        }

        var currentTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
        if (activity.IsOngoing && !activity.IsActivityObjectEnded)
        {
            // Set when any ongoing combat at this site belongs to the same user as the gathering,
            // in which case no gatherers are spawned here.
            var armyMultipleAttack = false;
            var combatActivities = Singleton<RealmStore>.Instance.GetOngoingCombatActivities(false, activity.siteKey);

            foreach (var combatActivity in combatActivities)
            {
                if (combatActivity.ownerUserId.HasValue && combatActivity.ownerUserId == activity.ownerUserId)
                {
                    armyMultipleAttack = true;
                }
            }

            // start the resource gathering looting effect
            var siteDetails = Singleton<RealmStore>.Instance.sites.GetValueOrDefault(activity.siteKey);
            // The null check on lootingEffect stops repeated updates from taking a second effect
            // from the pool.
            if (siteDetails != null && siteDetails.level.HasValue && lootingEffect == null)
            {
                var node = Singleton<TechTreeStore>.Instance.techTree.resourceNodes.GetValueOrDefault(siteDetails.level.Value);
                if (node != null)
                {
                    var pool = SingletonBehaviour<RealmController>.Instance.GetObjectPoolForReward(node.RewardType, node.rewardId);
                    if (pool != null)
                    {
                        lootingEffect = pool.GetObject<ParticleSystem>();
                        // Passing false keeps the effect's local transform, placing it relative to
                        // the site; Clear drops particles left over from its last use.
                        lootingEffect.transform.SetParent(transform, false);
                        lootingEffect.Clear();
                        lootingEffect.Play();
                    }
                }
            }


            // siteOwnerIndicators needs at least three sprites: index 1 for clan, 2 for enemy and
            // 0 for every other owner type.
            switch (RealmHelper.GetOwnerColorType(activity.ownerUserId, activity.ownerGroupId))
            {
                case RealmHelper.OwnerColorType.CLAN:
                    siteOwnerIndicator.sprite = siteOwnerIndicators[1];
                    break;
                case RealmHelper.OwnerColorType.ENEMY:
                    siteOwnerIndicator.sprite = siteOwnerIndicators[2];
                    break;
                default:
                    siteOwnerIndicator.sprite = siteOwnerIndicators[0];
                    break;
            }
            siteOwnerIndicator.sortingOrder = RealmHelper.GetObjectBaseSortingOrder();

            // Only spawn characters if the owner has no combat going on here, if successfully spawned, toggle a boolean
            if (!armyMultipleAttack && !charactersSpawned)
            {
                var spawnCharacters = InitializeCharacters();
                if (spawnCharacters)
                {
                    charactersSpawned = true;
                }
            }

        }
        else
        {
            // The gathering is not running, so the effect and indicator go; spawned characters
            // stay until Destroy.
            DisableLootingEffect();
            siteOwnerIndicator.sprite = null;
        }
    }

    public override void OnActivityUpdate(Activity oldValue, Activity newValue)
    {
        // While the realm store is paused every update is ignored, including removals.
        if (Singleton<RealmStore>.Instance.Paused)
        {
            return;
        }

        if (newValue == null)
        {
            // A null new value means the activity was removed: observation stops, and the last
            // known model, or the current one, decides how to tear down.
            var activityKey = activity.key;
            var realmStore = Singleton<RealmStore>.Instance;
            realmStore.activities.RemoveObservationOnKey(activityKey, OnActivityUpdate);

            var lastActivity = realmStore.lastActivities.GetValueOrDefault(activityKey) ?? activity;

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
    /// The owner's gathering waits for its result: an already completed result ends it now through
    /// OnGatheringUpdate, an instant activity is destroyed at once, and otherwise the result key is
    /// observed. For other players' sites the march's return decides the timing.
    /// </summary>
    void OnActivityDeleted(Activity oldActivity)
    {
        deleting = true;

        var result = Singleton<CombatStore>.Instance.gatheringResults.GetValueOrDefault(gatheringInstanceId);
        if (oldActivity.OwnedByMe)
        {
            if (result != null && result.completed)
            {
                OnGatheringUpdate(result, result);
            }
            else if (oldActivity.IsInstant)
            {
                Destroy();
            }
            else
            {
                Singleton<CombatStore>.Instance.gatheringResults.ObserveKey(gatheringInstanceId, OnGatheringUpdate);
            }
        }
        else
        {
            DestroyWithDelay();
        }
    }

    public override bool Destroy()
    {
        // Cancels any pending delayed call so Destroy does not run twice, then puts every field
        // back to its starting value.
        CancelInvoke("Destroy");
        destroyInvokeScheduled = false;
        charactersSpawned = false;
        DisableLootingEffect();
        siteOwnerIndicator.sprite = null;
        Singleton<CombatStore>.Instance.gatheringResults.RemoveObservationOnKey(gatheringInstanceId, OnGatheringUpdate);
        gatheringInstanceId = -1;

        // Only characters still in the lists are destroyed; ones passed on through
        // HandoffCharacters were already removed.
        foreach (var troop in defensiveTroops)
        {
            troop.Destroy();
        }
        defensiveTroops.Clear();
        foreach (var dragon in defensiveDragons)
        {
            dragon.Destroy();
        }
        defensiveDragons.Clear();

        deleting = false;
        return base.Destroy();
    }

    public void DestroyWithDelay()
    {
        var destroySeconds = 0f;

        // Waits until a returning march reaches its source; for example sourceTime 1000 with
        // current timestamp 994 schedules Destroy after 6 seconds.
        var march = Singleton<RealmStore>.Instance.marches.GetValueOrDefault(activity.initiatorMarchKey);
        if (march != null && march.returning)
        {
            destroySeconds = (float)(march.sourceTime - Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp);
        }

        // A march that is missing, not returning or already home gives zero or less, so the site
        // is removed at once.
        if (destroySeconds > 0.0f)
        {
            destroyInvokeScheduled = true;
            Invoke("Destroy", destroySeconds);
        }
        else
        {
            Destroy();
        }
    }

    private void DisableLootingEffect()
    {
        if (lootingEffect != null)
        {
            lootingEffect.Clear();
            // Hands the effect back to its pool rather than destroying it, and clears the field so
            // UpdateModel can take a new one.
            lootingEffect.GetComponent<PoolableObject>().Destroy();
            lootingEffect = null;
        }
    }

    void OnGatheringUpdate(ResourceGathering oldValue, ResourceGathering newValue)
    {
        // Only a completed result ends the gathering; partial updates are ignored.
        if (newValue == null || !newValue.completed)
        {
            return;
        }

        // Stops observing before destroying, so a later update cannot start a second delayed
        // destroy.
        Singleton<CombatStore>.Instance.gatheringResults.RemoveObservationOnKey(gatheringInstanceId, OnGatheringUpdate);
        DestroyWithDelay();
    }

    bool InitializeCharacters()
    {
        MarchController marchController = null;
        // Looks for a gathering march that has arrived and targets this exact gathering instance;
        // if several match, the last one found is used.
        foreach (March march in Singleton<RealmStore>.Instance.GetMarchesWithTargetActivity(activity.key))
        {
            if (march.marchType == MarchType.USER_GATHERING &&
                march.ArrivalDateTime <= Singleton<TimeSyncStore>.Instance.CurrentClientTime &&
                march.targetActivityId == gatheringInstanceId)
            {
                marchController = SingletonBehaviour<RealmController>.Instance.GetMarchController(march.key);
            }
        }

        // Returning false leaves charactersSpawned unset, so UpdateModel retries on its next call.
        if (marchController == null)
        {
            return false;
        }

        foreach (var character in marchController.characters)
        {
            // Stops once the troop slots are full; characters past the cap are not copied.
            if (defensiveTroops.Count >= RealmHelper.CHARACTER_COUNT)
            {
                break;
            }
            var troopCharacter = character as RealmTroopController;
            if (troopCharacter == null)
            {
                continue;
            }

            // Creates a copy at the march character's current local position, which Spawn then
            // moves to its slot around the site.
            var spawnedCharacter = RealmHelper.CreateCharacter(gameObject, characterContainer, troopCharacter.troop, null, CombatSide.NONE, (Vector2)troopCharacter.transform.localPosition) as RealmTroopController;
            spawnedCharacter.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.ACTIVITY);
            defensiveTroops.Add(spawnedCharacter);
        }
        foreach (var dragon in marchController.dragons)
        {
            if (defensiveDragons.Count >= RealmHelper.CHARACTER_COUNT)
            {
                break;
            }
            var spawnedDragon = RealmHelper.CreateCharacter(gameObject, characterContainer, null, dragon.hero, CombatSide.NONE, (Vector2)dragon.transform.localPosition) as RealmDragonController;
            spawnedDragon.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.ACTIVITY);
            defensiveDragons.Add(spawnedDragon);
        }
        // Hides the march's own characters so only the copies at the site are shown.
        marchController.SetCharactersActive(false);

        for (int i = 0; i < defensiveTroops.Count; i++)
        {
            var pos = GetTroopPosition(i);
            var troop = defensiveTroops[i];
            troop.Spawn(pos);
        }

        for (int i = 0; i < defensiveDragons.Count; i++)
        {
            var pos = GetDragonGatheringPosition(i);
            var dragon = defensiveDragons[i];
            dragon.Spawn(pos);
        }

        return true;
    }

    public Vector2 GetTroopPosition(int index)
    {
        // Troop slots lie at the slot angle between the upper-center and lower-center tile points,
        // scaled by the troop multiplier; dragon slots use the top tile point and their own
        // multiplier.
        return RealmHelper.CalculateCharacterPosition(RealmLayoutTileController.TILE_UPPER_CENTER, RealmLayoutTileController.TILE_LOWER_CENTER, SpawnAngles[index], RealmHelper.GATHERING_TROOP_DISTANCE_MULTIPLIER);
    }

    public Vector2 GetDragonGatheringPosition(int index)
    {
        return RealmHelper.CalculateCharacterPosition(RealmLayoutTileController.TILE_UPPER_CENTER, RealmLayoutTileController.TILE_TOP, SpawnAngles[index], RealmHelper.GATHERING_DRAGON_DISTANCE_MULTIPLIER);
    }


    /// <summary>
    /// Moves every character to the combat object and empties both lists, so a later Destroy here
    /// does not destroy characters combat now owns.
    /// </summary>
    public List<RealmCharacterController> HandoffCharacters(CombatActivityController combatActivity)
    {
        List<RealmCharacterController> characters = new List<RealmCharacterController>();
        foreach (var troop in defensiveTroops)
        {
            troop.HandoffTo(combatActivity.gameObject);
            characters.Add(troop);
        }
        defensiveTroops.Clear();
        foreach (var dragon in defensiveDragons)
        {
            dragon.HandoffTo(combatActivity.gameObject);
            characters.Add(dragon);
        }
        defensiveDragons.Clear();

        return characters;
    }

    /// <summary>
    /// Takes back a troop or dragon only if its list has room; any other character type, or a full
    /// list, returns false and leaves the character where it is.
    /// </summary>
    public bool TakeOverCharacter(RealmCharacterController character)
    {
        bool success = false;

        if (character as RealmTroopController != null)
        {
            var troop = character as RealmTroopController;
            if (defensiveTroops.Count < RealmHelper.CHARACTER_COUNT)
            {
                troop.HandoffTo(gameObject);
                defensiveTroops.Add(troop);
                success = true;
            }
        }
        else if (character as RealmDragonController != null)
        {
            var dragon = character as RealmDragonController;
            if (defensiveDragons.Count < RealmHelper.CHARACTER_COUNT)
            {
                dragon.HandoffTo(gameObject);
                defensiveDragons.Add(dragon);
                success = true;
            }
        }

        return success;
    }

    public void SetCharactersSpawned(bool spawned)
    {
        charactersSpawned = spawned;
    }

    public void OnGatheringMarchLeft(MarchController marchController)
    {
        // Removes the site when the leaving march has no model or belongs to the site's owner,
        // skipping any pending delayed destroy.
        if (marchController.march == null || marchController.march.ownerUserId == activity.ownerUserId)
        {
            CancelInvoke("Destroy");
            Destroy();
        }
    }
}
