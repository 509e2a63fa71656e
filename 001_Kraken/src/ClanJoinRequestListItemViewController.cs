/*
 * Fills one join-request row with the user's name, formatted power and avatar sprite. The row's
 * view, reject and accept actions pass the stored user to a delegate that handles each request.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Tacticsoft;

/// <summary>
/// A single row on clan join request list view.
/// </summary>
public class ClanJoinRequestListItemViewController : TableViewCell {
    [Header("Identifiers")]
    public Image userIcon;
    public TextMeshProUGUI userName;

    [Header("Stats")]
    public TextMeshProUGUI power;

    IClanJoinRequestUserViewDelegate viewDelegate;
    User user;

    /// <summary>
    /// This must run before any button action fires, because those actions read the delegate and
    /// user stored here.
    /// </summary>
    public void SetupWithUser(IClanJoinRequestUserViewDelegate viewDelegate, User user) {
        this.viewDelegate = viewDelegate;
        this.user = user;

        SetupInfo(user);
    }

    void SetupInfo(User user) {
        userName.text = user.username;

        var power = (user.power.HasValue ? user.power.Value : 0);
        this.power.text = KrakenUtility.FormatDecimal(power);

        // A user with no power value shows 0. A user whose avatar type is not AVATAR requests
        // asset id 0. The icon updates only when the async load calls back with a sprite.
        var avatarId = (user.avatarType == UserAvatarType.AVATAR) ? user.avatarId : 0;

        AssetStore.Instance.GetItemAssetAsync(this, avatarId, sprite => {
            userIcon.sprite = sprite;
        });
    }

    public void ViewUser() {
        viewDelegate.ViewUser(user);
    }

    public void Reject() {
        viewDelegate.Reject(user);
    }

    public void Accept() {
        viewDelegate.Accept(user);
    }
}
