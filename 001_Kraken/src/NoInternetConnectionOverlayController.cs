/*
 * Shows or hides an overlay from connectivity state. In Awake it observes three ConnectivityStore
 * values and re-evaluates on each change. The overlay shows when the internet is down, or when the
 * subscription connection is down past its tolerance, but only while showOverlayMessage is true. A
 * lost internet connection takes priority over the subscription problem. For the subscription, the
 * retry or error config is picked by whether the remote client is reconnecting. Dismissing clears
 * the flag, so later connectivity changes keep the overlay hidden until
 * setShowOverlayMessage(true) turns it back on.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using JALMELIO.Observation;
using JALMELIO;
using JALMELIO.UI;
using JALMELIO.Utility;
using UnityEngine.UI;

public class NoInternetConnectionOverlayController : AbstractViewController
{

    [Serializable]
    public class DisplayConfig
    {
        public string title;
        public string message;
        public Color titleColor;
    }

    /// <summary>
    /// Each config holds the text and a tint, and the tint is shared by the title and the icon.
    /// </summary>
    public DisplayConfig internetConfig;
    public DisplayConfig wailordRetryConfig;
    public DisplayConfig wailordErrorConfig;

    public Text title;
    public Text message;

    public Image icon;

    /// <summary>
    /// Starts true; once false, the overlay stays hidden whatever the connectivity state.
    /// </summary>
    public readonly ObservableObject<bool> showOverlayMessage = new ObservableObject<bool>() { val = true };

    protected override void Awake()
    {
        base.Awake();

        var connectivityStore = Singleton<ConnectivityStore>.Instance;
        connectivityStore.Internet.Observe(OnConnectivityUpdate);
        connectivityStore.Subscription.Observe(OnConnectivityUpdate);
        connectivityStore.SubscriptionDisconnectObserved.Observe(OnConnectivityUpdate);

        // Evaluated once at startup so visibility and text match the current state before any
        // change is observed.
        OnConnectivityUpdate();
    }

    public void setShowOverlayMessage(bool showMessage)
    {
        showOverlayMessage.val = showMessage;
        // Re-evaluating at once lets turning the flag back on show the overlay if a connection is
        // still down.
        OnConnectivityUpdate();
    }

    public void onClickDismiss()
    {
        showOverlayMessage.val = false;
        // Hiding here acts immediately; the cleared flag keeps later updates from showing the
        // overlay again.
        gameObject.SetActive(false);
    }

    private void OnConnectivityUpdate()
    {
        var connectivityStore = Singleton<ConnectivityStore>.Instance;
        bool internet = connectivityStore.InternetConnected;
        bool subscription = connectivityStore.SubscriptionConnected;
        // Example: internet up, subscription down and not yet over tolerance keeps the overlay
        // hidden, yet the branches below still load the retry or error text for later.
        bool intermittent = Singleton<ConnectivityStore>.Instance.SubscriptionDisconnectedOverTolerance;

        //We show the overlay only if we've lost a systems connection and our toast has not already been dismissed
        gameObject.SetActive((!internet || (!subscription && intermittent)) && showOverlayMessage.val);

        // Notification priorities: internet, subscription (wailord)
        // Internet overrides subscription
        if (!internet)
        {
            SetupDisplay(internetConfig);
        }
        else if (!subscription)
        {
            // When both connections are up, no branch runs and the overlay keeps its last text
            // while hidden.
            if (KrakenApplication.Instance.remoteClient.Reconnecting)
            {
                SetupDisplay(wailordRetryConfig);
            }
            else
            {
                SetupDisplay(wailordErrorConfig);
            }
        }
    }

    private void SetupDisplay(DisplayConfig config)
    {
        title.text = config.title;
        message.text = config.message;

        title.color = config.titleColor;
        // The icon takes the title color so both share one tint.
        icon.color = config.titleColor;
    }
}
