/*
 * Drives a Slider from two step buttons, where holding a button repeats and speeds up the step.
 * While exactly one button is held past holdThresholdTime, Update moves the slider each frame by
 * currentScaling cut to an int. That scaling grows each time the hold passes timeUntilNextScale,
 * and releasing either button resets it. Value changes reach the action source only through the
 * listener that SetActionSource registers. OnSliderValueChanged also refreshes which buttons can
 * be pressed.
 */
using JALMELIO.UI;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace JALMELIO.UI
{
    public class CustomSliderView : MonoBehaviour
    {
        public Slider slider;
        public CustomSliderButton increaseSliderButton;
        public CustomSliderButton decreaseSliderButton;

        public float holdThresholdTime;
        public float timeUntilMaxRate;
        public float maxRateOfIncrease;
        public float tickRatePerSecond;
        public AnimationCurve animationCurve;
        public float initialScaling;
        public float timeUntilNextScale;
        public float currentScaling;
        public float timeScaleThreshold;
        public float scalingFactor;

        protected ISliderMenuActionSource actionSource;

        private float timeLastTicked;
        private float increaseCap;
        private float decreaseCap;

        // Use this for initialization
        void Awake()
        {
            // Each button gets an EventTrigger, added when missing, with a PointerUp entry that
            // calls OnButtonUp, so releasing either button restarts the speed-up.
            EventTrigger increaseTrigger = increaseSliderButton.GetComponent<EventTrigger>();
            if (increaseTrigger == null)
            {
                increaseSliderButton.gameObject.AddComponent<EventTrigger>();
                increaseTrigger = increaseSliderButton.gameObject.GetComponent<EventTrigger>();
            }
            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = EventTriggerType.PointerUp;
            entry.callback.AddListener((e) => OnButtonUp());
            increaseTrigger.triggers.Add(entry);

            EventTrigger decreaseTrigger = decreaseSliderButton.GetComponent<EventTrigger>();
            if (decreaseTrigger == null)
            {
                decreaseSliderButton.gameObject.AddComponent<EventTrigger>();
                decreaseTrigger = decreaseSliderButton.gameObject.GetComponent<EventTrigger>();
            }
            EventTrigger.Entry decreaseEntry = new EventTrigger.Entry();
            decreaseEntry.eventID = EventTriggerType.PointerUp;
            decreaseEntry.callback.AddListener((e) => OnButtonUp());
            decreaseTrigger.triggers.Add(decreaseEntry);

            // Infinite caps leave the buttons unlimited until a cap property is set.
            decreaseCap = float.NegativeInfinity;
            increaseCap = float.PositiveInfinity;
        }

        public void SetActionSource(ISliderMenuActionSource source)
        {
            actionSource = source;
            if (slider != null)
            {
                // Slider changes reach OnSliderValueChanged only after this registration, so
                // earlier changes are not forwarded.
                slider.onValueChanged.AddListener((value) => OnSliderValueChanged(value));
            }

            timeLastTicked = 0;
        }

        // Update is called once per frame
        void Update()
        {
            // Holding both buttons at once steps neither.
            if (increaseSliderButton != null && increaseSliderButton.isPressed() && !decreaseSliderButton.isPressed()
                && increaseSliderButton.currentHoldTime() > holdThresholdTime)
            {
                OnIncreaseButtonHold();
            }
            if (decreaseSliderButton != null && decreaseSliderButton.isPressed() && !increaseSliderButton.isPressed()
                && decreaseSliderButton.currentHoldTime() > holdThresholdTime)
            {
                OnDecreaseButtonHold();
            }
        }

        public void OnIncreaseButtonClicked(int value = 1)
        {
            // The cap only decides whether a step happens, and the result is clamped to maxValue,
            // not to the cap. E.g. value 7, cap 8, max 20 and step 5 give 12.
            if (slider.value < slider.maxValue && slider.value < increaseCap)
            {
                slider.value = Math.Min(slider.maxValue, slider.value + value);
            }
        }

        public void OnDecreaseButtonClicked(int value = 1)
        {
            if (slider.value > 0 && slider.value > decreaseCap)
            {
                slider.value = Math.Max(slider.minValue, slider.value - value);
            }
        }

        private void OnIncreaseButtonHold()
        {
            float holdTime = increaseSliderButton.currentHoldTime();
            if (holdTime > holdThresholdTime)
            {
                // E.g. initialScaling 1, scalingFactor 2 and timeScaleThreshold 1: after a
                // release, the first scale point is at 1 s. Past 1 s of hold, each frame steps by
                // 2; past 2 s, by 4; past 3 s, by 8.
                if (holdTime > timeUntilNextScale)
                {
                    currentThresholdExceeded();
                }

                // The cast truncates, so a scaling of 1.5 gives a step of 1 and a scaling below 1
                // gives a step of 0.
                OnIncreaseButtonClicked((int)currentScaling);
            }
        }

        private void OnDecreaseButtonHold()
        {
            float holdTime = decreaseSliderButton.currentHoldTime();
            if (holdTime > holdThresholdTime)
            {
                if (holdTime > timeUntilNextScale)
                {
                    currentThresholdExceeded();
                }

                OnDecreaseButtonClicked((int)currentScaling);
            }
        }

        /// <summary>
        /// Both buttons share the scaling state, and it is reset only here, so before the first
        /// release it starts from the inspector values.
        /// </summary>
        private void OnButtonUp()
        {
            timeLastTicked = 0;
            currentScaling = initialScaling;
            timeUntilNextScale = timeScaleThreshold;
        }

        public void OnSliderValueChanged(float value)
        {
            checkButtonsInteractable();
            actionSource.OnSliderValueChanged(value);
        }

        private void currentThresholdExceeded()
        {
            currentScaling *= scalingFactor;
            timeUntilNextScale += timeScaleThreshold;
        }

        /// <summary>
        /// A button is disabled once the slider reaches that side's bound or cap, or when the
        /// slider itself is not interactable.
        /// </summary>
        private void checkButtonsInteractable()
        {
            decreaseSliderButton.interactable = slider.interactable && slider.value > 0 && slider.value > decreaseCap;
            increaseSliderButton.interactable = slider.interactable && slider.value < slider.maxValue && slider.value < increaseCap;
        }

        public bool sliderInteractable
        {
            get { return slider.interactable; }
            set
            {
                slider.interactable = value;
                checkButtonsInteractable();
            }
        }

        public float currentValue
        {
            get { return slider.value; }
            set
            {
                // The explicit refresh keeps the buttons correct even before any value-changed
                // listener is registered.
                slider.value = value;
                checkButtonsInteractable();
            }
        }

        /// <summary>
        /// Should only be called once if possible
        /// </summary>
        public float maxValue
        {
            get { return slider.maxValue; }
            // Unlike the value setters, changing the range does not refresh the buttons.
            set { slider.maxValue = value; }
        }

        /// <summary>
        /// Should only be called once if possible
        /// </summary>
        public float minValue
        {
            get { return slider.minValue; }
            set { slider.minValue = value; }
        }

        /// <summary>
        /// Set the cap of the increase button.  Note: this does not modify the max value.
        /// </summary>
        public float increaseButtonCap
        {
            get { return increaseCap; }
            // Setting a cap does not refresh the buttons; the new cap takes effect at the next
            // step or refresh.
            set { increaseCap = value; }
        }

        /// <summary>
        /// Set the cap of the decrease button.  Note: this does not modify the min value.
        /// </summary>
        public float decreaseButtonCap
        {
            get { return decreaseCap; }
            set { decreaseCap = value; }
        }
    }
}
