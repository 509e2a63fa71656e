/*
 * Parent for realm discovery indicators: padding on four sides, a transform and a click handler.
 */
using UnityEngine;

public interface IRealmDiscoveryIndicatorParent
{
    float LeftPadding { get; }

    float RightPadding { get; }

    float TopPadding { get; }

    float BottomPadding { get; }

    Transform Transform { get; }

    void OnIndicatorClick();
}
