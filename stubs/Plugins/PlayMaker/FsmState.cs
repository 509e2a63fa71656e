// Stand-in for PlayMaker (Hutong Games): a state of an FSM, with its actions and transitions.
using System;

namespace HutongGames.PlayMaker
{
    public class FsmState
    {
        public FsmState(Fsm fsm)
        {
            Fsm = fsm;
            Name = string.Empty;
            Actions = new FsmStateAction[0];
            Transitions = new FsmTransition[0];
        }

        public Fsm Fsm { get; internal set; }

        public string Name { get; set; }

        public FsmStateAction[] Actions { get; set; }

        public FsmTransition[] Transitions { get; set; }

        internal FsmState Copy(Fsm owner)
        {
            FsmState copy = new FsmState(owner) { Name = Name, Transitions = Transitions };
            copy.Actions = new FsmStateAction[Actions.Length];
            for (int i = 0; i < Actions.Length; i++)
            {
                copy.Actions[i] = Actions[i].Copy();
            }
            return copy;
        }
    }
}
