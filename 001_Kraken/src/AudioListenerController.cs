/*
 * Moves this object, which must carry a BaseAudioListener, to the point where a focus ray from the
 * tracked camera meets the z = 0 plane, every LateUpdate unless the camera is marked stationary.
 */
using UnityEngine;
using JALMELIO.Audio;

[RequireComponent(typeof(BaseAudioListener))]
public class AudioListenerController : MonoBehaviour {

    public Camera trackedCamera;
    public AnimationCurve focusPointX;
    public AnimationCurve focusPointY;
    public AnimationCurve zHeight;

    public bool isStationaryCamera;

    #region ==================================== UNITY LIFECYCLE ====================================  


    void LateUpdate()
    {
        if (!isStationaryCamera)
        {
            UpdateListenerLocation();
        }
    }

    #endregion


    #region ==================================== CAMERA AND TRANSFORM METHODS ==================================== 


    void UpdateListenerLocation()
    {
        // Camera height is taken as -z, and each curve maps that height to a screen fraction: at
        // height 20, focusPointX(20) = 0.5 aims at the horizontal centre.
        Ray position = trackedCamera.ScreenPointToRay(new Vector3(trackedCamera.pixelWidth * focusPointX.Evaluate(-trackedCamera.transform.position.z), trackedCamera.pixelHeight * focusPointY.Evaluate(-trackedCamera.transform.position.z), trackedCamera.transform.position.z));
        Plane defaultPlane = new Plane(new Vector3(0, 0, 1), new Vector3(0, 0, 0));
        float raycastDistance;

        Vector3 newPosition;


        //if we are looking out into the void, just snap to the camera for now
        if (defaultPlane.Raycast(position, out raycastDistance))
        {
            newPosition = position.GetPoint(raycastDistance);
            // On a hit, z is replaced by -zHeight(height), so the listener sits off the plane.
            newPosition.z = -zHeight.Evaluate(-trackedCamera.transform.position.z);
        }
        else
            newPosition = trackedCamera.transform.position;


        transform.position = newPosition;

    }

    #endregion


    #region ==================================== PUBLIC METHODS ==================================== 


    public void SetCamera(Camera newCamera)
    {
        trackedCamera = newCamera;
        // Repositions at once, even when isStationaryCamera is set.
        UpdateListenerLocation();
    }
    #endregion

}
