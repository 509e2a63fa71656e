/*
 * Shows two chat feeds, global and group, as pages 0 and 1 of a two-page carousel. Each feed has
 * an AnimationInfo holding its pooled item views, the last message id shown and the slot where the
 * next new message goes. ReloadChat rebuilds a feed from ChatStore. Store observers call
 * UpdateChat, which appends only newer messages below the visible ones and starts a scroll. Update
 * then moves the items up each frame and discards those pushed past the top. Unread counts are
 * cleared only for the feed whose page is showing.
 */
using JALMELIO;
using JALMELIO.Extension;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class ChatBarController : MonoBehaviour
{
  private class AnimationInfo
  {
    public ChatMenuMode mode;
    public RectTransform displayView;
    /// <summary>
    /// Pooled views currently placed in displayView, newest appended last by UpdateChat.
    /// </summary>
    public List<ChatBarItemController> ownedItems;
    /// <summary>
    /// Null means nothing from this feed has been shown yet, which makes the next UpdateChat do a
    /// full reload.
    /// </summary>
    public int? displayedLastId;
    /// <summary>
    /// Local y for the next appended message; -itemHeight means the slot just below the newest
    /// item.
    /// </summary>
    public float newMessageOffset;
    public bool animating;

    public AnimationInfo(ChatMenuMode mode, RectTransform displayView)
    {
      this.mode = mode;
      this.displayView = displayView;
      ownedItems = new List<ChatBarItemController>();
      StopAnimation();
    }

    public IList<int> idList
    {
      get
      {
        if (mode == ChatMenuMode.GLOBAL)
        {
          return Singleton<ChatStore>.Instance.globalMessageIdList;
        }
        return Singleton<ChatStore>.Instance.groupChatIdList;
      }
    }

    public ChatMessage GetMessage(int index)
    {
      if (mode == ChatMenuMode.GLOBAL)
      {
        return Singleton<ChatStore>.Instance.globalMessages[idList[index]];
      }
      return Singleton<ChatStore>.Instance.groupChats[idList[index]];
    }

    public void StartAnimation()
    {
      animating = true;
    }

    public void StopAnimation()
    {
      animating = false;
    }
  }

  [Header("Components")]
  public ChatModeIndicator chatModeIndicator;

  [Header("Views")]
  public ScrollViewController carousel;
  public RectTransform globalDisplayRect;
  public RectTransform groupDisplayRect;

  [Header("Items")]
  public ObjectPool itemPool;
  public float itemHeight;
  public int maxItems;

  [Header("Animation")]
  public float animationRate = 2f;

  private ChatMenuMode _chatMode;
  public ChatMenuMode chatMode
  {
    get { return _chatMode; }
    set
    {
      _chatMode = value;
      chatModeIndicator.SetMode(value);
      carousel.SetCurrentPage(value == ChatMenuMode.GLOBAL ? 0 : 1, false);
    }
  }

  private ChatStore chatStore
  {
    get { return Singleton<ChatStore>.Instance; }
  }

  private AnimationInfo globalInfo;
  private AnimationInfo groupInfo;

  /// <summary>
  /// Shared scratch list, cleared before each use, so doomed items are removed after enumeration
  /// rather than while ownedItems is being iterated.
  /// </summary>
  private static List<ChatBarItemController> itemsToRemove = new List<ChatBarItemController>();

  void Awake()
  {
    carousel.SetVisuals();
    chatMode = PreferenceStore.Instance.chatMenuMode;

    globalInfo = new AnimationInfo(ChatMenuMode.GLOBAL, globalDisplayRect);
    groupInfo = new AnimationInfo(ChatMenuMode.GROUP, groupDisplayRect);
    // Configure the size of the carousel to two pages.
    RectTransform carouselContent = (RectTransform)carousel.contentView.transform;
    // The content is two view widths wide, one page per feed.
    carouselContent.sizeDelta = new Vector2(((RectTransform)carousel.transform).rect.width * 2, carouselContent.sizeDelta.y);

    RegisterObservers();
  }

  void Start()
  {
    ReloadChat(globalInfo);
    ReloadChat(groupInfo);
  }

  void Update()
  {
    Animate(globalInfo);
    Animate(groupInfo);
  }

  private void RegisterObservers()
  {
    chatStore.globalMessageIdList.Observe(CheckUpdateGlobalChat);
    chatStore.groupChatIdList.Observe(CheckUpdateGroupChat);
    chatStore.unreadGlobalChatCount.Observe(CheckGlobalChatUnreadCount);
    chatStore.unreadGroupChatCount.Observe(CheckGroupChatUnreadCount);
  }

  private void CheckUpdateGlobalChat()
  {
    UpdateChat(globalInfo);
  }

  private void CheckUpdateGroupChat()
  {
    // Special case for when the group is destroyed.
    if (chatStore.groupChatIdList.Count == 0)
    {
      // Clearing the id means a later non-empty list goes through ReloadChat instead of searching
      // for a stale id.
      groupInfo.displayedLastId = null;
      foreach (ChatBarItemController chatBarItem in groupInfo.ownedItems)
      {
        chatBarItem.Destroy();
      }
      groupInfo.ownedItems.Clear();
    }
    else
    {
      UpdateChat(groupInfo);
    }
  }

  private void CheckGlobalChatUnreadCount()
  {
    UpdateChatIndicator(globalInfo);
  }

  private void CheckGroupChatUnreadCount()
  {
    UpdateChatIndicator(groupInfo);
  }

  private void ReloadChat(AnimationInfo info)
  {
    // Stop any animating.
    info.StopAnimation();

    // Clear any existing messages.
    foreach (ChatBarItemController chatBarItem in info.ownedItems)
    {
      chatBarItem.Destroy();
    }
    info.ownedItems.Clear();

    // Top-down display.
    float offset = 0f;
    // Walks from the newest message back through at most maxItems messages. With 8 messages and
    // maxItems 5, i runs 7 down to 3, so the newest sits at y 0 and each older one sits itemHeight
    // higher.
    for (int i = info.idList.Count - 1; i >= Mathf.Max(0, info.idList.Count - maxItems); i--)
    {
      ChatMessage chatMessage = info.GetMessage(i);
      ChatBarItemController chatBarItem = itemPool.GetObject<ChatBarItemController>();
      chatBarItem.transform.SetParent(info.displayView);
      chatBarItem.transform.localPosition = new Vector2(0, offset);
      chatBarItem.Setup(info.mode, chatMessage);

      info.ownedItems.Add(chatBarItem);
      offset += itemHeight;
    }
    if (info.idList.Count > 0)
    {
      if (info.mode == ChatMenuMode.GLOBAL)
      {
        info.displayedLastId = chatStore.globalMessagesLastId;
      }
      else
      {
        info.displayedLastId = chatStore.groupChatLastId;
      }
    }
    // The next new message goes one row below the newest item.
    info.newMessageOffset = -itemHeight;

    MarkAsRead(info);
  }

  private void UpdateChat(AnimationInfo info)
  {
    // If the screen mode changed, just reload chat.
    if (chatMode != info.mode)
    {
      ReloadChat(info);
      return;
    }

    // Bottom-up display.
    int startIndex = 0;
    bool hasIndex = false;
    if (info.displayedLastId != null)
    {
      // The loop resumes right after the last message shown. If that id is gone from the list,
      // startIndex stays 0, every listed message is appended, and no scroll starts.
      for (int i = 0; i < info.idList.Count; i++)
      {
        if (info.idList[i] == info.displayedLastId)
        {
          startIndex = i + 1;
          hasIndex = true;
          break;
        }
      }
    }
    else if (info.idList.Count > 0)
    {
      ReloadChat(info);
      return;
    }

    for (int i = startIndex; i < info.idList.Count; i++)
    {
      ChatMessage chatMessage = info.GetMessage(i);
      ChatBarItemController chatBarItem = itemPool.GetObject<ChatBarItemController>();
      chatBarItem.transform.SetParent(info.displayView);
      chatBarItem.Setup(info.mode, chatMessage);

      info.ownedItems.Add(chatBarItem);
      // Each new message goes one row below the previous one. With itemHeight 40 and two new
      // messages after a reload, they land at -40 and -80, leaving newMessageOffset at -120.
      chatBarItem.transform.localPosition = new Vector2(0, info.newMessageOffset);
      info.newMessageOffset -= itemHeight;

      info.displayedLastId = chatMessage.id;
    }

    // hasIndex is false on the fall-through path, so no scroll starts there.
    if (hasIndex && !info.animating)
    {
      // Start animation.
      info.StartAnimation();
    }

    MarkAsRead(info);
  }

  private void MarkAsRead(AnimationInfo info)
  {
    if (chatMode == info.mode)
    {
      if (info.mode == ChatMenuMode.GLOBAL)
      {
        chatStore.ClearUnreadGlobalChatCount();
      }
      else if (info.mode == ChatMenuMode.GROUP)
      {
        chatStore.ClearUnreadGroupChatCount();
      }
    }
  }

  private void Animate(AnimationInfo info)
  {
    if (info.animating)
    {
      // The step is capped by the distance left. With offset -120 and itemHeight 40, 80 units
      // remain, so at animationRate 2 the scroll takes 40 Update calls, because the rate is per
      // frame.
      float rate = Mathf.Min(animationRate, (info.newMessageOffset + itemHeight) * -1);
      foreach (ChatBarItemController chatBarItem in info.ownedItems)
      {
        chatBarItem.rectTransform.localPosition = new Vector2(0, chatBarItem.rectTransform.localPosition.y + rate);
      }
      info.newMessageOffset += rate;

      // When we've finished scrolling, check if messages are out of bounds.
      if (info.newMessageOffset >= -itemHeight)
      {
        // Check the height of the display container.
        float threshold = info.displayView.rect.height + itemHeight;

        itemsToRemove.Clear();
        foreach (ChatBarItemController chatBarItem in info.ownedItems)
        {
          if (chatBarItem.rectTransform.anchoredPosition.y > threshold)
          {
            chatBarItem.Destroy();
            itemsToRemove.Add(chatBarItem);
          }
        }
        foreach (ChatBarItemController chatBarItem in itemsToRemove)
        {
          info.ownedItems.Remove(chatBarItem);
        }

        info.StopAnimation();
      }
    }
  }

  private void UpdateChatIndicator(AnimationInfo info)
  {
    if (info.mode == ChatMenuMode.GLOBAL)
    {
      chatModeIndicator.SetUnread(info.mode, chatStore.unreadGlobalChatCount.val > 0);
    }
    else
    {
      // Check if displaying messages. To prevent unnecessary alerts.
      chatModeIndicator.SetUnread(info.mode, info.displayedLastId != null && chatStore.unreadGroupChatCount.val > 0);
    }
  }

  public void DisplayChatMenu()
  {
    ChatService.ChatLink();
  }

  public void OnPageUpdated(int pageIndex, float deviation)
  {
    ChatMenuMode mode = pageIndex == 0 ? ChatMenuMode.GLOBAL : ChatMenuMode.GROUP;
    // Writes the backing field, bypassing the setter, which would call carousel.SetCurrentPage
    // again for the page just reached.
    this._chatMode = mode;
    chatModeIndicator.SetMode(mode);
    PreferenceStore.Instance.chatMenuMode = mode;

    if (mode == ChatMenuMode.GROUP)
    {
      Singleton<ChatStore>.Instance.ClearUnreadGroupChatCount();
    }
    else if (mode == ChatMenuMode.GLOBAL)
    {
      Singleton<ChatStore>.Instance.ClearUnreadGlobalChatCount();
    }
  }
}
