/*
 * Tracks the player's resources, energy, recovery resources and production-interruption flag from
 * server responses or a full game state. Server amounts are kept apart from local adjustments in
 * modifiedResourceAmounts. Per-key observers on both dictionaries rebuild the matching
 * displayedResources entry as server amount plus adjustment, limited by the resource's cap. After
 * every rebuild, maxOwnedAmounts is raised to the highest displayed amount seen so far.
 * HasEnoughResourcesForPostingGroupComment checks the displayed amounts against a price list from
 * ConfigStore.
 */
using JALMELIO.Observation;
using JALMELIO.UI;
using JALMELIO.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;

public class ResourceStore : KrakenBaseStore<ResourceStore>
{
    /// <summary>
    /// The currently displayed amounts of each resource.
    /// </summary>
    public readonly ObservableDictionary<int, Resource> displayedResources;
    /// <summary>
    /// The amount of each resource as reported by the server.
    /// </summary>
    public readonly ObservableDictionary<int, Resource> serverResources;
    /// <summary>
    /// The various amount adjustments to make on top of the serverResources. Observations against serverResources
    /// must take these adjustments into account to update the displayedResources.
    /// </summary>
    public readonly ObservableDictionary<int, float> modifiedResourceAmounts;
    /// <summary>
    /// The highest amount of each resource ever owned.
    /// </summary>
    public readonly ObservableDictionary<int, float> maxOwnedAmounts;
    /// <summary>
    /// The user's current amounts of each energy type.
    /// </summary>
    public readonly ObservableDictionary<int, Energy> userEnergy;
    /// <summary>
    /// The amounts of recovery resources allowed to be seen by the user.
    /// </summary>
    public readonly ObservableObject<RecoveryResources> recoveryResources;
    /// <summary>
    /// The number of creations that can be made per sync call.
    /// </summary>
    public int maxCreationsPerSync;
    /// <summary>
    /// Whether or not the user has an interrupted production alert.
    /// </summary>
    public bool productionInterrupted;

    public ResourceStore()
    {
        storeTrx.Add(displayedResources = new ObservableDictionary<int, Resource>());
        storeTrx.Add(serverResources = new ObservableDictionary<int, Resource>());
        storeTrx.Add(modifiedResourceAmounts = new ObservableDictionary<int, float>());
        storeTrx.Add(maxOwnedAmounts = new ObservableDictionary<int, float>());
        storeTrx.Add(userEnergy = new ObservableDictionary<int, Energy>());
        storeTrx.Add(recoveryResources = new ObservableObject<RecoveryResources>());

        KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, Resource>>("resources", this, OnResourcesUpdate, null, null);
        KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, Energy>>("user_energy", this, OnEnergyUpdate, null, null);
        KrakenApplication.Instance.remoteClient.AddResponseHook<RecoveryResources>("recovery_resources", this, OnRecoveryResourcesUpdate, null, null);
        // One observer pair is attached for each ResourceType value, so a change to either the
        // server amount or the adjustment of that resource refreshes its displayed entry.
        foreach (ResourceType type in Enum.GetValues(typeof(ResourceType)))
        {
            serverResources.ObserveKey((int)type, GetServerResourceObserver(type));
            modifiedResourceAmounts.ObserveKey((int)type, GetModifiedResourceAmountObserver(type));
        }
        InitializeDisplayedResources();
        KrakenApplication.Instance.remoteClient.AddResponseHook<int>("production_interrupted", this, OnInterruptionUpdate, null, null);
    }

    /// <summary>
    /// Entries are written one key at a time, so resources missing from the update keep their old
    /// server values, and each write fires that key's observer.
    /// </summary>
    private void OnResourcesUpdate(Dictionary<int, Resource> updatedResources)
    {

        if (updatedResources != null)
        {
            foreach (int resourceId in updatedResources.Keys)
            {
                serverResources[resourceId] = updatedResources[resourceId];
            }
        }
    }

    private void OnEnergyUpdate(Dictionary<int, Energy> updatedEnergy)
    {
        if (updatedEnergy != null)
        {
            foreach (KeyValuePair<int, Energy> energy in updatedEnergy)
            {
                userEnergy[energy.Key] = energy.Value;
            }
        }
    }
    
    /// <summary>
    /// A null payload is ignored and keeps the previous recovery resources.
    /// </summary>
    private void OnRecoveryResourcesUpdate(RecoveryResources recoveryResources)
    {
        if (recoveryResources != null)
        {
            this.recoveryResources.val = recoveryResources;
        }
    }

    /// <summary>
    /// Applies each section of the game state through the same handlers that the individual
    /// response hooks use.
    /// </summary>
    public void OnGameStateUpdate(GameState gameState)
    {
        maxCreationsPerSync = gameState.maxCreationsPerSync;
        OnResourcesUpdate(gameState.resources);
        OnRecoveryResourcesUpdate(gameState.recoveryResources);
        OnInterruptionUpdate(gameState.productionInterrupted);
        OnEnergyUpdate(gameState.userEnergy);
    }

    /// <summary>
    /// Each displayed amount is min(server amount + adjustment, cap), and a missing adjustment
    /// counts as 0. For example, server 80, adjustment 30 and cap 100 give 100. With no cap the
    /// limit is float.MaxValue, so the result is 110.
    /// </summary>
    private void InitializeDisplayedResources()
    {
        foreach (KeyValuePair<int, Resource> serverResource in serverResources)
        {
            float modifiedAmount;
            modifiedAmount = modifiedResourceAmounts.TryGetValue(serverResource.Key, out modifiedAmount) ? modifiedAmount : 0.0f;
            // The displayed entry is a deep copy, so capping its amount leaves the server entry's
            // amount unchanged.
            Resource displayResource = Resource.DeepCopy(serverResource.Value);
            displayResource.amount = Mathf.Min(serverResource.Value.amount + modifiedAmount, serverResource.Value.cap ?? float.MaxValue);
            displayedResources[serverResource.Key] = displayResource;
        }
        UpdateMaxOwnedAmount();
    }
    /// <summary>
    /// The lambda captures type, so each observer rebuilds only its own key from the new server
    /// value and the current adjustment.
    /// </summary>
    private ObserverCallback<Resource, Resource> GetServerResourceObserver(ResourceType type)
    {
        return (oldValue, newValue) =>
        {
            int key = (int)type;
            float modifiedAmount;
            modifiedAmount = modifiedResourceAmounts.TryGetValue(key, out modifiedAmount) ? modifiedAmount : 0.0f;
            Resource displayedResource = Resource.DeepCopy(newValue);
            displayedResource.amount = Mathf.Min(newValue.amount + modifiedAmount, newValue.cap ?? float.MaxValue);
            displayedResources[key] = displayedResource;
            UpdateMaxOwnedAmount();
        };
    }
    /// <summary>
    /// An adjustment for a resource the server has not reported yet is not displayed, but it is
    /// applied once the server value arrives through the other observer.
    /// </summary>
    private ObserverCallback<float, float> GetModifiedResourceAmountObserver(ResourceType type)
    {
        return (oldValue, newValue) =>
        {
            int key = (int)type;
            if (serverResources.ContainsKey(key))
            {
                Resource serverResource = serverResources[key];
                Resource displayedResource = Resource.DeepCopy(serverResource);
                displayedResource.amount = Mathf.Min(serverResource.amount + newValue, serverResource.cap ?? float.MaxValue);
                displayedResources[key] = displayedResource;
            }
            UpdateMaxOwnedAmount();
        };
    }
    /// <summary>
    /// This is a running maximum that never decreases. A displayed amount of 100 followed by 60
    /// leaves 100 stored.
    /// </summary>
    private void UpdateMaxOwnedAmount()
    {
        foreach (KeyValuePair<int, Resource> displayedResource in displayedResources)
        {
            float maxOwned = 0.0f;
            if (maxOwnedAmounts.ContainsKey(displayedResource.Key))
            {
                maxOwned = maxOwnedAmounts[displayedResource.Key];
            }
            maxOwnedAmounts[displayedResource.Key] = Mathf.Max(maxOwned, displayedResource.Value.amount);
        }
    }

    /// <summary>
    /// Any nonzero value counts as interrupted.
    /// </summary>
    private void OnInterruptionUpdate(int interrupted)
    {
        productionInterrupted = interrupted != 0;
    }

    /// <summary>
    /// Price index i is compared with the displayed resource whose id is i + 1. For example, a
    /// price of [10, 0, 5] requires at least 10 of resource 1, 0 of resource 2 and 5 of resource 3.
    /// All entries must pass, and a null price list returns false.
    /// </summary>
    public bool HasEnoughResourcesForPostingGroupComment()
    {
        bool hasResources = true;
        List<int> price = Singleton<ConfigStore>.Instance.postGroupCommentPrice;
        if (price != null)
        {
            for (int i = 0; i < price.Count; i++)
            {
                hasResources &= displayedResources[i + 1].amount >= price[i];
            }
        }
        else
        {
            hasResources = false;
        }

        return hasResources;
    }
}
