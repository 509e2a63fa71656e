/*
 * Shows a preview dialog for a monster target, either a world site or a land camp, and prepares
 * its attack button. Setup reads a mode and a target and resolves the AbstractPve from the tech
 * tree or the land entry. It then fills the overview, rewards, requirements and energy cost in
 * turn, and each of these steps reads the shared site, userLandPve and pve fields. OnShow and
 * OnHide add and remove a store observer for a site so that the dialog hides itself when the site
 * disappears. The attack handlers send site attacks and land attacks to the march setup dialog
 * once their checks pass.
 */
using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PvePreviewDialogController : KrakenDialogController
{
    /// <summary>
    /// Setup stores PREVIEW_LAND as LAND and clears userLandPve, so later code recognises a preview
    /// by a LAND mode with a null userLandPve.
    /// </summary>
    public enum Mode
    {
        SITE,
        LAND,
        PREVIEW_LAND
    }

    [Header("Title")] public TMP_Text title;

    [Header("Scroll View")] public ScrollRect scrollView;

    [Header("Banner")] public Image banner;

    public TMP_Text type;
    public TMP_Text power;

    public TMP_Text hpTitle;
    public ProgressBarStyleController hp;

    [Header("Rewards")] public LayoutElement rewardContainer;
    public GridLayoutGroup rewardGridView;
    public ObjectPool rewardItemPool;

    [Header("Footer")] public TMP_Text requirements;
    public GameObject marchTimeContainer;
    public TMP_Text marchTimeText;
    public ButtonStyleController attackButton;
    public TMP_Text energy;

    [Header("Supporting Controllers")] public RealmPinSiteButtonController pinController;
    public RealmShareSiteButtonController shareController;

    private Mode mode;
    /// <summary>
    /// SITE mode sets this field and nulls userLandPve. LAND mode does the reverse.
    /// </summary>
    private Site site;
    private UserLandPve userLandPve;

    /// <summary>
    /// Resolved in Setup and read by every Setup step that follows it. For LAND targets it is cast
    /// to LandPve.
    /// </summary>
    private AbstractPve pve;

    public override void Setup(params object[] args)
    {
        // The placeholder title and hidden sections stay as they are if the argument check below
        // returns early.
        title.text = new LocalizedString("Loading...");

        rewardContainer.gameObject.SetActive(false);
        requirements.gameObject.SetActive(false);

        marchTimeContainer.gameObject.SetActive(false);

        if (args.Length != 2)
        {
            Logging.LogError("{0}: 2 parameter expected [(Mode) mode, (Site) site], got {1}", Logging.GetLogPrefix(this), args.Length);
            return;
        }

        mode = (Mode) args[0];

        if (mode == Mode.SITE)
        {
            site = args[1] as Site;
            userLandPve = null;
            
            // World sites are matched to a tech-tree entry by level. A site with no level looks up
            // key 0.
            pve = TechTreeStore.Instance.techTree.pves.GetValueOrNull(site.level.GetValueOrDefault());
        }
        else if (mode == Mode.LAND)
        {
            site = null;
            userLandPve = args[1] as UserLandPve;

            pve = userLandPve.LandPve;
        }
        else if (mode == Mode.PREVIEW_LAND)
        {
            // A preview continues as LAND, so the overview and energy steps take their land
            // branches. The null userLandPve keeps the attack button non-actionable.
            mode = Mode.LAND;
            userLandPve = null;
            
            pve = args[1] as LandPve;
        }

        if (pve == null)
        {
            Logging.LogError("{0}: PVE of type {1} not found in tech tree.", Logging.GetLogPrefix(this), site.level);

            KrakenUtility.PromptToRestartGame(
                "pve_missing_" + site.level, 
                "Could not find information about this monster. Please restart the game!");

            return;
        }

        // Returns pooled reward items from an earlier setup before new ones are taken.
        Clean();

        // A tap on a non-actionable attack button runs OnAttackNotActionable, which picks between
        // the preview alert and the research alert.
        attackButton.SetUnactionableAction(OnAttackNotActionable);

        SetupOverview();
        SetupRewards();
        SetupRequirements();
        SetupEnergy();

        if (site != null)
        {
            if (pinController != null)
            {
                pinController.Setup(site);
            }
            
            if (shareController != null)
            {
                shareController.Setup(site);
            }
        }
    }

    public override void OnShow()
    {
        if (site != null)
        {
            // The same key and callback must be passed to RemoveObservationOnKey in OnHide.
            RealmStore.Instance.sites.ObserveKey(site.key, OnSiteUpdate);
            OnSiteUpdate(site, site);
        }

        base.OnShow();
    }

    public override void OnHide()
    {
        if (site != null)
        {
            RealmStore.Instance.sites.RemoveObservationOnKey(site.key, OnSiteUpdate);
        }

        base.OnHide();
    }

    public override void OnPush()
    {
        base.OnPush();

        // A normalized vertical position of 1 scrolls the view back to the top on every push.
        scrollView.verticalNormalizedPosition = 1f;
    }

    public override void OnPop()
    {
        Clean();

        base.OnPop();
    }

    private void Clean()
    {
        rewardItemPool.Reset();
    }

    private void SetupOverview()
    {
        title.text = pve.name;

        banner.overrideSprite = null;

        // The banner is cleared first so an earlier monster's sprite isn't shown while the load
        // runs. A null result leaves it cleared.
        assetStore.GetAssetAsync<Sprite>(
            this,
            AssetStore.GetAssetName(AssetChannel.BattleReport, pve.displayedPreviewBannerAsset),
            sprite =>
            {
                if (sprite != null)
                {
                    banner.overrideSprite = sprite;
                }
            });

        power.text = KrakenUtility.FormatDecimal(pve.attack);

        float hpNormalized = 0;

        if (site != null)
        {
            type.text = WorldService.GetBiomeName(site.x, site.y);

            // A site missing from the store shows an empty bar.
            RealmStore.Instance.sites.TryGetValue(site.key, out Site currentSite);
            if (currentSite == null)
            {
                hpNormalized = 0;
            }
            else if (site.pve.hitpoints > 0)
            {
                // Remaining health is a fraction: a size of 500 against 2000 hitpoints fills the
                // bar to 0.25. With zero hitpoints the bar stays at 0 and no division happens.
                hpNormalized = (float) site.size.GetValueOrDefault() / (float) site.pve.hitpoints;
            }
        }
        else if (mode == Mode.LAND)
        {
            type.text = WorldService.GetBiomeName(((LandPve) pve).biomeId);

            // Land camps always preview at full health.
            hpNormalized = 1;
        }

        hp.SetProgressNormalized(hpNormalized);
        hpTitle.text = string.Format(new LocalizedString("HP: {0}"), KrakenUtility.FormatPercentage(hpNormalized));
    }

    private void SetupRewards()
    {
        List<RewardDescription> rewardDescriptions = pve.rewardDescriptions;
        if (rewardDescriptions != null && rewardDescriptions.Count > 0)
        {
            Transform parent = rewardGridView.transform;
            RectTransform rectTransform = rewardGridView.GetComponent<RectTransform>();

            foreach (RewardDescription rewardDescription in rewardDescriptions)
            {
                RewardItemController itemController = rewardItemPool.GetObject<RewardItemController>();

                itemController.Setup(rewardDescription, null);
                itemController.transform.SetParent(parent);
            }

            // Takes the grid height for this item count and adds the grid's insets. For example, a
            // height of 300 with offsetMax.y at -10 and offsetMin.y at 20 gives a minHeight of
            // 330.
            rewardContainer.minHeight = rewardGridView.GetHeight(rewardDescriptions.Count) - rectTransform.offsetMax.y + rectTransform.offsetMin.y;
            
            rewardContainer.gameObject.SetActive(true);
        }
        else
        {
            rewardContainer.gameObject.SetActive(false);
        }
    }

    private void SetupRequirements()
    {
        bool minorBuildingLimitsMet = true;
        bool isWorldMarchable = true;
        string minorBuildingLimitsText = string.Empty;

        if (site != null)
        {
            int offensiveLevel = (int) AttributeStore.Instance.Query(AttributeType.PVE_OFFENSIVE_LEVEL);
            int offensiveEliteLevel = (int) AttributeStore.Instance.Query(AttributeType.PVE_ELITE_OFFENSIVE_LEVEL);

            if (site.pve != null)
            {
                // Elite and normal monsters are checked against separate research levels. For
                // example, an elite monster at level 5 with an elite offensive level of 4 blocks
                // the attack.
                if ((site.pve.isElite && offensiveEliteLevel < site.pve.level) ||
                    (!site.pve.isElite && offensiveLevel < site.pve.level))
                {
                    minorBuildingLimitsMet = false;

                    AttributeStringContainer asc = AssetStore.Instance.GetAttributeStrings(this);
                    AttributeKey attributeKey = site.pve.isElite ? AttributeKey.PVE_ELITE_OFFENSIVE_LEVEL_ADDITION : AttributeKey.PVE_OFFENSIVE_LEVEL_ADDITION;
                    AttributeRenderOptions options = asc.GetAttributeRenderOptions(attributeKey);

                    minorBuildingLimitsText = string.Format(
                        new LocalizedString("Research {0} {1} to attack this target"),
                        options.name,
                        site.pve.level);
                }
            }

            // Only world sites check whether they can be reached. Land targets keep the button
            // interactable.
            isWorldMarchable = WorldService.CanMarch(site.x, site.y, MarchType.USER_OFFENSIVE_STATIC);
        }

        requirements.gameObject.SetActive(false);
        attackButton.interactable = isWorldMarchable;
        
        if (!minorBuildingLimitsMet)
        {
            requirements.text = minorBuildingLimitsText;
            requirements.gameObject.SetActive(true);
                
            // The button is made non-actionable rather than non-interactable, so a tap still runs
            // the handler registered in Setup and shows this text.
            attackButton.Actionable = false;
        }
        else
        {
            // A land preview has neither field set, so its button stays non-actionable.
            attackButton.Actionable = site != null || userLandPve != null;

            if (site != null)
            {
                marchTimeText.text = KrakenUtility.GetMarchTimeToSite(site.x, site.y);
                marchTimeContainer.gameObject.SetActive(true);
            }
        }
    }

    private void SetupEnergy()
    {
        int attackCost = 0;
        
        if (site != null && site.pve != null)
        {
            // The site cost is the base energyCost run through the energy-efficiency attribute for
            // this monster's level. Land camps use their listed cost unchanged.
            attackCost = (int) AttributeStore.Instance.QuerySingleIndexed(
                site.pve.EnergyEfficiencyAttributeType,
                site.pve.energyCost,
                AttributeContext.NONE,
                AttributeTarget.GENERAL,
                AttributeModifier.ALL,
                AttributeTarget.PER_PVE_LEVEL,
                site.pve.level);
        } 
        else if (mode == Mode.LAND)
        {
            attackCost = ((LandPve) pve).energyCost;
        }
        
        energy.text = KrakenUtility.FormatDecimal(attackCost, true, true);
    }

    private void OnSiteUpdate(Site oldSite, Site newSite)
    {
        // The store reports a removed site as a null new value, and the dialog then hides itself.
        if (newSite == null)
        {
            KrakenScreenController.Instance.HideDialog<PvePreviewDialogController>(false);
        }
    }

    public void OnAttackButtonClicked()
    {
        if (site != null)
        {
            // Stops here when the missing-march modal was shown for this site type.
            if (UnfoldingService.ShowMissingMarchUnfoldingModal(MarchType.USER_OFFENSIVE_STATIC, site.siteType))
            {
                return;
            }

            if (KrakenUtility.CheckSpawningState(site))
            {
                // This action is shared by both branches below. Energy is checked only for world
                // monsters.
                Action action = () =>
                {
                    if (KrakenUtility.CheckMarchHero() && KrakenUtility.PreMarchCheck())
                    {
                        if (site.siteType != SiteType.WORLD_PVE || KrakenUtility.CheckPveEnergy((int) site.level))
                        {
                            KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(
                                SetupMarchDialogController.Mode.SITE, 
                                site,
                                MarchType.USER_OFFENSIVE_STATIC);
                        }
                    }
                };

                if (site.siteType == SiteType.WORLD_PVE)
                {
                    action.Invoke();
                }
                else
                {
                    // Other site types hand the action to ConfirmIfShielded instead of running it
                    // directly.
                    KrakenUtility.ConfirmIfShielded(new LocalizedString("Attack"), action);
                }
            }
        }
        else if (mode == Mode.LAND)
        {
            // A player with no heroes skips the hero check. A land preview never opens the march
            // dialog because its userLandPve is null.
            if (Singleton<HeroStore>.Instance.ownedHeroTypes.Count == 0 ||
                KrakenUtility.CheckMarchHero())
            {
                if (userLandPve != null && KrakenUtility.CheckLandPveEnergy(pve as LandPve))
                {
                    KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(
                        SetupMarchDialogController.Mode.LAND,
                        userLandPve);
                }
            }
        }
    }

    public void OnAttackNotActionable()
    {
        // A land preview gets the closer-camps alert. Every other case shows the requirement text
        // that SetupRequirements wrote.
        if (mode == Mode.LAND && userLandPve == null)
        {
            KrakenScreenController.Instance.ShowAlertModal(
                new LocalizedString("Cannot Attack"),
                new LocalizedString("We have to clean out the closer camps first!"));
        }
        else
        {
            KrakenScreenController.Instance.ShowAlertModal(
                new LocalizedString("Research Required!"),
                requirements.text);
        }
    }
}
