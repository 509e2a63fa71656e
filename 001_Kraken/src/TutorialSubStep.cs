using System.Collections.Generic;

/// <summary>
/// A step inside a stage that shows a conversation once its own triggers are met.
/// </summary>
[System.Serializable]
public class TutorialSubStep
{
    public TutorialConversation conversation;
    public List<TutorialTrigger> triggers;

    /// <summary>
    /// Determines whether all triggers of this sub-step are met.
    /// </summary>
    /// <returns><c>true</c> if this instance are triggers met the specified activeTriggers; otherwise, <c>false</c>.</returns>
    public bool AreTriggersMet(HashSet<TutorialTrigger> activeTriggers)
    {
        bool triggersMet = true;
        if (triggers != null)
        {
            foreach (TutorialTrigger trigger in triggers)
            {
                // Unlike stage triggers, types unknown to this client are skipped here instead of
                // failing the check.
                if (activeTriggers.Contains(trigger) == trigger.inverted && !trigger.ShouldIgnore())
                {
                    triggersMet = false;
                    break;
                }
            }
        }
        return triggersMet;
    }
}
