/*
 * Keeps competition instances and the user's progress in each, both keyed by instance id. Beside
 * the observable dictionaries it keeps an index of instances grouped by the group number in their
 * competition properties. Instance updates keep that index and its reverse map in step with the
 * dictionary, and deleting an instance also drops its progress. Each handler, and
 * OnGameStateUpdate, commits a transaction only when its own BeginTransaction call returned true.
 * OnGameStateUpdate opens both transactions before calling the handlers, so its changes can be
 * committed together.
 */
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;


public class CompetitionStore : KrakenBaseStore<CompetitionStore>
{
    public readonly ObservableDictionary<int, CompetitionInstance> competitionInstances;
    public readonly ObservableDictionary<int, UserCompetition> competitionProgresses;

    /// <summary>
    /// Maps a competition group number to the set of stored instance objects that belong to it.
    /// </summary>
    public readonly Dictionary<int, HashSet<CompetitionInstance>> competitionGroupInstances;
    /// <summary>
    /// Reverse index from instance key to group number, used to find which set holds an instance's
    /// old copy.
    /// </summary>
    public readonly Dictionary<int, int> competitionInstanceIdToGroup;

    /// <summary>
    /// Only raised, never lowered. For example, stored 100 with an incoming 120 gives 120, and a
    /// later 110 leaves it at 120.
    /// </summary>
    public int lastInstanceUpdatedDate { get; private set; }


    private PreferenceStore _prefStore;
    private PreferenceStore prefStore
    {
        get
        {
            if (_prefStore == null) _prefStore = PreferenceStore.Instance;
            return _prefStore;
        }
    }


    public CompetitionStore() : base()
    {
        storeTrx.Add(competitionInstances = new ObservableDictionary<int, CompetitionInstance>());
        storeTrx.Add(competitionProgresses = new ObservableDictionary<int, UserCompetition>());

        competitionGroupInstances = new Dictionary<int, HashSet<CompetitionInstance>>();
        competitionInstanceIdToGroup = new Dictionary<int, int>();

        KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, CompetitionInstance>>("competition_instances", this, OnCompetitionInstancesUpdate);
        KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, UserCompetition>>("competition_progresses", this, OnCompetitionProgressesUpdate);
    }


    public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast)
    {
        KrakenScreenController.Instance.ShowDialog<TaskListDialogController>();
    }


    /// <summary>
    /// A null value deletes the instance. The progress dictionary's transaction is opened here too,
    /// because a deletion also removes the matching progress.
    /// </summary>
    public void OnCompetitionInstancesUpdate(Dictionary<int, CompetitionInstance> newCompetitionInstances)
    {
        if (newCompetitionInstances == null) return;

        var openedCompetitions = competitionInstances.BeginTransaction();
        var openedProgresses = competitionProgresses.BeginTransaction();

        foreach (KeyValuePair<int, CompetitionInstance> kv in newCompetitionInstances)
        {
            if (kv.Value == null)
            {
                // The instance must be taken out of its group set before the key mappings are
                // dropped, since afterwards its group can no longer be found.
                var competitionInstance = competitionInstances.GetValueOrNull(kv.Key);
                int groupInstance;
                if (competitionInstance != null &&
                    competitionInstanceIdToGroup.TryGetValue(competitionInstance.instanceId, out groupInstance))
                {
                    competitionGroupInstances[groupInstance].Remove(competitionInstance);
                }   

                competitionInstances.Remove(kv.Key);

                competitionProgresses.Remove(kv.Key);

                competitionInstanceIdToGroup.Remove(kv.Key);
            }
            else
            {
                var currentValue = kv.Value;
                // The previous copy is removed from the group it was filed under, which may differ
                // from the new one.
                var previousValue = competitionInstances.GetValueOrNull(kv.Key);
                int previousGroup;
                if (previousValue != null &&
                    competitionInstanceIdToGroup.TryGetValue(kv.Key, out previousGroup))
                {
                    competitionGroupInstances[previousGroup].Remove(previousValue);
                }
                competitionInstances[kv.Key] = currentValue;
                // An instance that updates and changes group is removed from the earlier set
                // and added to the new set.
                int groupInstance = currentValue.competition.properties.group;
                competitionInstanceIdToGroup[kv.Key] = groupInstance;

                if (!competitionGroupInstances.ContainsKey(groupInstance))
                {
                    competitionGroupInstances[groupInstance] = new HashSet<CompetitionInstance>();
                }
                // The HashSet compares by reference, so the earlier copy of an instance with the
                // same key is removed above before the updated copy is stored.
                competitionGroupInstances[groupInstance].Add(currentValue);

                if (currentValue.lastUpdatedDate > lastInstanceUpdatedDate)
                {
                    lastInstanceUpdatedDate = currentValue.lastUpdatedDate;
                }
            }
        }

        if (openedCompetitions)
        {
            competitionInstances.CommitTransaction(false);
        }

        if (openedProgresses)
        {
            competitionProgresses.CommitTransaction(false);
        }
    }


    /// <summary>
    /// Incoming progress with fewer collected levels than the stored entry is skipped. For example,
    /// stored 3 levels and incoming 2 keeps the stored entry, while an equal count replaces it.
    /// </summary>
    public void OnCompetitionProgressesUpdate(Dictionary<int, UserCompetition> competitionProgresses)
    {
        if (competitionProgresses == null) return;

        bool opened = this.competitionProgresses.BeginTransaction();

        foreach (KeyValuePair<int, UserCompetition> kv in competitionProgresses)
        {
            if (kv.Value != null)
            {
                // Returns null when no progress is stored for the key, so first-time entries are
                // always accepted.
                var currentCompetition = this.competitionProgresses.GetValueOrDefault(kv.Key);
                var newCompetition = kv.Value;
                if (currentCompetition != null && newCompetition.levelsCollected.Count < currentCompetition.levelsCollected.Count)
                {
                    continue;
                }
                this.competitionProgresses[kv.Key] = kv.Value;
            }
            else
            {
                this.competitionProgresses.Remove(kv.Key);
            }
        }

        if (opened)
        {
            this.competitionProgresses.CommitTransaction(false);
        }
    }


    /// <summary>
    /// Null snapshot sections are skipped and leave their collections untouched.
    /// </summary>
    public void OnGameStateUpdate(GameState gameState)
    {
        bool openedInstances = competitionInstances.BeginTransaction();
        bool openedProgresses = competitionProgresses.BeginTransaction();

        if (gameState.competitionInstances != null)
        {
            OnCompetitionInstancesUpdate(gameState.competitionInstances);
        }

        if (gameState.competitionProgresses != null)
        {
            OnCompetitionProgressesUpdate(gameState.competitionProgresses);
        }

        if (openedInstances)
        {
            competitionInstances.CommitTransaction(false);
        }

        if (openedProgresses)
        {
            competitionProgresses.CommitTransaction(false);
        }
    }
}
