/*
 * Returns a resource's title and description set by type, and formats amounts with that title
 * through a localizable pattern.
 */
using System;
using UnityEngine;

public class ResourceStringContainer : ScriptableObject
{
  public ResourceStringSet jewel;
  public ResourceStringSet gold;
  public ResourceStringSet food;
  public ResourceStringSet ore;
  public ResourceStringSet eventRes;

  ///////////////////////////////////
  // Interface
  public ResourceStringSet AssetByType(ResourceType type)
  {
    switch (type) 
    {
    case ResourceType.GOLD:
      return gold;
    case ResourceType.FOOD:
      return food;
    case ResourceType.STONE:
      return ore;
    case ResourceType.EVENT:
      return eventRes;
    // STONE reads the ore set; any type not listed, including jewels, gets the jewel set.
    default:
      return jewel;
    }
  }


  [System.Serializable]
  public class ResourceStringSet
  {
    public LocalizedString title = string.Empty;
    public LocalizedString description = string.Empty;

    public string FormatAmount(string amount)
    {
      // The pattern "{0} {1}" puts the amount before the title, so "500" and "Gold" give "500
      // Gold".
      return string.Format((string)new LocalizedString("{0} {1}"), amount, (string)title);
    }
  }

}
