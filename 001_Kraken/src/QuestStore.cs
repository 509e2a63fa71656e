/*
 * Keeps one QuestInfo object for the client, merges quest data from the server into it, and
 * exposes its lists, timer-quest badge counts and quest lookups. Updates come from the "quests"
 * response hook set up in the constructor or from OnGameStateUpdate, and both go through
 * OnQuestInfoUpdated. That method ignores null or equal data, updates the stored object, re-syncs
 * three tutorial triggers tied to the first city quest while a tutorial is running, and then
 * notifies observers.
 */
using System.Collections.Generic;
using JALMELIO.Observation;
using UnityEngine;

public class QuestStore : KrakenBaseStore<QuestStore> {
  protected QuestInfo _questInfo;
  public ObservableObject<QuestInfo> observableQuestInfo;

  IntTutorialTrigger _currentTaskTrigger;
  IntTutorialTrigger _collectableTaskTrigger;
  IntTutorialTrigger _focusedTaskTrigger;

  /// <summary>
  /// Id and visible level of the first city quest last seen while a tutorial was running.
  /// int.MinValue is a start value, so the first real quest never matches it and its triggers are
  /// reset.
  /// </summary>
  private int currentMainQuestId = int.MinValue;
  private int currentMainQuestLevel = int.MinValue;

  public QuestStore() {
    KrakenApplication application = KrakenApplication.Instance;
    // The constructor registers a hook that sends "quests" responses to OnQuestInfoUpdated.
    application.remoteClient.AddResponseHook<QuestInfo>("quests", this, OnQuestInfoUpdated);

    if (this._questInfo == null) {
      _questInfo = new QuestInfo();
      // The observable is added to storeTrx and holds the same QuestInfo instance that later
      // updates change, so observers keep one reference.
      storeTrx.Add(observableQuestInfo = new ObservableObject<QuestInfo>());
      observableQuestInfo.val = _questInfo;
    }
  }

  public QuestInfo questInfo {
    get {
      return _questInfo;
    }
  }

  public System.DateTime questRefreshTime {
    get {
      // Uses the earlier of the two refresh timestamps. Both nullable values must be set, because
      // reading .Value on a null one throws.
      int timestamp = System.Math.Min(_questInfo.cityTimerQuestRefreshTime.Value, _questInfo.realmQuestRefreshTime.Value);

      return BaseUtility.TimestampToDateTime((double)timestamp);
    }
  }

  public int? lastUpdated {
    get {
      return _questInfo.lastUpdated;
    }
  }

  public int cityTimerQuestOngoing {
    get {
      return _questInfo.cityTimerQuestOngoing ?? 0;
    }
  }

  public int cityTimerQuestSlotsRemaining {
    get {
      // A missing slot count is read as unlimited, so the badge logic falls back to counting
      // ongoing quests.
      return _questInfo.cityTimerQuestSlotsRemaining ?? int.MaxValue;
    }
  }

  public int cityTimerQuestBadgeCount {
    get {
      int ongoingQuestCount = 0;
      int completedTimerQuestCount = 0;

      // A quest that is both actionable and completed is counted in both totals.
      foreach (CityTimerQuest quest in cityTimerQuests) {
        if (quest.actionable) {
          ongoingQuestCount++;
        }

        if (quest.completed) {
          completedTimerQuestCount++;
        }
      }

      // Completed quests take priority. With 2 completed and 3 actionable, the badge is 2. With 0
      // completed and 3 actionable, it is 3 if slots remain or the slot count is missing, and 0 if
      // no slots remain.
      int badgeCount = 0;

      if (completedTimerQuestCount > 0) {
        badgeCount += completedTimerQuestCount;
      } else if (cityTimerQuestSlotsRemaining > 0) {
        badgeCount += ongoingQuestCount;
      }

      return badgeCount;
    }
  }

  public int clanTimerQuestOngoing {
    get {
      return _questInfo.clanTimerQuestOngoing ?? 0;
    }
  }

  public int clanTimerQuestSlotsRemaining {
    get {
      return _questInfo.clanTimerQuestSlotsRemaining ?? int.MaxValue;
    }
  }

  /// <summary>
  /// Uses the same rules as the city timer badge, applied to clan timer quests and clan slots.
  /// </summary>
  public int clanTimerQuestBadgeCount {
    get {
      int ongoingQuestCount = 0;
      int completedTimerQuestCount = 0;

      foreach (ClanTimerQuest quest in clanTimerQuests) {
        if (quest.actionable) {
          ongoingQuestCount++;
        }

        if (quest.completed) {
          completedTimerQuestCount++;
        }
      }

      int badgeCount = 0;

      if (completedTimerQuestCount > 0) {
        badgeCount += completedTimerQuestCount;
      } else if (clanTimerQuestSlotsRemaining > 0) {
        badgeCount += ongoingQuestCount;
      }

      return badgeCount;
    }
  }

  public List<CityQuest> cityQuests {
    get {
      return _questInfo.cityQuests;
    }
  }

  public List<CityTimerQuest> cityTimerQuests {
    get {
      return _questInfo.cityTimerQuests;
    }
  }

  public List<ClanTimerQuest> clanTimerQuests {
    get {
      return _questInfo.clanTimerQuests;
    }
  }

  public List<RealmQuest> realmQuests {
    get {
      return _questInfo.realmQuests;
    }
  }

  public List<StoryQuest> storyQuests {
    get {
      return _questInfo.storyQuests;
    }
  }

  public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast) {
    KrakenScreenController.Instance.ShowDialog<TaskListDialogController>();
  }

  /// <summary>
  /// Each trigger is created lazily and then reused. Add and Remove calls on the TutorialController
  /// therefore always get the same object, and its intParameter stays 0 until an update sets it.
  /// </summary>
  protected IntTutorialTrigger currentTaskTrigger {
    get {
      if (_currentTaskTrigger == null) {
        _currentTaskTrigger = new IntTutorialTrigger();
        _currentTaskTrigger.triggerType = TutorialTrigger.TriggerType.CURRENT_TASK_TRIGGER;
        _currentTaskTrigger.intParameter = 0;
      }
      return _currentTaskTrigger;
    }
  }

  protected IntTutorialTrigger collectableTaskTrigger {
    get {
      if (_collectableTaskTrigger == null) {
        _collectableTaskTrigger = new IntTutorialTrigger();
        _collectableTaskTrigger.triggerType = TutorialTrigger.TriggerType.COLLECTABLE_TASK_TRIGGER;
        _collectableTaskTrigger.intParameter = 0;
      }
      return _collectableTaskTrigger;
    }
  }

  protected IntTutorialTrigger focusedTaskTrigger {
    get {
      if (_focusedTaskTrigger == null) {
        _focusedTaskTrigger = new IntTutorialTrigger();
        _focusedTaskTrigger.triggerType = TutorialTrigger.TriggerType.FOCUSED_TASK_TRIGGER;
        _focusedTaskTrigger.intParameter = 0;
      }
      return _focusedTaskTrigger;
    }
  }

  /// <summary>
  /// Fires the focused trigger only when the focused quest is the tracked main quest. Until an
  /// update runs while a tutorial is active, the tracked id is int.MinValue, so no quest matches.
  /// </summary>
  public void OnCityQuestFocus(int questId) {
    if (questId == currentMainQuestId) {
      TutorialController.Instance.AddTrigger(focusedTaskTrigger);
    }
  }

  public void OnQuestInfoUpdated(QuestInfo questInfo) {
    if (questInfo == null) {
      return;
    }

    // Identical data skips the update, the trigger changes and the observer notification.
    if (!_questInfo.Equals(questInfo)) {
      _questInfo.Update(questInfo);

      // Only play the quest tutorial if the tutorial has already played (i.e. we've started a session)
      if (TutorialController.RunningInstance != null) {
        // Reset trigger if the quest current quest changes
        if (_questInfo.cityQuests != null && _questInfo.cityQuests.Count > 0) {
          CityQuest mainQuest = _questInfo.cityQuests[0];
          // Remove trigger if there's a new current quest
          if (currentMainQuestId != mainQuest.questId || currentMainQuestLevel != mainQuest.visibleLevel) {
            TutorialController.Instance.RemoveTrigger(currentTaskTrigger);
            TutorialController.Instance.RemoveTrigger(focusedTaskTrigger);
            TutorialController.Instance.RemoveTrigger(collectableTaskTrigger);

            currentMainQuestId = mainQuest.questId;
            currentMainQuestLevel = mainQuest.visibleLevel;
          }
          // Parameters are refreshed on every changed update, not only when the main quest
          // changes.
          currentTaskTrigger.intParameter = mainQuest.questId;
          focusedTaskTrigger.intParameter = mainQuest.questId;
          collectableTaskTrigger.intParameter = mainQuest.questId;

          TutorialController.Instance.AddTrigger(currentTaskTrigger);
          // The collectable trigger is added only while the main quest has rewards pending.
          if (mainQuest.rewardsPending) {
            TutorialController.Instance.AddTrigger(collectableTaskTrigger);
          }
        } else {
          // An empty or null city list removes all triggers. The tracked id and level are kept, so
          // if the same quest comes back later, no removal happens first.
          TutorialController.Instance.RemoveTrigger(currentTaskTrigger);
          TutorialController.Instance.RemoveTrigger(focusedTaskTrigger);
          TutorialController.Instance.RemoveTrigger(collectableTaskTrigger);
        }
      }
      // Observers are notified whether or not a tutorial is running.
      observableQuestInfo.NotifyObservers();
    }
  }

  public void OnGameStateUpdate(GameState gameState) {
    OnQuestInfoUpdated(gameState.quests);
  }

  /// <summary>
  /// Picks the list by exact type match. Any other T, including subclasses, returns null. The
  /// chosen list must be non-null, and an empty list gives null.
  /// </summary>
  public T GetFirstQuest<T>() where T : BaseQuest {
    BaseQuest quest = null;

    if (typeof(T) == typeof(CityQuest)) {
      List<CityQuest> questsList = _questInfo.cityQuests;
      quest = questsList.Count == 0 ? null : questsList[0];
    } else if (typeof(T) == typeof(CityTimerQuest)) {
      List<CityTimerQuest> questsList = _questInfo.cityTimerQuests;
      quest = questsList.Count == 0 ? null : questsList[0];
    } else if (typeof(T) == typeof(ClanTimerQuest)) {
      List<ClanTimerQuest> questsList = _questInfo.clanTimerQuests;
      quest = questsList.Count == 0 ? null : questsList[0];
    } else if (typeof(T) == typeof(RealmQuest)) {
      List<RealmQuest> questsList = _questInfo.realmQuests;
      quest = questsList.Count == 0 ? null : questsList[0];
    } else if (typeof(T) == typeof(StoryQuest)) {
      List<StoryQuest> questsList = _questInfo.storyQuests;
      quest = questsList.Count == 0 ? null : questsList[0];
    }

    return (T)quest;
  }

  /// <summary>
  /// Linear scan that compares questInstanceId and keeps the last match if ids repeat. Returns null
  /// when nothing matches.
  /// </summary>
  private T FindQuest<T>(List<T> quests, int targetQuestId) where T : BaseQuest {
    T foundQuest = null;
    foreach (T quest in quests) {
      if (quest.questInstanceId == targetQuestId) {
        foundQuest = quest;
      }
    }

    return foundQuest;
  }

  /// <summary>
  /// The given id is matched against questInstanceId. The rules for unsupported types are the same
  /// as in GetFirstQuest.
  /// </summary>
  public T FindQuest<T>(int questId) where T : BaseQuest {
    BaseQuest quest = null;

    if (typeof(T) == typeof(CityQuest)) {
      quest = FindQuest<CityQuest>(_questInfo.cityQuests, questId);
    } else if (typeof(T) == typeof(CityTimerQuest)) {
      quest = FindQuest<CityTimerQuest>(_questInfo.cityTimerQuests, questId);
    } else if (typeof(T) == typeof(ClanTimerQuest)) {
      quest = FindQuest<ClanTimerQuest>(_questInfo.clanTimerQuests, questId);
    } else if (typeof(T) == typeof(RealmQuest)) {
      quest = FindQuest<RealmQuest>(_questInfo.realmQuests, questId);
    } else if (typeof(T) == typeof(StoryQuest)) {
      quest = FindQuest<StoryQuest>(_questInfo.storyQuests, questId);
    }

    return (T)quest;
  }
}
