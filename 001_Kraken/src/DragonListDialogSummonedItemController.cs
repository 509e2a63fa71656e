/*
 * Extends the hero cell for summoned heroes with name, level, an actionable badge, a tier icon and
 * a row of relic slot items. The slot items come from the parent dialog's pool and are rebuilt in
 * slot-key order on each Setup or relic reload.
 */
using System.Collections.Generic;
using System.Linq;
using JALMELIO;
using JALMELIO.Extension;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DragonListDialogSummonedItemController : DragonListDialogItemController {
	public Image tierIcon;
	public GameObject badge;
	public TMP_Text nameText;
	public TMP_Text levelText;

	#region Relic Items
	public LayoutGroup relicLayout;

	private List<CounterUnit> relics = new List<CounterUnit>();
	private List<DragonSpireDialogRelicItemController> relicItems = new List<DragonSpireDialogRelicItemController>();
	#endregion

	#region Initialization
	public override void Setup(DragonListDialogController parent, UserHero userHero) {
		// Base Setup must run first, since it assigns parent and userHero, which ReloadRelicItems
		// reads.
		base.Setup(parent, userHero);

		this.nameText.text = userHero.HeroRank.name;
		this.levelText.text = string.Format("{0}", userHero.level);
		this.badge.SetActive(userHero.IsActionable());

		this.assetStore.GetHeroTierAssetAsync(this, userHero.heroTier, (Sprite sprite) => {
			this.tierIcon.sprite = sprite;
		}, true);

		this.ReloadRelicItems();
	}

	public void ReloadRelicItems() {
		// Old slot items are released first so repeated reloads never duplicate them; a hero
		// without a tier ends up with no slots.
		this.CleanRelicItems();
		
		HeroTier heroTier = this.userHero.HeroTier;
		if(heroTier == null) {
			return;
		}
		
		List<KeyValuePair<int, HeroTierRelicSlot>> pairs = heroTier.relicSlots.ToList();
		// Sorts slots by ascending key, so keys 3, 1, 2 become 1, 2, 3 and the layout order
		// follows slot numbers.
		pairs.Sort(delegate(KeyValuePair<int, HeroTierRelicSlot> a, KeyValuePair<int, HeroTierRelicSlot> b) { return a.Key - b.Key; });
		
		foreach(KeyValuePair<int, HeroTierRelicSlot> item in pairs) {
			DragonSpireDialogRelicItemController controller = parent.relicItemPool.GetObject().GetComponent<DragonSpireDialogRelicItemController>();
			controller.Setup(this.userHero, item.Key, item.Value);
			// Passing false keeps the item's local layout values rather than its world position.
			controller.transform.SetParent(this.relicLayout.transform, false);
			controller.transform.SetAsLastSibling();
			
			this.relicItems.Add(controller);
		}
	}
	
	public void CleanRelicItems() {
		foreach(DragonSpireDialogRelicItemController item in this.relicItems) {
			item.Clean();
			item.Destroy();
		}
		
		this.relicItems.Clear();
	}
	#endregion

	public new void OnItemClicked() {
		KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(this.userHero, false);
	}
}
