/*
 * Derives two descriptions of the visible realm area from the camera. When the camera coordinate
 * or field of view changes, rectRange becomes the camera range extended by tile buffers, combined
 * through RealmRange.Min with a fixed window shifted to the camera centre, and OnRealmRangeChanged
 * fires. Those handlers are attached in StartInternalSceneLoad and detached in
 * StartInternalSceneUnload. Every LateUpdate, the four viewport corners are raycast onto the
 * ground, turned into tile coordinates and reduced to a min and max corner. frustumRange.Cull
 * receives those corners, and OnRealmFrustumChanged fires only when Cull reports a change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RealmRangeController : MonoBehaviour, ISceneLoadingController
{
    // public interface
    public event Action OnRealmRangeChanged;
    public event Action OnRealmFrustumChanged;
    public RealmCameraController cameraController;
    public Transform groundTransform;
    public RealmRange rectRange;
    public RealmFrustumRange frustumRange = new RealmFrustumRange();

    /// <summary>
    /// The fixed window spans 11 tiles horizontally and 15 vertically, reaching further above the
    /// centre than below it.
    /// </summary>
    static readonly RealmRange DEFAULT_RENDER_RANGE = new RealmRange { Left = -5, Right = +5, Bottom = -3, Top = +11 };
    static readonly int RENDER_RANGE_BUFFER_SIDE = 2; // tile count of left/right buffer when moving around
    static readonly int RENDER_RANGE_BUFFER_BOTTOM = 1;
    static readonly int RENDER_RANGE_BUFFER_TOP = 3;

    Plane plane;
    Vector3 minVec, maxVec;
    RealmCoordinate minCoord, maxCoord;

    void CameraFrustumChanged()
    {
        RealmCoordinate center = cameraController.currentCenter; // current camera center
        RealmRange cameraRange = cameraController.currentRange; // current visible land area, or frustum, plus some buffer

        // The buffer constants are passed in the order side, side, bottom, top, so the extended
        // range gains two tiles on each side, one below and three above.
        RealmRange bufferedRenderRange = RealmRange.Extend(cameraRange, RENDER_RANGE_BUFFER_SIDE, RENDER_RANGE_BUFFER_SIDE, RENDER_RANGE_BUFFER_BOTTOM, RENDER_RANGE_BUFFER_TOP);
        RealmRange shiftedDefaultRange = RealmRange.Shift(DEFAULT_RENDER_RANGE, center.x, center.y);

        rectRange = RealmRange.Min(bufferedRenderRange, shiftedDefaultRange);

        if (OnRealmRangeChanged != null)
        {
            OnRealmRangeChanged();
        }
    }

    void LateUpdate()
    {
        // Reset every frame so Raycast accumulates only this frame's hit points into minVec and
        // maxVec.
        minVec = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        maxVec = new Vector3(float.MinValue, float.MinValue, float.MinValue);

        bool intersect = false;

        // at or beyond these world points
        // front left, front right, back left, back right

        Camera cam = cameraController.realmCamera;
        // The ground plane faces along negative Z through the ground transform's position, so the
        // realm lies in the XY plane.
        Vector3 normal = new Vector3(0f, 0f, -1f);
        Plane groundPlane = new Plane(normal, groundTransform.position);

        RealmCoordinate coordinate;
        Ray ray;
        // Viewport points (0,0), (1,0), (0,1) and (1,1) are the four screen corners. A ray that
        // misses leaves a default coordinate, which still takes part in the min and max below.
        ray = cam.ViewportPointToRay(new Vector3(0f, 0f, 0));
        intersect = Raycast(ray, groundPlane, out coordinate);

        RealmCoordinate fr = coordinate;
        ray = cam.ViewportPointToRay(new Vector3(1f, 0f, 0));
        intersect = Raycast(ray, groundPlane, out coordinate);

        RealmCoordinate fl = coordinate;
        ray = cam.ViewportPointToRay(new Vector3(0f, 1f, 0));
        intersect = Raycast(ray, groundPlane, out coordinate);

        RealmCoordinate br = coordinate;
        ray = cam.ViewportPointToRay(new Vector3(1f, 1f, 0));
        intersect = Raycast(ray, groundPlane, out coordinate);

        RealmCoordinate bl = coordinate;

        // Min and max are built up from the same start point across all four corners, giving the
        // bounding tile rectangle of the view.
        RealmCoordinate coord1 = new RealmCoordinate(fr.x, fr.y);
        coord1.Minimize(fl);
        coord1.Minimize(br);
        coord1.Minimize(bl);
        minCoord = coord1.Copy();

        RealmCoordinate coord2 = new RealmCoordinate(fr.x, fr.y);
        coord2.Maximize(fl);
        coord2.Maximize(br);
        coord2.Maximize(bl);
        maxCoord = coord2.Copy();

        bool changed = frustumRange.Cull(cameraController.realmCamera, coord1, coord2, groundTransform);

        if (changed && OnRealmFrustumChanged != null)
        {
            OnRealmFrustumChanged();
        }
    }

    bool Raycast(Ray ray, Plane groundPlane, out RealmCoordinate coordinate)
    {
        bool intersect = false;
        float distance;
        if (groundPlane.Raycast(ray, out distance))
        {
            intersect = true;
            Vector3 point = ray.GetPoint(distance);
            minVec = Vector3.Min(point, minVec);
            maxVec = Vector3.Max(point, maxVec);
            Vector3 localVec = groundTransform.InverseTransformPoint(point);
            // The local position is scaled into tile units, shifted down half a tile and rounded.
            // For example, 2.7 tiles gives 2.2 and so tile 2. Exactly 3.0 tiles gives 2.5, which
            // RoundToInt rounds to the even value 2.
            coordinate = new RealmCoordinate(Mathf.RoundToInt(localVec.x / RealmLayoutTileController.TILE_SIZE - 0.5f), Mathf.RoundToInt(localVec.y / RealmLayoutTileController.TILE_SIZE - 0.5f));
        }
        else
        {
            coordinate = new RealmCoordinate();
        }

        return intersect;
    }

    /// <summary>
    /// Subscribes both camera events to the same handler, so a move or a zoom recomputes rectRange.
    /// No loading statuses are returned.
    /// </summary>
    public List<LoadingStatus> StartInternalSceneLoad()
    {
        cameraController.OnCoordinateChanged += CameraFrustumChanged;
        cameraController.OnFieldOfViewChanged += CameraFrustumChanged;

        return null;
    }

    public void EnableScene()
    {
        gameObject.SetActive(true);
    }

    public void DisableScene()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Detaches the same two handlers attached at load.
    /// </summary>
    public void StartInternalSceneUnload()
    {
        cameraController.OnFieldOfViewChanged -= CameraFrustumChanged;
        cameraController.OnCoordinateChanged -= CameraFrustumChanged;
    }
}
