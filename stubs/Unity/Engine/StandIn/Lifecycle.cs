// Stand-in for the Unity engine: the messages the engine sends on creation, activation, enabling and destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Lifecycle
    {
        internal static bool IsLive(Component component)
        {
            return component.m_GameObject != null && !component.m_GameObject.m_IsAsset && !component.m_Destroyed;
        }

        internal static void OnComponentAdded(Component component)
        {
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour == null || !IsLive(behaviour))
            {
                return;
            }
            Engine.RegisterBehaviour(behaviour);
            if (behaviour.m_GameObject.activeInHierarchy)
            {
                Awake(behaviour);
                if (behaviour.enabledRaw && !behaviour.m_Destroyed && behaviour.m_GameObject.activeInHierarchy)
                {
                    Enable(behaviour);
                }
            }
        }

        private static void Awake(MonoBehaviour behaviour)
        {
            if (behaviour.m_Awoken)
            {
                return;
            }
            behaviour.m_Awoken = true;
            Messages.Call(behaviour, "Awake");
        }

        private static void Enable(MonoBehaviour behaviour)
        {
            if (behaviour.m_OnEnableCalled)
            {
                return;
            }
            behaviour.m_OnEnableCalled = true;
            Messages.Call(behaviour, "OnEnable");
        }

        private static void Disable(MonoBehaviour behaviour)
        {
            if (!behaviour.m_OnEnableCalled)
            {
                return;
            }
            behaviour.m_OnEnableCalled = false;
            Messages.Call(behaviour, "OnDisable");
        }

        internal static void OnEnabledChanged(Behaviour component, bool enabled)
        {
            if (!enabled && component is Animator && IsLive(component))
            {
                ((Animator)component).Rewind();
            }
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour == null || !IsLive(behaviour) || !behaviour.m_GameObject.activeInHierarchy)
            {
                return;
            }
            if (enabled)
            {
                Awake(behaviour);
                if (behaviour.enabledRaw && !behaviour.m_Destroyed)
                {
                    Enable(behaviour);
                }
            }
            else
            {
                Disable(behaviour);
            }
        }

        /// <summary>The object's own active flag changed while its parent is active.</summary>
        internal static void OnHierarchyActiveChanged(GameObject go, bool active)
        {
            Propagate(go, active, true);
        }

        /// <summary>The object's parent changed and with it whether it is active in the hierarchy.</summary>
        internal static void OnParentActiveChanged(GameObject go, bool active)
        {
            Propagate(go, active, true);
        }

        private static void Propagate(GameObject go, bool active, bool first)
        {
            if (go.m_IsAsset || go.m_Destroyed || (!first && !go.m_ActiveSelf))
            {
                return;
            }
            foreach (Component component in go.m_Components.ToArray())
            {
                if (!active && component is Animator)
                {
                    ((Animator)component).Rewind();
                }
                MonoBehaviour behaviour = component as MonoBehaviour;
                if (behaviour == null || behaviour.m_Destroyed)
                {
                    continue;
                }
                if (active)
                {
                    if (!go.activeInHierarchy)
                    {
                        return;
                    }
                    Awake(behaviour);
                    if (behaviour.enabledRaw && !behaviour.m_Destroyed && go.activeInHierarchy)
                    {
                        Enable(behaviour);
                    }
                }
                else
                {
                    Disable(behaviour);
                    Coroutines.StopAll(behaviour);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                Propagate(child.m_GameObject, active, false);
            }
        }

        /// <summary>Sends OnDisable through an object's hierarchy, its objects staying as they are (the engine's first step of a scene's unload).</summary>
        internal static void DisableHierarchy(GameObject go)
        {
            if (!go.m_Destroyed && go.activeInHierarchy)
            {
                Propagate(go, false, true);
            }
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed)
            {
                return;
            }
            if (go.activeInHierarchy)
            {
                Propagate(go, false, true);
            }
            SendDestroy(go);
            Transform transform = go.m_Transform;
            if (transform.m_Parent != null)
            {
                transform.m_Parent.m_Children.Remove(transform);
                transform.m_Parent = null;
            }
            MarkDestroyed(go);
        }

        private static void SendDestroy(GameObject go)
        {
            foreach (Component component in go.m_Components.ToArray())
            {
                MonoBehaviour behaviour = component as MonoBehaviour;
                if (behaviour != null && !behaviour.m_Destroyed && behaviour.m_Awoken && !go.m_IsAsset)
                {
                    behaviour.m_Awoken = false;
                    Messages.Call(behaviour, "OnDestroy");
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                if (!child.m_GameObject.m_Destroyed)
                {
                    SendDestroy(child.m_GameObject);
                }
            }
        }

        private static void MarkDestroyed(GameObject go)
        {
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                MarkDestroyed(child.m_GameObject);
            }
            foreach (Component component in go.m_Components)
            {
                component.m_Destroyed = true;
                MonoBehaviour behaviour = component as MonoBehaviour;
                if (behaviour != null)
                {
                    Coroutines.StopAll(behaviour);
                    Invokes.Cancel(behaviour, null);
                }
            }
            go.m_Destroyed = true;
            Engine.Forget(go);
        }

        internal static void DestroyComponent(Component component)
        {
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null && IsLive(behaviour))
            {
                Disable(behaviour);
                if (behaviour.m_Awoken)
                {
                    behaviour.m_Awoken = false;
                    Messages.Call(behaviour, "OnDestroy");
                }
                Coroutines.StopAll(behaviour);
                Invokes.Cancel(behaviour, null);
            }
            component.m_Destroyed = true;
            if (component.m_GameObject != null)
            {
                component.m_GameObject.m_Components.Remove(component);
            }
        }

        internal static void DestroyScriptableObject(ScriptableObject scriptable)
        {
            if (scriptable.m_Live)
            {
                Messages.Call(scriptable, "OnDisable");
                Messages.Call(scriptable, "OnDestroy");
            }
            scriptable.m_Destroyed = true;
        }
    }

    /// <summary>Finds and calls the engine's messages by name, public or not, as the engine does.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo[]> s_Cache = new Dictionary<KeyValuePair<Type, string>, MethodInfo[]>();
        private static readonly object[] s_NoArgs = new object[0];

        private static MethodInfo[] FindMethods(Type type, string name)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, name);
            MethodInfo[] methods;
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(key, out methods))
                {
                    return methods;
                }
            }
            List<MethodInfo> found = new List<MethodInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name == name && !method.IsGenericMethodDefinition && method.GetParameters().Length <= 1)
                    {
                        found.Add(method);
                    }
                }
                if (found.Count > 0)
                {
                    break;
                }
            }
            methods = found.ToArray();
            lock (s_Cache)
            {
                s_Cache[key] = methods;
            }
            return methods;
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            MethodInfo[] methods = FindMethods(type, name);
            foreach (MethodInfo method in methods)
            {
                if (method.GetParameters().Length == 0)
                {
                    return method;
                }
            }
            return methods.Length > 0 ? methods[0] : null;
        }

        private static MethodInfo Choose(MethodInfo[] methods, object value)
        {
            MethodInfo zero = null;
            foreach (MethodInfo method in methods)
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 1)
                {
                    Type parameterType = parameters[0].ParameterType;
                    if (value == null ? !parameterType.IsValueType : parameterType.IsInstanceOfType(value))
                    {
                        return method;
                    }
                }
                else
                {
                    zero = method;
                }
            }
            return zero;
        }

        /// <summary>Calls an engine message that takes no argument (Awake, Update, ...): only a method without parameters answers.</summary>
        internal static void Call(Object target, string name)
        {
            CallOn(target, name, null, true);
        }

        /// <summary>Calls a message on a behaviour (disabled ones too), with the value when the method takes one; true when it has one.</summary>
        internal static bool SendTo(MonoBehaviour behaviour, string name, object value)
        {
            return CallOn(behaviour, name, value, false);
        }

        private static bool CallOn(Object target, string name, object value, bool withoutArgument)
        {
            MethodInfo[] methods = FindMethods(target.GetType(), name);
            if (withoutArgument)
            {
                methods = Array.FindAll(methods, m => m.GetParameters().Length == 0);
            }
            if (methods.Length == 0)
            {
                return false;
            }
            MethodInfo method = Choose(methods, value);
            if (method == null)
            {
                Debug.LogError("Failed to call function " + name + " of class " + target.GetType().Name + ": the argument does not match");
                return true;
            }
            object result;
            try
            {
                result = method.Invoke(target, method.GetParameters().Length == 0 ? s_NoArgs : new[] { value });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return true;
            }
            // Any message whose method returns an IEnumerator is started as a coroutine here,
            // Awake and OnEnable included, while Unity reports a script error for an Awake or
            // OnEnable written as a coroutine and does not run it as one.
            IEnumerator routine = result as IEnumerator;
            MonoBehaviour behaviour = target as MonoBehaviour;
            if (routine != null && behaviour != null)
            {
                behaviour.StartCoroutine(routine);
            }
            return true;
        }

        /// <summary>Sends a message to every behaviour of an object; true when one of them has it.</summary>
        internal static bool SendToObject(GameObject go, string name, object value)
        {
            bool received = false;
            foreach (Component component in go.m_Components.ToArray())
            {
                MonoBehaviour behaviour = component as MonoBehaviour;
                if (behaviour != null && !behaviour.m_Destroyed)
                {
                    received |= CallOn(behaviour, name, value, false);
                }
            }
            return received;
        }
    }
}
