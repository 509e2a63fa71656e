/// <summary>
/// Where a bundle download stands: the step (status), the download under way (for its progress)
/// and details (the bundle being fetched, or what went wrong). Subclasses hear of each bundle and
/// of the end to report on them.
/// </summary>
public class AssetDownloadStatus
{
	public enum Status
	{
		None,
		INITIALIZING,
		PREPARING_INDEXING_LOCAL_ASSETS,
		PREPARING_CLEAR_LOCAL_ASSET_LIST,
		PREPARING_DELETE_UNUSED_ASSETS,
		PREPARING_CLEARING_ASSET_CACHE,
		PREPARING_STREAMING_ASSETS,
		CALCULATING_ASSETS,
		DOWNLOADING,
		DOWNLOADING_RETRY,
		DOWNLOADING_ASSET_BUNDLE,
		DOWNLOADING_ASSET_BUNDLE_RETRY,
		Downloading,
		Extracting,
		SUCCESS,
		Done,
		META_HASH_DOWNLOAD_ERROR,
		META_HASH_DESERIALIZATION_ERROR,
		PLATFORM_HASH_ERROR,
		META_HASH_ERROR,
		MANIFEST_ERROR,
		COPY_ERROR,
		MOVE_ERROR,
		DOWNLOAD_ERROR,
		DOWNLOAD_ITERATION_RETRY_WAIT,
		SPACE_NEEDED_ERROR,
	}

	/// <summary>
	/// How one bundle ended: fetched now, already on the device, or not fetched.
	/// </summary>
	public enum BundleStatus
	{
		STARTED,
		DOWNLOADED,
		CACHED,
		FAILED,
	}

	public Status status = Status.None;
	public IDownloadProgress download;
	public string details;

	/// <summary>
	/// Bytes fetched so far in this download.
	/// </summary>
	public long downloadedBytes;

	public virtual void OnDownloadStarted(string bundleSetVersion)
	{
	}

	public virtual void OnBundleStarted(string bundleName)
	{
	}

	public virtual void OnBundleFinished(string bundleName, BundleStatus bundleStatus, string error)
	{
	}

	/// <summary>
	/// The download ended; status tells how.
	/// </summary>
	public virtual void OnDownloadFinished()
	{
	}
}
