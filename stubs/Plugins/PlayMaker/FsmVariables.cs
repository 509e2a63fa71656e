// Stand-in for PlayMaker (Hutong Games): the values an FSM's actions are set up with.
using System;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    /// <summary>A value of an action; IsNone marks one the FSM leaves unset.</summary>
    [Serializable]
    public abstract class NamedVariable
    {
        public string Name = string.Empty;

        public bool IsNone { get; set; }

        /// <summary>A new variable of the same kind with the same name, IsNone and value.</summary>
        internal NamedVariable Copy()
        {
            return (NamedVariable)MemberwiseClone();
        }
    }

    [Serializable]
    public class FsmFloat : NamedVariable
    {
        public float Value;

        public static implicit operator FsmFloat(float value)
        {
            return new FsmFloat { Value = value };
        }
    }

    [Serializable]
    public class FsmInt : NamedVariable
    {
        public int Value;
    }

    [Serializable]
    public class FsmBool : NamedVariable
    {
        public bool Value;
    }

    [Serializable]
    public class FsmString : NamedVariable
    {
        public string Value = string.Empty;

        public static implicit operator FsmString(string value)
        {
            return new FsmString { Value = value };
        }
    }

    [Serializable]
    public class FsmVector3 : NamedVariable
    {
        public Vector3 Value;

        public static implicit operator FsmVector3(Vector3 value)
        {
            return new FsmVector3 { Value = value };
        }
    }

    [Serializable]
    public class FsmGameObject : NamedVariable
    {
        public GameObject Value;

        public static implicit operator FsmGameObject(GameObject value)
        {
            return new FsmGameObject { Value = value };
        }
    }

    public enum OwnerDefaultOption
    {
        UseOwner,
        SpecifyGameObject
    }

    /// <summary>The game object an action works on: the FSM's owner, or one named.</summary>
    [Serializable]
    public class FsmOwnerDefault
    {
        public OwnerDefaultOption OwnerOption;
        public FsmGameObject GameObject = new FsmGameObject();

        internal FsmOwnerDefault Copy()
        {
            return new FsmOwnerDefault { OwnerOption = OwnerOption, GameObject = (FsmGameObject)GameObject.Copy() };
        }
    }
}
