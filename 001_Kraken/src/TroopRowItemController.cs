/*
 * A table cell that shows up to three troop or hero entries side by side. Setup fills the left,
 * middle and right slots from its three arguments in that order, and hides any slot whose item is
 * null. Icons load asynchronously against this cell. Clean clears those pending loads before the
 * base cleanup, so a recycled cell does not receive late sprites.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TroopRowItemController : Tacticsoft.TableViewCell
{
    [Serializable]
    public class Entry
    {
        public GameObject container;
        public Image icon;
        public Text level;
        public Text amount;
    }

    public Entry left;
    public Entry middle;
    public Entry right;

    private AssetStore assetStore
    {
        get { return AssetStore.Instance; }
    }

    public void Setup(TroopRowItem i1, TroopRowItem i2, TroopRowItem i3)
    {
        var techTree = Singleton<TechTreeStore>.Instance.techTree;

        SetupEntry(left, i1, techTree);
        SetupEntry(middle, i2, techTree);
        SetupEntry(right, i3, techTree);
    }

    public override void Clean()
    {
        AssetStore.Instance.ClearQueriedAssets(this);

        base.Clean();
    }

    /// <summary>
    /// A troop shows its icon by troop id and level, plus its level and amount. A hero shows its
    /// icon by type and rank, its level and a fixed count of 1. An item of any other subtype leaves
    /// the slot unchanged.
    /// </summary>
    private void SetupEntry(Entry entry, TroopRowItem item, AccessibleTechTree techTree)
    {
        if (item == null)
        {
            entry.container.SetActive(false);
        }
        else if (item is TroopItem)
        {
            var troopItem = item as TroopItem;

            entry.container.SetActive(true);
            AssetStore.Instance.GetTroopIconAssetAsync(this, troopItem.troopId, troopItem.level, sprite => { entry.icon.sprite = sprite; }, true);
            
            entry.level.text = string.Format(new LocalizedString("Lv {0}"), troopItem.level);
            // The amount goes through FormatDecimal before the "× " prefix is added.
            entry.amount.text = string.Format(new LocalizedString("× {0}"), KrakenUtility.FormatDecimal(troopItem.amount));
        }
        else if (item is HeroItem)
        {
            var heroItem = item as HeroItem;

            entry.container.SetActive(true);
            assetStore.GetHeroListAssetAsync(this, heroItem.heroType, heroItem.heroRank, sprite => { entry.icon.sprite = sprite; }, true);
            
            entry.level.text = string.Format(new LocalizedString("Lv {0}"), heroItem.level);
            entry.amount.text = string.Format(new LocalizedString("× {0}"), 1);
        }
    }
}
