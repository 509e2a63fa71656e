/*
 * Sizes and fills the footer under a store category, showing the category description when there
 * is one; GetPreferredHeight and Setup share one visibility test, so the measured height matches
 * what is displayed.
 */
using Prime31;
using JALMELIO.Utility;
using TMPro;
using UnityEngine;

public class StoreMenuFooterController : StoreMenuCellController {
    public TMP_Text descriptionText;

    private bool IsDescriptionVisible(StoreSortingCategory category) {
        return category != null && !string.IsNullOrEmpty(category.categoryDescription);
    }

    public float GetPreferredHeight(StoreSortingCategory category) {
        // 26 units of base height plus the description measured at width 640, rounded up; text
        // measuring 41.3 high gives 26 + 42 = 68.
        float height = 26f;
        if (IsDescriptionVisible(category)) {
            height += Mathf.Ceil(descriptionText.GetPreferredValues(category.categoryDescription, 640f, 640f).y);
        }
        return height;
    }

    public void Setup(StoreSortingCategory category) {
        if (IsDescriptionVisible(category)) {
            descriptionText.text = category.categoryDescription;
            descriptionText.gameObject.SetActive(true);
        }
        else {
            descriptionText.gameObject.SetActive(false);
        }
    }

    public override void SetStyle(Style style) {
        base.SetStyle(style);
        descriptionText.color = style.textColor;
    }
}
