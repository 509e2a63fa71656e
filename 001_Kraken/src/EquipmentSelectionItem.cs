/*
 * A pooled grid cell that shows one user equipment unit through its display widget, with a rarity
 * background that is visible only while the cell is selected.
 */
using UnityEngine;
using UnityEngine.UI;

public class EquipmentSelectionItem : PoolableObject
{
    [HeaderAttribute("Child Items")]
    public EquipmentDisplayWidget display;

    [HeaderAttribute("State Items")]
    public Image selectedImage;

    private UserExperienceUnit userExperienceUnit;
    private ExperienceUnitSlot expectedSlot;
    private EquipmentDisplayWidgetClickDelegate onClick;
    private bool selected;

    public void Setup(UserExperienceUnit userExperienceUnit, bool selected, ExperienceUnitSlot expectedSlot, EquipmentDisplayWidgetClickDelegate onClick = null)
    {
        this.userExperienceUnit = userExperienceUnit;
        this.expectedSlot = expectedSlot;
        this.selected = selected;
        this.onClick = onClick;

        string spriteString = SingletonBehaviour<AssetContainerController>.Instance.equipmentAsset.GetRarityBackgroundAssetString(userExperienceUnit.ExperienceUnit.rarity);
        // The sprite is requested under this object, and Destroy clears everything requested under
        // it.
        this.selectedImage.sprite = AssetStore.Instance.GetAsset<Sprite>(this, spriteString);

        SetupDisplay();
    }

    public void RefreshDisplay(bool selected)
    {
        this.selected = selected;

        // Cleaning first rebinds the widget to the same unit with the new selected state.
        this.display.Clean();
        SetupDisplay();
    }

    private void SetupDisplay()
    {
        this.display.Setup(this.userExperienceUnit, this.expectedSlot, this.onClick);
        this.selectedImage.gameObject.SetActive(selected);
    }

    public override bool Destroy()
    {
        AssetStore.Instance.ClearQueriedAssets(this);

        this.display.Clean();

        return base.Destroy();
    }
}
