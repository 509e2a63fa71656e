using System;
using System.Collections.Generic;
using JALMELIO.Observation;
using Newtonsoft.Json.Linq;
using JALMELIO.Extension;

/// <summary>
/// Client-side store for in-game mail and the blocked-player list, fed by the "mails" and
/// "blocked_user_id_list" response hooks.
/// </summary>
public class MailStore : KrakenBaseStore<MailStore>
{
    #region Data
    public readonly ObservableDictionary<int, Mail> mails;
    public readonly ObservableObject<int> unreadCount;
    public readonly ObservableList<int> blockedUserIdList;

    /// <summary>
    /// Highest mail id seen so far. It only ever rises, so it never drops when mail is removed.
    /// </summary>
    public int lastId;
    #endregion

    #region Private fields
    private readonly List<MailViewedCallback> _mailViewedCallbacks = new List<MailViewedCallback>();
    #endregion


    #region Init
    public MailStore()
    {
        // Registering each collection with storeTrx lets the base store group their changes into
        // transactions.
        storeTrx.Add(mails = new ObservableDictionary<int, Mail>());
        storeTrx.Add(unreadCount = new ObservableObject<int>());
        storeTrx.Add(blockedUserIdList = new ObservableList<int>());

        unreadCount.val = 0;

        KrakenApplication.Instance.remoteClient.AddResponseHook<List<Mail>>("mails", this, OnMailsUpdate);
        KrakenApplication.Instance.remoteClient.AddResponseHook<List<int>>("blocked_user_id_list", this, OnBlockedUserIdListUpdate);
    }

    #endregion

    #region Data loading and event handling
    public void OnGameStateUpdate(GameState gameState)
    {
        OnBlockedUserIdListUpdate(gameState.blockedUserIdList);
    }

    /// <summary>
    /// The incoming list is cleared after processing, so the caller's list is left empty. An empty
    /// list changes nothing, including the unread count.
    /// </summary>
    public void OnMailsUpdate(List<Mail> mails)
    {
        if (mails.Count != 0)
        {
            ProcessMails(mails);
            mails.Clear();
        }
    }

    /// <summary>
    /// A null or empty list is ignored, so the blocked list can never be emptied by an empty update
    /// here.
    /// </summary>
    public void OnBlockedUserIdListUpdate(List<int> blockedUserIdList)
    {
        if (blockedUserIdList != null && blockedUserIdList.Count != 0)
        {
            ProcessBlockedUserIdList(blockedUserIdList);
            blockedUserIdList.Clear();
        }
    }

    /// <summary>
    /// Mails are merged by id, and a repeated id replaces the stored mail. The unread count is then
    /// recomputed from every stored mail, not just the new ones.
    /// </summary>
    private void ProcessMails(List<Mail> newMails)
    {
        foreach (Mail m in newMails)
        {
            if (m.id > lastId)
                lastId = m.id;
        }

        // Only the outermost caller commits. If a transaction was already open, innerTrx is false
        // and the outer one commits.
        var trx = new AggregatedTransactional(mails);
        var innerTrx = trx.BeginTransaction();
        foreach (Mail mail in newMails)
            mails[mail.id] = mail;

        int newUnread = 0;
        foreach (Mail v in mails.Values)
            if (!v.data.read)
                ++newUnread;

        if (innerTrx)
            trx.CommitTransaction();

        // This is set after the commit, so observers of unreadCount see the dictionary already
        // updated.
        unreadCount.val = newUnread;
    }

    /// <summary>
    /// Replaces the whole list rather than merging.
    /// </summary>
    private void ProcessBlockedUserIdList(List<int> newBlockedUserIdList)
    {
        blockedUserIdList.Clear();
        foreach (int id in newBlockedUserIdList)
        {
            blockedUserIdList.Add(id);
        }
    }
    #endregion

    /// <summary>
    /// A callback that is already registered is not added twice.
    /// </summary>
    public void AddMailViewedCallback(MailViewedCallback callback)
    {
        if (!_mailViewedCallbacks.Contains(callback))
            _mailViewedCallbacks.Add(callback);
    }

    public void RemoveMailViewedCallback(MailViewedCallback callback)
    {
        _mailViewedCallbacks.Remove(callback);
    }

    /// <summary>
    /// Clamped at zero so extra decrements cannot make the count negative. Viewed callbacks run on
    /// every call, even when the count is already zero.
    /// </summary>
    private void DecrementUnreadCount()
    {
        unreadCount.val = Math.Max(0, unreadCount.val - 1);
        foreach (MailViewedCallback callback in _mailViewedCallbacks)
            callback();
    }

    /// <summary>
    /// The read flag and count change locally before the server call, and they are not rolled back
    /// if the call fails. Mail not in the store, or already read, is ignored and success is never
    /// invoked.
    /// </summary>
    public void MarkMailRead(Mail mail, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null)
    {
        if (mails.ContainsKey(mail.id) && !mail.data.read)
        {
            mail.data.read = true;
            DecrementUnreadCount();
            MessageManager.MarkMailRead(mail.id, success, failure, true);
        }
    }

    /// <summary>
    /// Unlike marking as read, local state changes only inside the server success callback. The
    /// unread check uses the mail's read flag at the moment the response arrives.
    /// </summary>
    public void RemoveMail(Mail mail, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null)
    {
        if (mails.ContainsKey(mail.id))
        {
            MessageManager.RemoveMail(mail.id, delegate (JObject data)
            {
                if (!mail.data.read)
                    DecrementUnreadCount();
                mails.Remove(mail.id);
                if (null != success) success(data);
            }, failure, true);
        }
    }
}
