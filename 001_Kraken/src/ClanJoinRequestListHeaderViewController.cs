using Tacticsoft;
using UnityEngine;

/// <summary>
/// Header cell on clan joint request list, with quick preview/summary data.
/// </summary>
public class ClanJoinRequestListHeaderViewController : TableViewCell {
    [Header("Views")]
    public GameObject pendingRequestsView;
    public GameObject noRequestsView;
    public GameObject divider;

    /// <summary>
    /// With a count of zero or less, only the empty-state view is shown and the divider is hidden.
    /// </summary>
    public void SetupWithRequestCount(int count) {
        var hasPendingRequests = (count > 0);
        pendingRequestsView.SetActive(hasPendingRequests);
        noRequestsView.SetActive(!hasPendingRequests);
        divider.SetActive(hasPendingRequests);
    }
}
