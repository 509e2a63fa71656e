using BootController.Bootstrap;

public interface IClanGoToJoinRequestsViewDelegate
{
    void GoToJoinRequests();
}
