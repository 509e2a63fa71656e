/// <summary>
/// A chat message that may also carry a nullable clan chest id.
/// </summary>
public class GroupChat : ChatMessage
{
    public System.Nullable<int> userClanChestId;
}
