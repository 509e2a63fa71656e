/*
 * Report dialog for a finished resource gathering, built on the combat report dialog, which holds
 * notice, gathering and spot. Setup takes the gathering and its notice and looks up the resource
 * node. It then fills the site, clears old pooled items, and builds the description, banner,
 * gathered amount, rewards and hero rows in that order. Reward cells and hero items come from
 * object pools and are kept in lists so that Clean can destroy them on the next Setup or on pop.
 * OnPush marks an unviewed gathering as viewed on the server and scrolls to the top. OnShow plays
 * the particles on success.
 */
using UnityEngine;
using JALMELIO.Extension;
using JALMELIO.UI;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;
public class GatheringReportDialogController : CombatReportDialogController
{
	#region Editor
	[Header ("General")]		
	public ScrollRect scrollRect;
	public ObjectPool rewardItemPool;
	public ObjectPool dragonItemPool;
	
	[Header ("Sprites")]
	public Sprite bannerVictorySprite;
	public Sprite bannerDefeatSprite;

	[Header ("Banner")]
	public Image bannerBackground;
	public ParticleSystem successParticles;
	public Text bannerText;
	public TMP_Text locationText;
	public TMP_Text usernameText;
	public TMP_Text locationNameText;

	[Header ("Description")]
	public GameObject descContainer;
	public TMP_Text descText;

	[Header ("Rewards")]			
	public LayoutElement rewardContainer;
	public GridLayoutGroup rewardGridView;
	
	[Header ("Resources Gathered")]
	public Image gatheredIcon;
	public TMP_Text gatheredCountText;

	[Header ("Heroes")]
	public LayoutElement heroRow;
	public LayoutGroup heroLayout;
	public StatLayoutController heroStatLayout;

	public GameObject dragonContainerFooter;
	#endregion

	#region Member
	/// <summary>
	/// Tracks every reward cell taken from the pool so that Clean can release them.
	/// </summary>
	private List<ReportRewardCellController> rewardItems = new List<ReportRewardCellController>();
	private ResourceNode resourceNode;

	private ColorAssetContainer colorAsset { get { return AssetContainerController.Instance.colorAsset; } }

	/// <summary>
	/// The padding is cached on first use as the editor's hero row minimum height minus one hero
	/// item height. For example, 200 minus 150 gives 50. It must first be read before SetupHeroes
	/// overwrites minHeight, and it is: the expression at the end of SetupHeroes reads it before
	/// assigning.
	/// </summary>
	private float? _HeroRowPaddingY;
	private float HeroRowPaddingY {
		get {
			if (!_HeroRowPaddingY.HasValue) {
				_HeroRowPaddingY = heroRow.minHeight - HeroRowHeight;
			}

			return _HeroRowPaddingY.Value;
		}
	}

	/// <summary>
	/// Cached preferred height of one hero item, taken from the pool's prefab LayoutElement.
	/// </summary>
	private float? _HeroRowHeight;
	private float HeroRowHeight {
		get {
			if (!_HeroRowHeight.HasValue) {
				_HeroRowHeight = dragonItemPool.pooledObject.GetComponent<LayoutElement>().preferredHeight;
			}

			return _HeroRowHeight.Value;
		}
	}

	private List<BattleReportDialogDragonItemController> dragonItems = new List<BattleReportDialogDragonItemController>();
	#endregion

	public override void Setup(params object[] args)
	{
		dragonContainerFooter.SetActive (false);
        
        // With the wrong argument count only an error is logged. The dialog keeps whatever it
        // showed before.
        if (args.Length != 2)
        {
            JALMELIO.Utility.Logging.LogError("{0}: 2 parameters expected [(ResourceGathering) ResourceGathering, (Notice) notice], got {1}", JALMELIO.Utility.Logging.GetLogPrefix(this), args.Length);
        }
        else
        {
            notice = args[1] as Notice;
			gathering = args[0] as ResourceGathering;

            // If the node id is unknown, resourceNode stays null and the banner shows an empty
            // location name.
            TechTreeStore.Instance.techTree.resourceNodes.TryGetValue(gathering.resNodeId, out resourceNode);

            SetUpSite();
            // Removes items from any previous report before the sections below add new ones.
            Clean();
            SetupDesc();
            SetupBanner();
            SetupGather();
            SetupRewards();
            SetupHeroes();
		}
	}

	public override void OnPush()
	{
		base.OnPush ();

        // The server call is made only for the first view. The local flag is set straight away,
        // without waiting for the response, so reopening does not resend it.
        if (!gathering.viewed)
        {
            CombatManager.ViewGatheringResult(gathering.instanceId, null, KrakenUtility.GetDefaultFailureCallback(null, null, null, true), true);
            gathering.viewed = true;
        }

        // A normalized position of 1 is the top of the scroll view.
        scrollRect.verticalNormalizedPosition = 1f;
    }

    public override void OnPop()
    {
        // Pooled items are released before the base pop logic runs.
        Clean();
        base.OnPop();
    }

    public override void OnShow()
    {
        if (gathering.IsSuccess)
        {
            successParticles.Play();
        }
    }

    private void Clean()
    {
        // Each tracked item is destroyed, then the list is emptied so that none is destroyed
        // twice.
        foreach (ReportRewardCellController item in rewardItems)
        {
            item.Destroy();
        }
        rewardItems.Clear();

        foreach (BattleReportDialogDragonItemController item in dragonItems)
        {
            item.Destroy();
        }
        dragonItems.Clear();
    }

    private void SetupBanner()
    {
        if (gathering.IsSuccess)
        {
            bannerBackground.sprite = bannerVictorySprite;
            bannerText.text = (LocalizedString)"Success!";
        }
        else
        {
            bannerBackground.sprite = bannerDefeatSprite;
            bannerText.text = (LocalizedString)"Failure";
        }

        locationText.text = gathering.x.FormatCoordinate(gathering.y);
        locationNameText.text = resourceNode != null ? resourceNode.name : string.Empty;
        usernameText.text = UserStore.Instance.gameUser.username.FormatUserName(GroupStore.Instance.groupId, GroupStore.Instance.groupTag);
    }

    private void SetupDesc()
    {
        // The description area is hidden when there is no notice or no message text.
        if (notice == null || string.IsNullOrEmpty(notice.message))
        {
            descContainer.SetActive(false);
        }
        else
        {
            descText.text = notice.message.FormatColor();
            // The area is also hidden if formatting leaves the text empty.
            descContainer.SetActive(!string.IsNullOrEmpty(descText.text));
        }
    }

    private void SetupGather()
    {
        // The icon loads asynchronously. A null sprite keeps whatever icon was shown before.
        AssetStore.Instance.GetRewardIconAssetAsync(gameObject, gathering.RewardType, gathering.rewardId, SizeVarientSprite.Size.SMALL, delegate (Sprite sprite)
        {
            if (sprite != null)
            {
                gatheredIcon.sprite = sprite;
            }
        });
        // Shows the gathered amount in the benefit colour over the original amount. Both are cast
        // to long first, which truncates, so 1234.7 becomes 1234 before formatting.
        gatheredCountText.text = string.Format((LocalizedString)"<color=#{0}>{1}</color> / {2}", colorAsset.textBenefit.ToHex(), ((long)gathering.amountGathered).FormatDecimal(), ((long)gathering.originalAmount).FormatDecimal());
    }

    private void SetupRewards()
    {
        if (gathering.DroppedRewards != null && gathering.DroppedRewards.Count > 0)
        {
            Transform rewardContainerTransform = rewardGridView.transform;
            RectTransform rewardContainerRect = rewardGridView.GetComponent<RectTransform>();
            foreach (CombatLoot loot in gathering.DroppedRewards)
            {
                ReportRewardCellController rewardItem = rewardItemPool.GetObject().GetComponent<ReportRewardCellController>();
                rewardItem.Setup(loot);
                rewardItem.transform.SetParent(rewardContainerTransform);
                rewardItems.Add(rewardItem);
            }

            // The minimum height is the grid height for the reward count, less the vertical span
            // between the grid rect's offsetMax and offsetMin.
            rewardContainer.minHeight = rewardGridView.GetHeight(rewardItems.Count) - (rewardContainerRect.offsetMax.y - rewardContainerRect.offsetMin.y);
            rewardContainer.gameObject.SetActive(true);
        }
        else
        {
            // With no dropped rewards, the whole reward section is hidden.
            rewardContainer.gameObject.SetActive(false);
        }
    }

    private void SetupHeroes()
    {
        foreach (CombatHero hero in gathering.heroes.Values)
        {
            BattleReportDialogDragonItemController dragonItem = dragonItemPool.GetObject().GetComponent<BattleReportDialogDragonItemController>();
            dragonItem.Setup(hero, true);
            dragonItem.transform.SetParent(heroLayout.transform);
			dragonItems.Add(dragonItem);
        }
        // The stat layout is given the biome name of the inherited spot.
        heroStatLayout.SetBiome(spot.BiomeName);

		// The row height is heroes × item height, plus padding, plus the layout's vertical padding
		// for each gap between heroes. For example, 3 heroes × 150 + 50 + 10 × 2 gives 520.
		heroRow.minHeight = (gathering.heroes.Count * HeroRowHeight) + HeroRowPaddingY + heroLayout.padding.vertical * (gathering.heroes.Count - 1);
		heroRow.gameObject.SetActive (true);
    }
}
