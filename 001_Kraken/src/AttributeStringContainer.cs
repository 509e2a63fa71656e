/*
 * Serves display options for attributes from an asset-authored array, indexed into a dictionary
 * whenever the asset is enabled. Lookups fall back to the UNKNOWN entry and log a warning when the
 * resolved name is empty or still UNKNOWN. The string overload resolves a key through
 * AttributeStore and, for indexed attributes, routes through the keyed overload. That overload
 * fills the name's {0} placeholder with a troop, biome or level label.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using JALMELIO.Utility;

[Serializable]
public class AttributeStringContainer : ScriptableObject
{
  public AttributeRenderOptions[] attributeRenderOptions;

  // alternate lookup for registered attributes
  private Dictionary<AttributeKey, AttributeRenderOptions> attributeRenderOptionsByType = new Dictionary<AttributeKey, AttributeRenderOptions>();

  ///////////////////////////////////
  // Interface
  private void OnEnable()
  {
    ReconstructAttributesDictionary();
  }

  public void ReconstructAttributesDictionary()
  {
    // Clearing first makes a rebuild drop entries removed from the array; when an attribute
    // appears twice, the earliest array entry wins.
    attributeRenderOptionsByType.Clear();

    if (attributeRenderOptions != null)
    {
      for (int i = 0; i < attributeRenderOptions.Length; ++i)
      {
        if (!attributeRenderOptionsByType.ContainsKey(attributeRenderOptions[i].attribute))
          attributeRenderOptionsByType.Add(attributeRenderOptions[i].attribute, attributeRenderOptions[i]);
      }
    }
  }

  public bool HasAttributeRenderOptions(AttributeKey attribute)
  {
    return attributeRenderOptionsByType.ContainsKey(attribute);
  }

  // if failed to find attribute, returns "unknown" attribute formatting
  public AttributeRenderOptions GetAttributeRenderOptions(AttributeKey attribute)
  {
    AttributeRenderOptions ret;
    // If neither the key nor UNKNOWN is present, TryGetValue leaves ret as the default struct with
    // a null name, which triggers the warning below.
    if (attributeRenderOptionsByType.ContainsKey(attribute))
      ret = attributeRenderOptionsByType[attribute];
    else
      attributeRenderOptionsByType.TryGetValue(AttributeKey.UNKNOWN, out ret);

    if (string.IsNullOrEmpty(ret.name) || ret.name == "UNKNOWN")
    {
      Logging.LogWarning("{0}: Missing name for attribute '{1}'", Logging.GetLogPrefix(this), attribute.GetDatabaseKey());
    }

    return ret;
  }

  // attribute parameterized by instance key
  public AttributeRenderOptions GetAttributeRenderOptions(AttributeKey attribute, int key)
  {
    // ret is a struct copy, so formatting its name below leaves the cached entry untouched.
    AttributeRenderOptions ret = GetAttributeRenderOptions(attribute);
    AttributeIndexType indexType = attribute.IndexType();

    // Index types not handled below keep this label, the index type joined to the key with an
    // underscore, such as "<type>_7".
    string keyName = string.Format("{0}_{1}", indexType, key);
    switch (indexType)
    {
    case AttributeIndexType.TROOP:
      {
        Troop troop = Singleton<TechTreeStore>.Instance.techTree.troops.GetValueOrNull(key);
        if (troop != null)
        {
          // The troop's unlocked level picks which stats entry supplies the name; the level is
          // raised to at least 1 before indexing.
          int level = (int)Singleton<AttributeStore>.Instance.QuerySingleIndexed(AttributeType.LEVEL_UNLOCK, 0f, AttributeContext.NONE, AttributeTarget.TROOPS, AttributeModifier.ALL, AttributeTarget.PER_TROOP, key);
          level = Mathf.Max(level, 1);
          keyName = troop.stats[level].name;
        }
      }
      break;
    case AttributeIndexType.BIOME:
      keyName = WorldService.GetBiomeName(key);
      break;
    case AttributeIndexType.PVE_LEVEL:
      keyName = string.Format("Lv {0} PVE", key);
      break;
    case AttributeIndexType.HERO_BIOME:
      keyName = string.Format("{0} Dragon", WorldService.GetBiomeName(key));
      break;
    }
    // A name of "{0} Damage" with PVE_LEVEL key 3 becomes "Lv 3 PVE Damage".
    if (ret.name != null)
      ret.name = string.Format(ret.name, keyName);

    return ret;
  }

  // alternate version for retrieving attribute that parses a keyed attribute string
  public AttributeRenderOptions GetAttributeRenderOptions(string attributeString)
  {
    AttributeRenderOptions ret;
    AttributeStore attributeStore = Singleton<AttributeStore>.Instance;
    AttributeKey attribute = attributeStore.GetAttributeKey(attributeString);
    if (attribute.IsIndexed())
    {
      int index = attributeStore.ParseAttributeArgument(attributeString);
      ret = GetAttributeRenderOptions(attribute, index);
    }
    else
    {
      ret = GetAttributeRenderOptions(attribute);
    }

    if (string.IsNullOrEmpty(ret.name) || ret.name == "UNKNOWN")
    {
      Logging.LogWarning("{0}: Missing name for attribute '{1}'", Logging.GetLogPrefix(this), attributeString);
    }

    return ret;
  }

}
