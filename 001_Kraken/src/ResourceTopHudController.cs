using JALMELIO.Observation;
using JALMELIO.UI;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Class used by the top hud of the game. this is different from the class <c> TopHudController</c> which shows clan resources
/// and user profile.
/// </summary>
public class ResourceTopHudController : AbstractViewController
{
    [Header("Resource Top Hud")]
    public ResourceMeterController foodMeter;
    public ResourceMeterController goldMeter;
    public ResourceMeterController stoneMeter;
    public BankMeterController jewelMeter;

    private bool recording;

    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>
    /// Opens the store only when a store menu is not already showing, so repeated taps do not stack
    /// menus.
    /// </summary>
    public void OnGemsClicked()
    {
        if (!KrakenScreenController.Instance.HasMenu<StoreMenuController>())
        {
            StoreService.StoreLink();
        }
    }

    /// <summary>
    /// Each resource button opens the inventory tokens for that resource type.
    /// </summary>
    public void OnFoodClicked()
    {
        InventoryService.ResourceTokenLink(ResourceType.FOOD);
    }

    public void OnGoldClicked()
    {
        InventoryService.ResourceTokenLink(ResourceType.GOLD);
    }

    public void OnStoneClicked()
    {
        InventoryService.ResourceTokenLink(ResourceType.STONE);
    }
}
