/*
 * Fills the header above a store category: the title in the category's gradient colors or a
 * default, plus an optional countdown to the promotion end that reloads store data when it
 * finishes. The height depends only on whether the timer is shown.
 */
using System;
using JALMELIO.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using ColorUtility = JALMELIO.Utility.ColorUtility;

public class StoreMenuHeaderController : StoreMenuCellController {
    public Image banner;
    public Image leftBannerIcon;
    public Image rightBannerIcon;
    public TMP_Text title;

    public GameObject timerView;
    public TMP_Text refreshTimerLabel;
    public BaseTimerTextController refreshTimerController;

    public float GetPreferredHeight(StoreSortingCategory category, bool showTimer) {
        // Only showTimer is read: 130 with the timer row and 95 without it.
        return showTimer ? 130 : 95;
    }

    public void Setup(StoreSortingCategory category, DateTime? promoEndDateTime, bool hasHighlightOnlyPromos) {
        if (category != null) {
            title.text = category.categoryName;

            Color topColor = ColorUtility.CreateFromRGBInt(category.titleTopColor);
            Color bottomColor = ColorUtility.CreateFromRGBInt(category.titleBottomColor);
            title.colorGradient = new VertexGradient(topColor, topColor, bottomColor, bottomColor);
        }
        else {
            // A null category falls back to a localized default title in plain white.
            title.text = (string)new LocalizedString("Items");
            title.colorGradient = new VertexGradient(Color.white);
        }

        // Setup the refresh timer
        if (promoEndDateTime.HasValue) {
            // Highlight-only promos are labelled as ending, and other promos as refreshing.
            refreshTimerLabel.text = hasHighlightOnlyPromos ? (string)new LocalizedString("Ends in") : (string)new LocalizedString("Refreshes in");
            // Counts down to the promotion end and shows the localized Now once that time is
            // reached.
            refreshTimerController.StartTicking(promoEndDateTime.Value, (string)new LocalizedString("Now"));
            refreshTimerController.OnTimerFinishedAction += OnRefreshTimerFinished;
        }

        // Show the timer if we have a refresh time
        timerView.SetActive(promoEndDateTime.HasValue);
    }

    /// <summary>
    /// Reloads store data when the countdown completes.
    /// </summary>
    private void OnRefreshTimerFinished() {
        Singleton<StoreStore>.Instance.Refresh();
    }

    public override void SetStyle(Style style) {
        base.SetStyle(style);
        leftBannerIcon.gameObject.SetActive(style.showBannerIcons);
        rightBannerIcon.gameObject.SetActive(style.showBannerIcons);
    }
}
