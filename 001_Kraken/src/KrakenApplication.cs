using System.Collections;
using System.Collections.Generic;
using JALMELIO.Observation;
using JALMELIO.Utility;
using Metrics;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The game's application object. It comes with the Splash scene and stays for the whole session:
/// it installs the game's settings, builds the remote client on them, makes the stores (each one
/// registers its response hooks as it is built, so they must all exist before the first answer
/// arrives), and runs the subscription WebSocket, scene loads and restarts.
/// </summary>
public class KrakenApplication : BaseApplication
{
	/// <summary>
	/// Seconds between attempts to open the subscription again after it dropped.
	/// </summary>
	private static readonly float RECONNECT_DELAY_INITIAL = 1f;
	private static readonly float RECONNECT_DELAY_FACTOR = 2f;
	private static readonly float RECONNECT_DELAY_MAX = 30f;

	[Header("Settings")]
	public KrakenConfig config;

	public FeedbackManager feedbackManager;
	public KrakenClientMetrics clientMetrics;
	public ClientLoadTimeMetricsController loadTimeMetrics;

	private ObserverController observerController;
	private readonly ExponentialBackoff reconnectBackoff = new ExponentialBackoff(RECONNECT_DELAY_INITIAL, RECONNECT_DELAY_FACTOR, RECONNECT_DELAY_MAX);
	private Coroutine reconnectCoroutine;

	public new static KrakenApplication Instance
	{
		get { return BaseApplication.Instance as KrakenApplication; }
	}

	public override RemoteClientConfiguration serverConfiguration
	{
		get { return KrakenConfig.Instance.serverConfiguration; }
	}

	protected override void Awake()
	{
		base.Awake();
		if (Instance != this)
		{
			return;
		}
		Initialize();
	}

	/// <summary>
	/// The session's parts, built at start and again on a restart.
	/// </summary>
	private void Initialize()
	{
		KrakenConfig.Instance = config;
		JsonSerializationUtility.UseServerNamingByDefault();

		// A configuration without a secure port talks plain HTTP on the insecure one.
		remoteClient = new SessionRemoteClient(serverConfiguration, serverConfiguration.appServerSecurePort > 0);
		feedbackManager = new FeedbackManager(remoteClient);
		clientMetrics = new KrakenClientMetrics();
		// The metrics flush on the coroutine runner, which they look up without making it: it is made here.
		_ = CoroutineRunner.Instance;
		loadTimeMetrics = new ClientLoadTimeMetricsController();

		AuthManager.Initialize();
		AnalyticsManager.Initialize();
		InitializeStores();

		observerController = new ObserverController();
		observerController.AddObserver(new GameStateObserver());
		observerController.StartObservation();
	}

	/// <summary>
	/// Builds every store now, so that each has registered its response hooks before the sign-in
	/// answer (which carries all of them) arrives, and loads the tech tree the device has.
	/// </summary>
	private void InitializeStores()
	{
		_ = Singleton<BaseAuthStore>.Instance;
		_ = PreferenceStore.Instance;
		_ = Singleton<ConfigStore>.Instance;
		_ = Singleton<TimeSyncStore>.Instance;
		_ = Singleton<ConnectivityStore>.Instance;
		_ = UserStore.Instance;
		Singleton<TechTreeStore>.Instance.Initialize();
		_ = AssetStore.Instance;

		_ = Singleton<BankStore>.Instance;
		_ = Singleton<LandStore>.Instance;
		_ = Singleton<NoticeStore>.Instance;
		_ = Singleton<ResourceStore>.Instance;
		_ = Singleton<TroopStore>.Instance;
		_ = Singleton<GroupStore>.Instance;
		_ = Singleton<ChatStore>.Instance;
		_ = Singleton<QuestStore>.Instance;
		_ = Singleton<DurationQuestStore>.Instance;
		_ = Singleton<RequirementStore>.Instance;
		_ = Singleton<RealmStore>.Instance;
		_ = Singleton<ItemStore>.Instance;
		_ = Singleton<AttributeStore>.Instance;
		_ = Singleton<CombatStore>.Instance;
		_ = Singleton<HeroStore>.Instance;
		_ = Singleton<EquipmentStore>.Instance;
		_ = Singleton<ChestStore>.Instance;
		_ = Singleton<ClanRewardStore>.Instance;
		_ = Singleton<CompetitionStore>.Instance;
		_ = Singleton<ConversationStore>.Instance;
		_ = AllyStore.Instance;
		_ = Singleton<MailStore>.Instance;
		_ = Singleton<TutorialStore>.Instance;
		_ = Singleton<TimerStore>.Instance;
		_ = Singleton<StoreStore>.Instance;
		_ = Singleton<UnfoldingStore>.Instance;
	}

	/// <summary>
	/// Called once the sign-in answer has been handed to the stores.
	/// </summary>
	public void OnLogin()
	{
		observerController.StartLateObservation();
		clientMetrics.StartFlushRoutine();
	}

	/// <summary>
	/// Back from a pause, the signed-in game asks for what it missed: the notices after the last one
	/// it has, the quests and competitions changed since it last heard (the answer's game state
	/// reaches the stores through their hooks).
	/// </summary>
	protected override void OnApplicationPause(bool paused)
	{
		bool resuming = !paused && Pausing;
		base.OnApplicationPause(paused);
		if (resuming && Singleton<BaseAuthStore>.Instance.isLoggedIn)
		{
			AuthManager.ResumeConnection<LoginPacket>(Singleton<NoticeStore>.Instance.lastId, Singleton<QuestStore>.Instance.lastUpdated,
				Singleton<CompetitionStore>.Instance.competitionInstances.Keys, Singleton<CompetitionStore>.Instance.lastInstanceUpdatedDate, null);
		}
	}

	/// <summary>
	/// Loads a scene from the application object, which outlives the scene that asks, and reports
	/// how long the load took.
	/// </summary>
	public void ApplicationLoadScene(string sceneName, LoadSceneMode mode)
	{
		StartCoroutine(LoadSceneCoroutine(sceneName, mode));
	}

	private IEnumerator LoadSceneCoroutine(string sceneName, LoadSceneMode mode)
	{
		TimingMetricContext context = new TimingMetricContext();
		context.name = "transition_times.load_" + sceneName.ToLowerInvariant();
		loadTimeMetrics.StartContext(ref context);

		yield return SceneManager.LoadSceneAsync(sceneName, mode);

		loadTimeMetrics.EndContext(ref context);
	}

	#region Subscription

	/// <summary>
	/// Opens the subscription WebSocket with the signed-in user's token.
	/// </summary>
	public void StartSubscription()
	{
		StopReconnecting();
		remoteClient.Connect(OnSubscriptionConnected, OnSubscriptionDisconnected);
	}

	/// <summary>
	/// Closes the subscription WebSocket; with reconnect it is opened again after a delay.
	/// </summary>
	public void StopSubscription(bool reconnect)
	{
		if (!reconnect)
		{
			StopReconnecting();
		}
		remoteClient.Disconnect(reconnect);
		Singleton<ConnectivityStore>.Instance.UpdateSubscriptionConnectivity(false);
		if (reconnect)
		{
			ScheduleReconnect();
		}
	}

	public void RestartSubscription(bool reconnect)
	{
		remoteClient.Disconnect(reconnect);
		StartSubscription();
	}

	private void OnSubscriptionConnected()
	{
		reconnectBackoff.Reset();
		Singleton<ConnectivityStore>.Instance.UpdateSubscriptionConnectivity(true);
	}

	/// <summary>
	/// A drop that nobody asked for (the client still wants to be connected) is retried with a
	/// growing delay.
	/// </summary>
	private void OnSubscriptionDisconnected()
	{
		Singleton<ConnectivityStore>.Instance.UpdateSubscriptionConnectivity(false);
		if (remoteClient.Reconnecting)
		{
			ScheduleReconnect();
		}
	}

	private void ScheduleReconnect()
	{
		if (reconnectCoroutine == null)
		{
			reconnectCoroutine = StartCoroutine(ReconnectCoroutine());
		}
	}

	private IEnumerator ReconnectCoroutine()
	{
		float delay = reconnectBackoff.Current;
		reconnectBackoff.MoveNext();
		Logging.Log("{0}: Opening the subscription again in {1} s", Logging.GetLogPrefix(this), delay);
		yield return new WaitForSecondsRealtime(delay);
		reconnectCoroutine = null;
		if (Singleton<BaseAuthStore>.Instance.isLoggedIn)
		{
			StartSubscription();
		}
	}

	private void StopReconnecting()
	{
		if (reconnectCoroutine != null)
		{
			StopCoroutine(reconnectCoroutine);
			reconnectCoroutine = null;
		}
	}

	#endregion

	/// <summary>
	/// Starts the game over: closes the subscription, drops what the old remote client still has on
	/// its way (its queued answers and its hooks, so none reaches the new run's stores), drops every
	/// store and manager singleton, builds the session's parts anew and loads the first scene. This
	/// object stays; the one the Splash scene brings removes itself.
	/// </summary>
	public void Restart()
	{
		Logging.Log("{0}: Restarting", Logging.GetLogPrefix(this));
		StopReconnecting();
		remoteClient.Disconnect(false);
		((SessionRemoteClient)remoteClient).DropAnswers();
		observerController.StopObservation();
		SingletonUtility.ClearSingletons();
		Initialize();
		SceneManager.LoadScene(0);
	}

	/// <summary>
	/// The game's remote client for one run of the session: a restart drops the answers it still has
	/// on their way, as their success and failure callbacks and the response hooks they carry.
	/// </summary>
	private sealed class SessionRemoteClient : KrakenRemoteClient
	{
		private volatile bool dropped;

		public SessionRemoteClient(RemoteClientConfiguration hostConfig, bool secure) : base(hostConfig, secure)
		{
		}

		public override void PostHttp(string path, Dictionary<string, object> data, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure, bool retry = false, int overwriteTimeout = 0)
		{
			RemoteSuccessCallback<JObject> runSuccess = success == null ? null : (RemoteSuccessCallback<JObject>)(answer => { if (!dropped) success(answer); });
			RemoteFailureCallback<JObject> runFailure = failure == null ? null : (RemoteFailureCallback<JObject>)((answer, message) => { if (!dropped) failure(answer, message); });
			base.PostHttp(path, data, runSuccess, runFailure, retry, overwriteTimeout);
		}

		/// <summary>
		/// From now on no answer of this client calls back, and its hooks (those an answer already
		/// queued for the main thread holds too) have no callbacks left.
		/// </summary>
		public void DropAnswers()
		{
			dropped = true;
			foreach (Dictionary<string, Dictionary<object, IResponseHookMeta>> hooksByKey in new[] { responseHooks, metaHooks })
			{
				foreach (Dictionary<object, IResponseHookMeta> hooks in hooksByKey.Values)
				{
					foreach (IResponseHookMeta hook in hooks.Values)
					{
						hook.GetType().GetField("dataCallback").SetValue(hook, null);
						hook.GetType().GetField("postDataCallback").SetValue(hook, null);
					}
				}
			}
		}
	}
}
