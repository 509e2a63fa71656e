using System;
using System.Collections.Generic;
using TMPro;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.UI;


// The primary tab is built from a store instance, usually Chest, Gift, Jewel or Bundle
public class StoreMenuTabController : TabController, ISectionedTableViewDataSource
{
    [Header("Store Menu")]
    public StoreMenuController storeMenu;
    public SectionedTableView tableView;
    public TMP_Text emptyLabel;

    public StoreMenuHeaderController headerPrefab;
    public StoreMenuFooterController footerPrefab;

    // All rows are the same prefab style (mostly)
    public StoreMenuRowController rowPrefab;

    // Collection row reused sources
    public CollectionViewReusePool[] collectionReuseSources;
    public bool useGrid;

    // List of all product categories
    private List<int> categories = new List<int>();

    // Data per category
    private Dictionary<int, List<AbstractPromoProductDetails>> products = new Dictionary<int, List<AbstractPromoProductDetails>>();
    private Dictionary<int, DateTime?> promoEndDateTimes = new Dictionary<int, DateTime?>();
    private Dictionary<int, bool> hasHighlightOnlyPromos = new Dictionary<int, bool>();

    // The store's scroll rect, handed to grid rows that embed their own collection view
    private ScrollRect _scrollRect;
    private ScrollRect ScrollRect
    {
        get
        {
            if (_scrollRect == null)
            {
                _scrollRect = tableView.GetComponent<ScrollRect>();
            }
            return _scrollRect;
        }
    }


    // Clear all data in preparation for new data loading
    public void ClearData()
    {
        // promoEndDateTimes and hasHighlightOnlyPromos are kept; RefreshTableView rebuilds them
        // from products before the table reads them.
        categories.Clear();
        products.Clear();
    }


    // Add a product
    public void AddProduct(AbstractPromoProductDetails product)
    {
        // Create empty list if no products yet
        if (!products.ContainsKey(product.sortingCategory))
        {
            // Products are grouped by sortingCategory id, and within a group they keep the order
            // they arrived in.
            products[product.sortingCategory] = new List<AbstractPromoProductDetails>();
        }

        // Append product to end of list
        products[product.sortingCategory].Add(product);
    }


    // Refresh the table view
    public void RefreshTableView(bool scrollToTop = true)
    {
        // Get all category keys and sort them by priority on the store sorting category
        categories.Clear();
        categories.AddRange(products.Keys);
        // An id with no entry in sortingCategories resolves to null; when exactly one side is null
        // the non-null side's CompareTo decides, and two nulls count as equal.
        categories.Sort((c1, c2) =>
        {
            StoreSortingCategory sorting1 = Singleton<StoreStore>.Instance.sortingCategories.GetValueOrNull(c1);
            StoreSortingCategory sorting2 = Singleton<StoreStore>.Instance.sortingCategories.GetValueOrNull(c2);

            if (sorting1 != null)
            {
                return sorting1.CompareTo(sorting2);
            }
            else if (sorting2 != null)
            {
                // The argument order is swapped here, so the result is negated to read from
                // sorting1's side.
                return -sorting2.CompareTo(sorting1);
            }

            return 0;
        });

        // Get promo end times
        promoEndDateTimes.Clear();
        hasHighlightOnlyPromos.Clear();
        foreach (int category in categories)
        {
            // Default no end time
            promoEndDateTimes[category] = null;

            // Default no highlight-only items
            hasHighlightOnlyPromos[category] = false;

            // Find earliest end time
            foreach (AbstractPromoProductDetails product in products[category])
            {
                DateTime? productEndTime = product.promoEndDateTime;

                // Use this end time when:
                //  - this product has an end time
                //  - and we haven't assigned anything yet, or
                //  - this product expires sooner than the current one
                if (productEndTime != null
                    && (promoEndDateTimes[category] == null || productEndTime < promoEndDateTimes[category]))
                {
                    // Ends up as the earliest non-null end time in the category; for example, ends
                    // at 18:00, none and 09:00 give 09:00, and a category where no product has an
                    // end time stays null.
                    promoEndDateTimes[category] = productEndTime;
                }

                // Check for highlight-only flips
                if (product.IsHighlightOnly)
                {
                    hasHighlightOnlyPromos[category] = true;
                }
            }
        }

        // Update the table view
        tableView.dataSource = this;
        tableView.ReloadData();

        if (scrollToTop)
        {
            // Scroll to top
            tableView.scrollY = 0;
        }

        // Toggle the empty label if needed
        emptyLabel.gameObject.SetActive(products.Count == 0);
    }


    // Helper method for getting the category info
    private static StoreSortingCategory GetCategoryInfo(int category)
    {
        return Singleton<StoreStore>.Instance.sortingCategories.GetValueOrNull(category);
    }


    #region ISectionedTableViewDataSource

    public int GetNumberOfSections(SectionedTableView tableView)
    {
        return categories.Count;
    }


    public int GetNumberOfRowsInSection(SectionedTableView tableView, int section)
    {
        // In grid mode each section is one row holding every product of the category, and its
        // height is worked out from the whole list.
        if (useGrid)
        {
            // Use special row for grid rendering
            return 1;
        }
        else
        {
            // Derive rows from products count
            int category = categories[section];
            return products[category].Count;
        }
    }

    public float GetSectionHeaderHeight(SectionedTableView tableView, int section)
    {
        int category = categories[section];
        StoreSortingCategory categoryInfo = GetCategoryInfo(category);
        // The header is taller when the category has an end time to show.
        bool hasEndTime = promoEndDateTimes[category] != null;
        return headerPrefab.GetPreferredHeight(categoryInfo, hasEndTime);
    }


    public float GetSectionFooterHeight(SectionedTableView tableView, int section)
    {
        int category = categories[section];
        StoreSortingCategory categoryInfo = GetCategoryInfo(category);
        return footerPrefab.GetPreferredHeight(categoryInfo);
    }


    public float GetHeightForRow(SectionedTableView tableView, int section, int row)
    {
        int category = categories[section];
        StoreSortingCategory categoryInfo = GetCategoryInfo(category);
        if (useGrid)
        {
            // Get the row height based on the whole section
            return rowPrefab.GetPreferredHeight(categoryInfo, products[category]);
        }
        else
        {
            // Get the row height based on the partiular row
            return rowPrefab.GetPreferredHeight(categoryInfo, products[category][row]);
        }
    }


    public TableViewCell GetSectionHeader(SectionedTableView tableView, int section)
    {
        // Load cell for reuse
        StoreMenuHeaderController cell = tableView.GetReusableCell(headerPrefab.reuseIdentifier) as StoreMenuHeaderController;

        // This is the first time it's being made, initialize it
        if (cell == null)
        {
            cell = Instantiate(headerPrefab);
        }

        // Reset content
        int category = categories[section];
        StoreSortingCategory categoryInfo = GetCategoryInfo(category);
        cell.banner.sprite = storeMenu.GetCategoryBanner(categoryInfo);
        cell.SetStyle(storeMenu.GetCategoryTypeStyle(categoryInfo));
        // Every field is set again because the cell may be a reused one still showing another
        // section.
        cell.Setup(categoryInfo, promoEndDateTimes[category], hasHighlightOnlyPromos[category]);

        return cell;
    }


    public TableViewCell GetSectionFooter(SectionedTableView tableView, int section)
    {
        // Load cell for reuse
        StoreMenuFooterController cell = tableView.GetReusableCell(footerPrefab.reuseIdentifier) as StoreMenuFooterController;

        // This is the first time it's being made, initialize it
        if (cell == null)
        {
            cell = Instantiate(footerPrefab);
        }

        // Reset content

        int category = categories[section];
        StoreSortingCategory categoryInfo = GetCategoryInfo(category);
        cell.SetStyle(storeMenu.GetCategoryTypeStyle(categoryInfo));
        cell.Setup(categoryInfo);

        return cell;
    }


    public TableViewCell GetCellForRow(SectionedTableView tableView, int section, int row)
    {
        // Load cell for reuse
        StoreMenuRowController cell = tableView.GetReusableCell(rowPrefab.reuseIdentifier) as StoreMenuRowController;

        // This is the first time it's being made, initialize it
        if (cell == null)
        {
            cell = Instantiate(rowPrefab);
        }

        // Reset content
        int category = categories[section];
        StoreSortingCategory categoryInfo = GetCategoryInfo(category);
        cell.SetStyle(storeMenu.GetCategoryTypeStyle(categoryInfo));
        if (useGrid)
        {
            // Use grid layout for the row
            cell.Setup(categoryInfo, products[category], storeMenu, ScrollRect, collectionReuseSources);
        }
        else
        {
            // Use single product layout for the row
            cell.Setup(categoryInfo, products[category][row], storeMenu);
        }

        return cell;
    }

    #endregion
}
