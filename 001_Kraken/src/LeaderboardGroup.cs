/// <summary>
/// One group leaderboard row; id, avatar and rank may be absent.
/// </summary>
public class LeaderboardGroup
{
	public int? groupId;
	public int? groupAvatarId;
	public string groupName;
    public string groupTag;
    public long score;
    public int? rank;
}
