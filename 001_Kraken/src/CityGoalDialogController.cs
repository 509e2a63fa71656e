using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Dialog of the city goal the HUD shows: the first city quest, with its current level's
/// description, its progress to the level's required score, and its rewards. Once the quest has
/// rewards pending, the collect button collects them with the reward burst.
/// </summary>
public class CityGoalDialogController : KrakenDialogController
{
    public TMP_Text title;
    public TMP_Text description;

    [Header("Progress")]
    public ProgressBarStyleController progressBar;
    public TMP_Text progressText;

    [Header("Rewards")]
    public ObjectPool rewardItemPool;
    public Transform rewardGrid;

    [Header("Collect")]
    public CostButtonController collectButton;
    public RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver;

    private CityQuest quest;

    public override void OnShow()
    {
        base.OnShow();
        Singleton<QuestStore>.Instance.observableQuestInfo.Observe(OnQuestUpdate);
        OnQuestUpdate();
    }

    public override void OnHide()
    {
        Singleton<QuestStore>.Instance.observableQuestInfo.RemoveObservation(OnQuestUpdate);
        base.OnHide();
    }

    private void OnQuestUpdate()
    {
        List<CityQuest> cityQuests = Singleton<QuestStore>.Instance.questInfo.cityQuests;
        quest = cityQuests.Count > 0 ? cityQuests[0] : null;
        // Without a goal there is nothing to show.
        if (quest == null)
        {
            KrakenScreenController.Instance.HideDialog<CityGoalDialogController>();
            return;
        }

        title.text = !string.IsNullOrEmpty(quest.title) ? quest.title : quest.visibleLevelDescription;
        description.text = quest.rewardsPending ? quest.visibleLevelDescription : quest.levelDescription;

        SetupProgress();
        SetupRewards();

        collectButton.gameObject.SetActive(quest.rewardsPending);
    }

    /// <summary>
    /// The score against the current level's required score; a quest with rewards pending shows a
    /// full bar.
    /// </summary>
    private void SetupProgress()
    {
        ulong required = quest.visibleRequiredScore ?? quest.requiredScore ?? 0;
        ulong score = quest.visibleScore;
        if (required == 0 || quest.rewardsPending)
        {
            progressBar.Setup(0f, 1f);
            progressBar.SetProgressNormalized(1f);
            progressText.text = new LocalizedString("Complete!");
            return;
        }
        progressBar.Setup(0f, required);
        progressBar.SetProgress(Mathf.Min(score, required));
        progressText.text = string.Format(new LocalizedString("{0}/{1}"),
            KrakenUtility.FormatDecimal(score, true, true), KrakenUtility.FormatDecimal(required, true, true));
    }

    private void SetupRewards()
    {
        rewardItemPool.Reset();
        if (quest.rewards == null)
        {
            return;
        }
        foreach (Reward reward in quest.rewards)
        {
            RewardItemController rewardItem = rewardItemPool.GetObject<RewardItemController>();
            rewardItem.Setup(reward);
            rewardItem.transform.SetParent(rewardGrid, false);
        }
    }

    public void OnCollectClicked()
    {
        if (quest == null || !quest.rewardsPending)
        {
            return;
        }
        QuestService.CollectQuest(gameObject, quest, rewardBurstingDriver);
    }
}
