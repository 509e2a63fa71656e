/// <summary>
/// One user's rank and power, alongside their group's id, tag, name, rank and power.
/// </summary>
public class UserLeaderboardInfo
{
    public int userId;
    public int userRank;
    public long userPower;
    public string username;
    public int? groupId;
    public string groupTag;
    public int groupRank;
    public long groupPower;
    public string groupName;
}
