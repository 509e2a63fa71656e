/*
 * Startup notice with text, links and granted unlock rewards. isBlocking is true only when type is
 * 1, and GotoAction turns url into a click handler.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class StartupNotice {
    public int type;
    public string text;
    public string url;
    public string contentUrl;
    public string actionText;
    public UnlockResult unlockResult;
    public class UnlockResult {
        public List<List<int>> grantedItems;
        public int grantedPoints;
    }
    public bool isBlocking {
        get {
            return type == 1;
        }
    }
    /// <summary>
    /// Returns null for a null or empty url. Otherwise url is parsed on each read: the handler runs
    /// the parsed ClientAction when FromUrl returns one, and opens url with Application.OpenURL
    /// when it returns null.
    /// </summary>
    public UnityAction GotoAction {
        get {
            if(string.IsNullOrEmpty(url)) {
                return null;
            } else {
                var action = ClientAction.FromUrl(url);
                if(action != null) {
                    return () => action.Execute();
                } else {
                    return () => Application.OpenURL(url);
                }
            }
        }
    }
}
