/*
 * Feeds a table view with clan help requests the current player can answer and handles taps on
 * each row. On each store change, unless a removal tween is running, it updates known requests,
 * flags those that became null as invalid, and appends new non-null requests that CanBeHelpedBy
 * allows. It then reloads the table and tells the controller whether the list is empty and whether
 * any valid, helpable request remains. A help tap asks the controller to help and can animate the
 * row away before removing it.
 */
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Extension;
using DG.Tweening;
using Newtonsoft.Json.Linq;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

internal class ClanHelpRequestTableViewSource : ITableViewDataSource, IClanHelpRequestViewDelegate {
	
	private ClanHelpRequestDialogController controller;
	private GameObject caller;
	private TableView tableView;
	private Transform mount;
	private ClanHelpRequestListItemViewController itemPrefab;
	private float itemPrefabHeight;
	private RoleStringContainer roleStrings;
	/// <summary>
	/// Set while a row's removal tween plays. Store updates are ignored until the tween's
	/// completion handler refreshes.
	/// </summary>
	private bool tweening;
	
	private readonly Dictionary<string, TimerHelpRequest> helpRequests = new Dictionary<string, TimerHelpRequest>();
	private readonly List<string> helpRequestKeys = new List<string>();

	/// <summary>
	/// When set, the next update drops all kept requests first. Clear resets the flag, so it
	/// applies only once.
	/// </summary>
	public bool ClearOnUpdate { get; set; }

	public ClanHelpRequestTableViewSource(ClanHelpRequestDialogController controller, TableView tableView, Transform mount, ClanHelpRequestListItemViewController itemPrefab) {
	        this.controller = controller;
	        caller = controller.gameObject;
	        this.tableView = tableView;
	        this.mount = mount;
	        this.itemPrefab = itemPrefab;
	        roleStrings = AssetStore.Instance.GetRolePermissionStrings(controller);
	        // Every row uses the prefab's LayoutElement preferred height, so the prefab needs that
	        // component.
	        itemPrefabHeight = itemPrefab.GetComponent<LayoutElement>().preferredHeight;
	        tableView.dataSource = this;
	    }

	    public void Clear() {
	        helpRequests.Clear();
	        helpRequestKeys.Clear();
	        ClearOnUpdate = false;
	    }

	    public void StartObservation() {
		tweening = false;
	        TimerStore.Instance.groupHelpRequests.Observe(OnHelpRequestUpdate);
	        OnHelpRequestUpdate();
	    }

	    public void StopObservation() {
	        TimerStore.Instance.groupHelpRequests.RemoveObservation(OnHelpRequestUpdate);
	    }

	    private void OnHelpRequestUpdate() {
		if (tweening) {
			return;
		}
		
	        if (ClearOnUpdate) {
	            Clear();
	        }
	        // With no game user, -1 is passed to CanBeHelpedBy.
	        int currentUserId = UserStore.Instance.gameUser == null ? -1 : UserStore.Instance.gameUser.userId;
	        
	        foreach (var pair in TimerStore.Instance.groupHelpRequests) {
	            var request = pair.Value;
	            if (helpRequests.ContainsKey(pair.Key)) {
	                // existing request
	                if (request != null) {
	                    helpRequests [pair.Key] = request;
	                } else {
	                    // A row whose store entry became null stays listed but is flagged Invalid.
	                    helpRequests[pair.Key].Invalid = true;
	                }
	            } else {
	                // new request
	                if (request == null) {
	                    continue;
	                }
                    // Helpability is checked here only for new keys; every kept request is
                    // rechecked below for the has-requests flag.
                    if (!request.CanBeHelpedBy(currentUserId)) {
	                    continue;
	                }
	                helpRequests[pair.Key] = request;
	                helpRequestKeys.Add(pair.Key);
	            }
	        }

		// Determine whether there are available requests to be displayed
		bool currentTabHasRequests = false;
		foreach (var request in helpRequests.Values) {
			if (!request.Invalid && request.CanBeHelpedBy(currentUserId)) {
				currentTabHasRequests = true;
				break;
			}
		}
		
	        tableView.ReloadData();
		// The first flag means there are no rows at all; the second means at least one valid,
		// helpable request exists.
		controller.OnTableViewDataUpdated(helpRequestKeys.Count <= 0, currentTabHasRequests);
	    }

	    /// <summary>
	    /// With a tween target, the callback passed to controller.Help punches, shrinks and fades
	    /// the row, then removes its key and refreshes. Without a target the callback stays null
	    /// and the row remains until the store changes. A key with a null request just drops that
	    /// row without reloading the table.
	    /// </summary>
	    void IClanHelpRequestViewDelegate.OnHelpClicked(string requestKey, TimerHelpRequest request, CanvasGroup tweenTarget) {
	        if (requestKey != null && request != null) {
			System.Action<JObject> callback = null;
	            if (tweenTarget != null) {
				// Play tween once help requeset is successfully lodged
				tweening = true;
				callback = (JObject data) => {
					var delayBase = 0.1f;
					var ease = Ease.OutExpo;
			
					var fadeSequence = DOTween.Sequence()
						.Append(tweenTarget.transform.DOPunchScale(new Vector3(delayBase, delayBase, 1f), 0.25f, 2, 0.2f))
						.Append(tweenTarget.transform.DOScale(0, 0.3f).SetEase(ease))
						.OnComplete(() => {
							helpRequestKeys.Remove(requestKey);
							helpRequests.Remove(requestKey);
							tweening = false;
							OnHelpRequestUpdate();
						});
			
					var opacityDelay = delayBase;
					// The fade lasts the whole sequence minus the 0.1 s delay and 0.05 s, so it
					// ends just before the sequence does. For example, 0.25 + 0.3 = 0.55 s of
					// sequence gives a 0.4 s fade.
					var canvasGroup = tweenTarget.DOFade(0, fadeSequence.Duration() - opacityDelay - 0.05f).SetEase(ease)
						.SetDelay(opacityDelay);
			
					fadeSequence.Play();
					canvasGroup.Play();
				};
			}
	            controller.Help(request, callback);                
	        } else if (requestKey != null) {
	            helpRequestKeys.Remove(requestKey);
	            helpRequests.Remove(requestKey);
	        }
	    }

	    void IClanHelpRequestViewDelegate.OnAvatarClicked(TimerHelpRequest request) {
	        if (request != null) {
	            ProfileService.ProfileLink(request.userId);
	        }
	    }

	    int ITableViewDataSource.GetNumberOfRowsForTableView(TableView tableView) {
	        return helpRequestKeys.Count;
	    }

	    float ITableViewDataSource.GetHeightForRowInTableView (TableView tableView, int row) {
	        return itemPrefabHeight;
	    }

	    TableViewCell ITableViewDataSource.GetCellForRowInTableView (TableView tableView, int row) {
	        TableViewCell cell = null;
	    			ClanHelpRequestListItemViewController itemController;
	        // Reuses a cell by reuseIdentifier or creates one under mount, then binds it to the
	        // row's key, request and role info.
	        cell = tableView.GetOrCreateCell (itemPrefab, mount, itemPrefab.reuseIdentifier, out itemController);
	        var key = helpRequestKeys [row];
	        var request = helpRequests [key];
	        var member = Singleton<GroupStore>.Instance.members.GetValueOrNull(request.userId);
	        var roleInfo = member == null ? null : roleStrings.getRoleInfo((int) member.role);
	        itemController.Setup(this, key, request, roleInfo);
	        return cell;
	    }
}
