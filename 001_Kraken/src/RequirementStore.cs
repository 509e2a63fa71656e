/*
 * Keeps the player's requirement levels and current research in two observable dictionaries,
 * filled from "user_requirements" and "research" server responses or from a full game state
 * through OnGameStateUpdate. Incoming requirement entries are merged key by key, while research is
 * replaced outright, so that dictionary holds at most one entry. When research goes from present
 * to absent after the game has loaded, a research-complete toast is queued, and clicking it calls
 * ResearchService.ResearchLink. ResearchAvailable compares these levels against the TechTreeStore
 * tech tree to decide whether any research can be started.
 */
using JALMELIO.Observation;
using JALMELIO.UI;
using JALMELIO.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;

public class RequirementStore : KrakenBaseStore<RequirementStore>
{
    public readonly ObservableDictionary<int, UserRequirement> userRequirements;
    public readonly ObservableDictionary<int, Research> researches;

    public RequirementStore()
    {
        storeTrx.Add(userRequirements = new ObservableDictionary<int, UserRequirement>());
        storeTrx.Add(researches = new ObservableDictionary<int, Research>());

        // Both hooks are registered in the constructor, so updates under these response keys reach
        // the handlers from the moment the store exists.
        KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, UserRequirement>>("user_requirements", this, OnUserRequirementsUpdate, null, null);
        KrakenApplication.Instance.remoteClient.AddResponseHook<Research>("research", this, OnResearchUpdate, null, null);
    }

    public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast)
    {
        ResearchService.ResearchLink();
    }

    public void OnUserRequirementsUpdate(Dictionary<int, UserRequirement> updatedUserRequirements)
    {
        if (updatedUserRequirements != null)
        {
            ProcessUserRequirements(updatedUserRequirements);
        }
    }
    /// <summary>
    /// The update is a merge: ids missing from the incoming dictionary keep their current entry,
    /// and an id mapped to null is removed. For example, {3: A, 7: null} sets id 3 to A and deletes
    /// id 7.
    /// </summary>
    private void ProcessUserRequirements(Dictionary<int, UserRequirement> updatedUserRequirements)
    {
        if (updatedUserRequirements != null)
        {
            // Every change is made inside a transaction, and CommitTransaction runs only when this
            // call's BeginTransaction returned true.
            bool afterScheduled = userRequirements.BeginTransaction();

            foreach (int requirementId in updatedUserRequirements.Keys)
            {
                if (updatedUserRequirements[requirementId] == null)
                {
                    userRequirements.Remove(requirementId);
                }
                else
                {
                    userRequirements[requirementId] = updatedUserRequirements[requirementId];
                }
            }

            if (afterScheduled)
            {
                userRequirements.CommitTransaction();
            }
        }
    }

    public void OnResearchUpdate(Research research)
    {
        ProcessResearch(research);
    }
    private void ProcessResearch(Research research)
    {
        bool afterScheduled = researches.BeginTransaction();

        // The toast reports the research that is being dropped, so its level and requirement name
        // are read before the Clear below removes it.
        if (gameLoaded && research == null && researches.Count > 0)
        {
            Research oldResearch = null;
            foreach (Research value in researches.Values)
            {
                oldResearch = value;
                break;
            }
            ToastOverlayController<ToastType>.ToastNotification toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.ResearchComplete, OnToastClick);
            toast.arguments = new object[] { oldResearch.level, oldResearch.Requirement.name };
            KrakenScreenController.Instance.toastOverlay.EnqueueToast(toast);
        }
        // Clearing before the insert keeps at most one research in the dictionary, and a null
        // research leaves it empty.
        researches.Clear();
        if (research != null)
        {
            researches[research.researchId] = research;
        }
        if (afterScheduled)
        {
            researches.CommitTransaction();
        }
    }

    public void OnGameStateUpdate(GameState gameState)
    {
        ProcessResearch(gameState.research);
        ProcessUserRequirements(gameState.userRequirements);
    }

    /// <summary>
    /// The next level is 1 when the player has no entry for a requirement, otherwise the stored
    /// level plus one. A RESEARCH requirement counts as available when that level exists, its
    /// category prerequisites are null or met, and that level's prerequisites are null or met. For
    /// example, a stored level of 2 needs levels[3] to exist and checks levels[3].prerequisites.
    /// The loop stops at the first match.
    /// </summary>
    public bool ResearchAvailable()
    {
        bool researchAvailable = false;
        foreach (Requirement requirement in Singleton<TechTreeStore>.Instance.techTree.requirements.Values)
        {
            UserRequirement userRequirement = null;
            if (requirement.type == RequirementType.RESEARCH && (!userRequirements.TryGetValue(requirement.id, out userRequirement) || requirement.levels.ContainsKey(userRequirement.level + 1)) && (requirement.Category.prerequisites == null || requirement.Category.prerequisites.AreMet())
                && (requirement.levels[userRequirement == null ? 1 : userRequirement.level + 1].prerequisites == null || requirement.levels[userRequirement == null ? 1 : userRequirement.level + 1].prerequisites.AreMet()))
            {
                researchAvailable = true;
                break;
            }
        }
        return researchAvailable;
    }
    /// <summary>
    /// Returns 0 when no research is held, and otherwise the researchId of the first non-null
    /// entry.
    /// </summary>
    public int GetResearchRequirementId()
    {
        int researchRequirementId = 0;
        foreach (Research research in researches.Values)
        {
            if (research != null)
            {
                researchRequirementId = research.researchId;
                break;
            }
        }
        return researchRequirementId;
    }
}
