/*
 * Lays out a requirement tree as a flat column of rows under this object, taking every row from
 * the shared UI pools: text headings, single-comparison rows and, for sets nested three deep, a
 * PrerequisiteSetDisplay that draws the rest. Populate resets the pools and then draws either an
 * override list or the requirement tree. It passes name and level lookups that read the tech tree
 * and the user's requirement levels. Rows appear in the order they are parented here, so each
 * heading is created before the rows it introduces.
 */
using System.Collections.Generic;
using JALMELIO.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO.Prerequisite;

public class PrerequisiteDisplayRoot : MonoBehaviour
{
    public delegate void PrerequisiteHotlink();
    /// <summary>
    /// Returns the action for a requirement id, or null when there is none; a null result hides the
    /// hotlink button in PrerequisiteBasicDisplay.
    /// </summary>
    public delegate PrerequisiteHotlink PrerequisiteHotlinkDelegate (int id);

    /// <summary>
    /// Receives the requirement id and the comparison's operand, which the default implementation
    /// prints as the level.
    /// </summary>
    public delegate string PrerequisiteNameDelegate (int id, int level);
    /// <summary>
    /// Returns the user's current value for a requirement id, which PrerequisiteBasicDisplay feeds
    /// to the comparison to decide met or unmet.
    /// </summary>
    public delegate int PrerequisiteValueDelegate (int id);

    public void Populate (PrerequisiteSet prerequisites, PrerequisiteDisplayOverride displayOverride, PrerequisiteHotlinkDelegate GetPrerequisiteHotlink = null, bool displayPrerequisiteTextDisplay = true) {
        // Clean comes first so the shared pools are reset before any new row is taken; a null set
        // leaves nothing drawn after that.
        Clean();
        if (prerequisites == null) {
            return;
        }
        // An override replaces the tree drawing entirely. If the override has no requirements
        // list, nothing is drawn and the tree is not used instead. The heading's overallMet still
        // comes from the real set.
        if (displayOverride != null) {
            if (displayOverride.requirements != null) {
                AddPrerequisiteDisplayOverride(
                displayOverride.requirements, 
                displayPrerequisiteTextDisplay ? new LocalizedString("WHAT YOU NEED:") : null, 
                GetRequirementPrerequisiteName,
                GetRequirementPrerequisiteValue,
                GetPrerequisiteHotlink,
                prerequisites.AreRequirementsMet()
                );
            }
        }
        else {
            if (prerequisites.requirements != null) {
                AddPrerequisiteGroup(
                prerequisites.requirements, 
                displayPrerequisiteTextDisplay ? new LocalizedString("WHAT YOU NEED:") : null, 
                GetRequirementPrerequisiteName,
                GetRequirementPrerequisiteValue,
                GetPrerequisiteHotlink,
                prerequisites.AreRequirementsMet()
                );
            }
        }
        
    }

    /// <summary>
    /// Expands up to two set levels inline: the top set's members, then each member set's members
    /// as rows. Any third-level set is handed to a PrerequisiteSetDisplay.
    /// </summary>
    protected void AddPrerequisiteGroup (
        BasePrerequisite basePrereq, 
        string title, 
        PrerequisiteNameDelegate nameDelegate, 
        PrerequisiteValueDelegate valueDelegate, 
        PrerequisiteHotlinkDelegate hotlinkDelegate,
        bool overallMet = false
    ) {
        //-- build title
        if (title != null) {
            // A non-null title uses PrerequisiteTextDisplay's special style, coloured by
            // overallMet, while the other headings here use the base style.
            var titleDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteTextDisplayPool.GetObject<PrerequisiteTextDisplay>();
            titleDisplay.Setup(title, overallMet);
            titleDisplay.transform.SetParent(this.transform, false);
        }

        //-- build content
        switch (basePrereq.type) {
            case PrerequisiteType.ALL:
            case PrerequisiteType.ANY:
                // Relies on ALL and ANY nodes being SetPrerequisite objects, just as comparison
                // nodes are cast to BasicPrerequisite below.
                SetPrerequisite setPrereq = basePrereq as SetPrerequisite;
                // Only an ANY set gets a heading, which reads "Any ONE of the following"; an ALL
                // set lists its members with no heading.
                if (setPrereq.type == PrerequisiteType.ANY) {
                    var display = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteTextDisplayPool.GetObject<PrerequisiteTextDisplay>();
                    display.Setup(setPrereq.type == PrerequisiteType.ALL ? new LocalizedString("All of the following") : new LocalizedString("Any ONE of the following"));
                    display.transform.SetParent(this.transform, false);
                }
                // Sorts the set's own list in place, so the data object is reordered too; the
                // order comes from BasePrerequisite's comparison.
                setPrereq.prerequisites.Sort();
                foreach (BasePrerequisite next in setPrereq.prerequisites) {
                    switch (next.type) {
                        case PrerequisiteType.ALL:
                        case PrerequisiteType.ANY:
                            var subtitleDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteTextDisplayPool.GetObject<PrerequisiteTextDisplay>();
                            // The wording joins the parent set to the child set. A parent ALL
                            // gives "And" and a parent ANY gives "Or", while the child's type
                            // picks "all" or "any ONE". So an ALL child inside an ANY parent reads
                            // "Or all of the following".
                            if (setPrereq.type == PrerequisiteType.ALL) {
                                subtitleDisplay.Setup(next.type == PrerequisiteType.ALL ? new LocalizedString("And all of the following") : new LocalizedString("And any ONE of the following"));
                            }
                            else {
                                subtitleDisplay.Setup(next.type == PrerequisiteType.ALL ? new LocalizedString("Or all of the following") : new LocalizedString("Or any ONE of the following"));
                            }
                            subtitleDisplay.transform.SetParent(this.transform, false);

                            //- build contents of subtitle
                            SetPrerequisite nextSetPrereq = next as SetPrerequisite;
                            nextSetPrereq.prerequisites.Sort();
                            foreach (BasePrerequisite nextNext in nextSetPrereq.prerequisites) {
                                switch (nextNext.type) {
                                    case PrerequisiteType.ALL:
                                    case PrerequisiteType.ANY:
                                        // A third-level set is not expanded here.
                                        // PrerequisiteSetDisplay draws it under its own transform
                                        // and recurses for deeper levels, with "And" or "Or" taken
                                        // from the second-level set's type.
                                        var nextDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteSetDisplayPool.GetObject<PrerequisiteSetDisplay>();
                                        nextDisplay.Setup(
                                            nextNext as SetPrerequisite, 
                                            nameDelegate, valueDelegate,  
                                            hotlinkDelegate,
                                            nextSetPrereq.type == PrerequisiteType.ALL ? new LocalizedString("And") : new LocalizedString("Or"),
                                            overallMet);
                                        nextDisplay.transform.SetParent(this.transform, false);
                                        break;

                                    // Comparison types become single rows; a type not listed in
                                    // these switches produces no row.
                                    case PrerequisiteType.EQUAL:
                                    case PrerequisiteType.GREATER:
                                    case PrerequisiteType.GREATER_EQUAL:
                                    case PrerequisiteType.LESS:
                                    case PrerequisiteType.LESS_EQUAL:
                                    case PrerequisiteType.NOT_EQUAL:
                                        var nextBasicDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteBasicDisplayPool.GetObject<PrerequisiteBasicDisplay>();
                                        nextBasicDisplay.Setup(nextNext as BasicPrerequisite, nameDelegate, valueDelegate, hotlinkDelegate, overallMet);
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
                            var basicDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteBasicDisplayPool.GetObject<PrerequisiteBasicDisplay>();
                            basicDisplay.Setup(next as BasicPrerequisite, nameDelegate, valueDelegate, hotlinkDelegate, overallMet);
                            basicDisplay.transform.SetParent(this.transform, false);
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
                var onlyBasicDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteBasicDisplayPool.GetObject<PrerequisiteBasicDisplay>();
                // A lone top-level comparison is set up with overallMet false, so its icon always
                // shows and its colour follows only its own result.
                onlyBasicDisplay.Setup(basePrereq as BasicPrerequisite, nameDelegate, valueDelegate, hotlinkDelegate, false);
                onlyBasicDisplay.transform.SetParent(this.transform, false);
                break;
        }
    }

    /// <summary>
    /// Draws an override list instead of the tree. Entries with a title become plain headings; the
    /// rest are turned into comparisons with asBasic and drawn with overallMet false.
    /// </summary>
    protected void AddPrerequisiteDisplayOverride (
        List<PrerequisiteDisplayOverrideItem> displayList, 
        string title, 
        PrerequisiteNameDelegate nameDelegate, 
        PrerequisiteValueDelegate valueDelegate, 
        PrerequisiteHotlinkDelegate hotlinkDelegate,
        bool overallMet = false
    ) {
        //-- build title
        if (title != null) {
            var titleDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteTextDisplayPool.GetObject<PrerequisiteTextDisplay>();
            titleDisplay.Setup(title, overallMet);
            titleDisplay.transform.SetParent(this.transform, false);
        }

        foreach (PrerequisiteDisplayOverrideItem nextReq in displayList) {
            if (nextReq.title != null) {
                var subtitleDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteTextDisplayPool.GetObject<PrerequisiteTextDisplay>();
                subtitleDisplay.Setup(nextReq.title);
                subtitleDisplay.transform.SetParent(this.transform, false);
            }
            else {
                var nextBasicDisplay = SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteBasicDisplayPool.GetObject<PrerequisiteBasicDisplay>();
                nextBasicDisplay.Setup(nextReq.asBasic(), nameDelegate, valueDelegate, hotlinkDelegate, false);
                nextBasicDisplay.transform.SetParent(this.transform, false);
            }
        }
    }

    /// <summary>
    /// Resets the three pools on the shared singleton rather than walking this object's children.
    /// </summary>
    public void Clean () {
        SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteTextDisplayPool.Reset();
        SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteBasicDisplayPool.Reset();
        SingletonBehaviour<SharedUIPoolSingleton>.Instance.prerequisiteSetDisplayPool.Reset();
    }

    /// <summary>
    /// Formats the requirement's name with the comparison operand as its level, so operand 3 for a
    /// requirement named X gives "Lv 3 X". An id missing from the tech tree gives "Unknown
    /// Requirement".
    /// </summary>
    public string GetRequirementPrerequisiteName (int id, int level) {
        Requirement requirement;
        if (TechTreeStore.Instance.techTree.requirements.TryGetValue(id, out requirement)) {
            return string.Format(new LocalizedString("Lv {0} {1}"), level, requirement.name);
        }
        return new LocalizedString("Unknown Requirement");
    }
    /// <summary>
    /// Returns the user's level for the requirement, or 0 when the user has no entry for that id.
    /// </summary>
    public int GetRequirementPrerequisiteValue (int id) {
        UserRequirement requirement;
        if (RequirementStore.Instance.userRequirements.TryGetValue(id, out requirement)) {
            return requirement.level;
        }
        return 0;
    }
}
