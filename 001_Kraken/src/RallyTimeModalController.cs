/*
 * Asks the player to choose a rally duration for a site before continuing. Setup takes the site
 * and an Action<int>, shows the site's coordinates and pulls one item per configured duration from
 * a pool, checking the first. Items report checks back through OnRallyTimeItemChecked. Continue
 * hides the modal and passes the chosen duration to the callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using JALMELIO;

public class RallyTimeModalController : KrakenModalController  {
    public TextMeshProUGUI coordinates;
    public GameObject rallyTimeList;
    public ObjectPool rallyTimeItemPool;

    private Action<int> continueCallback;
    private Site site;
    private RallyTimeItemController chosenRallyTimeItem;
    private List<RallyTimeItemController> rallyTimeItems = new List<RallyTimeItemController>();

    public override void Setup(params object[] args) {
        // Any other argument count logs an error and leaves the modal unchanged.
        if(args.Length != 2) {
            JALMELIO.Utility.Logging.LogError("{0}: 1 parameter expected [(Site site), (Action) continueCallback], got {1}", 
                JALMELIO.Utility.Logging.GetLogPrefix(this), args.Length);
            return;
        }

        site = args[0] as Site;
        continueCallback = args[1] as Action<int>;

        chosenRallyTimeItem = null;

        coordinates.text = KrakenUtility.FormatCoordinate(site.x, site.y);

        foreach (var duration in Singleton<ConfigStore>.Instance.rallyDurations) {
            var rallyTimeItem = rallyTimeItemPool.GetObject<RallyTimeItemController>();
            rallyTimeItem.Setup(duration, this);
            rallyTimeItem.transform.SetParent(rallyTimeList.transform, false);
            rallyTimeItems.Add(rallyTimeItem);
        }

        // With no configured durations nothing is chosen, and Continue then skips the callback.
        if (rallyTimeItems.Count > 0) {
            rallyTimeItems[0].Check();
            chosenRallyTimeItem = rallyTimeItems[0];
        }
    }

    protected override void OnDisable() {
        // Returning the items to the pool and clearing the list on disable keeps the next Setup
        // from adding a second set of rows.
        rallyTimeItemPool.Reset();
        rallyTimeItems.Clear();
    }

    public void OnContinueButtonClicked() {
        // The modal is hidden before the callback runs.
        KrakenScreenController.Instance.HideModal<RallyTimeModalController>();

        if (continueCallback != null && chosenRallyTimeItem != null) {
            continueCallback(chosenRallyTimeItem.RallyTime);
        }
    }

    public void OnRallyTimeItemChecked(RallyTimeItemController rallyTimeItem) {
        if (chosenRallyTimeItem != null) {
            chosenRallyTimeItem.UnCheck();
        }
        chosenRallyTimeItem = rallyTimeItem;
    }

    public void OnCloseButtonClicked() {
       KrakenScreenController.Instance.HideModal<RallyTimeModalController>();
    }
}
