// Stand-in for PlayMaker (Hutong Games): the state machine; events switch states, running the actions' OnExit, OnEnter and OnUpdate.
using System;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public class Fsm
    {
        // A state machine that keeps switching without end in one frame is stopped there, as PlayMaker does.
        private const int MaxSwitchesPerFrame = 1000;

        private int switchesThisFrame;
        private int switchFrame = -1;
        private bool finishedSent;

        public Fsm()
        {
            Name = "FSM";
            States = new FsmState[0];
            Events = new FsmEvent[0];
            GlobalTransitions = new FsmTransition[0];
        }

        public string Name { get; set; }

        public FsmState[] States { get; set; }

        public FsmEvent[] Events { get; set; }

        /// <summary>Transitions taken on their event whatever the active state is.</summary>
        public FsmTransition[] GlobalTransitions { get; set; }

        public string StartState { get; set; }

        public FsmState ActiveState { get; private set; }

        public bool Started { get; private set; }

        /// <summary>The component that runs this FSM.</summary>
        public MonoBehaviour Owner { get; private set; }

        public GameObject GameObject
        {
            get { return Owner != null ? Owner.gameObject : null; }
        }

        internal bool IsRunning { get; private set; }

        public GameObject GetOwnerDefaultTarget(FsmOwnerDefault ownerDefault)
        {
            if (ownerDefault == null || ownerDefault.OwnerOption == OwnerDefaultOption.UseOwner)
            {
                return GameObject;
            }
            return ownerDefault.GameObject != null ? ownerDefault.GameObject.Value : null;
        }

        public FsmState GetState(string stateName)
        {
            for (int i = 0; i < States.Length; i++)
            {
                if (States[i].Name == stateName)
                {
                    return States[i];
                }
            }
            return null;
        }

        /// <summary>Sends an event: the transition for it (global first, then the active state's) is taken.</summary>
        public void Event(string fsmEventName)
        {
            if (string.IsNullOrEmpty(fsmEventName))
            {
                return;
            }
            if (!IsRunning)
            {
                // An event sent before the component started begins the machine first; a stopped one ignores it.
                if (Started || Owner == null || !Owner.isActiveAndEnabled)
                {
                    return;
                }
                Start();
            }
            FsmTransition transition = FindTransition(GlobalTransitions, fsmEventName);
            if (transition == null && ActiveState != null)
            {
                transition = FindTransition(ActiveState.Transitions, fsmEventName);
            }
            if (transition == null)
            {
                return;
            }
            FsmState toState = GetState(transition.ToState);
            if (toState != null)
            {
                SwitchState(toState);
            }
        }

        public void Event(FsmEvent fsmEvent)
        {
            if (fsmEvent != null)
            {
                Event(fsmEvent.Name);
            }
        }

        internal void Init(MonoBehaviour owner)
        {
            Owner = owner;
            for (int i = 0; i < States.Length; i++)
            {
                States[i].Fsm = this;
                for (int j = 0; j < States[i].Actions.Length; j++)
                {
                    States[i].Actions[j].Init(States[i]);
                }
            }
        }

        /// <summary>Enters the start state (the first state if none is named).</summary>
        internal void Start()
        {
            if (IsRunning || States.Length == 0)
            {
                return;
            }
            Init(Owner);
            IsRunning = true;
            Started = true;
            FsmState start = GetState(StartState) ?? States[0];
            SwitchState(start);
        }

        /// <summary>Exits the active state; the machine then waits to be started again.</summary>
        internal void Stop()
        {
            if (!IsRunning)
            {
                return;
            }
            ExitState(ActiveState);
            IsRunning = false;
        }

        /// <summary>One frame: every action of the active state that has not finished gets OnUpdate.</summary>
        internal void Update()
        {
            FsmState state = ActiveState;
            if (!IsRunning || state == null)
            {
                return;
            }
            FsmStateAction[] actions = state.Actions;
            for (int i = 0; i < actions.Length; i++)
            {
                if (!actions[i].Finished && actions[i].Entered)
                {
                    actions[i].OnUpdate();
                    if (ActiveState != state || !IsRunning)
                    {
                        return;
                    }
                }
            }
            SendFinishedIfDone(state);
        }

        internal Fsm Copy()
        {
            Fsm copy = new Fsm
            {
                Name = Name,
                Events = Events,
                GlobalTransitions = GlobalTransitions,
                StartState = StartState
            };
            copy.States = new FsmState[States.Length];
            for (int i = 0; i < States.Length; i++)
            {
                copy.States[i] = States[i].Copy(copy);
            }
            return copy;
        }

        private void SwitchState(FsmState toState)
        {
            if (switchFrame != Time.frameCount)
            {
                switchFrame = Time.frameCount;
                switchesThisFrame = 0;
            }
            if (++switchesThisFrame > MaxSwitchesPerFrame)
            {
                Debug.LogError(Name + ": more than " + MaxSwitchesPerFrame + " state changes in one frame; stopped at " + toState.Name);
                return;
            }
            ExitState(ActiveState);
            ActiveState = toState;
            finishedSent = false;
            FsmStateAction[] actions = toState.Actions;
            for (int i = 0; i < actions.Length; i++)
            {
                actions[i].Init(toState);
                actions[i].BeginEnter();
                actions[i].OnEnter();
                if (ActiveState != toState || !IsRunning)
                {
                    // An action switched the state (or stopped the machine) from its OnEnter.
                    return;
                }
            }
            SendFinishedIfDone(toState);
        }

        private void ExitState(FsmState state)
        {
            if (state == null)
            {
                return;
            }
            FsmStateAction[] actions = state.Actions;
            for (int i = 0; i < actions.Length; i++)
            {
                if (actions[i].Entered)
                {
                    actions[i].EndExit();
                    actions[i].OnExit();
                }
            }
        }

        private void SendFinishedIfDone(FsmState state)
        {
            if (finishedSent)
            {
                return;
            }
            FsmStateAction[] actions = state.Actions;
            for (int i = 0; i < actions.Length; i++)
            {
                if (!actions[i].Finished)
                {
                    return;
                }
            }
            finishedSent = true;
            Event(FsmEvent.Finished);
        }

        private static FsmTransition FindTransition(FsmTransition[] transitions, string eventName)
        {
            if (transitions == null)
            {
                return null;
            }
            for (int i = 0; i < transitions.Length; i++)
            {
                if (transitions[i] != null && transitions[i].EventName == eventName)
                {
                    return transitions[i];
                }
            }
            return null;
        }
    }
}
