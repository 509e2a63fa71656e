/*
 * Shows the unread group chat count as this driver's value, follows changes while observing, and
 * reads the count once at start so the badge is current immediately.
 */
using UnityEngine;
using JALMELIO.Observation;

public class ChatBadgeDriver : AbstractBadgeDriver
{
    public override void StartObserving()
    {
        base.StartObserving();
        Singleton<ChatStore>.Instance.unreadGroupChatCount.Observe(UpdateBadge);

        UpdateBadge();
    }

    public override void StopObserving()
    {
        base.StopObserving();
        Singleton<ChatStore>.Instance.unreadGroupChatCount.RemoveObservation(UpdateBadge);
    }

    public override void UpdateBadge()
    {
        int count = Singleton<ChatStore>.Instance.unreadGroupChatCount.val;
        Show(count, null);
    }
}
