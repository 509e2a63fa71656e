// Stand-in for PlayMaker (Hutong Games): the component that runs an FSM on its game object.
using System;
using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour, ISerializationCallbackReceiver
{
    // The engine copies a component's serialized fields when it instantiates; an FSM is copied as a
    // whole instead (states, actions and their values), as loading its asset again would give.
    [NonSerialized]
    private Fsm fsm;

    [NonSerialized]
    private static PlayMakerFSM copySource;

    public Fsm Fsm
    {
        get
        {
            if (fsm == null)
            {
                fsm = new Fsm();
                fsm.Init(this);
            }
            return fsm;
        }
        set
        {
            fsm = value;
            if (fsm != null)
            {
                fsm.Init(this);
            }
        }
    }

    public FsmState[] FsmStates
    {
        get { return Fsm.States; }
    }

    public FsmEvent[] FsmEvents
    {
        get { return Fsm.Events; }
    }

    public void SendEvent(string eventName)
    {
        Fsm.Event(eventName);
    }

    private void Awake()
    {
        Fsm.Init(this);
    }

    private void Start()
    {
        Fsm.Init(this);
        Fsm.Start();
    }

    private void OnEnable()
    {
        // Re-enabled after a disable, the machine starts over from its start state.
        if (fsm != null && fsm.Started)
        {
            fsm.Start();
        }
    }

    private void OnDisable()
    {
        if (fsm != null)
        {
            fsm.Stop();
        }
    }

    private void Update()
    {
        if (fsm != null)
        {
            fsm.Update();
        }
    }

    void ISerializationCallbackReceiver.OnBeforeSerialize()
    {
        copySource = this;
    }

    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
        if (copySource != null && !ReferenceEquals(copySource, this) && copySource.fsm != null)
        {
            fsm = copySource.fsm.Copy();
        }
        copySource = null;
    }
}
