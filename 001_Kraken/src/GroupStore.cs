/*
 * Keeps the player's clan state in observable containers and keeps them in step with server
 * pushes. Group info comes in through the "group_info" response hook or a game-state update. A
 * move to another group, or losing the info, empties the group, members and join requests before
 * the new info is stored and passed to the chat store. Group, member and join-request data is
 * applied only when its group id matches the current active group id, and a status push with no
 * group is also applied. Recommended groups are always replaced. Owners and VP-of-conquest members
 * get toasts for join requests and departures, and clicking a toast opens the clan hub dialog.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Collections;
using JALMELIO.Utility;
using JALMELIO.Observation;
using UnityEngine;

public class GroupStore : KrakenBaseStore<GroupStore>
{
	public readonly ObservableObject<Group> group;
	public readonly ObservableObject<GroupInfo> groupInfo;
	public readonly ObservableDictionary<int, GroupMember> members;
	public readonly ObservableObject<int> joinRequestCount;
	public readonly ObservableDictionary<int, User> joinRequests;
	public readonly ObservableList<Group> recommendedGroups;

	public GroupStore()
	{
		storeTrx.Add(group = new ObservableObject<Group>());
		storeTrx.Add(groupInfo = new ObservableObject<GroupInfo>());
		storeTrx.Add(members = new ObservableDictionary<int, GroupMember>());
		storeTrx.Add(joinRequestCount = new ObservableObject<int>());
		storeTrx.Add(joinRequests = new ObservableDictionary<int, User>());
		storeTrx.Add(recommendedGroups = new ObservableList<Group>());

		KrakenApplication.Instance.remoteClient.AddResponseHook<GroupInfo>(
				"group_info", this, OnGroupInfoUpdate);
	}

	/// <summary>
	/// A pending application still has group info, so the null check alone is not enough:
	/// membership also needs a role other than PENDING.
	/// </summary>
	public bool isInGroup {
		get { return groupInfo.val != null && groupInfo.val.role != Role.PENDING; }
	}

	public bool isAdminInGroup {
		get { return  groupInfo.val != null && 
				(groupInfo.val.role == Role.OWNER || groupInfo.val.role == Role.VP_OF_CONQUEST); }
	}

	public bool canDeleteGroupComment {
		get {
			return groupInfo.val != null &&
				Singleton<TechTreeStore>.Instance.PermissionsForRole(groupInfo.val.role).Contains(
					Permission.DIPLOMACY_DELETE_MESSAGE
				);
		}
	}

    /// <summary>
    /// Returns the group id only while the role is PENDING, so it names the group applied to. It is
    /// null when there is no info and when the player is already a member.
    /// </summary>
    public int? requestedGroupId {
        get {
			if (groupInfo.val != null && groupInfo.val.role == Role.PENDING)
				return groupInfo.val.groupId;
			
			return null;
        }
    }

    /// <summary>
    /// Handlers compare incoming ids with this value. With no group info it is null, and an int
    /// compared with null is false, so those updates are dropped.
    /// </summary>
    public int? groupId {
        get { return groupInfo.val == null ? null : groupInfo.val.ActiveGroupId; }
    }

    public string groupTag {
        get { return groupInfo.val == null ? null : groupInfo.val.ActiveGroupTag; }
    }

    public string groupName {
        get { return groupInfo.val == null ? null : groupInfo.val.ActiveGroupName; }
    }

    public int? groupAvatarId {
        get { return groupInfo.val == null ? null : groupInfo.val.ActiveGroupAvatarId; }
    }

    /// <summary>
    /// Used as the click callback of every toast this store creates.
    /// </summary>
    public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast)
    {
		KrakenScreenController.Instance.ShowDialog<ClanHubDialogController>();
    }

	private void OnGroupUpdate(Group group)
	{
		this.group.val = group;
		Singleton<ClanRewardStore>.Instance.OnGroupUpdate(group);
	}

	/// <summary>
	/// Both the reset test and the poll test read the previous info, so they must run before the
	/// new value is stored. For example, info for group 7 followed by info for group 9 clears the
	/// members, join requests and count. A second update for group 7, such as a role change, keeps
	/// them.
	/// </summary>
	private void OnGroupInfoUpdate(GroupInfo groupInfo)
	{
		if (this.groupInfo.val != null && (groupInfo == null || 
					this.groupInfo.val.groupId != groupInfo.groupId))
		{
			this.group.val = null;
			this.members.Clear();
			this.joinRequestCount.val = 0;
			this.joinRequests.Clear();
		}

		// The rally poll runs only on the change from no info to some info, and only when a
		// PollController instance exists.
		if (SingletonBehaviour<PollController>.Instance != null && 
				this.groupInfo.val == null && groupInfo != null)
		{
			SingletonBehaviour<PollController>.Instance.PerformClanRallyPoll(Singleton<RealmStore>.Instance, false);
		}

		this.groupInfo.val = groupInfo;
		Singleton<ChatStore>.Instance.OnGroupInfoUpdate(groupInfo);
	}

	/// <summary>
	/// A null list leaves the members unchanged. When a user id appears twice in the list, the
	/// later entry wins.
	/// </summary>
	private void OnGroupMembersUpdate(List<GroupMember> groupMembers)
	{
		if (groupMembers == null)
			return;

		// The previous members are copied because the live dictionary is cleared below. Each
		// incoming id is removed from the copy, so what remains are the members who left. For
		// example, previous {1,2,3} and incoming [1,3] leave {2}, which produces one leave toast.
		var prevMembers = new Dictionary<int, GroupMember>(members);
		var backingDict = members.BeginTransaction();
		members.Clear();
		foreach (GroupMember member in groupMembers)
		{
			members[member.userId] = member;
			prevMembers.Remove(member.userId);
		}
		if (backingDict)
			members.CommitTransaction(false);

		
		if (groupInfo.val.role == Role.OWNER || groupInfo.val.role == Role.VP_OF_CONQUEST)
		{
			foreach(GroupMember member in prevMembers.Values)
			{
				this.OnMemberLeave(member);
			}
		}
	}

	private void OnJoinRequestCountUpdate(int joinRequestCount)
	{
		this.joinRequestCount.val = joinRequestCount;
	}

	/// <summary>
	/// The new-request toasts are decided before the clear. ContainsKey must see the old requests,
	/// so only users not already listed raise a toast.
	/// </summary>
	private void OnJoinRequestsUpdate(List<User> joinRequests)
	{
		if (joinRequests == null)
			return;

		var backingDict = this.joinRequests.BeginTransaction();

		if (groupInfo.val.role == Role.OWNER || groupInfo.val.role == Role.VP_OF_CONQUEST)
		{
			//New join requests
			foreach(User user in joinRequests)
			{
				if(!this.joinRequests.ContainsKey(user.userId))
				{
					var toast = new ToastOverlayController<ToastType>.ToastNotification
						(ToastType.ClanMemberJoinRequest, OnToastClick);
					toast.data = user;
					toast.arguments = new object[] { user.username };
					EnqueueToast(toast);
				}
			}
		}

		// The request list is fully replaced, so requests missing from the update disappear.
		this.joinRequests.Clear();
		foreach (User user in joinRequests)
		{
			this.joinRequests[user.userId] = user;
		}
		if (backingDict)
			this.joinRequests.CommitTransaction(false);
	}

	private void OnMemberLeave(GroupMember member)
	{
		var toast = new ToastOverlayController<ToastType>.ToastNotification
			(ToastType.ClanMemberLeave, OnToastClick);
		toast.data = member;
		toast.arguments = new object[] { member.username };
		EnqueueToast(toast);
	}

	/// <summary>
	/// A null list leaves the current recommendations in place. Any other list replaces them
	/// completely.
	/// </summary>
	private void OnRecommendedGroupsUpdate(List<Group> recommendedGroups)
	{
		if (recommendedGroups == null)
			return;

		this.recommendedGroups.BeginTransaction();
		this.recommendedGroups.Clear();
		this.recommendedGroups.AddRange(recommendedGroups);
		this.recommendedGroups.CommitTransaction(false);
	}

	public void OnGameStateUpdate(GameState gameState)
	{
		OnGroupInfoUpdate(gameState.groupInfo);
	}

    /// <summary>
    /// A status with a null group still clears the stored group and applies the member list. The
    /// join request count is nullable and is applied only when present.
    /// </summary>
    public void HandleGroupStatusUpdate(UserGroupStatus groupStatus)
    {
		if (groupStatus.group == null || groupStatus.group.id == groupId)
		{
			OnGroupUpdate(groupStatus.group);

			OnGroupMembersUpdate(groupStatus.groupMembers);

			if (groupStatus.joinRequestCount != null)
				OnJoinRequestCountUpdate(groupStatus.joinRequestCount.Value);
		}

		// Recommendations are applied whatever the group id match.
		OnRecommendedGroupsUpdate(groupStatus.recommendedGroups);
    }

	public void HandleGroupUpdate(Group group)
	{
		if (group.id == groupId)
			OnGroupUpdate(group);
	}

	public void HandleJoinRequestsUpdate(int requestedGroupId, List<User> joinRequests)
	{
		if (requestedGroupId == groupId)
			OnJoinRequestsUpdate(joinRequests);
	}

	/// <summary>
	/// Accepting a join request lowers the count by one, but never below the requests still listed.
	/// For example, a count of 5 with 3 listed becomes Max(2, 4) = 4. A count of 1 with 3 listed
	/// becomes 2.
	/// </summary>
	public void HandleUpdateMember(GroupMember member)
	{
		if (this.joinRequests.Remove(member.userId))
			joinRequestCount.val = Mathf.Max(this.joinRequests.Count, joinRequestCount.val - 1);
		members[member.userId] = member;
	}

	/// <summary>
	/// The count drops even when the user was not in the dictionary, but never below the number of
	/// requests still listed.
	/// </summary>
	public void HandleRejectingMember(User joinRequest)
	{
		joinRequests.Remove(joinRequest.userId);
		joinRequestCount.val = Mathf.Max(this.joinRequests.Count, joinRequestCount.val - 1);
	}

	public void HandleKickMember(int userId)
	{
		// The leave toast reads the member before it is removed.
		this.OnMemberLeave(members[userId]);
		members.Remove(userId);
	}
}
