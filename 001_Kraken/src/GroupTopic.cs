/// <summary>
/// Pairs an integer id with a topic string for a group.
/// </summary>
public class GroupTopic
{
    public int id;
    public string topic;
}
