using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using JALMELIO.Utility;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The game's art and data in asset bundles. The server lists the bundles ("asset_bundle_config");
/// DownloadAssets fetches those missing on the device from the asset server (status and done tell
/// how it goes), the delayed ones follow with ProcessDelayedAssets (delayedDone). Assets are asked
/// for by name with an owner (caller): the owner's loads are kept until ClearQueriedAssets(owner),
/// which also drops its pending asynchronous requests, and bundles no owner uses any more are
/// unloaded once they have stayed unused a while (or at once by TrimAssetBundlesImmediate).
/// </summary>
public abstract class BaseAssetStore : BaseStore<BaseAssetStore>
{
	/// <summary>
	/// Attempts per bundle before the download fails.
	/// </summary>
	private const int DOWNLOAD_ATTEMPTS = 3;
	private const string LOCAL_BUNDLE_DATA_FILE = "bundles.json";

	protected BaseAssetConfig assetConfig;
	protected BaseAssetDebuggingConfig assetDebuggingConfig;
	protected AssetLoader assetLoader;
	protected AssetMapper assetMapper;

	public AssetDownloadStatus status { get; private set; }
	public bool done { get; private set; }
	public bool delayedDone { get; private set; }

	private AssetBundleConfig bundleConfig;
	private readonly HashSet<string> requiredBundles = new HashSet<string>();
	private readonly Dictionary<object, HashSet<string>> bundlesByCaller = new Dictionary<object, HashSet<string>>();
	private readonly Dictionary<object, int> requestGenerationByCaller = new Dictionary<object, int>();
	private readonly HashSet<string> dynamicDownloads = new HashSet<string>();
	private bool delayedStarted = false;
	private readonly Dictionary<string, float> unusedSince = new Dictionary<string, float>();
	private bool trimStarted = false;
	private bool cleared = false;

	protected BaseAssetStore()
	{
		status = new AssetDownloadStatus();
		Initialize();
		if (BaseApplication.Instance != null && BaseApplication.Instance.remoteClient != null)
		{
			BaseApplication.Instance.remoteClient.AddResponseHook<AssetBundleConfig>("asset_bundle_config", this, OnAssetBundleConfigUpdate);
		}
	}

	protected virtual void Initialize()
	{
		assetConfig = GetAssetConfig();
		assetDebuggingConfig = GetAssetDebuggingConfig();
		assetLoader = new AssetLoader(assetConfig);
		assetLoader.BundleLoaded += OnAssetBundleLoaded;
		assetLoader.BundleUnloaded += OnAssetBundleUnloaded;
		assetMapper = new AssetMapper(assetConfig, assetLoader);
	}

	protected abstract BaseAssetConfig GetAssetConfig();

	protected virtual BaseAssetDebuggingConfig GetAssetDebuggingConfig()
	{
		return BaseAssetDebuggingConfig.Instance;
	}

	#region Hooks

	protected virtual void OnAssetBundleLoaded(string bundleName, AssetBundle bundle)
	{
	}

	protected virtual void OnAssetBundleUnloaded(string bundleName)
	{
	}

	protected virtual void OnBeforeAssetLoaded(string assetName)
	{
	}

	protected virtual void OnAssetLoaded(string assetName, Object asset)
	{
	}

	#endregion

	#region Bundle list

	private void OnAssetBundleConfigUpdate(AssetBundleConfig config)
	{
		if (config == null)
		{
			return;
		}
		bundleConfig = config;
		assetLoader.SetCatalog(config.bundles);
	}

	/// <summary>
	/// The version of the bundle set in use, or null before the server has named one.
	/// </summary>
	public string GetMetaBundleVersion()
	{
		return bundleConfig != null ? bundleConfig.version : null;
	}

	/// <summary>
	/// Whether some bundle of the set holds the asset.
	/// </summary>
	public bool ShouldAssetExist(string assetName)
	{
		return FindBundle(ref assetName) != null;
	}

	/// <summary>
	/// Bundles fetched with the first download besides those the set fetches anyway (the delayed
	/// ones among them are then fetched at once).
	/// </summary>
	public void AddRequiredBundles(List<string> bundleNames)
	{
		if (bundleNames != null)
		{
			requiredBundles.UnionWith(bundleNames);
		}
	}

	private string FindBundle(ref string assetName)
	{
		if (string.IsNullOrEmpty(assetName) || assetMapper == null)
		{
			return null;
		}
		return assetMapper.FindBundleName(ref assetName);
	}

	#endregion

	#region Download

	/// <summary>
	/// Fetches the bundles of the set that are not on the device yet. done turns true when it
	/// ends; status.status is Done on success and names the error otherwise.
	/// </summary>
	public void DownloadAssets(AssetDownloadStatus downloadStatus)
	{
		status = downloadStatus ?? new AssetDownloadStatus();
		done = false;
		delayedDone = false;
		delayedStarted = false;
		CoroutineRunner.Instance.StartCoroutine(DownloadRoutine(status, false));
		if (!trimStarted)
		{
			trimStarted = true;
			CoroutineRunner.Instance.StartCoroutine(TrimRoutine());
		}
	}

	/// <summary>
	/// Starts fetching the delayed bundles (once); delayedDone turns true when they are in.
	/// </summary>
	public void ProcessDelayedAssets()
	{
		if (delayedStarted || delayedDone)
		{
			return;
		}
		delayedStarted = true;
		status = new AssetDownloadStatus();
		CoroutineRunner.Instance.StartCoroutine(DownloadRoutine(status, true));
	}

	/// <summary>
	/// Fetches in the background the bundles holding the given assets that are not on the device.
	/// </summary>
	public void CheckAndDownloadDynamicAssets(List<string> assetNames)
	{
		if (assetNames == null)
		{
			return;
		}
		foreach (string assetName in assetNames)
		{
			string name = assetName;
			string bundleName = FindBundle(ref name);
			if (bundleName != null && !assetLoader.IsBundleOnDisk(bundleName) && dynamicDownloads.Add(bundleName))
			{
				CoroutineRunner.Instance.StartCoroutine(DynamicDownloadRoutine(bundleName));
			}
		}
	}

	private IEnumerator DynamicDownloadRoutine(string bundleName)
	{
		AssetDownloader.Result result = new AssetDownloader.Result();
		yield return AssetDownloader.Download(GetBundleUrl(bundleName), assetLoader.GetBundlePath(bundleName), null, result);
		dynamicDownloads.Remove(bundleName);
		if (result.success)
		{
			LocalAssetBundleData localData = LoadLocalBundleData();
			localData.AddBundle(bundleName, Hash(result.data));
		}
	}

	private IEnumerator DownloadRoutine(AssetDownloadStatus downloadStatus, bool delayed)
	{
		downloadStatus.status = AssetDownloadStatus.Status.INITIALIZING;
		yield return null;

		if (bundleConfig == null)
		{
			Fail(downloadStatus, delayed, AssetDownloadStatus.Status.MANIFEST_ERROR, "The server sent no asset bundle list");
			yield break;
		}
		downloadStatus.OnDownloadStarted(bundleConfig.version);
		if (assetConfig.SKIP_CDN && assetConfig.ASSET_SERVER_CONFIG != null)
		{
			assetConfig.ASSET_SERVER_CONFIG.SkipAssetServerCDN();
		}

		// What is on the device belongs to one bundle set; another set's bundles are removed.
		downloadStatus.status = AssetDownloadStatus.Status.PREPARING_INDEXING_LOCAL_ASSETS;
		LocalAssetBundleData localData = LoadLocalBundleData();
		if (localData.version != bundleConfig.version)
		{
			downloadStatus.status = AssetDownloadStatus.Status.PREPARING_CLEAR_LOCAL_ASSET_LIST;
			foreach (string bundleName in localData.Select(pair => pair.Key).ToList())
			{
				localData.RemoveBundle(bundleName, false);
				DeleteBundleFile(bundleName);
			}
			localData.SetVersion(bundleConfig.version);
		}
		downloadStatus.status = AssetDownloadStatus.Status.PREPARING_DELETE_UNUSED_ASSETS;
		foreach (string bundleName in localData.Select(pair => pair.Key).ToList())
		{
			if (!assetLoader.HasBundle(bundleName))
			{
				localData.RemoveBundle(bundleName, false);
				DeleteBundleFile(bundleName);
			}
		}
		localData.Save();

		downloadStatus.status = AssetDownloadStatus.Status.CALCULATING_ASSETS;
		List<string> bundleNames = BundlesToFetch(delayed);
		List<string> missing = bundleNames.Where(bundleName => !localData.BundleExists(bundleName) || !assetLoader.IsBundleOnDisk(bundleName)).ToList();
		foreach (string bundleName in bundleNames.Except(missing))
		{
			downloadStatus.OnBundleFinished(bundleName, AssetDownloadStatus.BundleStatus.CACHED, null);
		}

		if (missing.Count > 0 && !delayed && !AssetDownloader.BYPASS_EXCEPTION)
		{
			double freeMegabytes = AssetDownloader.GetFreeSpaceMegabytes(assetLoader.BundleDirectory);
			if (freeMegabytes >= 0 && freeMegabytes < assetConfig.PRE_GAME_DOWNLOAD_CAPACITY)
			{
				Fail(downloadStatus, delayed, AssetDownloadStatus.Status.SPACE_NEEDED_ERROR, string.Format("{0:0} MB free, {1:0} MB needed", freeMegabytes, assetConfig.PRE_GAME_DOWNLOAD_CAPACITY));
				yield break;
			}
		}

		foreach (string bundleName in missing)
		{
			downloadStatus.OnBundleStarted(bundleName);
			AssetDownloader.Result result = null;
			for (int attempt = 0; attempt < DOWNLOAD_ATTEMPTS; attempt++)
			{
				downloadStatus.status = attempt == 0 ? AssetDownloadStatus.Status.DOWNLOADING_ASSET_BUNDLE : AssetDownloadStatus.Status.DOWNLOADING_ASSET_BUNDLE_RETRY;
				downloadStatus.details = bundleName;
				result = new AssetDownloader.Result();
				string url = GetBundleUrl(bundleName);
				yield return AssetDownloader.Download(url, assetLoader.GetBundlePath(bundleName), downloadStatus, result);
				if (result.success)
				{
					break;
				}
				// The next attempt goes to the asset server's next address.
				if (assetConfig.ASSET_SERVER_CONFIG != null)
				{
					assetConfig.ASSET_SERVER_CONFIG.OnAssetServerConnectionError(assetConfig.ASSET_SERVER_CONFIG.AssetServerUrl);
				}
			}
			if (!result.success)
			{
				downloadStatus.OnBundleFinished(bundleName, AssetDownloadStatus.BundleStatus.FAILED, result.error);
				Fail(downloadStatus, delayed, result.errorStatus, result.error);
				yield break;
			}
			downloadStatus.downloadedBytes += result.bytes;
			localData.AddBundle(bundleName, Hash(result.data));
			downloadStatus.OnBundleFinished(bundleName, AssetDownloadStatus.BundleStatus.DOWNLOADED, null);
		}

		downloadStatus.details = null;
		downloadStatus.status = AssetDownloadStatus.Status.Done;
		if (delayed)
		{
			delayedDone = true;
		}
		else
		{
			done = true;
			// With nothing delayed left to fetch, the realm need not wait.
			delayedDone = BundlesToFetch(true).All(bundleName => localData.BundleExists(bundleName) && assetLoader.IsBundleOnDisk(bundleName));
		}
		downloadStatus.OnDownloadFinished();
	}

	/// <summary>
	/// The first download takes every listed bundle except the delayed ones (unless required);
	/// the delayed download takes the rest.
	/// </summary>
	private List<string> BundlesToFetch(bool delayed)
	{
		HashSet<string> delayedBundles = new HashSet<string>(bundleConfig.delayedBundles ?? new List<string>());
		delayedBundles.ExceptWith(requiredBundles);
		return assetLoader.Catalog.Select(pair => pair.Key)
			.Where(bundleName => delayedBundles.Contains(bundleName) == delayed)
			.OrderBy(bundleName => bundleName, StringComparer.Ordinal)
			.ToList();
	}

	private void Fail(AssetDownloadStatus downloadStatus, bool delayed, AssetDownloadStatus.Status errorStatus, string details)
	{
		Logging.LogError("{0}: asset download failed ({1}): {2}", this.GetLogPrefix(), errorStatus, details);
		downloadStatus.status = errorStatus;
		downloadStatus.details = details;
		if (delayed)
		{
			// The realm waits on delayedDone; a failed delayed download may be started again.
			delayedStarted = false;
		}
		else
		{
			done = true;
		}
		downloadStatus.OnDownloadFinished();
	}

	private string GetBundleUrl(string bundleName)
	{
		return assetConfig.ASSET_SERVER_URL.TrimEnd('/') + "/" + Uri.EscapeDataString(bundleName);
	}

	/// <summary>
	/// The record of the bundles on the device, kept in the bundle folder (made here, as the record
	/// is saved before the first bundle arrives).
	/// </summary>
	private LocalAssetBundleData LoadLocalBundleData()
	{
		Directory.CreateDirectory(assetLoader.BundleDirectory);
		string path = Path.Combine(assetLoader.BundleDirectory, LOCAL_BUNDLE_DATA_FILE);
		return LocalAssetBundleData.Load(path) ?? new LocalAssetBundleData(path);
	}

	private void DeleteBundleFile(string bundleName)
	{
		assetLoader.UnloadBundle(bundleName);
		string path = assetLoader.GetBundlePath(bundleName);
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (Exception e)
		{
			Logging.LogWarning("{0}: could not delete {1}: {2}", this.GetLogPrefix(), path, e.Message);
		}
	}

	private static string Hash(byte[] data)
	{
		using (SHA1 sha1 = SHA1.Create())
		{
			return BitConverter.ToString(sha1.ComputeHash(data ?? new byte[0])).Replace("-", string.Empty).ToLowerInvariant();
		}
	}

	/// <summary>
	/// Unloads every bundle and deletes the downloaded ones, so the next download fetches all.
	/// </summary>
	public void ClearCache()
	{
		status.status = AssetDownloadStatus.Status.PREPARING_CLEARING_ASSET_CACHE;
		assetLoader.UnloadAll();
		bundlesByCaller.Clear();
		try
		{
			if (Directory.Exists(assetLoader.BundleDirectory))
			{
				Directory.Delete(assetLoader.BundleDirectory, true);
			}
		}
		catch (Exception e)
		{
			Logging.LogWarning("{0}: could not clear the bundle cache: {1}", this.GetLogPrefix(), e.Message);
		}
		done = false;
		delayedDone = false;
		status.status = AssetDownloadStatus.Status.None;
	}

	#endregion

	#region Assets

	/// <summary>
	/// The asset, loaded now; null when no bundle of the set holds it or its bundle is not on the
	/// device.
	/// </summary>
	public T GetAsset<T>(object caller, string assetName) where T : Object
	{
		string name = assetName;
		string bundleName = FindBundle(ref name);
		if (bundleName == null)
		{
			Logging.LogWarning("{0}: no bundle holds asset {1}", this.GetLogPrefix(), assetName);
			return null;
		}
		AssetBundle bundle = assetLoader.LoadBundle(bundleName);
		if (bundle == null)
		{
			return null;
		}
		TrackCaller(caller, bundleName);
		OnBeforeAssetLoaded(name);
		T asset = assetLoader.LoadAsset<T>(bundleName, name);
		OnAssetLoaded(name, asset);
		return asset;
	}

	/// <summary>
	/// Every asset whose name starts with the prefix, by name.
	/// </summary>
	public Dictionary<string, T> GetAssetAllByPrefix<T>(object caller, string prefix) where T : Object
	{
		Dictionary<string, T> assets = new Dictionary<string, T>();
		foreach (string assetName in FindAssetNamesWithPrefix(prefix))
		{
			T asset = GetAsset<T>(caller, assetName);
			if (asset != null)
			{
				assets[assetName] = asset;
			}
		}
		return assets;
	}

	/// <summary>
	/// Loads the asset on a later frame and hands it to the callback, or defaultAsset when it cannot
	/// be had. Nothing is called when the caller's queries are cleared first.
	/// </summary>
	public void GetAssetAsync<T>(object caller, string assetName, Action<T> callback, T defaultAsset = null) where T : Object
	{
		CoroutineRunner.Instance.StartCoroutine(LoadLater(caller, () =>
		{
			T asset = GetAsset<T>(caller, assetName);
			if (callback != null)
			{
				callback(asset != null ? asset : defaultAsset);
			}
		}));
	}

	public void GetAssetInBackground<T>(object caller, string assetName, Action<T> callback) where T : Object
	{
		GetAssetInBackground<T>(caller, assetName, new LoadingStatus(), callback);
	}

	/// <summary>
	/// Like GetAssetAsync; loadingStatus follows the load (LoadingBundle, LoadingAsset, then Done
	/// or Error).
	/// </summary>
	public void GetAssetInBackground<T>(object caller, string assetName, LoadingStatus loadingStatus, Action<T> callback) where T : Object
	{
		loadingStatus.state = LoadingState.LoadingBundle;
		CoroutineRunner.Instance.StartCoroutine(LoadLater(caller, () =>
		{
			loadingStatus.state = LoadingState.LoadingAsset;
			T asset = GetAsset<T>(caller, assetName);
			loadingStatus.state = asset != null ? LoadingState.Done : LoadingState.Error;
			if (callback != null)
			{
				callback(asset);
			}
		}));
	}

	/// <summary>
	/// Loads every asset whose name starts with the prefix; loadingStatuses gets one entry per
	/// asset as it starts.
	/// </summary>
	public void GetAllAssetsWithPrefixInBackground<T>(object caller, string prefix, Dictionary<string, LoadingStatus> loadingStatuses, Action<Dictionary<string, T>> callback) where T : Object
	{
		List<string> assetNames = FindAssetNamesWithPrefix(prefix).ToList();
		foreach (string assetName in assetNames)
		{
			LoadingStatus loadingStatus = new LoadingStatus();
			loadingStatus.state = LoadingState.LoadingBundle;
			loadingStatuses[assetName] = loadingStatus;
		}
		CoroutineRunner.Instance.StartCoroutine(LoadLater(caller, () =>
		{
			Dictionary<string, T> assets = new Dictionary<string, T>();
			foreach (string assetName in assetNames)
			{
				T asset = GetAsset<T>(caller, assetName);
				loadingStatuses[assetName].state = asset != null ? LoadingState.Done : LoadingState.Error;
				if (asset != null)
				{
					assets[assetName] = asset;
				}
			}
			if (callback != null)
			{
				callback(assets);
			}
		}));
	}

	/// <summary>
	/// Loads every asset of one bundle.
	/// </summary>
	public void GetAllAssetsInBackground<T>(object caller, string bundleName, LoadingStatus loadingStatus, Action<Dictionary<string, T>> callback) where T : Object
	{
		loadingStatus.state = LoadingState.LoadingBundle;
		CoroutineRunner.Instance.StartCoroutine(LoadLater(caller, () =>
		{
			Dictionary<string, T> assets = new Dictionary<string, T>();
			AssetBundle bundle = assetLoader.HasBundle(bundleName) ? assetLoader.LoadBundle(bundleName) : null;
			if (bundle == null)
			{
				loadingStatus.state = LoadingState.Error;
			}
			else
			{
				loadingStatus.state = LoadingState.LoadingAsset;
				TrackCaller(caller, bundleName);
				foreach (string assetName in assetLoader.GetAssetNames(bundleName))
				{
					OnBeforeAssetLoaded(assetName);
					T asset = assetLoader.LoadAsset<T>(bundleName, assetName);
					OnAssetLoaded(assetName, asset);
					if (asset != null)
					{
						assets[assetName] = asset;
					}
				}
				loadingStatus.state = LoadingState.Done;
			}
			if (callback != null)
			{
				callback(assets);
			}
		}));
	}

	/// <summary>
	/// Forgets what the caller loaded and drops its pending requests.
	/// </summary>
	public void ClearQueriedAssets(object caller)
	{
		if (caller == null)
		{
			return;
		}
		bundlesByCaller.Remove(caller);
		int generation;
		requestGenerationByCaller.TryGetValue(caller, out generation);
		requestGenerationByCaller[caller] = generation + 1;
	}

	/// <summary>
	/// Unloads the loaded bundles that no caller uses any more.
	/// </summary>
	public void TrimAssetBundlesImmediate()
	{
		TrimAssetBundles(0f);
	}

	/// <summary>
	/// Every CALLER_TRIM_TIME_INTERVAL seconds, unloads the bundles no caller has used for
	/// BUNDLE_STALE_TIME_LIMIT seconds, or at once all unused ones while the memory in use is above
	/// MEMORY_PRESSURE_LIMIT (MB). Ends when the store is cleared.
	/// </summary>
	private IEnumerator TrimRoutine()
	{
		while (!cleared)
		{
			yield return new WaitForSecondsRealtime(Mathf.Max(0.1f, assetConfig.CALLER_TRIM_TIME_INTERVAL));
			if (cleared)
			{
				yield break;
			}
			bool memoryPressure = GC.GetTotalMemory(false) / (1024f * 1024f) > assetConfig.MEMORY_PRESSURE_LIMIT;
			TrimAssetBundles(memoryPressure ? 0f : assetConfig.BUNDLE_STALE_TIME_LIMIT);
		}
	}

	private void TrimAssetBundles(float staleSeconds)
	{
		if (assetDebuggingConfig != null && assetDebuggingConfig.DONT_UNLOAD_BUNDLE)
		{
			return;
		}
		// Callers that are destroyed Unity objects no longer hold anything.
		foreach (object caller in bundlesByCaller.Keys.ToList())
		{
			Object unityCaller = caller as Object;
			if (!object.ReferenceEquals(unityCaller, null) && unityCaller == null)
			{
				bundlesByCaller.Remove(caller);
			}
		}
		HashSet<string> inUse = new HashSet<string>(bundlesByCaller.Values.SelectMany(bundles => bundles));
		float now = Time.realtimeSinceStartup;
		foreach (string bundleName in assetLoader.LoadedBundleNames)
		{
			if (inUse.Contains(bundleName))
			{
				unusedSince.Remove(bundleName);
				continue;
			}
			float since;
			if (!unusedSince.TryGetValue(bundleName, out since))
			{
				since = now;
				unusedSince[bundleName] = now;
			}
			if (now - since >= staleSeconds)
			{
				unusedSince.Remove(bundleName);
				assetLoader.UnloadBundle(bundleName);
			}
		}
	}

	/// <summary>
	/// A cleared store stops trimming and loading.
	/// </summary>
	public override void ClearSingletonInstance()
	{
		cleared = true;
		base.ClearSingletonInstance();
	}

	private void TrackCaller(object caller, string bundleName)
	{
		if (caller == null)
		{
			return;
		}
		HashSet<string> bundles;
		if (!bundlesByCaller.TryGetValue(caller, out bundles))
		{
			bundles = new HashSet<string>();
			bundlesByCaller[caller] = bundles;
		}
		bundles.Add(bundleName);
	}

	/// <summary>
	/// Runs the load on the next frame unless the caller's queries, or the store, were cleared
	/// meanwhile.
	/// </summary>
	private IEnumerator LoadLater(object caller, Action load)
	{
		int generation = 0;
		if (caller != null)
		{
			requestGenerationByCaller.TryGetValue(caller, out generation);
		}
		yield return null;
		int currentGeneration = 0;
		if (caller != null)
		{
			requestGenerationByCaller.TryGetValue(caller, out currentGeneration);
		}
		if (currentGeneration == generation && !cleared)
		{
			load();
		}
	}

	/// <summary>
	/// Names listed for the set's bundles, and held by those on the device, that start with the
	/// prefix (in any case, as the engine gives bundle contents in lower case).
	/// </summary>
	private IEnumerable<string> FindAssetNamesWithPrefix(string prefix)
	{
		HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		if (prefix == null)
		{
			return names;
		}
		foreach (KeyValuePair<string, string[]> bundle in assetLoader.Catalog)
		{
			bool mayHold = AssetBundleUtility.GetExactMatchingIndex(bundle.Value, prefix, null) >= 0
				|| bundle.Value.Any(entry => AssetBundleUtility.IsPrefix(entry)
					&& (AssetBundleUtility.GetPrefix(entry).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || prefix.StartsWith(AssetBundleUtility.GetPrefix(entry), StringComparison.OrdinalIgnoreCase)))
				|| bundle.Value.Any(entry => entry.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
			if (!mayHold || !assetLoader.IsBundleOnDisk(bundle.Key))
			{
				continue;
			}
			foreach (string assetName in assetLoader.GetAssetNames(bundle.Key))
			{
				if (assetName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				{
					names.Add(assetName);
				}
			}
		}
		return names;
	}

	#endregion
}
