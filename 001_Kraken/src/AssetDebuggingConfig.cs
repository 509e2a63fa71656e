/*
 * Sets the asset store debugging switches. The three editor bundle options are fixed off, and the
 * rest are read from KrakenConfig each time they are asked for.
 */
using JALMELIO;
using UnityEngine;

public class AssetDebuggingConfig : BaseAssetDebuggingConfig
{
	public static readonly AssetDebuggingConfig instance = new AssetDebuggingConfig();

	#region BaseAssetDebuggingConfig implements

	public override bool EDITOR_BUNDLE_RAW
    {
        get { return false; }
    }

	public override bool EDITOR_DOWNLOAD_BUNDLE
    {
        get { return false; }
    }

	public override bool EDITOR_DOWNLOAD_REMOTE_BUNDLE
    {
        get { return false; }
    }
	
	public override bool SUSPEND_BUNDLE
    {
        get { return KrakenConfig.Instance.assetStoreSuspendBundle; }
    }

	public override bool TRIM_BUNDLE_CALLER
    {
        // Always on inside the Unity editor, whatever the config says.
        get { return Application.isEditor || KrakenConfig.Instance.assetStoreTrimBundleCaller; }
    }

	public override bool DONT_UNLOAD_BUNDLE
    {
        get { return KrakenConfig.Instance.assetStoreDontUnloadBundle; }
    }

	public override bool LOGGING
    {
        get { return KrakenConfig.Instance.assetStoreLogging; }
    }

	public override bool IGNORE_REMOTE_BUNDLES
    {
        get { return KrakenConfig.Instance.assetStoreIgnoreRemoteBundles; }
    }

	#endregion
}
