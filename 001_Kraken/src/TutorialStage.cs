using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// One step of a guided tutorial, identified by track and stage number. Equality uses only those
/// two fields.
/// </summary>
[System.Serializable]
public class TutorialStage
{
    public int tutorialTrack;
    public int tutorialStage;
    public string name;
    public bool active;
    public int sortOrder;

    // Don't allow stages to start/finish if they're not viable
    public PrerequisiteSet startPrerequisites;
    public PrerequisiteSet completePrerequisites;

    // Trigger are 'Requirements' that must respond in the value specified to initiate a step change
    public List<TutorialTrigger> triggers;

    // Hooks are responsible for things such as disabling some UI, or having your virtual mouse appear somewhere
    public List<TutorialHook> hooks;

    public List<TutorialSubStep> subSteps;

    /// <summary>
    /// Compatibility is computed once per instance and cached, because it depends only on loaded
    /// data and the client's known enum values.
    /// </summary>
    [System.NonSerialized] private bool? _compatibleCache;

    /// <summary>
    /// Checks to see if the TutorialStage can be triggered. This requires the following:
    ///     Stage is active
    ///     Stage is compatible (all triggers are defined in the codebase, e.g. build isn't broken)
    ///     All triggers are met
    ///     Prerequisites are met
    /// </summary>
    public bool CanStart(HashSet<TutorialTrigger> activeTriggers)
    {
        // An inactive or incompatible stage never starts, whatever its triggers say.
        if (!active || !IsCompatible())
        {
            return false;
        }

        bool triggersMet = true;
        if (triggers != null)
        {
            foreach (TutorialTrigger trigger in triggers)
            {
                // A normal trigger must be active and an inverted one must be absent. Any mismatch
                // blocks the start. A null activeTriggers set skips this check.
                if (activeTriggers != null && activeTriggers.Contains(trigger) == trigger.inverted)
                {
                    triggersMet = false;
                    break;
                }
            }
        }

        bool prerequisitesMet = startPrerequisites == null || startPrerequisites.AreMet();

        return triggersMet && prerequisitesMet;
    }
    
    /// <summary>
    /// Completion needs the same active and compatible checks as starting, plus the complete
    /// prerequisites.
    /// </summary>
    public bool IsComplete()
    {
        return active && IsCompatible() && (completePrerequisites == null || completePrerequisites.AreMet());
    }

    /// <summary>
    /// A stage is incompatible if any prerequisite set, hook, trigger or sub-step trigger refers to
    /// something this client does not support.
    /// </summary>
    public bool IsCompatible()
    {
        if (!_compatibleCache.HasValue)
        {
            if (startPrerequisites != null && !startPrerequisites.compatible)
            {
                _compatibleCache = false;
                return _compatibleCache.Value;
            }

            if (completePrerequisites != null && !completePrerequisites.compatible)
            {
                _compatibleCache = false;
                return _compatibleCache.Value;
            }

            foreach (TutorialHook hook in hooks)
            {
                if (!hook.IsCompatible()) {
                    _compatibleCache = false;
                    return _compatibleCache.Value;
                }
            }

            if (triggers != null)
            {
                foreach (TutorialTrigger trigger in triggers)
                {
                    if (!trigger.IsCompatible())
                    {
                        _compatibleCache = false;
                        return _compatibleCache.Value;
                    }
                }
            }

            foreach (TutorialSubStep subStep in subSteps)
            {
                foreach (TutorialTrigger subStepTrigger in subStep.triggers)
                {
                    if (!subStepTrigger.IsCompatible())
                    {
                        _compatibleCache = false;
                        return _compatibleCache.Value;
                    }
                }
            }

            _compatibleCache = true;
        }

        return _compatibleCache.Value;
    }

    public override int GetHashCode()
    {
        int ret = 17;
        ret = ret * 23 + tutorialTrack.GetHashCode();
        ret = ret * 23 + tutorialStage.GetHashCode();
        return ret;
    }

    /// <summary>
    /// Also matches a TutorialConversation with the same track and stage, ignoring its sub-step.
    /// This lets a stage be found from one of its conversations.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null) return false;

        TutorialConversation t = obj as TutorialConversation;
        if (t != null)
        {
            return tutorialTrack.Equals(t.tutorialTrack) && tutorialStage.Equals(t.tutorialStage);
        }
        TutorialStage ts = obj as TutorialStage;
        if (ts != null)
        {
            return tutorialTrack.Equals(ts.tutorialTrack) && tutorialStage.Equals(ts.tutorialStage);
        }
        return false;
    }
}
