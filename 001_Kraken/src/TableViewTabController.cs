/*
 * Adds a table view to a tab's managed views, showing or hiding its object with the tab unless
 * doNotControlTableView is set. RefreshTableView reloads the data and by default scrolls back to
 * the top.
 */
using UnityEngine;
using UnityEngine.UI;

public class TableViewTabController : TabController {

    [Header("Table View")]
    public Tacticsoft.TableView tableView;

    public bool doNotControlTableView = false;

    private ViewInfo tableViewInfo;

    protected override void SetupView()
    {
        base.SetupView();

        if (tableView != null)
        {
            // A wrapper exists only when tableView is assigned, and RefreshTab checks tableView
            // before using it.
            tableViewInfo = new ViewInfo(tableView.gameObject);
        }
    }

    public override void RefreshTab(bool activeView)
    {
        base.RefreshTab(activeView);

        if (tableView != null && !doNotControlTableView)
        {
            tableViewInfo.SetActive(activeView);
        }
    }

    public virtual void RefreshTableView(bool scrollToTop = true)
    {
        tableView.ReloadData();
        if (scrollToTop)
        {
            tableView.scrollY = 0;
        }
    }
}
