/*
 * Shows which chat channel is active and whether global or group chat has unread messages. SetMode
 * swaps sprites between the two indicator images. SetUnread starts or stops a per-channel
 * Animation and hides its object when nothing is unread. Awake clears both unread states, so the
 * animations start hidden.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChatModeIndicator : MonoBehaviour
{
    [Header("Components")]
    public Image globalChatIndicator;
    public Image groupChatIndicator;

    [Header("Colouring")]
    public Sprite chatInactive;
    public Sprite globalChatActive;
    public Sprite groupChatActive;

    [Header("Animation")]
    public Animation unreadGlobalChatAnimation;
    public Animation unreadGroupChatAnimation;


    void Awake(){
        SetUnread(ChatMenuMode.GLOBAL,false);
        SetUnread(ChatMenuMode.GROUP, false);
    }

    public void SetMode(ChatMenuMode chatMode)
    {
        JALMELIO.Utility.Logging.Log("[Chat mode]Set chat mode to {0}", chatMode);

        if (chatMode == ChatMenuMode.GLOBAL)
        {
            globalChatIndicator.sprite = globalChatActive;
            groupChatIndicator.sprite = chatInactive;
        }
        else if (chatMode == ChatMenuMode.GROUP)
        {
            globalChatIndicator.sprite = chatInactive;
            groupChatIndicator.sprite = groupChatActive;
        }
        else
        {
            // Any mode other than GLOBAL or GROUP leaves both indicators inactive.
            globalChatIndicator.sprite = chatInactive;
            groupChatIndicator.sprite = chatInactive;
        }
    }

    public void SetUnread(ChatMenuMode chatMode, bool hasUnread)
    {
        JALMELIO.Utility.Logging.Log("[Chat mode]Set unread state for {0} to {1}", chatMode, hasUnread);

        Animation animation;
        if (chatMode == ChatMenuMode.GLOBAL) animation = unreadGlobalChatAnimation;
        else if (chatMode == ChatMenuMode.GROUP) animation = unreadGroupChatAnimation;
        else
        {
            // Only GLOBAL and GROUP have unread animations; any other mode is logged as an error
            // and ignored.
            JALMELIO.Utility.Logging.LogError("[Chat mode]Unsupported unread mode: {0}", chatMode);
            return;
        }

        // Play is only called when the animation isn't already playing, so repeated calls don't
        // restart it; clearing stops it before hiding the object.
        if (hasUnread)
        {
            animation.gameObject.SetActive(true);
            if (!animation.isPlaying)
            {
                animation.Play();
            }
        }
        else
        {
            if (animation.isPlaying)
            {
                animation.Stop();
            }
            animation.gameObject.SetActive(false);
        }
    }
}
