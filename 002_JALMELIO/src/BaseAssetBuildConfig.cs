using System;
using System.IO;
using JALMELIO.Utility;
using UnityEngine;

/// <summary>
/// Each setting is a virtual property so a project can subclass this config and override single
/// values; the derived paths below pick up those overrides.
/// </summary>
public class BaseAssetBuildConfig
{
	///////////////////////////////
	// bundle build paths
	///////////////////////////////

	/// <summary>
	/// bundle source root folder
	/// </summary>
	public virtual string BUNDLE_SOURCE_BASE_PATH
	{
		get { return "Assets/Bundles"; }
	}


	/// <summary>
	/// asset folder name under asset path
	/// </summary>
	public virtual string BUNDLE_SOURCE_FOLDER_NAME
	{
		get { return "Bundle"; }
	}


	/// <summary>
	/// variants folder prefix, new folder will be {BUNDLE_VARIANT_SOURCE_FOLDER_PREFIX}*
	/// </summary>
	public virtual string BUNDLE_VARIANT_SOURCE_FOLDER_PREFIX
	{
		get { return "Bundle_"; }
	}


	/// <summary>
	/// target folder for bundle output
	/// </summary>
	public virtual string BUNDLE_TARGET_PATH
	{
		get { return string.Format("{0}", "AssetBundles"); }
	}


	/// <summary>
	/// go to StreamingAssets/AssetBundlePreload to see
	/// </summary>
	public virtual string BUNDLE_PRELOAD_TARGET_PATH
	{
		get { return "Assets/StreamingAssets/AssetBundlePreload"; }
	}


	/// <summary>
	/// bundle hash file name to keep track 
	/// </summary>
	public virtual string BUNDLE_TARGET_HASHES_FILE_NAME
	{
		get { return "BundleHashes.json"; }
	}


	///////////////////////////////
	// Meta bundle configurations
	///////////////////////////////

	/// <summary>
	/// the bundle name for all meta asset bundles
	/// </summary>
	public virtual string META_BUNDLE_NAME
	{
		get { return "meta"; }
	}


	/// <summary>
	/// file name of bundle map json file
	/// </summary>
	public virtual string META_MAP_FILE_NAME
	{
		get { return "BundleMap.json"; }
	}

	/// <summary>
	/// file name of bundle raw size info file (can be used to calculate bundle size on run time)
	/// </summary>
	public virtual string META_SIZE_INFO_FILE_NAME
	{
		get { return "BundleSizeInfo.json"; }
	}


	/// <summary>
	/// file name of bundle priority asset file
	/// </summary>
	public virtual string META_PRIORITY_FILE_NAME
	{
		get { return "BundlePriority.asset"; }
	}


	/// <summary>
	/// file name of bundle persistency info file
	/// </summary>
	public virtual string META_PERSISTENCY_FILE_NAME
	{
		get { return "BundlePersistency.asset"; }
	}

	/// <summary>
	/// file name of bundle variants json file
	/// </summary>
	public virtual string META_VARIANTS_FILE_NAME
	{
		get { return "BundleVariants.json"; }
	}

	/// <summary>
	/// file name of bundle hashes json file
	/// </summary>
	public virtual string META_HASHES_FILE_NAME
	{
		// Same default name as BUNDLE_TARGET_HASHES_FILE_NAME; overriding one does not change the
		// other.
		get { return "BundleHashes.json"; }
	}

	/// <summary>
	/// meta bundle output folder path
	/// </summary>
	public string META_FOLDER_PATH
	{
		// With the defaults this yields "Assets/Bundles/meta/Bundle", the meta bundle's own source
		// folder.
		get { return string.Format("{0}/{1}/{2}", BUNDLE_SOURCE_BASE_PATH, META_BUNDLE_NAME, BUNDLE_SOURCE_FOLDER_NAME); }
	}

	/// <summary>
	/// bundle map json file path
	/// </summary>
	public string META_MAP_FILE_PATH
	{
		// Defaults give "Assets/Bundles/meta/Bundle/BundleMap.json"; the other meta file paths
		// follow the same folder plus file name pattern.
		get { return string.Format("{0}/{1}", META_FOLDER_PATH, META_MAP_FILE_NAME); }
	}

	/// <summary>
	/// bundle size info file path
	/// </summary>
	public string META_SIZE_INFO_FILE_PATH
	{
		get { return string.Format("{0}/{1}", META_FOLDER_PATH, META_SIZE_INFO_FILE_NAME); }
	}

	/// <summary>
	/// bundle variants json file path
	/// </summary>
	public string META_VARIANTS_FILE_PATH
	{
		get { return string.Format("{0}/{1}", META_FOLDER_PATH, META_VARIANTS_FILE_NAME); }
	}

	/// <summary>
	/// bundle hashes json file path
	/// </summary>
	public string META_HASHES_FILE_PATH
	{
		get { return string.Format("{0}/{1}", META_FOLDER_PATH, META_HASHES_FILE_NAME); }
	}

	/// <summary>
	/// the asset path used to build the asset
	/// </summary>
	public virtual string ASSET_BASE_PATH
	{
		get { return "Assets"; }
	}

	/// <summary>
	/// holdout file name for tracking hash for assets in a bundle
	/// </summary>
	public virtual string BUNDLE_ASSETS_HASH_INFO_FILE_NAME
	{
		get { return "BundleAssetHashes.json"; }
	}

	/// <summary>
	/// folder name suffix for bundle type BUNDLE_DEPENDENCIES
	/// </summary>
	public virtual string BUNDLE_DEPENDENCIES_BUNDLE_FOLDER_SUFFIX
	{
		get { return "_dependencies"; }
	}


	/// <summary>
	/// used to verify asset path before insert it into bundle map
	/// </summary>
	public virtual bool IsMappableAsset(string assetName)
	{
		// The base config accepts every asset; subclasses narrow this to filter what enters the
		// bundle map.
		return true;
	}

	/// <summary>
	/// find raw bundle folder path
	/// </summary>
	public string GetRawBundlePath(string bundleName, string variant = null)
	{
		// A null variant selects the default folder; any non-null variant, even an empty one, uses
		// the prefixed folder, e.g. variant "hd" gives "Bundle_hd".
		var folderName = variant != null ? BUNDLE_VARIANT_SOURCE_FOLDER_PREFIX + variant : BUNDLE_SOURCE_FOLDER_NAME;
		// Example: bundle "ui", variant "hd" gives "Assets/Bundles/ui/Bundle_hd".
		return string.Format("{0}/{1}/{2}", BUNDLE_SOURCE_BASE_PATH, bundleName, folderName);
	}

	/// <summary>
	/// find raw asset path
	/// </summary>
	public string GetRawAssetPath(string bundleName, string assetName, string variant = null)
	{
	    string path = GetRawBundlePath(bundleName, variant);
		try
		{
			// assetName is used as a search pattern, so wildcards match too; the whole subtree of
			// the bundle folder is searched.
			var files = Directory.GetFiles(path, assetName, SearchOption.AllDirectories);
			if (files.Length > 0)
			{
				// When several files match, the first one the file system returns wins, so
				// duplicate names in subfolders are ambiguous.
				return files[0];
			}
			Logging.LogError("asset {0} not found for AssetBundle {1} under {2}", assetName, bundleName, path);
			return null;
		}
		catch (Exception e)
		{
            // A missing folder or bad pattern throws here; the caller gets null, the same as for a
            // missing file.
            Logging.LogError("asset {0} not found for AssetBundle {1} under {2}, error : {3}", assetName, bundleName, path, e.ToString());
			return null;
		}
	}
}
