/*
 * Indexes rarity names by 1-based rarity and equipment slot names by slot on enable. Rarity
 * lookups fall back to rarity 1, and missing slots return null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ItemStringContainer : ScriptableObject
{
  public LocalizedString[] rarityStrings;

  public EquipmentStringMapping[] equipmentSlotNames;

  public ItemStringSet shieldStrings;
  
  // alternate lookups 
  private Dictionary<int, string> rarityById = new Dictionary<int, string>();
  private Dictionary<ExperienceUnitSlot, string> slotNames = new Dictionary<ExperienceUnitSlot, string>();

  ///////////////////////////////////
  // Interface
  private void OnEnable()
  {
    ReconstructDictionaries();
  }

  public void ReconstructDictionaries()
  {
    rarityById.Clear();
    slotNames.Clear();

    if (rarityStrings != null)
    {
      // rarityStrings[0] is stored under rarity 1, so rarity n reads element n-1.
      for (int i = 1; i <= rarityStrings.Length; i++)
      {
        rarityById.Add(i, rarityStrings[i - 1]);
      }
    }

    foreach (EquipmentStringMapping mapping in equipmentSlotNames)
    {
      // Indexer assignment lets a repeated slot overwrite earlier ones, so the last mapping wins.
      slotNames[mapping.slot] = mapping.text;
    }
  }

  public string GetRarityString(int rarity)
  {
    string ret = null;
    if (!rarityById.TryGetValue(rarity, out ret))
    {
      // Out-of-range rarities such as 0 show the rarity 1 name.
      ret = rarityById[1];
    }

    return ret;
  }

  public string GetSlotString(ExperienceUnitSlot slot)
  {
    string ret = null;
    slotNames.TryGetValue(slot, out ret);

    return ret;
  }
}

[Serializable]
public class ItemStringSet
{
  public LocalizedString dialogDescription;
}
