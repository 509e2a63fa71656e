/*
 * Holds the client's copy of the user's reward containers and the current unlocking, fed by the
 * "user_reward_containers" and "unlocking" responses and by full game-state updates. Entries that
 * have a state are kept in lockedChests and stateless ones in chests, so a key sits in at most one
 * of them after an update. OnUserRewardContainersUpdate first compares incoming entries with the
 * stored ones to decide which toasts to queue, and only then writes the changes inside one
 * transaction over both dictionaries. The query methods scan lockedChests for collectable or
 * locked entries and check unlockings.
 */
using System;
using System.Collections.Generic;

using JALMELIO.Observation;
using JALMELIO.Utility;
using UnityEngine;

public class ChestStore : KrakenBaseStore<ChestStore>
{
	public readonly ObservableDictionary<int, UserRewardContainer> chests = new ObservableDictionary<int, UserRewardContainer>();
	public readonly ObservableDictionary<int, UserRewardContainer> lockedChests = new ObservableDictionary<int, UserRewardContainer>();
	public readonly ObservableDictionary<int, Unlocking> unlockings = new ObservableDictionary<int, Unlocking>();

	public ChestStore()
	{
		this.storeTrx.Add(this.chests);
		this.storeTrx.Add(this.lockedChests);
		this.storeTrx.Add(this.unlockings);

		RemoteClient remoteClient = KrakenApplication.Instance.remoteClient;
		remoteClient.AddResponseHook<Dictionary<int, UserRewardContainer>>("user_reward_containers", this, OnUserRewardContainersUpdate);
		remoteClient.AddResponseHook<Unlocking>("unlocking", this, OnUnlockingUpdate);
	}

	/// <summary>
	/// For example, a maximum of 4 with 3 locked entries stored gives 1.
	/// </summary>
	public int emptySlotsCount
	{
		get
		{
			return KrakenConfig.Instance.maxLockedRewardContainer - this.lockedChests.Count;
		}
	}

	/// <summary>
	/// Clicks route by toast type: collect the container carried in toast.data, open the unlocking
	/// link, or show the chest selection dialog.
	/// </summary>
	public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast)
	{
		switch (toast.type)
		{
			case ToastType.UnlockingComplete:
				var userRewardContainer = (UserRewardContainer)toast.data;
				ChestService.CollectChest(null, userRewardContainer.instanceId, null, null);
				break;
			case ToastType.LockedChestReceived:
				ChestService.UnlockingLink();
				break;
			case ToastType.ChestsCollected:
				KrakenScreenController.Instance.ShowDialog<ChestSelectionDialogController>();
				break;
		}
	}

	public void OnUserRewardContainersUpdate(Dictionary<int, UserRewardContainer> updatedUserRewards)
	{
		if (updatedUserRewards == null)
		{
			return;
		}

		foreach (var updatedUserReward in updatedUserRewards)
		{
			if (updatedUserReward.Value == null)
			{
				continue;
			}

			// oldState is null when the key is not yet stored as locked, which is how the checks
			// below tell a brand-new entry from a state change.
			UserRewardContainer.State? oldState = (this.lockedChests.ContainsKey(updatedUserReward.Key) ? this.lockedChests[updatedUserReward.Key].state : null);
			UserRewardContainer.State? newState = updatedUserReward.Value.state;

			if (newState == UserRewardContainer.State.COLLECTABLE && newState.HasValue)
			{
				if (oldState != UserRewardContainer.State.COLLECTABLE || !oldState.HasValue)
				{
					// Before the game has loaded, every entry that is collectable and was not
					// already stored as collectable gets a toast. After loading, only an entry
					// already stored in another state gets one, so a container that first arrives
					// collectable does not.
					if (!this.gameLoaded || oldState.HasValue)
					{
						var toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.UnlockingComplete, OnToastClick);
						toast.data = updatedUserReward.Value;
						toast.arguments = new object[] { updatedUserReward.Value.RewardContainer.name };
						EnqueueToast(toast);
					}
				}
			}

			Logging.Log("NOTIFY Updating Chest {0} to state {1} ({2}, {3})", updatedUserReward.Key, updatedUserReward.Value.state, this.lockedChests.ContainsKey(updatedUserReward.Key), this.chests.ContainsKey(updatedUserReward.Key));
			// This second round of toasts runs only after the game has loaded.
			if (this.gameLoaded)
			{
				ToastOverlayController<ToastType>.ToastNotification toast = null;

				if (updatedUserReward.Value.state != null)
				{
					// new locked chest/reward
					if (!this.lockedChests.ContainsKey(updatedUserReward.Key) || updatedUserReward.Value.count > this.lockedChests[updatedUserReward.Key].count)
					{
						// Only a LOCKED entry that is new or whose count went up gets this toast.
						if (updatedUserReward.Value.state == UserRewardContainer.State.LOCKED)
						{
							toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.LockedChestReceived, OnToastClick);
							// The sprite arrives later through the callback, which sets the icon
							// on the same toast object, possibly after it has been queued.
							AssetStore.Instance.GetChestSpriteAsync(
								toast, 
							    updatedUserReward.Value.RewardContainer.displayedAsset,
							    (chestSprite) => {
									toast.iconOverride = chestSprite;
								},
							    "Icon");
							// lockedChests still holds the old set here, so one slot is subtracted
							// for the incoming chest: a maximum of 4 with 2 stored shows 1.
							toast.arguments = new object[] { this.emptySlotsCount - 1, updatedUserReward.Value.RewardContainer.name };
						}
					}
				}
				else
				{
					// new rewards
					if (!this.chests.ContainsKey(updatedUserReward.Key) && !this.lockedChests.ContainsKey(updatedUserReward.Key) || this.chests.ContainsKey(updatedUserReward.Key) && updatedUserReward.Value.count > this.chests[updatedUserReward.Key].count)
					{
						// A key that is in neither dictionary, or is in chests with a higher
						// count, gets this toast. A key moving from lockedChests to chests gets
						// none.
						toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.ChestsCollected, OnToastClick);
						AssetStore.Instance.GetChestSpriteAsync(
							toast,
							updatedUserReward.Value.RewardContainer.displayedAsset,
							(chestSprite) => {
								toast.iconOverride = chestSprite;
							},
							"Icon");
					}
				}

				// toast stays null when none of the cases above matched.
				if (toast != null)
				{
					toast.data = updatedUserReward.Value;
					EnqueueToast(toast);
				}
			}
		}

		// Now actually update the lists (so that the toast checks use the correct data)
		ITransactional trx = new AggregatedTransactional(this.lockedChests, this.chests);
		// newTrx is true only when this call opened the transaction, and only then is it committed
		// here; otherwise the commit is left to whoever opened it.
		bool newTrx = trx.BeginTransaction();

		foreach (var updatedUserReward in updatedUserRewards)
		{
			// A null value means the server removed the entry, so it is dropped from both
			// dictionaries.
			if (updatedUserReward.Value == null)
			{
				this.chests.Remove(updatedUserReward.Key);
				this.lockedChests.Remove(updatedUserReward.Key);
				continue;
			}

			// Having a state moves the entry into lockedChests and out of chests; having none does
			// the reverse.
			if (updatedUserReward.Value.state != null)
			{
				this.lockedChests[updatedUserReward.Key] = updatedUserReward.Value;
				this.chests.Remove(updatedUserReward.Key);
			}
			else
			{
				this.lockedChests.Remove(updatedUserReward.Key);
				this.chests[updatedUserReward.Key] = updatedUserReward.Value;
			}
		}

		if (newTrx)
		{
			trx.CommitTransaction(false);
		}
	}

	/// <summary>
	/// Replaces the whole dictionary: a null unlocking leaves it empty, otherwise it holds one
	/// entry keyed by the reward container's instance id.
	/// </summary>
	public void OnUnlockingUpdate(Unlocking unlocking)
	{
		ITransactional trx = this.unlockings;
		bool newTrx = trx.BeginTransaction();

		this.unlockings.Clear();
		if (unlocking != null)
		{
			this.unlockings[unlocking.rewardContainerInstanceId] = unlocking;
		}

		if (newTrx)
		{
			trx.CommitTransaction(false);
		}
	}

	public void OnGameStateUpdate(GameState gameState)
	{
		this.OnUserRewardContainersUpdate(gameState.userRewardContainers);
		this.OnUnlockingUpdate(gameState.unlocking);
	}

	public bool CollectionAvailable()
	{
		return (GetCollectableChestId() > 0);
	}

	/// <summary>
	/// Returns the instance id of the first collectable entry in enumeration order, or 0 when there
	/// is none; CollectionAvailable reads 0 as none.
	/// </summary>
	public int GetCollectableChestId()
	{
		int collectableChestInstanceId = 0;

		foreach (var lockedChest in this.lockedChests.Values)
		{
			if (lockedChest.state != null && lockedChest.state.Value == UserRewardContainer.State.COLLECTABLE)
			{
				collectableChestInstanceId = lockedChest.instanceId;
				break;
			}
		}

		return collectableChestInstanceId;
	}

	/// <summary>
	/// True only when at least one locked entry exists and no unlocking is recorded.
	/// </summary>
	public bool UnlockingAvailable()
	{
		int lockedChestsCount = 0;

		foreach (var lockedChest in this.lockedChests.Values)
		{
			if (lockedChest.state != null && lockedChest.state == UserRewardContainer.State.LOCKED)
			{
				lockedChestsCount++;
			}
		}

		return (lockedChestsCount > 0 && this.unlockings.Count <= 0);
	}

	/// <summary>
	/// Finds a locked entry that has an unlocking record under its instance id; returns 0 when none
	/// matches.
	/// </summary>
	public int GetUnlockingRewardContainerInstanceId()
	{
		int unlockingRewardContainerInstanceId = 0;

		foreach (var lockedChest in this.lockedChests.Values)
		{
			if (lockedChest.state != null && lockedChest.state.Value == UserRewardContainer.State.LOCKED && this.unlockings.ContainsKey(lockedChest.instanceId))
			{
				unlockingRewardContainerInstanceId = lockedChest.instanceId;
				break;
			}
		}

		return unlockingRewardContainerInstanceId;
	}

	public bool CanStartUnlocking()
	{
		return (ChestStore.Instance.unlockings.Count <= 0);
	}
}
