/*
 * Works out how an equipment attribute comparison is styled from two units and their levels. It
 * then gathers each attribute key that either unit defines directly or through a curve. Finally it
 * hands the current and target values for those keys to the base display.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class EquipmentAttributeDisplay : AttributeDisplay
{
	public void DisplayAttributes(ExperienceUnit currentUnit, int currentLevel, ExperienceUnit targetUnit = null, int targetLevel = 1)
	{
		// With no target unit, style and displayDifference keep whatever values they already had.
		// Example: the same id at levels 2 and 3 gives UPGRADE with differences shown.
		if (targetUnit != null)
		{
			if (currentUnit == null)
			{
				style = DisplayStyle.DISPLAY;
				displayDifference = false;
			}
			else if (targetUnit.id == currentUnit.id && currentLevel != targetLevel)
			{
				style = DisplayStyle.UPGRADE;
				displayDifference = true;
			}
			else if (targetUnit.id != currentUnit.id)
			{
				style = DisplayStyle.COMPARISON;
				displayDifference = false;
			}
			else
			{
				style = DisplayStyle.CURRENT;
				displayDifference = true;
			}
		}

		// Union drops duplicate keys and keeps the order in which keys first appear, so the
		// target's keys come first.
		var attributesStored = new List<string>();

		if (targetUnit != null)
		{
			if (targetUnit.attributes != null)
			{
				attributesStored = attributesStored.Union(targetUnit.attributes.Keys).ToList();
			}
			
			if (targetUnit.attributeCurves != null)
			{
				attributesStored = attributesStored.Union(targetUnit.attributeCurves.Keys).ToList();
			}
		}

		if (currentUnit != null)
		{
			if (currentUnit.attributes != null)
			{
				attributesStored = attributesStored.Union(currentUnit.attributes.Keys).ToList();
			}
			
			if (currentUnit.attributeCurves != null)
			{
				attributesStored = attributesStored.Union(currentUnit.attributeCurves.Keys).ToList();
			}
		}

		var currentAttributes = Singleton<EquipmentStore>.Instance.GetAttributesOfEquipment(currentUnit, currentLevel, attributesStored);
		var targetAttributes = Singleton<EquipmentStore>.Instance.GetAttributesOfEquipment(targetUnit, targetLevel, attributesStored);
		
		DisplayAttributes(currentAttributes, targetAttributes, attributesStored);
	}
}
