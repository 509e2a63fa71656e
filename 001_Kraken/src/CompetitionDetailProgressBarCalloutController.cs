/*
 * Shows one tier marker on the progress bar: the tier icon over a background sprite chosen by
 * whether the tier is completed.
 */
using UnityEngine;
using UnityEngine.UI;

public class CompetitionDetailProgressBarCalloutController : MonoBehaviour
{
    public Image callout;
    public Image icon;

    [Header("Background sprites")]
    public Sprite completedSprite;
    public Sprite incompleteSprite;
    
    public void SetImage(bool completed, Sprite iconSprite)
    {
        icon.sprite = iconSprite;
        if (completed)
        {
            callout.sprite = completedSprite;
        } else
        {
            callout.sprite = incompleteSprite;
        }
    }
}
