/*
 * Tracks the user's clan chests and the clan chest reward stats, fed by the
 * "user_clan_chest_reward_stats" and "user_clan_chests" responses, by game-state updates and by
 * group changes. A chest update first queues toasts for chests that are new or were received later
 * than the stored copy. It then, inside a transaction, stores newer entries as active and replaces
 * removed ones with an inactive copy. After that it recomputes the badge count and the world-PvE
 * chest count and notifies ChatStore before committing. Group changes either clear the stats or
 * request fresh stats when the stored ones belong to another group.
 */
using System.Collections.Generic;

using JALMELIO.Observation;
using JALMELIO.Utility;
using UnityEngine;

public class ClanRewardStore : KrakenBaseStore<ClanRewardStore>
{
	public readonly ObservableObject<ClanChestRewardStats> rewardStats = new ObservableObject<ClanChestRewardStats>();
	public readonly ObservableDictionary<int, UserClanChest> chests = new ObservableDictionary<int, UserClanChest>();

	/// <summary>
	/// Count of active, uncollected chests; UpdateClanRewardCount rewrites it after every chest
	/// update, replacing any value set from outside.
	/// </summary>
	private int clanRewardBadgeCount = 0;

	/// <summary>
	/// Count of active chests whose clan chest drops from world PvE, refreshed by
	/// UpdateUserPveChestCount.
	/// </summary>
	private int userPveChestCount = 0;

	public ClanRewardStore()
	{
		this.storeTrx.Add(this.rewardStats);
		this.storeTrx.Add(this.chests);

		RemoteClient remoteClient = KrakenApplication.Instance.remoteClient;
		remoteClient.AddResponseHook<ClanChestRewardStats>("user_clan_chest_reward_stats", this, OnUserClanChestRewardStatsUpdate);
		remoteClient.AddResponseHook<Dictionary<int, UserClanChest>>("user_clan_chests", this, OnUserClanChestsUpdate);
	}

	public int ClanRewardBadgeCount
	{
		get
		{
			return this.clanRewardBadgeCount;
		}
		set
		{
			this.clanRewardBadgeCount = value;
		}
	}

	private void UpdateClanRewardCount()
	{
		int newRewardCount = 0;

		foreach (var chest in this.chests.Values)
		{
			if (chest.active && !chest.collected)
			{
				++newRewardCount;
			}
		}

		this.ClanRewardBadgeCount = newRewardCount;
	}

	public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast)
	{
		switch (toast.type)
		{
			case ToastType.ClanChestReceived:
			case ToastType.ClanChestReceivedThanks:
				ClanRewardService.ClanChestLink();
				break;
		}
	}

	public void OnUserClanChestRewardStatsUpdate(ClanChestRewardStats stats)
	{
		this.rewardStats.val = stats;
	}

	/// <summary>
	/// A null group clears the stats. Otherwise stats are fetched only when none are stored or they
	/// belong to a different group id.
	/// </summary>
	public void OnGroupUpdate(Group group)
	{
		if (group == null)
		{
			this.rewardStats.val = null;
		}
		else if (this.rewardStats.val == null || this.rewardStats.val.groupId != group.id)
		{
			ClanRewardManager.GetClanChestRewardStats(this.OnGetClanChestRewardStatsSuccess, KrakenUtility.GetDefaultFailureCallback(), true);
		}
	}

	/// <summary>
	/// The reply is checked against the group at the time it arrives, so stats for a group the user
	/// is no longer in are dropped.
	/// </summary>
	private void OnGetClanChestRewardStatsSuccess(ClanChestRewardStats stats)
	{
		var group = Singleton<GroupStore>.Instance.group.val;
		if (group != null && stats != null && stats.groupId == group.id)
		{
			this.rewardStats.val = stats;
		}
	}

	public void OnUserClanChestsUpdate(Dictionary<int, UserClanChest> updatedUserClanChests)
	{
		if (updatedUserClanChests == null)
		{
			return;
		}

		// must do these first so the toast function can check the old value
		if (this.gameLoaded)
		{
			foreach (var updatedUserClanChest in updatedUserClanChests)
			{
				if (updatedUserClanChest.Value == null)
				{
					continue;
				}

				// A chest gets a toast when its key is new or its receiveDate is later than the
				// stored one.
				if (!this.chests.ContainsKey(updatedUserClanChest.Key) ||
					this.chests[updatedUserClanChest.Key].receiveDate < updatedUserClanChest.Value.receiveDate)
				{
					ToastOverlayController<ToastType>.ToastNotification toast = null;

					// A non-null thanksUsername selects the thanks variant, which also shows that
					// name.
					if (updatedUserClanChest.Value.thanksUsername != null)
					{
						toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.ClanChestReceivedThanks, OnToastClick);
						toast.arguments = new object[] { updatedUserClanChest.Value.ClanChest.name, updatedUserClanChest.Value.thanksUsername };
					}
					else
					{
						toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.ClanChestReceived, OnToastClick);
						toast.arguments = new object[] { updatedUserClanChest.Value.ClanChest.name };
					}

					if (toast != null)
					{
						AssetStore.Instance.GetChestSpriteAsync(
							toast,
							updatedUserClanChest.Value.ClanChest.displayedAsset,
							(chestSprite) => {
								toast.iconOverride = chestSprite;
							},
							"Icon");
						toast.data = updatedUserClanChest.Value;
						EnqueueToast(toast);
					}
				}
			}
		}

		ITransactional trx = this.chests;
		bool newTrx = trx.BeginTransaction();

		foreach (var updatedUserClanChest in updatedUserClanChests)
		{
			if (updatedUserClanChest.Value != null)
			{
				// An entry is replaced only when new or IsLaterThan the stored one, and is always
				// marked active.
				if (!this.chests.ContainsKey(updatedUserClanChest.Key) || updatedUserClanChest.Value.IsLaterThan(this.chests[updatedUserClanChest.Key]))
				{
					this.chests[updatedUserClanChest.Key] = updatedUserClanChest.Value;
					this.chests[updatedUserClanChest.Key].active = true;
				}
			}
			else
			{
				if (this.chests.ContainsKey(updatedUserClanChest.Key))
				{
					// The stored object is cloned rather than edited, so the old instance keeps
					// its active flag and the dictionary receives a new value. The inactive entry
					// stays in chests but is skipped by the counts and GetChestInstanceIds.
					var deactivatedUserClanChest = (UserClanChest)this.chests[updatedUserClanChest.Key].Clone();
					deactivatedUserClanChest.active = false;
					this.chests[updatedUserClanChest.Key] = deactivatedUserClanChest;
				}
			}
		}

		// Both counts are rebuilt from chests before the transaction commits.
		UpdateClanRewardCount();

		UpdateUserPveChestCount();

		ChatStore.Instance.OnUserClanChestsUpdate();

		if (newTrx)
		{
			trx.CommitTransaction(false);
		}
	}

	public void OnGameStateUpdate(GameState gameState)
	{
		OnUserClanChestRewardStatsUpdate(gameState.userClanChestRewardStats);

		OnUserClanChestsUpdate(gameState.userClanChests);
	}

	public int GetUserPveChestCount()
	{
		return userPveChestCount;
	}

	private void UpdateUserPveChestCount()
	{
		var count = 0;

		foreach (var chest in this.chests.Values)
		{
			if (!chest.active)
			{
				continue;
			}

			var dropsFromWorldPve = false;

			var clanChest = chest.ClanChest;
			if (clanChest != null)
			{
				dropsFromWorldPve = clanChest.DropsFromWorldPve;
			}

			if (dropsFromWorldPve)
			{
				++count;
			}
		}

		this.userPveChestCount = count;
	}

	/// <summary>
	/// Collects the ids of every active chest matching the shallow chest's clanChestId, receiveDate
	/// and thanksUsername; the list is empty when none match.
	/// </summary>
	public List<int> GetChestInstanceIds(UserClanChestShallow shallowChest)
	{
		var instanceIds = new List<int>();

		foreach (var chest in this.chests.Values)
		{
			if (chest.active
				&& shallowChest.clanChestId == chest.clanChestId
				&& shallowChest.receiveDate == chest.receiveDate
				&& shallowChest.thanksUsername == chest.thanksUsername)
			{
				instanceIds.Add(chest.instanceId);
			}
		}

		return instanceIds;
	}
}
