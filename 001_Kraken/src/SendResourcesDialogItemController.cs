    /*
     * One resource row of the send dialog: a slider from 0 to the player's displayed amount of
     * that resource rounded down, plus count and tax texts. Setup resets the cell and stores the
     * parent, type, starting count and tax rate. It then reads the amount from
     * ResourceStore.displayedResources and registers itself as the slider's action source.
     * OnSliderValueChanged rounds the slider, limits any increase to the parent's remaining space,
     * and reports the new count to the parent.
     */
    using JALMELIO;
    using JALMELIO.Observation;
    using DG.Tweening;
    using System;
    using Tacticsoft;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using JALMELIO.UI;

public class SendResourcesDialogItemController : TableViewCell, ISliderMenuActionSource {
    public Image frame;

    public Text countText;
    public Text taxText;

    public CustomSliderView sliderMenu;
    public Image sliderFill;
    public RectTransform sliderHandle;

    SendResourcesDialogController parent;
    ResourceType resourceType;
    long selectedCount = 0;
    float maxCount;
    int taxRate;

    ObservableDictionary<int, Resource> displayedResources;

    /// <summary>
    /// Cancels pending Invoke calls on this component and releases assets registered under this
    /// cell before the base reset.
    /// </summary>
    public override void Clean () {
        CancelInvoke ();

        AssetStore.Instance.ClearQueriedAssets (this);
        base.Clean ();
    }

    public void Setup (SendResourcesDialogController parent, ResourceType resourceType, long selectedCount, int taxRate) {
        // Cleans first, because a TableView cell is reused for different rows.
        Clean ();

        this.parent = parent;
        this.resourceType = resourceType;
        this.selectedCount = selectedCount;
        this.taxRate = taxRate;

        // setup frame
        frame.sprite = AssetStore.Instance.GetRewardIconAsset (this, Reward.Type.RESOURCE, (int)resourceType, SizeVarientSprite.Size.SMALL);
        UpdateCountText ();

        // setup slider
        sliderMenu.minValue = 0;
        sliderMenu.currentValue = selectedCount;

        displayedResources = Singleton<ResourceStore>.Instance.displayedResources;
        OnResourcesUpdate ();

        sliderMenu.SetActionSource (this);
    }

    public void OnResourcesUpdate (Resource oldValue, Resource newValue) {
        OnResourcesUpdate ();
    }

    private void OnResourcesUpdate () {
        Resource resource = displayedResources [(int)resourceType];
        // The amount is floored so the slider maximum is a whole count; for example, 1234.7 gives
        // 1234.
        maxCount = Mathf.Floor ((float)resource.amount);
        sliderMenu.maxValue = maxCount;
        UpdateCountText ();
    }

    public void OnSliderValueChanged (float value) {
        float roundedValue = Mathf.Round (sliderMenu.currentValue);

        if (roundedValue != selectedCount) {
            long availableSpace = parent.GetAvailableResourceSpace ();
            // Only increases are limited. For example, selected 200, slider at 900 and 500 space
            // left gives 700, and the slider is moved back to match; decreases always pass.
            if (roundedValue - selectedCount > availableSpace) {
                roundedValue = selectedCount + availableSpace;
                sliderMenu.currentValue = roundedValue;
            }
            parent.SetResourceCount (resourceType, (long)roundedValue);
            selectedCount = (long)roundedValue;
            UpdateCountText ();
        }
    }

    private long CalculateTaxedAmount (long selectedCount) {
        // Multiplies by taxRate over the percentage base as a fraction, and the cast truncates
        // toward zero.
        return (long)(selectedCount * (taxRate / (double)AttributeUtility.DATA_PERCENTAGE_BASE));
    }

    private void UpdateCountText () {
        countText.text = string.Format ((string)new LocalizedString ("{0}/{1}"), KrakenUtility.FormatDecimal (selectedCount, KrakenUtility.NameOfNumber.NONE, false), KrakenUtility.FormatDecimal ((long)maxCount, KrakenUtility.NameOfNumber.NONE, false));
       
        // With nothing selected, the row shows the rate as a percentage instead of an amount.
        if (selectedCount > 0) {
            taxText.text = string.Format ((string)new LocalizedString ("Tax: -{0}"), KrakenUtility.FormatDecimal (CalculateTaxedAmount (selectedCount), KrakenUtility.NameOfNumber.NONE, false));
        } else {
            taxText.text = string.Format ((string)new LocalizedString ("Tax: ({0})"), AttributeDisplayRule.DisplayPercent.ApplyRule (taxRate));
        }
    }
}
