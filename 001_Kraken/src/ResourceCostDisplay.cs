/*
 * Lays out pooled cost items under this transform, one for each resource whose amount is positive,
 * each colored by whether the player's displayed stock covers it. DisplayAttributes first returns
 * the previous items through Clean. It then maps the four amounts, in order, to resource keys 1 to
 * 4 and to GOLD, FOOD, STONE and EVENT. Items come from the custom pool when one is assigned,
 * otherwise from the shared UI pool. An optional padding spacer created in Awake is moved back to
 * the last child after each rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO;
using JALMELIO.Utility;

public class ResourceCostDisplay : MonoBehaviour
{
    /// <summary>
    /// Minimum height of the trailing spacer. A value of zero or less creates no spacer, and
    /// paddingRect then stays null; every use is guarded by the same padding &gt; 0 test.
    /// </summary>
    [Header("Display Style")]
    public int padding;
    private RectTransform paddingRect;

    [Header("Optional")]
    public ObjectPool customCategoryTitlePool;
    public ObjectPool customObjectPool;
    /// <summary>
    /// Holds the items currently shown. The list is created in Awake, so Clean and
    /// DisplayAttributes must not run before Awake has run.
    /// </summary>
    private List<ResourceCostDisplayItem> resourceCostDisplays;

    void Awake()
    {
        resourceCostDisplays = new List<ResourceCostDisplayItem>();

        if (padding > 0)
        {
            // The spacer's LayoutElement minHeight reserves vertical space for any layout that
            // reads LayoutElement values.
            GameObject paddingObject = new GameObject("Padding", typeof(RectTransform));
            LayoutElement layout = paddingObject.AddComponent<LayoutElement>();
            layout.minHeight = padding;
            paddingRect = paddingObject.transform as RectTransform;
            paddingRect.SetParent(transform);
            paddingRect.SetAsLastSibling();
        }
    }

    public void DisplayAttributes(float res1Amount, float res2Amount, float res3Amount, float res4Amount)
    {
        Clean();

        // Amounts of zero or below produce no item. For example, amounts (500, 0, 20, 0) give a
        // GOLD item and then a STONE item. If the displayed stock for key 1 is 400, the GOLD item
        // is marked unmet because 400 < 500.
        if (res1Amount > 0.0)
        {
            ResourceCostDisplayItem displayItem = GetDisplayItem();
            Resource playerResource;
            // The error is only logged; a missing resource shows the row as not affordable.
            if (!ResourceStore.Instance.displayedResources.TryGetValue(1, out playerResource))
            {
                Logging.LogError("Error getting resource store displayed resources for resource 1", Logging.GetLogPrefix(this));
            }
            displayItem.SetResource(ResourceType.GOLD, res1Amount, playerResource != null && playerResource.amount >= res1Amount);
            // Passing worldPositionStays false keeps the pooled item's local layout values instead
            // of preserving its world position.
            displayItem.transform.SetParent(transform, false);
            resourceCostDisplays.Add(displayItem);
        }

        if (res2Amount > 0.0)
        {
            ResourceCostDisplayItem displayItem = GetDisplayItem();
            Resource playerResource;
            if (!ResourceStore.Instance.displayedResources.TryGetValue(2, out playerResource))
            {
                Logging.LogError("Error getting resource store displayed resources for resource 2", Logging.GetLogPrefix(this));
            }
            displayItem.SetResource(ResourceType.FOOD, res2Amount, playerResource != null && playerResource.amount >= res2Amount);
            displayItem.transform.SetParent(transform, false);
            resourceCostDisplays.Add(displayItem);
        }

        if (res3Amount > 0.0)
        {
            ResourceCostDisplayItem displayItem = GetDisplayItem();
            Resource playerResource;
            if (!ResourceStore.Instance.displayedResources.TryGetValue(3, out playerResource))
            {
                Logging.LogError("Error getting resource store displayed resources for resource 3", Logging.GetLogPrefix(this));
            }
            displayItem.SetResource(ResourceType.STONE, res3Amount, playerResource != null && playerResource.amount >= res3Amount);
            displayItem.transform.SetParent(transform, false);
            resourceCostDisplays.Add(displayItem);
        }

        if (res4Amount > 0.0)
        {
            ResourceCostDisplayItem displayItem = GetDisplayItem();
            Resource playerResource;
            if (!ResourceStore.Instance.displayedResources.TryGetValue(4, out playerResource))
            {
                Logging.LogError("Error getting resource store displayed resources for resource 4", Logging.GetLogPrefix(this));
            }
            displayItem.SetResource(ResourceType.EVENT, res4Amount, playerResource != null && playerResource.amount >= res4Amount);
            displayItem.transform.SetParent(transform, false);
            resourceCostDisplays.Add(displayItem);
        }

        if (padding > 0)
        {
            // SetParent appends each new item after the spacer, so the spacer is moved back to the
            // end.
            paddingRect.SetAsLastSibling();
        }
    }

    ResourceCostDisplayItem GetDisplayItem()
    {
        ResourceCostDisplayItem item = null;
        if (customObjectPool != null)
        {
            item = customObjectPool.GetObject<ResourceCostDisplayItem>();
        }
        else
        {
            item = SharedUIPoolSingleton.Instance.resourceCostDisplayPool.GetObject<ResourceCostDisplayItem>();
        }

        return item;
    }

    public void Clean()
    {
        foreach (ResourceCostDisplayItem item in resourceCostDisplays)
        {
            // Each item is expected to carry a PoolableObject component, through which it is
            // handed back.
            item.GetComponent<PoolableObject>().Destroy();
        }
        resourceCostDisplays.Clear();

    }
}
