/// <summary>
/// Tracks when city timer, clan timer or realm quests refresh, reading the matching refresh time
/// from a QuestInfo model chosen by the timer type. GetDuration returns the time still remaining
/// until that refresh, obtained through TimeSyncStore, rather than the full length of the period.
/// FreeStateTime and FinishTime both return the raw refresh time, or 0 when it is unset.
/// </summary>
public class QuestRefreshTimerTracker : AbstractTimerTracker
{
    private QuestInfo model;

    public QuestRefreshTimerTracker(int id, TimerType timerType, QuestInfo model)
        : base(id, timerType, canNotify: false, canSpeedup: false, isCountdownTimer: false, canRequestHelp: false)
    {
        this.UpdateModel(model);
    }

    public override bool UpdateModel(object model)
    {
        this.model = (QuestInfo)model;
        return base.UpdateModel(model);
    }

    public override int GetDuration()
    {
        if (this.model == null)
        {
            return -1;
        }
        else if (this.timerType == TimerType.QUESTING_CITY_TIMER_QUEST_REFRESH)
        {
            // TimeRemained gives the span until the refresh time, and the int cast truncates
            // TotalSeconds, so 59.9 seconds gives 59. The refresh time is read with .Value, so it
            // must be set for this timer type.
            return (int)TimeSyncStore.Instance.TimeRemained(this.model.cityTimerQuestRefreshTime.Value).TotalSeconds;
        }
        else if (this.timerType == TimerType.QUESTING_CLAN_TIMER_QUEST_REFRESH)
        {
            return (int)TimeSyncStore.Instance.TimeRemained(this.model.clanTimerQuestRefreshTime.Value).TotalSeconds;
        }
        else if (this.timerType == TimerType.QUESTING_REALM_QUEST_REFRESH)
        {
            return (int)TimeSyncStore.Instance.TimeRemained(this.model.realmQuestRefreshTime.Value).TotalSeconds;
        }

        // Timer types outside the three refresh kinds give -1, as does a missing model.
        return -1;
    }

    public override bool IsStarted()
    {
        return this.model != null;
    }

    public override bool CanBeHelped()
    {
        return false;
    }

    public override int FreeStateTime()
    {
        if (this.timerType == TimerType.QUESTING_CITY_TIMER_QUEST_REFRESH)
        {
            return this.model.cityTimerQuestRefreshTime ?? 0;
        }
        else if (this.timerType == TimerType.QUESTING_CLAN_TIMER_QUEST_REFRESH)
        {
            return this.model.clanTimerQuestRefreshTime ?? 0;
        }
        else if (this.timerType == TimerType.QUESTING_REALM_QUEST_REFRESH)
        {
            return this.model.realmQuestRefreshTime ?? 0;
        }

        return 0;
    }

    public override int FinishTime()
    {
        if (this.timerType == TimerType.QUESTING_CITY_TIMER_QUEST_REFRESH)
        {
            return this.model.cityTimerQuestRefreshTime ?? 0;
        }
        else if (this.timerType == TimerType.QUESTING_CLAN_TIMER_QUEST_REFRESH)
        {
            return this.model.clanTimerQuestRefreshTime ?? 0;
        }
        else if (this.timerType == TimerType.QUESTING_REALM_QUEST_REFRESH)
        {
            return this.model.realmQuestRefreshTime ?? 0;
        }

        return 0;
    }
}
