/*
 * Passes setup and cleanup calls straight through to the assigned ItemCount component without
 * changing any arguments.
 */
using UnityEngine;

public class ItemCountController : MonoBehaviour {
    public ItemCount itemCount;

    public void Setup(Sprite sprite, int count, bool positiveZero)
    {
        itemCount.Setup(sprite, count, positiveZero);
    }

    public void SetupForReward(Reward reward, bool positiveZero)
    {
        itemCount.SetupForReward(reward, positiveZero);
    }

	public void Clean()
	{
		itemCount.Clean ();
	}
}
