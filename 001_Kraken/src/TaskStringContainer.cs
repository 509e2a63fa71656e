/*
 * Maps task classes, named by string in the asset, to their default titles. The lookup is rebuilt
 * on enable, and unknown types get the defaults set.
 */
using System;
using JALMELIO.Extension;
using System.Collections.Generic;
using UnityEngine;

public class TaskStringContainer : ScriptableObject
{
  // Default or generic task strings. Serialized for quick debugging in the inspector
  public TaskStringSet[] tasks;
  public TaskStringSet defaults;

  // alternate lookups for default strings
  private Dictionary<Type, TaskStringSet> taskStringsByType = new Dictionary<Type, TaskStringSet>();

  ///////////////////////////////////
  // Interface
  private void OnEnable()
  {
    ReconstructTasksDictionary();
  }

  public void ReconstructTasksDictionary()
  {
    taskStringsByType.Clear();

    // populate the dictionary
    if (tasks != null)
    {
      foreach (var tss in tasks)
      {
        // Type.GetType returns null for a name it cannot resolve, and Add then throws on the null
        // key.
        Type taskTypeForKey = Type.GetType(tss.taskClass);
        taskStringsByType.Add(taskTypeForKey, tss);
      }
    }
  }

  public TaskStringSet GetTaskStrings(Type taskType)
  {
    return taskStringsByType.GetValueOrDefault(taskType, defaults);
  }

  public TaskStringSet GetTaskStrings(object taskType)
  {
    // A QuestType enum value is first mapped to its quest class; any other object is keyed by its
    // runtime type.
    if (taskType.GetType() == typeof(QuestType))
    {
      return GetTaskStrings(BaseQuest.GetQuestClassByType((QuestType)taskType));
    }

    return GetTaskStrings(taskType.GetType());
  }

  [Serializable]
  public class TaskStringSet
  {
    public string taskClass;
    public LocalizedString taskDefaultTitle;
    public LocalizedString taskDefaultTitlePlural;
  }
}
