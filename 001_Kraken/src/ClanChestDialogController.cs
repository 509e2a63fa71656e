/*
 * Feeds a TableView with the clan chest list: a stats row, the active non-monster chests, then a
 * header and the monster chests. ClanChestDialogController builds a ClanChestTableViewSource on
 * each enable, and that source observes the ClanRewardStore's reward stats and chests until
 * disable. Every chests update splits the active chests by DropsFromWorldPve into two sorted lists
 * and recomputes the header row. The data source methods then map row indices onto those lists.
 * The id of a chest collected through a cell is kept so the matching monster chest cell can be set
 * up as opened.
 */
using System.Collections.Generic;
using UnityEngine;
using Tacticsoft;
using TMPro;
using JALMELIO.Observation;

/// <summary>
/// Acts as the table's data source and as the delegate that chest cells call back into.
/// </summary>
internal class ClanChestTableViewSource : ITableViewDataSource, IClanChestViewDelegate {
  private ClanChestDialogController controller;
  private TableView tableView;
  private Transform mount;
  public ClanChestStatsViewController statsControllerPrefab;
  public ClanChestHeaderController monsterSlayerHeaderPrefab;
  public ClanChestViewController chestPrefab;

  //  ClanChestTableViewSource init variables
    List<UserClanChest> sortedClanChests = new List<UserClanChest>();
    List<UserClanChest> sortedMonsterChests = new List<UserClanChest>();

  private float statsPrefabPreferredHeight;
  private float headerPrefabPreferredHeight;
  private float chestPrefabPreferredHeight;
  
  /// <summary>
  /// Starts at -1 so that no row counts as the header until CalculateHeaderRow runs in the first
  /// chests update.
  /// </summary>
  private int headerRow = -1;
  private ClanChestRewardStats rewardStats;
  /// <summary>
  /// Holds the instance id of the last chest collected through CollectChest, which is compared
  /// against monster chests to mark their cell as opened.
  /// </summary>
  private int? openedClanChestInstanceId = null;
  private int? backupOpenedClanChestInstanceId = null;
  
  public ClanChestTableViewSource(ClanChestDialogController controller, TableView tableView, Transform mount, ClanChestStatsViewController statsControllerPrefab, ClanChestHeaderController monsterSlayerHeaderPrefab, ClanChestViewController chestPrefab) {
    this.controller = controller;
    this.tableView = tableView;
    this.mount = mount;
    this.statsControllerPrefab = statsControllerPrefab;
    this.monsterSlayerHeaderPrefab = monsterSlayerHeaderPrefab;
    this.chestPrefab = chestPrefab;

    statsPrefabPreferredHeight = statsControllerPrefab.GetComponent<UnityEngine.UI.LayoutElement>().preferredHeight;
    headerPrefabPreferredHeight = monsterSlayerHeaderPrefab.GetComponent<UnityEngine.UI.LayoutElement>().preferredHeight;
    chestPrefabPreferredHeight = chestPrefab.GetComponent<UnityEngine.UI.LayoutElement>().preferredHeight;

    tableView.dataSource = this;
  }

  /// <summary>
  /// Subscribes to both store values, then fills state by calling each handler with false, so only
  /// the single ReloadData below rebuilds the table.
  /// </summary>
  public void StartObservation() {
    var clanRewardStore = Singleton<ClanRewardStore>.Instance;
    clanRewardStore.rewardStats.Observe(OnClanStatsUpdate);
    clanRewardStore.chests.Observe(OnClanChestsUpdate);

    this.OnClanStatsUpdate(false);
    this.OnClanChestsUpdate(false);

    tableView.ReloadData();
  }

  public void StopObservation() {
    var clanRewardStore = Singleton<ClanRewardStore>.Instance;
    clanRewardStore.chests.RemoveObservation(OnClanChestsUpdate);
    clanRewardStore.rewardStats.RemoveObservation(OnClanStatsUpdate);
  }

  /// <summary>
  /// While ReloadData runs during a stats update, the opened id reads as null, so monster chest
  /// cells set up in that call get false for their opened flag. RestoreOpenedClanChestId puts the
  /// saved id back afterwards.
  /// </summary>
  private void BackupOpenedClanChestId() {
    backupOpenedClanChestInstanceId = openedClanChestInstanceId;
    openedClanChestInstanceId = null;
  }

  private void RestoreOpenedClanChestId() {
    openedClanChestInstanceId = backupOpenedClanChestInstanceId;
  }

  void OnClanStatsUpdate() {
    OnClanStatsUpdate(true);
  }

  void OnClanStatsUpdate(bool reloadData) {
    // A null value is logged but still stored, and the stats cell later receives it as null.
    rewardStats = Singleton<ClanRewardStore>.Instance.rewardStats.val;
    if (rewardStats == null) {
      Debug.LogError("ClanChestDialogController.OnClanStatsUpdate: rewardStats is null, reloadData: " + reloadData);
    }
    // only update when information has changed
    if (reloadData) {
      BackupOpenedClanChestId();
      tableView.ReloadData();
      RestoreOpenedClanChestId();
    }
  }

  void OnClanChestsUpdate() {
    OnClanChestsUpdate(true);
  }

  /// <summary>
  /// Rebuilds both lists from scratch. Inactive chests are dropped, a chest whose ClanChest is null
  /// counts as a non-monster chest, and each list is sorted with UserClanChestComparer. A null
  /// chest collection leaves both lists empty.
  /// </summary>
  void OnClanChestsUpdate(bool reloadData) {
    var clanChests = Singleton<ClanRewardStore>.Instance.chests.Values;
    sortedClanChests.Clear();
    sortedMonsterChests.Clear();
    if (clanChests != null) {
      foreach (var rawClanChest in clanChests) {
        if (!rawClanChest.active) {
            continue;
        }
        bool isMonsterChest = false;
        ClanChest cc = rawClanChest.ClanChest;
        if (cc != null){
            isMonsterChest = cc.DropsFromWorldPve;
        }
        if (isMonsterChest) {
          sortedMonsterChests.Add(rawClanChest);
        }
        else {
          sortedClanChests.Add(rawClanChest);
        }
      }
      sortedClanChests.Sort(new UserClanChestComparer());
      sortedMonsterChests.Sort(new UserClanChestComparer());
    }

    // monster chests default to bottom
    headerRow = CalculateHeaderRow();

    // only update when information has changed
    if (reloadData) {
      tableView.ReloadData();
      // Unlike a stats update, a chest update drops the opened id for good after reloading.
      openedClanChestInstanceId = null;
    }
  }

  /// <summary>
  /// The header sits right after the clan chests even when there are no monster chests. In that
  /// case it equals the row count and is never requested.
  /// </summary>
  private int CalculateHeaderRow() {
    return 1 + sortedClanChests.Count;
  }

  void IClanChestViewDelegate.CollectChest(UserClanChest userClanChest) {
    ClanRewardService.CollectClanChest(controller.gameObject, userClanChest);
    openedClanChestInstanceId = userClanChest.instanceId;
  }

  /// <summary>
  /// Example: 3 clan chests and 2 monster chests give 1 + 3 + 1 + 2 = 7 rows. With no monster
  /// chests, the header row is left out.
  /// </summary>
  int ITableViewDataSource.GetNumberOfRowsForTableView(TableView tableView) {
    int numRows = 1;
    numRows += sortedClanChests.Count;
    if (sortedMonsterChests.Count > 0) {
      numRows += 1;
    }
    numRows += sortedMonsterChests.Count;
    return numRows;
  }

  float ITableViewDataSource.GetHeightForRowInTableView(TableView tableView, int row) {
    if (row == 0) {
      return statsPrefabPreferredHeight;
    } else if (row == headerRow) {
      return headerPrefabPreferredHeight;
    }
    return chestPrefabPreferredHeight;
  }

  TableViewCell ITableViewDataSource.GetCellForRowInTableView(TableView tableView, int row) {
    TableViewCell cell = null;
    if (row == 0) {
      ClanChestStatsViewController statsCell;
      cell = tableView.GetOrCreateCell(statsControllerPrefab, mount, statsControllerPrefab.reuseIdentifier, out statsCell);
      if (rewardStats == null) {
        Debug.LogError("ClanChestDialogController.Setup: rewardStats is null");
      }
      statsCell.Setup(rewardStats);
    } else if (row == headerRow) {
      ClanChestHeaderController headerCell;
      cell = tableView.GetOrCreateCell(monsterSlayerHeaderPrefab, mount, monsterSlayerHeaderPrefab.reuseIdentifier, out headerCell);
      headerCell.Setup(true, sortedMonsterChests.Count, sortedClanChests.Count);
    } else {
      ClanChestViewController chestCell;
      cell = tableView.GetOrCreateCell(chestPrefab, mount, chestPrefab.reuseIdentifier, out chestCell);
      if (row < headerRow) {
        int chestIndex = row-1;
        chestCell.Setup(this, sortedClanChests[chestIndex]);
      } else {
        // Skips the stats row, the clan chests and the header. Example with 3 clan chests: row 5
        // gives 5 - 1 - 3 - 1 = 0, the first monster chest.
        int chestIndex = row-1-sortedClanChests.Count-1;
        int instanceId = sortedMonsterChests[chestIndex].instanceId;
        // Comparing an int with the nullable id gives false while no chest is opened.
        chestCell.Setup(this, sortedMonsterChests[chestIndex], true, instanceId == openedClanChestInstanceId, controller.scrollRectParent);
      }
    }
    return cell;
  }
}

public class ClanChestDialogController : MonoBehaviour {
    [Header("Clan Chest List")]
    public TableView tableView;
    public Transform viewMount;
    public GameObject scrollRectParent;
    public ClanChestStatsViewController statsControllerPrefab;
    public ClanChestHeaderController monsterSlayerHeaderPrefab;
    public ClanChestViewController chestControllerPrefab;

    ClanChestTableViewSource tableViewSource;

    /// <summary>
    /// The if (this) test is Unity's check for a destroyed object. A new data source is built on
    /// every enable, so its lists and opened id start fresh each time.
    /// </summary>
    void OnEnable() {
      if (this) {
        // important to set the observation on the data source, not just the dialog the data source is held on
        tableViewSource = new ClanChestTableViewSource(this, tableView, viewMount, statsControllerPrefab, monsterSlayerHeaderPrefab, chestControllerPrefab);
        tableViewSource.StartObservation();
      }
    }

    void OnDisable() {
      if (this && tableViewSource != null) {
        tableViewSource.StopObservation();
      }
    }
}

public class ClanChestExperienceViewController : TableViewCell {
  [Header("Info")]
  public UnityEngine.UI.Text nextLevelInfo;
  public ProgressBarStyleController progressBarStyle;

  /// <summary>
  /// Null stats leave the cell unchanged. With a level end, shows the next level and a bar over
  /// this level's span: start 1000, end 1500 and 1200 experience give a bar of 500 with progress
  /// 200. A null end means max level, shown with zero remainder and a Max level label.
  /// </summary>
  public void Setup(ClanChestRewardStats stats) {
    if (stats != null) {
      if (stats.levelExperienceEnd != null) {
        nextLevelInfo.text = string.Format((string)new LocalizedString("Next level: {0}"), stats.level + 1);
        progressBarStyle.Setup((int) (stats.levelExperienceEnd - stats.levelExperienceStart));
        progressBarStyle.SetProgress(stats.experience - stats.levelExperienceStart);
      } else {
        nextLevelInfo.text = string.Format((string)new LocalizedString("Level {0}"), stats.level);
        progressBarStyle.SetRemainder(0);
        progressBarStyle.SetTextOverride((string)new LocalizedString("Max level!"));
      }
    }
  }
}

public class ClanChestHeaderController : TableViewCell {
    public TextMeshProUGUI headerText;
    public TextMeshProUGUI chestCount;

    /// <summary>
    /// Only the monster branch writes the count, as current monster chests over the
    /// CLAN_CHEST_SLOTS_ADDITION attribute truncated to long; for example, 2 chests and 5.0 give
    /// 2/5. The header text keeps whatever the prefab holds. Any other call clears both texts.
    /// </summary>
    public void Setup(bool isMonsterChest, int monsterChestCount, int clanChestCount) {
        if (isMonsterChest) {
          float monsterSlayerSlotAddition =
            Singleton<AttributeStore>.Instance.GetValueForAttributeKey(AttributeKey.CLAN_CHEST_SLOTS_ADDITION, true);
          chestCount.text = string.Format((string)new LocalizedString("{0}/{1}"), KrakenUtility.FormatDecimal(monsterChestCount, KrakenUtility.NameOfNumber.NONE), KrakenUtility.FormatDecimal((long)monsterSlayerSlotAddition, KrakenUtility.NameOfNumber.NONE));
        }
        else {
          headerText.text = string.Empty;
          chestCount.text = string.Empty;
        }
    }
}
