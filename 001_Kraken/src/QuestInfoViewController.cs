/*
 * Holds the quest-info HUD widgets and resets them. Clean hides the timer, rank, tier and expiry
 * widgets, zeroes the badge, detaches the timer driver, and restores the progress bar's default
 * text and decimal display. Awake calls Clean, so the view starts empty.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class QuestInfoViewController : MonoBehaviour
{
	[Header("Controller")]
	public EventQuestHudController controller;

	[Space]
	public ProgressBarStyleController progressBarStyle;

	public Image progressBarForeground;

	public TextMeshProUGUI progressBarText;

	[Space]
	public Image timerIcon;

	public BaseTextTimerDriver timerDriver;

	[Space]
	public DummyBadgeDriver badgeDriver;

	[Space]
	public GameObject competitionRankContainer;

	public Image competitionTierImage;

	public Image competitionRankImage;

	public TextMeshProUGUI competitionRankText;

	public GameObject competitionExpiryTimerContainer;

	public BaseTimerTextController competitionExpiryTimer;

	private void Awake()
	{
		Clean();
	}

	public void Clean()
	{
		// The progress bar is switched on before its text override and display style are reset,
		// then switched off at the end, leaving it hidden but configured.
		progressBarStyle.gameObject.SetActive(true);
		progressBarStyle.ClearTextOverride();
		progressBarStyle.SetDisplayStyle(ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_DECIMAL);
		progressBarText.gameObject.SetActive(true);
		timerIcon.gameObject.SetActive(false);
		timerDriver.Setup(null, null);
		timerDriver.gameObject.SetActive(false);
		badgeDriver.SetCount(0);
		competitionRankContainer.SetActive(false);
		competitionTierImage.gameObject.SetActive(false);
		competitionRankImage.gameObject.SetActive(false);
		competitionRankText.gameObject.SetActive(false);
		competitionExpiryTimerContainer.gameObject.SetActive(false);
		progressBarStyle.gameObject.SetActive(false);
	}
}
