/*
 * Mirrors the player's troop counts pushed by the server, split into the city pool, per-march
 * pools and per-PvE-march pools, plus healthy and injured totals and the current training and
 * healing entries. Responses under "user_troops", "troop_training" and "troop_healing", and a full
 * GameState through OnGameStateUpdate, all feed the same handlers. OnUserTroopsUpdate rebuilds
 * every troop map inside one aggregated transaction. The training and healing handlers each
 * replace a single-entry map and queue a completion toast when a present entry is cleared. Getters
 * sum these maps on demand.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using JALMELIO.Observation;
using JALMELIO.Extension;

public class TroopStore : KrakenBaseStore<TroopStore>
{

    /// <summary>
    /// Outer keys of the user_troops payload are 0 for city, 1 for marches and 2 for PvE marches;
    /// inside the city pool only the entry with id 1 is read.
    /// </summary>
    private int POOL_TYPE_CITY = 0;
    private int POOL_TYPE_MARCH = 1;
    private int POOL_TYPE_PVE_MARCH = 2;
    private int POOL_ID_CITY = 1;

    /// <summary>
    /// Troop id to count, summed over every pool in the payload; the city maps below hold only the
    /// city entry.
    /// </summary>
    public ObservableDictionary<int, ulong> allTroops;
    public ObservableDictionary<int, ulong> allInjuredTroops;

    public ObservableDictionary<int, ulong> cityTroops;
    public ObservableDictionary<int, ulong> cityInjuredTroops;

    /// <summary>
    /// March id, then troop id to count. The inner dictionaries are the payload's own amount
    /// dictionaries, stored by reference, so changes inside them are not observed by these maps.
    /// </summary>
    public ObservableDictionary<int, Dictionary<int, ulong>> marchTroops;
    public ObservableDictionary<int, Dictionary<int, ulong>> marchInjuredTroops;
    public ObservableDictionary<int, Dictionary<int, ulong>> marchPveTroops;

    public ObservableDictionary<int, TroopTraining> troopTrainings;
    public ObservableDictionary<int, TroopHealing> troopHealings;
    /// <summary>
    /// Highest user_troops version accepted so far; payloads with a lower version are dropped.
    /// </summary>
    private ulong latestTroopsVersion = 0;

    public TroopStore()
	{
        storeTrx.Add(allTroops = new ObservableDictionary<int, ulong>());
        storeTrx.Add(allInjuredTroops = new ObservableDictionary<int, ulong>());
        storeTrx.Add(cityTroops = new ObservableDictionary<int, ulong>());
        storeTrx.Add(cityInjuredTroops = new ObservableDictionary<int, ulong>());
        storeTrx.Add(marchTroops = new ObservableDictionary<int, Dictionary<int, ulong>>());
        storeTrx.Add(marchInjuredTroops = new ObservableDictionary<int, Dictionary<int, ulong>>());
        storeTrx.Add(marchPveTroops = new ObservableDictionary<int, Dictionary<int, ulong>>());
        storeTrx.Add(troopTrainings = new ObservableDictionary<int, TroopTraining>());
        storeTrx.Add(troopHealings = new ObservableDictionary<int, TroopHealing>());

        KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, Dictionary<int, UserTroops>>>("user_troops", this, OnUserTroopsUpdate);
        KrakenApplication.Instance.remoteClient.AddResponseHook<TroopTraining>("troop_training", this, OnTroopTrainingUpdate);
        KrakenApplication.Instance.remoteClient.AddResponseHook<TroopHealing>("troop_healing", this, OnTroopHealingUpdate);
    }

    /// <summary>
    /// Tap handler for the completion toasts built in ProcessTroopTraining and ProcessTroopHealing;
    /// other toast types do nothing.
    /// </summary>
    public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast)
    {
        switch (toast.type)
        {
            case ToastType.TroopHealingComplete:
                {
                    TroopService.HealingLink();
                    break;
                }
            case ToastType.TroopTrainingComplete:
                {
                    TroopService.TrainingLink();
                    break;
                }
            default:
                {
                    //do nothing
                    break;
                }
        }
    }

    public void OnGameStateUpdate(GameState gameState)
    {
        OnUserTroopsUpdate(gameState.userTroops);
        OnTroopHealingUpdate(gameState.troopHealing);
        OnTroopTrainingUpdate(gameState.troopTraining);
    }

    public void OnUserTroopsUpdate(Dictionary<int,Dictionary<int,UserTroops>> userTroops)
    {
        if(userTroops == null)
        {
            return;
        }

        // Takes the version of the first UserTroops in each pool, and since the outer loop keeps
        // going, the value kept comes from the last non-empty pool enumerated. An empty payload
        // gives 0. Example: with latest 5, version 4 is ignored, while 5 passes because equal
        // versions are accepted.
        ulong version = 0;

        foreach (KeyValuePair<int, Dictionary<int, UserTroops>> pair in userTroops)
        {
            foreach (KeyValuePair<int, UserTroops> innerPair in pair.Value)
            {
                version = innerPair.Value.version;
                break;
            }
        }

        if (version < latestTroopsVersion)
        {
            return;
        } 
        else
        {
            latestTroopsVersion = version;
        }

        // The seven troop maps are grouped so the clears and refills commit together.
        // BeginTransaction's result decides whether this method commits; when an outer transaction
        // is already open, committing is left to its opener.
        ITransactional aggTrx = new AggregatedTransactional(new ITransactional[] { allTroops, allInjuredTroops, cityTroops, cityInjuredTroops, marchTroops, marchInjuredTroops, marchPveTroops });
        bool aggTrxOwner = aggTrx.BeginTransaction();

        // City maps are cleared even when the payload has no city pool, so a missing pool means
        // zero city troops.
        cityTroops.Clear();
        cityInjuredTroops.Clear();
        if (userTroops.ContainsKey(POOL_TYPE_CITY))
        {
            // Expects the city pool to hold an entry with id POOL_ID_CITY; the dictionary indexer
            // throws KeyNotFoundException otherwise.
            foreach (KeyValuePair<int, ulong> troopPair in userTroops[POOL_TYPE_CITY][POOL_ID_CITY].injuredAmount)
            {
                cityInjuredTroops[troopPair.Key] = troopPair.Value;
            }

            foreach (KeyValuePair<int, ulong> troopPair in userTroops[POOL_TYPE_CITY][POOL_ID_CITY].amount)
            {
                cityTroops[troopPair.Key] = troopPair.Value;
            }
        }

        marchTroops.Clear();
        marchInjuredTroops.Clear();
        if (userTroops.ContainsKey(POOL_TYPE_MARCH))
        {
            foreach (KeyValuePair<int, UserTroops> march in userTroops[POOL_TYPE_MARCH])
            {
                marchInjuredTroops[march.Key] = march.Value.injuredAmount;
                marchTroops[march.Key] = march.Value.amount;
            }
        }

        marchPveTroops.Clear();
        if (userTroops.ContainsKey(POOL_TYPE_PVE_MARCH))
        {
            foreach (KeyValuePair<int, UserTroops> march in userTroops[POOL_TYPE_PVE_MARCH])
            {
                // PvE marches keep only healthy amounts; their injured amounts reach
                // allInjuredTroops alone.
                marchPveTroops[march.Key] = march.Value.amount;
            }
        }

        // Totals are summed per troop id across every pool, including pool types not split out
        // above. Example: city holds troop 3 ×100 and march 7 holds troop 3 ×40, giving
        // allTroops[3] = 140.
        allTroops.Clear();
        allInjuredTroops.Clear();
        foreach (Dictionary<int,UserTroops> pool in userTroops.Values) {
            foreach (UserTroops troops in pool.Values)
            {
                foreach (KeyValuePair<int, ulong> pair in troops.amount)
                {
                    allTroops[pair.Key] = allTroops.GetValueOrDefault(pair.Key, 0) + pair.Value;
                }

                foreach (KeyValuePair<int, ulong> pair in troops.injuredAmount)
                {
                    allInjuredTroops[pair.Key] = allInjuredTroops.GetValueOrDefault(pair.Key, 0) + pair.Value;
                }
            }
        }

        if (aggTrxOwner)
        {
            aggTrx.CommitTransaction();
        }
    }

    public ulong GetTroopCount()
    {
		return GetTroopCount(true);
    }

	/// <summary>
	/// Sums the per-pool maps rather than allTroops, so pool types other than 0–2 and PvE injured
	/// amounts are left out. withInjured adds city and march injured counts plus the amount in
	/// healing.
	/// </summary>
	public ulong GetTroopCount(bool withInjured)
    {
        ulong troopCount = 0;

        foreach(ulong amount in cityTroops.Values)
        {
            troopCount += amount;
        }
        if (withInjured)
        {
            foreach (ulong amount in cityInjuredTroops.Values)
            {
                troopCount += amount;
            }
        }
        foreach (Dictionary<int, ulong> march in marchTroops.Values)
        {
            foreach (ulong amount in march.Values)
            {
                troopCount += amount;
            }
        }
        if (withInjured)
        {
            foreach (Dictionary<int, ulong> march in marchInjuredTroops.Values)
            {
                foreach (ulong amount in march.Values)
                {
                    troopCount += amount;
                }
            }
        }
        foreach (Dictionary<int, ulong> march in marchPveTroops.Values)
        {
            foreach (ulong amount in march.Values)
            {
                troopCount += amount;
            }
        }
        if (withInjured)
        {
            foreach (TroopHealing healing in troopHealings.Values)
            {
                troopCount += healing.amount;
            }
        }

        return troopCount;
    }

    public ulong GetCityTroopCount(int troopId)
    {
        ulong troopCount = 0;
        return cityTroops.TryGetValue(troopId, out troopCount) ? troopCount : 0;
    }

    public ulong GetCityInjuredTroopCount()
    {
        ulong troopCount = 0;

        foreach(ulong amount in cityInjuredTroops.Values)
        {
            troopCount += amount;
        }

        return troopCount;
    }

    public ulong GetCityInjuredTroopCount(int troopId)
    {
        ulong troopCount = 0;
        return cityInjuredTroops.TryGetValue(troopId, out troopCount) ? troopCount : 0;
    }

    /// <summary>
    /// Total for one troop id across city healthy and injured, healing, every march and every PvE
    /// march; injured and healing troops are counted with no flag to exclude them.
    /// </summary>
    public ulong GetTroopCountForType(int troopId)
    {
        ulong troopCount = 0;
        ulong temp = 0;
        // TryGetValue already sets temp to 0 on a miss, so the ternary gives the same value either
        // way.
        temp = cityTroops.TryGetValue(troopId, out temp) ? temp : 0;
        troopCount += temp;
        temp = cityInjuredTroops.TryGetValue(troopId, out temp) ? temp : 0;
        troopCount += temp;

        TroopHealing troopHealing;
        temp = troopHealings.TryGetValue(troopId, out troopHealing) ? troopHealing.amount : 0;
        troopCount += temp;

        foreach(Dictionary<int,ulong> dict in marchTroops.Values)
        {
            temp = dict.TryGetValue(troopId, out temp) ? temp : 0;
            troopCount += temp;
        }
        foreach (Dictionary<int, ulong> dict in marchInjuredTroops.Values)
        {
            temp = dict.TryGetValue(troopId, out temp) ? temp : 0;
            troopCount += temp;
        }
        foreach (Dictionary<int, ulong> dict in marchPveTroops.Values)
        {
            temp = dict.TryGetValue(troopId, out temp) ? temp : 0;
            troopCount += temp;
        }
        return troopCount;
    }

    public void OnTroopTrainingUpdate(TroopTraining troopTraining)
    {
        ProcessTroopTraining(troopTraining);
    }

    public void OnTroopHealingUpdate(TroopHealing troopHealing)
    {
        ProcessTroopHealing(troopHealing);
    }

    /// <summary>
    /// Training holds at most one entry, keyed by troop id. A null update while an entry exists
    /// after the game has loaded means the previous training finished, so a toast with its amount
    /// and troop name is queued.
    /// </summary>
    private void ProcessTroopTraining(TroopTraining troopTraining)
    {
        bool troopTrainingsIsOwner = troopTrainings.BeginTransaction();

        if (gameLoaded && troopTraining == null && troopTrainings.Count > 0)
        {
            TroopTraining completedTraining = null;
            foreach (TroopTraining training in troopTrainings.Values)
            {
                completedTraining = training;
                break;
            }
            // The finished entry is read before Clear below, which is why the toast is built
            // first.
            Troop troop = TechTreeStore.Instance.techTree.troops[completedTraining.troopId];
			ToastOverlayController<ToastType>.ToastNotification t = new ToastOverlayController<ToastType>.ToastNotification(ToastType.TroopTrainingComplete, OnToastClick);
			t.arguments = new object[]{completedTraining.amount, troop.name};		
			KrakenScreenController.Instance.toastOverlay.EnqueueToast(t);
        }

        troopTrainings.Clear();
        if (troopTraining != null)
        {
            troopTrainings[troopTraining.troopId] = troopTraining;
        }

        if (troopTrainingsIsOwner)
        {
            troopTrainings.CommitTransaction();
        }
    }

    private void ProcessTroopHealing(TroopHealing troopHealing)
    {
        bool troopHealingsIsOwner = troopHealings.BeginTransaction();

        if(gameLoaded && troopHealing == null && troopHealings.Count > 0)
        {
            TroopHealing completedHealings = null;

            foreach(TroopHealing healing in troopHealings.Values)
            {
                completedHealings = healing;
                break;
            }

			ToastOverlayController<ToastType>.ToastNotification t = new ToastOverlayController<ToastType>.ToastNotification(ToastType.TroopHealingComplete, OnToastClick);
			t.arguments = new object[]{completedHealings.amount};		
			KrakenScreenController.Instance.toastOverlay.EnqueueToast(t);
        }

        troopHealings.Clear();
        if (troopHealing != null)
        {
            // A healing with no troop id is stored under key 0, where GetTroopCountForType(0)
            // would count it.
            int troopId = troopHealing.troopId != null ? troopHealing.troopId.Value : 0;
            troopHealings[troopId] = troopHealing;
        }

        if (troopHealingsIsOwner)
        {
            troopHealings.CommitTransaction();
        }
    }

    public static bool IsTroopUnlocked(int troopId)
    {
        // A troop counts as unlocked when the TRAINING_UNLOCK attribute indexed by its id is
        // positive.
        return AttributeStore.Instance.QuerySingleIndexed(AttributeType.TRAINING_UNLOCK, 0, AttributeContext.NONE, AttributeTarget.TROOPS, AttributeModifier.ALL, AttributeTarget.PER_TROOP, troopId) > 0;
    }
}
