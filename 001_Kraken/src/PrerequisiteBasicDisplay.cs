/*
 * Draws one requirement comparison as a row: a type sprite looked up from the tech tree, the
 * requirement's name, a met or unmet icon and colour, and a hotlink button shown only while the
 * requirement is unmet. Whether it is met comes from evaluating the prerequisite against the value
 * the caller's delegate returns for its id. The row is pooled, so OnReturnToPool clears the
 * hotlink and the sprites between uses.
 */
using JALMELIO.Prerequisite;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PrerequisiteBasicDisplay : UIBehaviour, IPoolableLifecycleListener
{
    [Header ("Components")]
    public Image typeDisplay;
    public TextMeshProUGUI nameDisplay;
    public GameObject hotlinkContainer;
    private PrerequisiteDisplayRoot.PrerequisiteHotlink hotlink;
    public Image iconDisplay;

    [Space]
    public Sprite requirementMet;
    public Color requirementMetColor;
    [Space]
    public Sprite requirementNotMet;
    public Color requirementNotMetColor;

    [Header ("Tutorial")]
    public TutorialUIItem tutorialHotlinkItem;

    public void Setup (BasicPrerequisite prereq, PrerequisiteDisplayRoot.PrerequisiteNameDelegate nameDelegate, PrerequisiteDisplayRoot.PrerequisiteValueDelegate valueDelegate, PrerequisiteDisplayRoot.PrerequisiteHotlinkDelegate hotlinkDelegate, bool overallMet = false) {
        Requirement requirement = null;
        // Building and research requirements get their own activity sprites and every other type
        // gets the quest sprite. An id missing from the tech tree leaves the previous sprite,
        // which is null after a return to the pool.
        if (TechTreeStore.Instance.techTree.requirements.TryGetValue(prereq.prerequisiteId, out requirement)) {
            switch (requirement.type) {
                case RequirementType.BUILDING:          typeDisplay.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.build;        break;
                case RequirementType.RESEARCH:          typeDisplay.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.research;     break;
                default:                                typeDisplay.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.quest;          break;
            }
        }

        bool met = prereq._Eval(valueDelegate.Invoke(prereq.prerequisiteId));
        // hotlink is assigned only when a delegate is given, so clearing it in OnReturnToPool
        // stops an earlier row's action from carrying over.
        if (hotlinkDelegate != null) {
            hotlink = hotlinkDelegate.Invoke(prereq.prerequisiteId);
        }
        hotlinkContainer.SetActive(hotlink != null && !met);
        // The operand is passed as the second argument, which GetRequirementPrerequisiteName
        // prints as the level.
        nameDisplay.text = nameDelegate(prereq.prerequisiteId, prereq.operand);
        iconDisplay.sprite = met ? requirementMet : requirementNotMet;
        // When the whole set is met, an unmet row hides its icon but still uses the met colour;
        // when the set is unmet, the icon shows and the colour follows this row alone. For
        // example, overallMet true with met false gives a hidden icon and requirementMetColor.
        iconDisplay.enabled = !overallMet || met;
        nameDisplay.color = overallMet || met ? requirementMetColor : requirementNotMetColor;

        if (TutorialController.RunningInstance != null && this.tutorialHotlinkItem != null) {
            // The tutorial name joins the id and the operand, so the same id at two operands gets
            // two distinct names.
            this.tutorialHotlinkItem.SetTutorialItemName($"PrerequisiteBasicDisplay-{prereq.prerequisiteId}-{prereq.operand}");
        }
    }

    public void OnHotlinkClick () {
        hotlink();
    }

    protected override void OnTransformParentChanged()
    {
        base.OnTransformParentChanged();
        // Sends OnCanvasGroupChanged to this object and its children each time the row is moved
        // under a new parent, as the displays do right after taking it from a pool.
        BroadcastMessage("OnCanvasGroupChanged");
    }

    public void OnInitialized() { }
    public void OnGrantedFromPool() { }
    public void OnReturnToPool () {
        hotlink = null;
        typeDisplay.sprite = null;
        iconDisplay.sprite = null;
    }
}
