/*
 * Scrolls a material's texture offset at a constant speed each frame and writes back the starting
 * offset when disabled. Awake picks the target and records its current offset. The target is an
 * explicit renderer, else this object's renderer, else the explicit material. Update adds to its
 * own offset, wraps it and writes it to the target. OnDisable writes the recorded offset back.
 */
using UnityEngine;

namespace JALMELIO.Graphics
{
    public class TextureAnimator : MonoBehaviour
    {
        public Renderer renderer;
        public Material material;
        public string materialProperty;
        /// <summary>
        /// When true, the renderer's shared material is changed, so every renderer using that
        /// material scrolls together. When false, renderer.material gives this renderer its own
        /// material instance.
        /// </summary>
        public bool globalMaterial = true;

        public Vector2 animationSpeed = Vector2.zero;
        private Vector2 storedOffset = Vector2.zero;
        private Vector2 originalOffset = Vector2.zero;

        void Awake()
        {
            // A renderer, when present, is used before the material field in Awake, Update and
            // OnDisable alike.
            if ((renderer == null) && (material == null))
            {
                renderer = GetComponent<Renderer>();
            }

            if (materialProperty == null)
            {
                materialProperty = "_MainTex";
            }

            if (renderer != null)
            {
                if (globalMaterial)
                {
                    originalOffset = renderer.sharedMaterial.GetTextureOffset(materialProperty);
                }
                else
                {
                    originalOffset = renderer.material.GetTextureOffset(materialProperty);
                }
            }
            else if (material != null)
            {
                originalOffset = material.GetTextureOffset(materialProperty);
            }
        }

        void Update()
        {
            // The animated offset starts at zero, not at the recorded original, and OnDisable does
            // not reset it, so re-enabling resumes where it stopped.
            storedOffset += Time.deltaTime * animationSpeed;

            if (storedOffset.x > 1 || storedOffset.x < 0)
            {
                // Casting to int truncates toward zero, so 1.25 becomes 0.25 and -1.4 becomes
                // -0.4, while values between -1 and 0 are left as they are.
                storedOffset.x -= (int)storedOffset.x;
            }

            if (storedOffset.y > 1 || storedOffset.y < 0)
            {
                storedOffset.y -= (int)storedOffset.y;
            }

            if (renderer != null)
            {
                if (globalMaterial)
                {
                    renderer.sharedMaterial.SetTextureOffset(materialProperty, storedOffset);
                }
                else
                {
                    renderer.material.SetTextureOffset(materialProperty, storedOffset);
                }
            }
            else if (material != null)
            {
                material.SetTextureOffset(materialProperty, storedOffset);
            }
        }

        void OnDisable()
        {
            if (renderer != null)
            {
                if (globalMaterial)
                {
                    renderer.sharedMaterial.SetTextureOffset(materialProperty, originalOffset);
                }
                else
                {
                    renderer.material.SetTextureOffset(materialProperty, originalOffset);
                }
            }
            else if (material != null)
            {
                material.SetTextureOffset(materialProperty, originalOffset);
            }
        }
    }
}
