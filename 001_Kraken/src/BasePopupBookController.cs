/*
 * Tilts a set of transforms about their local X axis by a camera angle that subclasses supply,
 * measured from each transform's rotation as first recorded. Rotations are captured once for each
 * array passed in, so calling again with the same array does not add to the tilt. OnEnable applies
 * it again to the current items.
 */
using UnityEngine;

public abstract class BasePopupBookController : MonoBehaviour
{
	public Transform[] popupBookItems;

	protected abstract float CameraAngle { get; }

	private Quaternion[] originalOrientations;

	public virtual void PerformPopup(params Transform[] transforms)
	{
		if (transforms != null)
		{
			// The reference check means only a different array causes a new capture. On the first
			// OnEnable the inspector array is captured. Null entries keep an identity rotation in
			// the saved slots.
			if (originalOrientations == null || popupBookItems != transforms)
			{
				originalOrientations = new Quaternion[transforms.Length];

				for (int i = 0; i < transforms.Length; i++)
				{
					if (transforms[i] != null)
					{
						originalOrientations[i] = transforms[i].localRotation;
					}
				}
			}
		}

		Quaternion cameraTilt = Quaternion.Euler(CameraAngle, 0, 0);

		popupBookItems = transforms;

		if (popupBookItems != null)
		{
			for (int i = 0; i < popupBookItems.Length; i++)
			{
				if (popupBookItems[i] != null)
				{
					// The tilt multiplies on the right, so it turns in each item's own frame. For
					// example, an angle of 30 on an unrotated item gives 30 degrees about its
					// local X.
					popupBookItems[i].localRotation = originalOrientations[i] * cameraTilt;
				}
			}
		}
	}

	void OnEnable()
	{
		PerformPopup(popupBookItems);
	}
}
