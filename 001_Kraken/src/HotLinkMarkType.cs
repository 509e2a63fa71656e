/// <summary>
/// Hot link mark kinds: coordinate, scout result or combat.
/// </summary>
public enum HotLinkMarkType
{
    COORDINATE = 0,
    SCOUT_RESULT = 1,
    COMBAT = 2
}
