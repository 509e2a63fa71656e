/// <summary>
/// Bundles another player's user data, group info, ally and ally stats.
/// </summary>
public class OtherUser
{
    public User user;
    public GroupInfo groupInfo;
    public Ally ally;
    public AllyStatsInfo allyStatsInfo;
}
