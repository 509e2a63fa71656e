/*
 * Base for dialogs that list marches. It keeps the march list and a dictionary of item controllers
 * keyed by march object id. Recall, speedup and sendback pass this game object and the march to
 * the world service. Hiding cancels any scheduled UpdateData invoke. UpdateMarchItemControllerDict
 * prunes controllers whose id no longer appears in the list. A duplicate id in the list sends a
 * debug report containing the list, the collected ids and the realm store's marches, and
 * processing continues.
 */
using System.Collections.Generic;

public abstract class TableViewMarchItemControllerParentBaseController : KrakenDialogController
{
    protected readonly List<March> marches = new List<March>();
    protected readonly Dictionary<int, TableViewMarchItemController> marchItemControllers = new Dictionary<int, TableViewMarchItemController>();

    public virtual void RecallMarch(March march)
    {
        WorldService.RecallUserMarchCall(gameObject, march);
    }

    public virtual void SpeedupMarch(March march)
    {
        // On success, stops this object's activity indicator and plays the speedup sound; failure
        // uses the default failure callback for this object.
        WorldService.SpeedupUserMarchCall(gameObject, march,
        delegate (UserMarchPacket data)
        {
            ActivityIndicatorController.StopActivityIndicator(gameObject);
            AudioController.Instance.PlayInterfaceSpeedupCompleted("march");
        },
        KrakenUtility.GetDefaultFailureCallback(gameObject)
        );
    }

    public virtual void SendbackMarch(March march)
    {
        WorldService.SendbackOtherUserMarchCall(gameObject, march);
    }

    public override void OnHide()
    {
        base.OnHide();
        // Cancels Invoke or InvokeRepeating calls of UpdateData scheduled on this behaviour, so no
        // update runs while the dialog is hidden.
        CancelInvoke("UpdateData");
    }

    protected void UpdateMarchItemControllerDict()
    {
        HashSet<int> tempMarchIds = new HashSet<int>();
        foreach (var march in marches)
        {
            // A duplicate id is already in the set, so reporting it does not change the pruning
            // below.
            if (tempMarchIds.Contains(march.objectId))
            {
                string debugMarchKeys = string.Empty;
                foreach (var m in marches)
                {
                    debugMarchKeys += m.ToDebugString() + "\n";
                }
                string debugTempMarchIds = string.Empty;
                foreach (var id in tempMarchIds)
                {
                    debugTempMarchIds += id + " ";
                }
                string realmStoreMarchKeys = string.Empty;
                foreach (var m in Singleton<RealmStore>.Instance.marches.Values)
                {
                    realmStoreMarchKeys += m.ToDebugString() + "\n";
                }
				KrakenApplication.Instance.feedbackManager.SendDebugInfo("devUser - " + name + " - UpdateMarchItemControllerDict - march.objectId: " + march.objectId + " is already in tempMarchDictionary which should not happen.\n" +
                    "debugMarchKeys: " + debugMarchKeys + "\n" +
                    "debugTempMarchIds: " + debugTempMarchIds + "\n" +
                    "realmStoreMarchKeys: " + realmStoreMarchKeys);
            }
            else
            {
                tempMarchIds.Add(march.objectId);
            }
        }
        // Keys are collected first because removing entries while enumerating the dictionary's
        // keys throws. For example, with controllers for ids 1, 2 and 3 and marches 2, 3 and 4,
        // only 1 is removed; no entry is added for 4 here.
        var toRemove = new List<int>();
        foreach (var key in marchItemControllers.Keys)
        {
            if (!tempMarchIds.Contains(key))
            {
                toRemove.Add(key);
            }
        }
        foreach (var key in toRemove)
        {
            marchItemControllers.Remove(key);
        }
    }
}
