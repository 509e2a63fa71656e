/*
 * Hosts the clan hub: an info tab, a clan chest tab, and a no-clan view that belongs to no tab.
 * Setup picks the starting tab from the first argument. OnPush creates the three child views once
 * under viewMount and points the info view at the user's own clan, and OnShow applies the starting
 * tab. While shown, each group info update refreshes both tabs and toggles the no-clan view by
 * clan membership.
 */
using UnityEngine;

public class ClanHubDialogController : KrakenDialogController
{
    public enum Tab
    {
        InfoTab,
        ClanChestTab
    }

    [Header("View Mount and Prefabs")]
    public Transform viewMount;
    public ClanHubInfoDialogController infoControllerPrefab;
    public ClanChestDialogController clanChestControllerPrefab;
    public NoClanDialogController noClanControllerPrefab;

    [Header("Tabs")]
    public TabController infoTab;
    public TabController clanChestTab;

    private ClanHubInfoDialogController infoController;
    private ClanChestDialogController clanChestController;
    private NoClanDialogController noClanController;
    private TabController startingTab;

    private void CreateControllers()
    {
        if (infoController == null)
        {
            infoController = CreateController(infoControllerPrefab, infoTab);
        }

        if (clanChestController == null)
        {
            clanChestController = CreateController(clanChestControllerPrefab, clanChestTab);
        }

        if (noClanController == null)
        {
            noClanController = CreateController<NoClanDialogController>(noClanControllerPrefab);
        }
    }

    /// <summary>
    /// The false argument keeps the prefab's local layout instead of its world position;
    /// registering with a tab is optional.
    /// </summary>
    private T CreateController<T>(T controllerPrefab, TabController tab = null) where T : MonoBehaviour
    {
        var controller = GameObject.Instantiate(controllerPrefab);
        controller.transform.SetParent(viewMount, false);
        if (tab != null)
        {
            tab.AddTabView(controller.gameObject);
        }
        return controller;
    }

    public override void Setup(params object[] args)
    {
        var tab = Tab.InfoTab;
        if (args.Length >= 1)
        {
            // args[0] must be a boxed Tab for this cast to succeed; any value that is not a known
            // tab falls to the info tab.
            tab = (Tab)args[0];
        }

        switch (tab)
        {
            case Tab.InfoTab:
            default:
                startingTab = infoTab;
                break;

            case Tab.ClanChestTab:
                startingTab = clanChestTab;
                break;
        }
    }

    public override void OnPush()
    {
        base.OnPush();
        CreateControllers();
        infoController.SetupWithUserGroup();
    }

    public override void OnShow()
    {
        base.OnShow();
        if (startingTab != null)
        {
            startingTab.isOn = true;
            // Cleared after use so later shows keep whichever tab the user last chose.
            startingTab = null;
        }
        var groupStore = Singleton<GroupStore>.Instance;
        groupStore.groupInfo.Observe(OnGroupInfoUpdate);
        // Runs once right away so the views match membership without waiting for the next update.
        OnGroupInfoUpdate();
    }

    public override void OnHide()
    {
        var groupStore = Singleton<GroupStore>.Instance;
        groupStore.groupInfo.RemoveObservation(OnGroupInfoUpdate);
        base.OnHide();
    }

    private void OnGroupInfoUpdate()
    {
        OnTabClicked(true);
    }

    public void OnTabClicked(bool active)
    {
        // Events with active false are ignored; a tab shows its view only when the user is in a
        // clan and that tab is on.
        if (active)
        {
            var ingroup = Singleton<GroupStore>.Instance.isInGroup;
            infoTab.RefreshTab(ingroup && infoTab.isOn);
            clanChestTab.RefreshTab(ingroup && clanChestTab.isOn);
            noClanController.gameObject.SetActive(!ingroup);
        }
    }
}
