using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the icon of what a tracker's timer works on (the building, research, ...), loaded
/// through the tracker; without a tracker the image is hidden.
/// </summary>
[RequireComponent(typeof(Image))]
public class ImageTimerDriver : MonoBehaviour
{
    protected Image imageView;
    protected AbstractTimerTracker tracker;

    void Awake()
    {
        imageView = GetComponent<Image>();
    }

    void OnDisable()
    {
        if (tracker != null)
        {
            tracker.CancelIconLoading(this);
        }
    }

    public void Setup(AbstractTimerTracker tracker)
    {
        if (this.tracker != null)
        {
            this.tracker.CancelIconLoading(this);
        }
        this.tracker = tracker;

        if (imageView == null)
        {
            imageView = GetComponent<Image>();
        }

        if (tracker == null)
        {
            imageView.sprite = null;
            imageView.enabled = false;
            return;
        }
        tracker.GetSpeedupIcon(this, OnIconUpdate);
    }

    private void OnIconUpdate(Sprite icon)
    {
        imageView.sprite = icon;
        imageView.enabled = icon != null;
    }
}
