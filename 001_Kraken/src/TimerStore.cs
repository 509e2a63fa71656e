/*
 * Keeps the server's timer help requests in two observable maps keyed by request id. Requests
 * whose userId matches the current game user go in one map, and all others go in the second.
 * Updates pushed under "timer_help_requests" are merged in place, and a null value means the entry
 * is removed. HelpableGroupHelpRequests filters the second map with CanBeHelpedBy for the current
 * user.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using JALMELIO.Observation;

/// <summary>
/// Stores Timer data, gives some helpful computed values for timers
/// </summary>
public class TimerStore : KrakenBaseStore<TimerStore>
{
    public readonly ObservableDictionary<string, TimerHelpRequest> userHelpRequests = new ObservableDictionary<string, TimerHelpRequest>();
    public readonly ObservableDictionary<string, TimerHelpRequest> groupHelpRequests = new ObservableDictionary<string, TimerHelpRequest>();

    public TimerStore()
    {
        // Both maps join storeTrx, so store-wide transactions cover them together.
        storeTrx.Add(userHelpRequests);
        storeTrx.Add(groupHelpRequests);

        KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<string, TimerHelpRequest>>("timer_help_requests", this, OnTimerHelpRequestsUpdate);
    }

    /// <summary>
    /// One-shot flag: when set, the next non-null update empties groupHelpRequests before merging
    /// and then resets the flag, so that update replaces the group set instead of patching it.
    /// </summary>
    public bool ClearGroupHelpRequestsOnUpdate { get; set; }

    private void OnTimerHelpRequestsUpdate(Dictionary<string, TimerHelpRequest> requests)
    {
        if (requests == null)
        {
            return;
        }

        if (ClearGroupHelpRequestsOnUpdate)
        {
            ClearGroupHelpRequestsOnUpdate = false;
            groupHelpRequests.Clear();
        }

        // With no game user the id falls back to -1, so a non-null request goes to
        // groupHelpRequests unless its userId is also -1.
        int gameUserId = UserStore.Instance.gameUser == null ? -1 : UserStore.Instance.gameUser.userId;
        foreach (KeyValuePair<string, TimerHelpRequest> pair in requests)
        {
            TimerHelpRequest timerHelpRequest = pair.Value;
            // A null entry is a deletion, and it is removed from both maps because the payload
            // does not say which map held it.
            if (timerHelpRequest == null)
            {
                userHelpRequests.Remove(pair.Key);
                groupHelpRequests.Remove(pair.Key);
            }
            else if (timerHelpRequest.userId == gameUserId)
            {
                userHelpRequests[pair.Key] = timerHelpRequest;
            }
            else
            {
                groupHelpRequests[pair.Key] = timerHelpRequest;
            }
        }
    }

    //
    // Helpful computed data goes here!
    //
    public List<TimerHelpRequest> HelpableGroupHelpRequests
    {
        get
        {
            int gameUserId = UserStore.Instance.gameUser == null ? -1 : UserStore.Instance.gameUser.userId;
            List<TimerHelpRequest> requests = new List<TimerHelpRequest>();
            foreach (TimerHelpRequest timerHelpRequest in groupHelpRequests.Values)
            {
                if (timerHelpRequest == null || !timerHelpRequest.CanBeHelpedBy(gameUserId))
                {
                    continue;
                }

                requests.Add(timerHelpRequest);
            }

            return requests;
        }
    }
}
