/// <summary>
/// Maps a loading state and its AsyncOperation to overall progress: None and Downloading give 0,
/// LoadingBundle halves request progress, LoadingAsset adds 0.5 (0.4 gives 0.7), and other states
/// give 1.
/// </summary>
public class LoadingStatus
{
	// Fields
	public global::UnityEngine.AsyncOperation request;

	public global::LoadingState state = global::LoadingState.None;

	// Constructors
	public LoadingStatus ()
	{

	}

	public float GetNormalizedProgress ()
	{
		switch (state) {
		case global::LoadingState.None:
		case global::LoadingState.Downloading:
			return 0f;
		case global::LoadingState.LoadingBundle:
			return (object)request != null ? (request.progress * 0.5f) : 0f;
		case LoadingState.LoadingAsset:
			return 0.5f + ((object)request != null ? (request.progress * 0.5f) : 0f);
		default:
			return 1f;
		}
	}
}
