/*
 * Pools an object whose poolable prefab is loaded from AssetStore by channel and name on awake. An
 * empty path or a missing asset disables growth, logs an error and skips the base setup. OnDestroy
 * releases the assets queried under this pool before base cleanup.
 */
using System;
using UnityEngine;

public class AssetPool : BaseObjectPool
{
	public AssetChannel assetChannel;
	public string assetName;

	protected override void OnAwake()
	{
		string assetPath = AssetStore.GetAssetName(assetChannel, assetName);

		if(string.IsNullOrEmpty(assetPath) || (poolableObject = AssetStore.Instance.GetAsset<BasePoolableObject>(this, assetPath)) == null)
		{
			grows = false;
			JALMELIO.Utility.Logging.LogError("Object Pool: Poolable object not found at path {0} (Try adding the BasePoolableObject component to object.)", assetPath);
			return;
		}

		base.OnAwake();
	}

	protected override void OnDestroy()
	{
		AssetStore.Instance.ClearQueriedAssets(this);
		base.OnDestroy();
	}
}
