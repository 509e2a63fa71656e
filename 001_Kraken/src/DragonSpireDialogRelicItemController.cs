using UnityEngine.UI;
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class DragonRelicActionUIProperties
{
    public DragonRelic.State state;
    public Sprite actionIcon;
    public string actionText;
    public Color actionTextTopGradientColor;
    public Color actionTextBottomGradientColor;
}

/// <summary>
/// Relic slot icon. Its look and action button come from the relic's state.
/// </summary>
public class DragonSpireDialogRelicItemController : PoolableObject
{
    [Header("Child Components")]
    public Image relicIcon;
    public Text starCountText;
    public Image starBackground;
    public Image starIcon;
    public GameObject actionUI;
    public Image actionIcon;
    public Text actionText;

    [Header("Parameters")]
    public Color darkenColor;
    public Material ownedMaterial;
    public Material unownedMaterial;
    public DragonRelicActionUIProperties[] relicActionProperties;

    private DragonRelic relic;
    private Dictionary<DragonRelic.State, DragonRelicActionUIProperties> relicActionUIProperties = new Dictionary<DragonRelic.State, DragonRelicActionUIProperties>();

    /// <summary>
    /// Builds a lookup from state to action UI. Two entries with the same state make Add throw.
    /// </summary>
    void Awake()
    {
        relicActionUIProperties.Clear();
        foreach (DragonRelicActionUIProperties properties in relicActionProperties)
        {
            relicActionUIProperties.Add(properties.state, properties);
        }
    }

    public void Setup(UserHero userHero, int slotId, HeroTierRelicSlot slot)
    {
        base.Setup();

        Clean();

        // The state is computed once here. Later inventory or level changes show up only after
        // Setup runs again.
        relic = new DragonRelic(userHero, slot);

        if (starCountText != null)
        {
            starCountText.text = relic.relicCounterUnit.stars.ToString();
        }

        AssetStore.Instance.GetItemAssetAsync(gameObject, relic.relicCounterUnit, itemIcon =>
        {
            relicIcon.sprite = itemIcon;

        });

        SetActionUI(relic.state);

        // Not-owned states use the unowned material. Owned but unequipped relics are darkened.
        // Equipped relics keep the defaults from Clean.
        switch (relic.state)
        {
            case DragonRelic.State.UNOWNED:
            case DragonRelic.State.CRAFTABLE:
            case DragonRelic.State.CRAFTABLE_REQ_NOT_MET:
                SetMaterial(unownedMaterial);
                break;
            case DragonRelic.State.UNEQUIPABLE:
                relicIcon.color = darkenColor;
                break;
            case DragonRelic.State.OWNED:
                relicIcon.color = darkenColor;
                break;
            case DragonRelic.State.EQUIPPED:
                break;
        }
    }

    private void SetActionUI(DragonRelic.State state)
    {
        DragonRelicActionUIProperties relicActionUIProperty;
        // A state with no configured entry hides the action button.
        if (!relicActionUIProperties.TryGetValue(state, out relicActionUIProperty))
        {
            actionUI.SetActive(false);
            return;
        }

        actionIcon.sprite = relicActionUIProperty.actionIcon;
        actionUI.SetActive(true);

        if (actionText != null)
        {
            actionText.text = relicActionUIProperty.actionText;

            // Requires a ColorGradient on the action text object whenever actionText is set.
            ColorGradient gradient = actionText.gameObject.GetComponent<ColorGradient>();
            gradient.topColor = relicActionUIProperty.actionTextTopGradientColor;
            gradient.bottomColor = relicActionUIProperty.actionTextBottomGradientColor;
        }
    }

    private void SetMaterial(Material newMaterial)
    {
        relicIcon.material = newMaterial;
        if (starCountText != null) starCountText.material = newMaterial;
        if (starBackground != null) starBackground.material = newMaterial;
        if (starIcon != null) starIcon.material = newMaterial;
    }

    /// <summary>
    /// Resets everything Setup may change, so a pooled slot does not carry over the previous
    /// relic's material, tint or button.
    /// </summary>
    public void Clean()
    {
        AssetStore.Instance.ClearQueriedAssets(gameObject);
        relic = null;
        relicIcon.sprite = null;
        SetMaterial(null);
        relicIcon.color = Color.white;
        actionUI.SetActive(false);
    }

    public void OnClick()
    {
        // Clean sets relic to null, so a click after Clean opens the modal with no relic.
        KrakenScreenController.Instance.ShowModal<DragonRelicModalController>(relic, this);
    }
}
/// <summary>
/// State checks run in this order. Equipped wins, then not-owned (craftable or not, split by
/// level), then owned but below the level requirement, then owned.
/// </summary>
public class DragonRelic
{
    //////////////////////////////////////////////////////
    #region HeroRelic State Machine

    /*
     * UNOWNED - Cannot be equipped, this relic is not owned and cannot be crafted.
     * CRAFTABLE - Cannot be equipped, this relic is not owned and can be crafted.
     * CRAFTABLE_REQ_NOT_MET - Cannot be equipped, this relic is not owned and can be crafted, but the level requirement for the current hero has not been met.
     * OWNED - Can be equipped, this relic has been unlocked and the dragon is the correct level to equip it, but it is not equipped.
     * UNEQUIPPABLE - Cannot be equipped, this relic has been unlocked but the dragon is not the required level.
     * EQUIPPED - Can be unequiped, this relic has been unlocked and is equipped on the current hero.
     */
    public enum State
    {
        UNOWNED = 1,
        CRAFTABLE = 2,
        CRAFTABLE_REQ_NOT_MET = 3,
        OWNED = 4,
        UNEQUIPABLE = 5,
        EQUIPPED = 6,
    }

    #endregion

    public DragonRelic(UserHero userHero, HeroTierRelicSlot slot)
    {
        this.userHero = userHero;
        this.slot = slot;

        CounterUnit unit = null;
        // A missing id or a non-relic item leaves relicCounterUnit null.
        TechTreeStore.Instance.techTree.items.TryGetValue(slot.relicId, out unit);
        relicCounterUnit = unit as RelicCounterUnit;

        int ownedCount = ItemStore.Instance.GetOwnedCount(slot.relicId);

        if (userHero.IsRelicSlotFilled(slot.slotId))
        {
            state = State.EQUIPPED;
        }
        else if (ownedCount <= 0)
        {
            if (ItemStore.Instance.IsCraftable(slot.relicId, 1))
                state = RequirementsMet() ? State.CRAFTABLE : State.CRAFTABLE_REQ_NOT_MET;
            else
                state = State.UNOWNED;
        }
        else if (!RequirementsMet())
        {
            state = State.UNEQUIPABLE;
        }
        else
        {
            state = State.OWNED;
        }
    }

    public bool RequirementsMet()
    {
        // The hero's level must be at least the slot's required level. Equal counts as met.
        return userHero.level >= slot.levelRequired;
    }

    public UserHero userHero;
    public HeroTierRelicSlot slot;
    public State state;

    public RelicCounterUnit relicCounterUnit;
}
