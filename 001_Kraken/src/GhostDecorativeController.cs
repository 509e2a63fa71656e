/*
 * Decorative sprite that moves between sorting orders set one delta below and above its starting
 * order, and fires its animator's "trigger" at random. For example, a start of 5 and a delta of 1
 * give 4 and 6. The roll happens every 15th frame, so at 60 fps it is 4 rolls per second. A
 * probability of 0.1 then averages about 0.4 triggers per second.
 */
using UnityEngine;

public class GhostDecorativeController : MonoBehaviour
{
    public int sortingOrderDelta = 1;
    public float triggerProbability;

    private SpriteRenderer spriteRenderer;
    private int lowSortingOrder;
    private int highSortingOrder;
    private Animator animator;

    void Start()
    {
        animator = GetComponent<Animator>();
        spriteRenderer = GetComponent<SpriteRenderer>();
        lowSortingOrder = spriteRenderer.sortingOrder - sortingOrderDelta;
        highSortingOrder = spriteRenderer.sortingOrder + sortingOrderDelta;
    }

    public void SetLowSortingOrder()
    {
        spriteRenderer.sortingOrder = lowSortingOrder;
    }

    public void SetHighSortingOrder()
    {
        spriteRenderer.sortingOrder = highSortingOrder;
    }

    void Update()
    {
        if (Time.frameCount % 15 == 0)
        {
            if (Random.value <= triggerProbability)
            {
                animator.SetTrigger("trigger");
            }
        }
    }
}
