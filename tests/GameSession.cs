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
/// One run of the game against the server stand-in (in-process on a free port), on a device whose data
/// is in a folder of its own: boots from the first scene as the host does, runs frames, and drops
/// everything when disposed. The tests of the jobs start from it.
/// </summary>
public sealed class GameSession : IDisposable
{
    public readonly string Data = Path.Combine(Path.GetTempPath(), "game-session-" + Guid.NewGuid().ToString("N"));
    public readonly GameServer Server;
    private readonly List<string> serverLog = new List<string>();

    public GameSession()
    {
        Server = new GameServer(null, Path.Combine(Data, "server-state.json"));
        Server.Log = line => { lock (serverLog) serverLog.Add(line); };
        Server.Start(0);
    }

    /// <summary>The exceptions the game logged since the last boot.</summary>
    public readonly List<string> LoggedExceptions = new List<string>();
    private readonly List<string> errors = new List<string>();

    /// <summary>The game's errors and exceptions on the main thread (with their stacks) since the City scene loaded.</summary>
    public string[] Errors
    {
        get { lock (errors) return errors.ToArray(); }
    }

    /// <summary>What went wrong on the way: the game's errors and the server's answers.</summary>
    public string Trace
    {
        get { return string.Join("\n", Errors) + "\n--- server\n" + string.Join("\n", ServerLog); }
    }

    /// <summary>Starts the game from its first scene, as the host does.</summary>
    public void Boot()
    {
        Engine.Reset();
        Engine.DataPath = Data;
        lock (LoggedExceptions) LoggedExceptions.Clear();
        UnityEngine.Application.logMessageReceivedThreaded += (condition, stackTrace, type) =>
        {
            if (type == UnityEngine.LogType.Exception) lock (LoggedExceptions) LoggedExceptions.Add(condition);
        };
        UnityEngine.Application.logMessageReceived += (condition, stackTrace, type) =>
        {
            if (type == UnityEngine.LogType.Error || type == UnityEngine.LogType.Exception) lock (errors) errors.Add(condition + "\n" + stackTrace);
        };
        Host.Program.Boot(Host.Settings.Load(), Server.Port);
    }

    /// <summary>
    /// Boots (taking the startup notice, if one is due) and runs until the City scene is loaded and its first polls are answered;
    /// the name dialog that the tutorial shows a new player is closed with its back button, unless it is asked for.
    /// </summary>
    public void BootToCity(bool startupNotice = false, bool nameDialog = false)
    {
        Boot();
        if (startupNotice)
        {
            AcceptStartupNotice();
        }
        if (!RunUntil(() => SceneManager.GetSceneByName("City").isLoaded && Answered("game/poll/notices/")))
        {
            throw new InvalidOperationException("the City scene did not load:\n" + string.Join("\n", ServerLog));
        }
        NameChangeDialogController dialog = null;
        if (!nameDialog && RunUntil(() => (dialog = UnityEngine.Object.FindObjectOfType<NameChangeDialogController>()) != null && dialog.gameObject.activeInHierarchy, 5))
        {
            dialog.OnBackButtonClicked();
            RunUntil(() => !dialog.gameObject.activeInHierarchy, 5);
        }
        lock (errors) errors.Clear();
    }

    /// <summary>Ends a run as quitting the app does: every object gone, every store and manager dropped.</summary>
    public void Stop()
    {
        Engine.Reset();
        SingletonUtility.ClearSingletons();
    }

    /// <summary>Runs frames (real time for the network, game time a frame at a time) until the condition holds.</summary>
    public static bool RunUntil(Func<bool> condition, double seconds = 60)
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

    /// <summary>The bottom HUD's realm button, unless the realm is shown already: the realm view, once its transition is over.</summary>
    public static void ToTheRealm()
    {
        NavigationController navigation = NavigationController.Instance;
        if (!navigation.inRealmView)
        {
            Assert.True(RunUntil(() => !navigation.inTransition, 20));
            KrakenScreenController.Instance.bottomHud.realmMenuButton.OnClick();
            Assert.True(RunUntil(() => navigation.currentState == NavigationController.NavigationState.IN_REALM && !navigation.inTransition, 30));
        }
    }

    /// <summary>A finger on the screen, a frame at each point: down at the first, moved to each next one, lifted at the last.</summary>
    public static void Touch(params UnityEngine.Vector2[] points)
    {
        for (int i = 0; i < points.Length; i++)
        {
            UnityEngine.TouchPhase phase = i == 0 ? UnityEngine.TouchPhase.Began : i == points.Length - 1 ? UnityEngine.TouchPhase.Ended : UnityEngine.TouchPhase.Moved;
            Engine.Touches(new UnityEngine.Touch { position = points[i], phase = phase });
            Engine.Tick(1f / 30f);
        }
    }

    /// <summary>A tap on a toggle (a dialog's tab): the engine's click on it.</summary>
    public static void Tap(UnityEngine.UI.Toggle toggle)
    {
        toggle.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
    }

    /// <summary>Taps OK on the startup notice, which the server shows once on a player's sign-in after the first.</summary>
    public static NotificationModalController AcceptStartupNotice()
    {
        NotificationModalController notice = null;
        if (!RunUntil(() => (notice = UnityEngine.Object.FindObjectOfType<NotificationModalController>()) != null && notice.okButton.gameObject.activeSelf, 30))
        {
            throw new InvalidOperationException("no startup notice shown");
        }
        notice.okButton.onClick.Invoke();
        return notice;
    }

    /// <summary>Waits until an object of the kind is shown (a dialog, a modal, a control).</summary>
    public static T Shown<T>() where T : UnityEngine.Object
    {
        T shown = null;
        if (!RunUntil(() => (shown = UnityEngine.Object.FindObjectOfType<T>()) != null, 5))
        {
            throw new InvalidOperationException(typeof(T).Name + " not shown");
        }
        return shown;
    }

    /// <summary>
    /// Collects the first feat (the Town Hall's), as the city goal's collect button does: it brings the
    /// Emberwing's egg with the ten shards that hatch it.
    /// </summary>
    public static void CollectTheFirstFeat()
    {
        QuestService.CollectQuest(new UnityEngine.GameObject("CityGoal"), Singleton<QuestStore>.Instance.FindQuest<CityQuest>(1), null);
        if (!RunUntil(() => Singleton<HeroStore>.Instance.userHeroes.GetValueOrDefault(1)?.unlocked == true, 20))
        {
            throw new InvalidOperationException("the first feat brought no egg");
        }
    }

    /// <summary>
    /// Collects the story quest's first part (the farm), as its HUD's collect button does once its bubble has
    /// popped up: it brings a wooden chest, an 8 hour shield and a teleport.
    /// </summary>
    public static void CollectTheStoryQuestsFirstPart()
    {
        StoryQuestHudController story = Shown<StoryQuestHudController>();
        if (!RunUntil(() => story.speechBubbleController.collectButton.gameObject.activeSelf && !story.speechBubbleController.enabled, 10))
        {
            throw new InvalidOperationException("the story quest's first part shows no collect button");
        }
        story.OnCollectButtonClick();
        if (!RunUntil(() => Singleton<ItemStore>.Instance.userItems.ContainsKey(1901000001), 20))
        {
            throw new InvalidOperationException("the story quest's first part brought no teleport");
        }
    }

    /// <summary>
    /// Buys the store's Dragon Hoard for jewels, as its contents' buy button does: twenty Emberwing
    /// shards, five roast boars, three Ember Claws and a Stone of Study.
    /// </summary>
    public static void BuyTheDragonHoard()
    {
        var products = Singleton<StoreStore>.Instance.localStoreProductDetails;
        bool bought = false;
        if (!RunUntil(() => products.ContainsKey("bundle.dragon"), 20))
        {
            throw new InvalidOperationException("the store holds no Dragon Hoard");
        }
        StoreService.BuyProduct(new UnityEngine.GameObject("Store"), products["bundle.dragon"], packet => bought = true, null);
        if (!RunUntil(() => bought, 20))
        {
            throw new InvalidOperationException("the Dragon Hoard was not bought");
        }
    }

    public string[] ServerLog
    {
        get { lock (serverLog) return serverLog.ToArray(); }
    }

    public void ClearServerLog()
    {
        lock (serverLog) serverLog.Clear();
    }

    /// <summary>Whether the server answered the path with 200.</summary>
    public bool Answered(string path)
    {
        return ServerLog.Any(line => line.StartsWith(path + " ", StringComparison.Ordinal) && line.Contains("-> 200"));
    }

    public void Dispose()
    {
        Stop();
        Server.Stop();
        Directory.Delete(Data, true);
    }
}
