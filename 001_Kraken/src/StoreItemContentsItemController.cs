/*
 * A table cell that shows one reward as an icon, a title and an optional "× count". The title uses
 * the description's major text, or the reward type's name when that is empty. The cell keeps its
 * description so OnEnable can redraw it. StoreForReuse clears the description, and both
 * StoreForReuse and Clean destroy the icon's poolable object.
 */
using Prime31;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StoreItemContentsItemController : Tacticsoft.TableViewCell
{
    public const float ICON_SIZE = 80;

    public RewardItemController iconController;
    public TMP_Text title;
    public TMP_Text count;

    private RewardDescription rewardDescription;

    public void Setup(RewardDescription item)
    {
        rewardDescription = item;

        iconController.SetSize(ICON_SIZE);
        iconController.Setup(item, new RewardItemController.RewardDisplayStyle(false, false, false, false, true, false, false));

        if (string.IsNullOrEmpty(item.majorText))
        {
            title.text = Reward.GetName(item.rewardType, item.rewardAssetId);
        }
        else
        {
            title.text = item.majorText;
        }

        var countText = item.countText;
        if (!string.IsNullOrEmpty(countText))
        {
            count.text = string.Format(new LocalizedString("× {0}"), countText);
        }
        else
        {
            count.text = string.Empty;
        }
    }

    /// <summary>
    /// Redraws the last description when the cell is re-enabled. A cell that has never been set up,
    /// or has been stored for reuse, is left alone.
    /// </summary>
    private void OnEnable()
    {
        if (rewardDescription != null)
        {
            Setup(rewardDescription);
        }
    }

    public override void StoreForReuse()
    {
        base.StoreForReuse();

        // Clearing the description stops OnEnable from redrawing a recycled cell with stale data.
        rewardDescription = null;
        iconController.poolableObject.Destroy();
    }

    public override void Clean()
    {
        base.Clean();

        iconController.poolableObject.Destroy();
    }

}
