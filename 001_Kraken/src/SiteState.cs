/// <summary>
/// Site states SHIELD, TELEPORT, DAMAGED and INACTIVE, numbered 1–4.
/// </summary>
public enum SiteState
{
    SHIELD = 1,
    TELEPORT = 2,
    DAMAGED = 3,
    INACTIVE = 4
}
