/*
 * Fills and animates the details panel shown while a chest reward is revealed: a header with
 * rarity, name and amount, and a footer that is either an owned-count counter or a level progress
 * bar. Awake indexes the inspector-set particle effects by rarity and the display rules by type
 * and by type plus id, and GetDisplayRule picks the most specific rule. RevealReward stores
 * currentReward, which the sound, effect, reveal and hide methods all read afterwards.
 * OnRewardRevealed animates the footer between the owned amount without the reward and with it.
 * Rules that are neither a count nor upgrade-required go through FreeUpgradeStep, which passes
 * itself back as an accumulation callback so the bar fills in steps.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.UI;

public class ChestRevealRewardDetailsController : MonoBehaviour
{

    [Header("Header Components")]
    public Animator rewardDetailsAnimationController;
    [Space]
    public Text rarityText;
    [Space]
    public Text titleText;
    public ColorGradient titleGradient;
    [Space]
    public Text countText;

    [Header("Footer Components")]
    public Text footerTitleText;
    /// <summary>
    /// Passed as the duration of every footer accumulation, and used as the float divisor for the
    /// rolling sound's "ticks" parameter.
    /// </summary>
    public float footerAnimationDuration;
    [Space]
    public GameObject ownedAmountContainer;
    public Image ownedAmountImage;
    public CountAccumulationAnimationController ownedAmountCount;
    [Space]
    public ProgressBarStyleController levelContainer;
    public ProgressBarAnimationController levelProgressBar;
    public GameObject levelCompleteStripes;
    public Image levelUpgradeArrow;

    [Space]
    public RewardRarityEffect[] rarityEffects;

    [Header("Display Rules")]
    public RewardTypeDisplayRule defaultDisplayRule;
    /// <summary>
    /// A rule with idFilter of zero or less applies to its whole type. For two rules with the same
    /// key, the later entry in the array replaces the earlier one.
    /// </summary>
    public RewardTypeDisplayRule[] displayRules;


    private Dictionary<int, HashSet<ParticleSystem>> rarityEffectMap;
    private Dictionary<Reward.Type, RewardTypeDisplayRule> rewardTypeRules;
    private Dictionary<Reward.Type, Dictionary<int, RewardTypeDisplayRule>> rewardIdRules;

    private Reward currentReward;
    private bool revealSoundPlayed;

    /// <summary>
    /// Counts how much of currentReward.amount FreeUpgradeStep has already shown filling the bar.
    /// currentReward.amount minus this value is what is still left to show.
    /// </summary>
    private int rewardAmountRemaining;

    private AssetStore assetStore
    {
        get { return AssetStore.Instance; }
    }
    private void Awake()
    {
        rarityEffectMap = new Dictionary<int, HashSet<ParticleSystem>>();
        rewardTypeRules = new Dictionary<Reward.Type, RewardTypeDisplayRule>();
        rewardIdRules = new Dictionary<Reward.Type, Dictionary<int, RewardTypeDisplayRule>>();

        // Builds a lookup from rarity to its particle systems, so PlayRevealEffects and
        // StopRevealEffects need no scan of the array.
        foreach (RewardRarityEffect effect in rarityEffects)
        {
            HashSet<ParticleSystem> effectSet = null;
            if (!rarityEffectMap.TryGetValue(effect.rarity, out effectSet))
            {
                effectSet = new HashSet<ParticleSystem>();
                rarityEffectMap[effect.rarity] = effectSet;
            }
            effectSet.Add(effect.particleSystem);
        }


        foreach (RewardTypeDisplayRule rule in displayRules)
        {
            if (rule.idFilter <= 0)
                rewardTypeRules[rule.typeFilter] = rule;
            else
            {
                if (!rewardIdRules.ContainsKey(rule.typeFilter))
                    rewardIdRules.Add(rule.typeFilter, new Dictionary<int, RewardTypeDisplayRule>());
                // A rule with a positive idFilter is stored per type and then per id, so it wins
                // over the type-wide rule in GetDisplayRule.
                rewardIdRules[rule.typeFilter][rule.idFilter] = rule;
            }
        }
    }

    /// <summary>
    /// Passing animate as false rewrites the panel's contents without touching the animator.
    /// HideReward does this to show a reward that was never revealed.
    /// </summary>
    public void RevealReward(Reward reward, bool animate = true)
    {
        // Show the details element
        if (animate)
            rewardDetailsAnimationController.SetBool("visible", true);

        // Reset for each reward, so PlayRevealSound plays once per reveal.
        revealSoundPlayed = false;

        // Get display rule
        RewardTypeDisplayRule displayRule = GetDisplayRule(reward);

        currentReward = reward;

        // Show or hide the rarity header
        rarityText.gameObject.SetActive(displayRule.displayRarity);

        // Header Display Logic
        if (displayRule.displayRarity)
        {
            int rarity = Reward.GetRarity(reward.rewardType, reward.rewardId);
            rarityText.color = SingletonBehaviour<AssetContainerController>.Instance.colorAsset.GetRarityColor(rarity, true);
            rarityText.text = SingletonBehaviour<StringContainerController>.Instance.itemStringContainer.GetRarityString(rarity);
        }


        titleGradient.SetGradient(displayRule.nameGradientTop, displayRule.nameGradientBottom);
        // nameFormat receives the reward name as {0}. SetAllDirty makes the text redraw with the
        // new gradient.
        titleText.text = string.Format(displayRule.nameFormat, Reward.GetName(reward.rewardType, reward.rewardId));
        titleText.SetAllDirty();

        countText.text = string.Format(displayRule.amountFormat, KrakenUtility.FormatDecimal(reward.amount, true));


        // Footer Display Logic
        ownedAmountContainer.SetActive(displayRule.displayFooter && displayRule.isCount);
        levelContainer.gameObject.SetActive(displayRule.displayFooter && !displayRule.isCount);

        // Show or hide arrow over the level up bar
        levelUpgradeArrow.gameObject.SetActive(displayRule.displayUpgradeArrow);

        // footerFormat gets {0} the reward name, {1} the enum name of the reward type, and {2} the
        // level reached once the full reward amount is counted.
        footerTitleText.text = string.Format(displayRule.footerFormat,
            Reward.GetName(reward.rewardType, reward.rewardId),
            Enum.GetName(typeof(Reward.Type), reward.rewardType),
            Reward.GetCurrentLevel(reward.rewardType, reward.rewardId, reward.amount));


        // Both animators are turned off so the footer shows the static values set below until
        // OnRewardRevealed starts an accumulation.
        levelProgressBar.enabled = false;
        ownedAmountCount.enabled = false;

        if (displayRule.isCount)
        {
            // Clears earlier icon queries and the old sprite before the async request, so the
            // previous reward's icon is not left showing while the new one loads.
            ClearImage();
            assetStore.GetRewardIconAssetAsync(this, reward.rewardType, reward.rewardId, SizeVarientSprite.Size.MEDIUM, (sprite) =>
            {
                ownedAmountImage.sprite = sprite;
            }, true);
            ownedAmountCount.ForceDisplayValue(Reward.GetOwnedAmount(reward.rewardType, reward.rewardId, reward.amount), "{0}");
        }
        else
        {
            // Rarity 4 gets the rare style and 5 the epic style. Every other value, including 0,
            // gets the common style.
            int rewardRarity = Reward.GetRarity(reward.rewardType, reward.rewardId);
            switch (rewardRarity)
            {
                case 4:
                    levelContainer.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_RARE, ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_RARE);
                    break;
                case 5:
                    levelContainer.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_EPIC, ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_EPIC);
                    break;
                default:
                    levelContainer.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_COMMON, ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_COMMON);
                    break;
            }

            float ownedAmount = Reward.GetOwnedAmount(reward.rewardType, reward.rewardId, reward.amount);
            float maxAmount = Reward.GetOwnedCap(reward.rewardType, reward.rewardId, reward.amount);

            levelContainer.Setup(maxAmount);
            // A negative owned amount is shown as an empty bar with the upgrade arrow forced on,
            // whatever displayUpgradeArrow says.
            if (ownedAmount < 0)
            {
                ownedAmount = 0;
                levelUpgradeArrow.gameObject.SetActive(true);
            }
            levelProgressBar.ForceDisplayValue(ownedAmount);
			// When an upgrade is required and the bar is already full, the upgrade style replaces
			// the rarity style. Otherwise the stripes are turned off, which also clears them from
			// a previous reward.
			if (displayRule.upgradeActionRequired && ownedAmount >= maxAmount)
            {
                levelContainer.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_UPGRADE, ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_UPGRADING);
                levelCompleteStripes.gameObject.SetActive(true);
            }
            else
            {
                levelCompleteStripes.gameObject.SetActive(false);
            }
        }


    }

    /// <summary>
    /// Guarded by revealSoundPlayed, so a call from an animation and a call from HideReward still
    /// play the sound only once. The flag is set even when the sound was already skipped.
    /// </summary>
    public void PlayRevealSound()
    {
        if (!revealSoundPlayed)
        {
            int rarity = Reward.GetRarity(currentReward.rewardType, currentReward.rewardId);
            AudioController.Instance.PlayOneshot("animation.chest.reward_name_reveal", new Dictionary<string, float>()
            {
                { "rarity", rarity }
            });
        }
        revealSoundPlayed = true;
    }

    public void PlayRevealEffects()
    {
        // If the rarity is 0, default to 1.
        int rarity = Mathf.Max(Reward.GetRarity(currentReward.rewardType, currentReward.rewardId), 1);

        HashSet<ParticleSystem> particles;
        // A rarity with no configured effects plays nothing. Systems already running are left as
        // they are, so they do not restart.
        if (rarityEffectMap.TryGetValue(rarity, out particles))
	    {
            foreach (ParticleSystem system in particles)
            {
                if (!system.isPlaying)
                    system.Play();
            }
	    }
    }

    /// <summary>
    /// Chooses one of three footer animations from the current reward's rule: counter roll, single
    /// bar fill with an upgrade state, or stepwise level fill.
    /// </summary>
    public void OnRewardRevealed()
    {
        RewardTypeDisplayRule rule = GetDisplayRule(currentReward);

        // If we're displaying a count type reward
        if (rule.isCount)
        {
            int amount = Reward.GetOwnedAmount(currentReward.rewardType, currentReward.rewardId, currentReward.amount);
            int startAmount = Reward.GetOwnedAmount(currentReward.rewardType, currentReward.rewardId, 0);
            // Rolls the counter between the owned amount with the reward and without it (third
            // argument 0). When the callback runs, it cues the rolling sound off.
            ownedAmountCount.StartAccumulating(amount, startAmount, footerAnimationDuration,"{0}",
                () => {
                AudioController.Instance.CueEvent("animation.chest.count_rolling", false);
            });

            // The ticks value is a float division, because footerAnimationDuration is a float.
            AudioController.Instance.PlayEvent("animation.chest.count_rolling", true, new Dictionary<string, float>()
            {
                { "ticks", (startAmount-amount)/footerAnimationDuration }
            });
        } else if (rule.upgradeActionRequired) {
            // If we're displaying a level type reward
            int amount = Reward.GetOwnedAmount(currentReward.rewardType, currentReward.rewardId, currentReward.amount);
            int startAmount = Reward.GetOwnedAmount(currentReward.rewardType, currentReward.rewardId, 0);
            // The first callback cues the rolling sound off. The second switches the bar to the
            // upgrade style with stripes and plays the filled sound.
            levelProgressBar.StartAccumulating(amount, startAmount, footerAnimationDuration, () => {
                    AudioController.Instance.CueEvent("animation.chest.progress_bar_rolling", false);
                }, () => {
                    levelContainer.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_UPGRADE, ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_UPGRADING);
                    levelCompleteStripes.gameObject.SetActive(true);
                    AudioController.Instance.PlayOneshot("animation.chest.progress_bar_filled");
                }
            );

            AudioController.Instance.PlayEvent("animation.chest.progress_bar_rolling", true, new Dictionary<string, float>()
            {
                { "ticks", (startAmount-amount)/footerAnimationDuration }
            });
        }
        else
        {
            // Starts the stepwise fill with nothing shown yet. FreeUpgradeStep then calls itself
            // until the whole reward amount has been shown.
            rewardAmountRemaining = 0;
            FreeUpgradeStep();
            AudioController.Instance.PlayEvent("animation.chest.progress_bar_rolling", true);
        }
    }

    /// <summary>
    /// Each step fills the bar as far as the current level's cap, adds what it showed to
    /// rewardAmountRemaining, and passes itself as the accumulation callback. Example: amount 10
    /// and nothing shown yet, owned 3, cap 8: finalValue = min(8, 3+10) = 8, and
    /// rewardAmountRemaining grows by 5, so the next step works with 5.
    /// </summary>
    private void FreeUpgradeStep()
    {
        if (currentReward.amount - rewardAmountRemaining > 0)
        {
            int currentValue = Reward.GetOwnedAmount(currentReward.rewardType, currentReward.rewardId, currentReward.amount - rewardAmountRemaining);
            int maxValue = Reward.GetOwnedCap(currentReward.rewardType, currentReward.rewardId, currentReward.amount - rewardAmountRemaining);

            // finalValue is computed before currentValue is clamped to zero, so a negative owned
            // value lowers finalValue.
            int finalValue = Mathf.Min(maxValue, currentValue + (currentReward.amount - rewardAmountRemaining));

            if (currentValue < 0)
                currentValue = 0;
            rewardAmountRemaining += finalValue - currentValue;

            levelContainer.Setup(maxValue);
            levelProgressBar.StartAccumulating(currentValue, finalValue, footerAnimationDuration, 
                FreeUpgradeStep, () => {
                    AudioController.Instance.PlayOneshot("animation.chest.progress_bar_filled");
                }
            );

            AudioController.Instance.SetParameter("animation.chest.progress_bar_rolling", "ticks", (finalValue - currentValue) / footerAnimationDuration);
        }
        else
        {
            // Once nothing is left, the bar is set from the cap and owned amount with a 0
            // argument, and the rolling sound is cued off.
            levelContainer.Setup(Reward.GetOwnedCap(currentReward.rewardType, currentReward.rewardId, 0));
            levelContainer.SetProgress(Reward.GetOwnedAmount(currentReward.rewardType, currentReward.rewardId, 0));
            AudioController.Instance.CueEvent("animation.chest.progress_bar_rolling", false);
        }

        RewardTypeDisplayRule displayRule = GetDisplayRule(currentReward);

        // Updated on every step, so the level shown in the footer follows the fill. The amount
        // passed is clamped at zero.
        footerTitleText.text = string.Format(displayRule.footerFormat,
            Reward.GetName(currentReward.rewardType, currentReward.rewardId),
            Enum.GetName(typeof(Reward.Type), currentReward.rewardType),
            Reward.GetCurrentLevel(currentReward.rewardType, currentReward.rewardId, Mathf.Max(0, currentReward.amount - rewardAmountRemaining)));
    }

    /// <summary>
    /// The object casts compare references, so a different instance is shown again without
    /// animation even if it is equal by value. The reveal sound still plays if it has not played
    /// yet.
    /// </summary>
    public void HideReward(Reward rewardToHide)
    {
        if ((object)rewardToHide != (object)currentReward)
            RevealReward(rewardToHide, false);

        PlayRevealSound();

        // Hide the details element
        rewardDetailsAnimationController.SetBool("visible", false);
    }

    /// <summary>
    /// Unlike the effect methods, this passes the raw rarity, so 0 is not raised to 1.
    /// </summary>
    public void PlayHideSound() {
        int rarity = Reward.GetRarity(currentReward.rewardType, currentReward.rewardId);
        AudioController.Instance.PlayOneshot("animation.chest.reward_hide", new Dictionary<string, float>()
        {
            { "rarity", rarity }
        });
    }

    public void StopRevealEffects()
    {
        // If the rarity is 0, default to 1.
        int rarity = Mathf.Max(Reward.GetRarity(currentReward.rewardType, currentReward.rewardId), 1);

        HashSet<ParticleSystem> particles;
        if (rarityEffectMap.TryGetValue(rarity, out particles))
        {
            foreach (ParticleSystem system in particles)
            {
                // Stop alone would leave particles that were already emitted. Clear removes them
                // at once.
                system.Stop();
                system.Clear();
            }
        }
    }

    /// <summary>
    /// Releases every asset this controller queried from the store, not only the owned-amount icon.
    /// </summary>
    private void ClearImage()
    {
        assetStore.ClearQueriedAssets(this);
        ownedAmountImage.sprite = null;
    }

    public void OnRewardHidden()
    {
    }

    public void Clean()
    {
        ClearImage();
    }

    /// <summary>
    /// Maps one rarity value to a particle system. Several entries may name the same rarity.
    /// </summary>
    [Serializable]
    public class RewardRarityEffect
    {
        public int rarity;
        public ParticleSystem particleSystem;
    }

    /// <summary>
    /// Display settings for a reward type, or for one id when idFilter is positive. isCount picks a
    /// counter footer over a level bar.
    /// </summary>
    [Serializable]
    public class RewardTypeDisplayRule
    {
        [Header("Filter Info")]
        public Reward.Type typeFilter;

        [Header("Header Display Rules")]
        public bool displayRarity;
        [Header("Footer Display Rules")]
        public bool displayFooter;
        public bool displayUpgradeArrow;
        public bool upgradeActionRequired;
        public int idFilter = -1;

        [Space]
        public LocalizedString nameFormat = "{0}";
        public Color nameGradientTop = Color.white;
        public Color nameGradientBottom = Color.blue;

        [Space]
        public LocalizedString amountFormat = "+{0}";
        public LocalizedString footerFormat = "Your {0}:";

        [Space]
        public bool isCount = true;
    }
    /// <summary>
    /// Lookup order is the type-and-id rule, then the type rule, then defaultDisplayRule. For
    /// example, a reward of some type with id 7 uses the rule whose idFilter is 7 for that type if
    /// one exists, and otherwise the type's rule.
    /// </summary>
    private RewardTypeDisplayRule GetDisplayRule(Reward reward)
    {
        if (rewardIdRules.ContainsKey(reward.rewardType) &&
             rewardIdRules[reward.rewardType].ContainsKey(reward.rewardId))
            return rewardIdRules[reward.rewardType][reward.rewardId];
        else if (rewardTypeRules.ContainsKey(reward.rewardType))
            return rewardTypeRules[reward.rewardType];

        return defaultDisplayRule;
    }
}
