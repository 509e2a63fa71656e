/// <summary>
/// One ranked participant row with score, name and optional group details.
/// </summary>
public class CompetitionLeaderboardItem
{
    public int participantId;
    public long score;
    public int rank;
    public string participantName;
    public bool? isOwnParticipant;
    public int? groupId;
    public string groupTag;
}
