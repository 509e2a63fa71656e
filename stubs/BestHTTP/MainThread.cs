// Part of the BestHTTP stand-in: hands callbacks to the engine's main thread, as BestHTTP does from
// its per-frame update.
using System;

namespace BestHTTP
{
    internal static class MainThread
    {
        public static void Post(Action action)
        {
            action();
        }
    }
}
