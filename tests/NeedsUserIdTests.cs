using System;
using System.Collections.Concurrent;
using GameServerStandIn;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// The game's remote calls through its own classes against the server stand-in: a call marked
/// needsUserId carries the signed-in user's id.
/// </summary>
[Collection("Engine")]
public class NeedsUserIdTests
{
    [Fact]
    public void CallMarkedNeedsUserIdCarriesTheSignedInUsersId()
    {
        using var session = new GameSession();
        GameServer server = session.Server;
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
            if (r.Text("debug_info") == "needsUserId test")
            {
                sent["debug"] = r.Text("user_id", "");
            }
            return Handlers.Answer();
        });

        session.Boot();
        Assert.True(GameSession.RunUntil(() => SceneManager.GetSceneByName("Main").isLoaded && UserStore.Instance.gameUser != null),
            "the game did not sign in and reach Main");
        int userId = UserStore.Instance.gameUser.userId;

        ResourceManager.ClaimRecoveryResources(null);
        PushNotificationManager.TrackGCM(5, 1, 0, userId + 100);
        KrakenApplication.Instance.feedbackManager.SendDebugInfo("needsUserId test");
        Assert.True(GameSession.RunUntil(() => sent.Count == 3), "not every request reached the server");

        Assert.Equal(userId.ToString(), sent["claim"]);
        // A user id the caller gives is kept.
        Assert.Equal((userId + 100).ToString(), sent["track"]);
        // A call not marked needsUserId sends none.
        Assert.Equal("", sent["debug"]);
    }
}
