/*
 * Shows a startup notice message with up to two buttons. It is built from a StartupNotice and an
 * optional OK action passed to Setup. Setup fills the text, wires or hides each button and marks
 * the modal populated. OnEnable then refreshes the scroll rect's scrollability each time the modal
 * is enabled again.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

using JALMELIO;
using JALMELIO.UI;

public class NotificationModalController : KrakenModalController {
	public GameObject body;
	public TMP_Text messageText;
	public ExtendedScrollRect scrollRect;

	[Space]
    public Button okButton;
    public Button gotoButton;
    public TMP_Text gotoButtonText;
    public string defaultGotoButtonText;
    bool populated;

	public override void Setup(params object[] args) {
        StartupNotice noticeData = args[0] as StartupNotice;

        UnityAction noticeGotoAction = noticeData.GotoAction;
        UnityAction noticeOkAction = null;
        // A blocking notice never gets an OK button, even when an OK action is passed as the
        // second argument.
        if (args.Length > 1 && !noticeData.isBlocking) {
            noticeOkAction = (UnityAction)args[1];
        }

		messageText.text = noticeData.text;

        // Listeners are cleared first because the same modal instance can be set up again, and
        // handlers from an earlier Setup would otherwise also fire.
        okButton.onClick.RemoveAllListeners();
        if (noticeOkAction != null) {
            okButton.gameObject.SetActive(true);
            okButton.onClick.AddListener(noticeOkAction);
        } else {
            okButton.gameObject.SetActive(false);
        }

        gotoButton.onClick.RemoveAllListeners();
        if (noticeGotoAction != null) {
            gotoButton.gameObject.SetActive(true);
            gotoButton.onClick.AddListener(noticeGotoAction);

            // A null or empty actionText falls back to defaultGotoButtonText.
            if (!string.IsNullOrEmpty(noticeData.actionText)) {
                gotoButtonText.text = noticeData.actionText;
            } else {
                gotoButtonText.text = defaultGotoButtonText;
            }
        } else {
            gotoButton.gameObject.SetActive(false);
        }

        populated = true;
        if (scrollRect != null) {
            scrollRect.UpdateScrollability();
        }
    }

    public void OnEnable() {
        if (populated) {
            scrollRect.UpdateScrollability();
        }
    }
}
