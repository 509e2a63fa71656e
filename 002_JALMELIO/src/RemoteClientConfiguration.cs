/*
 * Holds server endpoints and client switches as a Unity asset, and at run time picks which address
 * the app, subscription and asset servers use. Each server starts at its configured domain. A
 * connection error reported through its On…ConnectionError method advances a per-server index,
 * first through DNS-resolved addresses and then through the configured IP backups. Resolved
 * addresses are saved per host under persistent data, loaded lazily and passed through
 * FisherYatesTripleShuffle. Current URLs, indexes and working lists are marked NonSerialized, so
 * they start over each session.
 */
using JALMELIO.Extension;
using JALMELIO.Utility;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

[Serializable]
public class RemoteClientConfiguration : ScriptableObject
{
    [Header("App Server")]
    public string appServerDomain;
    /// <summary>
    /// Raw addresses tried after any DNS-resolved ones. AppServerIPBackups works on a copy of this
    /// list.
    /// </summary>
    public List<string> appServerIPBackups;
    public string appServerHostHeader;
    public int appServerInsecurePort;
    public int appServerSecurePort;
    public bool validateSSLCertificate;

    [Header("Subscription Server")]
    public string subscriptionServerDomain;
    public List<string> subscriptionServerIPBackups;
    public string subscriptionServerHostHeader;
    public int subscriptionServerPort;

    [Header("Asset Server"),Tooltip("Format of the entire URL to the asset bundle that should be downloaded.\nFormat parameters: {0} is the chosen domain (based on DNS fallback), {1} is the asset bundle version determined by the client")]
    public string assetServerFormat = "https://{0}/{1}";
    [Tooltip("Primary domain name used for downloads")]
    public string assetServerCDN;
    [Tooltip("Secondary domain name used for downloads")]
    public string assetServerDomain;
    [Tooltip("IP addresses used in case neither of the domains return assets")]
    public List<string> assetServerIPBackups;
    [Tooltip("Domain name to use for secondary domain and IP fallback, so that the web service knows which site media to serve")]
    public string assetServerHostHeader;

    [Header("Forum")]
    public string forumEndpoint;

    [Header("Server Caches")]
    public string techTreeCacheDesignation;
    [Tooltip("Prefix to differentiate refresh tokens per server.  IMPORTANT: For production keep this as 'playtest' to maintain backwards compatibility with old clients!!")]
    public string refreshTokenPrefix;

    [Header("Purchasing")]
    public bool IAPEnabled;

    [Header("Debugging")]
    public bool enableDebugLogging;
    public bool enableDebugButtons;

    [Header("Feedback")]
    public bool helpfishEnabled;
    public string helpfishEndpoint;
    public string helpfishProductToken;
    /// <summary>
    /// Returns the serialized helpfishEnabled flag unchanged.
    /// </summary>
    public bool HelpfishEnabled
    {
        get
        {
            if (helpfishEnabled)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Null until AppServerUrl is first read. After that it holds the address currently in use.
    /// </summary>
    [NonSerialized]
    private string _appServerUrl;
    [NonSerialized]
    private List<string> _appServerCachedDNSBackups;
    /// <summary>
    /// The first read starts with the configured domain and launches an asynchronous lookup whose
    /// result replaces the cached DNS backups. Reading this property therefore has that side effect
    /// once.
    /// </summary>
    public string AppServerUrl
    {
        get
        {
            //Initialize the app server if we haven't already attempted it
            if (_appServerUrl == null)
            {
                _appServerUrl = appServerDomain;

                BeginDNSResolution(appServerDomain, delegate(List<string> newCache)
                {
                    AppServerCachedDNSBackups = newCache;
                });
            }

            return _appServerUrl;
        }
    }
    /// <summary>
    /// Loaded lazily from the per-host cache file, so addresses saved in an earlier session are
    /// usable before the current lookup finishes. A null load result becomes an empty list.
    /// </summary>
    public List<string> AppServerCachedDNSBackups
    {
        get
        {
            if (_appServerCachedDNSBackups == null)
            {
                _appServerCachedDNSBackups = JsonSerializationUtility.Load<List<string>>(GetDnsFileName(appServerDomain)) ?? new List<string>();
                _appServerCachedDNSBackups.FisherYatesTripleShuffle();
            }

            return _appServerCachedDNSBackups;
        }
        // The list is saved before FisherYatesTripleShuffle runs, so the file keeps resolver
        // order. A non-empty list resets the index to 0 without changing the current URL, so the
        // next error moves to the first entry of the new list.
        protected set
        {
            _appServerCachedDNSBackups = value;

            JsonSerializationUtility.Save(GetDnsFileName(appServerDomain), _appServerCachedDNSBackups);

            _appServerCachedDNSBackups.FisherYatesTripleShuffle();

            if (_appServerCachedDNSBackups.Count > 0)
            {
                appServerIndex = 0;
            }
        }
    }

    [NonSerialized]
    private List<string> _appServerIPBackups;
    public List<string> AppServerIPBackups
    {
        get
        {
            if (_appServerIPBackups == null)
            {
                // Copying keeps the serialized configuration list untouched by
                // FisherYatesTripleShuffle.
                _appServerIPBackups = new List<string>(appServerIPBackups);
                _appServerIPBackups.FisherYatesTripleShuffle();
            }

            return _appServerIPBackups;
        }
    }

    [NonSerialized]
    private string _subscriptionServerUrl;
    [NonSerialized]
    private List<string> _subscriptionServerCachedDNSBackups;
    /// <summary>
    /// Same lazy start and lookup as AppServerUrl, applied to the subscription server.
    /// </summary>
    public string SubscriptionServerUrl
    {
        get
        {
            //Initialize the subscription server if we haven't already attempted it
            if (_subscriptionServerUrl == null)
            {
                _subscriptionServerUrl = subscriptionServerDomain;

                BeginDNSResolution(subscriptionServerDomain, delegate(List<string> newCache)
                {
                    SubscriptionServerCachedDNSBackups = newCache;
                });
            }

            return _subscriptionServerUrl;
        }
    }
    public List<string> SubscriptionServerCachedDNSBackups
    {
        get
        {
            if (_subscriptionServerCachedDNSBackups == null)
            {
                _subscriptionServerCachedDNSBackups = JsonSerializationUtility.Load<List<string>>(GetDnsFileName(subscriptionServerDomain)) ?? new List<string>();
                _subscriptionServerCachedDNSBackups.FisherYatesTripleShuffle();
            }

            return _subscriptionServerCachedDNSBackups;
        }
        // Mirrors the app server setter: save, FisherYatesTripleShuffle, then reset the index to 0
        // when the list is non-empty.
        protected set
        {
            _subscriptionServerCachedDNSBackups = value;

            JsonSerializationUtility.Save(GetDnsFileName(subscriptionServerDomain), _subscriptionServerCachedDNSBackups);

            _subscriptionServerCachedDNSBackups.FisherYatesTripleShuffle();

            if (_subscriptionServerCachedDNSBackups.Count > 0)
            {
                subscriptionServerIndex = 0;
            }
        }
    }

    [NonSerialized]
    private List<string> _subscriptionServerIPBackups;
    public List<string> SubscriptionServerIPBackups
    {
        get
        {
            if (_subscriptionServerIPBackups == null)
            {
                _subscriptionServerIPBackups = new List<string>(subscriptionServerIPBackups);
                _subscriptionServerIPBackups.FisherYatesTripleShuffle();
            }

            return _subscriptionServerIPBackups;
        }
    }

    /// <summary>
    /// Index 0 means the CDN is in use, so its own name is sent. Any later index uses
    /// assetServerHostHeader.
    /// </summary>
    public string AssetServerHostHeader
    {
        get
        {
            if (assetServerIndex == 0)
            {
                return assetServerCDN;
            }

            return assetServerHostHeader;
        }
    }

    [NonSerialized]
    private string _assetServerUrl;
    [NonSerialized]
    private List<string> _assetServerCachedDNSBackups;
    /// <summary>
    /// Differs from the other servers: index 0 is the CDN, and the domain lookup starts only when
    /// the CDN is empty or has been left. With an empty CDN the domain is used at once and the
    /// index jumps to 1.
    /// </summary>
    public string AssetServerUrl
    {
        get
        {
            //Initialize the asset server if we haven't already attempted it
            if (_assetServerUrl == null)
            {
                _assetServerUrl = assetServerCDN;

                if (string.IsNullOrEmpty(_assetServerUrl))
                {
                    _assetServerUrl = assetServerDomain;

                    BeginDNSResolution(assetServerDomain, delegate(List<string> newCache)
                    {
                        AssetServerCachedDNSBackups = newCache;
                    });

                    assetServerIndex = 1;
                }
            }

            return _assetServerUrl;
        }
    }
    public List<string> AssetServerCachedDNSBackups
    {
        get
        {
            if (_assetServerCachedDNSBackups == null)
            {
                _assetServerCachedDNSBackups = JsonSerializationUtility.Load<List<string>>(GetDnsFileName(assetServerDomain)) ?? new List<string>();
                _assetServerCachedDNSBackups.FisherYatesTripleShuffle();
            }

            return _assetServerCachedDNSBackups;
        }
        // A non-empty result resets the index to 1, the domain's slot, so the next error moves to
        // the first cached address at index 2.
        protected set
        {
            _assetServerCachedDNSBackups = value;

            JsonSerializationUtility.Save(GetDnsFileName(assetServerDomain), _assetServerCachedDNSBackups);

            _assetServerCachedDNSBackups.FisherYatesTripleShuffle();

            if (_assetServerCachedDNSBackups.Count > 0)
            {
                assetServerIndex = 1;
            }
        }
    }

    [NonSerialized]
    private List<string> _assetServerIPBackups;
    public List<string> AssetServerIPBackups
    {
        get
        {
            if (_assetServerIPBackups == null)
            {
                _assetServerIPBackups = new List<string>(assetServerIPBackups);
                _assetServerIPBackups.FisherYatesTripleShuffle();
            }

            return _assetServerIPBackups;
        }
    }

    [NonSerialized]
    private string _techTreeCache;
    /// <summary>
    /// Built once from the designation, so designation x gives /TechTreeStore-x.
    /// </summary>
    public string TechTreeCache
    {
        get
        {
            if (_techTreeCache == null)
            {
                _techTreeCache = string.Format("/TechTreeStore-{0}", techTreeCacheDesignation);
            }

            return _techTreeCache;
        }
    }

    /// <summary>
    /// Count rotations per server, with 0 for the initial address. Values past all backups keep
    /// growing, while IP lookups wrap with modulo.
    /// </summary>
    [NonSerialized]
    private int appServerIndex;
    [NonSerialized]
    private int subscriptionServerIndex;
    [NonSerialized]
    private int assetServerIndex;

    /// <returns>true if the failedUrl is determined failed, false if it was a url that isn't handled and should be passed up</returns>
    public bool OnAppServerConnectionError(string failedUrl)
    {
        // A report about an address other than the current one returns true without rotating, so a
        // late error from an address already left does not advance the index again. Reading
        // AppServerUrl here also performs its lazy start.
        if (failedUrl != AppServerUrl)
        {
            return true;
        }

        string lastUrl = AppServerUrl;
        appServerIndex++;

        Logging.LogError("{0}: Rotating app server to index: {1}", Logging.GetLogPrefix(this), appServerIndex);

        // Index 1 maps to the first cached DNS address. With 2 cached addresses and 3 IP backups,
        // indexes 1–2 pick the DNS entries, and indexes 3, 4, 5, 6 pick IPs 0, 1, 2, 0, cycling
        // on.
        int trueIndex = appServerIndex - 1;
        if (trueIndex < AppServerCachedDNSBackups.Count)
        {
            _appServerUrl = AppServerCachedDNSBackups[trueIndex];
            // False when the new address equals the old one, which happens if a backup repeats the
            // current address.
            return _appServerUrl != lastUrl;
        }
        else
        {
            trueIndex -= AppServerCachedDNSBackups.Count;
            if (AppServerIPBackups.Count > 0)
            {
                trueIndex = trueIndex % AppServerIPBackups.Count;
                _appServerUrl = AppServerIPBackups[trueIndex];
                return _appServerUrl != lastUrl;
            }
        }
        // Reached only when the DNS list is used up and there are no IP backups. The index has
        // still advanced.
        return false;
    }

    /// <returns>true if the failedUrl is determined failed, false if it was a url that isn't handled and should be passed up</returns>
    public bool OnSubscriptionServerConnectionError(string failedUrl, bool connectionEstablished)
    {
        if (failedUrl != SubscriptionServerUrl)
        {
            return true;
        }

        string lastUrl = SubscriptionServerUrl;
        subscriptionServerIndex++;

        Logging.LogError("{0}: Rotating subscription server to index: {1}", Logging.GetLogPrefix(this), subscriptionServerIndex);

        int trueIndex = subscriptionServerIndex - 1;
        if (trueIndex < SubscriptionServerCachedDNSBackups.Count)
        {
            _subscriptionServerUrl = SubscriptionServerCachedDNSBackups[trueIndex];
            return _subscriptionServerUrl != lastUrl;
        }
        else
        {
            trueIndex -= SubscriptionServerCachedDNSBackups.Count;
            if (SubscriptionServerIPBackups.Count > 0)
            {
                // Unlike the app server, IP backups are walked once. With 3 IPs, trueIndex 3
                // returns false unless connectionEstablished is true, which lets the cycle wrap.
                if (trueIndex < SubscriptionServerIPBackups.Count || connectionEstablished)
                {
                    trueIndex = trueIndex % SubscriptionServerIPBackups.Count;
                    _subscriptionServerUrl = SubscriptionServerIPBackups[trueIndex];
                    return _subscriptionServerUrl != lastUrl;
                }
            }
        }
        return false;
    }

    /// <returns>true if the failedUrl is determined failed, false if it was a url that isn't handled and should be passed up</returns>
    public bool OnAssetServerConnectionError(string failedUrl)
    {
        if (failedUrl != AssetServerUrl)
        {
            return true;
        }

        string lastUrl = AssetServerUrl;
        assetServerIndex++;

        Logging.LogError("{0}: Rotating asset server to index: {1}", Logging.GetLogPrefix(this), assetServerIndex);

        // Index 1 leaves the CDN for the domain and starts its lookup here, since AssetServerUrl
        // starts one only when the CDN is empty.
        if (assetServerIndex == 1)
        {
            _assetServerUrl = assetServerDomain;

            BeginDNSResolution(assetServerDomain, delegate(List<string> newCache)
            {
                AssetServerCachedDNSBackups = newCache;
            });

            return _assetServerUrl != lastUrl;
        }
        else
        {
            // The offset of 2 accounts for the CDN and the domain, so index 2 is the first cached
            // address.
            int trueIndex = assetServerIndex - 2;
            if (trueIndex < AssetServerCachedDNSBackups.Count)
            {
                _assetServerUrl = AssetServerCachedDNSBackups[trueIndex];
                return _assetServerUrl != lastUrl;
            }
            else
            {
                trueIndex -= AssetServerCachedDNSBackups.Count;
                if (AssetServerIPBackups.Count > 0)
                {
                    trueIndex = trueIndex % AssetServerIPBackups.Count;
                    _assetServerUrl = AssetServerIPBackups[trueIndex];
                    return _assetServerUrl != lastUrl;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// If the cdn is known to fail, use this to skip immediately to non-cdn
    /// </summary>
    public void SkipAssetServerCDN()
    {
        // Does nothing once rotation has passed the CDN, so it never moves the index backwards.
        if (assetServerIndex < 1)
        {
            assetServerIndex = 1;

            _assetServerUrl = assetServerDomain;

            BeginDNSResolution(assetServerDomain, delegate(List<string> newCache)
            {
                AssetServerCachedDNSBackups = newCache;
            });
        }
    }

    [NonSerialized]
    private string DNS_CACHE_PATH;
    private void OnEnable()
    {
        // Must run before GetDnsFileName, which fills the {0} slot with a host name. Unity calls
        // OnEnable when the asset loads.
        DNS_CACHE_PATH = Application.persistentDataPath + "/dns_cache/{0}.dns_cache";
    }
    /// <summary>
    /// A full URL contributes only its host. A bare domain makes Uri throw UriFormatException, and
    /// the domain is then used as is.
    /// </summary>
    private string GetDnsFileName(string domain)
    {
        string host = domain;
        try
        {
            var url = new Uri(domain);
            host = url.Host;
        }
        catch(UriFormatException) {}
        return string.Format(DNS_CACHE_PATH, host);
    }

    public void BeginDNSResolution(string serverDomain, Action<List<string>> onDNSSuccess)
    {
        try
        {
            // The action travels as the async state and is read back in GetDNSResolvedCallback. A
            // lookup that fails later is handled there, not here.
            Dns.BeginGetHostAddresses(serverDomain, new AsyncCallback(GetDNSResolvedCallback), onDNSSuccess);
        }
        catch (SocketException)
        {
            // A SocketException while starting is passed on with the domain as the failed URL, so
            // it rotates only if that domain is the current app server URL.
            OnAppServerConnectionError(serverDomain);
        }
    }
    /// <summary>
    /// A lookup failure is logged and leaves the cached backups as they are. An empty result still saves and
    /// assigns an empty list, which leaves the index unchanged.
    /// </summary>
    public void GetDNSResolvedCallback(IAsyncResult result)
    {
        var callback = (Action<List<string>>)result.AsyncState;
        IPAddress[] addresses;
        try
        {
            addresses = Dns.EndGetHostAddresses(result);
        }
        catch (Exception e)
        {
            Logging.LogError("{0}: DNS lookup failed: {1}", Logging.GetLogPrefix(this), e.Message);
            return;
        }
        // Each address becomes its text form. The callback then runs the matching property setter,
        // which saves the list and may reset the index.
        var setupList = new List<string>();
        if (addresses != null && addresses.Length > 0)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                setupList.Add(addresses[i].ToString());
            }
        }
        callback(setupList);
    }
}
