/*
 * Caches the ProgressBar components under this object at Start and lets a caller pick one by index
 * to flip its progress and animated flag.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class StyleGuideAssetViewer : UIBehaviour
{
    private ProgressBar[] progressBars;

    protected override void Start()
    {
        base.Start();

        progressBars = GetComponentsInChildren<ProgressBar>();
    }

    public void TestProgressBarAnimation(int idx)
    {
        if(idx < progressBars.Length)
        {
            // Sets progress to its complement, e.g. 0.25 becomes 0.75. idx must not be negative.
            progressBars[idx].SetProgress(1.0f - progressBars[idx].Progress, true, 2.00f, true);
            progressBars[idx].Animated = !progressBars[idx].Animated;
        }
    }
}
