/*
 * Fills one table row with an ally's name, cost, avatar and three biome bonuses, and turns the
 * row's button clicks into profile, hire or drop requests. Setup stores the parent dialog, the row
 * index and the ally, and the click handlers read all three later. When a hire or drop completes,
 * the updated ally goes back to the parent together with the stored row index.
 */
using JALMELIO.UI;
using DG.Tweening;
using Facebook.Unity;
using Newtonsoft.Json.Linq;
using Tacticsoft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AllyDialogAllyItemController : TableViewCell
{
	public Image avatar;
	public TMP_Text username;
	public StatLayoutController cost;
	public StatLayoutController bonusOne;
	public StatLayoutController bonusTwo;
	public StatLayoutController bonusThree;
	public Button hireButton;
	public Button dropButton;

	private AllyDialogController parent;
	private int row;
	private Ally ally;

	public void Setup(AllyDialogController parent, int row, Ally ally)
	{
		this.parent = parent;
		this.row = row;
		this.ally = ally;

		var colorAsset = AssetContainerController.Instance.colorAsset;

		this.username.text = KrakenUtility.FormatUsernameWithColor(this.ally.username, this.ally.groupId, this.ally.groupTag, colorAsset.usernameOther, colorAsset.textClan, colorAsset.textOther);
		this.cost.statText = KrakenUtility.FormatDecimal(this.ally.cost);

		// Only avatars of type ITEM ask for their own item id; every other type asks for id 0,
		// with "Default_Avatar" passed as well.
		var avatarItemId = this.ally.avatarType == (int)AvatarType.ITEM ? this.ally.avatarId : 0;
		AssetStore.Instance.GetItemAssetAsync(this, avatarItemId, sprite =>
		{
		 	this.avatar.sprite = sprite;
		}, "Default_Avatar");

		var owned = this.ally.OwnedByMe;

		// Exactly one of the two buttons is visible, chosen by whether the current user already
		// owns this ally.
		this.hireButton.gameObject.SetActive(!owned);
		this.dropButton.gameObject.SetActive(owned);

		// The three bonus layouts are bound to biomes 3, 4 and 5 in that order, and the
		// multipliers below must follow the same order.
		this.bonusOne.SetBiome(3, true);
		this.bonusTwo.SetBiome(4, true);
		this.bonusThree.SetBiome(5, true);

		this.bonusOne.SetBonus(this.ally.biome3AttackMultiplier);
		this.bonusTwo.SetBonus(this.ally.biome4AttackMultiplier);
		this.bonusThree.SetBonus(this.ally.biome5AttackMultiplier);
	}

	public void OnViewButtonClicked()
	{
		ProfileService.ProfileLink(this.ally.userId);
	}

	public void OnHireButtonClicked()
	{
		AllyService.BuyAlly(this.parent.gameObject, this.ally, updatedAlly =>
		{
			// The row comes from the last Setup call, so the parent updates the row this cell was
			// set up for.
			this.parent.OnAllyUpdated(this.row, updatedAlly);
		});
	}

	public void OnDropButtonClicked()
	{
		AllyService.DropAlly(this.parent.gameObject, this.ally, updatedAlly =>
		{
			this.parent.OnAllyUpdated(this.row, updatedAlly);
		});
	}

	/// <summary>
	/// Only the three bonus layouts are cleaned here; the other fields are overwritten by the next
	/// Setup.
	/// </summary>
	public override void Clean()
	{
		this.bonusOne.Clean();
		this.bonusTwo.Clean();
		this.bonusThree.Clean();
	}
}
