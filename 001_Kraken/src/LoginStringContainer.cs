/*
 * Holds the localized progress and error texts for login, asset bundle download and game loading,
 * and picks the one matching an AssetDownloadStatus. Most statuses map one-to-one to a field. The
 * two retry statuses append downloadRetrySuffix, and bundle downloads choose a message by the
 * bundle name prefix in the status details. Any status not listed yields an empty string.
 */
using UnityEngine;

public class LoginStringContainer : ScriptableObject
{
  /// <summary>
  /// Field groups follow the loading phases; the Header attributes only label them in the
  /// inspector.
  /// </summary>
  [Header("Server Login Process")]
  public LocalizedString serverLoginMessage;
  public LocalizedString serverAccountCreationMessage;

  [Header("Asset Bundle Download Process")]
  public LocalizedString initializing;
  public LocalizedString indexingLocalAssets;
  public LocalizedString updatingLocalAssetList;
  public LocalizedString removingUnusedAssets;
  public LocalizedString calculatingDownload;
  public LocalizedString downloadingManifest;
  public LocalizedString copyingPreloadedBundle;
  public LocalizedString defaultAssetBundleMessage;
  /// <summary>
  /// GetMessage checks these in array order, and the first entry whose prefix starts the status
  /// details supplies the text.
  /// </summary>
  public AssetBundleDownloadMessage[] assetBundleDownloadMessages;
  /// <summary>
  /// Appended to the download message for DOWNLOADING_RETRY and DOWNLOADING_ASSET_BUNDLE_RETRY.
  /// </summary>
  public LocalizedString downloadRetrySuffix;
  public LocalizedString success;

  [Header("Game Loading Process")]
  public LocalizedString gameLoadingMessage;

  [Header("Errors and Debug")]
  public LocalizedString restartMessage;
  public LocalizedString clearingAssetsCache;

  public LocalizedString metaHashDownloadError;
  public LocalizedString metaHashDeserializationError;
  public LocalizedString platformHashError;
  public LocalizedString metaHashError;
  public LocalizedString manifestError;
  public LocalizedString copyError;
  public LocalizedString moveError;
  public LocalizedString downloadError;
  public LocalizedString downloadIterationRetryWait;
  public LocalizedString spaceNeededError;

  public string GetMessage(AssetDownloadStatus assetDownloadStatus)
  {
    switch (assetDownloadStatus.status)
    {
      case AssetDownloadStatus.Status.INITIALIZING:
        return initializing;

      case AssetDownloadStatus.Status.PREPARING_INDEXING_LOCAL_ASSETS:
        return indexingLocalAssets;

      case AssetDownloadStatus.Status.PREPARING_CLEAR_LOCAL_ASSET_LIST:
        return updatingLocalAssetList;

      case AssetDownloadStatus.Status.PREPARING_DELETE_UNUSED_ASSETS:
        return removingUnusedAssets;

      case AssetDownloadStatus.Status.CALCULATING_ASSETS:
        return calculatingDownload;

      case AssetDownloadStatus.Status.DOWNLOADING:
        return downloadingManifest;

      case AssetDownloadStatus.Status.DOWNLOADING_RETRY:
        // The retry status reuses the manifest text with the suffix attached.
        return downloadingManifest + downloadRetrySuffix;

      case AssetDownloadStatus.Status.PREPARING_STREAMING_ASSETS:
        return copyingPreloadedBundle;

      case AssetDownloadStatus.Status.DOWNLOADING_ASSET_BUNDLE:
      case AssetDownloadStatus.Status.DOWNLOADING_ASSET_BUNDLE_RETRY:
        // Both bundle statuses share this path, so the retry variant gets the same prefix-chosen
        // text before the suffix is added.
        string message = defaultAssetBundleMessage;
        for (int i = 0; i < assetBundleDownloadMessages.Length; ++i)
        {
          AssetBundleDownloadMessage abdm = assetBundleDownloadMessages[i];
          // Null details skip every entry and keep the default text. An empty prefix matches any
          // non-null details, so such an entry catches every bundle that reaches it.
          if (assetDownloadStatus.details != null && assetDownloadStatus.details.StartsWith(abdm.bundlePrefix))
          {
            message = abdm.message;
            break;
          }
        }
        if (assetDownloadStatus.status == AssetDownloadStatus.Status.DOWNLOADING_ASSET_BUNDLE_RETRY)
        {
          message += downloadRetrySuffix;
        }
        return message;

      case AssetDownloadStatus.Status.SUCCESS:
        return success;

      case AssetDownloadStatus.Status.PREPARING_CLEARING_ASSET_CACHE:
        return clearingAssetsCache;

      case AssetDownloadStatus.Status.META_HASH_DOWNLOAD_ERROR:
        return metaHashDownloadError;

      case AssetDownloadStatus.Status.META_HASH_DESERIALIZATION_ERROR:
        return metaHashDeserializationError;

      case AssetDownloadStatus.Status.PLATFORM_HASH_ERROR:
        return platformHashError;

      case AssetDownloadStatus.Status.META_HASH_ERROR:
        return metaHashError;

      case AssetDownloadStatus.Status.MANIFEST_ERROR:
        return manifestError;

      case AssetDownloadStatus.Status.COPY_ERROR:
        return copyError;

      case AssetDownloadStatus.Status.MOVE_ERROR:
        return moveError;

      case AssetDownloadStatus.Status.DOWNLOAD_ERROR:
        return downloadError;

      case AssetDownloadStatus.Status.DOWNLOAD_ITERATION_RETRY_WAIT:
        return downloadIterationRetryWait;

      case AssetDownloadStatus.Status.SPACE_NEEDED_ERROR:
        return spaceNeededError;
        
      default:
        return string.Empty;
    }
  }

  /// <summary>
  /// Pairs a bundle name prefix with the text shown while a matching bundle downloads.
  /// </summary>
  [System.Serializable]
  public class AssetBundleDownloadMessage
  {
    public string bundlePrefix;
    public LocalizedString message;
  }
}
