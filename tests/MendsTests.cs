using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GameServerStandIn;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The mends that a job rests on, through the game's own classes against the server stand-in: a call
/// marked needsUserId carries the signed-in user's id.
/// </summary>
[Collection("Engine")]
public class MendsTests : IDisposable
{
    private readonly string data = Path.Combine(Path.GetTempPath(), "mends-tests-" + Guid.NewGuid().ToString("N"));
    private readonly GameServer server;

    public MendsTests()
    {
        server = new GameServer(null, Path.Combine(data, "server-state.json"));
        server.Log = line => { };
        server.Start(0);
    }

    public void Dispose()
    {
        Engine.Reset();
        SingletonUtility.ClearSingletons();
        server.Stop();
        Directory.Delete(data, true);
    }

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

    [Fact]
    public void CallMarkedNeedsUserIdCarriesTheSignedInUsersId()
    {
        // path -> the user_id the request carried ("" when it carried none)
        var sent = new ConcurrentDictionary<string, string>();
        server.Route("game/resource/claim_recovery_resources/", r =>
        {
            sent["claim"] = r.Text("user_id", "");
            return Handlers.Answer();
        });
        server.Route("game/push_notification/gcm/track/", r =>
        {
            sent["track"] = r.Text("user_id", "");
            return Handlers.Answer();
        });
        server.Route("game/feedback/debug_info/", r =>
        {
            if (r.Text("debug_info") == "mends test")
            {
                sent["debug"] = r.Text("user_id", "");
            }
            return Handlers.Answer();
        });

        Engine.Reset();
        Engine.DataPath = data;
        Host.Program.Boot(Host.Settings.Load(), server.Port);
        Assert.True(RunUntil(() => SceneManager.GetSceneByName("Main").isLoaded && UserStore.Instance.gameUser != null),
            "the game did not sign in and reach Main");
        int userId = UserStore.Instance.gameUser.userId;

        ResourceManager.ClaimRecoveryResources(null);
        PushNotificationManager.TrackGCM(5, 1, 0, userId + 100);
        KrakenApplication.Instance.feedbackManager.SendDebugInfo("mends test");
        Assert.True(RunUntil(() => sent.Count == 3), "not every request reached the server");

        Assert.Equal(userId.ToString(), sent["claim"]);
        // A user id the caller gives is kept.
        Assert.Equal((userId + 100).ToString(), sent["track"]);
        // A call not marked needsUserId sends none.
        Assert.Equal("", sent["debug"]);
    }
}
