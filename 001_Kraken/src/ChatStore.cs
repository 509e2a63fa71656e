using System;
using System.Collections.Generic;

using JALMELIO.Observation;
using JALMELIO.Utility;
using UnityEngine;

public class ChatStore : KrakenBaseStore<ChatStore>
{
	public readonly ObservableDictionary<int, GlobalMessage> globalMessages = new ObservableDictionary<int, GlobalMessage>();
	public readonly ObservableList<int> globalMessageIdList = new ObservableList<int>();

	public readonly ObservableDictionary<int, GroupChat> groupChats = new ObservableDictionary<int, GroupChat>();
	public readonly ObservableList<int> groupChatIdList = new ObservableList<int>();

	public readonly ObservableDictionary<int, GroupComment> groupComments = new ObservableDictionary<int, GroupComment>();
	public readonly ObservableList<int> groupCommentIdList = new ObservableList<int>();
	public readonly ObservableObject<GroupTopic> groupTopic = new ObservableObject<GroupTopic>();

	/// <summary>
	/// For each shallow clan chest, the instance ids not yet handed to a chat message. They are
	/// dequeued in order, so each chat gets a distinct id until the queue runs dry.
	/// </summary>
	private Dictionary<UserClanChestShallow, Queue<int>> unusedUserClanChestIds = new Dictionary<UserClanChestShallow, Queue<int>>();

	public int globalMessagesLastId;
	public int groupChatLastId;
	public int groupCommentLastModifyTime;
	public readonly ObservableObject<int> unreadGlobalChatCount = new ObservableObject<int>();
	public readonly ObservableObject<int> unreadGroupChatCount = new ObservableObject<int>();
	public readonly ObservableObject<int> unreadGroupCommentCount = new ObservableObject<int>();

	private GroupInfo groupInfo;

	/// <summary>
	/// Oldest global and group chat ids beyond this many are dropped after each batch.
	/// </summary>
	private const int MAX_MESSAGE_COUNT = 100;
	/// <summary>
	/// A removed comment stays visible this many seconds after its last modification; 48 * 60 * 60
	/// = 172800.
	/// </summary>
	private const int MAX_GROUP_COMMENT_THRESHOLD = 48 * 60 * 60; // 48 hours

	public ChatStore()
	{
		this.storeTrx.Add(this.globalMessages);
		this.storeTrx.Add(this.globalMessageIdList);
		this.storeTrx.Add(this.groupChats);
		this.storeTrx.Add(this.groupChatIdList);
		this.storeTrx.Add(this.groupComments);
		this.storeTrx.Add(this.groupCommentIdList);
		this.storeTrx.Add(this.groupTopic);
		this.storeTrx.Add(this.unreadGlobalChatCount);
		this.storeTrx.Add(this.unreadGroupChatCount);
		this.storeTrx.Add(this.unreadGroupCommentCount);

		RemoteClient remoteClient = KrakenApplication.Instance.remoteClient;
		remoteClient.AddResponseHook<List<GlobalMessage>>("global_messages", this, OnGlobalMessagesUpdate);
		remoteClient.AddResponseHook<List<GroupChat>>("group_chat", this, OnGroupChatUpdate);
		remoteClient.AddResponseHook<List<GroupComment>>("group_comments", this, OnGroupCommentUpdate);
		remoteClient.AddResponseHook<GroupTopic>("group_topic", this, OnGroupTopicUpdate);
	}

	public void OnGameStateUpdate(GameState gameState)
	{
		ProcessGroupInfo(gameState.groupInfo);
	}

	public void OnGroupInfoUpdate(GroupInfo groupInfo)
	{
		ProcessGroupInfo(groupInfo);
	}

	public void OnUserClanChestsUpdate()
	{
		// refresh clan chest ids
		foreach (var groupChat in this.groupChats.Values)
		{
			UpdateClanChest(groupChat);
		}
	}

	private void OnGlobalMessagesUpdate(List<GlobalMessage> newGlobalMessages)
	{
		if (newGlobalMessages.Count > 0)
		{
			ProcessGlobalMessages(newGlobalMessages);
			// The incoming list is cleared after processing, so callers must not reuse it.
			newGlobalMessages.Clear();
		}
	}

	private void OnGroupChatUpdate(List<GroupChat> newGroupChatList)
	{
		if (newGroupChatList.Count > 0)
		{
			ProcessGroupChatList(newGroupChatList);
			newGroupChatList.Clear();
		}
	}

	private void OnGroupCommentUpdate(List<GroupComment> newGroupCommentList)
	{
		if (newGroupCommentList.Count > 0)
		{
			ProcessGroupCommentList(newGroupCommentList);
			newGroupCommentList.Clear();
		}
	}

	private void OnGroupTopicUpdate(GroupTopic newGroupTopic)
	{
		// A null topic is applied only when none is held. Otherwise only a topic with an equal or
		// higher id replaces the current one, which stops an older response from winning.
		if (this.groupTopic.val == null || (newGroupTopic != null && newGroupTopic.id >= this.groupTopic.val.id))
		{
			this.groupTopic.val = newGroupTopic;
		}
	}

	private void ProcessGroupInfo(GroupInfo groupInfo)
	{
		if (this.groupInfo != null)
		{
			// On leaving a clan or switching clans, all clan-scoped chat state is reset before the
			// new group is stored. ClearUnreadGroupChatCount then persists a last-read id of 0.
			if ((groupInfo == null) || (groupInfo.groupId != this.groupInfo.groupId))
			{
				// cleanup when leaving
				this.groupChatIdList.Clear();
				this.groupChats.Clear();
				this.groupChatLastId = 0;
				this.ClearUnreadGroupChatCount();
				this.groupCommentIdList.Clear();
				this.groupComments.Clear();
				this.groupCommentLastModifyTime = 0;
				this.ClearUnreadGroupCommentCount();
				this.unusedUserClanChestIds.Clear();
				this.groupTopic.val = null;
			}
		}
		// trigger an immediate chat update when we join a new group
		if (groupInfo != null)
		{
			// A poll is triggered only on a change of group, never on a repeated update for the
			// same group.
			if ((this.groupInfo == null) || (groupInfo.groupId != this.groupInfo.groupId))
			{
				ChatService.PollChat();
			}
		}
		this.groupInfo = groupInfo;
	}

	private void ProcessGlobalMessages(List<GlobalMessage> newGlobalMessages)
	{
		int newUnreadMessagesCount = 0;

		ITransactional trx = this.globalMessageIdList;
		bool newTrx = trx.BeginTransaction();

		foreach (var globalMessage in newGlobalMessages)
		{
			if (ProcessGlobalMessage(globalMessage))
			{
				newUnreadMessagesCount++;
			}
		}

		if (this.globalMessageIdList.Count > MAX_MESSAGE_COUNT)
		{
			// The loop bound and RemoveRange use the same count because nothing is removed from
			// the list inside the loop. With 130 ids, the loop drops entries 0 through 29 from the
			// map, and the range removal then drops them from the list.
			for (int i = 0; i < this.globalMessageIdList.Count - MAX_MESSAGE_COUNT; i++)
			{
				this.globalMessages.Remove(this.globalMessageIdList[i]);
			}
			this.globalMessageIdList.RemoveRange(0, this.globalMessageIdList.Count - MAX_MESSAGE_COUNT);
		}

		if (newTrx)
		{
			trx.CommitTransaction(false);
		}

		// Unread counts accumulate across batches until one of the Clear methods resets them.
		UpdateUnreadGlobalChatCount(this.unreadGlobalChatCount.val + newUnreadMessagesCount);
	}

	private bool ProcessGlobalMessage(GlobalMessage globalMessage, bool updateLastId = true)
	{
		if (updateLastId)
		{
			// The last id follows the most recent message seen, even one that is blocked or
			// duplicated. Sends from this client pass false so they leave it unchanged.
			this.globalMessagesLastId = globalMessage.id;
		}

		// check if message is from a blocked user
		if (globalMessage.userId != null && Singleton<MailStore>.Instance.blockedUserIdList.Contains(globalMessage.userId.Value))
		{
			return false;
		}

		// A duplicate id returns false, so it is never counted as unread twice.
		if (this.globalMessages.ContainsKey(globalMessage.id))
		{
			return false;
		}

		globalMessage.message = ChatService.FormatMessage(globalMessage.message);
		this.globalMessages[globalMessage.id] = globalMessage;
		this.globalMessageIdList.Add(globalMessage.id);
		return true;
	}

	private void ProcessGroupChatList(List<GroupChat> newGroupChatList)
	{
		int lastReadGroupChatId = ChatService.GetLastReadGroupChatId();
		int newUnreadMessageCount = 0;

		ITransactional trx = this.groupChatIdList;
		bool newTrx = trx.BeginTransaction();

		foreach (var groupChat in newGroupChatList)
		{
			if (ProcessGroupChat(groupChat))
			{
				newUnreadMessageCount++;
			}
		}

		if (this.groupChatIdList.Count > MAX_MESSAGE_COUNT)
		{
			for (int i = 0; i < this.groupChatIdList.Count - MAX_MESSAGE_COUNT; i++)
			{
				this.groupChats.Remove(this.groupChatIdList[i]);
			}
			this.groupChatIdList.RemoveRange(0, this.groupChatIdList.Count - MAX_MESSAGE_COUNT);
		}

		if (newTrx)
		{
			trx.CommitTransaction(false);
		}

		UpdateUnreadGroupChatCount(this.unreadGroupChatCount.val + newUnreadMessageCount);
	}

	private bool ProcessGroupChat(GroupChat groupChat, bool updateLastId = true)
	{
		if (updateLastId)
		{
			this.groupChatLastId = groupChat.id;
		}

		// check if message is from a blocked user
		if (groupChat.userId != null && Singleton<MailStore>.Instance.blockedUserIdList.Contains(groupChat.userId.Value))
		{
			return false;
		}

		if (this.groupChats.ContainsKey(groupChat.id))
		{
			return false;
		}

		groupChat.message = ChatService.FormatMessage(groupChat.message);

		UpdateClanChest(groupChat);

		this.groupChats[groupChat.id] = groupChat;
		this.groupChatIdList.Add(groupChat.id);
		return true;
	}

	private void ProcessGroupCommentList(List<GroupComment> newGroupCommentList)
	{
		int lastReadGroupCommentModifyTime = ChatService.GetLastReadGroupCommentModifyTime();
		int newUnreadMessageCount = 0;

		ITransactional trx = this.groupComments;
		bool newTrx = trx.BeginTransaction();

		// Comments are processed from last to first, so ids are appended to groupCommentIdList in
		// reverse order of the batch.
		for (int i = newGroupCommentList.Count - 1; i >= 0; i--)
		{
			if (ProcessGroupComment(newGroupCommentList[i], lastReadGroupCommentModifyTime))
			{
				newUnreadMessageCount++;
			}
		}

		if (newTrx)
		{
			trx.CommitTransaction(false);
		}

		UpdateUnreadGroupCommentCount(this.unreadGroupCommentCount.val + newUnreadMessageCount);
	}

	private bool ProcessGroupComment(GroupComment groupComment, int lastReadModifyTime, bool updateLastModifyTime = true)
	{
		if (updateLastModifyTime && groupComment.lastModifyTime > this.groupCommentLastModifyTime)
		{
			this.groupCommentLastModifyTime = groupComment.lastModifyTime;
		}

		// check if message is from a blocked user
		if (groupComment.userId != null && Singleton<MailStore>.Instance.blockedUserIdList.Contains(groupComment.userId.Value))
		{
			return false;
		}

		// A known comment is replaced only by a newer modification. It never counts as unread
		// again.
		if (this.groupComments.ContainsKey(groupComment.id))
		{
			if (groupComment.lastModifyTime > this.groupComments[groupComment.id].lastModifyTime)
			{
				groupComment.message = ChatService.FormatMessage(groupComment.message);
				this.groupComments[groupComment.id] = groupComment;
			}
			return false;
		}

		// Only comments that are new to this store are filtered by age. An update to a stored
		// comment bypasses this check.
		if (!IsGroupCommentActive(groupComment))
		{
			return false;
		}

		this.groupCommentIdList.Add(groupComment.id);
		groupComment.message = ChatService.FormatMessage(groupComment.message);
		this.groupComments.Add(groupComment.id, groupComment);
		// The comment counts as unread only if it was modified after the persisted last-read time.
		return groupComment.lastModifyTime > lastReadModifyTime;
	}

	private void UpdateClanChest(GroupChat groupChat)
	{
		// A clan chest chat message that lacks an instance id is given the next unused matching
		// chest id. If none are left it keeps null, and it is retried when clan chests update.
		if (groupChat.IsClanChest)
		{
			if (groupChat.userClanChestId == null)
			{
				var userClanChestShallow = (groupChat.objectData as UserClanChestShallow);
				if (!this.unusedUserClanChestIds.ContainsKey(userClanChestShallow))
				{
					// The queue is built once per shallow chest, so later ids for an existing key
					// are not picked up unless group state is cleared.
					this.unusedUserClanChestIds[userClanChestShallow] = new Queue<int>(Singleton<ClanRewardStore>.Instance.GetChestInstanceIds(userClanChestShallow));
				}
				if (this.unusedUserClanChestIds[userClanChestShallow].Count > 0)
				{
					groupChat.userClanChestId = this.unusedUserClanChestIds[userClanChestShallow].Dequeue();
				}
			}
		}
	}

	public static bool IsGroupCommentActive(GroupComment groupComment)
	{
		// A comment that is not removed is always active. A removed one is active only within the
		// threshold of the current server time.
		return !groupComment.IsRemoved || (groupComment.lastModifyTime >= Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp - MAX_GROUP_COMMENT_THRESHOLD);
	}

	public void OnSendGlobalMessage(GlobalMessage globalMessage)
	{
		ProcessGlobalMessage(globalMessage, false);
	}

	public void OnSendGroupChat(GroupChat groupChat)
	{
		ProcessGroupChat(groupChat, false);
	}

	public void OnPostGroupComment(GroupComment groupComment)
	{
		int lastReadModifyTime = ChatService.GetLastReadGroupCommentModifyTime();
		ProcessGroupComment(groupComment, lastReadModifyTime, false);
	}

	public void UpdateUnreadGlobalChatCount(int count)
	{
		this.unreadGlobalChatCount.val = count;
	}

	public void UpdateUnreadGroupChatCount(int count)
	{
		this.unreadGroupChatCount.val = count;
	}

	public void UpdateUnreadGroupCommentCount(int count)
	{
		this.unreadGroupCommentCount.val = count;
	}

	public void ClearUnreadGlobalChatCount()
	{
		this.unreadGlobalChatCount.val = 0;
	}

	public void ClearUnreadGroupChatCount()
	{
		this.unreadGroupChatCount.val = 0;
		ChatService.SetLastReadGroupChatId(this.groupChatLastId);
	}

	public void ClearUnreadGroupCommentCount()
	{
		this.unreadGroupCommentCount.val = 0;
		ChatService.SetLastReadGroupCommentModifyTime(this.groupCommentLastModifyTime);
	}
}
