using System.Collections.Generic;

/// <summary>
/// The server's list of asset bundles (key "asset_bundle_config"): the bundle set version, whether
/// to skip the CDN, and for each bundle the asset names it holds (exact names, or prefixes ending
/// in '*', see AssetBundleUtility). Bundles named in delayedBundles are fetched only when the game
/// first needs them (the realm); the rest before the game starts.
/// </summary>
public class AssetBundleConfig
{
	public string version;
	public bool skipCdn;
	public Dictionary<string, List<string>> bundles = new Dictionary<string, List<string>>();
	public List<string> delayedBundles = new List<string>();
}
