/*
 * Base table cell for one hero. Setup clears earlier asset queries, then loads the hero and rank
 * icons asynchronously and writes the shard progress. A click opens the spire dialog for that
 * hero.
 */
using JALMELIO;
using JALMELIO.Extension;
using UnityEngine;
using Tacticsoft;
using UnityEngine.UI;
using TMPro;

public class DragonListDialogItemController : TableViewCell {
	public Image dragonIcon;
	public TMP_Text	shardText;
	public TMP_Text shardRequirementText;
	public Image rankIcon;

	protected DragonListDialogController parent;
	protected UserHero userHero;

	protected AssetStore assetStore {
		get { return AssetStore.Instance; }
	}

	#region Initialization
	public virtual void Setup(DragonListDialogController parent, UserHero userHero) {	
		// Cells are reused across rows, so asset queries from the previous hero are cleared before
		// loading new ones.
		this.Clean();
	
		this.parent = parent;
		this.userHero = userHero;
		
		if(this.userHero.HeroRank != null) {
			this.assetStore.GetHeroListAssetAsync(this, this.userHero.HeroRank, (Sprite sprite) => {
				this.dragonIcon.sprite = sprite;
			}, true);	
			
		}
		else {
			// Without a HeroRank the icon is fetched by hero type, with 1 as the extra argument.
			this.assetStore.GetHeroListAssetAsync(this, this.userHero.heroType, 1, (Sprite sprite) => {
				this.dragonIcon.sprite = sprite;
			}, true);	
		}


		this.assetStore.GetHeroRankAssetAsync(this, this.userHero.heroType, (Sprite sprite) => {
			this.rankIcon.sprite = sprite;
		}, false, true);

		if (shardText != null && shardRequirementText != null)
		{
			// With an end value, shards show as "12" and "/20"; without one, both texts are
			// emptied.
			if (this.userHero.RankShardsEnd.HasValue)
			{
				shardText.text = string.Format("{0}", userHero.shards);
				shardRequirementText.text = string.Format("/{0}", userHero.RankShardsEnd);
			}
			else
			{
				shardText.text = string.Empty;
				shardRequirementText.text = string.Empty;
			}
		}
	}

	public override void Clean () {
		this.assetStore.ClearQueriedAssets(this);
		base.Clean ();
	}

	public void OnHide() {
		this.Clean();
	}
	#endregion

	#region On-Click Action
	public void OnItemClicked() {
		KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(this.userHero, false);
	}
	#endregion
}
