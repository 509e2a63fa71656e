/*
 * Supplies speedup titles, messages and a default icon per timer type. The lookup is built from
 * the serialized array on enable and falls back to timerStringDefaults for types without an entry.
 */
using System;
using JALMELIO.Extension;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
[CreateAssetMenu]
public class TimerStringContainer : ScriptableObject
{
  // Default or generic timer strings. Serialized for quick debugging in the inspector
  public TimerStringSet[] timerStrings;
  public TimerStringSet timerStringDefaults;

  // alternate lookups for default strings
  private Dictionary<TimerType, TimerStringSet> timerStringsByType = new Dictionary<TimerType, TimerStringSet>();

  ///////////////////////////////////
  // Interface
  private void OnEnable()
  {
    ReconstructTimerStringsDictionary();
  }

  public void ReconstructTimerStringsDictionary()
  {
    timerStringsByType.Clear();

    // populate the dictionary
    if (timerStrings != null)
    {
      foreach (var tss in timerStrings)
      {
        // Add throws on a repeated timerType, so each type may appear only once in timerStrings.
        timerStringsByType.Add(tss.timerType, tss);
      }
    }
  }

  public TimerStringSet GetTimerStrings(TimerType timerType)
  {
    return timerStringsByType.GetValueOrDefault(timerType, timerStringDefaults);
  }
}

[Serializable]
public class TimerStringSet
{
  public TimerType timerType;
  /// <summary>
  /// Texts start as empty strings rather than null.
  /// </summary>
  public LocalizedString speedupTitleNoIAP = string.Empty;
  public LocalizedString speedupMessageNoIAP = string.Empty;
  public LocalizedString speedupTitle = string.Empty;
  public LocalizedString speedupMessage = string.Empty;
  public Sprite iconDefault;
}
