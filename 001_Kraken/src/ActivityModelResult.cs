/// <summary>
/// Why a march failed at its target, as the server reports the activity's result; 0 (and any
/// value not named here) is a success.
/// </summary>
public enum ActivityModelResult
{
    DEFENCE_FAILURE = 1,
    BOUNCED_ATTACK_FAILURE,
    BOUNCED_NODE_DEPLETED,
    BOUNCED_CLAN_MEMBER,
    BOUNCED_SHIELDED,
    BOUNCED_INVALID,
    BOUNCED_DEACTIVATED,
    BOUNCED_MOVED,
    BOUNCED_NOT_IN_CLAN
}
