using UnityEngine;

/// <summary>
/// Scene singleton giving access to the shared asset containers.
/// </summary>
public class AssetContainerController : SingletonBehaviour<AssetContainerController>
{
    #region Public

    // The container for storing all of the game's UI Assets
    public UIAssetContainer uiAsset;
    // The container for storing all of the game's Equipment Assets
    public EquipmentAssetContainer equipmentAsset;
    // The container for storing all of the game's Color Assets
    public ColorAssetContainer colorAsset;

    #endregion Public
}
