/*
 * Carries top lists for user power, user troop kills and group power, plus one separate entry for
 * each list in the UserInfo fields.
 */
using System.Collections.Generic;
using UnityEngine;

public class LeaderboardPacket
{
    public List<LeaderboardUser> userPowerLeaderboardLeaders;
    public List<LeaderboardUser> userTroopkillLeaderboardLeaders;
    public List<LeaderboardGroup> groupPowerLeaderboardLeaders;
    public LeaderboardUser userPowerLeaderboardUserInfo;
    public LeaderboardUser userTroopkillLeaderboardUserInfo;
    public LeaderboardGroup groupPowerLeaderboardUserInfo;
}
