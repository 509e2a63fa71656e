/*
 * UserCity keeps a city's shield timers as integer timestamps and says whether each milestone has
 * been reached. Each milestone is checked twice, once against the current server time and once
 * against lastUpdateTime, so a caller can tell which milestones were crossed since the last
 * update. The milestones are shield expiry, 600 and 3600 units before it, and the end of shield
 * prevention, where a null prevention time means prevention never ends. Most checks go through
 * shieldExpiryTimeComparison, which counts a target as reached when it is no more than two seconds
 * ahead. UserCityPacket carries a city together with a world state.
 */
using System;
using Kraken;
using Newtonsoft.Json;

public class UserCity {
    public int siteObjectId;
    public int shieldExpiryTime;
    public int? shieldPreventionExpiryTime;
    public int lastCastingTime;
    /// <summary>
    /// Set from the thread-safe server time at construction. It is the reference instant for every
    /// OnLastUpdate property.
    /// </summary>
    public DateTime lastUpdateTime;
    
    public UserCity() {
        lastUpdateTime = Singleton<TimeSyncStore>.Instance.CurrentServerTimeThreadSafe;
    }
    
    public int shieldExpiringSoonTime {
        get {
            // For example, an expiry of 10000 gives 9400.
            return shieldExpiryTime - 600;
        }
    }
    
    public int shieldExpiryWarningTime {
        get {
            // For example, an expiry of 10000 gives 6400.
            return shieldExpiryTime - 3600;
        }
    }
    
    public TimeSpan timeToShieldExpiry() {
        return Singleton<TimeSyncStore>.Instance.TimeRemained(shieldExpiryTime);
    }
    
    public TimeSpan timeToShieldPreventionExpiry() {
        // When prevention is indefinite this passes 0, so the result is the time remaining to
        // timestamp zero.
        return Singleton<TimeSyncStore>.Instance.TimeRemained(shieldPreventionExpiryTime.HasValue ? shieldPreventionExpiryTime.Value : 0);
    }
    
    public TimeSpan timeToShieldExpiringSoon() {
        return Singleton<TimeSyncStore>.Instance.TimeRemained(shieldExpiringSoonTime);
    }
    
    public TimeSpan timeToShieldExpiryWarning() {
        return Singleton<TimeSyncStore>.Instance.TimeRemained(shieldExpiryWarningTime);
    }

    public bool isShieldPreventionIndefinite() {
        return !shieldPreventionExpiryTime.HasValue;
    }

    public bool shieldPreventionGoingOn {
        get {
            // A null expiry means prevention with no end, so it always counts as ongoing.
            if (isShieldPreventionIndefinite()) {
                return true;
            }
            var currentTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
            var date = BaseUtility.TimestampToDateTime((double)shieldPreventionExpiryTime.Value);
            // The comparison is strict and has no two-second margin. If the expiry is one second
            // ahead, both shieldPreventionGoingOn and shieldPreventionExpired are true.
            return date > currentTime;
        }
    }
        
    public bool shieldExpired {
        get {
            var currentTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
            var date = BaseUtility.TimestampToDateTime((double)shieldExpiryTime);
            return shieldExpiryTimeComparison(currentTime, date);
        }
    }

    public bool shieldPreventionExpired {
        get {
            // Indefinite prevention never expires.
            if (isShieldPreventionIndefinite()) {
                return false;
            }
            var currentTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
            var date = BaseUtility.TimestampToDateTime((double)shieldPreventionExpiryTime.Value);
            return shieldExpiryTimeComparison(currentTime, date);
        }
    }

    public bool shieldExpiringSoon {
        get {
            var currentTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
            var date = BaseUtility.TimestampToDateTime((double)shieldExpiringSoonTime);
            return shieldExpiryTimeComparison(currentTime, date);
        }
    }

    public bool shieldExpiryWarning {
        get {
            var currentTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
            var date = BaseUtility.TimestampToDateTime((double)shieldExpiryWarningTime);
            return shieldExpiryTimeComparison(currentTime, date);
        }
    }

    public bool wasShieldPreventionGoingOnOnLastUpdate {
        get {
            if (isShieldPreventionIndefinite()) {
                return true;
            }
            // false normally, but when shield casting gets cancelled and shieldPreventionExpiryTime
            // is changed to currentTime, lastUpdateTime == date. Since we need to throw notification
            // for the event, we need to return true when lastUpdateTime == date.
            var date = BaseUtility.TimestampToDateTime((double)shieldPreventionExpiryTime.Value);
            return lastUpdateTime <= date;
        }
    }

    public bool wasShieldExpiredOnLastUpdate {
        get {
            var date = BaseUtility.TimestampToDateTime((double)shieldExpiryTime);
            // The same check as shieldExpired, but against lastUpdateTime instead of the current
            // server time.
            return shieldExpiryTimeComparison(lastUpdateTime, date);
        }
    }

    public bool wasShieldPreventionExpiredOnLastUpdate {
        get {
            if (isShieldPreventionIndefinite()) {
                return false;
            }
            var date = BaseUtility.TimestampToDateTime((double)shieldPreventionExpiryTime.Value);
            return shieldExpiryTimeComparison(lastUpdateTime, date);
        }
    }

    public bool wasShieldExpiringSoonOnLastUpdate {
        get {
            var date = BaseUtility.TimestampToDateTime((double)shieldExpiringSoonTime);
            return shieldExpiryTimeComparison(lastUpdateTime, date);
        }
    }
        
    public bool wasShieldExpiryWarningOnLastUpdate {
        get {
            var date = BaseUtility.TimestampToDateTime((double)shieldExpiryWarningTime);
            return shieldExpiryTimeComparison(lastUpdateTime, date);
        }
    }
        
    bool shieldExpiryTimeComparison(DateTime time, DateTime shieldExpiryTime) {
        // A two-second tolerance: a target 2 seconds ahead counts as reached, while one 3 seconds
        // ahead does not.
        return time.Add(new TimeSpan(0, 0, 2))
            >= shieldExpiryTime;
    }
    
}

public class UserCityPacket {
    public UserCity userCity;
    public WorldStatePacket worldState;
}
