/*
 * Drives one row of a dragon-food picker: it shows the food's name, icon, owned count and XP per
 * unit, plus a slider choosing how many units to use. XP per unit comes from an attribute query
 * that starts at the food's base value and applies the given hero bonus targets. Each slider
 * change refreshes the count and selected-XP texts and reports the food, chosen count and per-unit
 * XP to the optional callback. OnHeroXpBonusUpdated recomputes per-unit XP and the texts but does
 * not fire the callback.
 */
using UnityEngine;
using System;
using TMPro;
using UnityEngine.UI;
using JALMELIO.UI;

public class DragonSpireDialogFoodItemController : PoolableObject, ISliderMenuActionSource
{
    //----------------------------------------------------------------------
    // public references to assets set in the editor
    public Image foodIcon;
    public TextMeshProUGUI foodName;
    public TextMeshProUGUI foodCountText;
    public TextMeshProUGUI foodXp;
    public TextMeshProUGUI selectedXp;
    public CustomSliderView sliderMenu;

    //----------------------------------------------------------------------
    // public properties
    public int SelectedFoodXp { get { return (int)sliderMenu.currentValue * xpBaseValue; } }

    //----------------------------------------------------------------------
    // private variables
    private DragonFoodCounterUnit dragonFood;
    private Action<DragonFoodCounterUnit, int, int> onSliderValueChangedCallback;
    private int ownedFoodCount;
    private int xpBaseValue;

    //----------------------------------------------------------------------
    // public functions
    public void Setup(DragonFoodCounterUnit dragonFood, IndexedAttributeTarget[] indexedTargets, Action<DragonFoodCounterUnit, int, int> onSliderValueChangedCallback = null)
    {
        Clean();

        this.dragonFood = dragonFood;
        this.onSliderValueChangedCallback = onSliderValueChangedCallback;

        ownedFoodCount = ItemStore.Instance.GetOwnedCount(dragonFood.id);

        sliderMenu.SetActionSource(this);
        sliderMenu.minValue = 0;
        sliderMenu.maxValue = ownedFoodCount;
        sliderMenu.currentValue = 0;

        foodName.text = dragonFood.name;

        UpdateXpBaseValue(indexedTargets);

        AssetStore.Instance.GetItemAssetAsync(gameObject, dragonFood.id, sprite =>
        {
            if (sprite != null)
                foodIcon.sprite = sprite;
        });

        OnSliderValueChanged(sliderMenu.currentValue);
    }

    public void Clean()
    {
        AssetStore.Instance.ClearQueriedAssets(this);
    }

    public void OnSliderValueChanged(float value)
    {
        // Reads the slider's own value, not the parameter, truncated to a whole count.
        int clampedValue = (int)sliderMenu.currentValue;
        foodCountText.text = string.Format(new LocalizedString("({0}/{1})"), clampedValue, ownedFoodCount);

        UpdateSelectedXpText();

        if (onSliderValueChangedCallback != null)
            onSliderValueChangedCallback(dragonFood, clampedValue, xpBaseValue);
    }

    public void OnHeroXpBonusUpdated(IndexedAttributeTarget[] indexedTargets)
    {
        UpdateXpBaseValue(indexedTargets);
        UpdateSelectedXpText();
    }

    //----------------------------------------------------------------------
    // private functions
    private void UpdateXpBaseValue(IndexedAttributeTarget[] indexedTargets)
    {
        // The query starts from the food's base value, applies hero-experience modifiers for the
        // given targets, and truncates the result to int for display and for SelectedFoodXp.
        xpBaseValue = (int)AttributeStore.Instance.Query(
           AttributeType.HERO_EXPERIENCE, dragonFood.value,
           AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, indexedTargets);

        foodXp.text = xpBaseValue.ToString();
    }

    private void UpdateSelectedXpText()
    {
        selectedXp.text = string.Format(new LocalizedString("{0} XP"), SelectedFoodXp);
    }
}
