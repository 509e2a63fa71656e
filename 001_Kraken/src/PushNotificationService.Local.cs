/// <summary>
/// Kinds of locally scheduled notification, and the options for one: message text, a delay in
/// seconds before it fires, an event id that keys it within its kind, and an icon.
/// </summary>
public enum LocalNotificationType
{
    EventStart,
    EventComplete,
    EventRemind1hour,
    EventRemind1day,
    EventRemind1minute,
    Level25,
    Extended
};

public struct LocalNotificationOptions
{
    public LocalNotificationType type;
    public string text;
    public int delay;
    public int eventId;
    public string icon;

    public LocalNotificationOptions(LocalNotificationType type, int eventId, string text, int delay = 0, string icon = "app_icon.png")
    {
        this.type = type;
        this.eventId = eventId;
        this.text = text;
        this.delay = delay;
        this.icon = icon;
    }
}
