
/// <summary>
/// Callbacks to view a group or request to join it.
/// </summary>
public interface IClanSummaryViewDelegate
{
    void ViewGroup(Group group);

    void RequestJoinGroup(Group group);
}
