/*
 * Runs a chat screen with three modes: realm and clan chat on a two-page carousel that can be
 * swiped, and a diplomacy board of comments for one clan. The class is the data source for three
 * table views. Rows come from ChatStore, except for another clan's board, which is polled from
 * GroupWallManager into local collections. Setup picks the mode and clan id, then OnShow
 * subscribes to store observables and OnHide removes them. UpdateChatMenu is the central switch:
 * it reloads the table, moves the carousel, clears unread counts and gates input by town-hall
 * level. Sending is checked for requirement and cost, then passed to ChatService; the button and
 * indicator are restored on either outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;
using DG.Tweening;
using Newtonsoft.Json.Linq;
using Tacticsoft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Serves rows to realmTableView, groupTableView and diplomacyBoardTableView by comparing the
/// tableView argument against each field. CollectChest is the entry point used by clan chest cells.
/// </summary>
public class ChatMenuController : KrakenMenuController, ITableViewDataSource, IClanChestViewDelegate
{
    //==================================================
    // Fields [Editor]
    //==================================================

    [Header("Prefabs")]
    public ChatMenuItemController chatMenuItemPrefab;
    /// <summary>
    /// GetPrefabForMessage uses this for the local user's own messages.
    /// </summary>
    public ChatMenuItemController chatMenuOwnItemPrefab;
    /// <summary>
    /// Used for group member changes where the member joined.
    /// </summary>
    public ChatMenuItemController chatMenuSystemGreenItemPrefab;
    /// <summary>
    /// Used for removed messages and for group member changes where the member left.
    /// </summary>
    public ChatMenuItemController chatMenuSystemRedItemPrefab;

    [Header("Content")]
    public ObjectPool hotLinkPool;
    public ObjectPool clanChestPool;
    public RectTransform content;
    public Button scrollToEndButton;

    [Header("Content - Regular")]
    public ScrollRect carousel;
    /// <summary>
    /// The realm and group tables sit side by side inside the carousel content, which Setup sizes
    /// to two screen widths.
    /// </summary>
    public TableView realmTableView;
    public TableView groupTableView;
    public GameObject groupEmptyView;

    [Header("Content - Diplomacy")]
    public TableView diplomacyBoardTableView;

    [Header("Header - Regular")]
    public RectTransform header;
    public GameObject regularHeader;
    public TMP_Text regularTitle;
    public Button pageLeftButton;
    public Button pageRightButton;
    public PageIndicatorController pageIndicator;
    /// <summary>
    /// Scrolls the announcement text. OnGroupTopicUpdate sets its content width and shows or hides
    /// it.
    /// </summary>
    public TickerTapeView groupTopicTicker;
    public StatLayoutController groupTopicLayout;

    [Header("Header - Diplomacy")]
    public GameObject diplomacyHeader;
    public Button deleteButton;
    public Image deleteImage;

    [Header("Footer")]
    public RectTransform footer;
    public ChatModeIndicator chatModeIndicator;
    public NativeInputField chatInput;
    public Button chatInputTextAreaButton;
    public ChatButtonController chatButton;
    /// <summary>
    /// In diplomacy mode the stat text shows the post price. The label shows a placeholder or a
    /// town-hall requirement.
    /// </summary>
    public StatLayoutController chatPlaceholder;
    public MiniActivityIndicatorController sendingIndicator;

    [Header("Settings")]
    public int messageChunkingMaxSeconds = 60;
    /// <summary>
    /// The scroll-to-end button appears only when the view is more than this distance above the
    /// bottom.
    /// </summary>
    public float scrollToEndVisibleThreshold = 400.0f;
    public float scrollToEndVelocity = 0.005f;
    public float scrollToEndMinDuration = 0.1f;
    public float scrollToEndMaxDuration = 0.75f;
    public float scrollToEndFadeDuration = 0.1f;

    [Header("Sprite")]
    public Sprite deleteSpriteActive;
    public Sprite deleteSpriteInactive;

    //==================================================
    // Fields [Private]
    //==================================================

    // Group Topic Layout
	private HorizontalLayoutGroup groupTopicHorizontalLayout;

    // Clan Chest
	private int? openedClanChestInstanceId;
      
    // Other Group Comments
    private Dictionary<int, GroupComment> otherGroupComments;
    private List<int> otherGroupCommentIdList;
    /// <summary>
    /// Acts as the incremental fetch cursor: the highest lastModifyTime seen so far, sent with each
    /// poll.
    /// </summary>
    private int otherGroupCommentLastModifyTime;

    /// <summary>
    /// Is true while a request for another clan's comments is in flight, so polls cannot overlap.
    /// </summary>
    private bool onProcessingGetCommentRequest;

    // Delete Mode
    private bool deleteSelected;

    // Chat Input
    private float defaultContentMinY;
    private float defaultFooterY;
    private float defaultChatInputY;
    private float defaultChatButtonY;

    // Screen Adjustment
    private float safeAreaBottom;
    /// <summary>
    /// Only whether this is above 0.01 matters. Update compares that state each frame to detect the
    /// keyboard opening or closing.
    /// </summary>
    private float currentKeyboardHeight;
    
    //==================================================
    // Properties
    //==================================================

    public ChatMenuMode mode { get; private set; }

    /// <summary>
    /// Set only when Setup receives two arguments; otherwise it keeps its earlier value.
    /// </summary>
    public int? commentGroupId { get; private set; }

    /// <summary>
    /// Decides whether the diplomacy board reads the player's own comments from ChatStore or polls
    /// another clan's board.
    /// </summary>
    private bool IsMyGroupForComment { get { return commentGroupId == Singleton<GroupStore>.Instance.groupId; } }

    ChatBarController chatBar { get { return KrakenScreenController.Instance.chatBar; } }
	ChatStore chatStore { get { return Singleton<ChatStore>.Instance; } }
    ResourceStore resourceStore { get { return Singleton<ResourceStore>.Instance; } }
    ColorAssetContainer colorAsset { get { return SingletonBehaviour<AssetContainerController>.Instance.colorAsset; } }

    //==================================================
    // Unity Methods
    //==================================================

    protected override void Awake()
    {
        // The safe-area offsets below run once per instance. The header's bottom edge moves down
        // by the top inset. The footer and all three table views move up by the bottom inset, so
        // content stays clear of device cutouts.
        base.Awake();

      header.offsetMin = new Vector2(header.offsetMin.x, header.offsetMin.y - KrakenUtility.GetSafeAreaTop());
        safeAreaBottom = KrakenUtility.GetSafeAreaBottom();
        footer.anchoredPosition = new Vector2(footer.anchoredPosition.x, footer.anchoredPosition.y + safeAreaBottom);
        RectTransform realmTableRT = realmTableView.transform as RectTransform;
        RectTransform groupTableRT = groupTableView.transform as RectTransform;
        RectTransform diplomacyBoardTableRT = diplomacyBoardTableView.transform as RectTransform;
        realmTableRT.anchoredPosition = new Vector2(realmTableRT.anchoredPosition.x, realmTableRT.anchoredPosition.y + safeAreaBottom);
        groupTableRT.anchoredPosition = new Vector2(groupTableRT.anchoredPosition.x, groupTableRT.anchoredPosition.y + safeAreaBottom);
        diplomacyBoardTableRT.anchoredPosition = new Vector2(diplomacyBoardTableRT.anchoredPosition.x, diplomacyBoardTableRT.anchoredPosition.y + safeAreaBottom);
    }

    /// <summary>
    /// Setup accepts 0 to 2 arguments: an optional ChatMenuMode and an optional clan id for the
    /// diplomacy board. With no mode argument, the last mode stored in PreferenceStore is used.
    /// </summary>
    public override void Setup(params object[] args)
    {
        // Initial setup
        if (args.Length > 2)
        {
            // Setup logs and aborts when given more than two arguments, leaving the earlier state
            // in place.
            Logging.LogError("{0}: 0 to 2 parameters expected [(ChatMenuMode) mode], [(int) groupId] got {1}", Logging.GetLogPrefix(this), args.Length);
            return;
        }
        mode = PreferenceStore.Instance.chatMenuMode;
        if (args.Length >= 1)
        {
            mode = (ChatMenuMode)args[0];
        }
        if (args.Length == 2)
        {
            commentGroupId = (int)args[1];
        }
        chatInputTextAreaButton.enabled = false;
        realmTableView.dataSource = this;
        groupTableView.dataSource = this;
        diplomacyBoardTableView.dataSource = this;

        if (groupTopicHorizontalLayout == null)
            groupTopicHorizontalLayout = groupTopicLayout.GetComponent<HorizontalLayoutGroup>();

        RectTransform parentRT = transform as RectTransform;
        // Two pages of the parent's width: page 0 is realm chat, page 1 is clan chat.
        // SetCarouselPage relies on this layout.
        carousel.content.sizeDelta = new Vector2(parentRT.rect.width * 2, carousel.content.sizeDelta.y);

        bool diplomacy = mode == ChatMenuMode.DIPLOMACY;
        regularHeader.SetActive(!diplomacy);
        carousel.gameObject.SetActive(!diplomacy);
        diplomacyHeader.SetActive(diplomacy);
        diplomacyBoardTableView.gameObject.SetActive(diplomacy);

        if (diplomacy)
        {
            // The delete toggle appears only on the player's own clan board and only when
            // GroupStore allows deleting comments.
            deleteButton.gameObject.SetActive(IsMyGroupForComment && Singleton<GroupStore>.Instance.canDeleteGroupComment);
        }
        else
        {
            groupEmptyView.SetActive(false);
            pageIndicator.pageCount = 2;
        }

        // The cost stays 0 when no price is configured. SendChat refuses to send in that case.
        long diplomacyChatCost = 0;
        if (Singleton<ConfigStore>.Instance.postGroupCommentPrice != null)
        {
            diplomacyChatCost = Singleton<ConfigStore>.Instance.postGroupCommentPrice[0];
        }

        if (diplomacy)
        {
            chatPlaceholder.statText = KrakenUtility.FormatTruncatedDecimal(diplomacyChatCost, true, true);
            chatPlaceholder.labelText = GetChatPlaceHolderLabelText();
            chatPlaceholder.icon.gameObject.SetActive(true);
        }
        else
        {
            chatPlaceholder.statText = string.Empty;
            chatPlaceholder.icon.gameObject.SetActive(false);
        }
        UpdateChatPlaceholder();
    }

    /// <summary>
    /// Undoes OnShow's subscriptions. For another clan's board it also stops the polling coroutine
    /// and clears the in-flight flag, so the next OnShow can fetch again.
    /// </summary>
    public override void OnHide()
    {
        ResetInput();
        chatStore.globalMessageIdList.RemoveObservation(OnGlobalMessageUpdate);
        chatStore.groupChatIdList.RemoveObservation(OnGroupChatUpdate);
        chatStore.groupTopic.RemoveObservation(OnGroupTopicUpdate);
        chatStore.unreadGlobalChatCount.RemoveObservation(CheckGlobalChatUnreadCount);
        chatStore.unreadGroupChatCount.RemoveObservation(CheckGroupChatUnreadCount);
        resourceStore.displayedResources.RemoveObservation(OnDisplayedResourcesUpdate);
        Singleton<LandStore>.Instance.lands.RemoveObservation(OnLandsUpdate);
        Singleton<ClanRewardStore>.Instance.chests.RemoveObservation(OnClanChestUpdate);
        if (IsMyGroupForComment)
        {
            chatStore.groupComments.RemoveObservation(OnGroupCommentUpdate);
        }
        else
        {
            // Stops the GetOtherGroupCommentsInCoroutine loop that OnShow started.
            StopAllCoroutines();
            this.onProcessingGetCommentRequest = false;
        }
        chatInput.interactable = false;
        // Pairs with PauseConversation in OnShow.
        KrakenScreenController.Instance.conversationOverlayController.ResumeConversation();
    }

    public override void OnShow()
    {
        // Re-captured on every show. Update and OnKeyboardChange animate relative to these resting
        // positions.
        defaultContentMinY = content.offsetMin.y;
        defaultFooterY = footer.anchoredPosition.y;
        defaultChatInputY = (chatInput.transform as RectTransform).anchoredPosition.y;
        defaultChatButtonY = (chatButton.transform as RectTransform).anchoredPosition.y;
        chatBar.chatMode = mode;
        chatStore.globalMessageIdList.Observe(OnGlobalMessageUpdate);
        chatStore.groupChatIdList.Observe(OnGroupChatUpdate);
        chatStore.groupTopic.Observe(OnGroupTopicUpdate);
        chatStore.unreadGlobalChatCount.Observe(CheckGlobalChatUnreadCount);
        chatStore.unreadGroupChatCount.Observe(CheckGroupChatUnreadCount);
        resourceStore.displayedResources.Observe(OnDisplayedResourcesUpdate);
        // Lands are watched only while at least one chat unlock level is unreached. OnLandsUpdate
        // removes this observer once both are met.
        if (Singleton<LandStore>.Instance.townHallLevel < Singleton<ConfigStore>.Instance.chatGlobalUnlockTownhallLevel || Singleton<LandStore>.Instance.townHallLevel < Singleton<ConfigStore>.Instance.chatGroupUnlockTownhallLevel)
        {
            Singleton<LandStore>.Instance.lands.Observe(OnLandsUpdate);
        }
        Singleton<ClanRewardStore>.Instance.chests.Observe(OnClanChestUpdate);
        if (mode == ChatMenuMode.DIPLOMACY)
        {
            if (IsMyGroupForComment)
            {
                chatStore.groupComments.Observe(OnGroupCommentUpdate);
            }
            else
            {
                // Another clan's board starts empty with cursor 0. There is one immediate fetch
                // limited to 50 entries, then periodic polling.
                this.otherGroupComments = new Dictionary<int, GroupComment>();
                this.otherGroupCommentIdList = new List<int>();
                this.otherGroupCommentLastModifyTime = 0;
                GetOtherGroupComments(true);
                StartCoroutine(GetOtherGroupCommentsInCoroutine());
            }
        }
        // Forced because Setup already set mode, so the mode-equality shortcut would otherwise
        // skip the refresh. No animation, so the carousel jumps straight to the page.
        UpdateChatMenu(mode, true, false);
        // Syncs the send button with any text the field still holds.
        OnInputValueChanged(chatInput.text);
        KrakenScreenController.Instance.conversationOverlayController.PauseConversation();
    }

  void Update() {
    // Update acts only when the keyboard flips between shown and hidden (above or below 0.01), not
    // when its height changes while open. Content and footer then tween for 0.15 seconds.
    var keyboardHeight = PlatformUtility.GetKeyboardHeight(transform as RectTransform);
    // Keyboard changed state? Animate chat UI
    if (keyboardHeight > 0.01f != currentKeyboardHeight > 0.01f) {
      currentKeyboardHeight = keyboardHeight;

      DOTween.To(() => content.offsetMin, x => content.offsetMin = x,
                 new Vector2(content.offsetMin.x, defaultContentMinY + keyboardHeight), 0.15f);

      if (keyboardHeight == 0) {  // hide keyboard, back down to original position
        footer.DOAnchorPosY(defaultFooterY, 0.15f);
      } else { // up, plus keyboard height
        footer.DOAnchorPosY(defaultFooterY + keyboardHeight, 0.15f);
      }
    }
  }

	private void OnGlobalMessageUpdate()
    {
        // The Unity null check skips callbacks that arrive after this component is destroyed. Each
        // observer only reloads its own mode's table.
        if (this && mode == ChatMenuMode.GLOBAL)
        {
            // The scroll animates only while the menu is active. RefreshChatForTableView
            // auto-scrolls only if the view was already at the bottom.
            RefreshChatForTableView(realmTableView, gameObject.activeSelf, false);
        }
    }

	private void OnGroupChatUpdate()
    {
        if (this && mode == ChatMenuMode.GROUP)
        {
            RefreshChatForTableView(groupTableView, gameObject.activeSelf, false);
            bool isInGroup = Singleton<GroupStore>.Instance.groupId.HasValue;
            // Membership can change while this mode is shown. Without clan membership the table is
            // replaced by the empty view.
            groupTableView.gameObject.SetActive(isInGroup);
            groupEmptyView.SetActive(!isInGroup);
        }
    }

	private void OnGroupCommentUpdate()
    {
        if (this && mode == ChatMenuMode.DIPLOMACY)
        {
            RefreshChatForTableView(diplomacyBoardTableView, gameObject.activeSelf, false);
        }
    }

	/// <summary>
	/// Shows the ticker in clan mode only, for a member. It shows the announcement when one exists.
	/// An admin with no announcement gets a prompt to create one. Every other case hides the
	/// ticker.
	/// </summary>
	private void OnGroupTopicUpdate()
    {

        if (this)
        {
            bool showGroupTopic = false;

            if (this.mode == ChatMenuMode.GROUP)
            {
                if (Singleton<GroupStore>.Instance.groupId.HasValue)
                {
                    if (chatStore.groupTopic.val != null && chatStore.groupTopic.val.topic != null)
                    {
                        this.groupTopicLayout.icon.color = this.colorAsset.chat.chatTopicTitle;
                        // Placeholder {0} takes the topic text and {1} takes the title color as
                        // hex.
                        this.groupTopicLayout.statText = string.Format(new LocalizedString("<color=#{1}>Announcement:</color> {0}"), chatStore.groupTopic.val.topic, this.colorAsset.chat.chatTopicTitle.ToHex());
                        this.groupTopicHorizontalLayout.childAlignment = TextAnchor.MiddleLeft;

                        showGroupTopic = true;
                    }
                    else if (Singleton<GroupStore>.Instance.isAdminInGroup)
                    {
                        this.groupTopicLayout.icon.color = Color.white;
                        this.groupTopicLayout.statText = new LocalizedString("Tap to create announcement");
                        this.groupTopicHorizontalLayout.childAlignment = TextAnchor.MiddleCenter;

                        showGroupTopic = true;
                    }
                }
            }

            if (showGroupTopic)
            {
                float tickerRequired = this.groupTopicLayout.tmpStat.GetPreferredValues().x;
                // The width is the larger of the text's preferred width plus 36 and the panel
                // width minus 32. Example: text 300 wide on a 750-wide panel gives max(336, 718) =
                // 718.
                groupTopicTicker.contentWidth = Mathf.Max(tickerRequired + 36f, (this.transform as RectTransform).rect.width - 32f);
                groupTopicTicker.ReloadContent();
                groupTopicTicker.gameObject.SetActive(true);
            }
            else
            {
                groupTopicTicker.gameObject.SetActive(false);
            }
        }
    }

	private void CheckGlobalChatUnreadCount()
    {
        chatModeIndicator.SetUnread(ChatMenuMode.GLOBAL, chatStore.unreadGlobalChatCount.val > 0);
    }

    private void CheckGroupChatUnreadCount()
    {
        // The group badge is updated only while the player belongs to a clan.
        if (Singleton<GroupStore>.Instance.groupId.HasValue)
        {
            chatModeIndicator.SetUnread(ChatMenuMode.GROUP, chatStore.unreadGroupChatCount.val > 0);
        }
    }

	private void OnDisplayedResourcesUpdate()
    {
        if (this && mode == ChatMenuMode.DIPLOMACY)
        {
            UpdateChatPlaceholder();
        }
    }

    /// <summary>
    /// Enables input as soon as the current mode's level is reached. The observer stays until both
    /// realm and clan levels are met.
    /// </summary>
    private void OnLandsUpdate()
    {
      if (IsRequirementMet())
      {
        EnableChat();
      }

        if (IsRequirementMet(ChatMenuMode.GLOBAL) && IsRequirementMet(ChatMenuMode.GROUP))
        {
            Singleton<LandStore>.Instance.lands.RemoveObservation(OnLandsUpdate);
        }
    }

    private void OnClanChestUpdate()
    {
        // The reload runs first, so the cell for a chest just collected through CollectChest gets
        // the validated flag; then the id is cleared so later reloads do not repeat it.
        if (this && mode == ChatMenuMode.GROUP)
        {
            groupTableView.ReloadData();
            openedClanChestInstanceId = null;
        }
    }

    /// <summary>
    /// A row index maps to an id through the mode's id list, and that id to the message in the
    /// matching dictionary. Row order is therefore the id list order. Unknown tables give null.
    /// </summary>
    ChatMessage GetMessageForRow(TableView tableView, int row)
    {
        if (tableView == realmTableView)
        {
            return chatStore.globalMessages[chatStore.globalMessageIdList[row]];
        }
        if (tableView == groupTableView)
        {
            return chatStore.groupChats[chatStore.groupChatIdList[row]];
        }
        if (tableView == diplomacyBoardTableView)
        {
            if (IsMyGroupForComment)
            {
                return chatStore.groupComments[chatStore.groupCommentIdList[row]];
            }
            else
            {
                return this.otherGroupComments[this.otherGroupCommentIdList[row]];
            }
        }
        return null;
    }

    /// <summary>
    /// Priority order: removed, then member join or leave, then own message, then regular.
    /// GetHeightForRowInTableView and GetCellForRowInTableView both call this, so the height and
    /// the cell use the same prefab.
    /// </summary>
    ChatMenuItemController GetPrefabForMessage(ChatMessage chat)
    {
        if (chat.IsRemoved)
        {
            return chatMenuSystemRedItemPrefab;
        }
        if (chat.IsGroupMemberChange)
        {
            GroupMemberChange data = chat.objectData as GroupMemberChange;
            if (data.joined)
                return chatMenuSystemGreenItemPrefab;
            else
                return chatMenuSystemRedItemPrefab;
        }
        if (chat.userId == UserStore.Instance.gameUser.userId)
        {
            return chatMenuOwnItemPrefab;
        }
        return chatMenuItemPrefab;
    }

    private bool ShowHeaderForRow(TableView tableView, int row)
    {

        ChatMessage chatMessage = GetMessageForRow(tableView, row);
        
        // Own messages never show a header.
        if (chatMessage.userId == UserStore.Instance.gameUser.userId)
        {
            return false;
        }

        if (row > 0)
        {
            ChatMessage previousChatMessage = GetMessageForRow(tableView, row - 1);
            
          // Example with 60 seconds: the same sender at timestamps 1000 and 1045 hides the header
          // of the second; at 1000 and 1070 it is shown. A removed previous message always starts
          // a new block.
          if (chatMessage.userId == previousChatMessage.userId &&
                !previousChatMessage.IsRemoved &&
                chatMessage.timestamp - previousChatMessage.timestamp < messageChunkingMaxSeconds)
            {
                 
                return false;
            }
        }

        return true;
    }

    private bool ShowFooterForRow(TableView tableView, int row)
    {
        ChatMessage chatMessage = GetMessageForRow(tableView, row);

        // The last row always shows its footer. Otherwise the footer hides when the next row
        // continues the same sender's block, as in ShowHeaderForRow, but without the removed
        // check.
        if (row < GetNumberOfRowsForTableView(tableView) - 1)
        {
            ChatMessage nextChatMessage = GetMessageForRow(tableView, row + 1);

          if (chatMessage.userId == nextChatMessage.userId && nextChatMessage.timestamp - chatMessage.timestamp < messageChunkingMaxSeconds)
            {
                return false;
            }
        }

        return true;
    }

    /// ITableViewDataSource

	public int GetNumberOfRowsForTableView(TableView tableView)
    {
        // Each table counts its own id list, and a null list gives 0 rows. The diplomacy branch is
        // entered only when the store's groupCommentIdList is non-null. For another clan it then
        // counts the local otherGroupCommentIdList.
        if (chatStore == null)
        {
            return 0;
        }
        if (tableView == realmTableView && chatStore.globalMessageIdList != null)
        {
            return chatStore.globalMessageIdList.Count;
        }
        if (tableView == groupTableView && chatStore.groupChatIdList != null)
        {
            return chatStore.groupChatIdList.Count;
        }
        if (tableView == diplomacyBoardTableView && chatStore.groupCommentIdList != null)
        {
            if (IsMyGroupForComment)
            {
                return chatStore.groupCommentIdList.Count;
            }
            else
            {
                return this.otherGroupCommentIdList.Count;
            }
        }

        return 0;
    }

    /// <summary>
    /// The height must be computed from the same prefab and header/footer choice as the cell built
    /// in GetCellForRowInTableView, or rows would not fit their cells.
    /// </summary>
    public float GetHeightForRowInTableView(TableView tableView, int row)
    {
        ChatMessage chatMessage = GetMessageForRow(tableView, row);
        ChatMenuItemController prefab = GetPrefabForMessage(chatMessage);

        bool showHeader = ShowHeaderForRow(tableView, row);
        bool showFooter = ShowFooterForRow(tableView, row);
        
        return prefab.GetPreferredHeight(chatMessage, showHeader, showFooter);
    }

    public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
    {
        ChatMessage chatMessage = GetMessageForRow(tableView, row);
        // Every built cell may clear unread counts. Scrolling the newest message into view
        // therefore marks the chat read.
        MarkAsRead(chatMessage);
        
        // Get cell prefab
        ChatMenuItemController prefab = GetPrefabForMessage(chatMessage);

        // Get cell from pool
        TableViewCell cell = tableView.GetReusableCell(prefab.reuseIdentifier);
        if (cell == null)
        {
            // When the pool has no free cell of this prefab's reuse identifier, a new one is
            // created; the table view can reuse it later.
            cell = UnityEngine.Object.Instantiate(prefab);
        }

        // Check chat chunking (some rows get smaller footer/header)
        bool showHeader = ShowHeaderForRow(tableView, row);
        bool showFooter = ShowFooterForRow(tableView, row);

        // Check delete mode
        bool showDeleteBlock = this.deleteSelected;


        // Lifted nullable equality makes this true also when both the chat's chest id and
        // openedClanChestInstanceId are null.
        bool validatedClanChestInstance = (chatMessage is GroupChat) && ((GroupChat) chatMessage).userClanChestId == this.openedClanChestInstanceId;

        if (chatMessage is GroupChat && ((GroupChat) chatMessage).userClanChestId != null)
        {
            Debug.LogErrorFormat("our chest {0}, opened chest {1}; animate {2}", ((GroupChat) chatMessage).userClanChestId.Value, openedClanChestInstanceId, validatedClanChestInstance);
        }

        // Bind content
        (cell as ChatMenuItemController).Setup(this, chatMessage, showHeader, showFooter, showDeleteBlock, validatedClanChestInstance);
        return cell;
    }

    /// <summary>
    /// Records the chest instance right after asking ClanRewardService to collect it.
    /// OnClanChestUpdate then reloads with this id set before clearing it.
    /// </summary>
    public void CollectChest(UserClanChest userClanChest)
    {
        ClanRewardService.CollectClanChest(gameObject, userClanChest);
        this.openedClanChestInstanceId = userClanChest.instanceId;
    }
    

    // Screen Events
    public void HideChatMenu()
    {
        KrakenScreenController.Instance.HideMenu<ChatMenuController>();
    }

    // UI Events
    public void OnLeaderboardClicked()
    {
        KrakenScreenController.Instance.ShowDialog<LeaderboardDialogController>(false);
    }

    public void OnDeleteButtonClicked()
    {
        ToggleDeletionState();
    }

    public void OnJoinClanClicked()
    {
        // Clan join or create stays locked behind the GROUP unfolding step 1. Otherwise the player
        // is shown the missing-step modal.
        if (!UnfoldingService.IsUnfolded(UnfoldingStep.GROUP, 1, true))
            UnfoldingService.ShowMissingUnfoldingModal(UnfoldingStep.GROUP, 1, null, null, null, null);
        else  // GO JOIN CLAN or CREATE CLAN
        {
            KrakenScreenController.Instance.ShowDialog<ClanJoinDialogController>();
        }
    }

    public void OnGroupTopicClicked()
    {
        if (Singleton<GroupStore>.Instance.isAdminInGroup)
        {
            ChatService.ChatTopicLink();
        }
    }

    /// <summary>
    /// The page buttons and swipes switch only between realm and clan pages. Diplomacy mode ignores
    /// them.
    /// </summary>
    public void OnPageLeftClicked()
    {
        if (mode == ChatMenuMode.GROUP)
        {
            UpdateChatMenu(ChatMenuMode.GLOBAL);
        }
    }

    public void OnPageRightClicked()
    {
        if (mode == ChatMenuMode.GLOBAL)
        {
            UpdateChatMenu(ChatMenuMode.GROUP);
        }
    }

    public void OnSwipe(TKSwipeRecognizer recognizer)
    {
        var direction = recognizer.completedSwipeDirection;
        // A left swipe goes from realm to clan and a right swipe from clan to realm, matching
        // carousel pages 0 and 1.
        if (direction == TKSwipeDirection.Left)
        {
            if (mode == ChatMenuMode.GLOBAL)
            {
                UpdateChatMenu(ChatMenuMode.GROUP);
            }
        }
        else if (direction == TKSwipeDirection.Right)
        {
            if (mode == ChatMenuMode.GROUP)
            {
                UpdateChatMenu(ChatMenuMode.GLOBAL);
            }
        }
    }

    public void OnChatScroll(Vector2 value)
    {
        // Animated, so the button fades in or out as the user scrolls.
        UpdateScrollToEndButton(true);
    }

    public void OnScrollToEndClicked()
    {
        ScrollToEnd(GetCurrentTableView(), true);
    }

    public void OnInputValueChanged(string text)
    {
        UpdateChatButton(text);
    }

    public void OnSendChatClicked()
    {
        // Sending is wrapped in the requirement check. When chat is locked, the tap shows an alert
        // instead.
        OnChatInputOrButtonClicked(() => { SendChat(chatInput.text); });
    }

    public void OnChatInputAreaClicked()
    {
        // Runs without an action: the text area button is enabled only by DisableChat, so this
        // path only shows the requirement alert.
        OnChatInputOrButtonClicked();
    }

    /// <summary>
    /// Hiding forces the height to 0, so content and footer return to their resting positions over
    /// the given duration.
    /// </summary>
    public void OnKeyboardChange(bool keyboardShowing, float keyboardHeight, float animationDuration)
	{
      if (!keyboardShowing) {
        keyboardHeight = 0;
      }
        DOTween.To(() => content.offsetMin, x => content.offsetMin = x, new Vector2(content.offsetMin.x, this.defaultContentMinY + keyboardHeight), animationDuration);
              footer.DOAnchorPosY(this.defaultFooterY + keyboardHeight, animationDuration);
    }
    
    // Util
    private static string GetChatTownhallUnlockMsg(int townhallUnlockLevel)
	{
        return string.Format(new LocalizedString("Townhall lv {0} required."), townhallUnlockLevel);
    }

    private void UpdateChatMenu(ChatMenuMode mode)
    {
        // The non-forced, animated form used by page buttons and swipes; it does nothing when the
        // mode is unchanged.
        UpdateChatMenu(mode, false, true);
    }
	
    private void UpdateChatMenu(ChatMenuMode mode, bool forceUpdate, bool animate)
    {
        if (!forceUpdate && this.mode == mode)
        {
            return;
        }
        // Diplomacy is never saved as the preferred mode and does not change the indicator or chat
        // bar. A later Setup without arguments therefore reopens realm or clan chat.
        this.mode = mode;
        if (mode != ChatMenuMode.DIPLOMACY)
        {
            PreferenceStore.Instance.chatMenuMode = mode;
            chatModeIndicator.SetMode(mode);
            chatBar.chatMode = mode;
        }
        switch (mode)
        {
            case ChatMenuMode.GLOBAL:
                // A mode switch always jumps to the newest message, and only then sets the
                // carousel page and clears the unread count.
                RefreshChatForTableView(realmTableView, false, true);
                regularTitle.text = new LocalizedString("REALM CHAT");
                SetCarouselPage(0, animate);
                Singleton<ChatStore>.Instance.ClearUnreadGlobalChatCount();
                break;
            case ChatMenuMode.GROUP:
                RefreshChatForTableView(groupTableView, false, true);
                regularTitle.text = new LocalizedString("CLAN CHAT");
                SetCarouselPage(1, animate);
                bool isInGroup = Singleton<GroupStore>.Instance.groupId.HasValue;
                groupTableView.gameObject.SetActive(isInGroup);
                groupEmptyView.SetActive(!isInGroup);
                Singleton<ChatStore>.Instance.ClearUnreadGroupChatCount();
                break;
            case ChatMenuMode.DIPLOMACY:
                RefreshChatForTableView(diplomacyBoardTableView, false, true);
                break;
        }
        // Diplomacy posting is gated by cost, not town-hall level, so it is always enabled here.
        if (mode == ChatMenuMode.DIPLOMACY || IsRequirementMet())
        {
            EnableChat();
        }
        else
        {
            DisableChat();
        }
        OnGroupTopicUpdate();
        // Uses empty text on purpose. When chat is enabled this turns the send button off, even
        // though EnableChat just set it from the field's text.
        UpdateChatButton(string.Empty);
        if (!animate)
        {
            UpdateScrollToEndButton(false);
        }
    }

    private void SetCarouselPage(int page, bool animate)
    {
        pageIndicator.page = page;
        pageLeftButton.interactable = page != 0;
        pageRightButton.interactable = page < pageIndicator.pageCount - 1;
        // With two pages the divisor is 1, so page 0 gives 0.0 (left) and page 1 gives 1.0
        // (right).
        float normalizedPosition = page / (float) (pageIndicator.pageCount - 1);
        if (animate)
        {
            carousel.DOHorizontalNormalizedPos(normalizedPosition, 0.25f);
        }
        else
        {
            carousel.horizontalNormalizedPosition = normalizedPosition;
        }
    }

    private void UpdateChatPlaceholder()
    {
        // In diplomacy mode the cost turns to the unavailable color when the player cannot afford
        // a post. Other modes always use the available color.
        if (mode != ChatMenuMode.DIPLOMACY || Singleton<ResourceStore>.Instance.HasEnoughResourcesForPostingGroupComment())
        {
            chatPlaceholder.SetTextColor(colorAsset.chat.chatCostAvailable);
        }
        else
        {
            chatPlaceholder.SetTextColor(colorAsset.chat.chatCostUnavailable);
        }
    }

    private void UpdateChatButton(string text)
    {
        // Stays clickable while chat is locked, so a tap shows the requirement alert. Once
        // unlocked, it needs text and, in clan mode, clan membership.
        chatButton.interactable = !IsRequirementMet() || (text != null && text.Length > 0 && (mode == ChatMenuMode.GLOBAL || mode == ChatMenuMode.DIPLOMACY || Singleton<GroupStore>.Instance.groupId.HasValue));
    }

    private void RefreshChatForTableView(TableView tableView, bool animated, bool forceScrollToBottom)
    {
     // Whether the view sits at the bottom is read before ReloadData, which can change
     // scrollableHeight. Only a view already at the end follows new messages; a user reading older
     // ones is not moved.
     float prePosition = tableView.scrollY;
        bool isBottom = ( forceScrollToBottom || ( prePosition >= tableView.scrollableHeight ));

        tableView.ReloadData();
        if (isBottom)
        {
            ScrollToEnd(tableView, animated);
        }
    }
    
    private void MarkAsRead(ChatMessage chat)
    {
        if (mode == ChatMenuMode.GLOBAL)
        {
            // A message with an id at or above the store's last id is the newest, so showing it
            // clears the realm unread count.
            if (chat.id >= chatStore.globalMessagesLastId)
            {
                chatStore.ClearUnreadGlobalChatCount();
            }
        }
        else if (mode == ChatMenuMode.GROUP)
        {
            if (chat.id >= chatStore.groupChatLastId)
            {
                chatStore.ClearUnreadGroupChatCount();
            }
        }
        else if (mode == ChatMenuMode.DIPLOMACY) {
          // For the player's own board, showing a message whose id is at or above the last id in
          // the list clears the comment unread count. Another clan's board has no unread count.
          if (IsMyGroupForComment && chatStore.groupCommentIdList.Count > 0 &&
              chat.id >= chatStore.groupCommentIdList[chatStore.groupCommentIdList.Count - 1]) {
            chatStore.ClearUnreadGroupCommentCount();
          }
        }
    }
    
    private void ToggleDeletionState()
    {
        // This is the Unity null check on the table. Toggling reloads it so every visible cell
        // picks up the new showDeleteBlock flag.
        if(diplomacyBoardTableView)
        {
            this.deleteSelected = !this.deleteSelected;

            if(this.deleteSelected)
            {
                deleteImage.sprite = deleteSpriteActive;
            }
            else
            {
                deleteImage.sprite = deleteSpriteInactive;
            }

            diplomacyBoardTableView.ReloadData();
        }
    }

    private IEnumerator GetOtherGroupCommentsInCoroutine()
    {
        // Waits first, since OnShow already made the first call. The loop runs until OnHide's
        // StopAllCoroutines. The period is reread from ConfigStore on each wait.
        while(true)
        {
            yield return new WaitForSeconds(Singleton<ConfigStore>.Instance.chatPollPeriod);
            GetOtherGroupComments();
        }
    }
    private void GetOtherGroupComments(bool firstTime = false)
    {
        // The in-flight flag prevents overlapping requests. It is cleared when the request succeeds
        // or fails, and in OnHide.
        if (!this.onProcessingGetCommentRequest && commentGroupId != null)
        {
            this.onProcessingGetCommentRequest = true;
            var defaultFailureCallback = KrakenUtility.GetDefaultFailureCallback(null, null, null, false);
            int? limit = null;
            // Only the first fetch caps results at 50. Later polls pass no limit and rely on the
            // lastModifyTime cursor to get only changes.
            if (firstTime)
            {
                limit = 50;
            }
            GroupWallManager.GetOtherGroupComments(
                commentGroupId.Value,
                this.otherGroupCommentLastModifyTime,
                limit,
                null,
            (response)=>
                {
                    // If the menu was destroyed during the request, the response is dropped. The
                    // default failure handler below still runs.
                    if (this)
                {
                        this.onProcessingGetCommentRequest = false;
                        ProcessOtherGroupCommentList(response.response);
                    }
                },
                (data, errorMessage) =>
                {
                    if (this)
                    {
                        this.onProcessingGetCommentRequest = false;
                    }
                    defaultFailureCallback(data, errorMessage);
                },
                true);
        }
    }

    /// <summary>
    /// Merges a fetched batch into the local board. Unknown ids are added only if ChatStore counts
    /// them active. Known ids are replaced only when the fetched lastModifyTime is newer. Messages
    /// are formatted once before storing. The list is walked from last to first, so new ids are
    /// appended in reverse of response order.
    /// </summary>
    private void ProcessOtherGroupCommentList(List<GroupComment> newGroupCommentList)
    {
        for (int i = newGroupCommentList.Count - 1; i >= 0; i--)
        {
            GroupComment newGroupComment = newGroupCommentList[i];
            if (!this.otherGroupComments.ContainsKey(newGroupComment.id))
            {
                if (ChatStore.IsGroupCommentActive(newGroupComment))
                {
                    this.otherGroupCommentIdList.Add(newGroupComment.id);
                    newGroupComment.message = ChatService.FormatMessage(newGroupComment.message);
                    this.otherGroupComments.Add(newGroupComment.id, newGroupComment);
                }
            }
            else if(newGroupComment.lastModifyTime > otherGroupComments[newGroupComment.id].lastModifyTime)
            {
                newGroupComment.message = ChatService.FormatMessage(newGroupComment.message);
                this.otherGroupComments[newGroupComment.id] = newGroupComment;
            }

            // The cursor advances over every fetched comment, including inactive ones not stored.
            // Example: cursor 0 and a batch with times 120 and 150 leave 150 for the next poll.
            if (newGroupComment.lastModifyTime > this.otherGroupCommentLastModifyTime)
            {
                this.otherGroupCommentLastModifyTime = newGroupComment.lastModifyTime;
            }
        }

        // Refreshes the board table, keeping the view at the bottom if it was already there.
        OnGroupCommentUpdate();
    }

    private void SendChat(string message)
    {
        // Both guards stop sending: empty text and a disabled button, which also blocks a second
        // send while one is in flight.
        if (message.Length == 0 || !chatButton.interactable)
        {
            return;
        }


        // Without a configured post price, no message is sent in any mode, not only diplomacy.
        if (Singleton<ConfigStore>.Instance.postGroupCommentPrice == null)
        {
            return;
        }



        if (mode == ChatMenuMode.DIPLOMACY && !Singleton<ResourceStore>.Instance.HasEnoughResourcesForPostingGroupComment())
        {
            // When the player cannot afford a diplomacy post, the cost is routed to the resource
            // purchase flow and nothing is posted.
            InventoryService.ResourceTokenLink(ResourceType.GOLD, Singleton<ConfigStore>.Instance.postGroupCommentPrice[0]);
        }
        else
        {
            // The button stays disabled and the indicator runs until OnSendChatSuccess or
            // OnSendChatFailure.
            chatButton.interactable = false;
        sendingIndicator.StartAnimation();
            switch (mode)
            {
                case ChatMenuMode.GLOBAL:
                    ChatService.SendGlobalMessage(message, (globalMessage) => OnSendChatSuccess(), OnSendChatFailure);
                    break;
                case ChatMenuMode.GROUP:
                    ChatService.SendGroupChat(message, (groupChat) => OnSendChatSuccess(), OnSendChatFailure);
                    break;
                case ChatMenuMode.DIPLOMACY:
                    // Relies on commentGroupId having been set by Setup with two arguments.
                    ChatService.PostGroupComment(this.commentGroupId.Value, message, (groupComment) => OnSendChatSuccess(), OnSendChatFailure);
                    break;
                default:
                    Logging.LogError("{0}: Chat mode not implemented.", Logging.GetLogPrefix(this));
                    break;
            }
        }
    }

    private void OnSendChatFailure(JObject data, string errorMessage)
    {
      // Restores the send controls before the shared error handling. The typed text is kept so the
      // user can retry.
      this.sendingIndicator.StopAnimation();
      this.chatButton.interactable = true;

      RemoteFailureCallback<JObject> defaultCallback = KrakenUtility.GetDefaultFailureCallback();

      defaultCallback(data, errorMessage);
    }

    private void OnSendChatSuccess()
    {
      this.sendingIndicator.StopAnimation();
      // Clearing the input also disables the send button again through OnInputValueChanged.
      ResetInput();
        ScrollToEnd(GetCurrentTableView(), true);
    }

    /// <summary>
    /// Also called from OnHide, so a reopened menu starts with an empty, inactive field.
    /// </summary>
    private void ResetInput()
    {
        chatInput.text = string.Empty;
        chatInput.DeactivateInputField();
        OnInputValueChanged(string.Empty);
    }

    private void OnChatInputOrButtonClicked(Action action = null)
	{
        string title = new LocalizedString("Requirement Not Met");

		// IsRequirementMet always returns true for DIPLOMACY, so the alerts cover only realm and
		// clan modes.
		if (!IsRequirementMet())
		{
			if (mode == ChatMenuMode.GLOBAL)
			{
                KrakenScreenController.Instance.ShowAlertModal(title, GetChatTownhallUnlockMsg(Singleton<ConfigStore>.Instance.chatGlobalUnlockTownhallLevel));
			}
			else if (mode == ChatMenuMode.GROUP)
			{
                KrakenScreenController.Instance.ShowAlertModal(title, GetChatTownhallUnlockMsg(Singleton<ConfigStore>.Instance.chatGroupUnlockTownhallLevel));
			}
			else
			{
                Debug.LogError("ChatMenuController - OnChatInputOrButtonClicked - requirement is not met but mode is nor global nor group. - should not happen");//add for debugging since this should not happen.
            }
        }
        else if (action != null)
        {
            action();
        }
    }

    /// <summary>
    /// Diplomacy is never locked, so that mode returns without changing controls. For locked realm
    /// or clan chat, typing is blocked. A tap on the text area or button opens the requirement
    /// alert through OnChatInputOrButtonClicked.
    /// </summary>
    private void DisableChat()
    {
        if (mode == ChatMenuMode.GLOBAL)
        {
            chatPlaceholder.labelText = GetChatTownhallUnlockMsg(Singleton<ConfigStore>.Instance.chatGlobalUnlockTownhallLevel);
        }
        else if (mode == ChatMenuMode.GROUP)
        {
            chatPlaceholder.labelText = GetChatTownhallUnlockMsg(Singleton<ConfigStore>.Instance.chatGroupUnlockTownhallLevel);
        }
        else 
        {
            return;
        }

        chatInput.interactable = false;
        chatInputTextAreaButton.enabled = true;
        chatButton.interactable = true;
    }
    
    private void EnableChat()
    {
        // The placeholder text is restored and the send button is set from the text already in the
        // field.
        chatPlaceholder.labelText = GetChatPlaceHolderLabelText();
        chatInput.interactable = true;
        chatInputTextAreaButton.enabled = false;
        UpdateChatButton(chatInput.text);
    }
    
    private string GetChatPlaceHolderLabelText()
	{
        string placeholderString = string.Empty;
		if (mode == ChatMenuMode.GLOBAL)
		{
            placeholderString = new LocalizedString("Message Realm…");
		}
		else if (mode == ChatMenuMode.GROUP)
		{
            placeholderString = new LocalizedString("Message Clan…");
		}
		else if (mode == ChatMenuMode.DIPLOMACY)
		{
            // In diplomacy the label sits beside the cost stat, so it reads as a price per post.
            placeholderString = new LocalizedString("per post");
        }

        return placeholderString;
    }
    
	private bool IsRequirementMet()
	{
		return IsRequirementMet(mode);
	}

	/// <summary>
	/// Only realm and clan chat are gated, each by its own town-hall level from ConfigStore. Other
	/// modes always pass.
	/// </summary>
	private bool IsRequirementMet(ChatMenuMode mode)
	{
		if (mode == ChatMenuMode.GLOBAL && Singleton<LandStore>.Instance.townHallLevel < Singleton<ConfigStore>.Instance.chatGlobalUnlockTownhallLevel)
		{
			return false;
		}
		if (mode == ChatMenuMode.GROUP && Singleton<LandStore>.Instance.townHallLevel < Singleton<ConfigStore>.Instance.chatGroupUnlockTownhallLevel)
		{
			return false;
		}
		return true;
	}

    /// <summary>
    /// Returns null for any other mode value, and callers such as ScrollToEnd and
    /// UpdateScrollToEndButton use the result directly.
    /// </summary>
    private TableView GetCurrentTableView()
    {
        if (mode == ChatMenuMode.GLOBAL)
        {
            return realmTableView;
        }
        if (mode == ChatMenuMode.GROUP)
        {
            return groupTableView;
        }
        if (mode == ChatMenuMode.DIPLOMACY)
        {
            return diplomacyBoardTableView;
        }
        return null;
    }

    private void ScrollToEnd(TableView tableView, bool animate)
    {
        if (animate)
        {
            // The animated scroll gets the velocity and duration settings, with minimum and
            // maximum durations that bound its length.
            tableView.AnimateToScrollY(tableView.scrollableHeight, scrollToEndVelocity, scrollToEndMinDuration, scrollToEndMaxDuration);
        }
        else
        {
          tableView.scrollY = tableView.scrollableHeight;
        }
    }

    private void UpdateScrollToEndButton(bool animate)
    {
        TableView tableView = GetCurrentTableView();
        // Hidden while the table animates. Example: scrollableHeight 2000 with threshold 400 shows
        // the button only below scrollY 1600.
        bool isActive = !tableView.isAnimating && tableView.scrollY < tableView.scrollableHeight - scrollToEndVisibleThreshold;
        if (animate)
        {
            // Skips the fade when the button is already in the target state or a fade is running,
            // so fades do not stack.
            if (isActive == scrollToEndButton.gameObject.activeSelf || DOTween.IsTweening(scrollToEndButton.targetGraphic))
            {
                return;
            }
            if (isActive)
            {
                // Alpha is set to 0 before activating, so the button fades in instead of flashing
                // fully visible.
                scrollToEndButton.targetGraphic.color = new Color(1, 1, 1, 0);
                scrollToEndButton.gameObject.SetActive(isActive);
                scrollToEndButton.targetGraphic.DOFade(1, scrollToEndFadeDuration);
            }
            else
            {
                // The button stays active until the fade-out ends, then it is deactivated in the
                // completion callback.
                scrollToEndButton.targetGraphic.DOFade(0, scrollToEndFadeDuration).OnComplete(() => scrollToEndButton.gameObject.SetActive(isActive));
            }
        }
        else
        {
            scrollToEndButton.gameObject.SetActive(isActive);
        }
    }
}
