/*
 * One slot in the unlock row, showing a locked chest, an unlocking chest with live timers, or an
 * empty slot. UpdateData always starts from Clean, which unbinds the timers, clears the badge and
 * drops asset queries, so a reused slot keeps nothing from its previous chest. Highlight moves the
 * chest art between the slot and an outside highlight parent.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ChestUnlockItem : MonoBehaviour
{
	[Header("Sub Components")]
	public Image chestIcon;

	public RectTransform scalePoint;

	public ChestBadgeDriver badgeDriver;

	[Space]
	public GameObject unlockHintContainer;

	public Text unlockHint;

	[Space]
	public GameObject progressBarForeground;

	public Text progressBarInternalText;

	public GameObject progressBarIcon;

	public ProgressBarTimerDriver progressBarTimerDriver;

	public ProgressBarStyleController progressBarStyleController;

	public ClippingTimerDriver clippingTimerDriver;

	[Header("Assets")]
	public Sprite emptySlotSprite;

	public void UpdateData(UserRewardContainer userRewardContainer)
	{
		Clean();
		if (userRewardContainer == null)
		{
			// A null chest leaves the slot showing the empty sprite, with the hint, timer and bar
			// hidden.
			chestIcon.sprite = emptySlotSprite;
			unlockHintContainer.gameObject.SetActive(false);
			clippingTimerDriver.gameObject.SetActive(false);
			progressBarStyleController.gameObject.SetActive(false);
			return;
		}
		AssetStore.Instance.GetChestSpriteAsync(this, userRewardContainer.RewardContainer.displayedAsset, delegate(Sprite chestSprite)
		{
			chestIcon.sprite = chestSprite;
			chestIcon.color = Color.white;
		});
		progressBarStyleController.gameObject.SetActive(true);
		// An entry in the unlockings map means a timer is running; the progress bar and the
		// clipping timer both follow the same tracker.
		if (Singleton<ChestStore>.Instance.unlockings.TryGetValue(userRewardContainer.instanceId, out Unlocking unlocking))
		{
			ChestUnlockingTimerTracker tracker = (ChestUnlockingTimerTracker)(object)SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.CHEST_UNLOCKING, userRewardContainer.instanceId);
			progressBarTimerDriver.enabled = true;
			progressBarTimerDriver.Setup(tracker);
			progressBarForeground.SetActive(value: true);
			progressBarIcon.SetActive(value: true);
			clippingTimerDriver.gameObject.SetActive(true);
			clippingTimerDriver.Setup(tracker);
			progressBarIcon.SetActive(true);
			unlockHintContainer.gameObject.SetActive(false);
			unlockHint.text = new LocalizedString("Unlocking");
		}
		else
		{
			clippingTimerDriver.gameObject.SetActive(false);
			progressBarForeground.SetActive(false);
			progressBarTimerDriver.enabled = false;
			progressBarStyleController.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_UPGRADING, ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_UPGRADING);
			progressBarIcon.SetActive(false);
			// Locked chests show their full unlock time, for example 7200 seconds as a two-hour
			// span; other states read Unlocked.
			progressBarInternalText.text = ((userRewardContainer.state.Value == UserRewardContainer.State.LOCKED) ? KrakenUtility.FormatTimeSpan(TimeSpan.FromSeconds(userRewardContainer.RewardContainer.unlockTime)) : "Unlocked");
			if (userRewardContainer.state.Value == UserRewardContainer.State.LOCKED)
			{
				unlockHintContainer.gameObject.SetActive(true);
				unlockHint.text = new LocalizedString("Unlock");
				// A locked chest gets a badge only while an unlock can start; other states always
				// get one.
				if (Singleton<ChestStore>.Instance.UnlockingAvailable())
				{
					badgeDriver.FilterId = userRewardContainer.instanceId;
				}
			}
			else
			{
				unlockHintContainer.gameObject.SetActive(false);
				badgeDriver.FilterId = userRewardContainer.instanceId;
			}
		}
	}

	public void Highlight(RectTransform highlightParent)
	{
		// With a parent, the art keeps its world position and then moves down one unit. Without
		// one, it returns to this slot and its anchored position is reset to zero.
		RectTransform rectTransform = ((highlightParent != null) ? highlightParent : (base.transform as RectTransform));
		scalePoint.SetParent(rectTransform, worldPositionStays: true);
		if (highlightParent == null)
		{
			scalePoint.anchoredPosition = Vector2.zero;
		}
		else
		{
			scalePoint.anchoredPosition += new Vector2(0f, -1f);
		}
	}

	public void Clean()
	{
		chestIcon.sprite = null;
		progressBarTimerDriver.Setup(null);
		clippingTimerDriver.Setup(null);
		badgeDriver.FilterId = -1;
		AssetStore.Instance.ClearQueriedAssets(this);
	}
}
