/*
 * A pooled UI overlay for one realm site, showing a name, a level and a progress bar with an icon.
 * Assigning Site moves the store observation from the old key to the new one and redraws through
 * UpdateSite. UpdateSite clears the display, re-registers observers and picks a layout by site
 * type: name and level for cities, level and health for PVE sites, and level, reward icon and
 * remaining amount for resource nodes. Resource nodes also watch store activities and, while
 * gathering is ongoing, timer ticks. When the observed site vanishes, a PVE site that still has
 * combat activity controllers keeps an empty bar; otherwise the canvas destroys itself.
 */
using UnityEngine;
using System.Collections.Generic;
using JALMELIO.Extension;
using UnityEngine.UI;
using TMPro;

public class SiteCanvasController : PoolableUIObject
{
    public CanvasGroup imageLayer;
    public CanvasGroup textLayer;

    public Image icon;
    [System.Serializable]
    public struct RewardIcon
    {
        public Reward.Type rewardType;
        public ResourceType resourceType;
        public int rewardId;
        public Sprite sprite;
    }
    /// <summary>
    /// Sprite table searched by DisplayResourceProgress; defaultRewardSprite is used when no entry
    /// matches.
    /// </summary>
    public RewardIcon[] rewardIcons;
    public Sprite defaultRewardSprite;
    
    ResourceType currentResourceType;

    public ProgressBarStyleController progressBar;
    [System.Serializable]
    public struct BarSpriteLevel
    {
        /// <summary>
        /// Relative weight of this sprite's share of the bar; the weights are summed in Awake.
        /// </summary>
        public int fraction;
        public Sprite sprite;
    }
    public BarSpriteLevel[] barSpriteLevels;
    int totalBarSpriteLevels;

    public TextMeshProUGUI levelLabel;
    public Image levelBackground;
    public TextMeshProUGUI nameLabel;

    Site site;
    /// <summary>
    /// Reward and resource type whose icon is shown now, so the sprite lookup only reruns when
    /// either changes.
    /// </summary>
    Reward.Type currentRewardType = Reward.Type.NONE;
    Activity activity;

    public float Opacity
    {
        get { return imageLayer.alpha; }
        set
        {
            imageLayer.alpha = value;
            textLayer.alpha = value; 
        }
    }

    public Site Site
    {
        get { return site; }
        set
        {
            // The old key's observation is removed before the new one is added, leaving at most
            // one key observed through this property.
            if (site != null)
            {
                Singleton<RealmStore>.Instance.sites.RemoveObservationOnKey(site.key, OnSiteUpdate);
            }

            if (value != null)
            {
                Singleton<RealmStore>.Instance.sites.ObserveKey(value.key, OnSiteUpdate);
            }

            // A null value ends in Destroy through UpdateSite.
            UpdateSite(value);
        }
    }

    void Awake()
    {
        totalBarSpriteLevels = 0;
        for (int i = 0; i < barSpriteLevels.Length; ++i)
        {
            totalBarSpriteLevels += barSpriteLevels[i].fraction;
        }
    }

    public void Hide()
    {
        Opacity = 0f;
    }

    public void Show()
    {
        Opacity = 1f;
    }

    public override void Setup()
    {
        base.Setup();

        Show();
    }

    /// <summary>
    /// Detaches from the store and from RealmController's registry before handing off to the base
    /// class.
    /// </summary>
    public override bool Destroy()
    {
        if (site != null)
        {
            RealmKey key = site.key;
            Singleton<RealmStore>.Instance.sites.RemoveObservationOnKey(key, OnSiteUpdate);
            SingletonBehaviour<RealmController>.Instance.RemoveSiteCanvasController(key);

            RemoveObservers();

            site = null;
        }

        return base.Destroy();
    }

    /// <summary>
    /// Clears the site, observers and opacity so a reused instance starts blank; Setup makes it
    /// visible again.
    /// </summary>
    protected override bool ReturnToPool()
    {
        if (site != null)
        {
            Singleton<RealmStore>.Instance.sites.RemoveObservationOnKey(site.key, OnSiteUpdate);
        }
        site = null;

        RemoveObservers();

        Hide();
        
        return base.ReturnToPool();
    }

    private void OnSiteUpdate(Site oldSite, Site newSite)
    {
        // A null new value means the site has left the store.
        if (newSite == null)
        {
            RealmKey expectedKey = null;
            Site lastSite = null;
            if (site != null)
            {
                expectedKey = site.key;
                Singleton<RealmStore>.Instance.sites.RemoveObservationOnKey(expectedKey, OnSiteUpdate);
                // Prefers the store's last known copy of the site for this key and falls back to
                // the cached one.
                lastSite = Singleton<RealmStore>.Instance.lastSites.GetValueOrDefault(site.key);
                if (lastSite == null)
                {
                    lastSite = site;
                }
            }

            // If something is wrong or we're not over a PVE site, destroy the HP bar
            if (lastSite == null || expectedKey == null || lastSite.siteType != SiteType.WORLD_PVE)
            {
                Destroy();
            }
            else
            {
                // Check for whether this PVE has any VAs on it
                bool hasVAs = false;
                // Only CombatActivityController entries among the site's activity controllers
                // count.
                var actsBySite = SingletonBehaviour<RealmController>.Instance.activityControllersBySite;
                var actsByKey = actsBySite.GetValueOrNull(expectedKey);
                
                if (actsByKey != null)
                {
                    foreach (var ac in actsByKey.Values)
                    {
                        CombatActivityController cac = ac as CombatActivityController;
                        if (cac == null)
                            continue;

                        // With one found, DisplayPveSite(0) keeps the cached site's level and
                        // shows an empty bar. The key observation was already removed above, so no
                        // further updates arrive.
                        hasVAs = true;
                    }
                }
                
                // Check whether site is a level PVE
                if (hasVAs)
                    DisplayPveSite(0);
                else
                    Destroy();
            }
        }
        else
        {
            // Any other change redraws from scratch.
            UpdateSite(newSite);
        }
    }
    
    private void UpdateSite(Site newSite)
    {
        // The display is cleared and old observers dropped before the type switch, so nothing from
        // the previous site lingers.
        site = newSite;
        ClearDisplay();
        RemoveObservers();
        
        if (site == null)
        {
            Destroy();
            return;
        }
        
        RegisterObservers();

        switch (site.siteType)
        {
            case SiteType.USER_CITY:
                DisplayCitySite();
                break;
            case SiteType.WORLD_PVE:
                DisplayPveSite();
                break;
            case SiteType.RESOURCE_NODE:
                DisplayResourceNodeSite();
                break;
            default:
                // Site types without a layout are hidden.
                Hide();
                break;
        }
    }

    private void ClearDisplay()
    {
        nameLabel.alpha = 0f;
        levelLabel.alpha = 0f;
        levelBackground.color = levelBackground.color.ChangeAlpha(0f);
        icon.color = icon.color.ChangeAlpha(0f);
        progressBar.gameObject.SetActive(false);
    }

    private void DisplayCitySite()
    {
        DisplayName(site.displayName);
        // A missing level shows as 0.
        DisplayLevel(site.level ?? 0);
    }

    private void DisplayPveSite()
    {
        DisplayPveSite(null);
    }
    
    private void DisplayPveSite(ulong? hpOverride)
    {
        WorldPve pveSite;
        // The PVE entry is looked up by the site's level, 0 when missing, and an absent entry
        // hides the canvas. For example, 2000 hitpoints and a size of 500 give a progress of 0.25.
        if (Singleton<TechTreeStore>.Instance.techTree.pves.TryGetValue(site.level ?? 0, out pveSite) && pveSite != null)
        {
            DisplayLevel(pveSite.level);

            float maxHealth = pveSite.hitpoints;
            ulong? health = hpOverride.HasValue? hpOverride : site.size;
            float healthProgress = maxHealth > 0 ? (float) health.GetValueOrDefault()/ maxHealth : 0f;
            DisplayHealthProgress(healthProgress);
        }
        else
        {
            Hide();
        }
    }

    private void DisplayResourceNodeSite()
    {
        ResourceNode resourceNode;
        if (Singleton<TechTreeStore>.Instance.techTree.resourceNodes.TryGetValue(site.level ?? 0, out resourceNode) && resourceNode != null)
        {
            DisplayLevel(resourceNode.level);

            float maxAmount = resourceNode.amount;
            // The remaining amount comes from GatheringUtility, given the ongoing activity and the
            // site size, 0 when null.
            float amount = GatheringUtility.GetCurrentNodeAmount(activity, site.size ?? 0);
            float amountProgress = 0;
            if (maxAmount > 0)
            {
                amountProgress = amount/maxAmount;
            }

            DisplayResourceProgress(resourceNode.RewardType, resourceNode.rewardId, amountProgress);
        }
        else
        {
            Hide();
        }
    }

    private void DisplayName(string siteName)
    {
        nameLabel.alpha = 1f;
        nameLabel.text = siteName;
    }

    private void DisplayLevel(int level)
    {
        levelLabel.alpha = 1f;
        levelBackground.color = levelBackground.color.ChangeAlpha(1f);
        levelLabel.text = level.ToString();
    }

    private void DisplayHealthProgress(float progress)
    {
        icon.color = icon.color.ChangeAlpha(1f);
        icon.overrideSprite = null;
        currentRewardType = Reward.Type.NONE;
        // Resetting the cached types forces the next resource display to look its icon up again.
        currentResourceType = (ResourceType)0;
        DisplayProgress(progress);
    }

    private void DisplayResourceProgress(Reward.Type rewardType, int rewardId, float progress)
    {
        // rewardId doubles as the resource type for resource rewards.
        ResourceType inputResourceType = (ResourceType)rewardId;

        icon.color = icon.color.ChangeAlpha(1f);
        if (currentRewardType != rewardType || currentResourceType != inputResourceType)
        {
            Sprite rewardIcon = defaultRewardSprite;
            for (int i = 0; i < rewardIcons.Length; ++i)
            {
                if (rewardIcons[i].rewardType == rewardType)
                {
                    // The first entry of the same reward type wins when the type is JEWEL, when it
                    // is RESOURCE and the resource type matches, or when its rewardId matches.
                    if (rewardType == Reward.Type.JEWEL ||
                        (rewardType == Reward.Type.RESOURCE && rewardIcons[i].resourceType == inputResourceType) ||
                        rewardIcons[i].rewardId == rewardId)
                    {
                        rewardIcon = rewardIcons[i].sprite;
                        break;
                    }
                }
            }
            icon.overrideSprite = rewardIcon;
            currentRewardType = rewardType;
            currentResourceType = inputResourceType;
        }        
        
        DisplayProgress(progress);
    }

    private void DisplayProgress(float progress)
    {
        // A small positive value such as 0.05 becomes 0.15 and 1.3 becomes 1, while 0 or less
        // shows as 0.
        progress = progress > 0f ? Mathf.Clamp(progress, 0.15f, 1f) : 0;  // always show at least part of the bar

        if (totalBarSpriteLevels > 0)
        {
            // Picks the first sprite whose cumulative share reaches the progress. With weights 1,
            // 1 and 2 (total 4), a progress of 0.4 fails 0.25 and passes 0.5, so the second sprite
            // is used. With a total of 0, the sprite is left as it was.
            int sum = 0;
            for (int i = 0; i < barSpriteLevels.Length; ++i)
            {
                sum += barSpriteLevels[i].fraction;
                if (progress <= sum/(float)totalBarSpriteLevels)
                {
                    progressBar.progressBar.overrideSprite = barSpriteLevels[i].sprite;
                    break;
                }
            }
        }
        
        progressBar.gameObject.SetActive(true);
        progressBar.SetProgress(progress);
    }

    private void RemoveObservers()
    {
        Singleton<RealmStore>.Instance.activities.RemoveObservation(OnActivitiesUpdate);
        // Ticks are only detached while the timer controller instance exists.
        if (SingletonBehaviour<TimerTrackingController>.Instance != null)
        {
            SingletonBehaviour<TimerTrackingController>.Instance.RemoveTickObservation(DisplayResourceNodeSite);
        }
        activity = null;
    }

    private void RegisterObservers()
    {
        if (site.siteType == SiteType.RESOURCE_NODE)
        {
            // Only resource nodes register; ticks redraw the amount only when a gathering activity
            // is ongoing at registration.
            activity = Singleton<RealmStore>.Instance.GetOngoingGatheringActivity(site.key, true);
            Singleton<RealmStore>.Instance.activities.Observe(OnActivitiesUpdate);
            if (activity != null && SingletonBehaviour<TimerTrackingController>.Instance != null)
            {
                SingletonBehaviour<TimerTrackingController>.Instance.ObserveTicks(DisplayResourceNodeSite);
            }
        }
    }

    private void OnActivitiesUpdate()
    {
        // Re-fetched on every activities change so gathering that starts later also begins driving
        // tick redraws; the node is redrawn either way.
        activity = Singleton<RealmStore>.Instance.GetOngoingGatheringActivity(site.key, true);
        if (site != null && activity != null && SingletonBehaviour<TimerTrackingController>.Instance != null)
        {
            SingletonBehaviour<TimerTrackingController>.Instance.ObserveTicks(DisplayResourceNodeSite);
        }
        DisplayResourceNodeSite();
    }
}
