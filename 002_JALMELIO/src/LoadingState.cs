/// <summary>
/// Loading phases starting at None (1): downloading, loading bundle, loading asset, done and error.
/// </summary>
public enum LoadingState
{
	None = 1,
	Downloading,
	LoadingBundle,
	LoadingAsset,
	Done,
	Error,
}
