/*
 * Supplies fixed build settings for asset bundles: the source and output folder names, the meta
 * bundle name, the meta file names, and a rule for which asset names get mapped.
 */
using UnityEngine;

public class AssetBuildConfig : BaseAssetBuildConfig
{
	public static readonly AssetBuildConfig instance = new AssetBuildConfig();

    #region BaseAssetBuildConfig implements

    /// <summary>
    /// An asset is mappable when the text before its first underscore is wrapped in square
    /// brackets. For example, [ui]_button and [ui] match, but button_[ui] does not.
    /// </summary>
    public override bool IsMappableAsset(string assetName)
	{
		char[] splitSubPath = {'_'};
		string[] sections = assetName.Split(splitSubPath);
		if (sections.Length == 0)
			return false;
		string first = sections[0];
		if (first.StartsWith("[") && first.EndsWith("]"))
			return true;
		return false;
	}

	#endregion
	
	#region build config

	public override string BUNDLE_SOURCE_BASE_PATH
	{
		get { return "Assets/Bundles"; }
	}

	public override string BUNDLE_SOURCE_FOLDER_NAME
	{
		get { return "Bundle"; }
	}

	public override string BUNDLE_TARGET_PATH
	{
		// Formats to the plain text AssetBundles.
		get { return string.Format("{0}", "AssetBundles"); }
	}
	
	public override string META_BUNDLE_NAME
	{
		get { return "meta"; }
	}

    #endregion
	
	#region meta management
	
	public override string META_MAP_FILE_NAME
	{
		get { return "BundleMap.json"; }
	}

	public override string META_SIZE_INFO_FILE_NAME
	{
		get { return "BundleSizeInfo.json"; }
	}

	public override string META_PRIORITY_FILE_NAME
	{
		get { return "BundlePriority.asset"; }
	}

	public override string META_PERSISTENCY_FILE_NAME
	{
		get { return "BundlePersistency.asset"; }
	}

	#endregion
}
