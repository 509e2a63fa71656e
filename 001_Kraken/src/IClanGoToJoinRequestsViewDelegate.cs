
/// <summary>
/// Callback asking the implementer to go to the clan join requests.
/// </summary>
public interface IClanGoToJoinRequestsViewDelegate
{
    void GoToJoinRequests();
}
