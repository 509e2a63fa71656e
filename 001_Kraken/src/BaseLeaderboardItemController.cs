/*
 * Fills one leaderboard table cell from a LeaderboardViewItem and opens details when the cell's
 * button is pressed. UpdateWithInfo sets the frame, rank, texts and icons, and stores the detail
 * type and id. OnDetailButtonClicked later uses the stored values to open either a group dialog or
 * a user profile. The two static helpers format group and user names through the same colored-name
 * routine.
 */
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class BaseLeaderboardItemController : TableViewCell {

    public enum DetailType {
        NONE,
        USER,
        GROUP
    }

    public class LeaderboardViewItem {
        public bool ownItem;
        /// <summary>
        /// A null rank is shown as "N/A".
        /// </summary>
        public int? rank;
        public string title;
        public string subtitle;
        public Sprite leftIcon;
        public Sprite rightIcon;
        public DetailType detailType;
        /// <summary>
        /// Group id or user id, depending on detailType; it is ignored when detailType is NONE.
        /// </summary>
        public int detailId;
    }

    [Header("Background and Frame")]
    public GameObject ownItemView;
    public GameObject otherItemView;

    [Header("Content")]
    public TMP_Text rank;
    public TMP_Text title;
    public TMP_Text subtitle;
    
    [Header("Icons")]
    public Image leftIcon;
    public Image rightIcon;
    public float userIconScaleSize;
    public float groupIconScaleSize;

    [Header("Detail Button")]
    public Image detailArrow;
    public Button detailButton;

    protected DetailType detailType;
    protected int detailId;

    public void UpdateWithInfo(LeaderboardViewItem viewItem) {
        ownItemView.SetActive(viewItem.ownItem);
        otherItemView.SetActive(!viewItem.ownItem);

        if (viewItem.rank != null) {
            // Formats the rank through KrakenUtility.FormatDecimal and adds a trailing period,
            // e.g. rank 3 gives "3.".
            rank.text = string.Format(new LocalizedString("{0}."), KrakenUtility.FormatDecimal(viewItem.rank.Value));
        } else {
            rank.text = new LocalizedString("N/A");
        }

        title.text = viewItem.title;
        subtitle.text = viewItem.subtitle;

        // Group icons and user icons are scaled by different inspector values; NONE uses the user
        // scale.
        if (viewItem.detailType == DetailType.GROUP) { 
            leftIcon.gameObject.transform.localScale = new Vector3(groupIconScaleSize, groupIconScaleSize, groupIconScaleSize);
        } else {
            leftIcon.gameObject.transform.localScale = new Vector3(userIconScaleSize, userIconScaleSize, userIconScaleSize);
        }

        if (viewItem.leftIcon != null) {
            leftIcon.overrideSprite = viewItem.leftIcon;
        } else {
            // A null overrideSprite makes the Image fall back to its own sprite, so a pooled cell
            // drops the previous item's icon.
            leftIcon.overrideSprite = null;
        }

        if (viewItem.rightIcon != null) {
            rightIcon.gameObject.SetActive(true);
            rightIcon.sprite = viewItem.rightIcon;
        } else {
            rightIcon.gameObject.SetActive(false);
        }

        // Stored for OnDetailButtonClicked; the arrow and the button are hidden when no detail is
        // available.
        detailType = viewItem.detailType;
        detailId = viewItem.detailId;
        detailArrow.gameObject.SetActive(detailType != DetailType.NONE);
        detailButton.gameObject.SetActive(detailType != DetailType.NONE);
    }

    /// <summary>
    /// GROUP shows an activity indicator while the group loads, stops it on success and then opens
    /// the clan dialog; failures go to the default failure callback for this object. USER opens the
    /// profile link directly, and NONE does nothing.
    /// </summary>
    public virtual void OnDetailButtonClicked() {
        switch (detailType) {
            case DetailType.GROUP: {
                ActivityIndicatorController.StartActivityIndicator(gameObject);
                var failureCallback = KrakenUtility.GetDefaultFailureCallback(gameObject);
                GroupManager.GetGroup(detailId, group => {
                    ActivityIndicatorController.StopActivityIndicator(gameObject);
                    KrakenScreenController.Instance.ShowDialog<ClanInfoDialogController>(group);
                }, failureCallback);
                break;
            }
            case DetailType.USER: {
                ProfileService.ProfileLink(detailId);
                break;
            }
        }
    }
    
    /// <summary>
    /// Both helpers pass the same leaderboard, clan and other colors from the shared color asset to
    /// KrakenUtility.FormatUsernameWithColor.
    /// </summary>
    public static string FormatGroupName(string groupName, int? groupId, string groupTag) {
        ColorAssetContainer asset = AssetContainerController.Instance.colorAsset;
        return KrakenUtility.FormatUsernameWithColor(groupName, groupId, groupTag, asset.leaderboardUsername, asset.textClan, asset.textOther);
    }
    
    public static string FormatUserName(string username, int? groupId, string groupTag) {
        ColorAssetContainer asset = AssetContainerController.Instance.colorAsset;
        return KrakenUtility.FormatUsernameWithColor(username, groupId, groupTag, asset.leaderboardUsername, asset.textClan, asset.textOther);
    }
}
