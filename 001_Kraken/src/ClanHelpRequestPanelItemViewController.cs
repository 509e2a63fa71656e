/*
 * Pooled panel item showing one of the user's own help requests. Setup only stores the request and
 * role, so it must come before Load, which fills the avatar, rank icon, name, progress and timer
 * label. Unload clears the avatar and drops the asset queries made under this object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ClanHelpRequestPanelItemViewController : PoolableObject
{
    public Image memberAvatar;
    public Image memberRank;
    public TMP_Text memberName;
    public ProgressBar progressBar;
    public TMP_Text progressName;
    public TMP_Text timerName;

    private TimerHelpRequest request;
    private RoleInfo roleInfo;

    public void Setup(TimerHelpRequest request, RoleInfo roleInfo)
    {
        this.request = request;
        this.roleInfo = roleInfo;
    }

    public void Load()
    {
        // Non-item avatar types fall back to id 0 and the default sprite.
        var avatarId = request.avatarType == (int)AvatarType.ITEM ? request.avatarId : 0;
        AssetStore.Instance.GetItemAssetAsync(this, avatarId, delegate(Sprite sprite)
        {
            memberAvatar.sprite = sprite;
        }, "Default_Avatar");

        if (roleInfo == null) {
            memberRank.gameObject.SetActive(false);
        }
        else {
            memberRank.gameObject.SetActive(true);
            memberRank.sprite = roleInfo.icon;
        }
        memberName.text = request.username;

        // Progress
        var progress = 0f;
        // As in the list cell, progress stays 0 when there is no max count; otherwise, for
        // example, 1 of 4 helps gives 0.25.
        if (request.maxHelpCount > 0)
        {
            progress = ((float)request.HelpCount) / request.maxHelpCount;
        }
        progressBar.SetProgress(progress, false, 2f, true);
        progressName.text = string.Format(new LocalizedString("{0}/{1}"), request.HelpCount, request.maxHelpCount);

        // Timer
        timerName.text = string.Format(new LocalizedString("{0} {1}"), request.ActionName, request.TargetName);
    }

    public void Unload()
    {
        memberAvatar.sprite = null;
        // Releases asset queries keyed to this object, which is the owner passed to
        // GetItemAssetAsync in Load.
        AssetStore.Instance.ClearQueriedAssets(this);
    }
}
