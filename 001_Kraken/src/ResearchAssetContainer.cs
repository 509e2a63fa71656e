/*
 * Builds a category-number-to-icon dictionary from the serialized mappings when the asset is
 * enabled. A lookup by a requirement's category returns that icon or the default icon.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class ResearchAssetContainer : ScriptableObject
{
	[System.Serializable]
	public class CategoryMapping
	{
		public int category;
		public Sprite icon;
	}

	public CategoryMapping[] categoryIcons;
	public Sprite defaultIcon;

	Dictionary<int, Sprite> categoryIconMap = new Dictionary<int, Sprite>(); 

    private void OnEnable()
    {
    	foreach (CategoryMapping mapping in categoryIcons)
    	{
			// A category listed twice makes Add throw.
			categoryIconMap.Add(mapping.category, mapping.icon);
    	}
    }

    public Sprite GetResearchCategoryIcon(RequirementCategory requirementCategory)
    {
    	Sprite icon = null;
    	categoryIconMap.TryGetValue(requirementCategory.category, out icon);
    	// The default also covers a category that is mapped to a null icon, not only a missing
    	// category.
    	icon = (icon == null) ? defaultIcon : icon;

    	return icon;
	}
}
