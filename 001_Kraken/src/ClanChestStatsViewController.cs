/*
 * Fills the clan chest stats row with level text, a 3D chest model, a keys bar and an XP bar.
 * Setup clears this cell's earlier asset queries, then asks the AssetStore for the chest prefab
 * named by stats.displayedAsset or for the default one. The callback replaces the chest under
 * chestTransform and keeps its skinned mesh renderers. Those renderers' materials get a projection
 * set from the chest position through UIProjectionCameraController, and again whenever the rect's
 * size changes.
 */
using JALMELIO.Utility;
using UnityEngine;
using Tacticsoft;
using TMPro;
using UnityEngine.UI;

public class ClanChestStatsViewController : TableViewCell {
    [Header("Info")]
    public Text levelText;
    public Transform chestTransform;
    public ProgressBarStyleController keysProgressBar;
    public TextMeshProUGUI keysAmountText;
    public ProgressBarStyleController xpProgressBar;
    public Text xpAmountText;
    
    private GameObject chestInstance;
    private SkinnedMeshRenderer[] skinnedMeshRenderers;
    private float targetPositionX;
    private bool targetPositionUpdated = false;
            
    public void ShowInfo() {
        KrakenScreenController.Instance.ShowModal<ClanChestInfoModalController>();
    }

    // Has to be done for each prefab becasue it is loaded after the material
    void UpdateProjectionMatrixForChestPrefabs(bool overridePosition = false) {
        if (chestTransform == null) {
            return;
        }        
        // Get our position
        if (targetPositionUpdated == false || overridePosition) {
            targetPositionX = chestTransform.position.x;
            targetPositionUpdated = true;
        }
        Vector3 projectionCameraStatsPosition = new Vector3(targetPositionX, 0f, chestTransform.position.z);
        
        if (skinnedMeshRenderers != null) {
            foreach (var skinnedMeshRenderer in skinnedMeshRenderers) {
                if (skinnedMeshRenderer != null && skinnedMeshRenderer.materials != null) {
                    UIProjectionCameraController.Instance.SetupProjectionMatrixForMaterials(skinnedMeshRenderer.materials, projectionCameraStatsPosition, Color.white);
                }
            }
        }
    }

    /// <summary>
    /// Clears earlier models first, so repeated Setup calls leave one chest. Parenting with
    /// worldPositionStays true keeps the world scale copied from chestTransform.localScale, and the
    /// model is then centred on the mount.
    /// </summary>
    void ChestPrefabCallback(GameObject chestPrefab) {
        foreach (Transform child in chestTransform) {
            Destroy(child.gameObject);
        }

        chestInstance = Instantiate(chestPrefab); 
        chestInstance.transform.localScale = chestTransform.localScale;
        chestInstance.transform.SetParent(chestTransform, true);
        chestInstance.transform.localPosition = Vector3.zero;  
        skinnedMeshRenderers = chestInstance.GetComponentsInChildren<SkinnedMeshRenderer>();
        UpdateProjectionMatrixForChestPrefabs(false);
    }
        
    /// <summary>
    /// A size change may move the chest, so the cached X is read again here.
    /// </summary>
    protected void OnRectTransformDimensionsChange() {
        UpdateProjectionMatrixForChestPrefabs(true);
    }      

    public void Setup(ClanChestRewardStats stats) {
        AssetStore.Instance.ClearQueriedAssets(this);
      
        if (stats == null) {
          Debug.LogError("ClanChestStatsViewController.Setup: stats is null");
        }
        // Null stats are logged and then shown as level 0, the default chest and 0 keys.
        int level = stats != null ? stats.level : 0;
        levelText.text = string.Format((string)new LocalizedString("Level {0}"), level);
        if (stats != null) {
            if (!string.IsNullOrEmpty(stats.displayedAsset)) {
                AssetStore.Instance.GetChestPrefabAsync(this, stats.displayedAsset, ChestPrefabCallback);
            } else {
                AssetStore.Instance.GetDefaultChestPrefab(this, ChestPrefabCallback);
            }
        } else {
            AssetStore.Instance.GetDefaultChestPrefab(this, ChestPrefabCallback);
        }

        int keys = stats != null ? stats.keys : 0;
        int keysMax = Singleton<ConfigStore>.Instance.keysForClanChest;
        keysProgressBar.Setup(keysMax);
        keysProgressBar.SetProgress(keys);
        keysAmountText.text = string.Format((string)new LocalizedString("{0}/{1}"), KrakenUtility.FormatTruncatedDecimal(keys), KrakenUtility.FormatDecimal(keysMax));

        long experience = stats != null ? stats.experience : 0;
        long experienceMin = stats != null ? stats.levelExperienceStart : 0;
        // With null stats this is 0, not null, so the first branch below runs with a zero-sized
        // bar.
        long? experienceMax = stats != null ? stats.levelExperienceEnd : 0;

        // Example: start 1000, end 1500 and experience 1200 give a bar of 500 with progress 200. A
        // null end means max level, and the bar is set full with experience as both size and
        // progress.
        if (experienceMax != null) {
            xpProgressBar.Setup(experienceMax.Value - experienceMin);
            xpProgressBar.SetProgress(experience - experienceMin);
            xpAmountText.text = string.Format((string)new LocalizedString("XP: {0}/{1}"), KrakenUtility.FormatDecimal(experience), KrakenUtility.FormatDecimal((long)experienceMax));
        } else {
            xpProgressBar.Setup(experience);
            xpProgressBar.SetProgress(experience);
            xpAmountText.text = (string)new LocalizedString("XP: MAX!");
        }
    }

    public override void Clean() {
        AssetStore.Instance.ClearQueriedAssets(this);
        base.Clean();
    }
}
