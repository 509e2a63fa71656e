/*
 * Dialog showing a single mail. Setup builds the sender, the subject and a body made of the
 * message, its local time in small meta-coloured text, and, when there is one, the quoted parent
 * message. OnShow marks the mail read. Reply opens the compose modal with this mail. Delete shows
 * a loading popup and removes the mail. On success it hides the popup and this dialog. On failure
 * it hides the popup, logs and shows an error popup. Clicking the sender opens their profile.
 */
using JALMELIO.Extension;
using JALMELIO.UI;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;

public class InboxMailDialogController : KrakenDialogController
{
	public TMP_Text sender;	
    public TMP_Text subject;
    public TMP_Text message;

    private Mail mail;

    public override void Setup(params object[] args)
    {
        ColorAssetContainer colorAsset = AssetContainerController.Instance.colorAsset;

		// With the wrong argument count only an error is logged, and mail keeps its previous
		// value.
		if (args.Length != 1)
        {
            JALMELIO.Utility.Logging.LogError("{0}: 1 parameter expected [Mail mail], got {1}", JALMELIO.Utility.Logging.GetLogPrefix(this), args.Length);
        }
        else
        {
            // This direct cast throws if the argument is not a Mail.
            mail = (Mail)args[0];

            sender.text = KrakenUtility.FormatTagAndUsernameWithColor(mail.data.senderUsername, colorAsset.textClan, colorAsset.textOther);
            subject.text = mail.data.FormattedSubject;

            string time = KrakenUtility.TimestampToLocalTime(mail.timestamp);
            // Message, three line breaks, then the timestamp at size 20 in the meta colour.
            string text = string.Format("{0}\n\n\n<size=20><color=#{1}>{2}</color></size>", mail.data.FormattedMessage, colorAsset.textMeta.ToHex(), time);

            if (mail.data.parentMessage != null)
            {
                string previousTime = string.Format((LocalizedString) "On {0}, you wrote:", KrakenUtility.TimestampToLocalTime(mail.data.parentMessage.timestamp));
                // Appends "On <time>, you wrote:" at size 20 and the parent message in the minor
                // colour below the current text.
                text = string.Format("{0}\n\n\n<size=20>{1}</size>\n\n<color=#{2}>{3}</color>", text, previousTime, colorAsset.textMinor.ToHex(), mail.data.parentMessage.FormattedMessage);
            }

            message.text = text;
        }
    }

    public override void OnShow()
    {
        // Marking as read uses no success callback, and failures go to the default handler.
        MailStore.Instance.MarkMailRead(mail, null, KrakenUtility.GetDefaultFailureCallback(null, null, null, true));
    }

    public void OnReplyButtonClicked()
    {
        KrakenScreenController.Instance.ShowModal<InboxComposeModalController>(mail);
    }

    public void OnDeleteButtonClicked()
    {
        // The loading popup stays until either callback below hides it.
        KrakenScreenController.Instance.ShowPopup<LoadingPopupController>((LocalizedString) "Deleting Message…");

        MailStore.Instance.RemoveMail(mail, delegate (JObject data)
		{
            KrakenScreenController.Instance.HidePopup<LoadingPopupController>();
            KrakenScreenController.Instance.HideDialog<InboxMailDialogController>();
		}, KrakenUtility.GetDefaultFailureCallback(null, delegate (JObject data, string errorMessage)
        {
            KrakenScreenController.Instance.HidePopup<LoadingPopupController>();

            KrakenUtility.LogFailure(data, errorMessage);
            KrakenScreenController.Instance.ShowPopup<ConfirmPopupController>((LocalizedString) "Error", (LocalizedString) "Could not delete message.", null, (LocalizedString) "OK", null);
        }, null, true));
    }

    public void OnSenderClicked()
    {
        // The mail is null until Setup succeeds, so a click before that does nothing.
        if (mail != null)
        {
            ProfileService.ProfileLink(mail.data.senderUserId);
        }
    }
}
