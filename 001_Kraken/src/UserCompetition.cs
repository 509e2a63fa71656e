using System.Collections.Generic;

/// <summary>
/// The progress a user is currently running on a competition instance.
/// </summary>
public class UserCompetition
{    
    /// <summary>
    /// State of the user's progress on the competition.
    /// </summary>
    public enum State
    {
        /// <summary>
        /// Normal unlocked state, user can compete here.
        /// </summary>
        UNLOCKED,

        /// <summary>
        /// User can't compete here.
        /// </summary>
        LOCKED
    }

    /// <summary>
    /// Server-computed progress; it may be null before the user has any progress.
    /// </summary>
    public class Progress
    {
        public long score;
        public int? rank; // Competition rank, computed by the backend. Only meaningful for leaderboard ranked competitions.
    }

    // Index (instance ID + group/segment ID)
    public int gameId;
    public int userId;
    /// <summary>
    /// Together with gameId and userId, this identifies the user's record for the instance.
    /// </summary>
    public int competitionInstanceId;

    // Group/segment info. This never changes once the user joins a competition
    public int classId; // The user's class (e.g. social level) when he joined the competition. Class determines rewards.
    /// <summary>
    /// Fixed at join time, so later changes to the user's division do not move them to another
    /// leaderboard.
    /// </summary>
    public int divisionId; // The user's division (e.g. alliance rank) when he joined the competition. Division determines the segmentation of the user base.    

    // Data/progress that can change through time
    public int? participantId; // If not null, it means the user has joined the competition so he can work towards progress.
    /// <summary>
    /// LOCKED means the user cannot compete in this instance.
    /// </summary>
    public State state;
    /// <summary>
    /// Levels already claimed, kept separate from uncollectedLevels.
    /// </summary>
    public List<int> levelsCollected; // List of reward levels the user has collected rewards for
    public List<int> uncollectedLevels; // List of reward levels the user can collect
    public int? lastCollectionDate; // The last time (epoch) the user collected his rewards
    /// <summary>
    /// Integer timestamp of the server's last change to this record.
    /// </summary>
    public int lastUpdatedDate;

    public Progress progress;

    /// <summary>
    /// Total amount of completion progress. This is valid both for endless ranked competitions, where it's only a trace of a user's performance,
    /// as well as for non endless competitions, where it's the basis for evaluating tiered rewards.
    /// </summary>
    public long score
    {
        get
        {
            // Returns 0 when there is no progress yet, so callers never need a null check.
            return this.progress != null ? this.progress.score : 0;
        }
    }

    /// <summary>
    /// The rank the user has in an ongoing leaderboard competition. Will be null otherwise.
    /// </summary>
    public int? rank
    {
        get
        {
            // Returns null both when there is no progress and when the backend gave no rank.
            return this.progress != null ? this.progress.rank : null;
        }
    }

    public bool HasRewardsPending()
    {
        // Throws if uncollectedLevels was not supplied.
        return this.uncollectedLevels.Count > 0;
    }
}
