/*
 * Renders one chat row in a table view. Setup first releases any pooled hot-link marks and chest
 * view left from the cell's previous use. It then fills in the delete button, header, message,
 * footer and clan chest from the given ChatMessage. One frame later, a coroutine scans the
 * laid-out message text for rich-text link spans and places pooled HotLinkMarkController marks
 * over them. GetPreferredHeight computes the row height from the same message and flags, so the
 * table can size the cell without binding it. The chat menu passed to Setup owns the hot-link and
 * chest pools and is used again by clicks and deletion.
 */
using UnityEngine;
using UnityEngine.UI;
using Tacticsoft;
using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using JALMELIO.Extension;

public class ChatMenuItemController : TableViewCell
{
    [Header("Components")]
    public LayoutElement header;
    public TMP_Text usernameText;
    public LayoutElement content;
    public LayoutGroup contentLayoutGroup;
    public TMP_Text messageText;
    public GameObject hotLinkMarkContainer;
    public LayoutElement footer;
    public TMP_Text timeSinceText;
    public LayoutElement clanChestContainer;
    public GameObject emptyClanChest;
    public Button deleteButton;

    [Header("Settings")]
    public Color realmTimeColor;
    public Color defaultTimeColor;
    public float messageMaxWidth = 389;
    public float messageMaxHeight = 499;
    public ClanChestViewController.StyleEnum clanChestStyle;

    private ClanChestViewController clanChestView;

    private ChatMenuController chatMenu;
    private ChatMessage chatMessage;
    private TMP_TextInfo textInfo;

    /// <summary>
    /// Username tag that gets the bracketed gold-gradient treatment instead of the clan-colour
    /// formatting.
    /// </summary>
    private const string ADMIN_GROUP_TAG = "JALMELIO";

    public void Setup(ChatMenuController chatMenu, ChatMessage chatMessage, bool showHeader, bool showFooter, bool showDelete, bool animateChest)
    {
        // Cells are recycled by the table, so pooled marks and the chest view from the previous
        // message are released before the new message is bound.
        StoreForReuse();

        this.chatMenu = chatMenu;
        this.chatMessage = chatMessage;

        SetupDeleteButton(showDelete);
        SetupMessage(chatMenu.mode, showHeader, showFooter);
        SetupChest(animateChest);

        // This runs on the shared CoroutineRunner rather than on this cell, and the hot links can
        // only be placed after the text set above has been laid out.
        CoroutineRunner.Instance.StartCoroutine(UpdateHotLinks());
    }

    protected void SetupMessage(ChatMenuMode chatMode, bool showHeader, bool showFooter)
    {
        // Any exception while filling the row is reported with the message text and stack trace
        // instead of propagating, which leaves the row partly filled.
        try
        {
            ColorAssetContainer colorAsset = AssetContainerController.Instance.colorAsset;

            if (header != null)
            {
                if (showHeader)
                {
                    string tag;
                    string username;
                    // The three branches below choose by tag: the admin tag, any other non-empty
                    // tag, or no tag, in which case only the bare username is shown.
                    KrakenUtility.SplitTagAndUsername(chatMessage.username, out tag, out username);

                    // Check if admin group
                    if (tag == ADMIN_GROUP_TAG)
                    {
                        usernameText.text = string.Format("[{0}] {1}", tag, username);
                        usernameText.colorGradientPreset = colorAsset.goldGradient;
                    }
                    else if (!string.IsNullOrEmpty(tag))
                    {
                        tag = KrakenUtility.FormatTagWithColor(null, tag, colorAsset.textClan, colorAsset.textOther);
                        usernameText.text = string.Format("{0} {1}", tag, username);
                        usernameText.colorGradientPreset = colorAsset.blueGradient;
                    }
                    else
                    {
                        usernameText.text = username;
                        usernameText.colorGradientPreset = colorAsset.blueGradient;
                    }
                }

                // Header visibility is applied even when showHeader is false; in that case the
                // username text is left as it was.
                header.gameObject.SetActive(showHeader);
            }

            footer.gameObject.SetActive(showFooter);

            messageText.text = chatMessage.chatItemMessage;

            timeSinceText.text = KrakenUtility.TimestampToTimeSince(chatMessage.timestamp);
            // The time-since text uses realmTimeColor only in GLOBAL mode; every other mode gets
            // defaultTimeColor.
            timeSinceText.color = (chatMode == ChatMenuMode.GLOBAL) ? realmTimeColor : defaultTimeColor;
        }
        catch (Exception e)
        {
            KrakenApplication.Instance.feedbackManager.SendDebugInfo("Chat error. Message: " + chatMessage.chatItemMessage + "\n\nStack Trace:" + e.StackTrace.ToString());
        }
    }

    private void SetupDeleteButton(bool showDelete)
    {
        if (deleteButton != null)
        {
            deleteButton.gameObject.SetActive(showDelete);
        }
    }

    private void SetupChest(bool animateChest)
    {
        if (clanChestContainer != null)
        {
            // Non-chest messages hide the container entirely, while chest messages always show it,
            // starting with the empty placeholder.
            if (chatMessage.objectType == ChatMessage.Type.CLAN_CHEST)
            {
                clanChestContainer.gameObject.SetActive(true);
                emptyClanChest.SetActive(true);

                GroupChat groupChat = chatMessage as GroupChat;
                // The placeholder stays visible unless the message is a GroupChat with a chest id
                // whose chest is in the store and active.
                if (groupChat != null)
                {
                    int? chestId = groupChat.userClanChestId;
                    if (chestId.HasValue)
                    {
                        UserClanChest chest = Singleton<ClanRewardStore>.Instance.chests.GetValueOrNull(chestId.Value);
                        if (chest != null && chest.active)
                        {
                            ClanChest ogChest = chest.ClanChest;
                            bool canDrop = ogChest != null && ogChest.DropsFromWorldPve;
                            // Animation needs both the caller's flag and a chest that drops from
                            // world PvE; e.g. animateChest true with DropsFromWorldPve false gives
                            // false.
                            animateChest = canDrop && animateChest;

                            // The view comes from the chat menu's pool and is released in
                            // StoreForReuse when the cell is reused.
                            clanChestView = chatMenu.clanChestPool.GetObject().GetComponent<ClanChestViewController>();
                            clanChestView.Setup(chatMenu, chest, canDrop, animateChest, chatMenu.groupTableView.gameObject, this.clanChestStyle);
                            clanChestView.transform.SetParent(clanChestContainer.transform, false);
                            emptyClanChest.SetActive(false);
                        }
                    }

                }
            }
            else
            {
                clanChestContainer.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Mirrors the layout that Setup produces: the message's preferred height within
    /// messageMaxWidth by messageMaxHeight plus the content padding, floored at content.minHeight,
    /// then header, footer and chest minimum heights where they apply. E.g. a 40-unit message with
    /// 20 padding and a minHeight of 50 gives 60, and a shown 30-unit header makes it 90. Returns 0
    /// after reporting any exception.
    /// </summary>
    public float GetPreferredHeight(ChatMessage chatMessage, bool showHeader, bool showFooter)
    {
        try
        {
            string text = chatMessage.chatItemMessage;
            Vector2 messageBounds = messageText.GetPreferredValues(text, messageMaxWidth, messageMaxHeight);

            float height = Mathf.Max(content.minHeight, messageBounds.y + contentLayoutGroup.padding.vertical);
            height += header != null && showHeader ? header.minHeight : 0;
            height += footer != null && showFooter ? footer.minHeight : 0;
            // The chest height is added for every chest message, even when SetupChest ends up
            // showing only the empty placeholder.
            if (clanChestContainer != null && chatMessage.objectType == ChatMessage.Type.CLAN_CHEST)
            {
                height += clanChestContainer.minHeight;
            }

            return height;
        }
        catch (Exception e)
        {
            KrakenApplication.Instance.feedbackManager.SendDebugInfo("Chat error. Message: " + chatMessage.chatItemMessage + "\n\nStack Trace:" + e.StackTrace.ToString());
            return 0.0f;
        }
    }

    public override void StoreForReuse()
    {
        // Each mark is deactivated and destroyed through ReturnHotLink before the list is emptied.
        foreach (HotLinkMarkController hotLink in hotLinks)
        {
            ReturnHotLink(hotLink);
        }
        hotLinks.Clear();

        if (clanChestView != null)
        {
            clanChestView.GetComponent<PoolableObject>().Destroy();
            clanChestView = null;
        }
    }

    #region - Hot links -

    /// <summary>
    /// Places one pooled mark over the character at startIdx in textInfo. The mark is offset from
    /// the first character's left edge less 2 units, sits at that character's top, and is anchored
    /// by its left-middle pivot inside hotLinkMarkContainer. The mark is taken from the pool before
    /// the bounds check, so for an empty or too-short character array it is handed straight back.
    /// </summary>
    private void CreateHotLink(HotLinkMarkType type, object data, int startIdx)
    {
        var hotLink = chatMenu.hotLinkPool.GetObject().GetComponent<HotLinkMarkController>();
        hotLink.Setup(chatMenu, chatMessage.userId, type, data);

        var characters = textInfo.characterInfo;
        if (characters.Length < 1 || characters.Length < startIdx)
        {
            ReturnHotLink(hotLink);
            return;
        }

        var characterInfo = characters[startIdx];
        var firstCharacterInfo = characters[0];
        var position = new Vector2(characterInfo.topLeft.x - firstCharacterInfo.topLeft.x - 2, characterInfo.topLeft.y);
        hotLink.Position(hotLinkMarkContainer.transform, new Vector2(0.0f, 0.5f), position);

        hotLink.gameObject.SetActive(true);

        hotLinks.Add(hotLink);
    }

    private void AddHotLinks()
    {
        // textInfo is read here, one frame after the text was set, so the character positions
        // match the current text.
        textInfo = messageText.textInfo;

        // Scout and combat messages get one mark at the first View span; all other messages get a
        // coordinate mark for each X: n Y: n span.
        if (chatMessage.IsScoutResult || chatMessage.IsCombat)
        {
            string pattern = @"\s+(<nobr>-*<[^>]+>View<[^>]+>-*</nobr>)\s+";
            var matches = Regex.Matches(messageText.text, pattern, RegexOptions.Singleline);
            // Group 1 is the nobr span inside the surrounding whitespace, and its index in the
            // text string is passed on as the character index.
            int startIdx = matches[0].Groups[1].Index;

            HotLinkMarkType type = (chatMessage.IsScoutResult ? HotLinkMarkType.SCOUT_RESULT : HotLinkMarkType.COMBAT);
            CreateHotLink(type, chatMessage.objectData, startIdx);
        }
        else
        {
            string pattern = @"\s+(<nobr>-*<[^>]+>X:\s(\d+)\sY:\s(\d+)<[^>]+>-*</nobr>)\s+";
            var matches = Regex.Matches(messageText.text, pattern, RegexOptions.Singleline);
            foreach (Match match in matches)
            {
                int startIdx = match.Groups[1].Index;
                int xCoord = -1;
                int yCoord = -1;
                // The pattern only lets digits through; a digit run too large for an int makes
                // TryParse yield 0, not the -1 set above.
                int.TryParse(match.Groups[2].Value, out xCoord);
                int.TryParse(match.Groups[3].Value, out yCoord);

                CreateHotLink(HotLinkMarkType.COORDINATE, new int[] { xCoord, yCoord }, startIdx);
            }
        }
    }

    public IEnumerator UpdateHotLinks()
    {
        // Waits one frame before scanning for links.
        yield return null;
        AddHotLinks();
    }

    private void ReturnHotLink(HotLinkMarkController hotLink)
    {
        hotLink.gameObject.SetActive(false);
        hotLink.Destroy();
    }

    List<HotLinkMarkController> hotLinks = new List<HotLinkMarkController>();

    #endregion

    public void OnUserClick()
    {
        // The sender's player options open only for a message that has a user id and isn't
        // removed; otherwise, a group member change links to the profile of the member it names.
        if (chatMessage.userId != null && !chatMessage.IsRemoved)
        {
            ChatService.ChatPlayerOptionsLink(chatMessage.userId.Value, chatMessage);
        }
        else if (chatMessage.IsGroupMemberChange)
        {
            var groupMemberChange = chatMessage.objectData as GroupMemberChange;
            ProfileService.ProfileLink(groupMemberChange.userId);
        }
    }

    public void DeleteMessage()
    {
        // Deletion happens only when the chat menu has a comment group. On success the chat is
        // polled again to pick up the change, and failures go to the default failure callback.
        if (chatMenu.commentGroupId != null)
        {
            GroupWallManager.DeleteGroupComment(chatMenu.commentGroupId.Value, chatMessage.id, (data) =>
                                                {
                                                    ChatService.PollChat();
                                                }, KrakenUtility.GetDefaultFailureCallback());
        }
    }
}
