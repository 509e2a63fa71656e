using System.Collections.Generic;

/// <summary>
/// Sorting logic for the DurationQuests model.
/// </summary>
public static class DurationQuestExtensions
{
    /// <summary>
    /// Return the shared sorting (and equality) comparer for DurationQuests.
    /// </summary>
    public static IComparer<DurationQuest> Comparer
    {
        get { return sharedComparer; }
    }

    private static IComparer<DurationQuest> sharedComparer = new ConcreteComparer();

    /// <summary>
    /// Comparer for the quest sorting logic.
    /// </summary>
    private class ConcreteComparer : IComparer<DurationQuest>
    {
        /// <summary>
        /// Order: completed quests first, then earliest completion date, then lowest sortRank, then
        /// lowest id.
        /// </summary>
        public int Compare(DurationQuest q1, DurationQuest q2)
        {
            // First, check if the quests are completed. If either is, they go on top.
            if (q1.Completed && !q2.Completed)
            {
                return -1;
            }
            if (!q1.Completed && q2.Completed)
            {
                return 1;
            }

            // Then, check if the completion date is different.
            // Priority goes from shorter to longer times.
            if (q1.completionDate != q2.completionDate)
            {
                // Quests with no completion date sort after those that have one.
                if (!q1.completionDate.HasValue)
                {
                    return 1;
                }
                if (!q2.completionDate.HasValue)
                {
                    return -1;
                }

                return q1.completionDate.GetValueOrDefault(0) - q2.completionDate.GetValueOrDefault(0);
            }

            // Then, sort rank. Lowest sort ranks are higher priority.
            if (q1.sortRank != q2.sortRank)
            {
                // A missing sortRank counts as 0, so it sorts the same as rank 0.
                return q1.sortRank.GetValueOrDefault(0) - q2.sortRank.GetValueOrDefault(0);
            }

            // Lastly, sort by ID
            return q1.id - q2.id;
        }
    }
}
