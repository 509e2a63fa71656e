// Stand-in for the Unity engine: UnityEngine.ScriptableObject.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal bool m_Live;

        public ScriptableObject()
        {
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject instance = CreateUninitialised(type);
            instance.Activate();
            return instance;
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        /// <summary>Creates the instance without its Awake/OnEnable (for loads that fill its fields first).</summary>
        internal static ScriptableObject CreateUninitialised(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                throw new ArgumentException("Cannot create a ScriptableObject of type " + type);
            }
            ScriptableObject instance = (ScriptableObject)Engine.CreateComponentInstance(type);
            instance.name = string.Empty;
            return instance;
        }

        /// <summary>Sends Awake and OnEnable as the engine does when the instance comes into being.</summary>
        internal void Activate()
        {
            if (m_Live)
            {
                return;
            }
            m_Live = true;
            Messages.Call(this, "Awake");
            Messages.Call(this, "OnEnable");
        }
    }
}
