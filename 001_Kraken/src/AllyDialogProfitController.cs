/*
 * Shows the player's uncollected gold from AllyStore as a profit footer, hidden when the amount is
 * zero. Collect asks ResourceManager to gather it and plays a reward burst.
 */
using JALMELIO;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class AllyDialogProfitController : MonoBehaviour
{
	public GameObject container;
	public TMP_Text profitText;
	public ButtonStyleController profitButton;
	public RewardBurstingCollectingAnimationControllerDriver profitButtonRewardAnimation;

	private GameObject parent;
	private long profit = 0;

	public void Setup(GameObject parent)
	{
		this.parent = parent;
		profit = AllyStore.Instance.unlootableResources.GetValueOrDefault(ResourceType.GOLD);
		profitText.text = KrakenUtility.FormatDecimal(profit);
		container.SetActive(profit > 0);
	}

	public void OnCollectClicked()
	{
		// Captured before the async call so the animation uses the amount set up at the last
		// Setup.
		long cachedProfit = profit;
		ResourceManager.CollectUnlootableResources(response =>
		{
			profitButtonRewardAnimation.PlayBurstingCollectingAnimation(new List<Reward> {
				new Reward(Reward.Type.RESOURCE, 1, (int)cachedProfit)
			});
		}, KrakenUtility.GetDefaultFailureCallback(parent));
	}
}
