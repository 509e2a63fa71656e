/*
 * Context tray that shows one chosen chest: its title, one action state, and previews of its
 * rewards. Setup first runs Clean, which empties the reward pool and hides the tray. It then picks
 * one state by priority: an unlocking chest shows a speedup timer, a locked one shows the unlock
 * button with its time, and an unowned buyable one shows the buy cost. Any other chest shows its
 * name only.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ChestSelectionContextTray : MonoBehaviour
{
	[Header("Components")]
	public Text headerText;

	[Header("Reward Dislays")]
	public ObjectPool rewardPreviewPool;

	public Transform rewardPreviewParent;

	[Header("Unlock State")]
	public GameObject unlockButtonContainer;

	public ButtonCostDriver unlockCostDisplay;

	public Text unlockTimeCostDisplay;

	[Header("Speedup State")]
	public ButtonStyleTimerDriver costTimerDriver;

	[Header("Buy State")]
	public ButtonCostDriver buyCostDisplay;

	private UserRewardContainer userRewardContainer;

	public void Setup(UserRewardContainer userRewardContainer)
	{
		Clean();
		this.userRewardContainer = userRewardContainer;
		base.gameObject.SetActive(true);
		// An unlocking entry wins over the state field, so a chest that is already unlocking never
		// offers Unlock again.
		if (Singleton<ChestStore>.Instance.unlockings.ContainsKey(userRewardContainer.instanceId))
		{
			headerText.text = userRewardContainer.RewardContainer.name;
			ChestUnlockingTimerTracker tracker = (ChestUnlockingTimerTracker)(object)SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.CHEST_UNLOCKING, userRewardContainer.instanceId);
			// All three button callbacks request the same speedup for this tracker.
			costTimerDriver.Setup(tracker, null, null, delegate
			{
				ChestService.UnlockingSpeedup(base.gameObject, tracker);
			}, delegate
			{
				ChestService.UnlockingSpeedup(base.gameObject, tracker);
			}, delegate
			{
				ChestService.UnlockingSpeedup(base.gameObject, tracker);
			});
			costTimerDriver.gameObject.SetActive(true);
			unlockButtonContainer.gameObject.SetActive(false);
			buyCostDisplay.gameObject.SetActive(false);
		}
		else if (userRewardContainer.state.HasValue && userRewardContainer.state.Value == UserRewardContainer.State.LOCKED)
		{
			headerText.text = $"Unlock {userRewardContainer.RewardContainer.name}?";
			costTimerDriver.gameObject.SetActive(false);
			unlockButtonContainer.gameObject.SetActive(true);
			unlockCostDisplay.Setup(0, 0, 0, 0, 0, "Unlock");
			// Example: an unlockTime of 3600 is formatted as a one-hour span.
			unlockTimeCostDisplay.text = KrakenUtility.FormatTimeSpan(TimeSpan.FromSeconds(userRewardContainer.RewardContainer.unlockTime));
			buyCostDisplay.gameObject.SetActive(false);
		}
		else if (userRewardContainer.count == 0 && userRewardContainer.RewardContainer.costPoints > 0)
		{
			// Reached only for a chest that is not owned (count 0) and costs points, such as the
			// grid's placeholder entries.
			headerText.text = $"Buy {userRewardContainer.RewardContainer.name}?";
			costTimerDriver.gameObject.SetActive(false);
			unlockButtonContainer.gameObject.SetActive(false);
			buyCostDisplay.gameObject.SetActive(true);
			ButtonCostDriver buttonCostDriver = buyCostDisplay;
			int costPoints = userRewardContainer.RewardContainer.costPoints;
			buttonCostDriver.Setup(0, 0, 0, 0, costPoints);
		}
		else
		{
			headerText.text = $"{userRewardContainer.RewardContainer.name}";
			costTimerDriver.gameObject.SetActive(false);
			unlockButtonContainer.gameObject.SetActive(false);
			buyCostDisplay.gameObject.SetActive(false);
		}
		// Previews come from the pool and are handed back by the next Clean.
		if (userRewardContainer.RewardContainer.rewardDescriptions != null)
		{
			foreach (RewardDescription rewardDescription in userRewardContainer.RewardContainer.rewardDescriptions)
			{
				ChestRewardPreviewItem objectFromPool = rewardPreviewPool.GetObject<ChestRewardPreviewItem>();
				objectFromPool.Setup(rewardDescription);
				objectFromPool.transform.SetParent(rewardPreviewParent, false);
			}
		}
	}

	public void Clean()
	{
		userRewardContainer = null;
		// Unbinds the timer so the previous chest's tracker no longer drives the button.
		costTimerDriver.Setup(null);
		rewardPreviewPool.Reset();
		base.gameObject.SetActive(false);
	}

	/// <summary>
	/// True while a chest is shown; Clean sets it back to false.
	/// </summary>
	public bool IsSetup()
	{
		return userRewardContainer != null;
	}
}
