/*
 * One inbox row. Setup fills in the sender, subject, trimmed message and time since sending, and
 * sets the icons and background from the read and replied flags. It reads the parent's trash
 * toggle to switch between the view and delete controls. The view button opens the mail dialog.
 * The delete button asks the mail store to remove this mail, with only a failure callback.
 */
using JALMELIO.UI;
using Newtonsoft.Json.Linq;
using TMPro;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

public class InboxDialogItemController : TableViewCell
{
    public Sprite unreadBackground;
    public Sprite readBackground;
    public Image background;

    public Button viewButton;
    public GameObject deleteContainer;

    public Image unreadIcon;
    public Image repliedIcon;
    
    public TMP_Text sender;
    public TMP_Text subject;
    public TMP_Text message;
    public TMP_Text timestamp;
    public GameObject viewIconContainer;

	/// <summary>
	/// Kept so that Setup can read the parent's trash toggle.
	/// </summary>
	private InboxDialogController parent;
	private Mail mail;
	
	public void Setup(InboxDialogController parent, Mail mail)
	{
		ColorAssetContainer colorAsset = AssetContainerController.Instance.colorAsset;

		this.parent = parent;
        this.mail = mail;	

        sender.text = KrakenUtility.FormatTagAndUsernameWithColor(mail.data.senderUsername, colorAsset.textClan, colorAsset.textOther);
        subject.text = mail.data.FormattedSubject;
		message.text = mail.data.FormattedMessage.Trim();
        timestamp.text = KrakenUtility.TimestampToTimeSince(mail.timestamp);

        bool replied = mail.data.replied;
        repliedIcon.gameObject.SetActive(replied);

        bool read = mail.data.read;
        // The unread icon shows only when the mail is neither read nor replied. An unread mail
        // that has a reply shows only the replied icon.
        unreadIcon.gameObject.SetActive(!read && !replied);

        background.sprite = read ? readBackground : unreadBackground;

        // Trash mode is read only here, so a change of the toggle shows only after the table
        // reloads this row.
        bool trashActive = parent.trashToggle.isOn;
        viewButton.interactable = !trashActive;
        viewIconContainer.SetActive(!trashActive);
        deleteContainer.SetActive(trashActive);
    }

    public void OnViewButtonClicked()
    {        
        KrakenScreenController.Instance.ShowDialog<InboxMailDialogController>(mail);
    }

    public void OnDeleteButtonClicked()
    {
        // No success callback is passed. Failures use the default handler.
        MailStore.Instance.RemoveMail(mail, null, KrakenUtility.GetDefaultFailureCallback());
    }

    private delegate void InboxDialogItemOnClickCallback(Mail mail);
}
