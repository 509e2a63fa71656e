/*
 * A Button that also reports whether it is held and for how long. Pointer down sets the held flag,
 * Update adds each frame's delta time while the flag is set, and pointer up clears the flag and
 * resets the hold time to zero.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALMELIO.UI
{
    public class CustomSliderButton : Button, IPointerDownHandler, IPointerUpHandler
    {
        private bool isClicked = false;
        private float holdTime = 0f;

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            isClicked = true;
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            isClicked = false;
            holdTime = 0f;
        }

        public bool isPressed()
        {
            return isClicked;
        }

        public float currentHoldTime()
        {
            return holdTime;
        }

        void Update()
        {
            if (isClicked)
            {
                holdTime += Time.deltaTime;
            }
        }
    }
}
