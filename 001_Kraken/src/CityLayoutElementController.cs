/*
 * Applies inspector-configured reactions (sprite, color, material, active state, destruction) to
 * this object when a CityLayoutLandController reports ownership or selection changes. Awake
 * resolves the controller and the sprite targets, indexes the serialized trigger arrays into
 * lookup maps, and registers OnOwnedStateChange and OnSelectionStateChanged as observers. Each
 * notification looks up the matching triggers and passes them in order to FireTrigger. OnDestroy
 * and the DESTROY trigger remove the same observers, using the same array-length checks that
 * decided whether they were added.
 */
using JALMELIO.Utility;
using System;
using System.Collections.Generic;
using UnityEngine;

// This class serves as a intermediary to handle trigger responses for attached objects (prefabs, sprite renderers).
// This should live in the root GO of prefabs that are attached to something, or just live within the sprites GO itself.
public class CityLayoutElementController : MonoBehaviour
{
    [Header("Controlling Tile")]
    public CityLayoutLandController subscribedController = null;

    [Header("Targets")]
    public SpriteRenderer[] spriteList;

    [Header("Helper Functionality")]
    [Tooltip("When true, will calculate the sorting order of an attached sprite renderer based on y position at runtime.")]
    public bool calculateSortingOrder = false;

    [Header("Triggers")]
    public CityOwnedTransitionTrigger[] ownedTriggers = null;
    public CitySelectionStateTrigger[] selectionTriggers = null;

    /// <summary>
    /// Keyed first by the old owned state, then by the new one. Stays null when ownedTriggers is
    /// empty, and no owned observer is registered in that case.
    /// </summary>
    private Dictionary<CityLayoutLandController.OwnedState, Dictionary<CityLayoutLandController.OwnedState, List<CityOwnedTransitionTrigger>>> ownedFromTriggerMap;
    /// <summary>
    /// Stays null when selectionTriggers is empty; the selection observer is registered only when
    /// this map is built.
    /// </summary>
    private Dictionary<CityLayoutLandController.SelectionState, List<CitySelectionStateTrigger>> selectionTriggerMap;

    public enum CityElementTriggerType
    {
        SPRITE_CHANGE = 10,
        SPRITE_COLOR = 20,
        SPRITE_MATERIAL = 30,
        PATHING_CHANGE = 550,
        ACTIVE_SET = 900,
        ACTIVE_TOGGLE = 901,
        DESTROY = 1000
    }

    [Serializable]
    public abstract class BaseTrigger
    {
        /// <summary>
        /// Only the argument field that matches this type is read: spriteArg, colorArg,
        /// materialArg, or boolArg for ACTIVE_SET. ACTIVE_TOGGLE and DESTROY read none.
        /// </summary>
        public CityElementTriggerType triggerType;

        public Sprite spriteArg;
        public Color colorArg;
        public Material materialArg;
        public bool boolArg;
    }

    [Serializable]
    public class CityOwnedTransitionTrigger : BaseTrigger
    {
        public CityLayoutLandController.OwnedState fromState;
        public CityLayoutLandController.OwnedState toState;
    }

    [Serializable]
    public class CitySelectionStateTrigger : BaseTrigger
    {
        public CityLayoutLandController.SelectionState state;
    }

    void Awake()
    {
        if (subscribedController == null)
        {
            subscribedController = GetComponent<CityLayoutLandController>();
        }

        if (subscribedController == null)
        {
            Logging.LogError("CityLayoutElementController: Missing subscribed controller, cannot function correctly!");
            // Returning here leaves both maps unbuilt and no observers registered, so the
            // component does nothing afterwards.
            return;
        }

        // Fetch sprite renderers in children if none assigned.
        if (spriteList.Length == 0)
        {
            spriteList = GetComponentsInChildren<SpriteRenderer>();
        }

        // Calculate sorting orders for all sprites.
        if (calculateSortingOrder)
        {
            foreach (SpriteRenderer sr in spriteList)
            {
                // Computed once here. Moving the transform later does not update the sorting
                // order.
                sr.sortingOrder = KrakenUtility.BuildingTransformToSortingOrder(sr.transform);
            }
        }

        // Construct our triggers as maps, O(1) lookup is nice.
        
        if (ownedTriggers.Length > 0)
        {
            Array ownedStates = Enum.GetValues(typeof(CityLayoutLandController.OwnedState));
            ownedFromTriggerMap = new Dictionary<CityLayoutLandController.OwnedState, Dictionary<CityLayoutLandController.OwnedState, List<CityOwnedTransitionTrigger>>>();
            foreach (CityOwnedTransitionTrigger trigger in ownedTriggers)
            {
                foreach (CityLayoutLandController.OwnedState fromState in ownedStates)
                {
                    // The states are treated as bit flags. A trigger is filed under every declared
                    // member whose bits all lie inside trigger.fromState. For example, with
                    // members 1, 2 and 3, a fromState of 3 is stored under 1, 2 and 3. A member
                    // with value zero would match every trigger.
                    if ((trigger.fromState & fromState) == fromState)
                    {
                        Dictionary<CityLayoutLandController.OwnedState, List<CityOwnedTransitionTrigger>> toStateMap;
                        if (!ownedFromTriggerMap.TryGetValue(fromState, out toStateMap))
                        {
                            toStateMap = new Dictionary<CityLayoutLandController.OwnedState, List<CityOwnedTransitionTrigger>>();
                            ownedFromTriggerMap[fromState] = toStateMap;
                        }

                        foreach (CityLayoutLandController.OwnedState toState in ownedStates)
                        {
                            // The same flag test applies to the destination state, so one trigger
                            // can appear under many from/to pairs.
                            if ((trigger.toState & toState) == toState)
                            {
                                List<CityOwnedTransitionTrigger> triggerList;
                                if (!toStateMap.TryGetValue(toState, out triggerList))
                                {
                                    triggerList = new List<CityOwnedTransitionTrigger>();
                                    toStateMap[toState] = triggerList;
                                }

                                triggerList.Add(trigger);
                            }
                        }
                    }
                }
            }

            subscribedController.ObserveLandState(OnOwnedStateChange);
            if (subscribedController.State != CityLayoutLandController.OwnedState.UNKNOWN)
            {
                // Replays the controller's current state as a transition from UNKNOWN. Triggers
                // whose fromState covers UNKNOWN can then set up the initial look without waiting
                // for a real change.
                OnOwnedStateChange(subscribedController.landId, CityLayoutLandController.OwnedState.UNKNOWN, subscribedController.State);
            }
        }
        

        if (selectionTriggers.Length > 0)
        {
            selectionTriggerMap = new Dictionary<CityLayoutLandController.SelectionState, List<CitySelectionStateTrigger>>();
            foreach (CitySelectionStateTrigger trigger in selectionTriggers)
            {
                List<CitySelectionStateTrigger> triggerList;
                if (!selectionTriggerMap.TryGetValue(trigger.state, out triggerList))
                {
                    triggerList = new List<CitySelectionStateTrigger>();
                    selectionTriggerMap[trigger.state] = triggerList;
                }

                // Selection triggers match one exact state, with no flag expansion. Several
                // triggers for the same state fire in array order.
                triggerList.Add(trigger);
            }

            subscribedController.ObserveSelectionState(OnSelectionStateChanged);
        }
    }

    void OnDestroy()
    {
        if (subscribedController == null)
        {
            return;
        }

        if (ownedTriggers.Length > 0)
        {
            // Removal mirrors the length checks in Awake, so only observers that were added are
            // removed.
            subscribedController.RemoveLandStateObservation(OnOwnedStateChange);
        }
        if (selectionTriggers.Length > 0)
        {
            subscribedController.RemoveSelectionStateObservation(OnSelectionStateChanged);
        }
    }

    public void OnOwnedStateChange(int landId, CityLayoutLandController.OwnedState oldState, CityLayoutLandController.OwnedState newState)
    {
        Dictionary<CityLayoutLandController.OwnedState, List<CityOwnedTransitionTrigger>> toStateMap;
        List<CityOwnedTransitionTrigger> triggerList;
        // Both states must exist as exact keys. A combined flag value that is not a declared
        // member was never enumerated in Awake and finds nothing.
        if (ownedFromTriggerMap.TryGetValue(oldState, out toStateMap) && toStateMap.TryGetValue(newState, out triggerList))
        {
            foreach (CityOwnedTransitionTrigger trigger in triggerList)
            {
                // Triggers run in inspector order, so a later trigger of the same type overwrites
                // the effect of an earlier one.
                FireTrigger(trigger);
            }
        }
    }

    public void OnSelectionStateChanged(int landId, CityLayoutLandController.SelectionState selectionState)
    {
        List<CitySelectionStateTrigger> triggerList;
        if (selectionTriggerMap.TryGetValue(selectionState, out triggerList))
        {
            foreach (CitySelectionStateTrigger trigger in triggerList)
            {
                FireTrigger(trigger);
            }
        }
    }

    private void FireTrigger(BaseTrigger trigger)
    {
        switch (trigger.triggerType)
        {
            case CityElementTriggerType.SPRITE_CHANGE:
                foreach (SpriteRenderer sr in spriteList)
                {
                    sr.sprite = trigger.spriteArg;
                }
                break;
            case CityElementTriggerType.SPRITE_COLOR:
                foreach (SpriteRenderer sr in spriteList)
                {
                    sr.color = trigger.colorArg;
                }
                break;
            case CityElementTriggerType.SPRITE_MATERIAL:
                foreach (SpriteRenderer sr in spriteList)
                {
                    sr.material = trigger.materialArg;
                }
                break;
            case CityElementTriggerType.ACTIVE_SET:
                gameObject.SetActive(trigger.boolArg);
                break;
            case CityElementTriggerType.ACTIVE_TOGGLE:
                // Flips activeSelf each time the trigger fires. Two matching toggles on one change
                // cancel each other out.
                gameObject.SetActive(!gameObject.activeSelf);
                break;
            case CityElementTriggerType.DESTROY:
                // Unity's Destroy takes effect later, at the end of the frame. The observers are
                // removed right away so that later notifications in the meantime do not reach this
                // object. OnDestroy will then call the same removals again.
                Destroy(gameObject);

                // Our purpose is done, remove all of our subscriptions.
                if (ownedTriggers.Length > 0)
                {
                    subscribedController.RemoveLandStateObservation(OnOwnedStateChange);
                }
                if (selectionTriggers.Length > 0)
                {
                    subscribedController.RemoveSelectionStateObservation(OnSelectionStateChanged);
                }
                break;
            default:
                break;
        }
    }
}
