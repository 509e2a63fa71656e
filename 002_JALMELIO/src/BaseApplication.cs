using System;
using UnityEngine;

/// <summary>
/// The application object every scene reaches: it lives from the first scene to the end of the
/// session (kept across scene loads), owns the remote client, and tells who the client is to the
/// server (bundle id, version, client id, channel). A game derives its own application from it.
/// </summary>
public abstract class BaseApplication : SingletonBehaviour<BaseApplication>
{
	[Tooltip("The distribution channel this build is published on, sent with every sign-in and subscription")]
	[SerializeField]
	private int channelId;

	public RemoteClient remoteClient { get; protected set; }

	/// <summary>
	/// The server endpoints of this build.
	/// </summary>
	public abstract RemoteClientConfiguration serverConfiguration { get; }

	public string BundleId
	{
		get { return Application.identifier; }
	}

	/// <summary>
	/// The app's version ("1.4.812"; its last part is the build number).
	/// </summary>
	public string Version
	{
		get { return Application.version; }
	}

	/// <summary>
	/// The version the client reports in its requests and sign-ins.
	/// </summary>
	public string ClientVersion
	{
		get { return Version; }
	}

	/// <summary>
	/// This installation of the client.
	/// </summary>
	public string ClientId
	{
		get { return SystemInfo.deviceUniqueIdentifier; }
	}

	public int ChannelId
	{
		get { return channelId; }
	}

	/// <summary>
	/// True between the engine's pause and resume messages.
	/// </summary>
	public bool Pausing { get; private set; }

	public event Action OnApplicationPaused;
	public event Action OnApplicationResumed;

	/// <summary>
	/// The first application object of the session stays; one that a later scene brings along is
	/// removed.
	/// </summary>
	protected virtual void Awake()
	{
		if (_instance != null && _instance != this)
		{
			Destroy(gameObject);
			return;
		}
		Instance = this;
		DontDestroyOnLoad(gameObject);
	}

	/// <summary>
	/// The engine's pause message, raised again as OnApplicationPaused / OnApplicationResumed for
	/// the stores and controllers that listen.
	/// </summary>
	protected virtual void OnApplicationPause(bool paused)
	{
		if (paused == Pausing)
		{
			return;
		}
		Pausing = paused;

		Action handler = paused ? OnApplicationPaused : OnApplicationResumed;
		if (handler != null)
		{
			handler();
		}
	}
}
