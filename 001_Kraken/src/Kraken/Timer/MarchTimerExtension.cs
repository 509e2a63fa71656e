/*
 * Creates march trackers. This includes a departure delay tracker that is built only while a
 * delayed, outgoing march is still waiting for its source time.
 */
using System;

namespace Kraken.Timer
{
    public static class MarchTimerExtension
    {
        public static AbstractTimerTracker CreateTracker(this March model, TimerType timerType, int id)
        {
            return new MarchTimerTracker(id, timerType, model);
        }

        public static AbstractTimerTracker CreateDepartureDelayTracker(this March model, TimerType timerType, int id)
        {
            if (model == null || !model.delayed || model.returning)
            {
                return null;
            }

            DateTime now = TimeSyncStore.Instance.CurrentServerTime;
            // At or past SourceDateTime the delay is over, so null is returned instead of a
            // tracker.
            if (now >= model.SourceDateTime)
            {
                return null;
            }
            else
            {
                return new MarchDepartureDelayTimerTracker(id, timerType, model);
            }
        }
    }
}
