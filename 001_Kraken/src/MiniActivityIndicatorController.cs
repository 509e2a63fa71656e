/*
 * Spins the image endlessly with a DOTween rotation while it is shown. The animating flag makes
 * repeated start or stop calls do nothing, and stopping hides the object and kills its tweens.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class MiniActivityIndicatorController : Image
{
	public bool animating { get; private set; }
	
	public void StartAnimation()
	{
		if(!animating)
		{
			animating = true;
			gameObject.SetActive(true);
			transform.DORotate(new Vector3(0f, 0f, -360f), 1f, RotateMode.FastBeyond360).SetLoops(-1);
		}
	}
	
	public void StopAnimation()
	{
		if(animating)
		{
			animating = false;
			gameObject.SetActive(false);
			transform.DOKill();
		}
	}
}
