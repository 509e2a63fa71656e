using UnityEngine;

/// <summary>
/// Gives the base popup book the vertical swipe controller's camera angle.
/// </summary>
public class MapPopupBookController : BasePopupBookController 
{
	protected override float CameraAngle
	{
		get
		{
			return VerticalSwipeController.CAMERA_ANGLE;
		}
	}
}
