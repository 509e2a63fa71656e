/// <summary>
/// Exposes a read-only float progress value for a download.
/// </summary>
public interface IDownloadProgress
{
	float progress
	{
		get;
	}
}
