/*
 * Shows one dragon hero in a battle report: its icons, name, level, tier, rank, XP gained, and
 * before/after XP bars within the current level. Items come from an object pool, so Setup calls
 * base.Setup, and ReturnToPool clears this item's asset queries before returning it to the pool.
 * When showStats is false, no hero data is read; only the darkened material and the locked
 * container are applied.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BattleReportDialogDragonItemController : PoolableObject
{
    /// <summary>
    /// When expandText is set, tier and rank are shown as localized "Tier N" and "Rank N";
    /// otherwise only the bare numbers are shown.
    /// </summary>
    [SerializeField]
    public bool expandText;
    public Image                dragonIcon;
    public Image                tierIcon;
    public Image                rankIcon;
    public TMP_Text             name;
    public TMP_Text             level;
    public TMP_Text             tier;
    public TMP_Text             rank;
    public TMP_Text             experienceText;
    public ProgressBarStyleController experienceBeforeBar;
    public ProgressBarStyleController experienceAfterBar;
    public GameObject           unlockedContainer;
    public GameObject           lockedContainer;
    public Material             darkenedMaterial;

    private AssetStore assetStore
    {
        get { return AssetStore.Instance; }
    }

    public void Setup(CombatHero combatHero, bool showStats = true)
    {
        base.Setup();

        if (showStats)
        {
            SetupDragon(combatHero);
            // Resets the material because a pooled item may still carry the darkened material from
            // an earlier use with hidden stats.
            dragonIcon.material = null;
        }
        else
        {
            dragonIcon.material = darkenedMaterial;
        }

        if (unlockedContainer != null) unlockedContainer.SetActive(showStats);
        if (lockedContainer != null) lockedContainer.SetActive(!showStats);
    }

    void SetupDragon(CombatHero combatHero)
    {
        // heroTier can be null. In that case the name is left empty and both XP bars stay at zero
        // progress against a maximum of zero.
        var heroTier = HeroService.GetHeroTier(combatHero.heroType, combatHero.heroTier);

        // Each asset request is made with this item as its owner, the same owner that ReturnToPool
        // passes to ClearQueriedAssets. The callbacks assign each sprite when it arrives.
        assetStore.GetHeroListAssetAsync(this, combatHero.heroType, combatHero.heroRank, (sprite) =>
        {
            dragonIcon.sprite = sprite;
        }, true);

        assetStore.GetHeroTierAssetAsync(this, combatHero.heroTier, (sprite) =>
        {
            tierIcon.sprite = sprite;
        }, true);
        
        assetStore.GetHeroRankAssetAsync(this, combatHero.heroType, (sprite) =>
        {
            rankIcon.sprite = sprite;
        }, false, true);

        name.text = heroTier != null ? heroTier.name : string.Empty;

        level.text = string.Format("{0}", combatHero.level);
        
        if (expandText)
        {
            tier.text = string.Format((string)new LocalizedString("Tier {0}"), combatHero.heroTier);
            rank.text = string.Format((string)new LocalizedString("Rank {0}"), combatHero.heroRank);
        }
        else
        {
            tier.text = string.Format("{0}", combatHero.heroTier);
            rank.text = string.Format("{0}", combatHero.heroRank);
        }

        if (experienceText != null)
        {
            // For example, 1200 XP before the battle and 1500 XP after it show "+300 XP".
            var experienceGain = combatHero.experienceAfter - combatHero.experienceBefore;
            experienceText.text = string.Format((string)new LocalizedString("+{0} XP"), experienceGain);
        }

        if (experienceBeforeBar != null && experienceAfterBar != null)
        {
            var before = 0f;
            var after = 0f;
            var maxForPercentage = 0f;

            if (heroTier != null)
            {
                // The level range is taken from the experience before the battle, so both bars
                // measure against the same starting level.
                var levelRange = GetHeroLevelRange(heroTier, combatHero.experienceBefore);

                if (levelRange.lowerLevel != null)
                {
                    before = combatHero.experienceBefore - levelRange.lowerLevel.experienceRequired;
                    // Example: a lower level requiring 1000 and an upper level requiring 2000,
                    // with 1200 XP before and 2500 after, give before = 200, after = min(2500,
                    // 2000) − 1000 = 1000 and max = 1000. The after bar is clamped to full when
                    // the hero levels up.
                    after = Mathf.Min(combatHero.experienceAfter, levelRange.upperLevel.experienceRequired) - levelRange.lowerLevel.experienceRequired;
                    maxForPercentage = levelRange.upperLevel.experienceRequired - levelRange.lowerLevel.experienceRequired;
                }
            }

            experienceBeforeBar.Setup(maxForPercentage);
            experienceBeforeBar.SetProgress(before);

            experienceAfterBar.Setup(maxForPercentage);
            experienceAfterBar.SetProgress(after);
        }
    }

    protected override bool ReturnToPool()
    {
        assetStore.ClearQueriedAssets(this);

        return base.ReturnToPool();
    }

    /// <summary>
    /// Finds the hero's level curve in the tech tree through the tier's levelCurveId. A missing or
    /// null curve yields HeroLevelRange.Empty(), and the caller only uses a range whose lowerLevel
    /// is set.
    /// </summary>
    private HeroLevelRange GetHeroLevelRange(HeroTier heroTier, long experience)
    {
        HeroLevelCurve heroLevelCurve = null;

        AccessibleTechTree techTree = Singleton<TechTreeStore>.Instance.techTree;

        if (!techTree.heroLevelCurves.TryGetValue(heroTier.levelCurveId, out heroLevelCurve) || heroLevelCurve == null)
        {
            return HeroLevelRange.Empty();
        }

        return heroLevelCurve.GetLevelRangeForExperience(experience);
    }
}
