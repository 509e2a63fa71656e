// The start: does the engine's part for the game (settings, scenes, first scene, frame loop) on the engine stand-in.
using System;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using System.IO;
using System.Threading;
using GameServerStandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace Host
{
    public static class Program
    {
        private const float FRAME_SECONDS = 1f / 30f;

        /// <summary>
        /// Options: --seconds N (stop after N seconds; default: until Ctrl-C), --data DIR (the
        /// device's persistent data, PlayerPrefs included; default host/run), --port N (or
        /// KRAKEN_SERVER_PORT), --no-server (use a game server stand-in that is already running;
        /// otherwise one is started in this process, keeping its accounts in the data folder).
        /// </summary>
        public static int Main(string[] args)
        {
            double seconds = double.PositiveInfinity;
            string data = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "run"));
            int port = 0;
            bool startServer = true;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--seconds": seconds = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
                    case "--data": data = Path.GetFullPath(args[++i]); break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--no-server": startServer = false; break;
                    default:
                        Console.Error.WriteLine("usage: Host [--seconds N] [--data DIR] [--port N] [--no-server]");
                        return 2;
                }
            }

            Directory.CreateDirectory(data);
            Engine.DataPath = data;
            KrakenConfig config = Settings.Load();
            port = port > 0 ? port : Settings.Port(config.serverConfiguration.appServerInsecurePort);

            GameServer server = null;
            if (startServer)
            {
                server = new GameServer(null, Path.Combine(data, "server-state.json"));
                server.Start(port);
                Console.WriteLine("[host] game server stand-in on " + server.Url);
            }

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };

            Boot(config, port);
            Run(seconds, stop);

            Engine.Quit();
            PlayerPrefs.Save();
            if (server != null)
            {
                server.Stop();
            }
            Console.WriteLine("[host] stopped");
            return 0;
        }

        /// <summary>
        /// Points the settings at the server stand-in on 127.0.0.1:port, registers the scenes and
        /// loads the first one, as the engine does at start.
        /// </summary>
        public static void Boot(KrakenConfig config, int port)
        {
            Settings.UsePort(config.serverConfiguration, port);
            Scenes.Register(config);
            SceneManager.sceneLoaded += (scene, mode) => Debug.Log("[host] scene " + scene.name + " loaded (" + mode + ")");
            SceneManager.LoadScene(Scenes.FirstScene);
        }

        /// <summary>The frame loop: about 30 frames a second in real time, until stopped or the game quits.</summary>
        private static void Run(double seconds, ManualResetEventSlim stop)
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!stop.IsSet && !Engine.HasQuit && clock.Elapsed.TotalSeconds < seconds)
            {
                double now = clock.Elapsed.TotalSeconds;
                Engine.Tick((float)(now - last));
                last = now;
                double spare = FRAME_SECONDS - (clock.Elapsed.TotalSeconds - now);
                if (spare > 0)
                {
                    stop.Wait(TimeSpan.FromSeconds(spare));
                }
            }
        }
    }
}
