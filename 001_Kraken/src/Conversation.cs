/*
 * Concrete conversation identified by id, with a trigger mode and an optional trigger category.
 * Completing it reports completion through ConversationManager with default success and failure
 * callbacks bound to the caller. Equality and hashing both rely on id alone.
 */
using Kraken;
using UnityEngine;

public class Conversation : BaseConversation
{
    public enum TriggerMode
    {
        AUTOMATIC = 0,
        MANUAL = 1
    }

    public enum TriggerCategory
    {
        NONE = 0,
        STORE = 1
    }

    public int id;
    public TriggerMode triggerMode;
    public TriggerCategory? triggerCategory;

    public override void Complete(GameObject caller)
    {
        ConversationManager.CompleteConversation(
            this.id,
            KrakenUtility.GetDefaultSuccessCallback(caller),
            KrakenUtility.GetDefaultFailureCallback(caller, null, null, false),
            true);

        // Only id 1000 also moves the city view to the troops focus, after the completion call has
        // been made.
        if (id == 1000)
        {
            SingletonBehaviour<CityLayoutController>.Instance.OnLandClicked(ViewCityLandFocus.TROOPS, true);
        }
    }

    public override int GetHashCode()
    {
        // Example: id 5 gives 17 * 23 + 5 = 396.
        int hash = 17;
        hash = hash * 23 + id.GetHashCode();
        return hash;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        Conversation other = obj as Conversation;
        if (other == null)
        {
            return false;
        }

        return id.Equals(other.id);
    }
}
