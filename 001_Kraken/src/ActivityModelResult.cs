/// <summary>
/// Outcome of a march at its target when it did not fight through to a result.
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
