using System;
using System.Linq;
using GameServerStandIn;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The start, through the game's own classes against the server stand-in (in-process on a free
/// port): PreSplash, Splash, sign-in and account creation, the stores filled, Main, City and the
/// first polls; a second run that signs in to the account the first one created; resume and restart.
/// </summary>
[Collection("Engine")]
public class StartTests : IDisposable
{
    private readonly GameSession session = new GameSession();

    public void Dispose()
    {
        session.Dispose();
    }

    private static bool Loaded(string scene)
    {
        return SceneManager.GetSceneByName(scene).isLoaded;
    }

    [Fact]
    public void NewPlayerGetsFromPreSplashToTheCityWithTheSeedCityLoaded()
    {
        session.BootToCity();

        Account account = Assert.Single(session.Server.State.Accounts);
        Assert.True(session.Answered("game/auth/create_user/"));
        Assert.Equal(account.AccessToken, Singleton<BaseAuthStore>.Instance.accessToken);
        Assert.Equal(2, LandStore.Instance.townHallLevel);
        // The shipped tech tree (empty, version 0) loads, and the server's replaces it.
        Assert.Empty(session.LoggedExceptions);
        Assert.Equal(1, TechTreeStore.Instance.techTree.version);
        Assert.True(TechTreeStore.Instance.techTree.buildings.ContainsKey(1001));
        Assert.True(session.Answered("game/world/get_user_city"));
    }

    [Fact]
    public void TheCitysBackgroundAudioPlaysTheEventsOfTheShippedEventMap()
    {
        var unplayed = new System.Collections.Generic.List<string>();
        UnityEngine.Application.logMessageReceived += (condition, stackTrace, type) =>
        {
            if (condition.StartsWith("AudioController:") && (condition.Contains("ambience.master") || condition.Contains("No events hooks"))) unplayed.Add(condition);
        };

        // The city's ambience starts, takes its parameters and is ducked under the first alert.
        session.BootToCity();

        Assert.Empty(unplayed);
        Assert.Equal("event:/ambience/master", AudioController.Instance.GetEventDescription("ambience.master").Path);
    }

    [Fact]
    public void SecondRunSignsInToTheAccountTheFirstRunCreated()
    {
        session.Boot();
        Assert.True(GameSession.RunUntil(() => Loaded("Main")), "the first run did not reach Main");
        int userId = Assert.Single(session.Server.State.Accounts).UserId;
        session.Stop();
        session.ClearServerLog();

        session.Boot();
        Assert.True(GameSession.RunUntil(() => Loaded("Main")), "the second run did not reach Main");

        Account account = Assert.Single(session.Server.State.Accounts);
        Assert.Equal(userId, account.UserId);
        Assert.True(session.Answered("game/auth/login/"));
        Assert.False(session.Answered("game/auth/create_user/"));
        Assert.Equal(account.AccessToken, Singleton<BaseAuthStore>.Instance.accessToken);
    }

    [Fact]
    public void ResumingFromAPausePollsTheServerAgainAndGetsTheNoticesItMissed()
    {
        session.BootToCity();
        session.ClearServerLog();
        Account account = Assert.Single(session.Server.State.Accounts);

        Engine.SendApplicationPause(true);
        Assert.True(KrakenApplication.Instance.Pausing);
        // The pause sends the metrics gathered so far (the session's end among them).
        Assert.True(GameSession.RunUntil(() => session.ServerLog.Any(line => line.StartsWith("game/metrics/send_client_metrics/ ") && line.Contains("session_end")), 10), session.Trace);
        // A notice arrives on the server while the game is away, and no push tells of it.
        lock (session.Server.State) session.Server.State.AddNotice(account, 1, "While you were away");
        Engine.SendApplicationPause(false);

        Assert.False(KrakenApplication.Instance.Pausing);
        Assert.True(GameSession.RunUntil(() => session.Answered("game/poll/chat/") && session.Answered("game/poll/mail/"), 10), "no polls after the resume");
        Assert.True(GameSession.RunUntil(() => NoticeStore.Instance.lastId == account.Notices.Count, 10), session.Trace);
    }

    [Fact]
    public void TheGamesAnalyticsEventsReachTheServersMetricsPath()
    {
        session.BootToCity();

        JALMELIO.SharedAnalyticsManager.LogEvent("CityVisited", new System.Collections.Generic.Dictionary<string, object> { { "level", 2 } });

        Assert.True(GameSession.RunUntil(() => session.Answered("game/metrics/android/event/")
            && session.ServerLog.Any(line => line.StartsWith("game/metrics/android/event/ key=CityVisited__level_2 ")), 10), session.Trace);
    }

    [Fact]
    public void RestartGoesBackToTheFirstSceneAndSignsInAgainWithFreshStores()
    {
        session.Boot();
        Assert.True(GameSession.RunUntil(() => Loaded("Main")), "the first start did not reach Main");
        RemoteClient clientBefore = KrakenApplication.Instance.remoteClient;
        LandStore storeBefore = LandStore.Instance;
        session.ClearServerLog();

        KrakenApplication.Instance.Restart();

        Assert.True(GameSession.RunUntil(() => session.Answered("game/auth/login/") && Loaded("Main")), "the restart did not reach Main again");
        Assert.NotSame(clientBefore, KrakenApplication.Instance.remoteClient);
        Assert.NotSame(storeBefore, LandStore.Instance);
        Assert.Equal(2, LandStore.Instance.townHallLevel);
        Assert.False(session.Answered("game/auth/create_user/"));
    }
}
