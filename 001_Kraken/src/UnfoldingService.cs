/*
 * Tells whether a named unfolding step has reached a required level, and shows an alert explaining
 * why when it has not. Config overrides from the game config take precedence over the player's
 * stored levels. A key with no unfoldings in the tech tree counts as unlocked. The march helpers
 * map a march type and site type to the step that gates it. They then reuse IsUnfolded and
 * ShowMissingUnfoldingModal, so march checks follow the same override rules.
 */
using System.Collections.Generic;
using JALMELIO.Extension;
using UnityEngine;

public class UnfoldingService 
{
	public UnfoldingService()
	{
	}

	/// <summary>
	/// Returns true if a step in the tree is unfolded.
	/// </summary>
	public static bool IsUnfolded(string key, int level = 1, bool respectOverrides = true)
	{
		// Game instances may override the user state when viewing locked features
		if (respectOverrides) {
			// An override for the key decides the result outright, even when the player's stored
			// level is higher. For example, an override of 0 with level 1 returns false.
			Dictionary<string, int> overridesDict = Singleton<ConfigStore>.Instance.GameConfig.val.unfoldingOverrides;
			if (overridesDict != null && overridesDict.ContainsKey(key)) {
				return overridesDict.GetValueOrDefault(key) >= level;
			}
		}

		// A key with no unfolding entries in the tech tree is not gated at all.
		if (Singleton<TechTreeStore>.Instance.GetUnfoldings(key) == null) {
			return true;
		}

		if (Singleton<UnfoldingStore>.Instance.userUnfoldings != null) {
			// A key missing from the player's unfoldings reads as the default of 0, which fails
			// any level of 1 or more.
			return Singleton<UnfoldingStore>.Instance.userUnfoldings.GetValueOrDefault(key) >= level;
		}
		return false;
	}

	public static void ShowMissingUnfoldingModal(string key, int level = 1, string title = null, string description = null, string overridesTitle = null, string overridesDescription = null)
	{
		// First, check to see if we're spoofing a level. If so and it's below the needed one, we block the action and alert the player.
		int overridesLevel = -1;
		Dictionary<string, int> overridesDict = Singleton<ConfigStore>.Instance.GameConfig.val.unfoldingOverrides;
		if (overridesDict != null && overridesDict.ContainsKey(key)) {
			overridesLevel = overridesDict[key];
		}
		bool usingOverride = overridesLevel >= 0;

		// Unlike IsUnfolded, this does not skip keys that have no tech tree unfoldings. It reads
		// the override or the stored level directly.
		int currentLevel = usingOverride ? overridesLevel : (Singleton<UnfoldingStore>.Instance.userUnfoldings != null ? Singleton<UnfoldingStore>.Instance.userUnfoldings.GetValueOrDefault(key) : 0);
		if (currentLevel < level) {
			if(usingOverride) {
				if(string.IsNullOrEmpty(overridesTitle)) {
					overridesTitle = new LocalizedString("Ooops");
				}
				if(string.IsNullOrEmpty(overridesDescription)) {
					string actionName = null;
					if (key == UnfoldingStep.REALM_PVP) {
						actionName = "Actions against other players are";
					} else {
						// The key has its underscores replaced by spaces and is lowercased before
						// title-casing. For example, "SOME_KEY" becomes "some key" first.
						actionName = KrakenUtility.ToTitleCase(key.Replace('_', ' ').ToLower()) + " is";
					}
					overridesDescription = string.Format(new LocalizedString("{0} temporarily disabled. Check your mail or the forums for more information."), actionName);
				}

				KrakenScreenController.Instance.ShowAlertModalAsync(overridesTitle, overridesDescription);
			} else {
				if(string.IsNullOrEmpty(title)) {
					// special-case this title
					if (key == UnfoldingStep.GROUP) {
						title = new LocalizedString("Cannot join or create clan!");
					} else {
						title = new LocalizedString("Ooops");
					}
				}

				PrerequisiteSet prerequisites = null;
				// Takes the prerequisites of the unfolding whose level matches the required level
				// exactly. Only the first match is used.
				List<global::Unfolding> unfoldings = Singleton<TechTreeStore>.Instance.GetUnfoldings(key);
				if (unfoldings != null) {
					foreach (global::Unfolding unfolding in unfoldings) {
						if (level == unfolding.level) {
							prerequisites = unfolding.Prerequisites;
							break;
						}
					}
				}

				// The alert is shown only when prerequisites are reported as unmet. If they are
				// met, the method returns without showing anything, though callers in this program
				// still treat the step as blocked.
				if (!PrerequisiteSet.ArePrerequisitesMet(prerequisites)) {
					if (string.IsNullOrEmpty(description)) {
						description = string.Format(new LocalizedString("Missing Prerequisite:\n   {0}"), prerequisites.failureMessage);
					}

					if (prerequisites.failureRequirementType == RequirementType.BUILDING) {
						Building building;
						// The failing requirement id is looked up first among building count
						// requirements and then among level requirements. The alert shows that
						// building's prefab at the required value.
						if (Singleton<TechTreeStore>.Instance.BuildingsByCountRequirementId.TryGetValue(prerequisites.failureRequirementId, out building) ||
							Singleton<TechTreeStore>.Instance.BuildingsByLevelRequirementId.TryGetValue(prerequisites.failureRequirementId, out building)) {
							KrakenScreenController.Instance.ShowAlertModalAsyncWithPrefab(title, description, (caller, OnPrefabUpdate) => {
								AssetStore.Instance.GetCityBuildingPrefabAsync(caller, building.id, prerequisites.failureRequirementValue, OnPrefabUpdate);
							});
						} else {
							Debug.LogError(string.Format("No building found with requirementId {0}", prerequisites.failureRequirementId));
						}
					} else {
						KrakenScreenController.Instance.ShowAlertModalAsync(title, description);
					}
				}
			}
		}
	}

	/// <summary>
	/// Gets the missing march unfolding step that prevents marching.
	/// </summary>
	/// <returns>The step that is necessary to march or null if no unfolding needed.</returns>
	public static string GetMissingMarchUnfoldingStep(MarchType? marchType, SiteType? siteType, ActivityType? activityType)
	{
		// No march type means no gate, so null is returned and the march counts as unlocked.
		if (!marchType.HasValue) {
			return null;
		}

		string key = null;

		switch (marchType.Value) {
		case MarchType.USER_OFFENSIVE_STATIC:
		case MarchType.USER_SCOUTING:
		case MarchType.USER_OFFENSIVE_DYNAMIC:
			// Offensive and scouting marches are gated only for the listed site types. A missing
			// or unlisted site type leaves the key null, so the march is allowed.
			if (siteType.HasValue) {
				switch (siteType.Value) {
				case SiteType.USER_CITY:
				case SiteType.RESOURCE_NODE:
				case SiteType.WONDER_MAJOR:
				case SiteType.WONDER_SUB:
					key = UnfoldingStep.REALM_PVP;
					break;
				case SiteType.WORLD_PVE:
					key = UnfoldingStep.REALM_PVE;
					break;
				}
			}
			break;
		case MarchType.USER_DEFENSIVE:
		case MarchType.USER_RALLY_JOIN:
		case MarchType.USER_STATIONING_RALLY_JOIN:
			key = UnfoldingStep.REALM_PVP;
			break;
		case MarchType.USER_GATHERING:
			key = UnfoldingStep.REALM_PVE;
			break;
		}

		// A gating key is returned only while that step is still locked.
		if (!string.IsNullOrEmpty(key) && !IsUnfolded(key)) {
			return key;
		}
		return null;
	}
	
	/// <summary>
	/// Checks to see if unfolded if used in a march context.
	/// </summary>
	public static bool IsMarchUnfolded(MarchType? marchType, SiteType? siteType, ActivityType? activityType)
	{
		string key = GetMissingMarchUnfoldingStep(marchType, siteType, activityType);
		return string.IsNullOrEmpty(key);
	}
	
	/// <summary>
	/// If used in a march context, will show a locked modal if not unfolded.
	/// </summary>
	public static bool ShowMissingMarchUnfoldingModal(MarchType? marchType, SiteType? siteType, ActivityType? activityType = null)
	{
		string key = GetMissingMarchUnfoldingStep(marchType, siteType, activityType);
		if (!string.IsNullOrEmpty(key)) {
			// The raw key with underscores replaced is used in the title, without changing case.
			string title = string.Format (new LocalizedString ("{0} Locked"), key.Replace ('_', ' '));
			// Always asks for level 1, with a custom title and default description.
			ShowMissingUnfoldingModal(key, 1, title);
			return true;
		}
		return false;
	}
}
