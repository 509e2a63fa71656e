/*
 * Ranked contributions made within one participant of a competition instance, by contribution
 * scope.
 */
using System.Collections.Generic;

public class CompetitionParticipantContributionLeaderboard
{
    public int competitionInstanceId;
    public int participantId;
    public int contributionScope;
    public List<CompetitionParticipantContributionLeaderboardItem> leaderboard;
}
