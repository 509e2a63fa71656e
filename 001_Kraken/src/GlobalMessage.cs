/// <summary>
/// A chat message with two extra integer fields, type and region.
/// </summary>
public class GlobalMessage : ChatMessage
{
    public int type;
    public int region;
}
