using System;
using System.Collections.Generic;
using System.Linq;
using GameServerStandIn;
using UnityEngine;
using Xunit;

/// <summary>
/// The jobs' dialogs and timer displays as the game's UI opens them (blank prefab content, art a
/// blank placeholder), through to the server stand-in.
/// </summary>
[Collection("Engine")]
public class JobsUiTests : IDisposable
{
    private readonly GameSession session = new GameSession();
    private readonly List<string> errors = new List<string>();

    public JobsUiTests()
    {
        session.BootToCity();
        Application.logMessageReceived += OnLog;
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        session.Dispose();
    }

    private void OnLog(string message, string stackTrace, LogType type)
    {
        if (type == LogType.Error || type == LogType.Exception)
        {
            lock (errors) errors.Add(message + "\n" + stackTrace);
        }
    }

    private string Trace
    {
        get { lock (errors) return string.Join("\n", errors) + "\n--- server\n" + string.Join("\n", session.ServerLog); }
    }

    private static T Shown<T>() where T : UnityEngine.Object
    {
        T shown = null;
        Assert.True(GameSession.RunUntil(() => (shown = UnityEngine.Object.FindObjectOfType<T>()) != null, 5));
        return shown;
    }

    /// <summary>Another player's city at (x, y), in view on the realm map.</summary>
    private Site RivalCity(int x, int y)
    {
        Account rival;
        lock (session.Server.State)
        {
            rival = session.Server.State.CreateAccount("Rival");
            Jobs.RealmOf(rival)["x"] = x;
            Jobs.RealmOf(rival)["y"] = y;
        }
        var range = new RealmRange { Left = x - 3, Right = x + 3, Bottom = y - 3, Top = y + 3 };
        Assert.True(SingletonBehaviour<PollController>.Instance.PerformWorldPoll(range, true));
        var key = RealmObject.GetObjectKey((int)SiteType.USER_CITY, rival.UserId);
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.sites.ContainsKey(key), 10), Trace);
        return RealmStore.Instance.sites[key];
    }

    [Fact]
    public void TheMarchDialogOpensOnARivalsCityAndItsAttackSetsOut()
    {
        Site own = RealmStore.Instance.UserCitySite;
        Site target = RivalCity(own.x + 2, own.y);

        // As the realm's site menu opens it for an attack.
        KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(SetupMarchDialogController.Mode.SITE, target, MarchType.USER_OFFENSIVE_STATIC);
        SetupMarchDialogController dialog = Shown<SetupMarchDialogController>();
        ulong before = Singleton<TroopStore>.Instance.cityTroops[5001];

        // The spearmen's row picks 100 of them, and the attack button sends the march.
        dialog.UpdateSelectedTroop(TechTreeStore.Instance.techTree.troops[5001], 100);
        dialog.OnAttackPressed();

        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.userMarches.Values.Any(m => m.destinationSiteObjectId == target.objectId), 10), Trace);
        March march = RealmStore.Instance.userMarches.Values.Single(m => m.destinationSiteObjectId == target.objectId);
        Assert.Equal(MarchType.USER_OFFENSIVE_STATIC, march.marchType);
        Assert.Equal(before - 100, Singleton<TroopStore>.Instance.cityTroops[5001]);

        Assert.True(errors.Count == 0, Trace);

        // Sent: the dialog closes to follow the march on the realm map.
        Assert.True(GameSession.RunUntil(() => dialog == null || !dialog.gameObject.activeInHierarchy, 5));
        Assert.False(SingletonBehaviour<NavigationController>.Instance.inCityView);
    }
}
