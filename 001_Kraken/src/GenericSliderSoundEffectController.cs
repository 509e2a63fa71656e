/*
 * Plays interface sounds for a Slider and its optional less and more buttons. Listeners are
 * attached in Start and removed in OnDestroy. Sounds for value changes are rate-limited so that
 * dragging does not play one sound per frame.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Slider))]
public class GenericSliderSoundEffectController : MonoBehaviour
{
    private Slider slider;
    public Button lessButton;
    public Button moreButton;

    /// <summary>
    /// Starts at 0, so changing the value to 0 first produces no sound.
    /// </summary>
    private float previousValue;

    public int minEffectInterval = 50; // ms
    /// <summary>
    /// MinValue makes the first real change always pass the interval check.
    /// </summary>
    private DateTime lastEffectTime = DateTime.MinValue;


    void Start()
    {
        slider = GetComponent<Slider>();

        slider.onValueChanged.AddListener(OnValueChangedEvent);

        if (lessButton != null)
        {
            lessButton.onClick.AddListener(OnLessButtonClickedEvent);
        }

        if (moreButton != null)
        {
            moreButton.onClick.AddListener(OnMoreButtonClickedEvent);
        }
    }


    void OnDestroy()
    {
        if (slider != null)
        {
            slider.onValueChanged.RemoveListener(OnValueChangedEvent);
        }

        if (lessButton != null)
        {
            lessButton.onClick.RemoveListener(OnLessButtonClickedEvent);
        }

        if (moreButton != null)
        {
            moreButton.onClick.RemoveListener(OnMoreButtonClickedEvent);
        }
    }


    private void OnValueChangedEvent(float value)
    {
        if (value != previousValue)
        {
            // The throttle also needs the slider to be interactable. For example, with an interval
            // of 50, changes at 0, 30 and 60 ms play sounds at 0 and 60. previousValue is updated
            // even when no sound plays.
            if ((DateTime.Now - lastEffectTime).TotalMilliseconds > minEffectInterval && slider.interactable)
            {
                AudioController.Instance.PlayInterfaceGenericSliderSlide();
                lastEffectTime = DateTime.Now;
            }

            previousValue = value;
        }
    }


    private void OnLessButtonClickedEvent()
    {
        AudioController.Instance.PlayInterfaceGenericSliderLess();
    }


    private void OnMoreButtonClickedEvent()
    {
        AudioController.Instance.PlayInterfaceGenericSliderMore();
    }
}
