using System;
using System.Collections.Generic;
using System.Linq;
using JALMELIO;
using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The controller for the "inventory dialog" which shows tabs, one for each inventory item type.
/// </summary>
public class InventoryDialogController : KrakenDialogController {
	
	/// <summary>
	/// The header container rect.
	/// </summary>
	[Header("Header")]
	public RectTransform header;
	
	/// <summary>
	/// The radio button container for table content.
	/// </summary>
	[Header("Tabs")]
	public ToggleGroup tabToggleGroup;

	/// <summary>
	/// The mount point for tab prefabs.
	/// </summary>
	public RectTransform tabMount;
	
	/// <summary>
	/// The mount point for the different content tables.
	/// </summary>
	[Header("Views")]
	public RectTransform viewMount;
	
	/// <summary>
	/// Capacity hint only for the tab lists below; more or fewer tabs still work because the lists
	/// grow as needed.
	/// </summary>
	private const int ExpectedTabs = 4;

	// tabArgs setup
	private List<InventoryDialogTabArgs> safeTabs = new List<InventoryDialogTabArgs>(ExpectedTabs);
	private List<InventoryDialogTabArgs> unsafeTabs = new List<InventoryDialogTabArgs>(ExpectedTabs);

	private List<TableViewTabController> tabControllers = new List<TableViewTabController>(ExpectedTabs);
	private List<AbstractInventoryController> inventoryControllers = new List<AbstractInventoryController>(ExpectedTabs);
	private int activeTabIndex = -1;

	/// <summary>
	/// Expects args[0] to be a GameObject, which is reparented under this dialog, and args[1] to be
	/// an InventoryDialogTabArgs array; a missing args[0] throws here.
	/// </summary>
	public override void Setup(params object[] args) {
		GameObject image = args[0] as GameObject;
		image.transform.SetParent(transform);
		
		InventoryDialogTabArgs[] tabArgs = args[1] as InventoryDialogTabArgs[];
		SetupTabsFromArgs(tabArgs);
	}

	public override void OnShow() {
		base.OnShow();

		// The tab strip is shown only when at least two valid tabs survive filtering; with one or
		// zero tabs it is hidden.
		bool showTabs = safeTabs.Count > 1;
		tabMount.gameObject.SetActive(showTabs);

		// make the viewMount take up the whole parent if the tabs are unnecessary
		if (!showTabs) {
			// we dont account for the scale because the top of the header is at 50% and we want
			// the viewMount to start below the header
			viewMount.offsetMax = new Vector2(viewMount.offsetMax.x, -header.rect.height);
		}
		
		// The range check covers zero valid tabs, where activeTabIndex is 0 but no controller
		// exists.
		if (0 <= activeTabIndex && activeTabIndex < inventoryControllers.Count) {
			inventoryControllers[activeTabIndex].OnShow();
		}
	}

	/// <summary>
	/// Every sub-controller is hidden, not only the active one, so no observer registered by an
	/// earlier OnShow is left attached.
	/// </summary>
	public override void OnHide() {
		foreach (AbstractInventoryController controller in inventoryControllers) {
			controller.OnHide();
		}
		
		base.OnHide();
	}

	/// <summary>
	/// Clean runs only on pop, so a dialog that is hidden and shown again keeps its controllers.
	/// </summary>
	public override void OnPop() {
		foreach (AbstractInventoryController controller in inventoryControllers) {
			controller.Clean();
		}
		
		base.OnPop();
	}

	/// <summary>
	/// Null entries are logged and skipped, and tabs whose definition fails IsSane are dropped. Tab
	/// indices therefore count only the surviving tabs, in the order given.
	/// </summary>
	private void SetupTabsFromArgs(InventoryDialogTabArgs[] argList) {
		// clear out old content
		ClearOldTabs();
		
		// convert the array to a list
		unsafeTabs.Clear();
		if (argList != null) {
			foreach (InventoryDialogTabArgs args in argList) {
				if (args != null) {
					unsafeTabs.Add(args);
				}
				else {
					Logging.LogError("InventoryDialogController must be passed an array of InventoryDialogTabArgs objects");
				}
			}
		}
		
		// clean up args and filter out bad prefabs
		safeTabs.Clear();
		// Assumes every non-null args has a non-null tab; a null tab throws inside the lambda.
		safeTabs.AddRange(unsafeTabs.Where(unsafeTab => unsafeTab.tab.IsSane()));
		unsafeTabs.Clear();
		
		// set up the controllers/toggles in the given order
		int tabCount = safeTabs.Count;
		
		// default to the 0th iff no initial tab is found
		int initialTabIndex = -1;
		// The first tab flagged isInitialTab wins; any later flags are ignored. If none is
		// flagged, tab 0 is used.
		for (int index = 0; index < tabCount; ++index) {
			if (safeTabs[index].isInitialTab) {
				initialTabIndex = index;
				break;
			}
		}
		if (initialTabIndex < 0) {
			initialTabIndex = 0;
		}
		
		// create each set of controllers and tabs
		tabControllers.Clear();
		for (int tabIndex = 0; tabIndex < tabCount; ++tabIndex) {
			CreateTab(safeTabs[tabIndex], tabIndex, initialTabIndex == tabIndex);
		}

		// Set after CreateTab, so toggle callbacks fired while the tabs are built see the previous
		// index.
		activeTabIndex = initialTabIndex;
	}

	private void CreateTab(InventoryDialogTabArgs tabArgs, int index, bool initialValue) {
		// add new controller and view
		AbstractInventoryController view = Instantiate(tabArgs.tab.controllerPrefab);
		// worldPositionStays false keeps the prefab's local layout under the mount instead of
		// keeping its world position.
		view.transform.SetParent(viewMount, false);
		inventoryControllers.Add(view);
		
		// add new tab
		TableViewTabController tab = Instantiate(tabArgs.tab.tabPrefab);
		tab.transform.SetParent(tabMount, false);
		// Each tab toggle controls exactly one view, the controller created just above.
		tab.SetTabViews(new []{view.gameObject});
		tabControllers.Add(tab);
		
		// set up callback to update visibility
		Toggle tabToggle = tab.tab;
		// isOn is set before the group is assigned, so the group does not switch the other toggles
		// off while they are added one by one.
		tabToggle.isOn = initialValue;
		tabToggle.group = tabToggleGroup;
		// The prefab may carry serialized listeners; they are removed so only this dialog's
		// handler runs.
		tabToggle.onValueChanged.RemoveAllListeners();
		// The index is captured by value per call, so each toggle reports its own position.
		tabToggle.onValueChanged.AddListener(value => OnToggleValueChanged(index, value));
		
		view.Setup(tabArgs.args);
		tab.RefreshTab();
	}

	private void ClearOldTabs() {
		// clear old sub-controllers
		int oldTabCount = tabMount.childCount;
		// Children are walked from the end. Destroy is deferred until the end of the frame, so
		// childCount is still the old value when new children are added in the same frame.
		for (int index = oldTabCount - 1; index >= 0; --index) {
			Destroy(tabMount.GetChild(index).gameObject);
		}
		
		// do the same for the contents
		int oldContentCount = viewMount.childCount;
		for (int index = oldContentCount - 1; index >= 0; --index) {
			Destroy(viewMount.GetChild(index).gameObject);
		}
		
		inventoryControllers.Clear();
	}

	/// <summary>
	/// Runs for both the toggle turned off and the toggle turned on, so both tabs refresh. Only the
	/// newly on tab gets OnShow; the previous tab gets no OnHide here.
	/// </summary>
	private void OnToggleValueChanged(int index, bool value) {
		tabControllers[index].RefreshTab();

		// only show the next tab if it toggled on
		if (value && index != activeTabIndex) {
			activeTabIndex = index;
			inventoryControllers[index].OnShow();
		}
	}
}
