/*
 * Base for store rows. It has one height and setup pair for rows holding a product list and one
 * for rows holding a single product, and subclasses override the pair they use.
 */
using System.Collections.Generic;
using JALMELIO.UI;
using UnityEngine;
using UnityEngine.UI;

public class StoreMenuRowController : StoreMenuCellController {
    // used by grid
    public virtual float GetPreferredHeight(StoreSortingCategory category, List<AbstractPromoProductDetails> products) {
        // A pair that a subclass doesn't override reports zero height and does nothing on setup.
        return 0f;
    }

    // used by special bundle
    public virtual float GetPreferredHeight(StoreSortingCategory category, AbstractPromoProductDetails product) {
        return 0f;
    }

    // used by grid
    public virtual void Setup(StoreSortingCategory category, List<AbstractPromoProductDetails> products, StoreMenuController storeMenuController, ScrollRect scrollRect, CollectionViewReusePool[] reuseSources) { }

    // used by special bundle
    public virtual void Setup(StoreSortingCategory category, AbstractPromoProductDetails product, StoreMenuController storeMenuController) { }
}
