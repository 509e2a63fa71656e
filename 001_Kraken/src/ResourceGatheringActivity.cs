/*
 * Holds the server models for resource nodes, their placed instances and gathering activities,
 * plus extension helpers for gathering. A ResourceNodeInstance resolves its static ResourceNode
 * from the tech tree on demand. ResourceGathering turns its end timestamp into a DateTime and
 * separates out loot not covered by the gathering. GatheringUtility estimates what is left on a
 * node over time and maps reward types to attribute contexts.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using UnityEngine;
using Debug=UnityEngine.Debug;

// Server model
[Serializable]
public class ResourceNode
{
	public int id;
	public string name;
	public string displayedAsset;
	public string displayedPreviewBannerAsset;
	public string displayedResultBannerAsset;
	public int level;
	public int rewardType;
	public int rewardId;
	public int amount;
	public int gatheringRatePerMin;
	public int experience;
	public List<RewardDescription> rewardDescriptions;

	public Reward.Type RewardType 
	{
		get
		{
			return (Reward.Type) rewardType;
		}
	}
}

public class ResourceNodeInstance
{
	public int resourceNodeId;
	public int instanceId;
	public int rewardType;
	public int rewardId;
	public int amount;

	private ResourceNode _resourceNode;
	public Reward.Type RewardType 
	{
		get
		{
			return (Reward.Type) rewardType;
		}
	}

	public ResourceNode ResourceNode 
	{
		get
		{
			// Looks the node up again when nothing is cached or resourceNodeId has changed; a miss
			// logs debug info and returns null, so the next read retries.
			if(_resourceNode == null || _resourceNode.id != resourceNodeId)
			{
				_resourceNode = Singleton<TechTreeStore>.Instance.techTree.resourceNodes.GetValueOrDefault(resourceNodeId);
				if(_resourceNode == null)
				{
					KrakenApplication.Instance.feedbackManager.SendDebugInfo("ResourceNodeInstance - TechTreeStore does not have resource node for id: "+resourceNodeId);
				}
			}
			return _resourceNode;
		}
	}
}
		
//Server Model
public class ResourceGathering : ActivityModel
{
	public int instanceId;
	public int resNodeId;
	public string ownerName;
	public string ownerGroupName;
	public int rewardType;
	public int rewardId;
	public int x;
	public int y;
	public int? resultGatheringInstanceId;
	public int originalAmount;
	public int amountGathered;
	public float gatheringRate;
	public int endTime;
	public int? lastCombatInstanceId;
	public int lastUpdateTime;
	public bool collected;
	public Dictionary<int, CombatHero> heroes;
	public List<CombatLoot> rewards;
	public bool viewed;
	public bool completed;
	
	private DateTime? _endDateTime = null;
	
	public Reward.Type RewardType 
	{
		get
		{
			return (Reward.Type) rewardType;
		}
	}
	
	public DateTime? EndDateTime
	{
		get
		{
			// Filled once from endTime; from then on it always holds a value.
			if (!_endDateTime.HasValue)
				_endDateTime = BaseUtility.TimestampToDateTime(endTime);
			
			return _endDateTime;
		}
	}
	public bool IsEnded
	{
		get
		{
			// Ended when flagged completed, or once the end time is reached on the synced server
			// clock.
			return completed ? true : (EndDateTime.HasValue ? EndDateTime.Value <= Singleton<TimeSyncStore>.Instance.CurrentServerTime : false);
		}
	}
	
	private List<CombatLoot> droppedRewards;
	public List<CombatLoot> DroppedRewards
	{
		get
		{
			// Built once and cached. Rewards of any other type or id pass through whole, while for
			// the gathered resource only the part above amountGathered is kept. Example: 500 of it
			// with 300 gathered yields a dropped entry of 200, and 300 or less yields none.
			if (droppedRewards == null)
			{
				droppedRewards = new List<CombatLoot>();
				foreach (CombatLoot reward in rewards)
				{
					if (reward.rewardType != RewardType || reward.rewardId != rewardId)
					{
						droppedRewards.Add(reward);
					}
					else if (reward.amount > amountGathered)
					{
						CombatLoot droppedReward = new CombatLoot(reward.rewardType, reward.rewardId, reward.amount - amountGathered, reward.amountNotCollected);
						droppedRewards.Add(droppedReward);
					}
				}
			}
			return droppedRewards;
		}
	}
}


public class ResourceNodeInstancePacket
{
	public ResourceNodeInstance resourceNodeInstance;
	public ResourceGathering resourceGathering;
	public List<RewardDescription> rewardDescriptions;
	public WorldStatePacket worldState;
};

public static class GatheringUtility
{
	/// <summary>
	/// Draws a straight line from the starting amount at startTime to the activity's size (0 if
	/// unset) at endTime and evaluates it at the current server time. Example: start 1000, size
	/// 400, a 600 s window and 300 s elapsed give 1000 - (600/600)*300 = 700. Without both times,
	/// or with a non-positive window or starting amount, the starting amount is returned. Every
	/// result is floored at 0.
	/// </summary>
	public static float GetCurrentNodeAmount(this Activity gatheringActivity, float startingAmountOfGatheringActivity)
	{
		Debug.Assert(gatheringActivity != null, "Gathering is dead but activity is still being rendered!");
		float amountLeft = startingAmountOfGatheringActivity;
		if(gatheringActivity != null)
		{
			if(gatheringActivity.startTime.HasValue)
			{
				if(gatheringActivity.endTime.HasValue)
				{
					if((gatheringActivity.endTime.Value - gatheringActivity.startTime.Value) > 0 && amountLeft > 0f)
					{
						float resourcesLeft = gatheringActivity.size??0;
						float timeSinceStart = (float)(Singleton<TimeSyncStore>.Instance.CurrentServerTime - gatheringActivity.StartDateTime).Value.TotalSeconds;
						amountLeft -= ((amountLeft - resourcesLeft)/(gatheringActivity.endTime.Value - gatheringActivity.startTime.Value))*timeSinceStart;
					}
				}
			}
		}
		return Mathf.Max(amountLeft, 0f);
	}

	public static AttributeContext GetAttributeContext(this Reward.Type rewardType, int rewardId)
	{
		// Resource ids 1 to 4 map to RES1 to RES4 and any other resource id stays NONE; jewels map
		// to JEWEL and every other reward type to SPECIAL.
		AttributeContext context = AttributeContext.NONE;
		if(rewardType == Reward.Type.RESOURCE)
		{
			switch (rewardId)
			{
				case 1: context = AttributeContext.RES1; break;
				case 2: context = AttributeContext.RES2; break;
				case 3: context = AttributeContext.RES3; break;
				case 4: context = AttributeContext.RES4; break;
			}
		}
		else if(rewardType == Reward.Type.JEWEL)
		{
			context = AttributeContext.JEWEL;
		}
		else 
		{
			context = AttributeContext.SPECIAL;
		}
		return context;
	}
}
