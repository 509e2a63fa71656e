/*
 * Holds a tech tree category's display data and the prerequisites for it; two categories are equal
 * when their type and category number match.
 */
using System;
using UnityEngine;

[Serializable]
public class RequirementCategory
{
	public RequirementType type;

	public int category;

	public int sortRank;

	public string name;

	public string description;

	public bool active;

	public PrerequisiteSet prerequisites;

	public string asset_name;

	/// <summary>
	/// Name, sort rank, prerequisites and the other fields are ignored by both Equals overloads.
	/// </summary>
	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		RequirementCategory requirementCategory = obj as RequirementCategory;
		return requirementCategory != null && this.category == requirementCategory.category && this.type == requirementCategory.type;
	}

	public bool Equals(RequirementCategory other)
	{
		return other != null && this.category == other.category && this.type == other.type;
	}
}
