/*
 * Keeps a priority list of reward types and turns it into a map from type to list position, for
 * sorting rewards.
 */
using System.Collections.Generic;
using UnityEngine;

public class RewardDisplayOrder : SingletonScriptableObject<RewardDisplayOrder>
{
    /// <summary>
    /// The default list holds every Reward.Type in ascending enum value order.
    /// </summary>
    public List<Reward.Type> rewardDisplayPriority = new List<Reward.Type>((Reward.Type[])System.Enum.GetValues(typeof(Reward.Type)));
    Dictionary<Reward.Type, int> _sortOrderByType;

    public Dictionary<Reward.Type, int> sortOrderByType
    {
        get 
    	{
    		// Built lazily on first access.
    		if (this._sortOrderByType == null)
    		{
    			this._sortOrderByType = new Dictionary<Reward.Type, int>();
				// The map is read from the singleton Instance's list and cached, so later edits to
				// the list are not seen. A type listed twice keeps its last index.
				for (int i = 0; i < Instance.rewardDisplayPriority.Count; ++i)
    			{
    				this._sortOrderByType[Instance.rewardDisplayPriority[i]] = i;
				}
    		}

    		return this._sortOrderByType;
		}
    }
}
