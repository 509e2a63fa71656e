/*
 * Keeps one scrolling texture offset per material name and advances it every frame for the
 * RawImages that subscribe to that name. Instances join and leave through SubscribeToMaterial and
 * UnsubscribeFromMaterial, and Update runs only while at least one material name has subscribers.
 * Each frame, the first instance found in a material's set supplies both the speed and the target
 * image for that material. Offsets are stored apart from subscriptions and are never cleared, so a
 * material that is subscribed again resumes from its last offset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO;
using JALMELIO.Utility;
using JALMELIO.UI;

namespace JALMELIO.UI
{
    public class ScrollingClippedImageController : SingletonBehaviour<ScrollingClippedImageController>
    {
        /// <summary>
        /// Maps a material name to its subscribed instances; a name is removed as soon as its set
        /// becomes empty, so Update never sees an empty set.
        /// </summary>
        private Dictionary<string, HashSet<ScrollingClippedImageInstance>> subscriptions = new Dictionary<string, HashSet<ScrollingClippedImageInstance>>();
        /// <summary>
        /// Maps a material name to its current offset, kept in the range 0 to 1 on each axis once
        /// it wraps; entries are never removed.
        /// </summary>
        private Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();

        private void Awake()
        {
            if (ScrollingClippedImageController._instance == null)
            {
                ScrollingClippedImageController.Instance = this;
            }
            else
            {
                Logging.LogError("ScrollingClippedImageController: Second instance attempting to awaken!");
                // Only this component is destroyed; its GameObject stays.
                Destroy(this);
                return;
            }
            
            // Update stays off until the first subscription turns it on.
            enabled = false;
        }

        public void SubscribeToMaterial(string materialName, ScrollingClippedImageInstance instance)
        {
            HashSet<ScrollingClippedImageInstance> instances = null;

            if (!subscriptions.TryGetValue(materialName, out instances))
            {
                instances = new HashSet<ScrollingClippedImageInstance>();
                subscriptions[materialName] = instances;

                if (!offsets.ContainsKey(materialName))
                {
                    offsets[materialName] = Vector2.zero;
                }

                // Turned on only when a new material name is added; later subscribers join an
                // existing set.
                enabled = true;
            }

            instances.Add(instance);
        }

        public void UnsubscribeFromMaterial(string materialName, ScrollingClippedImageInstance instance)
        {
            HashSet<ScrollingClippedImageInstance> instances = null;

            if (subscriptions.TryGetValue(materialName, out instances))
            {
                instances.Remove(instance);

                // When the last instance leaves a material, its key is dropped, and Update is
                // turned off once no keys remain.
                if (instances.Count <= 0)
                {
                    subscriptions.Remove(materialName);

                    if (subscriptions.Count <= 0)
                    {
                        enabled = false;
                    }
                }
            }
        }

        private void Update()
        {
            if (subscriptions.Count > 0)
            {
                var enumerator = subscriptions.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    var instances = enumerator.Current.Value;

                    using (var instanceEnumerator = instances.GetEnumerator())
                    {
                        // Only the first instance in the set's enumeration is used, and its speed
                        // and image drive the whole material.
                        instanceEnumerator.MoveNext();
                        var instance = instanceEnumerator.Current;

                        var offset = offsets[enumerator.Current.Key] + (Time.deltaTime * instance.animationSpeed);

                        if (offset.x > 1.0f || offset.x < 0.0f)
                        {
                            // Truncation toward zero keeps the fraction with its sign: 1.25
                            // becomes 0.25, and -1.25 becomes -0.25.
                            offset.x -= (int)offset.x;
                        }

                        if (offset.y > 1.0f || offset.y < 0.0f)
                        {
                            offset.y -= (int)offset.y;
                        }

                        offsets[enumerator.Current.Key] = offset;
                        // Only the chosen instance's rendering material receives the new offset.
                        instance.targetImage.materialForRendering.SetTextureOffset(instance.materialProperty, offset);
                    }
                }
            }
        }
    }
}
