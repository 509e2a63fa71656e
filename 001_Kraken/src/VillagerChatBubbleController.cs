/*
 * Pooled chat bubble that shows text for a character and tells that character to close its bubble
 * when the bubble is closed or destroyed. OnClose clears the reference so OnDestroy does not
 * notify a second time.
 */
using JALMELIO.Utility;
using DG.Tweening;
using TMPro;
using UnityEngine;

public class VillagerChatBubbleController : PoolableObject
{
    public BaseCharacterController character;
    public TMP_Text label;

    [HideInInspector]
    public string text { get { return label.text; } set { SetText(value); } }

    [HideInInspector]
    public Animator animator { get { return GetComponent<Animator>(); } }

    public void OnClose()
    {
        character.CloseChatBubble();
        character = null;
    }

    void OnDestroy()
    {
        if (character != null)
        {
            character.CloseChatBubble();
            character = null;
        }
    }

    public void SetText(string msg)
    {
        label.text = msg;
    }
}
