/*
 * Fades a set of canvas groups as a scroll view moves between pages: on each page update the
 * transition's magnitude is doubled, run through transitionCurve, and written as the alpha of
 * every group.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


[RequireComponent(typeof(ScrollViewController))]
public class CarouselTransitionController: UIBehaviour
{
    ScrollViewController _scrollViewController;
    
    public CanvasGroup[] content;
    public AnimationCurve transitionCurve;

    protected override void Awake()
    {
        base.Awake();

        _scrollViewController = GetComponent<ScrollViewController>();

        _scrollViewController.onPageUpdated.AddListener(OnScrollViewScrolled);
    }

    protected void OnScrollViewScrolled(int page, float transition)
    {
        // Example: transition -0.25 gives a curve input of 0.5.
        var absTransition = Mathf.Abs(transition) * 2;

        var alpha = transitionCurve.Evaluate(absTransition);

        for (int i = 0, max = content.Length; i < max; i++)
        {
            content[i].alpha = alpha;
        }
    }
}
