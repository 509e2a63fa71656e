/*
 * Drives a troop character in realm combat. Setup reads a DisplayedTroop from the first parameter,
 * loads the animator for its id and level, and names the object. Deploying, attacking, celebrating
 * and dying each defer to the base controller and, when the parent activity is a combat activity,
 * play a matching audio event keyed by side and troop id.
 */
using UnityEngine;
using HutongGames.PlayMaker;

[RequireComponent(typeof(RealmTroopAnimator))]
public class RealmTroopController : RealmCharacterController {
    public new RealmTroopAnimator animator {
        get { return base.animator as RealmTroopAnimator; }
    }
    
    public override void Setup(GameObject parent, RealmCharacterType character, CombatSide side, params object[] parameters) {
        if (character == RealmCharacterType.Troop) {
            // Expects parameters[0] to be a DisplayedTroop; the fields read below need it to be
            // non-null.
            DisplayedTroop troop = parameters[0] as DisplayedTroop;
            InternalSetup(parent, character, side);

            animator.SetupAnimator(troop.troopId, troop.level);
            
            this.troop = troop;
            name = troop.stats.name;
        } else {
            base.Setup(parent, character, side, parameters);
        }
    }
    
    public override bool Deploy(Vector2 deployPosition, CombatSide side, float additionalDelay = 0, bool toEnter = false) {
        bool deployed = base.Deploy(deployPosition, side, additionalDelay, toEnter);

        CombatActivityController controller = ParentActivity as CombatActivityController;
        // The deploy sound plays only if the base controller accepted the deploy.
        if (deployed && controller != null) {
            controller.audioController.PlayTroopEvent("deploying", side, troop.troopId);
        }

        return deployed;
    }

    public override bool Attack() {
        // The attack sound and the fighting notice fire only on entering the attacking state, not
        // on repeated calls while already attacking.
        if (fsm != null && fsm.Fsm != null && !FsmActiveStateEquals(COMBAT_STATE_ATTACKING)) { 
            CombatActivityController controller = ParentActivity as CombatActivityController;
            if (controller != null) {
                controller.audioController.PlayTroopEvent("attacking", side, troop.troopId);
                // The target transform is read only when a target exists.
                if (HasTarget) {
                    controller.OnCharacterFighting(transform, target.GetTargetTransform());
                }
            }
        }
        // Runs after the sound, so the FSM check above still sees the state from before the
        // attack.
        return base.Attack();
    }

    public override bool Celebrate(bool shouldEnter, Vector2 nextPosition) {
        bool celebrated = base.Celebrate(shouldEnter, nextPosition);

        CombatActivityController controller = ParentActivity as CombatActivityController;
        if (celebrated && controller != null) {
            controller.audioController.PlayTroopEvent("celebrating", side, troop.troopId);
        }

        return celebrated;
    }

    public override void OnKilled() {
        // The base handling runs first, then the death sound.
        base.OnKilled();
        
        CombatActivityController controller = ParentActivity as CombatActivityController;
        if (controller != null) {
            controller.audioController.PlayTroopEvent("death", side, troop.troopId);
        }
    }
}
