using System;
using UnityEngine;

/// <summary>
/// Model for state of user energy supplies
/// </summary>
[Serializable]
public class Energy
{
    public int energyType;
    public double rate;
    public double cap;
    public int rateInterval;
    public double lastUpdateAmount;
    public int lastUpdateTime;

    private double CurrentAmount
    {
        get
        {
            // At or above the cap, or with no growth, the stored amount is returned unchanged, so
            // an amount already over the cap is kept.
            if (lastUpdateAmount >= cap || rate <= 0)
            {
                return lastUpdateAmount;
            }

            DateTime updateTime = BaseUtility.TimestampToDateTime(lastUpdateTime);
            double elapsedSeconds = (Singleton<TimeSyncStore>.Instance.CurrentServerTime - updateTime).TotalSeconds;
            // Clamps clock skew so the amount never goes below the stored value.
            if (elapsedSeconds < 0)
            {
                elapsedSeconds = 0;    
            }

            // Only whole intervals count; for example, rate 2, interval 60 and 150 s elapsed adds
            // 2 × 2 = 4. rateInterval must not be 0.
            double newAmount = lastUpdateAmount + (rate * (int)(elapsedSeconds / rateInterval));
            if (newAmount > cap)
            {
                newAmount = cap;
            }
            return newAmount;
        }
    }

    /// <summary>
    /// Currently displayed amount of resource. This grows at every rateInterval until it reaches the cap.
    /// </summary>
    public int DisplayedAmount
    {
        get
        {
            // Truncates toward zero, so 7.9 is shown as 7.
            return (int)CurrentAmount;
        }
    }

    /// <summary>
    /// Time to reach capacity.
    /// </summary>
    public float TimeToFull
    {
        get
        {
            return TimeToFullFromAmount(this.DisplayedAmount);
        }
    }

    public float TimeToFullFromAmount(double amount)
    {
        if (amount >= cap || rate <= 0)
        {
            return 0;
        }

        double fillAmount = cap - amount;
        double fillTime = fillAmount / rate;

        // Rounds up to whole intervals; for example, 5 missing at rate 2 with interval 60 gives
        // ceil(2.5) × 60 = 180 s.
        return Mathf.Ceil((float)fillTime) * rateInterval;
    }

    /// <summary>
    /// Time to reach next integer fill amount (rounded at the client), or return rateInterval if no rateInterval update occurs before.
    /// </summary>
    public float TimeToRefresh
    {
        get
        {
            double currentAmount = this.CurrentAmount;

            if (currentAmount >= cap || rate <= 0)
            {
                // -1 is a special value meaning no refresh is pending.
                return -1;  // Mark special, as in not going to refresh
            }

            // Intervals longer than 1 s just return the full interval, not the time left in the
            // current one.
            if (rateInterval > 1)
            {
                return rateInterval;
            }

            // Time to the next whole unit; an exact whole number counts as a full unit. The result
            // is at least 1 s.
            float remainTimeToNextInt = Mathf.Ceil((float)currentAmount) - (float)currentAmount;
            if (Mathf.Abs(remainTimeToNextInt) <= 0.0001f)
            {
                remainTimeToNextInt = 1;
            }
            return Mathf.Max(1, remainTimeToNextInt / (float)rate);
        }
    }
}
