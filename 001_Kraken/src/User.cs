/*
 * A GameUser with optional power, troop kills, group id and group tag.
 */
using UnityEngine;

public class User : GameUser
{
    public ulong? power;
    public ulong? troopKills;
    public string groupTag;
    public int? groupId;
}
