/*
 * PVE encounter placed on a land, with index data, a corpse asset and the biome, built on
 * AbstractPve's reward descriptions.
 */
using System;

[Serializable]
public class LandPve : AbstractPve {
    public int landId;
    public int landPveIndex;
    public int landPveMaxIndex;
    public string displayedCorpseAsset;
    public int biomeId;
    public bool alwaysDisplay;

    public string GetCorpseAssetName() {
        // A null corpse asset falls back to "GoblinRubble1"; an empty string is kept as it is.
        return displayedCorpseAsset ?? "GoblinRubble1";
    }

    /// <summary>
    /// Returns the asset id of the first HERO_UNLOCK or HERO_HIRE reward, or 0 when there is none.
    /// </summary>
    public int GetDragonUnlockRewardId() {
        foreach (var rewardDescription in rewardDescriptions) {
            if (rewardDescription.rewardType == Reward.Type.HERO_UNLOCK || rewardDescription.rewardType == Reward.Type.HERO_HIRE) {
                return rewardDescription.rewardAssetId;
            }
        }
        return 0;
    }
}
