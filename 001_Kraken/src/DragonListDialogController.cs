/*
 * Shows the player's heroes in a recycled TableView. While the dialog is visible it observes the
 * hero and item stores, and on each hero change it rebuilds and sorts a filtered hero list. Each
 * row gets a cell prefab chosen by the hero's state. Item changes only refresh relic icons on
 * visible summoned cells, and hiding the dialog removes both observers and clears those cells'
 * relics.
 */
using System;
using System.Collections.Generic;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO.Observation;

public class DragonListDialogController : KrakenDialogController, ITableViewDataSource {
	public Button sortButton;
	public TableView tableView;

	public DragonListDialogSummonedItemController summonedPrefab;
	public DragonListDialogItemController canSummonPrefab;
	public DragonListDialogItemController unownedPrefab;

	public ObjectPool relicItemPool;

	public UserHero.Sort sort = UserHero.Sort.HERO_TYPE;
	/// <summary>
	/// Heroes that have shards or are unlocked, rebuilt by OnDragonsUpdate; table row indexes refer
	/// to this list.
	/// </summary>
	private readonly List<UserHero> userHeroes = new List<UserHero>();

	#region Initialization
	protected override void Awake() {
		base.Awake();

		this.tableView.dataSource = this;
	}
	#endregion

	#region Lifecycle
	public override void OnShow () {
		base.OnShow ();

		HeroStore.Instance.userHeroes.Observe(OnDragonsUpdate);
		ItemStore.Instance.userItems.Observe(ReloadRelicItems);

		this.OnDragonsUpdate();

		this.tableView.scrollY = 0f;
	}

	public override void OnHide() {
		HeroStore.Instance.userHeroes.RemoveObservation(OnDragonsUpdate);
		ItemStore.Instance.userItems.RemoveObservation(ReloadRelicItems);

		// Visible rows run from 'from' up to but excluding from + count; from 4 and count 3 covers
		// rows 4 to 6.
		int start = this.tableView.visibleRowRange.from;
		int end = start + this.tableView.visibleRowRange.count;

		for(int row = start; row < end; ++row) {
			TableViewCell cell = this.tableView.GetCellAtRow(row);
			if(cell != null && cell is DragonListDialogSummonedItemController) {
				(cell as DragonListDialogSummonedItemController).CleanRelicItems();
			}
		}

		base.OnHide();
	}
	#endregion

	#region User Interface
	public void OnSortButtonClicked() {
	}
	#endregion

	#region Observers-Callbacks
	private void OnDragonsUpdate() {
		this.userHeroes.Clear();

		foreach(UserHero hero in HeroStore.Instance.userHeroes.Values) {
			if(hero.shards > 0 || hero.unlocked) {
				this.userHeroes.Add(hero);
			}
		}

		this.SortDragons();
	}
	#endregion

	#region Sorting
	private void SortDragons() {
		// The comparison is negated, so heroes come out in the reverse of the order sort.Compare
		// defines, and the table is reloaded afterwards.
		this.userHeroes.Sort((UserHero a, UserHero b) => {
			return -this.sort.Compare(a, b);
		});

		this.tableView.ReloadData();
	}
	#endregion

	public void ReloadRelicItems() {
		int start = this.tableView.visibleRowRange.from;
		int end = start + this.tableView.visibleRowRange.count;

		for(int row = start; row < end; ++row) {
			TableViewCell cell = this.tableView.GetCellAtRow(row);
			if(cell != null && cell is DragonListDialogSummonedItemController) {
				(cell as DragonListDialogSummonedItemController).ReloadRelicItems();
			}
		}
	}

	#region Table Delegate
	public int GetNumberOfRowsForTableView(TableView tableView) {
		return this.userHeroes.Count;
	}

	/// <summary>
	/// Active heroes get the summoned cell, inactive ones that CanHatch get the summonable cell,
	/// and all others the unowned cell. Row height and cell creation both use this method, so they
	/// agree.
	/// </summary>
	private TableViewCell GetPrefabForRow(TableView tableView, int row) {
		UserHero hero = this.userHeroes[row];
		if(hero.active) {
			return this.summonedPrefab;
		} else if (hero.CanHatch()) {
			return this.canSummonPrefab;
		} else {
			return this.unownedPrefab;
		}
	}

	public float GetHeightForRowInTableView(TableView tableView, int row) {
		TableViewCell prefab = this.GetPrefabForRow(tableView, row);

		return (prefab.transform as RectTransform).rect.height;
	}

	public TableViewCell GetCellForRowInTableView(TableView tableView, int row) {
		TableViewCell prefab = this.GetPrefabForRow(tableView, row);
		// A pooled cell with the prefab's reuse identifier is reused when available; otherwise a
		// new one is instantiated and renamed to the prefab name.
		TableViewCell cell = tableView.GetReusableCell(prefab.reuseIdentifier);

		if(cell == null) {
			cell = Instantiate(prefab);
			cell.name = prefab.name;
		}

		// Setup is virtual, so summoned cells also fill their name, level, tier and relics.
		UserHero userHero = this.userHeroes[row];
		(cell as DragonListDialogItemController).Setup(this, userHero);

		return cell;
	}

	public void OnCellVisibilityChanged(int row, bool visible)
	{
		if (!visible)
		{
			// Cells leaving view are cleaned, which clears their queried assets.
			DragonListDialogItemController cell = (DragonListDialogItemController) tableView.GetCellAtRow(row);
			if (cell) cell.OnHide();
		}
	}
	#endregion
}
