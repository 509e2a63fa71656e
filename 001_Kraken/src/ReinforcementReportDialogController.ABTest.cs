/*
 * Shows a reinforcement combat report with two tabs. The overview tab holds a banner, the notice
 * message and both combat sides, and the participant tab is a list that this class feeds to a
 * TableView as its data source. Setup takes a notice and an optional combat; with no combat the
 * initiators are hidden and the table reports zero rows. OnPush marks an unviewed combat as viewed
 * and opens the overview tab. OnPop records the notice as last closed and releases assets and side
 * views.
 */
using JALMELIO;
using JALMELIO.Utility;
using Tacticsoft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ReinforcementReportDialogController : CombatReportDialogController, ITableViewDataSource
{
    [Header("General")]
    public GameObject initiatorsContainer;
    public GameObject participantsContainer;
    public GameObject powerContainer;

    public ToggleGroup tabs;
    public Toggle overviewTab;
    public GameObject overviewArrow;
    public Toggle participantTab;
    public GameObject participantArrow;


    [Header("Overview - General")]
    public ScrollRect overviewScrollRect;
    public BattleReportDialogCombatSide userSide;
    public BattleReportDialogCombatSide enemySide;

    [Header("Overview - Banner")]
    public Image bannerBackground;
    public Sprite bannerVictorySprite;
    public Sprite bannerDefeatSprite;
    public Text bannerText;

    [Header("Overview - Description")]
    public GameObject descContainer;
    public TMP_Text descText;

    [Header("Participants")]
    public TableView participantTableView;
    public BattleReportParticipantHeaderController participantHeaderPrefab;
    public BattleReportParticipantItemController participantItemPrefab;

    private ColorAssetContainer colorAsset { get { return AssetContainerController.Instance.colorAsset; } }  

    public override void Setup(params object[] args)
    {
        // Without a combat, only the notice text is shown.
        if (args.Length < 1 || args.Length > 2)
        {
            Logging.LogError("{0}: 1 or 2 parameters expected [(Notice) notice, (Combat) combat], got {1}", Logging.GetLogPrefix(this), args.Length);
            return;
        }

        notice = args[0] as Notice;

        if (args.Length == 2)
        {
            combat = args[1] as Combat;
            processedCombatData = combat.processedData;
            participantTableView.dataSource = this;
        }

        SetupOverview();
    }

    protected override void Awake()
    {
        base.Awake();
        
        if (combat != null)
        {
            // Covers a combat that is already set when Awake runs. Setup assigns the data source
            // itself when the combat arrives there.
            participantTableView.dataSource = this;
        }
    }

    public override void OnPush()
    {
        base.OnPush();

        if (combat != null)
        {
            if (!combat.viewed)
            {
                // The local flag is set straight away, so later pushes skip this call without
                // waiting for its result.
                CombatManager.ViewCombatResult(combat.combatInstanceId, null, KrakenUtility.GetDefaultFailureCallback(), true);
                combat.viewed = true;
            }
        }
        
        // Each push starts on the overview tab, and OnTabClicked is called directly so the
        // matching panels are shown.
        overviewTab.isOn = true;
        OnTabClicked(true);
    }

    public override void OnPop()
    {
        if (notice != null)
        {
            Singleton<NoticeStore>.Instance.SetLastClosedId(notice.id);
            // Cleared after recording, so a later pop without a new Setup doesn't record the same
            // id again.
            notice = null;
        }

        assetStore.ClearQueriedAssets(this);

        userSide.Clean();
        enemySide.Clean();

        base.OnPop();
    }

    public void OnTabClicked(bool active)
    {
        // Toggle callbacks also fire for the toggle being switched off. Only the activating call
        // switches panels, and it reads overviewTab to choose which.
        if (active)
        {
            if (overviewTab.isOn)
            {
                overviewScrollRect.gameObject.SetActive(true);
                overviewArrow.SetActive(true);
                
                participantTableView.gameObject.SetActive(false);
                participantArrow.SetActive(false);
            }
            else
            {
                overviewScrollRect.gameObject.SetActive(false);
                overviewArrow.SetActive(false);
                
                participantTableView.gameObject.SetActive(true);
                participantArrow.SetActive(true);
                
                // Rows are rebuilt every time the participants tab opens.
                participantTableView.ReloadData();
            }
        }
    }

    public void OnUserInitiatorClick()
    {
        // The user's side is the attacker when IsAttacker holds and the defender otherwise. The
        // enemy handler uses the opposite side.
        ShowInitiator(IsAttacker ? CombatSide.ATTACKER : CombatSide.DEFENDER);
    }

    public void OnEnemyInitiatorClick()
    {
        ShowInitiator(IsAttacker ? CombatSide.DEFENDER : CombatSide.ATTACKER);
    }

    private void ShowInitiator(CombatSide side)
    {
        // Only user cities open a profile; clicks on any other site type do nothing.
        if (side == CombatSide.ATTACKER &&
            combat.attackerType == SiteType.USER_CITY)
        {
            ProfileService.ProfileLink(combat.attackerId);
        }
        else if (side == CombatSide.DEFENDER &&
                 combat.defenderType == SiteType.USER_CITY)
        {
            ProfileService.ProfileLink(combat.defenderId);
        }
    }
    
    private void SetupOverview()
    {
        SetupDesc();
        SetupBanner();
    }

    private void SetupDesc()
    {
        if (notice == null || string.IsNullOrEmpty(notice.message))
        {
            descContainer.SetActive(false);
        }
        else
        {
            descText.text = KrakenUtility.FormatColor(notice.message, false);
            descContainer.SetActive(!string.IsNullOrEmpty(descText.text));
        }
    }

    private void SetupBanner()
    {
        // The banner always uses the victory sprite and the "Return" text, whatever the combat's
        // result.
        bannerBackground.sprite = bannerVictorySprite;
        bannerText.text = new LocalizedString("Return");

        if (combat != null)
        {
            userSide.Setup(combat, combat.processedData, combat.processedData.userSide, showStats: combat.IsPvp, isAnimated: true);
            // The enemy panel takes the opposite role to the user's.
            enemySide.Setup(combat, combat.processedData, IsAttacker ? CombatSide.DEFENDER : CombatSide.ATTACKER, showStats: combat.IsPvp, isAnimated: true);
            
            initiatorsContainer.gameObject.SetActive(true);
        }
        else
        {
            initiatorsContainer.gameObject.SetActive(false);
        }
    }
    
    public int GetNumberOfRowsForTableView(TableView tableView)
    {
        if (combat == null)
        {
            return 0;
        }
        
        // Rows are a header, the user's side, a second header, then the enemy side. For example, 3
        // user and 2 enemy participants give 7 rows, with headers at 0 and 4.
        return combat.processedData.attacker.participants.Count + combat.processedData.defender.participants.Count + 2; // +2 for headers
    }
    
    private TableViewCell GetPrefabForRow(TableView tableView, int row)
    {
        // The second header sits right after the last user row.
        if (row == 0 || row == UserCollection.participants.Count + 1)
        {
            return participantHeaderPrefab;
        }
        else
        {
            return participantItemPrefab;
        }
    }
    
    public float GetHeightForRowInTableView(TableView tableView, int row)
    {
        TableViewCell prefab = GetPrefabForRow(tableView, row);
        
        // Heights come from the prefabs, so all headers share one height and all items share
        // another.
        return (prefab.transform as RectTransform).rect.height;
    }
    
    public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
    {
        TableViewCell prefab = GetPrefabForRow(tableView, row);
        // Reuses a pooled cell with the prefab's identifier and instantiates a new one only when
        // none is free.
        TableViewCell cell = tableView.GetReusableCell(prefab.reuseIdentifier);

        if (cell == null)
        {
            cell = GameObject.Instantiate(prefab);
            cell.name = prefab.name;
        }
        
        if (prefab == participantHeaderPrefab)
        {
            bool header1 = row == 0;
            
            // The first header shows the user's attack total and the second header shows the
            // enemy's.
            long attackPowerTotal = header1 ? UserCollection.all.attackTotal : EnemyCollection.all.attackTotal;

            (cell as BattleReportParticipantHeaderController).Setup(attackPowerTotal, header1, ShowEnemyStats);
        }
        else
        {
            CombatParticipant participant;
            
            // Item rows and headers are both placed using the UserCollection count.
            if (row <= UserCollection.participants.Count)
            {
                int userIndex = row - 1;

                participant = UserCollection.participants[userIndex];
            }
            else
            {
                // With 3 user participants, row 5 maps to enemy index 0, just as row 1 maps to
                // user index 0 above.
                int enemyIndex = row - 2 - UserCollection.participants.Count;

                participant = EnemyCollection.participants[enemyIndex];
            }

            (cell as BattleReportParticipantItemController).Setup(participant, ShowEnemyStats);
        }
        
        return cell;
    }
}
