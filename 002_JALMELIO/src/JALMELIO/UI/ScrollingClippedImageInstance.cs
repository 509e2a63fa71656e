/*
 * Registers a RawImage's rendering material, by name, with the ScrollingClippedImageController so
 * it scrolls at animationSpeed. The instance subscribes in Start, subscribes again on each later
 * enable, and unsubscribes on disable. The started flag exists because OnEnable runs before Start
 * the first time, and the first subscription is left to Start.
 */
using UnityEngine;
using UnityEngine.UI;
using JALMELIO;
using JALMELIO.Utility;
using JALMELIO.UI;

namespace JALMELIO.UI
{
    public class ScrollingClippedImageInstance : MonoBehaviour
    {
        public RawImage targetImage;
        public string materialProperty = "_MainTex";
        /// <summary>
        /// Offset change per second on each axis, used only when the controller picks this instance
        /// first for its material.
        /// </summary>
        public Vector2 animationSpeed;

        private bool started;

        void Start()
        {
            if (targetImage == null)
            {
                Logging.LogError("ScrollingClippedImageInstance: Missing target image!");
                Destroy(this);
            }
            else
            {
                ScrollingClippedImageController.Instance.SubscribeToMaterial(targetImage.materialForRendering.name, this);
            }
            // Set even when the component destroyed itself, so OnEnable subscribes only after
            // Start has run.
            started = true;
        }

        void OnEnable()
        {
            if (started)
            {
                ScrollingClippedImageController.Instance.SubscribeToMaterial(targetImage.materialForRendering.name, this);
            }
        }

        void OnDisable()
        {
            ScrollingClippedImageController.Instance.UnsubscribeFromMaterial(targetImage.materialForRendering.name, this);
        }
    }
}
