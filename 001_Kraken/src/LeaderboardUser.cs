/*
 * One user leaderboard row; the score is unsigned 64-bit, and group id and rank are nullable.
 */
using UnityEngine;

public class LeaderboardUser
{
    public int userId;
    public string username;
    public ulong score;
    public int? groupId;
    public string groupTag;
    public int? rank;
	public int avatarId;
	public int avatarType;
}
