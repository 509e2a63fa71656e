/*
 * Shows one relic in a dragon modal list. Setup first clears any asset request left from earlier
 * use, then stores the unit and controller, starts an async icon load and fills the name, owned
 * count and star texts at once. Clean cancels the queried assets, so the same item can be set up
 * again by calling Setup.
 */
using UnityEngine;
using UnityEngine.UI;
using JALMELIO.UI;

public class DragonRelicModalItem : MonoBehaviour
{
    [Header("Relic Information")]
    public Image relicIcon;
    public Text relicName;
    public Text countText;
    /// <summary>
    /// Localized "×{0}" pattern: an owned count of 4 displays as "×4".
    /// </summary>
    protected string relicOwnedCountFormat = new LocalizedString("×{0}");
    public Text largeStarCountText;

    protected RelicCounterUnit relicCounterUnit;
    protected DragonSpireDialogRelicItemController relicItemController;

    public virtual void Setup(RelicCounterUnit relicCounterUnit, DragonSpireDialogRelicItemController relicItemController)
    {
        Clean();
        this.relicCounterUnit = relicCounterUnit;
        this.relicItemController = relicItemController;

        AssetStore.Instance.GetItemAssetAsync(
            gameObject,
            relicCounterUnit,
            delegate(Sprite itemIcon)
            {
                relicIcon.sprite = itemIcon;
            });

        relicName.text = relicCounterUnit.name;
        int rarity = relicCounterUnit.rarity;
        countText.text = string.Format(relicOwnedCountFormat, Singleton<ItemStore>.Instance.GetOwnedCount(relicCounterUnit.id));
        largeStarCountText.text = relicCounterUnit.stars.ToString();
    }

    public virtual void Clean()
    {
        AssetStore.Instance.ClearQueriedAssets(this);
    }
}
