/*
 * Drives a sliding notification button from connectivity. It listens to internet, subscription and
 * disconnect-observed changes, and to whether the no-connection overlay is showing. Every change
 * recomputes the state from scratch and then repositions the notification buttons. The button is
 * highlighted only when the overlay is hidden and either the internet is down or the subscription
 * has been down past the tolerance. OnDestroy unsubscribes each observer and checks the singletons
 * for null first.
 */
using JALMELIO;
using UnityEngine.UI;

public class SlidingNotificationNoInternetConnectionButtonController : SlidingNotificationButtonController
{
  public UnityEngine.Color internetColor;
  public UnityEngine.Color wailordRetryColor;
  public UnityEngine.Color wailordErrorColor;
  public Image icon;

  protected override void Awake()
  {
    base.Awake();
    ConnectivityStore connectivityStore = Singleton<ConnectivityStore>.Instance;
    connectivityStore.Internet.Observe(OnConnectivityUpdate);
    connectivityStore.Subscription.Observe(OnConnectivityUpdate);
    connectivityStore.SubscriptionDisconnectObserved.Observe(OnConnectivityUpdate);
    KrakenScreenController.Instance.noInternetConnectionOverlayController.showOverlayMessage.Observe(OnConnectivityUpdate);
  }

  void Start()
  {
    OnConnectivityUpdate();
  }

  void OnConnectivityUpdate()
  {
    ConnectivityStore connectivityStore = Singleton<ConnectivityStore>.Instance;
    bool internetConnected = connectivityStore.InternetConnected;
    bool subscriptionConnected = connectivityStore.SubscriptionConnected;
    bool disconnectOverTolerance = Singleton<ConnectivityStore>.Instance.SubscriptionDisconnectedOverTolerance;
    // The reset to NORMAL makes each call independent of the previous state.
    State = VisibilityState.NORMAL;
    if (!internetConnected || (!subscriptionConnected && disconnectOverTolerance))
    {
      // While the overlay is shown the button stays NORMAL, so the two never appear together.
      if (!KrakenScreenController.Instance.noInternetConnectionOverlayController.showOverlayMessage.val)
      {
        State = VisibilityState.HIGHLIGHT;
        // A missing internet connection takes precedence over the subscription colours.
        if (!internetConnected)
        {
          icon.color = internetColor;
        }
        else if (!subscriptionConnected)
        {
          if (KrakenApplication.Instance.remoteClient.Reconnecting)
          {
            icon.color = wailordRetryColor;
          }
          else
          {
            icon.color = wailordErrorColor;
          }
        }
      }
    }
    // Runs on every update, including unchanged states, so slots are reassigned after any change.
    notificationMenuController.RecalculateButtonPositions();
  }

  public void onClick()
  {
    KrakenScreenController.Instance.noInternetConnectionOverlayController.setShowOverlayMessage(true);
  }

  void OnDestroy()
  {
    ConnectivityStore connectivityStore = Singleton<ConnectivityStore>.Instance;
    if (connectivityStore != null)
    {
      connectivityStore.Internet.RemoveObservation(OnConnectivityUpdate);
      connectivityStore.Subscription.RemoveObservation(OnConnectivityUpdate);
      connectivityStore.SubscriptionDisconnectObserved.RemoveObservation(OnConnectivityUpdate);
    }
    if (KrakenScreenController.Instance != null)
    {
      KrakenScreenController.Instance.noInternetConnectionOverlayController.showOverlayMessage.RemoveObservation(OnConnectivityUpdate);
    }
  }
}
