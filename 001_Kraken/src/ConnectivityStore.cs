using JALMELIO.Observation;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tracks internet and websocket state, using the arrival time of the last packet as a heartbeat.
/// </summary>
public class ConnectivityStore : KrakenBaseStore<ConnectivityStore> {
    public readonly ObservableObject<bool> Internet;
    public readonly ObservableObject<bool> Subscription;
    public readonly ObservableObject<int> SubscriptionDisconnectObserved;

    /// <summary>
    /// A connection counts as lost after two packet periods plus five seconds of silence.
    /// </summary>
    private static readonly double PACKET_COUNT = 2;
    private static readonly double BUFFER_TIME = 5;

    //double = timeStamp
    private double serverTimeLastTimestamp = -1;
    private double globalMessageLastTimestamp = -1;

    public ConnectivityStore()
        : base() {
        storeTrx.Add(Internet = new ObservableObject<bool>());
        storeTrx.Add(Subscription = new ObservableObject<bool>());
        storeTrx.Add(SubscriptionDisconnectObserved = new ObservableObject<int>());

        var client = KrakenApplication.Instance.remoteClient;
        client.AddResponseHook<int>("server_time", this, ServerTimeCallback);
        client.AddResponseHook<List<GlobalMessage>>("global_messages", this, GlobalMessageCallback);

        Internet.val = true;
        SubscriptionDisconnectObserved.val = 0;
    }

    public bool InternetConnected {
        get { return Internet.val; }
    }

    public bool SubscriptionConnected {
        get { return Subscription.val; }
    }

    // Internet Connection
    public void UpdateInternetConnectivity(bool connected) {
        if (Internet.val == connected) {
            return;
        }
        Internet.val = connected;

        // If internet not connected, ensure the websocket is also shown as not connected
        if (!connected && Subscription.val) {
            Subscription.val = false;
        }

        // If internet reconnects but not the websocket, reinitialize the websocket
        if (connected && !Subscription.val) {
            // Runs only when the internet state changes to connected, because repeated reports
            // return early.
            KrakenApplication.Instance.RestartSubscription(true);
        }
    }

    // Subscription Connection
    public void UpdateSubscriptionConnectivity(bool connected) {

        if (connected) {
            SubscriptionDisconnectObserved.val = 0;
        } else {
            // Counts consecutive disconnect reports. Any connect resets the count to zero.
            SubscriptionDisconnectObserved.val++;
        }

        // The counter above is updated even when the state is unchanged, so the check for an
        // unchanged state comes after it.
        if (Subscription.val == connected) {
            return;
        }
        Subscription.val = connected;
    }

    // Marks the internet as connected and records when the last server time packet arrived
    public void ServerTimeCallback(int data) {
        UpdateInternetConnectivity(true);
        serverTimeLastTimestamp = Singleton<TimeSyncStore>.Instance.CurrentClientTimestamp;
    }

    // Marks the internet as connected and records when the last global message packet arrived
    private void GlobalMessageCallback(List<GlobalMessage> data) {
        UpdateInternetConnectivity(true);
        globalMessageLastTimestamp = Singleton<TimeSyncStore>.Instance.CurrentClientTimestamp;
    }

    public bool SubscriptionDisconnectedOverTolerance {
        get {
            bool shouldShowWebSocketLostConnectionPopup = false;
            var config = Singleton<ConfigStore>.Instance.GameConfig.val;
            if (config != null) {
                // Without config, the popup is never requested.
                shouldShowWebSocketLostConnectionPopup = SubscriptionDisconnectObserved.val > config.WsDisconnectTolerance;
            }
            return shouldShowWebSocketLostConnectionPopup;
        }
    }

    public void CheckInternetConnectivity() {
        var connectionLost = false;

        // The system says there's no internet, blindly set the connectivity to false
        if (Application.internetReachability == NetworkReachability.NotReachable) {
            connectionLost = true;
        } else {
            // Determine the different between client time and tracked time (either global messages or server time)
            // If client time is within two packet periods plus a buffer of tracked time, than a working connection exists
            // Else, assume there is a lost connection
            var clientTimestamp = Singleton<TimeSyncStore>.Instance.CurrentClientTimestamp;
            var trackedTimestamp = 0.0;
            var packetPeriod = 0.0;
            if (Subscription.val) {
                // Before the first packet arrives, the current time is used, so the elapsed time
                // is zero and no loss is reported.
                trackedTimestamp = serverTimeLastTimestamp > 0 ? serverTimeLastTimestamp : clientTimestamp;
                packetPeriod = Singleton<ConfigStore>.Instance.pingPeriod;
            } else {
                trackedTimestamp = globalMessageLastTimestamp > 0 ? globalMessageLastTimestamp : clientTimestamp;
                packetPeriod = Singleton<ConfigStore>.Instance.chatPollPeriod;
            }

            // For example, a 10-second ping period gives 2 × 10 + 5 = 25 seconds before the
            // connection is considered lost.
            connectionLost = clientTimestamp - trackedTimestamp > (packetPeriod * PACKET_COUNT + BUFFER_TIME);
        }

        // This only reports a loss. A recovery comes from a packet callback.
        if (connectionLost) {
            UpdateInternetConnectivity(false);
        }
    }

}
