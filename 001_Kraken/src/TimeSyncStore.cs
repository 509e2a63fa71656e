using Newtonsoft.Json;
using System;

public class TimeSyncStore : KrakenBaseStore<TimeSyncStore>
{
	private DateTime lastSyncServerTime; //The server time of the last request
	private DateTime lastSyncClientTime; //The client time of the last response (roughly equal to lastSyncServerTime)
	/// <summary>
	/// Client minus server at the last sync. Positive means the client clock runs ahead, for
	/// example 5 seconds ahead gives a 5 second difference.
	/// </summary>
	private TimeSpan clientServerTimeDifference;

    private DateTime cachedCurrentServerTime;
    private int currentFrameCount = int.MinValue;

    public TimeSyncStore()
    {
        KrakenApplication.Instance.remoteClient.AddResponseHook<int>("server_time", this, OnTimeUpdate);
    }

    /// <summary>
    /// Network delay is not taken off, so the offset is off by roughly the response's travel time.
    /// </summary>
    public void OnTimeUpdate(int serverTime)
    {
        lastSyncClientTime = DateTime.UtcNow;
        lastSyncServerTime = BaseUtility.TimestampToDateTime(serverTime);
        clientServerTimeDifference = lastSyncClientTime - lastSyncServerTime;
    }

    public TimeSpan ClientServerTimeDifference
    {
        get
        {
            return clientServerTimeDifference;
        }
    }

    public DateTime CurrentClientTime
    {
        get
        {
            return DateTime.UtcNow;
        }
    }

    public double CurrentClientTimestamp
    {
        get
        {
            return BaseUtility.DatetimeToTimestamp(CurrentClientTime);
        }
    }

    /// <summary>
    /// Computed once per Unity frame, so every read in the same frame sees the same value. It reads
    /// Time.frameCount, which Unity only allows from the main thread.
    /// </summary>
    public DateTime CurrentServerTime
    {
        get
        {
            int frame = UnityEngine.Time.frameCount;
            if (currentFrameCount != frame)
            {
                cachedCurrentServerTime = DateTime.UtcNow - ClientServerTimeDifference;
                currentFrameCount = frame;
            }

            return cachedCurrentServerTime;
        }
    }

    /// <summary>
    /// Reads no Unity state, so it can be used off the main thread. The value can differ from
    /// CurrentServerTime within one frame.
    /// </summary>
    public DateTime CurrentServerTimeThreadSafe
    {
        get
        {
            return DateTime.UtcNow - ClientServerTimeDifference;
        }
    }

    public double CurrentServerTimestamp
    {
        get
        {
            return BaseUtility.DatetimeToTimestamp(CurrentServerTime);
        }
    }

    /// <summary>
    /// Determines how much time is remained until the specified timestamp.
    /// </summary>
    /// <param name="serverTimeStamp">Server time stamp.</param>
    public TimeSpan TimeRemained(int serverTimeStamp)
    {
        return TimeRemained(BaseUtility.TimestampToDateTime(serverTimeStamp));
    }

    /// <summary>
    /// Determines how much time is remained untill the specified date
    /// </summary>
    /// <param name="serverTime">Server time.</param>
    public TimeSpan TimeRemained(DateTime serverTime)
    {
        return serverTime - CurrentServerTime;
    }
}
