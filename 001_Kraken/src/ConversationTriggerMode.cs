/// <summary>
/// Conversation trigger modes by when they run: an automatic conversation runs as soon as the
/// player is home in the city.
/// </summary>
public static class ConversationTriggerMode
{
    public const Conversation.TriggerMode ON_HOME = Conversation.TriggerMode.AUTOMATIC;
}
