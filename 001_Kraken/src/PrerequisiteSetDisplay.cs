/*
 * Draws one nested requirement set under its own transform. It adds a heading built from the
 * joining word passed in, then the set's sorted members as rows, with the members of any child set
 * listed below a second heading. A set two levels further down is drawn by another
 * PrerequisiteSetDisplay from the shared pool, so this method recurses to any depth. Every row
 * receives the caller's lookups and overallMet unchanged.
 */
using UnityEngine;
using JALMELIO.Prerequisite;

public class PrerequisiteSetDisplay : MonoBehaviour
{
    public void Setup (SetPrerequisite prereq, PrerequisiteDisplayRoot.PrerequisiteNameDelegate nameDelegate, PrerequisiteDisplayRoot.PrerequisiteValueDelegate valueDelegate, PrerequisiteDisplayRoot.PrerequisiteHotlinkDelegate hotlinkDelegate, string baseOperand, bool overallMet = false) {
        // A null set draws nothing, not even the heading.
        if (prereq == null) {
            return;
        }
        var prefix = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteTextDisplayPool.GetObject<PrerequisiteTextDisplay>();
        // Unlike the root, every set here gets a heading; baseOperand "Or" with an ALL set gives
        // "Or all of the following".
        string subtitleFormat = (prereq.type == PrerequisiteType.ALL) ? new LocalizedString("{0} all of the following") : new LocalizedString("{0} any ONE of the following");
        prefix.Setup(string.Format(subtitleFormat, baseOperand));
        prefix.transform.SetParent(this.transform, false);

        // Sorts the set's list in place, so the data object itself is reordered.
        prereq.prerequisites.Sort();
        foreach (BasePrerequisite nextReq in prereq.prerequisites) {
            switch (nextReq.type) {
                case PrerequisiteType.ALL:
                case PrerequisiteType.ANY:
                    var nextTitleDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteTextDisplayPool.GetObject<PrerequisiteTextDisplay>();
                    // This set's type picks "And" or "Or" and the child set's type picks "all" or
                    // "any ONE", as in PrerequisiteDisplayRoot.
                    if (prereq.type == PrerequisiteType.ALL) {
                        nextTitleDisplay.Setup(nextReq.type == PrerequisiteType.ALL ? new LocalizedString("And all of the following") : new LocalizedString("And any ONE of the following"));
                    }
                    else {
                        nextTitleDisplay.Setup(nextReq.type == PrerequisiteType.ALL ? new LocalizedString("Or all of the following") : new LocalizedString("Or any ONE of the following"));
                    }
                    nextTitleDisplay.transform.SetParent(this.transform, false);

                    //- build contents of subtitle
                    SetPrerequisite nextSetPrereq = nextReq as SetPrerequisite;
                    nextSetPrereq.prerequisites.Sort();
                    foreach (BasePrerequisite nextNextReq in nextSetPrereq.prerequisites) {
                        switch (nextNextReq.type) {
                            case PrerequisiteType.ALL:
                            case PrerequisiteType.ANY:
                                // The recursion step: the deeper set gets its own display, with
                                // the joining word taken from the middle set's type.
                                var nextSetDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteSetDisplayPool.GetObject<PrerequisiteSetDisplay>();
                                nextSetDisplay.Setup(
                                nextNextReq as SetPrerequisite, 
                                nameDelegate, valueDelegate,  
                                hotlinkDelegate, 
                                nextSetPrereq.type == PrerequisiteType.ALL ? new LocalizedString("And") : new LocalizedString("Or"),
                                overallMet);
                                nextSetDisplay.transform.SetParent(this.transform, false);
                                break;

                            case PrerequisiteType.EQUAL:
                            case PrerequisiteType.GREATER:
                            case PrerequisiteType.GREATER_EQUAL:
                            case PrerequisiteType.LESS:
                            case PrerequisiteType.LESS_EQUAL:
                            case PrerequisiteType.NOT_EQUAL:
                                var nextBasicDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteBasicDisplayPool.GetObject<PrerequisiteBasicDisplay>();
                                nextBasicDisplay.Setup(nextNextReq as BasicPrerequisite, nameDelegate, valueDelegate, hotlinkDelegate, overallMet);
                                nextBasicDisplay.transform.SetParent(this.transform, false);
                                break;
                        }
                    }
                    break;

                case PrerequisiteType.EQUAL:
                case PrerequisiteType.GREATER:
                case PrerequisiteType.GREATER_EQUAL:
                case PrerequisiteType.LESS:
                case PrerequisiteType.LESS_EQUAL:
                case PrerequisiteType.NOT_EQUAL:
                    // Comparison types become single rows; unlisted types produce none.
                    var basicDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteBasicDisplayPool.GetObject<PrerequisiteBasicDisplay>();
                    basicDisplay.Setup(nextReq as BasicPrerequisite, nameDelegate, valueDelegate, hotlinkDelegate, overallMet);
                    basicDisplay.transform.SetParent(this.transform, false);
                    break;
            }
        }
    }
}
