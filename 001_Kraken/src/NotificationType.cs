/// <summary>
/// Notification kinds: EMERGENCY is 1 and GENERAL is 2.
/// </summary>
public enum NotificationType
{
    EMERGENCY = 1,
    GENERAL = 2
}
