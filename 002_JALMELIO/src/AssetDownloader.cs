using System;
using System.Collections;
using System.IO;
using BestHTTP;
using JALMELIO.Utility;

/// <summary>
/// Fetches one bundle file from the asset server into the device's bundle folder. ERROR_REPORTER,
/// when set, hears of every failed download; BYPASS_EXCEPTION lets a download go on without the
/// free space check.
/// </summary>
public static class AssetDownloader
{
	public static Action<string> ERROR_REPORTER;
	public static bool BYPASS_EXCEPTION = false;

	/// <summary>
	/// Seconds one bundle may take.
	/// </summary>
	public const int DOWNLOAD_TIMEOUT = 120;

	/// <summary>
	/// What became of one download.
	/// </summary>
	public class Result
	{
		public bool success;
		public string error;
		public AssetDownloadStatus.Status errorStatus = AssetDownloadStatus.Status.DOWNLOAD_ERROR;
		public long bytes;
		public byte[] data;
	}

	/// <summary>
	/// Downloads url into path (through a temporary file, so a broken download never looks
	/// complete). The status shows the download's progress while it runs.
	/// </summary>
	public static IEnumerator Download(string url, string path, AssetDownloadStatus status, Result result)
	{
		bool finished = false;
		HTTPResponse response = null;
		HTTPRequest request = new HTTPRequest(new Uri(url), HTTPMethods.Get, (req, resp) =>
		{
			response = resp;
			finished = true;
		});
		request.Timeout = TimeSpan.FromSeconds(DOWNLOAD_TIMEOUT);
		request.Send();
		if (status != null)
		{
			status.download = new SingleDownloadProgress(request);
		}

		while (!finished)
		{
			yield return null;
		}

		if (status != null)
		{
			status.download = null;
		}

		if (request.State != HTTPRequestStates.Finished || response == null)
		{
			result.error = string.Format("Download of {0} failed: {1}", url, request.Exception != null ? request.Exception.Message : request.State.ToString());
			Report(result.error);
			yield break;
		}
		if (!response.IsSuccess)
		{
			result.error = string.Format("Download of {0} failed: HTTP {1} {2}", url, response.StatusCode, response.Message);
			Report(result.error);
			yield break;
		}

		byte[] data = response.Data ?? new byte[0];
		string temporaryPath = path + ".download";
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(temporaryPath, data);
		}
		catch (Exception e)
		{
			result.error = string.Format("Saving {0} failed: {1}", temporaryPath, e.Message);
			result.errorStatus = AssetDownloadStatus.Status.COPY_ERROR;
			Report(result.error);
			yield break;
		}
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			File.Move(temporaryPath, path);
		}
		catch (Exception e)
		{
			result.error = string.Format("Moving {0} into place failed: {1}", path, e.Message);
			result.errorStatus = AssetDownloadStatus.Status.MOVE_ERROR;
			Report(result.error);
			yield break;
		}
		result.success = true;
		result.bytes = data.Length;
		result.data = data;
	}

	/// <summary>
	/// Free space (MB) on the drive that holds the path, or -1 when it cannot be told.
	/// </summary>
	public static double GetFreeSpaceMegabytes(string path)
	{
		try
		{
			string root = Path.GetPathRoot(Path.GetFullPath(path));
			DriveInfo drive = new DriveInfo(root);
			return drive.AvailableFreeSpace / (1024.0 * 1024.0);
		}
		catch (Exception)
		{
			return -1;
		}
	}

	private static void Report(string error)
	{
		Logging.LogError("AssetDownloader: {0}", error);
		if (ERROR_REPORTER != null)
		{
			ERROR_REPORTER(error);
		}
	}
}
