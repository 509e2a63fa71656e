using System;
using System.Collections.Generic;

/// <summary>
/// The login's bundle download status. It keeps a record of each bundle and, when the download
/// ends, reports it to the server's download metrics (start and end, result, speed and the
/// bundle records).
/// </summary>
public class KrakenAssetDownloadStatus : AssetDownloadStatus
{
	private DateTime startDate = DateTime.UtcNow;
	private string bundleSetVersion;
	private readonly List<BundleDownloadProgress> bundleUpdates = new List<BundleDownloadProgress>();
	private readonly Dictionary<string, BundleDownloadProgress> bundlesInProgress = new Dictionary<string, BundleDownloadProgress>();

	public override void OnDownloadStarted(string bundleSetVersion)
	{
		startDate = DateTime.UtcNow;
		this.bundleSetVersion = bundleSetVersion;
	}

	public override void OnBundleStarted(string bundleName)
	{
		BundleDownloadProgress progress = new BundleDownloadProgress(bundleName, DateTime.UtcNow, BundleStatus.STARTED);
		bundlesInProgress[bundleName] = progress;
		bundleUpdates.Add(progress);
	}

	public override void OnBundleFinished(string bundleName, BundleStatus bundleStatus, string error)
	{
		BundleDownloadProgress progress;
		if (!bundlesInProgress.TryGetValue(bundleName, out progress))
		{
			progress = new BundleDownloadProgress(bundleName, DateTime.UtcNow, bundleStatus);
			bundleUpdates.Add(progress);
		}
		bundlesInProgress.Remove(bundleName);
		progress.status = bundleStatus;
		progress.completionDate = DateTime.UtcNow;
		progress.error = error;
	}

	/// <summary>
	/// Speed is in bytes a second over the whole download.
	/// </summary>
	public override void OnDownloadFinished()
	{
		DateTime completionDate = DateTime.UtcNow;
		double seconds = (completionDate - startDate).TotalSeconds;
		float? downloadSpeed = seconds > 0 && downloadedBytes > 0 ? (float?)(downloadedBytes / seconds) : null;
		AccessibleTechTree techTree = TechTreeStore.Instance != null ? TechTreeStore.Instance.techTree : null;
		int version = techTree != null ? techTree.version : -1;
		MetricsManager.TrackDownloadProgress(startDate, bundleSetVersion, (int)status, version, downloadSpeed, null, null, bundleUpdates, completionDate, null, null, false);
	}
}
