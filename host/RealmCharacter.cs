// The start: the realm character prefab's state machine (the PlayMaker FSM its prefabs carry), written down as the prefab holds it.
using System.Linq;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The realm's figures (troops, dragons, scouts, traders) walk, fight and idle through one
    /// state machine. RealmCharacterController reaches its states by index and the tween or
    /// timing action of a state by its place among the state's actions, and sends the states'
    /// events by name; the states here stand in that order, each telling the controller that it
    /// was entered, playing its animation, and (for a move) tweening the figure to where the
    /// controller points it, then going on to the state that follows.
    /// </summary>
    public static class RealmCharacter
    {
        private static readonly string[] eventNames =
        {
            "ToBaseStateIdle", "ToMarchStateMoving", "ToMarchStateArriving", "ToMarchStateArrived", "ToMarchStateLeaving",
            "ToCombatStateRunning", "ToCombatStateAttacking", "ToCombatStateCelebrating", "ToCombatStateEntering", "ToCombatStateKilled",
            // A deployed figure that does not enter the site goes to find a target (the controller sends Events[10]).
            "ToCombatStateTargeting",
            "ToCombatStateDeploying", "ToCombatStateEntered", "ToCombatStateReturning", "ToSiteStateSpawning", "ToSiteStateSpawned",
            "ToSiteStateHovering",
        };

        public static void Fill(Component character)
        {
            Fsm fsm = character.GetComponent<PlayMakerFSM>().Fsm;
            fsm.Name = "RealmCharacter";
            fsm.Events = eventNames.Select(name => new FsmEvent(name)).ToArray();
            FsmEvent to(string name) => fsm.Events.First(e => e.Name == name);
            FsmState state(string name, params FsmStateAction[] actions) =>
                new FsmState(fsm) { Name = name, Actions = new FsmStateAction[] { new GenericStateChangeAction() }.Concat(actions).ToArray() };
            // In the order of RealmCharacterController's state indices (COMBAT_STATE_RETURNING is 15).
            fsm.States = new[]
            {
                state("BaseIdle", new PlayIdleAction()),
                state("MarchMoving", new PlayMoveAction()),
                state("MarchArriving", new PlayMoveAction(), new iTweenMoveTo { finishEvent = to("ToMarchStateArrived") }),
                state("MarchArrived", new OnCharacterArrived()),
                state("MarchLeaving", new PlayMoveAction(), new OnFsmStateChange(), new iTweenMoveTo { finishEvent = to("ToMarchStateMoving") }),
                state("CombatTargeting", new PlayIdleAction(), new OnCharacterTargeting { everyFrame = true }),
                state("CombatRunning", new PlayMoveAction(), new OnCharacterRunning(), new MoveTowards()),
                state("CombatAttacking", new PlayAttackAction(), new OnCharacterAttacking()),
                state("CombatCelebrating", new PlayWinAction(), new InvokeMethod()),
                state("CombatEntering", new PlayMoveAction(), new OnFsmStateChange(), new iTweenMoveTo { finishEvent = to("ToCombatStateEntered") }),
                state("CombatKilled", new PlayDeathAction()),
                state("CombatDeploying", new PlayMoveAction(), new OnFsmStateChange(), new iTweenMoveTo { finishEvent = to("ToCombatStateTargeting") }),
                state("CombatEntered", new OnCharacterEntered()),
                state("SiteSpawning", new PlayMoveAction(), new OnFsmStateChange(), new iTweenMoveTo { finishEvent = to("ToSiteStateSpawned") }),
                state("SiteSpawned", new PlayIdleAction()),
                state("CombatReturning", new PlayMoveAction(), new OnFsmStateChange(), new iTweenMoveTo { finishEvent = to("ToBaseStateIdle") }),
                state("SiteHovering", new OnCharacterHover()),
            };
            fsm.StartState = "BaseIdle";
            string[] targets =
            {
                "BaseIdle", "MarchMoving", "MarchArriving", "MarchArrived", "MarchLeaving", "CombatRunning", "CombatAttacking", "CombatCelebrating",
                "CombatEntering", "CombatKilled", "CombatTargeting", "CombatDeploying", "CombatEntered", "CombatReturning", "SiteSpawning",
                "SiteSpawned", "SiteHovering",
            };
            fsm.GlobalTransitions = fsm.Events.Select((e, i) => new FsmTransition { FsmEvent = e, ToState = targets[i] }).ToArray();
        }
    }
}
