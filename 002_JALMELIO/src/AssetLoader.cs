using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JALMELIO.Utility;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Knows the bundles of the current set (their asset entries, from the server's bundle list),
/// where each is kept on the device, and loads and unloads them.
/// </summary>
public class AssetLoader
{
	private readonly BaseAssetConfig assetConfig;
	private readonly Dictionary<string, string[]> catalog = new Dictionary<string, string[]>();
	private readonly Dictionary<string, AssetBundle> loadedBundles = new Dictionary<string, AssetBundle>();

	public event Action<string, AssetBundle> BundleLoaded;
	public event Action<string> BundleUnloaded;

	public AssetLoader(BaseAssetConfig assetConfig)
	{
		this.assetConfig = assetConfig;
	}

	/// <summary>
	/// Replaces the known bundles with the given list (bundle name to asset entries).
	/// </summary>
	public void SetCatalog(Dictionary<string, List<string>> bundles)
	{
		catalog.Clear();
		if (bundles == null)
		{
			return;
		}
		foreach (KeyValuePair<string, List<string>> bundle in bundles)
		{
			catalog[bundle.Key] = bundle.Value != null ? bundle.Value.ToArray() : new string[0];
		}
	}

	public IEnumerable<KeyValuePair<string, string[]>> Catalog
	{
		get { return catalog; }
	}

	public bool HasBundle(string bundleName)
	{
		return bundleName != null && catalog.ContainsKey(bundleName);
	}

	/// <summary>
	/// The exact asset names the bundle list gives for a bundle.
	/// </summary>
	public IEnumerable<string> GetListedAssetNames(string bundleName)
	{
		string[] entries;
		if (bundleName == null || !catalog.TryGetValue(bundleName, out entries))
		{
			return Enumerable.Empty<string>();
		}
		return entries.Where(entry => !AssetBundleUtility.IsPrefix(entry));
	}

	public string BundleDirectory
	{
		get { return Path.Combine(Application.persistentDataPath, assetConfig.DOWNLOADED_BUNDLE_RELATIVE_BASE_PATH); }
	}

	public string GetBundlePath(string bundleName)
	{
		return Path.Combine(BundleDirectory, bundleName);
	}

	public bool IsBundleOnDisk(string bundleName)
	{
		return File.Exists(GetBundlePath(bundleName));
	}

	public bool IsLoaded(string bundleName)
	{
		return loadedBundles.ContainsKey(bundleName);
	}

	public List<string> LoadedBundleNames
	{
		get { return new List<string>(loadedBundles.Keys); }
	}

	/// <summary>
	/// The loaded bundle, loading it from the device first; null when it is not there.
	/// </summary>
	public AssetBundle LoadBundle(string bundleName)
	{
		AssetBundle bundle;
		if (loadedBundles.TryGetValue(bundleName, out bundle) && bundle != null)
		{
			return bundle;
		}
		string path = GetBundlePath(bundleName);
		if (!File.Exists(path))
		{
			Logging.LogWarning("AssetLoader: bundle {0} is not on the device ({1})", bundleName, path);
			return null;
		}
		bundle = AssetBundle.LoadFromFile(path);
		if (bundle == null)
		{
			Logging.LogError("AssetLoader: bundle {0} could not be loaded from {1}", bundleName, path);
			return null;
		}
		loadedBundles[bundleName] = bundle;
		if (BundleLoaded != null)
		{
			BundleLoaded(bundleName, bundle);
		}
		return bundle;
	}

	/// <summary>
	/// A JsonTextAsset is a bundle's text asset wrapped for deserializing.
	/// </summary>
	public T LoadAsset<T>(string bundleName, string assetName) where T : Object
	{
		AssetBundle bundle = LoadBundle(bundleName);
		if (bundle == null)
		{
			return null;
		}
		if (typeof(T) == typeof(JsonTextAsset))
		{
			TextAsset text = bundle.LoadAsset<TextAsset>(assetName);
			return text != null ? JsonTextAsset.CreateInstance(text) as T : null;
		}
		return bundle.LoadAsset<T>(assetName);
	}

	/// <summary>
	/// Names of the assets a bundle's list entry names, then those the loaded bundle holds (the
	/// engine gives those in lower case, so a name is kept once whatever its case).
	/// </summary>
	public HashSet<string> GetAssetNames(string bundleName)
	{
		HashSet<string> names = new HashSet<string>(GetListedAssetNames(bundleName), StringComparer.OrdinalIgnoreCase);
		AssetBundle bundle = LoadBundle(bundleName);
		if (bundle != null)
		{
			names.UnionWith(bundle.GetAllAssetNames().Where(name => !AssetBundleUtility.IsPrefix(name)));
		}
		return names;
	}

	public void UnloadBundle(string bundleName)
	{
		AssetBundle bundle;
		if (!loadedBundles.TryGetValue(bundleName, out bundle))
		{
			return;
		}
		loadedBundles.Remove(bundleName);
		if (bundle != null)
		{
			bundle.Unload(false);
		}
		if (BundleUnloaded != null)
		{
			BundleUnloaded(bundleName);
		}
	}

	public void UnloadAll()
	{
		foreach (string bundleName in LoadedBundleNames)
		{
			UnloadBundle(bundleName);
		}
	}
}
