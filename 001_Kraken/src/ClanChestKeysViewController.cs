/*
 * Sets a keys bar's maximum from the configured keys per clan chest, and its progress to the held
 * keys when stats exist.
 */
using UnityEngine;
using Tacticsoft;

public class ClanChestKeysViewController : TableViewCell {
  [Header("Info")]
  public ProgressBarStyleController progressBarStyle;

  public void Setup(ClanChestRewardStats stats) {
    progressBarStyle.Setup(Singleton<ConfigStore>.Instance.keysForClanChest);
    if (stats != null) {
      progressBarStyle.SetProgress(stats.keys);
    }
  }
}
