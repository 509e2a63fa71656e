using System.Collections.Generic;

/// <summary>
/// Where and how asset bundles are fetched and kept. A game names its asset server and limits.
/// </summary>
public abstract class BaseAssetConfig
{
	/// <summary>
	/// How the game's bundles are built (their source folders and the meta bundle's files).
	/// </summary>
	protected abstract BaseAssetBuildConfig GetAssetBuildConfig();

	/// <summary>
	/// Base URL of the bundle set; a bundle is fetched from ASSET_SERVER_URL/bundleName.
	/// </summary>
	public abstract string ASSET_SERVER_URL { get; }

	/// <summary>
	/// The server configuration whose asset server addresses are tried in turn on failures.
	/// </summary>
	public abstract RemoteClientConfiguration ASSET_SERVER_CONFIG { get; }

	/// <summary>
	/// Folder under the persistent data path that holds the downloaded bundles.
	/// </summary>
	public virtual string DOWNLOADED_BUNDLE_RELATIVE_BASE_PATH
	{
		get { return "AssetBundles"; }
	}

	/// <summary>
	/// Free space (MB) the first download needs on the device.
	/// </summary>
	public virtual float PRE_GAME_DOWNLOAD_CAPACITY
	{
		get { return 0f; }
	}

	/// <summary>
	/// Seconds a bundle nobody uses stays loaded.
	/// </summary>
	public virtual float BUNDLE_STALE_TIME_LIMIT
	{
		get { return 0f; }
	}

	/// <summary>
	/// Seconds between checks for bundles nobody uses.
	/// </summary>
	public virtual float CALLER_TRIM_TIME_INTERVAL
	{
		get { return 1f; }
	}

	/// <summary>
	/// Memory (MB) above which unused bundles are unloaded at once.
	/// </summary>
	public virtual float MEMORY_PRESSURE_LIMIT
	{
		get { return float.MaxValue; }
	}

	/// <summary>
	/// Bundle variants to take when a bundle has several, best first.
	/// </summary>
	public virtual List<string> OVERRIDE_PREFERRED_BUNDLE_VARIANTS
	{
		get { return new List<string>(); }
	}

	/// <summary>
	/// Bundle variants to avoid.
	/// </summary>
	public virtual List<string> OVERRIDE_UNDESIRABLE_BUNDLE_VARIANTS
	{
		get { return new List<string>(); }
	}

	/// <summary>
	/// Whether to fetch from the asset server's own domain instead of its CDN.
	/// </summary>
	public virtual bool SKIP_CDN
	{
		get { return false; }
	}
}
