/*
 * Composes an inbox mail. Setup reads one of three argument shapes (a Mail to reply to, a
 * recipient name, or recipient, reported user and body), and SetupMail fills and locks the fields
 * to match. OnAnyInputChanged keeps the send sprite and the canHide flag in step with the text,
 * and WillHide uses that flag to block closing while a message is typed. OnSendButtonClicked
 * validates the fields, completes the subject and sends through MessageManager, closing on success
 * or unlocking the fields on failure.
 */
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using JALMELIO;

public class InboxComposeModalController : KrakenModalController
{
	public NativeInputField recipientInput;
	public NativeInputField subjectInput;
	public NativeInputField messageInput;
	public Button sendButton;
	public Sprite sendSprite;
	public Sprite disabledSendSprite;

    private static string replySubjectPrefix = new LocalizedString("Re: ");
	/// <summary>
	/// Recipient name that marks feedback and user reports; it fixes the subject both when the form
	/// is filled and when it is sent.
	/// </summary>
	public const string FEEDBACK_RECIPIENT = "Game Support Team";

	// startup params
	private string recipient;
	/// <summary>
	/// Set only by the three-argument Setup; while set, every field stays read-only and the sent
	/// subject names this user.
	/// </summary>
	private User reportUser;
	private string bodyMsg;
	private Mail parentMail;

	// hiding is locked if modal has content to discard
	private bool canHide;

	private const float MAX_MESSAGE_HEIGHT = 9999f;

	public override void Setup(params object[] args)
	{
		// Reset so values from an earlier use do not carry over; any other argument count leaves
		// all four null and opens a blank form.
		parentMail = null;
		recipient = null;
		reportUser = null;
		bodyMsg = null;

		if (args.Length == 1)
		{
			// GetType compares exact types, so an argument of any other type falls through and
			// leaves the form blank.
			if (args[0].GetType() == typeof(Mail))
			{
				parentMail = (Mail)args[0];
				// A reply is addressed to the original sender.
				recipient = parentMail.data.senderUsername;
			}
			else if (args[0].GetType() == typeof(string))
			{
				recipient = (string)args[0];
			}
		}
		else if (args.Length == 3)
		{
			recipient = (string)args[0];
			reportUser = (User)args[1];
			bodyMsg = (string)args[2];
		}

		SetupMail();
	}

	private void SetupMail()
	{
		ColorAssetContainer colors = SingletonBehaviour<AssetContainerController>.Instance.colorAsset;
		string recipientText = string.Empty;


		if (recipient != null)
		{
			recipientText = KrakenUtility.FormatTagAndUsernameWithColor(recipient, colors.textClan, colors.textOther);
			// A preset recipient cannot be edited.
			recipientInput.interactable = false;
			recipientInput.text = recipient;
		}
		else
		{
			recipientInput.interactable = true;
			recipientInput.text = string.Empty;
		}

		if (parentMail != null)
		{
			// Adds the prefix only once: with "Re: " as the prefix, "Hi" becomes "Re: Hi", while
			// "Re: Hi" stays unchanged.
			if (!parentMail.data.subject.StartsWith(replySubjectPrefix))
			{
				subjectInput.text = string.Format("{0}{1}", replySubjectPrefix, parentMail.data.subject);
			}
			else
			{
				subjectInput.text = parentMail.data.subject;
			}
			subjectInput.interactable = true;
		}
		else if (recipient == FEEDBACK_RECIPIENT)
		{
			if (reportUser == null)
			{
				subjectInput.text = new LocalizedString("Feedback");
			}
			else
			{
				subjectInput.text = string.Format(new LocalizedString("Report User: {0}"), reportUser.username);
			}
			// Feedback and report subjects are fixed; the real subject is built again at send
			// time.
			subjectInput.interactable = false;
		}
		else
		{
			subjectInput.text = string.Empty;
			subjectInput.interactable = true;
		}

		messageInput.text = (bodyMsg != null) ? bodyMsg : string.Empty;

		// update send button to correct state
		OnAnyInputChanged(null);
	}

	public override void OnShow()
	{
		base.OnShow();

		// Starts closable even if Setup prefilled a body; the next text change recomputes the
		// flag.
		canHide = true;

		// start with modal interactable
		SetInteractable(true);

		// For a reply, focus goes straight to the message body.
		if (parentMail != null)
		{
			messageInput.Select();
			messageInput.ActivateInputField();
		}
	}

	public override void OnHide()
	{
		// lock modal interaction so no button events can be called
		SetInteractable(false);
		base.OnHide();
	}

	public override bool WillHide()
	{
		// Hiding is allowed only while canHide is true, which a non-empty message turns off.
		return canHide;
	}

	public override void OnBack()
	{
		// Each deliberate close path (empty message, confirmed discard, successful send) goes
		// through here, so WillHide no longer blocks it.
		canHide = true;
		base.OnBack();
	}

	public void OnAnyInputChanged(string str)
	{
		// Trimming means a message of only spaces counts as empty: it shows the disabled sprite
		// and allows closing. Only the sprite changes; sending is checked again on click.
		string recipientText = recipientInput.text.Trim();
		string messageText = messageInput.text.Trim();

		// check send button status
		bool canSend = !string.IsNullOrEmpty(recipientText) && !string.IsNullOrEmpty(messageText);

		((Image)sendButton.targetGraphic).sprite = canSend ? sendSprite : disabledSendSprite;

		// message empty allows closing modal
		canHide = string.IsNullOrEmpty(messageText);
	}

	public void OnCloseButtonClicked()
	{
		// close immediately if message empty
		if (canHide)
		{
			OnBack();
		}
		else
		{
			// Fields stay locked while the discard prompt is open; Cancel unlocks them, and
			// Discard closes through OnBack.
			SetInteractable(false);
			KrakenScreenController.Instance.ShowPopup<ConfirmPopupController>(
					null,
					new LocalizedString("Discard Message?"),

					new LocalizedString("Cancel"),
					new LocalizedString("Discard"),
					new System.Action<bool>((bool confirmed) =>
					{
						// lock in intended close
						if (confirmed)
						{
							OnBack();
						}
						else
						{
							SetInteractable(true);
						}
					}));
		}
	}

	public void OnSendButtonClicked()
	{
		SetInteractable(false);

		string recipientText = recipientInput.text.Trim();
		string subjectText = subjectInput.text.Trim();
		string bodyText = messageInput.text.Trim();
		// -1 marks a new message rather than a reply.
		int mailId = parentMail != null ? parentMail.id : -1;

		// Repeats the send-button check, since the button is only restyled and never disabled.
		if (string.IsNullOrEmpty(recipientText) || string.IsNullOrEmpty(bodyText))
		{
			KrakenScreenController.Instance.ShowPopup<ConfirmPopupController>(
					new LocalizedString("Cannot Send!"),
					new LocalizedString("Recipient and message must not be blank"),

					null, // no cancel
					new LocalizedString("OK"),
					new System.Action<bool>((bool confirmed) =>
					{
						SetInteractable(true);
					}));

			return;
		}

		// The feedback subject is set here unlocalized and ignores the field; a report also adds
		// the user id, e.g. "Report User: name (42)".
		if (recipientText == FEEDBACK_RECIPIENT)
		{
			// reports are the only sendable message without the subject line
			if (reportUser == null)
			{
				subjectText = "Feedback";
			}
			else
			{
				subjectText = string.Format("Report User: {0} ({1})", reportUser.username, reportUser.userId);
			}
		}
		else /* user-to-user */
		{
			// subject line should not be empty
			if (subjectText.Length == 0)
			{
				// User-to-user mail never goes out with an empty subject.
				subjectText = new LocalizedString("(No Subject)");
			}
		}

		// The loading popup stays up until either the success or the failure callback hides it.
		KrakenScreenController.Instance.ShowPopup<LoadingPopupController>(new LocalizedString("Sending Message…"));
		MessageManager.SendMail(
			recipientText, subjectText, bodyText, mailId,
				new RemoteSuccessCallback<JObject>((JObject data) =>
				{
					// hide loading popup
					KrakenScreenController.Instance.HidePopup<LoadingPopupController>();

					// open sent toast popup
					KrakenScreenController.Instance.toastOverlay.EnqueueToast(ToastType.MailSent);

					// close this modal
					OnBack();

					// close parent Mail if original message
					if (parentMail != null)
					{
						// After a reply, the mail dialog being answered closes too.
						KrakenScreenController.Instance.HideDialog<InboxMailDialogController>();
					}

				}),
				KrakenUtility.GetDefaultFailureCallback(null,
				 	(JObject data, string errorMessage) =>
					{
						// On failure the modal stays open and its fields unlock once the error
						// popup is dismissed.
						KrakenScreenController.Instance.HidePopup<LoadingPopupController>();
						KrakenUtility.LogFailure(data, errorMessage);
						KrakenScreenController.Instance.ShowPopup<ConfirmPopupController>(
								new LocalizedString("Error"),
								errorMessage,

								null, // no cancel
								new LocalizedString("OK"),
								new System.Action<bool>((bool confirmed) =>
								{
									SetInteractable(true);
								}));
					}));
	}

	private void SetInteractable(bool interactable)
	{
		// force all text non-interactable if this is a report message
		if (reportUser != null)
		{
			interactable = false;
		}

		// The recipient is editable only when none was preset, and a report forces all three
		// fields off.
		recipientInput.interactable = interactable && recipient == null;
		subjectInput.interactable = interactable;
		messageInput.interactable = interactable;
	}
}
