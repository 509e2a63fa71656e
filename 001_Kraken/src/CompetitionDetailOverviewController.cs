/*
 * Builds the competition overview cell: a themed header, the title, a countdown driven by a shared
 * timer tracker, a sorted list of scoring actions, and a progress bar with one callout per reward
 * tier. UpdateWithInfo caches its three inputs so that OnEnable can rebuild the cell. Clean undoes
 * the callouts, asset queries and timer observation that UpdateWithInfo creates. GetHeight is
 * static so the table can size the cell from the action count alone. OnTimerTick chooses the timer
 * label from the competition's phase and hides the progress bar before the start.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

public class CompetitionDetailOverviewController : TableViewCell
{
    public const float MIN_PANEL_HEIGHT = 325;
    public const float BASE_PANEL_HEIGHT = 290;
    public const float BASE_ACTION_LIST_HEIGHT = 95;
    public const float ACTION_ITEM_HEIGHT = 35;

    [Header("Header frame")]
    public Image headerFrame;
    public Image headerBackground;
    public Image titleBanner;

    [Header("Title and Timer")]
    public TMP_Text title;
    public TMP_Text timerPrefix;
    public TMP_Text timerTime;

    [Header("Action List")]
    public GameObject actionListContainer;
    public VerticalLayoutGroup actionList;
    public CompetitionDetailInfoActionItem actionListItemPrefab;

    [Header("Progress Bar")]
    public GameObject progressBarView;
    public ProgressBarStyleController progressBar;
    public GameObject progressBarCallouts;
    public CompetitionDetailProgressBarCalloutController progressBarCalloutPrefab;
    public Text progressBarText;

    private CompetitionInstance competitionInstance;
    private UserCompetition competitionProgress;
    AbstractTimerTracker timer;

    List<CompetitionReward> fixedTiers;

    public void UpdateWithInfo(CompetitionInstance competitionInstance, UserCompetition competitionProgress, List<CompetitionReward> fixedTiers)
    {
        // Clean runs first so that the previous tick observation is removed and old callouts are
        // destroyed. Without it, a rebuilt cell would tick twice and stack callouts.
        Clean();

        this.competitionInstance = competitionInstance;
        this.competitionProgress = competitionProgress;
        this.fixedTiers = fixedTiers;

        AssetBundleService.GetQuestThemeAsset(this, competitionInstance.competition.properties.themeAsset, (QuestThemeAsset theme) =>
        {
            if (theme != null)
            {
                headerFrame.sprite = theme.frame;
                headerBackground.sprite = theme.background;
                titleBanner.sprite = theme.banner;
            }
        });

        title.text = competitionInstance.competition.title;

        timer = TimerTrackingController.Instance.GetTracker(TimerType.COMPETITION, competitionInstance.instanceId);
        // This subscription stays active until Clean removes it, so each UpdateWithInfo must be
        // paired with a Clean.
        timer.ObserveTicks(OnTimerTick);

        var actions = competitionInstance.competition.properties.actionsDescription;

        // Clear action list prefab instances.
        foreach (Transform actionListRow in actionList.transform)
        {
            // Unity's Destroy is deferred to the end of the frame, so the old rows still exist as
            // children while the new ones are added.
            Destroy(actionListRow.gameObject);
        }

        // Validate the action data.
        if (actions != null)
        {
            // Sort the action items.
            actions.Sort();

            // Populate the prefab item instances based on data.
            foreach (Competition.CompetitionAction action in actions)
            {
                // Make sure the prefab item instance is a child of the container so the layout group
                // updates correctly.
                CompetitionDetailInfoActionItem item = Instantiate(actionListItemPrefab, actionList.transform, false);
                item.UpdateWithInfo(action.description, action.points);
                item.transform.SetParent(actionList.transform, false);
            }
        }

        // Create new trench by sizing with the container and the border width.
        float containerWidth = progressBarCallouts.GetComponent<RectTransform>().rect.width;
        // Converts the sprite's left border to layout units by scaling with 100 over
        // pixelsPerUnit. At 100 pixels per unit, a 20-pixel border stays 20.
        float borderAX = progressBar.progressBar.sprite.border.x * 100 / progressBar.progressBar.sprite.pixelsPerUnit; //left;
        float borderBX = progressBar.progressBar.sprite.border.z *100 / progressBar.progressBar.sprite.pixelsPerUnit; //right
        // The share of the bar width taken by both end caps. For example, borders of 20 and 20 on
        // a 400-wide bar give 0.1.
        float borderToSizeRatio = (borderAX + borderBX) / ((progressBar.transform as RectTransform).rect.size.x);


        // Sort the tier thresholds.
        List<int> distinctTiers = fixedTiers.Select(o => o.thresholdMin).ToList();//list of thresholds
        distinctTiers.Sort();

        // Create callouts for tier steps.
        foreach (var rewardTier in fixedTiers)
        {
            int index = distinctTiers.IndexOf(rewardTier.thresholdMin);
            // Tiers are spaced evenly by rank, not by value. With 4 tiers, index 1 gives 2/4=0.5,
            // and a ratio of 0.1 remaps that to 0.1+0.5*0.9=0.55. The last tier always lands at
            // 1.0.
            float fInterval = (float)(index + 1) / (float)(distinctTiers.Count);
            fInterval = borderToSizeRatio + (fInterval * (1 - borderToSizeRatio));

            CompetitionDetailProgressBarCalloutController calloutGameObject = Instantiate(progressBarCalloutPrefab, new Vector3(0, 0, 0), Quaternion.identity);
            // Setting anchorMin and anchorMax to the same x pins the callout at that fraction of
            // the container width.
            calloutGameObject.GetComponent<RectTransform>().anchorMin = new Vector2(fInterval, 0);
            calloutGameObject.GetComponent<RectTransform>().anchorMax = new Vector2(fInterval, 0);

            AssetBundleService.GetQuestRewardTierDialogAssetAsync(this, rewardTier.properties.assetName, (QuestRewardTierDialogAsset tierConfig) =>
            {
                if (tierConfig != null)
                {
                    // A callout shows as completed once the score reaches its tier's minimum. The
                    // lambda captures this iteration's callout and tier.
                    calloutGameObject.SetImage(competitionProgress.score >= rewardTier.thresholdMin, tierConfig.calloutIcon);
                }
            });
            calloutGameObject.transform.SetParent(progressBarCallouts.transform, false);
        }

        int lastTierCompletedAt = 0;
        float remainingProgress = 0f;
        int i;
        // Finds the first tier the score has not passed and the fraction reached within it; if the
        // score passes every tier, i ends at Count and remainingProgress stays 0.
        for (i = 0; i < distinctTiers.Count; i++)
        {
            int tier = distinctTiers[i];
            if (competitionProgress.score <= tier)
            {
                // With tiers 100 and 300 and a score of 200, the first tier is passed,
                // lastTierCompletedAt becomes 100, and the loop breaks at i=1 with
                // (200-100)/200=0.5. A score of exactly 100 breaks at i=0 with a remaining
                // progress of 1.
                remainingProgress = (float)(competitionProgress.score - lastTierCompletedAt) / (tier - lastTierCompletedAt);
                break;
            }
            lastTierCompletedAt = tier;
        }

        float positionPerItem = 1f / distinctTiers.Count;

        // Each tier owns an equal slice of the bar. In the example above, 1/2*(1+0.5)=0.75, and a
        // score of 400 gives i=2 and 1.0.
        progressBar.SetProgressNormalized(positionPerItem * (i + remainingProgress));
        progressBarText.text = string.Format(new LocalizedString("{0} PTS"), KrakenUtility.FormatDecimal(competitionProgress.score));
    }

    public static float GetHeight(CompetitionInstance competitionInstance)
    {
        int actionsCount = 0;
        if (competitionInstance.competition.properties != null &&
            competitionInstance.competition.properties.actionsDescription != null)
        {
            actionsCount = competitionInstance.competition.properties.actionsDescription.Count;
        }

        // Three actions give 290+105=395. Zero actions give 290, which is raised to 325. One
        // action gives exactly 325.
        return Mathf.Max(BASE_PANEL_HEIGHT + (actionsCount * ACTION_ITEM_HEIGHT), MIN_PANEL_HEIGHT);
    }

    public override void Clean()
    {
        // Only the callouts are removed here; the action rows are cleared at the start of the
        // rebuild in UpdateWithInfo.
        foreach (Transform callout in progressBarCallouts.transform)
        {
            Destroy(callout.gameObject);
        }

        AssetStore.Instance.ClearQueriedAssets(this);

        if (timer != null)
        {
            // The method-group delegate compares equal to the one passed to ObserveTicks, so this
            // removes that same subscription.
            timer.RemoveTickObservation(OnTimerTick);
            timer = null;
        }

        base.Clean();
    }

    void OnEnable()
    {
        // All three cached inputs are needed to rebuild. StoreForReuse nulls them, so a recycled
        // cell skips the rebuild.
        if (competitionInstance != null &&
            competitionProgress != null &&
            fixedTiers != null)
        {
            UpdateWithInfo(competitionInstance, competitionProgress, fixedTiers);
        }
    }

    public override void StoreForReuse()
    {
        base.StoreForReuse();

        // Clear data cached.
        competitionInstance = null;
        competitionProgress = null;
        fixedTiers = null;

        Clean();
    }

    void OnTimerTick()
    {
        bool showProgressBar = true;
        // The checks run in priority order: not started, then pending rewards, then running, then
        // ended. Pending rewards therefore show their expiry even while the competition is still
        // running.
        if (competitionInstance.started == false)
        {
            timerPrefix.text = new LocalizedString("Starts in");
            timerTime.text = KrakenUtility.FormatAbbreviatedTimeSpan(competitionInstance.timeToStart(), true);
            showProgressBar = false;
        }
        else if (competitionProgress != null && competitionInstance.HasRewardsPending(competitionProgress))
        {
            timerPrefix.text = new LocalizedString("Rewards expire in");
            timerTime.text = KrakenUtility.FormatAbbreviatedTimeSpan(competitionInstance.timeToExpire(), true);
        }
        else if (competitionInstance.completed == false)
        {
            timerPrefix.text = new LocalizedString("Ends in");
            timerTime.text = KrakenUtility.FormatAbbreviatedTimeSpan(competitionInstance.timeToEnd(), true);
        }
        else
        {
            timerPrefix.text = new LocalizedString("Ended");
            timerTime.text = KrakenUtility.TimestampToTimeSince(competitionInstance.progressionEndDate.Value);
        }

        progressBarView.SetActive(showProgressBar);
    }
}
