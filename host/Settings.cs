// The start: the game's settings as they ship (Resources/Config), pointed at the game server stand-in.
using System;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Loads the settings assets that ship with the game and links them as the editor links the
    /// assets (KrakenConfig's serverConfiguration is a reference to the RemoteClientConfiguration
    /// asset). The port the settings name can be changed: the app, subscription and asset servers
    /// are all the stand-in on 127.0.0.1.
    /// </summary>
    public static class Settings
    {
        public const string KRAKEN_CONFIG = "Config/KrakenConfig";
        public const string SERVER_CONFIGURATION = "Config/RemoteClientConfiguration";
        /// <summary>The same variable the server stand-in reads, so one setting moves both.</summary>
        public const string PORT_VARIABLE = "KRAKEN_SERVER_PORT";

        /// <summary>The port from KRAKEN_SERVER_PORT, else the one the shipped settings name.</summary>
        public static int Port(int fallback)
        {
            int port;
            return int.TryParse(Environment.GetEnvironmentVariable(PORT_VARIABLE), out port) && port > 0 ? port : fallback;
        }

        public static KrakenConfig Load()
        {
            KrakenConfig config = Resources.Load<KrakenConfig>(KRAKEN_CONFIG);
            RemoteClientConfiguration server = Resources.Load<RemoteClientConfiguration>(SERVER_CONFIGURATION);
            if (config == null || server == null)
            {
                throw new InvalidOperationException("The settings are missing from " + UnityEngine.StandIn.Engine.ResourcesPath);
            }
            config.serverConfiguration = server;
            return config;
        }

        /// <summary>Points the app, subscription and asset servers at 127.0.0.1 on the given port.</summary>
        public static void UsePort(RemoteClientConfiguration server, int port)
        {
            server.appServerDomain = "127.0.0.1";
            server.subscriptionServerDomain = "127.0.0.1";
            server.assetServerCDN = "127.0.0.1";
            server.assetServerDomain = "127.0.0.1";
            server.appServerInsecurePort = port;
            server.appServerSecurePort = 0;
            server.subscriptionServerPort = port;
            server.assetServerFormat = "http://{0}:" + port + "/{1}";
        }
    }
}
