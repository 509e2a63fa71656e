/*
 * Shows one pooled troop icon and its amount inside a troop group's grid. The icon loads
 * asynchronously under this item as owner, and ReturnToPool clears those queries before handing
 * the item back.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class BattleReportDialogTroopItemController : PoolableObject
{
    public Image        icon;
    public TMP_Text     count;

    public void Setup(TroopItem troopItem, Color textColor, bool killed)
    {
        base.Setup();

        AssetStore.Instance.GetTroopIconAssetAsync(this, troopItem.troopId, troopItem.level, (sprite) =>
        {
            icon.sprite = sprite;
        }, true);

        // The killed flag is forwarded to the number formatter together with the amount.
        count.text = KrakenUtility.FormatDecimal(troopItem.amount, KrakenUtility.NameOfNumber.NONE, false, killed);
        count.color = textColor;
    }

    protected override bool ReturnToPool()
    {
        AssetStore.Instance.ClearQueriedAssets(this);

        return base.ReturnToPool();
    }
}
