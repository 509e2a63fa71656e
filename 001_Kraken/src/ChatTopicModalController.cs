/*
 * Lets the player edit the clan chat topic in a modal with a live character count. OnShow fills
 * the input with the current topic and focuses it. Saving disables the input, checks clan
 * membership, trims the text, sends it and closes the modal on success. Each failure path shows an
 * alert whose dismissal enables the input again.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;
using Newtonsoft.Json.Linq;
using JALMELIO.Extension;

public class ChatTopicModalController : KrakenModalController
{
    public TMP_Text limitText;
    public NativeInputField topicInput;

    /// <summary>
    /// Read only by the counter text in OnTopicInputChanged.
    /// </summary>
    public int characterLimit;

    public override void OnShow()
    {
        base.OnShow();
        SetInteractable(true);

        var groupTopic = Singleton<ChatStore>.Instance.groupTopic.val;
        if (groupTopic != null && groupTopic.topic != null)
        {
            topicInput.text = groupTopic.topic;
        }
        else
        {
            topicInput.text = string.Empty;
        }

        topicInput.Select();
        topicInput.ActivateInputField();
    }

    public void OnTopicInputChanged()
    {
        // Counts the untrimmed text. With a limit of 50, 49 characters show the singular
        // "Character Left: 1", and 53 show -3 wrapped in the warning colour as hex.
        int leftChar = characterLimit - topicInput.text.Length;
        if (leftChar >= 0)
        {
            limitText.text = string.Format(leftChar == 1 ? (string)new LocalizedString("Character Left: {0}") : (string)new LocalizedString("Characters Left: {0}"), leftChar);
        }
        else
        {
            limitText.text = string.Format(new LocalizedString("Characters Left: <color=#{1}>{0}</color>"), leftChar, SingletonBehaviour<AssetContainerController>.Instance.colorAsset.textWarning.ToHex());
        }
    }

    public override void OnHide()
    {
        SetInteractable(false);
        base.OnHide();
    }

    public void OnCloseButtonClicked()
    {
        OnBack();
    }

    public void OnSaveButtonClicked()
    {
        // Disabled before any check, so the text cannot change while an alert or request is
        // pending.
        SetInteractable(false);

        if (Singleton<GroupStore>.Instance.groupId == null)
        {
            KrakenScreenController.Instance.ShowAlertModal(
                new LocalizedString("Whoops!"),
                new LocalizedString("You are not part of a clan."),
                SingletonBehaviour<AssetContainerController>.Instance.uiAsset.misc.errorIcon,
                () => SetInteractable(true),
                new LocalizedString("OK")
            );
            return;
        }

        string topic = topicInput.text.Trim();
        ActivityIndicatorController.StartActivityIndicator(gameObject, true);
        // groupId was checked above, so .Value is read only when it is present. On success the
        // indicator is stopped and OnBack closes the modal. On failure the default failure
        // callback shows an alert with the returned error message.
        MessageManager.UpdateGroupTopic(Singleton<GroupStore>.Instance.groupId.Value, topic, delegate (GroupTopic response)
        {
            ActivityIndicatorController.StopActivityIndicator(gameObject);
            OnBack();
        },
        KrakenUtility.GetDefaultFailureCallback(gameObject,
            delegate (JObject data, string errorMessage)
            {
                KrakenScreenController.Instance.ShowAlertModal(
                    new LocalizedString("Whoops!"),
                    errorMessage,
                    SingletonBehaviour<AssetContainerController>.Instance.uiAsset.misc.errorIcon,
                    () => SetInteractable(true),
                        new LocalizedString("OK")
                );
            }, null, true), true);
    }

    private void SetInteractable(bool interactable)
    {
        topicInput.interactable = interactable;
    }
}
