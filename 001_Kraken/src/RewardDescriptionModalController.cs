/*
 * Shows one reward's name, rarity, description and icon. Setup checks that exactly one Reward was
 * passed and fills the text fields. OnShow sets up the reward view and refreshes scrolling, and
 * OnHide clears the view.
 */
using JALMELIO;
using JALMELIO.UI;

using System;
using TMPro;
using UnityEngine;

public class RewardDescriptionModalController : KrakenModalController  {
    private static float REWARD_VIEW_SIZE = 148;

    [Header("Header")]
    public RewardItemController rewardView;
    public TextMeshProUGUI rewardName;
    public TextMeshProUGUI rewardRarity;

    [Header("Content")]
    public ExtendedScrollRect scrollRect;
    public TextMeshProUGUI rewardDescription;

    Reward rewardToDescribe;

    public override void Setup(params object[] args) {
        base.Setup(args);
        // The view is sized before the argument checks, so the size applies even when Setup
        // returns early.
        rewardView.SetSize(REWARD_VIEW_SIZE);

        if (args.Length != 1) {
            JALMELIO.Utility.Logging.LogError("{0}: 1 parameter expected [(Reward) rewardToDisplay], got {1}", 
                JALMELIO.Utility.Logging.GetLogPrefix(this), args.Length);
            return;
        }

        rewardToDescribe = args[0] as Reward;

        // A non-Reward argument also ends up here, because the "as" cast yields null for it.
        if (rewardToDescribe == null) {
            JALMELIO.Utility.Logging.LogError("{0}: parameter must be a Reward object [(Reward) rewardToDisplay], got null", 
                JALMELIO.Utility.Logging.GetLogPrefix(this));
            return;
        }

        rewardName.text = Reward.GetName(rewardToDescribe.rewardType, rewardToDescribe.rewardId);

        
        int rarity = Reward.GetRarity(rewardToDescribe.rewardType, rewardToDescribe.rewardId);

        // The rarity label is shown when the rarity is zero or negative, or when the reward type
        // allows showing rarity. Its text and color are set in either case.
        rewardRarity.gameObject.SetActive( rarity <= 0 || Reward.ShouldShowRarity(rewardToDescribe.rewardType));
        rewardRarity.text = SingletonBehaviour<StringContainerController>.Instance.itemStringContainer.GetRarityString(rarity);
        rewardRarity.color = SingletonBehaviour<AssetContainerController>.Instance.colorAsset.GetRarityColor(rarity, true);

        rewardDescription.text = Reward.GetDescription(rewardToDescribe.rewardType, rewardToDescribe.rewardId);
    }

    public override void OnShow() {
        base.OnShow();

        bool isRelic = false;
        if (rewardToDescribe.rewardType == Reward.Type.ITEM) {
            var item = Singleton<TechTreeStore>.Instance.techTree.items.GetValueOrNull(rewardToDescribe.rewardId);
            isRelic = item != null && item.type == CounterUnitType.Relic;
        }

        rewardView.Setup(rewardToDescribe, new RewardItemController.RewardDisplayStyle(true, false, false, false, true, false, false));
        // This runs after Setup has filled the description, so scrollability reflects the current
        // text length.
        scrollRect.UpdateScrollability();
    }

    public override void OnHide() {
        base.OnHide();
        // Clears the reward view on hide, so the next Setup and OnShow start from an empty view.
        rewardView.Clear();
    }
}
