/*
 * Shows one troop category of a battle report, such as killed or survived, as a grid of pooled
 * troop items. Setup releases the old items, switches from the empty view to the content, and
 * fills the grid. The count shows the sum of the listed amounts, while the total text shows a
 * separate total supplied by the caller. Callers hide the whole category through isEmpty, and
 * GetMinHeight measures the grid for layout.
 */
using JALMELIO.Extension;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BattleReportDialogTroopGroupController : MonoBehaviour
{
    
    public GameObject emptyView;
    public GameObject content;
    public TMP_Text sectionTitle;
    public TMP_Text totalTroopText;
    public TMP_Text count;
    public GridLayoutGroup gridView;
    public Color textColor;

    private RectTransform   _gridRectTransform;
    private ObjectPool      managedItemPool;
    private List<BattleReportDialogTroopItemController> items = new List<BattleReportDialogTroopItemController>();

    /// <summary>
    /// Reads whether the empty view is active. Setting it shows either the empty view or the
    /// content, whichever of the two is assigned.
    /// </summary>
    public bool isEmpty
    {
        get { return emptyView.active; }
        set
        {
            if (emptyView != null) emptyView.SetActive(value);
            if (content != null) content.SetActive(!value);
        }
    }

    /// <summary>
    /// Fetches the grid's RectTransform once and then reuses the cached reference.
    /// </summary>
    RectTransform gridRectTransform
    {
        get
        {
            if (_gridRectTransform == null)
            {
                _gridRectTransform = gridView.GetComponent<RectTransform>();
            }

            return _gridRectTransform;
        }
    }
    
    public void Setup(List<TroopItem> troopItems, ObjectPool itemPool, bool showStats = true, bool killed = false, long totalTroopCount = 0, string title = null)
    {
        Clean();

        this.managedItemPool = itemPool;
        // Setup always shows the content, even when troopItems is empty.
        isEmpty = false;

        if (sectionTitle != null && !string.IsNullOrEmpty(title))
        {
            sectionTitle.text = title;
        }

        if (showStats)
        {
            // Sums the amounts of all listed items, so amounts of 100 and 250 display 350.
            var maxTroopCount = 0UL;
            
            foreach (var troopItem in troopItems)
            {
                var itemController = managedItemPool.GetObject().GetComponent<BattleReportDialogTroopItemController>();
                itemController.Setup(troopItem, textColor, killed);
                itemController.transform.SetParent(gridView.transform);
                items.Add(itemController);

                maxTroopCount += troopItem.amount;
            }

            if (count != null)
                count.text = KrakenUtility.FormatDecimal(maxTroopCount, KrakenUtility.NameOfNumber.NONE, false, killed);
            if (totalTroopText != null)
                totalTroopText.text = KrakenUtility.FormatDecimal(totalTroopCount, true, true);
        }
        else
        {
            if (count != null)
                count.text = (string)new LocalizedString("???");
            
            if (totalTroopText != null)
                totalTroopText.text = (string)new LocalizedString("???");
        }
    }
    
    public float GetMinHeight()
    {
        // Treats the item count as the row count, with at least one row so that an empty grid
        // still reserves height. It then adds the grid's top and bottom insets from its
        // RectTransform offsets.
        var rowsCount = Mathf.Max(1, items.Count);

        return gridView.GetHeight(rowsCount, 0f) - gridRectTransform.offsetMax.y + gridRectTransform.offsetMin.y;
    }

    public void Clean()
    {
        foreach (var itemController in items)
        {
            // Releases every item taken from the pool, then clears the list so the next Setup
            // starts from none.
            itemController.Destroy();
        }

        items.Clear();
    }
}
