using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Class that drives the bursting and leaving overworld view resource/collectibles.
/// </summary>
public class RewardBurstingCollectingAnimationControllerDriver : MonoBehaviour
{
    public bool isWorldObject;

    RewardBurstingCollectingAnimationController rewardBurstingController;

    // Use this for initialization
    void Start()
    {
        // The shared controller comes from the screen controller, so every driver feeds the same
        // animation layer.
        rewardBurstingController = KrakenScreenController.Instance.rewardBurstingController;
    }

    /// <summary>
    /// A method to drive the bursting animation.
    /// </summary>
    /// <param name="rewards">The reward we earn</param>
    public void PlayBurstingCollectingAnimation(IList<Reward> rewards)
    {
        PlayBurstingCollectingAnimation(rewards, false, null);
    }

    public void PlayBurstingCollectingAnimation(IList<Reward> rewards, bool blocking, RewardBurstingCollectingAnimationController.AnimationFinishedCallback animationFinishedCallback)
    {
        // The driver's own position is used as the burst origin, treated as a world point when
        // isWorldObject is set.
        rewardBurstingController.PlayAnimation(rewards, transform.position, isWorldObject, blocking, animationFinishedCallback);
    }
}
