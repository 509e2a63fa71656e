/*
 * Defines serializable text, icon and style records for toast and local notifications and for
 * nudge sets. Toasts and local notifications are indexed by type whenever the asset is enabled.
 * Type lookups fall back to the Generic entry, and nudge sets are picked at random among the
 * enabled ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class NotificationText
{
  /// <summary>
  /// Title and body of one notification; the string constructor relies on implicit conversion to
  /// LocalizedString.
  /// </summary>
  public LocalizedString title;
  public LocalizedString body;

  public NotificationText()
  {
  }

  public NotificationText(string title, string body)
  {
    this.title = title;
    this.body = body;
  }
}

[Serializable]
public class ToastNotificationDefinition
{
  /// <summary>
  /// Hidden in the inspector but still serialized; type is the dictionary key used by
  /// ReconstructDictionaries.
  /// </summary>
  [HideInInspector] public ToastType type;
  [HideInInspector] public bool enabled = true;
  public NotificationText singular = new NotificationText();
  public NotificationText plural = new NotificationText();
  public NotificationText stack = new NotificationText();
  public Sprite icon;
  public ToastStyle style;
  public AssetChannel assetChannel;
  public string assetName;

  /// <summary>
  /// The singular title starts as the enum name, for example "Generic" for ToastType.Generic.
  /// </summary>
  public ToastNotificationDefinition(ToastType type)
  {
    this.type = type;
    singular.title = type.ToString();
  }

  public bool Enabled { get { return enabled; } }
  public string Title { get { return string.Empty; } }
  public string Body { get { return string.Empty; } }
  public Sprite Icon { get { return icon; } }
  public ToastStyle Style { get { return style;  } }
}

[Serializable]
public class LocalNotificationDefinition
{
  [HideInInspector] public LocalNotificationType type;
  [HideInInspector] public bool enabled = true;
  public LocalizedString singular = string.Empty;
  public LocalizedString plural = string.Empty;
  public string icon;

  public LocalNotificationDefinition(LocalNotificationType type)
  {
    this.type = type;
    singular = type.ToString();
  }
}

[Serializable]
public class NudgeNotificationDefinition
{
  public LocalizedString text;
  public string icon;
}

[Serializable]
public class NudgeSetDefinition
{
  /// <summary>
  /// GetRandomSetOfNudgeDefinitions counts and chooses only sets with this flag set.
  /// </summary>
  [HideInInspector] public bool enabled = true;
  public NudgeNotificationDefinition[] nudges;
}

[Serializable]
public class NotificationStringContainer : ScriptableObject
{
  public ToastNotificationDefinition[] toastNotifications;
  public LocalNotificationDefinition[] localNotifications;
  public NudgeSetDefinition[] nudgeSets;

  // alternate lookups
  private Dictionary<ToastType, ToastNotificationDefinition> toastDefinitionsByType = new Dictionary<ToastType, ToastNotificationDefinition>();
  private Dictionary<LocalNotificationType, LocalNotificationDefinition> localNotificationDefinitionsByType = new Dictionary<LocalNotificationType, LocalNotificationDefinition>();

  ///////////////////////////////////
  // Interface
  private void OnEnable()
  {
    ReconstructDictionaries();
  }

  public void ReconstructDictionaries()
  {
    // Add throws ArgumentException on a repeated type, so each type may appear only once per
    // array.
    toastDefinitionsByType.Clear();
    localNotificationDefinitionsByType.Clear();
    
    if (toastNotifications != null)
    {
      for (int i = 0; i < toastNotifications.Length; ++i)
      {
        toastDefinitionsByType.Add(toastNotifications[i].type, toastNotifications[i]);
      }
    }
    if (localNotifications != null)
    {
      for (int i = 0; i < localNotifications.Length; ++i)
      {
        localNotificationDefinitionsByType.Add(localNotifications[i].type, localNotifications[i]);
      }
    }
  }

  public ToastNotificationDefinition GetToastDefinition(ToastType type)
  {
    // A missing type falls back to Generic; if Generic is also missing, the indexer throws
    // KeyNotFoundException.
    return toastDefinitionsByType.ContainsKey(type) ? toastDefinitionsByType[type] : toastDefinitionsByType[ToastType.Generic];
  }

  public LocalNotificationDefinition GetLocalNotificationDefinition(LocalNotificationType type)
  {
    // Uses the same fallback as toasts, so Generic must be present in the local notification
    // array.
    return localNotificationDefinitionsByType.ContainsKey(type) ? localNotificationDefinitionsByType[type] : localNotificationDefinitionsByType[LocalNotificationType.Generic];
  }

  /// <summary>
  /// Returns all nudge definitions for a random, enabled nudge set .
  /// </summary>
  /// <returns>The random set of nudge definitions.</returns>
  public NudgeNotificationDefinition[] GetRandomSetOfNudgeDefinitions()
  {
    // first... determine the number of enabled nudges (for randomization modulus)
    int numberOfEnabledNudges = 0;
    for (int i = 0; i < nudgeSets.Length; ++i)
    {
      if (nudgeSets[i].enabled)
      {
        numberOfEnabledNudges++;
      }
    }
    // pick a random row for this A/B test to use (from the number of available, enabled nudges)
    int nudgeIndex = UnityEngine.Random.Range(0, numberOfEnabledNudges);
    // resolve to the index of the enabled nudge
    int enabledNudgeIndex = 0;
    int enabledNudgesSkipped = 0;
    // Walks to the k-th enabled set. With flags [off, on, on] the count is 2, Range's exclusive
    // upper bound gives k as 0 or 1, and k = 1 lands on index 2.
    for (int i = 0; i < nudgeSets.Length; ++i)
    {
      if (nudgeSets[i].enabled)
      {
        if (enabledNudgesSkipped == nudgeIndex)
        {
          enabledNudgeIndex = i;
          break;
        }
        enabledNudgesSkipped++;
      }
    }

    return nudgeSets[enabledNudgeIndex].nudges;
  }
}
