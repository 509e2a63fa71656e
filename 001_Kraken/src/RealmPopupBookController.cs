/*
 * Popup book whose camera angle is the realm camera's angle, negated when reverse is set.
 */
using UnityEngine;

public class RealmPopupBookController : BasePopupBookController
{
    public bool reverse;
    protected override float CameraAngle { get { return reverse ? -RealmCameraController.CAMERA_ANGLE : RealmCameraController.CAMERA_ANGLE; } }
}
