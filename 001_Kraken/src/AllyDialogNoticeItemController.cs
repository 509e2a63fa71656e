/*
 * Fills one ally notice row. For hire, drop, refund and sold notices it picks a gain or loss icon,
 * the user and avatar shown, the message, and up to two stat layouts. It also stores which user
 * the view button opens; other notice types only get their timestamp.
 */
using JALMELIO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Tacticsoft;

public class AllyDialogNoticeItemController : TableViewCell
{
    public Image avatar;
	public TMP_Text username;
	public Image actionIcon;
	public TMP_Text message;
	public TMP_Text timestamp;
	public StatLayoutController leftLayout;
	public StatLayoutController rightLayout;
	public Sprite gainSprite;
	public Sprite lossSprite;

	/// <summary>
	/// User opened by the view button; null for refunds, where the button does nothing.
	/// </summary>
	private int? actionUserId = null;

	private ColorAssetContainer colorAsset => AssetContainerController.Instance.colorAsset;

	public void Setup(Notice notice)
	{
		timestamp.text = KrakenUtility.TimestampToTimeSince(notice.timestamp);

		if (notice.type == NoticeType.ALLY_HIRE)
		{
			actionIcon.sprite = gainSprite;
			actionUserId = notice.ownerUserId;
			username.text = KrakenUtility.FormatTagAndUsernameWithColor(notice.ownerUsername, colorAsset.textClan, colorAsset.textOther);
			SetAvatar(notice.ownerAvatarType, notice.ownerAvatarId);
			message.text = (string)new LocalizedString("Hired you as an ally!");
			// Value change is cost minus previousCost; 1200 against 1000 shows +200 in gold.
			long attackPowerChange = notice.cost - notice.previousCost;
			SetValue(leftLayout, (string)new LocalizedString("My Value:"), attackPowerChange, false, true);
			SetValue(rightLayout, (string)new LocalizedString("Profit:"), notice.profit);
		}
		else if (notice.type == NoticeType.ALLY_DROP)
		{
			actionIcon.sprite = lossSprite;
			actionUserId = notice.ownerUserId;
			username.text = KrakenUtility.FormatTagAndUsernameWithColor(notice.ownerUsername, colorAsset.textClan, colorAsset.textOther);
			SetAvatar(notice.ownerAvatarType, notice.ownerAvatarId);
			message.text = (string)new LocalizedString("Dropped you as an ally!");
			long attackPowerChange = notice.cost - notice.previousCost;
			// Drops show the same change in loss style: red gradient and no added plus sign.
			SetValue(leftLayout, (string)new LocalizedString("My Value:"), attackPowerChange, true);
			rightLayout.gameObject.SetActive(false);
		}
		else if (notice.type == NoticeType.ALLY_REFUND)
		{
			actionIcon.sprite = lossSprite;
			actionUserId = null;
			username.text = KrakenUtility.FormatTagAndUsernameWithColor(notice.allyUsername, colorAsset.textClan, colorAsset.textOther);
			SetAvatar(notice.allyAvatarType, notice.allyAvatarId);
			message.text = (string)new LocalizedString("Reset");
			SetValue(leftLayout, (string)new LocalizedString("Refund:"), notice.refund);
			rightLayout.gameObject.SetActive(false);
		}
		else if (notice.type == NoticeType.ALLY_SOLD)
		{
			actionIcon.sprite = lossSprite;
			actionUserId = notice.allyUserId;
			username.text = KrakenUtility.FormatTagAndUsernameWithColor(notice.allyUsername, colorAsset.textClan, colorAsset.textOther);
			SetAvatar(notice.allyAvatarType, notice.allyAvatarId);
			message.text = string.Format((string)new LocalizedString("Hired away by\n{0}"), KrakenUtility.FormatTagAndUsernameWithColor(notice.ownerUsername, colorAsset.textClan, colorAsset.textOther));
			SetValue(leftLayout, (string)new LocalizedString("Refund:"), notice.refund);
			SetValue(rightLayout, (string)new LocalizedString("Profit:"), notice.profit);
		}
	}

	public void OnViewButtonClicked()
	{
		if (actionUserId != null)
		{
			ProfileService.ProfileLink((int)actionUserId);
		}
	}

    /// <summary>
    /// Only an item avatar, with both values other than Notice.NULL, uses avatarId. Every other
    /// case requests item 0 together with the "Default_Avatar" name.
    /// </summary>
    private void SetAvatar(int avatarType, int avatarId)
	{
		int itemId = 0;
		if (avatarType != Notice.NULL && avatarType == (int)AvatarType.ITEM && avatarId != Notice.NULL)
		{
			itemId = avatarId;
		}
		AssetStore.Instance.GetItemAssetAsync(this, itemId, sprite =>
		{
			avatar.sprite = sprite;
		}, "Default_Avatar");
	}

	/// <summary>
	/// Adds a plus only when showSign is set and isLoss is not; the gradient is red for losses and
	/// gold otherwise. The layout is re-activated because drop and refund notices hide the right
	/// layout on reused cells.
	/// </summary>
	private void SetValue(StatLayoutController layout, string label, long stat, bool isLoss = false, bool showSign = false)
	{
		string format = showSign && !isLoss ? (string)new LocalizedString("+{0}") : "{0}";
		layout.labelText = label;
		layout.statText = string.Format(format, KrakenUtility.FormatDecimal(stat, true, false));
		layout.tmpStat.colorGradientPreset = isLoss ? colorAsset.redGradient : colorAsset.goldGradient;
		layout.gameObject.SetActive(true);
	}
}
