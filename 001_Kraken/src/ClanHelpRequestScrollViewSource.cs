/*
 * Keeps a paged scroll view in step with the player's own help requests in TimerStore. Each store
 * change prunes removed keys, appends new ones in arrival order and updates the rest. ReloadData
 * then destroys pages for removed keys, reuses or pulls pooled pages for the others, and rebuilds
 * the scroll view. Only pages within 2.5 positions of the scroll position stay loaded.
 * StartObservation is paired with StopObservation.
 */
using Newtonsoft.Json.Linq;
using JALMELIO.Extension;
using UnityEngine;
using System.Collections.Generic;
using Tacticsoft;
using DG.Tweening;
using JALMELIO;

internal class ClanHelpRequestScrollViewSource {
	
	private ClanHelpRequestDialogController controller;
	private ScrollViewController scrollView;
	private ObjectPool itemPool;
	private RoleStringContainer roleStrings;
	
	/// <summary>
	/// helpRequestKeys sets page order; helpRequests and helpRequestPages are looked up by the same
	/// key.
	/// </summary>
	private readonly Dictionary<string, TimerHelpRequest> helpRequests = new Dictionary<string, TimerHelpRequest>();
	private readonly List<string> helpRequestKeys = new List<string>();
	private readonly Dictionary<string, ClanHelpRequestPanelItemViewController> helpRequestPages = new Dictionary<string, ClanHelpRequestPanelItemViewController>();
	
	/// <summary>
	/// Starts at -1 so the first page event from the scroll view is never treated as unchanged.
	/// </summary>
	private int currentPage = -1;
	
	public ClanHelpRequestScrollViewSource(ClanHelpRequestDialogController controller, ScrollViewController scrollView, ObjectPool itemPool) {
		this.controller = controller;
		this.scrollView = scrollView;
		this.itemPool = itemPool;
		roleStrings = AssetStore.Instance.GetRolePermissionStrings(controller);
		scrollView.onPageUpdated.AddListener(OnScrollViewPageUpdated);
	}
	
	/// <summary>
	/// Clears request data only. Cached pages stay until the next ReloadData finds their keys
	/// missing.
	/// </summary>
	public void Clear() {
		helpRequests.Clear();
		helpRequestKeys.Clear();
	}
	
	public void StartObservation() {
		TimerStore.Instance.userHelpRequests.Observe(OnHelpRequestUpdate);
		OnHelpRequestUpdate();
	}
	
	public void StopObservation() {
		TimerStore.Instance.userHelpRequests.RemoveObservation(OnHelpRequestUpdate);
	}

	private void OnHelpRequestUpdate() {
		// Remove obsolete items
		{
			var obsoleteKeys = new List<string>();
			foreach (var key in helpRequestKeys) {
				if (!TimerStore.Instance.userHelpRequests.ContainsKey(key)) {
					obsoleteKeys.Add(key);
				}
			}
			foreach (var key in obsoleteKeys) {
				helpRequestKeys.Remove(key);
				helpRequests.Remove(key);
			}
		}
		
		// Add new items and update existing items
		foreach (var pair in TimerStore.Instance.userHelpRequests) {
			// Only new keys are appended, so existing requests keep their page position.
			if (!helpRequests.ContainsKey(pair.Key)) {
				helpRequestKeys.Add(pair.Key);
			}
			helpRequests[pair.Key] = pair.Value;
		}

		ReloadData();
		// True tells the controller the list is empty.
		controller.OnScrollViewDataUpdated(helpRequestKeys.Count <= 0);
	}

	private void ReloadData() {
		// Invalidate obsolete item pages
		{
			var obsoleteKeys = new List<string>();
			foreach (var key in helpRequestPages.Keys) {
				if (!helpRequests.ContainsKey(key)) {
					obsoleteKeys.Add(key);
				}
			}
			foreach (var key in obsoleteKeys) {
				var page = helpRequestPages.GetValueOrNull(key);
				if (page != null) {
					Object.Destroy(page.gameObject);
					helpRequestPages.Remove(key);
				}
			}
		}

		var pages = new List<Transform>();
		for (int i = 0; i < helpRequestKeys.Count; i++) {
			var page = GetPageInScrollView(i);
			pages.Add(page.transform);
		}
		scrollView.UpdatePages(pages, false);
		// pagePosition minus currentPage gives the fractional offset. Force reapplies loading even
		// when the page number has not changed.
		UpdateScrollViewPages(scrollView.currentPage, scrollView.pagePosition - scrollView.currentPage, true);
	}

	private ClanHelpRequestPanelItemViewController GetPageInScrollView(int index) {
		var key = helpRequestKeys[index];
		var request = helpRequests[key];
		
		var member = Singleton<GroupStore>.Instance.members.GetValueOrNull(request.userId);
		var roleInfo = member == null ? null : roleStrings.getRoleInfo((int) member.role);

		var page = helpRequestPages.GetValueOrNull(key);
		// A key seen for the first time takes a page from the pool; later reloads reuse that page
		// and only call Setup again.
		if (page == null) {
			page = itemPool.GetObject().GetComponent<ClanHelpRequestPanelItemViewController>();
			helpRequestPages[key] = page;
		}
		page.Setup(request, roleInfo);
		return page;
	}
	
	private void OnScrollViewPageUpdated(int page, float deviation) {
		UpdateScrollViewPages(page, deviation, false);
	}

	private void UpdateScrollViewPages(int page, float deviation, bool force) {
		if (page == currentPage && !force) {
			return;
		}
		
		for (int i = 0; i < helpRequestKeys.Count; i++) {
			var key = helpRequestKeys[i];
			var item = helpRequestPages.GetValueOrNull(key);
			if (item != null) {
				// Loads pages whose distance from the exact scroll position is under 2.5. For
				// example, at page 3 with deviation 0.4, pages 1 to 5 load (distances 2.4 down to
				// 0.4 to 1.6) and page 6 at 2.6 unloads.
				if (Mathf.Abs(page + deviation - i) < 2.5f) {
					item.Load();
				} else {
					item.Unload();
				}
			}
		}

		currentPage = page;
	}
}
