/*
 * Wraps a NativeButton so that setting interactable also swaps the icon between its original
 * sprite and disabledIconSprite.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class ChatButtonController : MonoBehaviour
{
    public Image icon;
    public Sprite disabledIconSprite;

    private NativeButton button;
    private Sprite enabledIconSprite;

    void Awake()
    {
        // The sprite is read here at Awake and is the one restored whenever interactable becomes
        // true.
        enabledIconSprite = icon.sprite;

        button = GetComponent<NativeButton>();
        button.enabled = true;
    }

    public bool interactable
    {
        get { return button.interactable; }
        set 
        {
            button.interactable = value;

            if(value)
            {
                icon.sprite = enabledIconSprite;
            }
            else
            {
                icon.sprite = disabledIconSprite;
            }
        }
    }
}
