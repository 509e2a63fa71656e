/*
 * Shows one scouted dragon as a pooled row. Setup starts three asynchronous icon requests on
 * AssetStore with this row as owner, fills the name, level, tier and rank texts, and greys out
 * dragons that are away from a city. OnReturnToPool clears the asset queries registered under this
 * row when the pool takes it back.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ScoutReportDialogDragonItemController : MonoBehaviour, IPoolableLifecycleListener {
	public Image dragonIcon;
	public Image awayIcon;

	public Image tierIcon;
	public Image rankIcon;
	
	public TMP_Text name;

	public TMP_Text level;
	public TMP_Text tier;
	public TMP_Text rank;

	public Material darkenedMaterial;

	private BasePoolableObject _poolableComponent;

	private AssetStore assetStore {
		get{ return AssetStore.Instance; }
	}

	/// <summary>
	/// Looked up once and cached; ScoutReportDialogController.Clean uses it to return this row to
	/// its pool.
	/// </summary>
	public BasePoolableObject poolableComponent {
		get {
			if (_poolableComponent == null) {
				_poolableComponent = gameObject.GetComponent<BasePoolableObject> ();
			}
			return _poolableComponent;
		}
	}

	public void Setup (ScoutHero scoutHero, SiteType siteType) {
		HeroTier heroTier = HeroService.GetHeroTier (scoutHero.heroType, scoutHero.heroTier);

		assetStore.GetHeroListAssetAsync (this, scoutHero.heroType, scoutHero.heroRank, (sprite) => {
			dragonIcon.sprite = sprite;
		}, true);
		assetStore.GetHeroTierAssetAsync (this, scoutHero.heroTier, (sprite) => {
			tierIcon.sprite = sprite;
		}, true);
		assetStore.GetHeroRankAssetAsync (this, scoutHero.heroType, (sprite) => {
			rankIcon.sprite = sprite;
		}, false, true);

		name.text = heroTier.name;
		level.text = string.Format ("{0}", scoutHero.level);
		tier.text = string.Format ((string) new LocalizedString ("Tier {0}"), scoutHero.heroTier);
		rank.text = string.Format ((string) new LocalizedString ("Rank {0}"), scoutHero.heroRank);

		// Only city targets can have away dragons: a dragon is away unless it is both inCity and
		// defending. For example, inCity true and defending false shows awayIcon and the darkened
		// material. A null material restores the default.
		bool isAway = siteType == SiteType.USER_CITY && !(scoutHero.inCity && scoutHero.defending);
		awayIcon.gameObject.SetActive (isAway);
		dragonIcon.material = isAway ? darkenedMaterial : null;
	}

	// IPoolableLifecycleListener
	public void OnInitialized () {}

	public void OnGrantedFromPool () {}

	public void OnReturnToPool () {
		AssetStore.Instance.ClearQueriedAssets (this);
	}
}
