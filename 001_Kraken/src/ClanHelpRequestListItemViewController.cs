/*
 * Table cell for one clan member's help request. Setup fills the avatar, rank icon, name, help
 * progress and timer label from a TimerHelpRequest, and stores the key, request and delegate so
 * the button handlers can forward clicks to that delegate.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ClanHelpRequestListItemViewController : Tacticsoft.TableViewCell
{
    public CanvasGroup container;
    public Image memberAvatar;
    public Image memberRank;
    public TMP_Text memberName;
    public ProgressBar progressBar;
    public TMP_Text progressName;
    public TMP_Text timerName;
    public GradientButton helpButton;
    public GameObject overlay;

    private string requestKey;
    private TimerHelpRequest request;
    private IClanHelpRequestViewDelegate viewDelegate;

    public void Setup(IClanHelpRequestViewDelegate viewDelegate, string requestKey, TimerHelpRequest request, RoleInfo roleInfo)
    {
        this.viewDelegate = viewDelegate;
        this.requestKey = requestKey;
        this.request = request;

        // Alpha and scale are reset on every Setup so a reused cell starts fully visible at normal
        // size; the same container is handed to the delegate on help clicks.
        container.alpha = 1;
        container.transform.localScale = Vector3.one;

        // Only item avatars use their own id; any other avatar type asks for id 0 and falls back
        // to the default sprite.
        var avatarId = request.avatarType == (int)AvatarType.ITEM ? request.avatarId : 0;
        AssetStore.Instance.GetItemAssetAsync(viewDelegate, avatarId, delegate(Sprite sprite)
        {
            memberAvatar.sprite = sprite;
        }, "Default_Avatar");

        if (roleInfo == null) 
        {
            memberRank.gameObject.SetActive(false);
        }
        else 
        {
            memberRank.gameObject.SetActive(true);
            memberRank.sprite = roleInfo.icon;
        }

        memberName.text = request.username;

        // Progress
        var progress = 0f;
        // A zero max count leaves progress at 0 instead of dividing by zero; otherwise, for
        // example, 3 helps of 5 give 0.6.
        if (request.maxHelpCount > 0)
        {
            progress = ((float)request.HelpCount) / request.maxHelpCount;
        }
        progressBar.SetProgress(progress, false, 2f, true);
        progressName.text = string.Format(new LocalizedString("{0}/{1}"), request.HelpCount, request.maxHelpCount);

        // Timer
        timerName.text = string.Format(new LocalizedString("{0} {1}"), request.ActionName, request.TargetName);

        // A full request disables the help button and shows the overlay on top of the cell.
        var actionable = request != null && (!request.Full);
        helpButton.Actionable = actionable;
        overlay.SetActive(!actionable);
    }

    public void OnHelpButtonClicked()
    {
        // Clicks that arrive before Setup, or with an empty key, are ignored.
        if (viewDelegate != null && !string.IsNullOrEmpty(requestKey) && request != null)
        {
            viewDelegate.OnHelpClicked(requestKey, request, container);
        }
    }

    public void OnAvatarButtonClicked()
    {
        if (viewDelegate != null && request != null)
        {
            viewDelegate.OnAvatarClicked(request);
        }
    }
}
