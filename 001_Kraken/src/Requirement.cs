/*
 * Describes one tech tree requirement with its display data and per-level data, and looks up its
 * category in TechTreeStore on first use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Requirement
{
	public int id;

	public RequirementType type;

	public int maxLevel;

	public bool active;

	public int category;

	public int sortRank;

	public string name;

	public string description;

	public int row;

	public int column;

	public string assetName;

	public bool lowHorizontal;

	public Dictionary<int, RequirementLevel> levels;

	private RequirementCategory _category;

	public RequirementCategory Category
	{
		get
		{
			// A null lookup result is not cached, so the store is asked again on each read until
			// it returns a category.
			if (this._category == null)
			{
				this._category = Singleton<TechTreeStore>.Instance.GetRequirementCategory(this.type, this.category);
			}
			return this._category;
		}
		// Values assigned through the setter are ignored.
		private set
		{
		}
	}

	public string NameFormat
	{
		get
		{
			// levels must be non-null here; with zero or one level only the name is used,
			// otherwise the localized pattern adds the level number.
			return (this.levels.Count <= 1) ? "{0}" : new LocalizedString("{0} Lv. {1}");
		}
	}
}
