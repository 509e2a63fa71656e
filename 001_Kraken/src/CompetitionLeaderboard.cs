/*
 * One leaderboard for a competition instance, class and division.
 */
using System.Collections.Generic;

public class CompetitionLeaderboard
{
    public int competitionInstanceId;
    public int classId;
    public int divisionId;
    public List<CompetitionLeaderboardItem> leaderboard;
}
