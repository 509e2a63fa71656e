/*
 * Shows one reward or cost as a signed, formatted amount with an icon and, optionally, a resource
 * name. Setup picks the first nonzero amount among the arguments. When every amount is zero, it
 * shows "Free!" and hides the icon. Icons are requested with this component as owner and are
 * released when it is disabled.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using JALMELIO.Extension;

public class SimpleResourceDisplay : MonoBehaviour
{
	[Header("Components")]
	public Text amount;
	public TextMeshProUGUI amountText;
	public Image icon;

	[Header("Optional")]
	public Text name;

	[Header("Settings")]
	public bool alwaysSigned = true;

	/// <summary>
	/// Setup with resources and/or points. Set the UI to a proper value and return whether it's free
	/// </summary>
	/// <returns><c>true</c>, if there is no cost, <c>false</c> otherwise.</returns>
	/// <param name="res1">Res1 reward</param>
	/// <param name="res2">Res2 reward</param>
	/// <param name="res3">Res3 reward</param>
	/// <param name="res4">Res4 reward</param>
	/// <param name="points">Points reward</param>
	public bool Setup(long res1 = 0, long res2 = 0, long res3 = 0, long res4 = 0, long points = 0)
	{
		Reward.Type rewardType = Reward.Type.NONE;
		int rewardID = 0;
		long rewardAmount = 0;

		// Priority order is res1, res2, res3, res4, then points. For example, Setup(0, 50, 30)
		// shows resource 2 as "+50" and ignores res3.
		if (res1 != 0)
		{
			rewardType = Reward.Type.RESOURCE;
			rewardID = 1;
			rewardAmount = res1;
		}
		else if (res2 != 0)
		{
			rewardType = Reward.Type.RESOURCE;
			rewardID = 2;
			rewardAmount = res2;
		}
		else if (res3 != 0)
		{
			rewardType = Reward.Type.RESOURCE;
			rewardID = 3;
			rewardAmount = res3;
		}
		else if (res4 != 0)
		{
			rewardType = Reward.Type.RESOURCE;
			rewardID = 4;
			rewardAmount = res4;
		}
		else if (points != 0)
		{
			rewardType = Reward.Type.JEWEL;
			rewardID = 0;
			rewardAmount = points;
		}

		if (rewardType != Reward.Type.NONE)
		{
			string valueFormat;
			// Zero counts as non-negative, but it only gets here when its type is chosen, and that
			// never happens for zero.
			if (rewardAmount >= 0)
			{
				if (alwaysSigned)
				{
					valueFormat = (LocalizedString)"+{0}";
				}
				else
				{
					valueFormat = "{0}";
				}
			}
			else
			{
				valueFormat = (LocalizedString)"-{0}";
			}
			string value = string.Format(valueFormat, KrakenUtility.FormatDecimal(rewardAmount, true, true));
			if (amount != null)
			{
				amount.text = value;
			}
			if (amountText != null)
			{
				amountText.text = value;
			}

			icon.gameObject.SetActive(true);
			icon.sprite = AssetStore.Instance.GetRewardIconAsset(this, rewardType, rewardID, SizeVarientSprite.Size.SMALL);

			if (name != null)
			{
				icon.gameObject.SetActive(true);
				name.text = TechTreeStore.Instance.techTree.strings.generic.GetValueOrDefault(GenericStrings.GetResourceName(rewardID), string.Empty);
			}
			// False tells the caller there is a nonzero amount, meaning a cost.
			return false;
		}
		else
		{
			string value =(LocalizedString)"Free!";
			if (amount != null)
			{
				amount.text = value;
			}
			if (amountText != null)
			{
				amountText.text = value;
			}

			// The icon is hidden, but a jewel sprite is still assigned, so the icon has a sprite
			// if it is shown later.
			icon.gameObject.SetActive(false);
			icon.sprite = AssetStore.Instance.GetRewardIconAsset(this, Reward.Type.JEWEL, 1, SizeVarientSprite.Size.SMALL);

			if (name != null)
			{
				icon.gameObject.SetActive(false);
				name.text = TechTreeStore.Instance.techTree.strings.generic.GetValueOrDefault(GenericStrings.RESOURCE_POINTS_NAME, string.Empty);
			}
			return true;
		}
	}

	/// <summary>
	/// Releases every asset queried with this display as owner.
	/// </summary>
	void OnDisable()
	{
		AssetStore.Instance.ClearQueriedAssets(this);
	}
}
