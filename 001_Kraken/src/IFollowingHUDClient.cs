/*
 * HUD client that follows a RectTransform, optionally scaling with depth down to a minimum scale.
 */
using UnityEngine;

public interface IFollowingHUDClient
{
    bool ScalesWithDepth { get; }

    float MinimumScale { get; }

    RectTransform FollowTransform { get; }

    void ForceStopFollowing();
}
