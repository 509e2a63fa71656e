/*
 * Tracks the unlocked level of each unfolding step in an observable dictionary seeded from saved
 * preferences. Changes in requirements, heroes, lands, troops, quests or group info re-run
 * OnDependencyUpdate. It recomputes each step's level from tech tree prerequisites, then persists
 * and publishes only the changed levels in one batch.
 */
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;
using System.Collections.Generic;

public class UnfoldingStore : KrakenBaseStore<UnfoldingStore>
{
	public ObservableDictionary<string, int> userUnfoldings;

	public UnfoldingStore()
	{
		userUnfoldings = new ObservableDictionary<string, int>();
		var stepsKeys = UnfoldingStep.KEYS;
		foreach (var item in stepsKeys)
		{
			userUnfoldings[item] = PreferenceStore.Instance.GetUnfoldingStepState(item);

		}

		Singleton<RequirementStore>.Instance.userRequirements.Observe(OnDependencyUpdate);
		Singleton<HeroStore>.Instance.userHeroes.Observe(OnDependencyUpdate);
		Singleton<LandStore>.Instance.userLandStates.Observe(OnDependencyUpdate);
		Singleton<TroopStore>.Instance.allTroops.Observe(OnDependencyUpdate);
		Singleton<TroopStore>.Instance.allInjuredTroops.Observe(OnDependencyUpdate);
		Singleton<QuestStore>.Instance.observableQuestInfo.Observe(OnDependencyUpdate);
		Singleton<GroupStore>.Instance.groupInfo.Observe(OnDependencyUpdate);
	}

	public void OnDependencyUpdate()
	{
		// Levels come from tech tree data, so updates that arrive before it loads are ignored.
		if(Singleton<TechTreeStore>.Instance.techTree==null)
		{
			return;
		}

		// Changes are batched, and the commit runs only when BeginTransaction returned true.
		bool isTransaction = userUnfoldings.BeginTransaction();

		var stepKeys = UnfoldingStep.KEYS;
		foreach (var item in stepKeys)
		{
			int currVal = userUnfoldings.GetValueOrDefault(item);
			int newUnfoldingLevel = DetermineUserUnfoldingLevel(item);
			if(currVal!=newUnfoldingLevel)
			{
				PreferenceStore.Instance.SetUnfoldingStepState(item, newUnfoldingLevel);
				userUnfoldings[item] = newUnfoldingLevel;
			}

		}

		if (isTransaction)
		{
			userUnfoldings.CommitTransaction(false);
		}
	}

	public void ResetUnfoldings()
	{
		userUnfoldings.Clear();

		PreferenceStore.Instance.ResetUnfoldings();
	}

	private int DetermineUserUnfoldingLevel(string key)
	{
		var level = 0;
		var source = Singleton<TechTreeStore>.Instance.GetUnfoldings(key);
		if (source != null)
		{
			// Takes the level of each met unfolding in order and stops at the first unmet one.
			// With levels 1, 2 and 3 where only 3 is unmet, the result is 2; if level 1 is unmet,
			// it is 0.
			foreach (var unfolding in source)
			{
				if (PrerequisiteSet.ArePrerequisitesMet(unfolding.Prerequisites))
				{
					level = unfolding.level;
				}
				else
				{
					break;
				}
			}
		}
		return level;
	}
}
