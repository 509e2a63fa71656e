/// <summary>
/// Asset download metrics settings: off by default, with a five-unit bundle interval.
/// </summary>
public class UserConfig {
    public bool assetDownloadMetricsEnabled = false;
    public float assetDownloadBundleMetricsInterval = 5f;
}
