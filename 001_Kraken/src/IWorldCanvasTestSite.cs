/*
 * Test site that reports its screen-space center, scale and depth for a camera through out
 * parameters.
 */
using UnityEngine;

public interface IWorldCanvasTestSite
{
    void GetScreenSpaceValues(Camera camera, out Vector3 center, out Vector3 scale, out float depth);
}
