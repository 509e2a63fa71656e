using System;
using System.Collections.Generic;
using System.Linq;
using GameServerStandIn;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The city's jobs through the game's own services against the server stand-in: buildings,
/// land clearing, resources, troops, research and speedups.
/// </summary>
[Collection("Engine")]
public class JobsCityTests : IDisposable
{
    private readonly GameSession session = new GameSession();
    private readonly List<string> errors = new List<string>();

    public JobsCityTests()
    {
        session.BootToCity();
        Application.logMessageReceived += OnLog;
        FillNotificationStrings();
    }

    /// <summary>
    /// The notification strings asset holds one definition per toast and local notification kind
    /// (the enum's name as its placeholder text until real text is set); its content is not in the
    /// tree, so the blank asset the strings bundle gives gets those entries here.
    /// </summary>
    private static void FillNotificationStrings()
    {
        NotificationStringContainer strings = AssetStore.Instance.GetNotificationStrings(new object());
        strings.toastNotifications = Enum.GetValues(typeof(ToastType)).Cast<ToastType>().Distinct().Select(t => new ToastNotificationDefinition(t)).ToArray();
        strings.localNotifications = Enum.GetValues(typeof(LocalNotificationType)).Cast<LocalNotificationType>().Distinct().Select(t => new LocalNotificationDefinition(t)).ToArray();
        strings.ReconstructDictionaries();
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

    /// <summary>What went wrong on the way: the game's errors and the server's answers.</summary>
    private string Trace
    {
        get { lock (errors) return string.Join("\n", errors) + "\n--- server\n" + string.Join("\n", session.ServerLog); }
    }

    private JObject City
    {
        get { return session.Server.State.Accounts.Single().City; }
    }

    private double ServerAmount(int resource)
    {
        lock (session.Server.State)
        {
            return City["resources"][resource.ToString()].Value<double>("amount");
        }
    }

    private static GameObject Caller()
    {
        return new GameObject("requesting controller");
    }

    [Fact]
    public void UpgradingAFarmStartsItsConstructionAndTheSpeedupFinishesIt()
    {
        double gold = ServerAmount(1);

        LandService.ConstructionUpgrade(Caller(), 2);

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[2].construction != null, 20), Trace);
        Assert.Equal(2, LandStore.Instance.lands[2].construction.level);
        Assert.Equal(gold - 300, ServerAmount(1), 0);
        Assert.Equal(2, LandStore.Instance.GetConstructionLandID());

        var tracker = (ConstructionTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, 2);
        LandService.ConstructionSpeedup(Caller(), tracker);

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[2].construction == null, 20), Trace);
        Assert.Equal(2, LandStore.Instance.lands[2].userBuilding.level);
        Assert.Equal(2, RequirementStore.Instance.userRequirements[2002].level);
        Assert.True(BankStore.Instance.bankAccountAmounts[(int)BankAccountType.POINTS] < 100);
    }
}
