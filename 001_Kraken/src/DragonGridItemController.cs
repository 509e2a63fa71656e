/*
 * Shows one hero as a pooled grid item with its icon, level, bonus badges and selection state.
 * Setup first calls OnReturnToPool to tear down whatever an earlier Setup left behind. It then
 * loads the hero icon asynchronously, fills in the level and takes up to maxBonusItemDisplayCount
 * bonus items from bonusItemPool. It assigns selected last, which runs UpdateSelection. While a
 * tutorial is running, the item also keeps a hero-selection tutorial trigger. That trigger is
 * added on selection and removed on deselection, on return to the pool and on destroy.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DragonGridItemController : MonoBehaviour, IPoolableLifecycleListener
{
    public Image dragonIcon;
    public Image buffIcon;
    public TMP_Text levelText;
    public GameObject selectedIcon;
    public Material darkenedMaterial;

    public Transform bonusesContainer;

    public ObjectPool bonusItemPool;
    public int maxBonusItemDisplayCount;

    public TutorialUIItem tutorialItem;

    private IntTutorialTrigger _heroTrigger;

    private bool _selected;

    private List<BonusIconValueDisplayItemController> bonusItems = new List<BonusIconValueDisplayItemController>();
    private BasePoolableObject _poolableComponent;

    /// <summary>
    /// Built lazily with intParameter -1, which Setup replaces with the hero type. The field is
    /// nulled after every removal, so the next read builds a fresh trigger.
    /// </summary>
    protected IntTutorialTrigger heroTrigger
    {
        get
        {
            if (_heroTrigger == null)
            {
                _heroTrigger = new IntTutorialTrigger();
                _heroTrigger.triggerType = TutorialTrigger.TriggerType.HERO_SELECTION_TRIGGER;
                _heroTrigger.intParameter = -1;
            }

            return _heroTrigger;
        }
    }

    public bool selected
    {
        get { return _selected; }
        set
        {
            _selected = value;
            UpdateSelection();
        }
    }

    /// <summary>
    /// Looks up the component once and caches it. If no BasePoolableObject is attached, the lookup
    /// repeats on every read.
    /// </summary>
    public BasePoolableObject poolableComponent
    {
        get
        {
            if (_poolableComponent == null)
            {
                _poolableComponent = gameObject.GetComponent<BasePoolableObject>();
            }

            return _poolableComponent;
        }
    }

    private AssetStore assetStore
    {
        get { return AssetStore.Instance; }
    }

    public void Setup(UserHero userHero, bool selected, List<BonusData> bonuses)
    {
        // Clears the previous bonus items, asset queries and trigger, so repeated Setup calls on a
        // reused item do not pile up extra bonus items.
        OnReturnToPool();

        if (TutorialController.RunningInstance != null)
        {
            // Reading heroTrigger here creates the trigger but does not register it. Only
            // UpdateSelection adds it, and only when the item is selected.
            heroTrigger.intParameter = userHero.heroType;
        }
        
        // If the rank entry is null, the icon is loaded by hero type with rank 1 instead.
        var rankDef = Singleton<TechTreeStore>.Instance.techTree.heroRanks[userHero.heroType][userHero.heroRank];
        if (rankDef != null)
        {
            assetStore.GetHeroListAssetAsync(this, rankDef, sprite => { dragonIcon.sprite = sprite; }, true);
        }
        else
        {
            assetStore.GetHeroListAssetAsync(this, userHero.heroType, 1, sprite => { dragonIcon.sprite = sprite; }, true);
        }

        levelText.text = string.Format(new LocalizedString("Lv {0}"), userHero.level);

        // The buff icon starts hidden and is shown if any displayed bonus is buffed. For example,
        // with 5 bonuses and maxBonusItemDisplayCount 3, only bonuses 0 to 2 are checked and
        // shown.
        buffIcon.gameObject.SetActive(false);
        for (int i = 0; i < bonuses.Count && i < maxBonusItemDisplayCount; i++)
        {
            var bonus = bonuses[i];

            if (bonus.isBuffed)
            {
                buffIcon.gameObject.SetActive(true);
            }

            var bonusItem = bonusItemPool.GetObject<BonusIconValueDisplayItemController>();
            bonusItem.Setup(bonus.bonusIcon, bonus.bonusValue, bonus.isBuffed);
            bonusItem.transform.SetParent(bonusesContainer, false);

            bonusItems.Add(bonusItem);
        }

        if (TutorialController.RunningInstance != null && tutorialItem != null)
        {
            tutorialItem.SetTutorialItemName(string.Format("DragonGridItemController-{0}", userHero.heroType));
        }

        // Assigned after the bonus items are created, so the darkening in UpdateSelection also
        // reaches those new items.
        this.selected = selected;
    }

    /// <summary>
    /// Pushes the selection state into the tutorial and into every visual. Selected items get
    /// darkenedMaterial and grey text. Unselected items get a null material, which returns the
    /// Image to its default, and white text.
    /// </summary>
    private void UpdateSelection()
    {
        if (TutorialController.RunningInstance != null)
        {
            if (selected)
            {
                SingletonBehaviour<TutorialController>.Instance.AddTrigger(heroTrigger);
            }
            else if (_heroTrigger != null)
            {
                // Nulling the field makes the getter build a new trigger the next time the item is
                // selected.
                SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(_heroTrigger, true);
                _heroTrigger = null;
            }
        }

        var material = selected ? darkenedMaterial : null;
        var color = selected ? Color.grey : Color.white;

        selectedIcon.SetActive(selected);

        dragonIcon.material = material;
        buffIcon.material = material;
        levelText.color = color;

        // Only covers bonus items created by the latest Setup, because OnReturnToPool clears the
        // list.
        foreach (var bonus in bonusItems)
        {
            bonus.bonusIcon.material = material;
            bonus.bonusText.color = color;
        }
    }

    public void OnInitialized()
    {
    }

    public void OnGrantedFromPool()
    {
    }

    /// <summary>
    /// Also called at the start of Setup. Bonus items are destroyed before the list is cleared so
    /// none are left parented under bonusesContainer.
    /// </summary>
    public void OnReturnToPool()
    {
        foreach (var bonusItem in bonusItems)
        {
            bonusItem.Destroy();
        }
        bonusItems.Clear();

        if (TutorialController.RunningInstance != null && _heroTrigger != null)
        {
            SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(_heroTrigger, true);
            _heroTrigger = null;
        }

        // Drops any icon loads still pending for this item, so a late sprite from an earlier hero
        // cannot overwrite the new one.
        assetStore.ClearQueriedAssets(this);
    }

    /// <summary>
    /// Covers destruction without a return to the pool, so a registered trigger is still removed
    /// from the tutorial.
    /// </summary>
    private void OnDestroy()
    {
        if (TutorialController.RunningInstance != null && _heroTrigger != null)
        {
            SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(_heroTrigger, true);
            _heroTrigger = null;
        }
    }
}
