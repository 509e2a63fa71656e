using System;
using System.Collections;
using BestHTTP;
using Newtonsoft.Json.Linq;
using JALMELIO.Utility;
using UnityEngine;

/// <summary>
/// The player's line to support, at the help desk endpoint the server configuration names
/// (helpfishEndpoint, with its product token). Open shows the player's conversation with support;
/// while polling, the desk is asked every POLL_INTERVAL seconds for unread replies, and a new one
/// is announced with the choice to open it.
/// </summary>
public class HelpfishManager : MonoBehaviour
{
    public const float POLL_INTERVAL = 60f;

    private static HelpfishManager instance;
    private Coroutine pollCoroutine;
    private int unreadCount;

    /// <summary>
    /// Created on first use on its own object, which lives across scene loads.
    /// </summary>
    public static HelpfishManager Instance
    {
        get
        {
            if (instance == null)
            {
                var go = new GameObject("HelpfishManager");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<HelpfishManager>();
            }
            return instance;
        }
    }

    public int UnreadCount
    {
        get { return unreadCount; }
    }

    private static RemoteClientConfiguration Configuration
    {
        get { return KrakenConfig.Instance.serverConfiguration; }
    }

    /// <summary>
    /// The desk's address for a path, for this product and the signed-in player.
    /// </summary>
    private static string GetUrl(string path)
    {
        GameUser user = UserStore.Instance.gameUser;
        return string.Format("{0}/{1}?product_token={2}&user_id={3}",
            Configuration.helpfishEndpoint.TrimEnd('/'), path,
            WWW.EscapeURL(Configuration.helpfishProductToken ?? string.Empty),
            user != null ? user.userId : 0);
    }

    public void Open()
    {
        unreadCount = 0;
        Application.OpenURL(GetUrl("conversation"));
    }

    public void StartPolling()
    {
        if (pollCoroutine == null)
        {
            pollCoroutine = StartCoroutine(Poll());
        }
    }

    public void EndPolling()
    {
        if (pollCoroutine != null)
        {
            StopCoroutine(pollCoroutine);
            pollCoroutine = null;
        }
    }

    private IEnumerator Poll()
    {
        while (true)
        {
            new HTTPRequest(new Uri(GetUrl("unread")), HTTPMethods.Get, OnUnreadResponse).Send();
            yield return new WaitForSeconds(POLL_INTERVAL);
        }
    }

    /// <summary>
    /// The desk answers {"unread_count": n}; a count above the last one announces the reply.
    /// </summary>
    private void OnUnreadResponse(HTTPRequest request, HTTPResponse response)
    {
        if (response == null || !response.IsSuccess)
        {
            return;
        }

        int count;
        try
        {
            JToken token = JObject.Parse(response.DataAsText)["unread_count"];
            count = token != null ? (int)token : 0;
        }
        catch (Exception e)
        {
            Logging.LogWarning("{0}: unreadable help desk answer: {1}", Logging.GetLogPrefix(this), e.Message);
            return;
        }

        bool newReply = count > unreadCount;
        unreadCount = count;
        if (newReply && KrakenScreenController.Instance != null)
        {
            KrakenScreenController.Instance.ShowConfirmationModal(
                new LocalizedString("Support"),
                new LocalizedString("You have a new reply from support."),
                null, Open, null, new LocalizedString("READ"));
        }
    }
}
