/*
 * Debug widget that shows the device's network reachability and the result of a ping to the
 * configured app server, as "reachability - ping" in an optional rich-text label. Start schedules
 * UpdateStatus to run at once and then every updateInterval seconds. Each run reads
 * Application.internetReachability synchronously and starts a coroutine that sends an HTTPS ping
 * through BestHTTP. The two halves write separate fields, and every change re-renders the label
 * from both. Failures that look like connection trouble are reported to the server configuration's
 * OnAppServerConnectionError with the request host.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class ReachabilityWidgetController : MonoBehaviour
{
    [Tooltip("Optional - will only output to console if not set.  Should be rich-text enabled.")]
    public TMP_Text status;
    public Color errorColor;

    [Tooltip("Time between checks in seconds")]
    public float updateInterval = 30f;

    /// <summary>
    /// Latest rendered text of each check. Either one may still be null before its first result.
    /// </summary>
    private string lastReachabilityStatus;
    private string lastPingStatus;

    private void Awake()
    {
        // Every ping reads the server configuration from KrakenConfig, so without it the component
        // removes itself.
        if (KrakenConfig.Instance == null || KrakenConfig.Instance.serverConfiguration == null)
        {
            Debug.LogError("Reachability Ping: No server configuration found.  Check KrakenConfig!");
            Destroy(this);
        }
    }

    private void Start()
    {
        UpdateStatusText();

        // A delay of 0 runs the first check immediately. InvokeRepeating finds the method by name,
        // so renaming UpdateStatus means updating this string too.
        InvokeRepeating("UpdateStatus", 0, updateInterval);
    }

    private void OnDestroy()
    {
        // Stops the repeating schedule and any ping coroutine still waiting on its request.
        CancelInvoke();
        StopAllCoroutines();
    }

    private void UpdateStatus()
    {
        UpdateReachability();
        UpdatePing();
    }

    private void UpdateReachability()
    {
        // Error text is wrapped in a TextMeshPro color tag built from errorColor as RRGGBBAA hex;
        // for example, pure opaque red becomes FF0000FF.
        switch (Application.internetReachability)
        {
            case NetworkReachability.ReachableViaCarrierDataNetwork:
                lastReachabilityStatus = new LocalizedString("Cell");
                break;
            case NetworkReachability.ReachableViaLocalAreaNetwork:
                lastReachabilityStatus = new LocalizedString("Wi-Fi");
                break;
            case NetworkReachability.NotReachable:
                lastReachabilityStatus = string.Format(new LocalizedString("<color=#{0}>No Internet</color>"), ColorUtility.ToHtmlStringRGBA(errorColor));
                break;
        }

        UpdateStatusText();
    }

    private void UpdatePing()
    {
        StartCoroutine(SendPing());
    }

    private IEnumerator SendPing()
    {
        // The URL uses the server address and secure port from KrakenConfig, while the Host header
        // below comes from BaseApplication's configuration.
        string pingUrl = string.Format("https://{0}:{1}/game/ping/", KrakenConfig.Instance.serverConfiguration.AppServerUrl, KrakenConfig.Instance.serverConfiguration.appServerSecurePort);
        var request = new BestHTTP.HTTPRequest(new System.Uri(pingUrl), false, true, (innerRequest, response) =>
        {
            switch (innerRequest.State)
            {
                case BestHTTP.HTTPRequestStates.Finished:
                    // A healthy server replies with exactly "{}". Any other successful body is
                    // shown as unexpected and logged.
                    if (response.IsSuccess)
                    {
                        if (response.DataAsText != "{}")
                        {
                            lastPingStatus = string.Format(new LocalizedString("<color=#{0}>Unexpected response</color>"), ColorUtility.ToHtmlStringRGBA(errorColor));
                            Debug.LogError("Reachability Ping Response: " + response.DataAsText);
                        }
                        else
                        {
                            lastPingStatus = new LocalizedString("OK");
                        }
                    }
                    else
                    {
                        lastPingStatus = string.Format("<color=#{0}>{1}</color>", ColorUtility.ToHtmlStringRGBA(errorColor), response.StatusCode);
                        Debug.LogError("Reachability Ping Response Code: " + response.StatusCode + " Error: " + response.Message + " Body: " + response.DataAsText);
                        // Among HTTP error codes, only 502 and 403 are reported as connection
                        // errors. Other codes just update the label.
                        if (response.StatusCode == 502 || response.StatusCode == 403)
                        {
                            KrakenConfig.Instance.serverConfiguration.OnAppServerConnectionError(innerRequest.Uri.Host);
                        }
                    }
                    break;
                case BestHTTP.HTTPRequestStates.Error:
                    lastPingStatus = string.Format(new LocalizedString("<color=#{0}>Unreachable</color>"), ColorUtility.ToHtmlStringRGBA(errorColor));
                    Debug.LogException(innerRequest.Exception);
                    // Only socket exceptions count as connection errors here. Other exceptions
                    // change the label but are not reported.
                    if (innerRequest.Exception != null && innerRequest.Exception is System.Net.Sockets.SocketException)
                    {
                        KrakenConfig.Instance.serverConfiguration.OnAppServerConnectionError(innerRequest.Uri.Host);
                    }
                    break;
                // An aborted request updates the label but is not reported to the server
                // configuration.
                case BestHTTP.HTTPRequestStates.Aborted:
                    lastPingStatus = string.Format(new LocalizedString("<color=#{0}>Aborted</color>"), ColorUtility.ToHtmlStringRGBA(errorColor));
                    break;
                case BestHTTP.HTTPRequestStates.ConnectionTimedOut:
                    lastPingStatus = string.Format(new LocalizedString("<color=#{0}>Connection timeout</color>"), ColorUtility.ToHtmlStringRGBA(errorColor));
                    KrakenConfig.Instance.serverConfiguration.OnAppServerConnectionError(innerRequest.Uri.Host);
                    break;
                case BestHTTP.HTTPRequestStates.TimedOut:
                    lastPingStatus = string.Format(new LocalizedString("<color=#{0}>Response timeout</color>"), ColorUtility.ToHtmlStringRGBA(errorColor));
                    KrakenConfig.Instance.serverConfiguration.OnAppServerConnectionError(innerRequest.Uri.Host);
                    break;
            }

            // Runs for every state, including ones not listed above, which leave the previous ping
            // text in place.
            UpdateStatusText();
        });
        request.CustomCertificateVerifyer = BestHttpRemoteClient.CERT_VERIFYER;
        request.UseAlternateSSL = true;
        request.AddHeader("Host", SingletonBehaviour<BaseApplication>.Instance.serverConfiguration.appServerHostHeader);
        request.Send();

        // Yielding the request keeps the coroutine alive until BestHTTP completes it. The callback
        // above does all of the work.
        yield return request;
    }

    private void UpdateStatusText()
    {
        if (status != null)
        {
            // The label stays blank until at least one check has produced text. With only one
            // result, the other side prints empty; for example, "Wi-Fi - " appears before the
            // first ping reply.
            if (string.IsNullOrEmpty(lastReachabilityStatus) && string.IsNullOrEmpty(lastPingStatus))
            {
                status.text = string.Empty;
            }
            else
            {
                status.text = string.Format("{0} - {1}", lastReachabilityStatus, lastPingStatus);
            }
        }
    }
}
