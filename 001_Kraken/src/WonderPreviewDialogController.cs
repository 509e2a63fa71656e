using System.Collections.Generic;
using TMPro;
using UnityEngine;

using Kraken.AnimationExtentions;

using JALMELIO.Observation;
using JALMELIO.UI;
using JALMELIO.Utility;



/// <summary>
/// A dialog controller that shows a preview of the realm wonders, and the benefits they grant when contolled by a clan.
/// </summary>
public class WonderPreviewDialogController : KrakenDialogController
{

    [Header("Carousel")]
    /// <summary>
    /// The scroll view containing the pages of the carousel.
    /// </summary>
    public ScrollViewController scrollView;
    /// <summary>
    /// The preview pages to pass to the scroll view.
    /// </summary>
    public List<GameObject> previewPages;
    /// <summary>
    /// The realm pin set up with the site passed to the dialog.
    /// </summary>
    public RealmPinSiteButtonController pinController;
    /// <summary>
    /// The text on the wonder preview banner.
    /// </summary>
    public TextMeshProUGUI bannerText;
    /// <summary>
    /// The description text on the wonder preview banner.
    /// </summary>
    public TextMeshProUGUI descriptionText;
    /// <summary>
    /// The site passed to the dialog in Setup.
    /// </summary>
    private Site site;
    /// <summary>
    /// A snapshot of the current x value of the preview pages.
    /// </summary>
    private readonly List<float> sliderPositions = new List<float>();
    /// <summary>
    /// The last page selected.
    /// </summary>
    int selectedPage = -1;


    #region setup

    /// <summary>
    /// Assign Listeners.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        scrollView.onPageUpdated.AddListener(OnScrollViewPageUpdated);
    }
    
    /// <summary>
    /// Pass a site to the dialog.
    /// </summary>
    /// <param name="args"></param>
    public override void Setup(params object[] args)
    {
        // Any other argument count logs and leaves the previous site and pin untouched, so the
        // dialog shows whatever it held before.
        if (args.Length != 1)
        {
            Logging.LogError("{0}: 1 parameter expected [], got {1}", Logging.GetLogPrefix(this), args.Length);
            return;
        }
        // The cast throws if the single argument is not a Site; null passes through and reaches
        // the pin's Setup.
        site = (Site)args[0];
        if (pinController != null) {
            pinController.Setup(site);
        }
    }
    #endregion


    /// <summary>
    /// Load the data when the dialog is shown.
    /// </summary>
    public override void OnShow()
    {
        // Data is reloaded before the base show so the banner text is set by the time the dialog
        // becomes visible.
        ReloadData();
        base.OnShow();
    }
    /// <summary>
    /// Nothing to clean up when the dialog closes.
    /// </summary>
    public override void OnHide()
    {
        base.OnHide();
    }

    /// <summary>
    /// Resets the page state and reloads the scroll view.
    /// </summary>
    private void ReloadData()
    {
        sliderPositions.Clear();
        // Resetting to -1 guarantees the forced update at the end of the reload is not skipped by
        // the same-page check, even when page 0 was already selected.
        selectedPage = -1;

        var pageTransforms = new List<Transform>();
        for (int i = 0; i < previewPages.Count; i++) {
            GameObject panel = previewPages[i];
            pageTransforms.Add(panel.transform);
            sliderPositions.Add(-1);
            // Called once per page inside the loop; with no preview pages the scroll view is never
            // reset to page 0.
            scrollView.SetCurrentPage(0);
        }
        scrollView.UpdatePages(pageTransforms, false);
        // Forces the banner to match the current page, since the scroll view may not raise its
        // page event after UpdatePages.
        OnScrollViewPageUpdated(scrollView.currentPage, 0);
    }
    /// <summary>
    /// Updates the banner title and description to match the page that is now shown.
    /// </summary>
    /// <param name="page"></param>
    /// <param name="deviation"></param>
    void OnScrollViewPageUpdated(int page, float deviation)
    {
        // Don't update if the message doesn't change. 
        if (page == selectedPage) {
            return;
        }
        selectedPage = page;

        string title = string.Empty;
        string description = string.Empty;

        // Only pages 0 and 1 have their own text; every other index, including 2 and beyond, shows
        // the stronghold text.
        if (page == 0){
            title           = (string) new LocalizedString("Seek out & Seize!");
            description     = (string) new LocalizedString("Seize ownership of unique Ancient Shrines or become Ruler of the Realm from your seat at the Ancient Stronghold!");
        } else if (page == 1) {
            title       = (string) new LocalizedString("Battle for Domination!");
            description = (string) new LocalizedString("Control and defend an Ancient Shrine to earn massive benefits for your Clan and help take control over the Ancient Stronghold!");
        } else {
            title       = (string) new LocalizedString("Rule the Realm!");
            description = (string) new LocalizedString("Control the Ancient Stronghold to grant benefits to allies and penalties to enemies, all while earning rewards!");
        }

        // Both texts use the same 0.1 second pop so title and description change together.
        bannerText.AnimateTextPop(title, 0.1f);
        descriptionText.AnimateTextPop(description, 0.1f);
    }

}
