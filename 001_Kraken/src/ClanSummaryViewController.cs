/*
 * Renders one row of a clan list: avatar, coloured tag and name, member count, and the join-state
 * button that applies. Setup stores the delegate and group, which ViewGroup and RequestJoinGroup
 * pass back to the delegate when their buttons fire. SetupInfo fills the display, and SetupActions
 * picks buttons from the GroupStore's membership and pending request.
 */
using JALMELIO.Extension;
using JALMELIO.Utility;
using Tacticsoft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ClanSummaryViewController : TableViewCell {
    public Image icon;
    public TextMeshProUGUI title;
    public TextMeshProUGUI memberCount;

    [Header("Actions")]
    public GameObject viewButton;
    public GameObject joinButton;
    public GameObject applyButton;
    public GameObject disabledJoinButton;
    public GameObject requestedButton;

    private IClanSummaryViewDelegate viewDelegate;
    private Group group;

    public void Setup(IClanSummaryViewDelegate viewDelegate, Group group) {
        this.viewDelegate = viewDelegate;
        this.group = group;
        SetupInfo(group);
        SetupActions(group);
    }

    public void ViewGroup() {
        viewDelegate.ViewGroup(group);
    }

    public void RequestJoinGroup() {
        Debug.LogError("RequestJoinGroup");
        viewDelegate.RequestJoinGroup(group);
    }

    /// <summary>
    /// The avatar loads asynchronously into icon, from the group's avatar id when set or from the
    /// default sprite otherwise. The title colour marks the player's own clan, and the count shows
    /// count/limit only when a limit exists.
    /// </summary>
    private void SetupInfo(Group group) {
        var colorAsset = SingletonBehaviour<AssetContainerController>.Instance.colorAsset;
        
        if (group.groupAvatarId != null) {            
            AssetStore.Instance.GetGroupSpriteAsync(this, group.groupAvatarId.Value, 
                (Sprite sprite) => {
                    icon.sprite = sprite;
                });
        } else {
            AssetStore.Instance.GetDefaultGroupSprite(this, 
                (Sprite sprite) => {
                    icon.sprite = sprite;
                });
        }

        var color = Singleton<GroupStore>.Instance.groupId == group.id ? colorAsset.textClan : colorAsset.textOther;
        title.text = string.Format((string)new LocalizedString("<color=#{0}>[{1}]</color> {2}"), 
            color.ToHex(), group.tag, group.name);

        if (group.memberLimit != null) {
            memberCount.text = string.Format((string)new LocalizedString("{0}/{1}"), group.memberCount, group.memberLimit);
        } else {
            memberCount.text = string.Format("{0}", group.memberCount);
        }
    }

    /// <summary>
    /// A player already in a clan sees none of the four join-state buttons; viewButton is not
    /// touched here. Otherwise, a pending request for this group shows only the requested button.
    /// Failing that, exactly one of join (allowJoin and autoAcceptJoin), apply (allowJoin only) or
    /// disabled (no allowJoin) shows.
    /// </summary>
    private void SetupActions(Group group) {
        if (Singleton<GroupStore>.Instance.isInGroup) {
            joinButton.SetActive(false);
            applyButton.SetActive(false);
            disabledJoinButton.SetActive(false);
            requestedButton.SetActive(false);
        } else {
            var requestedGroupId = Singleton<GroupStore>.Instance.requestedGroupId;
            if (requestedGroupId == null || (requestedGroupId.Value != group.id)) {
                var allowJoin = group.allowJoin;
                var autoAcceptJoin = group.autoAcceptJoin;

                joinButton.SetActive(allowJoin && autoAcceptJoin);
                applyButton.SetActive(allowJoin && !autoAcceptJoin);
                disabledJoinButton.SetActive(!allowJoin);
                requestedButton.SetActive(false);
            } else {
                joinButton.SetActive(false);
                applyButton.SetActive(false);
                disabledJoinButton.SetActive(false);
                requestedButton.SetActive(true);
            }
        }
    }
}
