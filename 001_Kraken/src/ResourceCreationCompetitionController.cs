/*
 * While enabled, watches competition data and schedules one delayed force-sync of created
 * resources. The sync is set just before the nearest upcoming progression start or end among
 * resource-creation competitions. It fires a random buffer of up to maxRandomBufferTime seconds
 * early. Disabling stops watching, cancels any pending sync and clears the schedule.
 */
using JALMELIO.Extension;
using UnityEngine;

public class ResourceCreationCompetitionController : MonoBehaviour
{
    double lastScheduledProgressionTime = 0;
    public int maxRandomBufferTime = 10;

    void OnEnable()
    {
        Singleton<CompetitionStore>.Instance.competitionInstances.Observe(OnCompetitionsUpdate);
    }
    
    void OnDisable()
    {
        Singleton<CompetitionStore>.Instance.competitionInstances.RemoveObservation(OnCompetitionsUpdate);
        CancelInvoke();
        lastScheduledProgressionTime = 0;
    }

    public void OnCompetitionsUpdate()
    {
        double currentTime = BaseUtility.DatetimeToTimestamp(Singleton<TimeSyncStore>.Instance.CurrentServerTime);
        // Events within the next buffer window are skipped, so subtracting the buffer can never
        // give a negative delay. For example, with a buffer of 10, an event at now+5 is ignored.
        double cutoffTime = currentTime + maxRandomBufferTime;
        double nextRelevantProgression = 2147483647; // year 2038
        // An instance id of 0 means nothing was found.
        int relevantCompetitionId = 0;

        foreach (CompetitionInstance competitionInstance in Singleton<CompetitionStore>.Instance.competitionInstances.Values)
        {
            if (competitionInstance.competition.isResourceCreationCompetition)
            {
                // A competition's end date is looked at only when its start date was not taken.
                if (competitionInstance.progressionStartDate > cutoffTime && competitionInstance.progressionStartDate < nextRelevantProgression)
                {
                    nextRelevantProgression = competitionInstance.progressionStartDate;
                    relevantCompetitionId = competitionInstance.instanceId;
                }
                else if (competitionInstance.progressionEndDate.HasValue && competitionInstance.progressionEndDate.Value > cutoffTime)
                {
                    if (competitionInstance.progressionEndDate.Value < nextRelevantProgression)
                    {
                        nextRelevantProgression = competitionInstance.progressionEndDate.Value;
                        relevantCompetitionId = competitionInstance.instanceId;
                    }
                }
            }
        }
        
        if (relevantCompetitionId != 0)
        {
            // A new call is scheduled only when none is pending or the new event is earlier. Later
            // events wait until the pending call fires and resets the stored time.
            if ((lastScheduledProgressionTime == 0) || (nextRelevantProgression < lastScheduledProgressionTime))
            {
                CancelInvoke("OnForceSyncCreatedResources");

                // The seed comes from the user id and competition id, so the buffer depends on
                // that pair rather than on the shared random state.
                UnityEngine.Random.seed = (UserStore.Instance.gameUser.userId.ToString() + relevantCompetitionId.ToString()).GetHashCode();
                float randomBuffer = UnityEngine.Random.value * maxRandomBufferTime;
                // For example, an event 30 seconds away with a buffer of 4 is invoked after 26
                // seconds.
                double scheduledProgressionTime = nextRelevantProgression - currentTime - randomBuffer;

                Invoke("OnForceSyncCreatedResources", (float)scheduledProgressionTime);

                lastScheduledProgressionTime = nextRelevantProgression;

                // The seed is reset after drawing so other code does not keep this fixed sequence.
                UnityEngine.Random.seed = System.Environment.TickCount;
            }
        }
    }

    void OnForceSyncCreatedResources()
    {
        // Clearing this lets the next competition update schedule again.
        lastScheduledProgressionTime = 0;
        SingletonBehaviour<ResourceUpdateController>.Instance.SyncCreatedResources(null, null, false);
    }
}
