/// <summary>
/// Tracks the refresh countdown for city or clan duration quests from a DurationQuestInfo snapshot.
/// The timer type chooses which update record is read: cityQuestUpdate or clanQuestUpdate. The base
/// is built with notification, speedup and help turned off, and not as a countdown timer.
/// UpdateModel replaces the snapshot, and GetDuration and FinishTime then read the chosen record.
/// </summary>
public class DurationQuestRefreshTimerTracker : AbstractTimerTracker
{
    private DurationQuestInfo model;

    public DurationQuestRefreshTimerTracker(int id, TimerType timerType, DurationQuestInfo model)
        : base(id, timerType, canNotify: false, canSpeedup: false, isCountdownTimer: false, canRequestHelp: false)
    {
        this.UpdateModel(model);
    }

    public override bool UpdateModel(object model)
    {
        this.model = (DurationQuestInfo)model;
        return base.UpdateModel(model);
    }

    public override int GetDuration()
    {
        // The duration is -1 for a missing model, a missing update record or any other timer type.
        if (this.model == null)
        {
            return -1;
        }
        else if (this.timerType == TimerType.QUESTING_CITY_DURATION_QUEST_REFRESH)
        {
            return this.model.cityQuestUpdate != null ? this.model.cityQuestUpdate.duration : -1;
        }
        else if (this.timerType == TimerType.QUESTING_CLAN_DURATION_QUEST_REFRESH)
        {
            return this.model.clanQuestUpdate != null ? this.model.clanQuestUpdate.duration : -1;
        }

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
        return this.FinishTime();
    }

    public override int FinishTime()
    {
        // 0 marks an unknown finish time. It is returned for a missing record, an unset
        // nextRefresh or another timer type.
        int invalidTime = 0;
        if (this.timerType == TimerType.QUESTING_CITY_DURATION_QUEST_REFRESH)
        {
            if (this.model.cityQuestUpdate == null)
            {
                return invalidTime;
            }

            return this.model.cityQuestUpdate.nextRefresh ?? invalidTime;
        }
        else if (this.timerType == TimerType.QUESTING_CLAN_DURATION_QUEST_REFRESH)
        {
            if (this.model.clanQuestUpdate == null)
            {
                return invalidTime;
            }

            return this.model.clanQuestUpdate.nextRefresh ?? invalidTime;
        }

        return invalidTime;
    }
}
