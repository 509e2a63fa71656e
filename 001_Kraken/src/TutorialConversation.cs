/*
 * A tutorial conversation identified by track, stage and sub-step; completing it records it as
 * displayed in TutorialStore and removes it from ConversationStore.
 */
using System;
using UnityEngine;

[Serializable]
public class TutorialConversation : BaseConversation
{
    public int tutorialTrack;
    public int tutorialStage;
    public int tutorialSubStep;
    public bool resetOnTrigger;
    public bool resetOnLogin;

    public override void Complete(GameObject caller)
    {
        Singleton<TutorialStore>.Instance.MarkTutorialConversationDisplayed(this);
        Singleton<ConversationStore>.Instance.RemoveTutorialConversation(this);
    }

    /// <summary>
    /// Only the three identity fields are hashed and compared, so the reset flags never affect
    /// equality; track 1, stage 2, sub-step 3 hashes to 207417.
    /// </summary>
    public override int GetHashCode()
    {
        int ret = 17;
        ret = ret * 23 + tutorialTrack.GetHashCode();
        ret = ret * 23 + tutorialStage.GetHashCode();
        ret = ret * 23 + tutorialSubStep.GetHashCode();
        return ret;
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;

        TutorialConversation t = obj as TutorialConversation;
        if (t == null) return false;

        return tutorialTrack.Equals(t.tutorialTrack) && tutorialStage.Equals(t.tutorialStage) && tutorialSubStep.Equals(t.tutorialSubStep);
    }

    public bool ShouldDisplay(int previousSubStepIndex, int currentSubStepIndex)
    {
        // Shows in three cases: a reset-on-trigger conversation whose sub-step index has advanced,
        // a reset-on-login one not complete under the check called with true, or any conversation
        // not complete under the default check.
        return (resetOnTrigger && previousSubStepIndex < currentSubStepIndex) ||
               (resetOnLogin && !Singleton<TutorialStore>.Instance.IsConversationComplete(this, true)) ||
               !Singleton<TutorialStore>.Instance.IsConversationComplete(this);
    }
}
