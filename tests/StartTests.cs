using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GameServerStandIn;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The start, through the game's own classes against the server stand-in (in-process on a free
/// port): PreSplash, Splash, sign-in and account creation, the stores filled, Main, City and the
/// first polls; and a second run that signs in to the account the first one created.
/// </summary>
[Collection("Engine")]
public class StartTests : IDisposable
{
    private readonly string data = Path.Combine(Path.GetTempPath(), "start-tests-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> serverLog = new List<string>();
    private readonly GameServer server;

    public StartTests()
    {
        server = new GameServer(null, Path.Combine(data, "server-state.json"));
        server.Log = line => { lock (serverLog) serverLog.Add(line); };
        server.Start(0);
    }

    public void Dispose()
    {
        Stop();
        server.Stop();
        Directory.Delete(data, true);
    }

    /// <summary>One run of the game from its first scene on a device whose data is in the data folder.</summary>
    private void Boot()
    {
        Engine.Reset();
        Engine.DataPath = data;
        Host.Program.Boot(Host.Settings.Load(), server.Port);
    }

    /// <summary>Ends a run as quitting the app does: every object gone, every store and manager dropped.</summary>
    private static void Stop()
    {
        Engine.Reset();
        SingletonUtility.ClearSingletons();
    }

    /// <summary>Runs frames (real time for the network, game time a frame at a time) until the condition holds.</summary>
    private static bool RunUntil(Func<bool> condition, double seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Engine.Tick(1f / 30f);
            if (condition())
            {
                return true;
            }
            Thread.Sleep(5);
        }
        return false;
    }

    private bool Logged(string path)
    {
        lock (serverLog)
        {
            return serverLog.Any(line => line.StartsWith(path + " ", StringComparison.Ordinal) && line.Contains("-> 200"));
        }
    }

    [Fact]
    public void NewPlayerGetsFromPreSplashToTheCityWithTheSeedCityLoaded()
    {
        Boot();

        Assert.True(RunUntil(() => SceneManager.GetSceneByName("City").isLoaded && Logged("game/poll/notices/")),
            "the City scene did not load: " + string.Join("\n", serverLog));

        Account account = Assert.Single(server.State.Accounts);
        Assert.True(Logged("game/auth/create_user/"));
        Assert.Equal(account.AccessToken, Singleton<BaseAuthStore>.Instance.accessToken);
        Assert.Equal(2, LandStore.Instance.townHallLevel);
        Assert.NotNull(TechTreeStore.Instance.techTree);
        Assert.True(Logged("game/world/get_user_city"));
    }

    [Fact]
    public void SecondRunSignsInToTheAccountTheFirstRunCreated()
    {
        Boot();
        Assert.True(RunUntil(() => SceneManager.GetSceneByName("Main").isLoaded), "the first run did not reach Main");
        int userId = Assert.Single(server.State.Accounts).UserId;
        Stop();
        lock (serverLog)
        {
            serverLog.Clear();
        }

        Boot();
        Assert.True(RunUntil(() => SceneManager.GetSceneByName("Main").isLoaded), "the second run did not reach Main");

        Account account = Assert.Single(server.State.Accounts);
        Assert.Equal(userId, account.UserId);
        Assert.True(Logged("game/auth/login/"));
        Assert.False(Logged("game/auth/create_user/"));
        Assert.Equal(account.AccessToken, Singleton<BaseAuthStore>.Instance.accessToken);
    }

    [Fact]
    public void ResumingFromAPausePollsTheServerAgain()
    {
        Boot();
        Assert.True(RunUntil(() => SceneManager.GetSceneByName("City").isLoaded && Logged("game/poll/chat/")), "the City scene did not load");
        lock (serverLog)
        {
            serverLog.Clear();
        }

        Engine.SendApplicationPause(true);
        Assert.True(KrakenApplication.Instance.Pausing);
        Engine.SendApplicationPause(false);

        Assert.False(KrakenApplication.Instance.Pausing);
        Assert.True(RunUntil(() => Logged("game/poll/chat/") && Logged("game/poll/mail/"), 10), "no polls after the resume");
    }

    [Fact]
    public void RestartGoesBackToTheFirstSceneAndSignsInAgainWithFreshStores()
    {
        Boot();
        Assert.True(RunUntil(() => SceneManager.GetSceneByName("Main").isLoaded), "the first start did not reach Main");
        RemoteClient clientBefore = KrakenApplication.Instance.remoteClient;
        LandStore storeBefore = LandStore.Instance;
        lock (serverLog)
        {
            serverLog.Clear();
        }

        KrakenApplication.Instance.Restart();

        Assert.True(RunUntil(() => Logged("game/auth/login/") && SceneManager.GetSceneByName("Main").isLoaded), "the restart did not reach Main again");
        Assert.NotSame(clientBefore, KrakenApplication.Instance.remoteClient);
        Assert.NotSame(storeBefore, LandStore.Instance);
        Assert.Equal(2, LandStore.Instance.townHallLevel);
        Assert.False(Logged("game/auth/create_user/"));
    }
}
