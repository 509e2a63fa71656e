/*
 * Drives the clan help dialog, which has two parts: a scroll view of the user's own help requests,
 * fed by ClanHelpRequestScrollViewSource, and a table of other members' requests, fed by
 * ClanHelpRequestTableViewSource. Both sources are built once in Awake and cleared on push and
 * pop. They observe data only while the dialog is shown and the user is in a clan, and they report
 * back through the two data-updated callbacks. Group info changes re-check membership, and not
 * being in a clan raises a single alert whose dismissal swaps this dialog for the clan join
 * dialog.
 */
using JALMELIO.Observation;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class ClanHelpRequestDialogController : KrakenDialogController
{
    [Header("User Requests")]
    public GameObject panel;
    public GameObject headerShadow;
    public ScrollViewController scrollView;
    public ObjectPool scrollViewItemPool;

    [Header("Member Requests")]
    public Tacticsoft.TableView tableView;
    public Transform viewMount;
    public ClanHelpRequestListItemViewController itemPrefab;
    public GameObject emptyView;
    public GradientButton helpAllButton;

    private ClanHelpRequestScrollViewSource scrollViewSource;
    private ClanHelpRequestTableViewSource tableViewSource;
    private bool showingGroupInfoAlert = false;

    protected override void Awake()
    {
        base.Awake();
        scrollViewSource = new ClanHelpRequestScrollViewSource(this, scrollView, scrollViewItemPool);
        tableViewSource = new ClanHelpRequestTableViewSource(this, tableView, viewMount, itemPrefab);
    }

    public override void OnPush()
    {
        base.OnPush();
        if (scrollViewSource != null)
        {
            scrollViewSource.Clear();
        }
        if (tableViewSource != null)
        {
            tableViewSource.Clear();
        }
    }

    public override void OnPop()
    {
        if (scrollViewSource != null)
        {
            scrollViewSource.Clear();
        }
        if (tableViewSource != null)
        {
            tableViewSource.Clear();
        }
        base.OnPop();
    }

    public override void OnShow()
    {
        base.OnShow();
        // When the user has no clan, neither source starts observing and the no-clan alert is
        // shown instead.
        var ingroup = CheckGroupInfo();
        if (ingroup)
        {
            scrollViewSource.StartObservation();
            tableViewSource.StartObservation();
            Singleton<GroupStore>.Instance.groupInfo.Observe(OnGroupInfoUpdated);
        }
    }

    public override void OnHide()
    {
        Singleton<GroupStore>.Instance.groupInfo.RemoveObservation(OnGroupInfoUpdated);
        tableViewSource.StopObservation();
        scrollViewSource.StopObservation();
        base.OnHide();
    }

    public void OnScrollViewDataUpdated(bool empty)
    {
        // The user's own request panel and its header shadow are hidden together when there is
        // nothing to show.
        panel.SetActive(!empty);
        headerShadow.SetActive(!empty);
    }

    public void OnTableViewDataUpdated(bool empty, bool helpAll)
    {
        emptyView.SetActive(empty);
        helpAllButton.Actionable = helpAll;
    }

    private void OnGroupInfoUpdated()
    {
        CheckGroupInfo();
    }

    private bool CheckGroupInfo()
    {
        var ingroup = Singleton<GroupStore>.Instance.isInGroup;
        if (!ingroup)
        {
            ShowNoClanAlert();
        }
        return ingroup;
    }

    private void ShowNoClanAlert()
    {
        // The flag keeps repeated group info updates from stacking several alerts; only dismissing
        // the alert resets it.
        if (!showingGroupInfoAlert)
        {
            KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Not in a clan!"), new LocalizedString("You must be in a clan to view clan help."), null, OnGroupInfoAlertDismissed, null);
            showingGroupInfoAlert = true;
        }
    }

    private void OnGroupInfoAlertDismissed()
    {
        showingGroupInfoAlert = false;
        KrakenScreenController.Instance.HideDialogs();
        KrakenScreenController.Instance.ShowDialog<ClanJoinDialogController>();
    }

    public void Help()
    {
        // ClearOnUpdate stays true only while the help-all request is in flight; both the success
        // and failure callbacks reset it.
        tableViewSource.ClearOnUpdate = true;
        TimerService.SendTimerHelpsAll(gameObject, delegate(JObject data)
        {
            tableViewSource.ClearOnUpdate = false;
        }, delegate(JObject data, string message)
        {
            tableViewSource.ClearOnUpdate = false;
        });
    }

    public void Help(TimerHelpRequest request, System.Action<JObject> success)
    {
        // The caller's success callback is passed straight through, with no failure callback.
        TimerService.SendTimerHelps(gameObject, request, success, null);
    }
}
