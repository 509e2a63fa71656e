/*
 * One page dot that swaps between an on and an off sprite, falling back to the image's starting
 * sprite when no on sprite is set.
 */
using UnityEngine;
using UnityEngine.UI;
using Kraken.AnimationExtentions;

public class PaginationIndicatorController : MonoBehaviour
{
    public Image image;
    public Sprite onSprite;
    public Sprite offSprite;

    void Awake()
    {
        if (onSprite == null)
        {
            onSprite = image.sprite;
        }
    }

    public void SetOn(bool animated = false)
    {
        // Scale is reset because PageIndicatorController shrinks dots that are not active.
        image.transform.localScale = Vector3.one;

        if (animated)
        {
            image.AnimateSpritePop(onSprite, true);        
        }
        else
        {
            image.sprite = onSprite;
        }
    }


    public void SetOff()
    {
        image.sprite = offSprite;
    }
}
