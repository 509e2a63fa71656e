/*
 * Each frame, sets a shadow sprite's size and opacity from the summed local heights of a tracked
 * target and mesh. For example, a height of 3 with ratios of 0.1 and a base of 1 gives scale 1.3
 * and alpha 0.7. Heights of 10 or more fade it fully. With nothing tracked or a negative height,
 * it shows the base scale at full opacity.
 */
using DG.Tweening;
using UnityEngine;

public class ShadowSpriteController : MonoBehaviour
{
	public SpriteRenderer shadow;
	public Transform shadowTransform;
	public Transform targetTransform;
	public Transform meshTransform;
	public float baseScale = 1;
	public float scalingRatio = 0.1f;
	public float fadingRatio = 0.1f;

	public void TrackTargetMesh(Transform targetTransform, Transform meshTransform)
	{
		this.targetTransform = targetTransform;
		this.meshTransform = meshTransform;
	}

	public void StopTracking()
	{
		targetTransform = null;
		meshTransform = null;
	}

	void Update()
	{
		float height = 0;

		if (targetTransform != null)
		{
			height += targetTransform.localPosition.y;
		}

		if (meshTransform != null)
		{
			height += meshTransform.localPosition.y;
		}

		float scale = baseScale + Mathf.Max(height * scalingRatio, 0);
		float alpha = 1 - Mathf.Clamp(height * fadingRatio, 0, 1);

		shadowTransform.localScale = new Vector3(scale, scale, 1);
		shadow.color = new Color(1.0f, 1.0f, 1.0f, alpha);
	}
}
