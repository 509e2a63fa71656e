/*
 * Issues count asynchronous requests for one RuntimeAnimatorController asset and records
 * completions in a set of request indices, showing loaded and total counts in two Text fields. The
 * loading flag makes LoadScouts and LoadGoblins ignore calls until every request has answered.
 * Each load starts by calling Unload to release earlier queries and reset the display.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class RuntimeAnimatorControllerLoadTest : MonoBehaviour
{
    public int count;

    [Header("UI")]
    public Text currentCountText;
    public Text totalCountText;

    private bool loading;
    private int totalAssetsToLoad;
    private HashSet <int> loadedAssets = new HashSet <int>();

    private AssetStore assetStore
    {
        get
        {
            return AssetStore.Instance;
        }
    }

    public void Unload()
    {
        assetStore.ClearQueriedAssets(this);
        
        loadedAssets.Clear();
        currentCountText.text = "0";
    }
    public void LoadScouts()
    {
        if(loading)
            return;

        loading = true;

        Unload();

        string assetName = assetStore.GetAssetName(AssetChannel.RealmCharacter, 3);
        GetAssets(assetName);
    }
    public void LoadGoblins()
    {
        if(loading)
            return;

        loading = true;

        Unload();

        string assetName = "[RealmTroop]_TroopGoblin";
        GetAssets(assetName);
    }

    private void GetAssets(string assetName)
    {
        totalAssetsToLoad = count;
        totalCountText.text = totalAssetsToLoad.ToString();

        for(int i = 0; i < totalAssetsToLoad; ++i)
        {
            // Copies the loop variable so each callback gets its own index rather than the shared
            // counter.
            int index = i;

            assetStore.GetAssetAsync<RuntimeAnimatorController>(this, assetName, (rac) => 
            {
                OnAssetLoaded(rac, index);
            });
        }
    }

    private void OnAssetLoaded(RuntimeAnimatorController animatorController, int index)
    {
        // The set keeps a repeated callback for the same index from counting twice.
        bool wasAdded = loadedAssets.Add(index);

        int loadedAssetCount = loadedAssets.Count;

        currentCountText.text = loadedAssetCount.ToString();

        // With count 0 no callback arrives, so loading stays true and later load calls return
        // early.
        if(loadedAssetCount == totalAssetsToLoad)
        {
            loading = false;
        }
    }
}
