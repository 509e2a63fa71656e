/*
 * Holds references to a dragon model's animation controller and skinned mesh renderer.
 */
using UnityEngine;

public class UIDragonController : MonoBehaviour
{
	// Controllers
	[Header("Controllers")]
	public UIDragonAnimationController animationController;
	public SkinnedMeshRenderer skinnedMeshRenderer;
}
