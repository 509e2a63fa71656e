/*
 * Draws one pooled march line for each march in the realm store whose path lies in the render
 * range and that has not yet arrived, and removes those lines later. UpdateMarchLines is called
 * with a range: it queues out-of-range lines for culling and, when spawn is true, rebuilds the set
 * of sites the player is marching to and then spawns or re-renders lines. Each Update queues lines
 * whose march is gone or has arrived, then drains both queues. Culled lines are destroyed outright
 * and expired lines are hidden. marchLineControllers, keyed by march key, is the shared state, and
 * removals wait in the two sets so that dictionary is never changed while it is being enumerated.
 */
using UnityEngine;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Observation;

/**
 * Controls realm indicators such as march lines for sites
 */
public class RealmIndicatorsController : MonoBehaviour
{
    public ObjectPool MarchLineControllerPool;

    /// <summary>
    /// Compared with each march's destination when deciding whether a line is highlighted.
    /// </summary>
    private RealmKey selectedSiteKey;
    /// <summary>
    /// Destination site keys of marches owned by the current user, cleared and refilled just before
    /// each spawn pass.
    /// </summary>
    private HashSet<RealmKey> playerMarchTargets = new HashSet<RealmKey>();

    // Dictionary matching realm key for specific march line and their displays
    private readonly Dictionary<RealmKey, MarchLineController> marchLineControllers
        = new Dictionary<RealmKey, MarchLineController>();
    
    /// <summary>
    /// Keys queued by CullMarchLines, removed at the next Update without animation through Destroy.
    /// </summary>
    private readonly HashSet<RealmKey> marchLinesToCull = new HashSet<RealmKey>();
    /// <summary>
    /// Keys queued by ExpireMarchlines, removed through Hide in the same Update that queued them.
    /// </summary>
    private readonly HashSet<RealmKey> marchLinesToExpire = new HashSet<RealmKey>();
    
    // Unity Lifecycle

	private void Update()
    {
        // Expiry is queued first so that RemoveMarchlines drains both this frame's expirations and
        // any culls queued since the last frame.
        ExpireMarchlines();
        RemoveMarchlines();
    }

    private void UpdatePlayerMarchTargets()
    {
        playerMarchTargets.Clear();
        ObservableDictionary<RealmKey, March> marches = Singleton<RealmStore>.Instance.marches;
        int userId = UserStore.Instance.gameUser.userId;
        using (var enumerator = marches.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                var march = enumerator.Current.Value;
                // ownerUserId is nullable and GetValueOrDefault turns null into 0, so the null
                // check stops an ownerless march from matching a userId of 0.
                if (march.ownerUserId.GetValueOrDefault() == userId && march.ownerUserId != null)
                {
                    playerMarchTargets.Add(march.DestinationSiteKey);
                }
            }
        }
    }
    
    // Public 
    public void UpdateMarchLines(RealmRange renderRange, Transform container, bool spawn)
    {
        // Culling runs on every call, but new lines are only spawned when spawn is set; the
        // player's targets must be rebuilt before SpawnMarchlines reads them.
        CullMarchLines(renderRange);
        if (spawn)
        {
            UpdatePlayerMarchTargets();
            SpawnMarchlines(renderRange, container);
        }
    }
    
    // Private
    private void CullMarchLines(RealmRange renderRange)
    {
        ObservableDictionary<RealmKey, March> marches = Singleton<RealmStore>.Instance.marches;
        int userId = UserStore.Instance.gameUser.userId;
        
        // Remove all marchlines that aren't in render range
        // Don't do this for marches owned by player as their lines should be visible at all times
        using (var enumerator = marchLineControllers.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                var march = enumerator.Current;
                March oldMarch = null;
                // A key missing from the store is skipped here and picked up by ExpireMarchlines
                // instead. Lines of the player's own marches are never culled for range.
                if (marches.TryGetValue(march.Key, out oldMarch)
                    && !oldMarch.PathInRange(renderRange)
                    && (oldMarch.ownerUserId.GetValueOrDefault() != userId || oldMarch.ownerUserId == null))
                {
                    marchLinesToCull.Add(march.Key);
                }
            }
        }
    }

    private void ExpireMarchlines()
    {
        int now = (int)Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp;
        ObservableDictionary<RealmKey, March> marches = Singleton<RealmStore>.Instance.marches;
        using (var enumerator = marchLineControllers.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                var march = enumerator.Current;
                var marchLineController = march.Value;
                March oldMarch = null;
                marches.TryGetValue(march.Key, out oldMarch);
                // Arrival is compared with the server timestamp truncated to int; a march that is
                // missing or has reached arrivalTime is queued for animated removal.
                if (oldMarch == null || now >= oldMarch.arrivalTime)
                {
                    marchLinesToExpire.Add(march.Key);
                }
            }
        }
    }

    private void SpawnMarchlines(RealmRange renderRange, Transform container)
    {
        int userId = UserStore.Instance.gameUser.userId;
        int groupId = Singleton<GroupStore>.Instance.groupId != null ? Singleton<GroupStore>.Instance.groupId.Value : 0;
        int now = (int) Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp;
        ObservableDictionary<RealmKey, March> marches = Singleton<RealmStore>.Instance.marches;
        using (var enumerator = marches.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                var march = enumerator.Current;
                var scoutingMarch = march.Value;
                MarchLineController marchLineController = null;

                // Same march already exists, don't regenerate
                bool exists = marchLineControllers.TryGetValue(scoutingMarch.key, out marchLineController)
                    && marchLineController.destinationPosition == scoutingMarch.DestinationPosition
                    && marchLineController.speedBoost == scoutingMarch.isSpeededUp;
                
                // Don't generate an march line for expiring marches
                if (!exists
                    && scoutingMarch.PathInRange(renderRange)
                    && now < scoutingMarch.arrivalTime)
                {
                    // && binds tighter than ||, so a line is highlighted when the user owns the
                    // march, the user's group owns it, the destination is one of the player's
                    // targets or the selected site, or the destination is the user's city. A user
                    // with no group is compared as groupId 0.
                    bool highlightLine = scoutingMarch.ownerUserId.GetValueOrDefault() == userId
                                         && scoutingMarch.ownerUserId != null 
                                         || scoutingMarch.ownerGroupId != null
                                         && scoutingMarch.ownerGroupId.GetValueOrDefault() == groupId
                                         || scoutingMarch.DestinationSiteKey != null
                                         && (playerMarchTargets.Contains(scoutingMarch.DestinationSiteKey)
                                             || scoutingMarch.DestinationSiteKey == selectedSiteKey
                                            )
                                         || scoutingMarch.destinationSiteObjectType.GetValueOrDefault() == (int)SiteType.USER_CITY
                                         && scoutingMarch.destinationSiteObjectId == userId;

                    // Fade out marches to user's city if:
                    //  The march comes from another user's city (note that marches to/from a user's city have the siteObjectId == userId by convention)
                    //  AND the user does not own the march
                    //  AND the user is not in the owning guild
                    
                    bool fadeLine = 
                        scoutingMarch.destinationSiteObjectType.GetValueOrDefault() == (int)SiteType.USER_CITY
                        && scoutingMarch.destinationSiteObjectId == userId 
                        
                        && scoutingMarch.sourceSiteObjectType.GetValueOrDefault() == (int)SiteType.USER_CITY
                        && scoutingMarch.sourceSiteObjectId != userId
                        
                        && scoutingMarch.ownerUserId != userId
                        && (scoutingMarch.ownerGroupId == null || scoutingMarch.ownerGroupId.GetValueOrDefault() != groupId); 
                    
                    // Still null only when no entry existed for this key, so each key gets at most
                    // one pooled controller.
                    if (marchLineController == null)
                    {
                        marchLineController = MarchLineControllerPool.GetObject<MarchLineController>();
                        marchLineControllers.Add(march.Key, marchLineController);
                    }

                    marchLineController.destinationPosition = scoutingMarch.DestinationPosition;
                    marchLineController.speedBoost = scoutingMarch.isSpeededUp;
                    // The third argument is the negation, so highlighted lines pass false.
                    marchLineController.RenderMarch(scoutingMarch, container, !highlightLine, fadeLine);
                }
            }
        }
    }

    private void RemoveMarchlines()
    {
        RemoveMarchlines(marchLinesToCull, false);
        RemoveMarchlines(marchLinesToExpire, true);
    }

    /// <summary>
    /// Keys with no controller are ignored. A found controller is hidden or destroyed and its entry
    /// removed either way, and the set is emptied afterwards so no key is processed twice.
    /// </summary>
    private void RemoveMarchlines(HashSet<RealmKey> marchLinesToRemove, bool animated)
    {
        using (var enumerator = marchLinesToRemove.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                var scoutingMarch = enumerator.Current;
                MarchLineController marchLineController = null;
                
                if (marchLineControllers.TryGetValue(scoutingMarch, out marchLineController))
                {
                    if (animated)
                    {
                        marchLineController.Hide();
                    }
                    else
                    {
                        marchLineController.Destroy();
                    }
                    marchLineControllers.Remove(scoutingMarch);
                }
            }
        }
        
        marchLinesToRemove.Clear();
    }
}
