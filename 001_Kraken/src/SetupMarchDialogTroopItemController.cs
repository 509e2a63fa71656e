/*
 * Table cell for one troop in march setup that shows the troop's icon, its stat for the chosen
 * attribute with buff styling, and a slider for how many to send. The slider runs from zero to the
 * city's count of that troop and is held at or below the parent dialog's remaining march cap.
 * Every slider change is sent to the parent through UpdateSelectedTroop, and changes made by the
 * user also through OnUserTroopInput. During a tutorial, the cell names its parts and raises a
 * trigger while the slider sits at a limit.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using JALMELIO.UI;
using Tacticsoft;
using System;

public class SetupMarchDialogTroopItemController : TableViewCell, ISliderMenuActionSource
{
    [Header("Troop Display")]
    public Image troopIcon;
    public Image buffIcon;
    public Image statIcon;
    public TMP_Text nameCountText;
    public TMP_Text statText;

    [Header("Attribute Icons")]
    public Sprite attackIcon;
    public Sprite loadIcon;

    [Header("Slider")]
    public CustomSliderView sliderMenu;

    [Header("Tutorial")]
    public TutorialUIItem tutorialItem;
    public TutorialUIItem tutorialSlider;
    public TutorialUIItem tutorialPlus;
    public TutorialUIItem tutorialMinus;

    private SetupMarchDialogController parent;
    private Troop troop;
    private bool forcedUpdated = false;

    /// <summary>
    /// Created on first use with the current troop's id and kept after that.
    /// </summary>
    private IntTutorialTrigger _troopTrigger;
    protected TutorialTrigger troopTrigger
    {
        get
        {
            if (_troopTrigger == null)
            {
                _troopTrigger = new IntTutorialTrigger();
                _troopTrigger.triggerType = TutorialTrigger.TriggerType.TROOP_SELECTION_MAX_TRIGGER;
                _troopTrigger.intParameter = troop.id;
            }
            return _troopTrigger;
        }
    }

    private ulong remainingMarchCap
    {
        // Read from the parent on every access rather than cached.
        get { return parent.GetRemainingMarchCap(troop); }
    }

    private AssetStore assetStore
    {
        get { return AssetStore.Instance; }
    }

    private ColorAssetContainer colorAsset
    {
        get { return AssetContainerController.Instance.colorAsset; }
    }

    public override void StoreForReuse() {
        // Tutorial cleanup runs only while a tutorial is active, but queried assets are released
        // before every reuse.
        if (TutorialController.RunningInstance != null)
        {
            TutorialController.Instance.RemoveTrigger(this.troopTrigger);
            this.tutorialItem.Clean();
            this.tutorialSlider.Clean();
            this.tutorialPlus.Clean();
            this.tutorialMinus.Clean();
        }

        AssetStore.Instance.ClearQueriedAssets(this);
        base.StoreForReuse();
    }

    public void Setup(SetupMarchDialogController parent, Troop troop, ulong count, AttributeType attribute, AttributeContext context, int biome)
    {
        // Passed variables
        this.parent = parent;
        this.troop = troop;

        // Defaults
        this.sliderMenu.SetActionSource(this);

        // Troop icon art
        this.assetStore.GetTroopIconAssetAsync(this, troop.id, 1, (sprite) => {
            // The icon arrives asynchronously, so the callback checks that the cell still exists
            // and still shows the same troop, since a reused cell may have been set up for another
            // troop by then.
            if (this && troop.id == this.troop.id) {
                troopIcon.sprite = sprite;
            }
        });

        // Stat icon / text setting
        FontMaterialAssetContainer fontAsset = assetStore.GetFontMaterials(this);
        TroopStats stats = TroopService.GetTroopStats(troop);
        statIcon.sprite = (attribute == AttributeType.LOAD) ? loadIcon : attackIcon;
        // Buffed styling and the buff icon appear when the troop's stats have an ability for this
        // attribute, context and biome.
        if (stats.HasAbility(attribute, context, biome))
        {
            buffIcon.gameObject.SetActive(true);
            statText.fontMaterial = fontAsset.titleOutlineBuffed;
            statText.colorGradientPreset = colorAsset.rewardOwned;
        }
        else
        {
            buffIcon.gameObject.SetActive(false);
            statText.fontMaterial = fontAsset.titleOutline;
            statText.colorGradientPreset = colorAsset.goldGradient;
        }

        double attrValue = TroopService.GetTroopAttributeSingle(troop, attribute, 1, context, null, biome);
        statText.text = KrakenUtility.FormatDouble(attrValue);

        ulong troopCount = Singleton<TroopStore>.Instance.GetCityTroopCount(troop.id);

        if (TutorialController.RunningInstance != null && this.tutorialItem != null) {
            this.tutorialItem.SetTutorialItemName(string.Format("SetupMarchDialogTroopItemController-{0}", troop.id));
            this.tutorialSlider.SetTutorialItemName(string.Format("SetupMarchDialogTroopItemController-{0}-Slider", troop.id));
            this.tutorialPlus.SetTutorialItemName(string.Format("SetupMarchDialogTroopItemController-{0}-PlusBtn", troop.id));
            this.tutorialMinus.SetTutorialItemName(string.Format("SetupMarchDialogTroopItemController-{0}-MinusBtn", troop.id));
        }

        // Troop slider setting
        this.forcedUpdated = true;
        // forcedUpdated marks the changes made during setup as coming from code, so
        // OnSliderValueChanged skips OnUserTroopInput but still reports the count.
        this.sliderMenu.minValue = 0;
        this.sliderMenu.maxValue = troopCount;
        this.sliderMenu.currentValue = count;
        // The cap is applied before the value is reported, so a preset count above it is cut down
        // first. Example: count 500 with a cap of 300 reports 300.
        this.OnRemainingMarchCapUpdated();
        this.OnSliderValueChanged(this.sliderMenu.currentValue);
        this.forcedUpdated = false;
    }

    public void OnRemainingMarchCapUpdated()
    {
        // Clamps the value, limits the plus button to the remaining cap, and disables the slider
        // when the city has no troops or no cap remains.
        if (sliderMenu.currentValue > remainingMarchCap)
            sliderMenu.currentValue = remainingMarchCap;

        sliderMenu.increaseButtonCap = remainingMarchCap;
        sliderMenu.sliderInteractable = (sliderMenu.maxValue > 0 && remainingMarchCap > 0);
    }

    public void OnSliderValueChanged(float value)
    {
        if (sliderMenu.currentValue > remainingMarchCap)
            sliderMenu.currentValue = remainingMarchCap;

        if (TutorialController.RunningInstance) {
            // The trigger is raised while the slider sits at either limit, the remaining cap or
            // the troop count, and removed otherwise.
            if (sliderMenu.currentValue == remainingMarchCap || sliderMenu.currentValue == sliderMenu.maxValue) {
                TutorialController.Instance.AddTrigger(this.troopTrigger);
            } else {
                TutorialController.Instance.RemoveTrigger(this.troopTrigger);
            }
        }

        ulong troopCount = Singleton<TroopStore>.Instance.GetCityTroopCount(troop.id);
        nameCountText.text = string.Format(new LocalizedString("{0} ({1}<size=-2>/{2}</size>)"), troop.name, sliderMenu.currentValue, troopCount);
        if (!forcedUpdated)
        {
            parent.OnUserTroopInput();
        }
        // The parent always gets the clamped value, whether the change came from code or from the
        // user.
        parent.UpdateSelectedTroop(troop, (ulong)sliderMenu.currentValue);
    }

    public void OnDestroy() {
        // During a tutorial, the trigger is withdrawn when the cell is destroyed.
        if (TutorialController.RunningInstance) {
            TutorialController.Instance.RemoveTrigger(this.troopTrigger);
        }
    }
}
