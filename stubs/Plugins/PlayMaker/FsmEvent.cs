// Stand-in for PlayMaker (Hutong Games): events and the transitions they fire.
using System;

namespace HutongGames.PlayMaker
{
    [Serializable]
    public class FsmEvent
    {
        /// <summary>Sent by a state when all its actions have finished.</summary>
        public static readonly FsmEvent Finished = new FsmEvent("FINISHED");

        public FsmEvent(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>On the event, the FSM goes to the state named ToState.</summary>
    [Serializable]
    public class FsmTransition
    {
        public FsmEvent FsmEvent { get; set; }

        public string ToState { get; set; }

        public string EventName
        {
            get { return FsmEvent != null ? FsmEvent.Name : string.Empty; }
        }
    }
}
