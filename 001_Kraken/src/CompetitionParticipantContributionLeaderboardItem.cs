/// <summary>
/// One ranked contribution entry: amount, name, own-contribution flag and optional group.
/// </summary>
public class CompetitionParticipantContributionLeaderboardItem
{
    public int contributionId;
    public long amount;
    public int rank;
    public string name;
    public bool? isOwnContribution;
    public int? groupId;
    public string groupTag;
}
