/*
 * Destroys the root when the end hook fires while the current animator state plays forward.
 */
using UnityEngine;

public class CombatResultAnimationController : MonoBehaviour
{
	public GameObject root;
	public Animator animator;

	public void OnAnimationEnd()
	{
		if (animator.GetCurrentAnimatorStateInfo(0).speed > 0)
		{
			Destroy(root);
		}
	}
}
