/*
 * Swaps the sprite on one mask image between a transition mask and two assignable masks, and
 * remembers which one is active; it also runs in edit mode. Setting mask01 or mask02 refreshes the
 * image only while that mask is active.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controls the character mask's sprites on screen. 
/// </summary>
[ExecuteInEditMode]
public class TaskDisplayCharacterMaskController : MonoBehaviour
{
    private enum ActiveMaskType
    {
        TRANSITION, MASK01, MASK02
    }

    [Header("Components")]
    public Image maskImage;

    [Header("Masks")]
    public Sprite transitionMask;

    [SerializeField]
    private Sprite _mask01;
    public Sprite mask01
    {
        get
        {
            return _mask01;
        }
        set
        {
            _mask01 = value;
            if (activeMask == ActiveMaskType.MASK01)
            {
                maskImage.sprite = mask01;
            }
        }
    }

    [SerializeField]
    private Sprite _mask02;
    public Sprite mask02
    {
        get
        {
            return _mask02;
        }
        set
        {
            _mask02 = value;
            if (activeMask == ActiveMaskType.MASK02)
            {
                maskImage.sprite = _mask02;
            }
        }
    }

    /// <summary>
    /// Starts as MASK01 without setting the image, so assigning mask01 before any Activate call
    /// still puts it on screen.
    /// </summary>
    private ActiveMaskType activeMask = ActiveMaskType.MASK01;

    public void ActivateTransitionMask()
    {
        maskImage.sprite = transitionMask;
        activeMask = ActiveMaskType.TRANSITION;
    }

    public void ActivateMask01()
    {
        maskImage.sprite = mask01;
        activeMask = ActiveMaskType.MASK01;
    }

    public void ActivateMask02()
    {
        maskImage.sprite = mask02;
        activeMask = ActiveMaskType.MASK02;
    }
}
