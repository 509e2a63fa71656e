/*
 * Opens the forum endpoint in the system browser, passing the user's access token and the local
 * offset from UTC as query parameters. If either the endpoint or the token is empty, it shows an
 * alert instead.
 */
using UnityEngine;

using System;

public class ForumService : AbstractPointsService
{
    public static void ForumLink()
    {
        string url = KrakenConfig.Instance.serverConfiguration.forumEndpoint;
        string accessToken = Singleton<BaseAuthStore>.Instance.accessToken;
        if (!String.IsNullOrEmpty(url) && !String.IsNullOrEmpty(accessToken))
        {
            // Local time minus UTC, truncated to whole seconds; at UTC+2 this is about 7200.
            int seconds_from_gmt = (int)(DateTime.Now - System.DateTime.UtcNow).TotalSeconds;
            string squid_authorization = WWW.EscapeURL("Bearer id=" + accessToken);
            string link = string.Format("{0}?squid_authorization={1}&seconds_from_gmt={2}", url, squid_authorization, seconds_from_gmt);
            Application.OpenURL(link);
        }
        else
        {
            KrakenScreenController.Instance.ShowAlertModal((string)new LocalizedString("Ooops"), (string)new LocalizedString("Forum unavailable"));
        }
    }
}
