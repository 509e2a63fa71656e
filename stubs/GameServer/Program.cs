// The game server stand-in as a program: serves 127.0.0.1 until Ctrl-C.
using System;
using System.Threading;

namespace GameServerStandIn
{
    public static class Program
    {
        public const string PORT_VARIABLE = "KRAKEN_SERVER_PORT";
        public const int DEFAULT_PORT = 8765;

        /// <summary>
        /// Options: --port N (or the KRAKEN_SERVER_PORT variable; default 8765), --seed FILE (default
        /// seed.json beside the program), --state FILE (keeps the accounts between runs).
        /// </summary>
        public static int Main(string[] args)
        {
            int port = DEFAULT_PORT;
            int.TryParse(Environment.GetEnvironmentVariable(PORT_VARIABLE), out port);
            port = port > 0 ? port : DEFAULT_PORT;
            string seed = null;
            string statePath = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--seed": seed = args[i + 1]; break;
                    case "--state": statePath = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("usage: GameServer [--port N] [--seed FILE] [--state FILE]");
                        return 2;
                }
            }

            var server = new GameServer(seed, statePath);
            server.Start(port);
            Console.WriteLine("Game server stand-in listening on " + server.Url);

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();
            server.Stop();
            return 0;
        }
    }
}
