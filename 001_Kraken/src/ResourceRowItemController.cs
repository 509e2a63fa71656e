/*
 * Table row cell that shows one or two resource entries. A lone item goes in the center slot, and
 * a pair goes in the left and right slots. Setup hides all three slots first, so any slot not
 * filled this time stays hidden. Clean releases icons queried with this cell as owner.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO;

public class ResourceRowItemController : Tacticsoft.TableViewCell
{
    public Entry left;
    public Entry right;
    public Entry center;

    public override void Clean()
    {
        base.Clean();
        AssetStore.Instance.ClearQueriedAssets(this);
    }

    public void Setup(ResourceRowItem i1, ResourceRowItem i2)
    {
        Clean();

        left.container.SetActive(false);
        right.container.SetActive(false);
        center.container.SetActive(false);

        // Only i2 decides the layout. If i1 is null while i2 is set, the left slot stays hidden
        // and only the right slot shows.
        if (i2 == null)
        {
            SetupEntry(center, i1);
        }
        else
        {
            SetupEntry(left, i1);
            SetupEntry(right, i2);
        }
    }

    private void SetupEntry(Entry entry, ResourceRowItem item)
    {
        if (item == null)
        {
            entry.container.SetActive(false);
            return;
        }

        entry.container.SetActive(true);
        entry.icon.sprite = AssetStore.Instance.GetRewardIconAsset(this, Reward.Type.RESOURCE, (int)item.resourceType, SizeVarientSprite.Size.SMALL);
        entry.amount.text = string.Format(new LocalizedString("× {0}"), KrakenUtility.FormatDecimal(item.amount));
    }

    [Serializable]
    public class Entry
    {
        public GameObject container;
        public Image icon;
        public Text amount;
    }
}
