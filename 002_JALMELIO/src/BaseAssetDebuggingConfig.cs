using UnityEngine;

/// <summary>
/// Every switch defaults to false; a project turns features on by subclassing and replacing
/// Instance.
/// </summary>
public class BaseAssetDebuggingConfig
{
	/// <summary>
	/// directly load asset from bundle folder
	/// </summary>
	public virtual bool EDITOR_BUNDLE_RAW
	{
		get { return false; }
	}

	/// <summary>
	/// enable bundle download from unity tools
	/// </summary>
	public virtual bool EDITOR_DOWNLOAD_BUNDLE
	{
		get { return false; }
	}

	/// <summary>
	/// download remote - stimulate device behavior
	/// </summary>
	public virtual bool EDITOR_DOWNLOAD_REMOTE_BUNDLE
	{
		get { return false; }
	}

	/// <summary>
	/// suspend bundles
	/// </summary>
	public virtual bool SUSPEND_BUNDLE
	{
		get { return false; }
	}

	/// <summary>
	/// always trim bundle callers
	/// </summary>
	public virtual bool TRIM_BUNDLE_CALLER
	{
		get { return false; }
	}


	/// <summary>
	/// never unload bundles
	/// </summary>
	public virtual bool DONT_UNLOAD_BUNDLE
	{
		get { return false; }
	}

	/// <summary>
	/// enable logging for asset bundle
	/// </summary>
	public virtual bool LOGGING
	{
		get { return false; }
	}

	/// <summary>
	/// remote bundles will be ignored
	/// </summary>
	public virtual bool IGNORE_REMOTE_BUNDLES
	{
		get { return false; }
	}


	/// <summary>
	/// Mutable static so a subclass instance can be assigned at startup; readers see whichever
	/// instance is set when they read it.
	/// </summary>
	public static BaseAssetDebuggingConfig Instance = new BaseAssetDebuggingConfig();
}
