/// <summary>
/// Tip message with an optional audio asset name that is empty by default.
/// </summary>
public class LoadingTip {
    public string message;
    public string audioAsset;

    public LoadingTip(string message, string audioAsset="") {
        this.message = message;
        this.audioAsset = audioAsset;
    }
}
