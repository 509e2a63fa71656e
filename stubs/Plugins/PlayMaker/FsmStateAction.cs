// Stand-in for PlayMaker (Hutong Games): the base of the actions a state runs.
using System;
using System.Reflection;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public abstract class FsmStateAction
    {
        public Fsm Fsm { get; private set; }

        public FsmState State { get; private set; }

        /// <summary>The game object of the FSM running the action.</summary>
        public GameObject Owner
        {
            get { return Fsm != null ? Fsm.GameObject : null; }
        }

        /// <summary>True once the action called Finish; it then gets no more updates in this state.</summary>
        public bool Finished { get; private set; }

        internal bool Entered { get; private set; }

        public virtual void OnEnter()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnExit()
        {
        }

        public void Finish()
        {
            Finished = true;
        }

        internal void Init(FsmState state)
        {
            State = state;
            Fsm = state.Fsm;
        }

        internal void BeginEnter()
        {
            Finished = false;
            Entered = true;
        }

        internal void EndExit()
        {
            Entered = false;
        }

        /// <summary>
        /// A new action of the same type with the values of this one's public and serialized fields,
        /// as loading the FSM asset for another object would give.
        /// </summary>
        internal FsmStateAction Copy()
        {
            Type type = GetType();
            FsmStateAction copy = (FsmStateAction)Activator.CreateInstance(type);
            for (Type t = type; t != null && t != typeof(FsmStateAction); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true)))
                    {
                        continue;
                    }
                    object value = field.GetValue(this);
                    NamedVariable variable = value as NamedVariable;
                    FsmOwnerDefault ownerDefault = value as FsmOwnerDefault;
                    if (variable != null)
                    {
                        value = variable.Copy();
                    }
                    else if (ownerDefault != null)
                    {
                        value = ownerDefault.Copy();
                    }
                    field.SetValue(copy, value);
                }
            }
            return copy;
        }
    }
}
