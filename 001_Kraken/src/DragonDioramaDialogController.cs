/*
 * Abstract dialog that lists the user's heroes in a grid, ranks them by the bonuses they add, and
 * lets the user place them in a fixed set of showcase slots, with a camera that tweens between two
 * origins. While shown, it observes the hero and attribute stores and rebuilds the hero list and
 * bonus data whenever either changes. selectedHeros maps a hero type to a slot index and must stay
 * in step with each slot's userHero. Subclasses decide the biome, context, attribute types,
 * sprites and which heroes may be shown or selected through the virtual hooks.
 */
using JALMELIO.Observation;
using JALMELIO.UI;
using JALMELIO.Utility;
using DG.Tweening;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public abstract class DragonDioramaDialogController : TableViewMarchItemControllerParentBaseController, ICollectionViewDataSource
{
    [Header("Dragon Grid View")]
    public CollectionView dragonGridView;
    public ObjectPool dragonItemPool;

    [Header("Showcase")]
    public UIDragonItemController[] heroSlots;
    public Transform showcaseCamera;
    public Transform baseCameraOrigin;
    public Transform dragonCameraOrigin;

    private Sequence cameraSequence;

    /// <summary>
    /// Maps hero type to an index into heroSlots; each hero type appears at most once.
    /// </summary>
    protected readonly Dictionary<int, int> selectedHeros = new Dictionary<int, int>();
    protected readonly List<UserHero> userHeroes = new List<UserHero>();
    /// <summary>
    /// Per hero type, one BonusData for each attribute from GetAttributeTypes, in that order, which
    /// is the order the sort compares.
    /// </summary>
    protected readonly Dictionary<int, List<BonusData>> heroBonuses = new Dictionary<int, List<BonusData>>();

    protected override void Awake()
    {
        base.Awake();

        // The grid view takes its item count and items from this dialog.
        dragonGridView.SetDataSource(this);
    }

    public override void OnShow()
    {
        base.OnShow();

        Singleton<HeroStore>.Instance.userHeroes.Observe(OnHerosUpdated);
        Singleton<AttributeStore>.Instance.attributes.Observe(OnHerosUpdated);

        // Each show starts tweening the camera back toward the base origin.
        MoveCameraToLocation(baseCameraOrigin.localPosition);
        OnHerosUpdated();
    }

    public override void OnHide()
    {
        Singleton<HeroStore>.Instance.userHeroes.RemoveObservation(OnHerosUpdated);
        Singleton<AttributeStore>.Instance.attributes.RemoveObservation(OnHerosUpdated);

        // selectedHeros is not cleared here, so on the next OnShow, OnHerosUpdated refills these
        // slots through OnHeroUpdated for heroes that can still be shown.
        ClearHeroSlots();

        base.OnHide();
    }

    protected void ClearHeroSlots()
    {
        foreach (UIDragonItemController heroSlot in heroSlots)
        {
            heroSlot.userHero = null;
        }
    }

    protected void OnHerosUpdated()
    {
        // Populate user heroes and get their bonuses
        userHeroes.Clear();
        heroBonuses.Clear();
        foreach (UserHero userHero in Singleton<HeroStore>.Instance.userHeroes.Values)
        {
            // Heroes rejected by CanShowUserHero are left out, and if one was selected its slot is
            // emptied and its entry removed.
            if (CanShowUserHero(userHero))
            {
                userHeroes.Add(userHero);
                int heroBiome = HeroService.GetHeroBiome(userHero.heroType);
                heroBonuses[userHero.heroType] = new List<BonusData>();

                foreach (AttributeType attributeType in GetAttributeTypes())
                {
                    AttributeContext context = GetContext(attributeType);

                    float heroBonus = GetAttributeBonus(attributeType, context, heroBiome, new List<int> { userHero.heroType });
                    float wildBonus = GetAttributeBonus(attributeType, context, heroBiome, new List<int>());
                    // The shown bonus is what this hero adds: the query with the hero's type minus
                    // the same query with no heroes. Example: 0.35 with the hero and 0.20 without
                    // gives 0.15.
                    float bonusValue = heroBonus - wildBonus;

                    // The bonus is marked buffed when the hero's rank has an ability matching this
                    // attribute, context and either biome target; a null rank means not buffed.
                    bool isHeroAbility =
                        userHero.HeroRank != null &&
                        userHero.HeroRank.HasMatchingAbility(attributeType, context,
                            AttributeModifier.ALL, AttributeTarget.TROOPS,
                            new IndexedAttributeTarget { target = AttributeTarget.PER_BIOME, index = GetBiome() },
                            new IndexedAttributeTarget { target = AttributeTarget.PER_HERO_BIOME, index = heroBiome }
                        );
                    BonusData bonusData = new BonusData(GetMultiplierSprite(attributeType), bonusValue, isHeroAbility);
                    heroBonuses[userHero.heroType].Add(bonusData);
                }

                // A hero that is still selected has its fresh data pushed to its slot.
                if (selectedHeros.ContainsKey(userHero.heroType))
                {
                    OnHeroUpdated(userHero);
                }
            }
            else if (selectedHeros.ContainsKey(userHero.heroType))
            {
                int heroSlot = selectedHeros[userHero.heroType];
                selectedHeros.Remove(userHero.heroType);
                heroSlots[heroSlot].userHero = null;
            }
        }

        // Sort
        userHeroes.Sort((a, b) =>
        {
            // Orders heroes by descending bonus, comparing attribute by attribute until one
            // differs. Example: [0.3, 0.1] against [0.2, 0.5] puts the first hero ahead on the
            // first value.
            for (var i = 0; i < heroBonuses[a.heroType].Count && i < heroBonuses[b.heroType].Count; i++)
            {
                int compResult = -heroBonuses[a.heroType][i].bonusValue.CompareTo(heroBonuses[b.heroType][i].bonusValue);
                if (compResult != 0) return compResult;
            }
            // Ties return 1 whichever way round they are compared, so heroes with equal bonuses
            // have no fixed relative order.
            return 1;
        });

        // Update hero options
        OnHeroOptionsChanged();

        // The grid reload is skipped when the subclass says the grid cannot be updated now; the
        // selection hook still runs.
        if (CanUpdateDragonGridView()) dragonGridView.OnDataSetChanged();

        OnDragonSelectionUpdate();
    }

    /// <summary>
    /// Queries the attribute total for troops with all modifiers, starting from the subclass's base
    /// value, for the dialog biome and the hero's biome.
    /// </summary>
    private float GetAttributeBonus(AttributeType attributeType, AttributeContext context, int heroBiome, List<int> heroTypes)
    {
        return AttributeStore.Instance.Query(
            attributeType,
            GetMultiplierBase(attributeType),
            context,
            AttributeTarget.TROOPS,
            AttributeModifier.ALL,
            heroTypes,
            new IndexedAttributeTarget[]
            {
                new IndexedAttributeTarget { target = AttributeTarget.PER_BIOME, index = GetBiome() },
                new IndexedAttributeTarget { target = AttributeTarget.PER_HERO_BIOME, index = heroBiome }
            }
        );
    }

    protected void FocusOnDragons()
    {
        MoveCameraToLocation(dragonCameraOrigin.localPosition);
    }

    protected void MoveCameraToLocation(Vector3 location, bool animated = true)
    {
        // Any running camera tween is killed first so that two tweens never drive the camera at
        // once.
        if (cameraSequence != null)
        {
            cameraSequence.Kill();
            cameraSequence = null;
        }

        // With animated false, the old tween is only stopped and the camera is not moved to the
        // location.
        if (animated)
        {
            Sequence sequence = DOTween.Sequence();
            sequence.Append(showcaseCamera.DOLocalMove(location, 1.5f).SetEase(Ease.InOutSine));
            sequence.Play();
            cameraSequence = sequence;
        }
    }

    /**
      * Virtual/Abstract Implementations
      **/
    protected virtual void OnHeroOptionsChanged() { }
    protected virtual void OnHeroUpdated(UserHero updatedHero)
    {
        // In this class it is called only after selectedHeros was checked for the hero type, which
        // this dictionary lookup relies on.
        int dragonSlotIndex = selectedHeros[updatedHero.heroType];
        heroSlots[dragonSlotIndex].userHero = updatedHero;
    }
    protected virtual int GetBiome() { return 0; }
    protected virtual AttributeContext GetContext(AttributeType attributeType = AttributeType.NONE) { return AttributeContext.UNKNOWN; }
    /// <summary>
    /// The default is a single attribute, so each hero gets one bonus entry.
    /// </summary>
    protected virtual IList<AttributeType> GetAttributeTypes() { return new List<AttributeType> { AttributeType.ATTACK_MULTIPLIER }; }
    protected virtual float GetMultiplierBase(AttributeType attributeType) { return 0f; }
    protected virtual Sprite GetMultiplierSprite(AttributeType attributeType) { return null; }
    protected virtual bool CanShowUserHero(UserHero userHero) { return true; }
    protected virtual bool CanUpdateDragonGridView() { return true; }
    protected virtual bool CanSelectDragon(UserHero userHero) { return true; }
    protected virtual void OnDragonSelectionUpdate() { }
    /**
      * DataSource Implementations
      **/

    public int GetItemCount()
    {
        return userHeroes.Count;
    }


    public string GetReuseIdentifier(int index)
    {
        return "DragonGridItem";
    }


    public BasePoolableObject GetItemAt(int index)
    {
        string reuseId = GetReuseIdentifier(index);
        GameObject listItem = dragonGridView.GetItemInstance(index, reuseId);

        DragonGridItemController gridItemController = listItem.GetComponent<DragonGridItemController>();
        if (gridItemController != null)
        {
            UserHero userHero = userHeroes[index];
            var selected = selectedHeros.ContainsKey(userHero.heroType);
            // Each hero in userHeroes has a bonus list, since both are filled together in
            // OnHerosUpdated.
            gridItemController.Setup(userHero, selected, heroBonuses[userHero.heroType]);
        }
        else
        {
            Logging.LogError("{0}: grid view returned null item for reuseIdentifier {1}",
                Logging.GetLogPrefix(this), reuseId);
        }

        return gridItemController.poolableComponent;
    }

    /**
      * Grid View Event Handling
      **/
    public virtual void OnItemSelected(int index)
    {
        UserHero selectedHero = userHeroes[index];
        // The click toggles: an unselected hero is added, and a selected one is removed.
        var willBeSelected = !selectedHeros.ContainsKey(selectedHero.heroType);

        // If we are trying to select a hero check if its selectable
        if (willBeSelected && !CanSelectDragon(selectedHero))
        {
            return;
        }

        // Modify the selected heroes list
        if (willBeSelected)
        {
            AddDragon(selectedHero);
            // AddDragon does nothing when the slots are full or none reports available; in that
            // case the grid item and sound are left untouched.
            if (!selectedHeros.ContainsKey(selectedHero.heroType))
            {
                return;
            }
        }
        else
        {
            RemoveDragon(selectedHero);
        }

        // Update the item display
        DragonGridItemController gridItem = GetItemAt(index).GetComponent<DragonGridItemController>();
        // GetItemAt has just rerun the item's Setup with the new selection state from
        // selectedHeros.
        gridItem.selected = willBeSelected;

        // Play sound
        PlaySelectedStateSoundEffect(willBeSelected);
    }

    protected void AddDragon(UserHero userHero)
    {
        // Needs a free slot count and a hero not already placed, then takes the first slot that
        // reports available.
        if (selectedHeros.Count < heroSlots.Length
            && !selectedHeros.ContainsKey(userHero.heroType))
        {
            for (int slotIndex = 0; slotIndex < heroSlots.Length; slotIndex++)
            {
                UIDragonItemController heroSlot = heroSlots[slotIndex];
                if (heroSlot.available)
                {
                    heroSlot.userHero = userHero;
                    selectedHeros[userHero.heroType] = slotIndex;
                    OnDragonSelectionUpdate();
                    break;
                }
            }
        }
    }

    protected void RemoveDragon(UserHero userHero)
    {
        if (selectedHeros.ContainsKey(userHero.heroType))
        {
            int heroSlot = selectedHeros[userHero.heroType];
            UIDragonItemController heroItemController = heroSlots[heroSlot];
            heroItemController.userHero = null;
            selectedHeros.Remove(userHero.heroType);
            // The selection hook runs only after both the slot and the map have been updated.
            OnDragonSelectionUpdate();
        }
    }

    private void PlaySelectedStateSoundEffect(bool selected)
    {
        if (selected)
        {
            AudioController.Instance.PlayInterfaceSetupMarchSelectHero();
        }
        else
        {
            AudioController.Instance.PlayInterfaceSetupMarchDeselectHero();
        }
    }
}
