// Stand-in for the Unity engine: Instantiate's copy of objects and hierarchies, by the engine's serialisation rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        private const int MaxDepth = 7;
        private static readonly Dictionary<Type, FieldInfo[]> s_FieldCache = new Dictionary<Type, FieldInfo[]>();
        private static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            GameObject go = original as GameObject;
            Component component = original as Component;
            if (go == null && component == null)
            {
                return CloneAsset(original);
            }
            GameObject sourceRoot = go ?? component.gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            GameObject cloneRoot = CloneHierarchy(sourceRoot, map);
            cloneRoot.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopyComponent((Component)pair.Key, (Component)pair.Value, map);
                }
                else if (pair.Key is Transform && pair.Key.GetType() != typeof(Transform))
                {
                    CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map, 0);
                }
            }
            Transform cloneTransform = cloneRoot.transform;
            Transform sourceTransform = sourceRoot.transform;
            if (parent != null)
            {
                Engine.OnRootChanged(cloneRoot, false);
                cloneTransform.m_Parent = parent;
                parent.m_Children.Add(cloneTransform);
                cloneRoot.m_SceneHandle = parent.root.gameObject.m_SceneHandle;
            }
            if (position.HasValue)
            {
                cloneTransform.position = position.Value;
                cloneTransform.rotation = rotation.Value;
            }
            else if (parent != null && worldSpace)
            {
                cloneTransform.position = sourceTransform.position;
                cloneTransform.rotation = sourceTransform.rotation;
            }
            if (!cloneRoot.m_IsAsset)
            {
                Activate(cloneRoot);
            }
            if (component != null)
            {
                return map[component];
            }
            return cloneRoot;
        }

        private static Object CloneAsset(Object original)
        {
            ScriptableObject scriptable = original as ScriptableObject;
            if (scriptable != null)
            {
                ISerializationCallbackReceiver receiver = original as ISerializationCallbackReceiver;
                if (receiver != null)
                {
                    receiver.OnBeforeSerialize();
                }
                ScriptableObject copy = ScriptableObject.CreateUninitialised(original.GetType());
                Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
                map[original] = copy;
                CopyFields(original, copy, original.GetType(), map, 0);
                copy.name = original.name + "(Clone)";
                if (copy is ISerializationCallbackReceiver)
                {
                    ((ISerializationCallbackReceiver)copy).OnAfterDeserialize();
                }
                copy.Activate();
                return copy;
            }
            Object clone = original.CloneShallow();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(source.name, source.transform.GetType(), true);
            clone.m_ActiveSelf = source.m_ActiveSelf;
            clone.tag = source.tag;
            clone.layer = source.layer;
            map[source] = clone;
            Transform sourceTransform = source.transform;
            Transform cloneTransform = clone.transform;
            map[sourceTransform] = cloneTransform;
            cloneTransform.m_LocalPosition = sourceTransform.m_LocalPosition;
            cloneTransform.m_LocalRotation = sourceTransform.m_LocalRotation;
            cloneTransform.m_LocalScale = sourceTransform.m_LocalScale;
            foreach (Component component in source.m_Components)
            {
                if (component is Transform || component.m_Destroyed)
                {
                    continue;
                }
                Component copy = (Component)Engine.CreateComponentInstance(component.GetType());
                copy.m_GameObject = clone;
                clone.m_Components.Add(copy);
                Behaviour behaviour = component as Behaviour;
                if (behaviour != null)
                {
                    ((Behaviour)copy).enabledRaw = behaviour.enabledRaw;
                }
                map[component] = copy;
            }
            foreach (Transform child in sourceTransform.m_Children)
            {
                GameObject childClone = CloneHierarchy(child.m_GameObject, map);
                Engine.OnRootChanged(childClone, false);
                childClone.transform.m_Parent = cloneTransform;
                cloneTransform.m_Children.Add(childClone.transform);
            }
            return clone;
        }

        private static void CopyComponent(Component source, Component target, Dictionary<Object, Object> map)
        {
            ISerializationCallbackReceiver receiver = source as ISerializationCallbackReceiver;
            if (receiver != null)
            {
                receiver.OnBeforeSerialize();
            }
            CopyFields(source, target, source.GetType(), map, 0);
            receiver = target as ISerializationCallbackReceiver;
            if (receiver != null)
            {
                receiver.OnAfterDeserialize();
            }
        }

        private static void Activate(GameObject go)
        {
            foreach (Component component in go.m_Components.ToArray())
            {
                if (!component.m_Destroyed)
                {
                    Lifecycle.OnComponentAdded(component);
                }
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                Activate(child.m_GameObject);
            }
        }

        private static bool IsEngineBase(Type type)
        {
            return type == typeof(object) || type == typeof(Object) || type == typeof(Component) || type == typeof(Behaviour)
                || type == typeof(MonoBehaviour) || type == typeof(Transform) || type == typeof(ScriptableObject);
        }

        private static FieldInfo[] SerializedFields(Type type)
        {
            FieldInfo[] fields;
            lock (s_FieldCache)
            {
                if (s_FieldCache.TryGetValue(type, out fields))
                {
                    return fields;
                }
            }
            List<FieldInfo> result = new List<FieldInfo>();
            for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
            {
                bool engineType = t.Assembly == s_EngineAssembly;
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsLiteral)
                    {
                        continue;
                    }
                    if (engineType)
                    {
                        result.Add(field);
                        continue;
                    }
                    if (field.IsInitOnly)
                    {
                        continue;
                    }
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true))
                    {
                        continue;
                    }
                    if (!IsSerializableType(field.FieldType, 0))
                    {
                        continue;
                    }
                    result.Add(field);
                }
            }
            fields = result.ToArray();
            lock (s_FieldCache)
            {
                s_FieldCache[type] = fields;
            }
            return fields;
        }

        private static bool IsSerializableType(Type type, int depth)
        {
            if (depth > 2)
            {
                return false;
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal))
            {
                return true;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }
            // Nested arrays and lists, such as int[][], pass this check and are copied, whereas
            // Unity's serialiser skips fields holding a collection of collections.
            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 && IsSerializableType(type.GetElementType(), depth + 1);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableType(type.GetGenericArguments()[0], depth + 1);
            }
            if (type.IsInterface || type.IsAbstract || typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }
            if (type.IsGenericType || type.Assembly == typeof(object).Assembly)
            {
                return false;
            }
            return type.IsSerializable;
        }

        private static void CopyFields(object source, object target, Type type, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo field in SerializedFields(type))
            {
                object value = field.GetValue(source);
                field.SetValue(target, CopyValue(value, map, depth));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null)
            {
                return null;
            }
            Object obj = value as Object;
            if (!ReferenceEquals(obj, null))
            {
                Object mapped;
                return map.TryGetValue(obj, out mapped) ? mapped : obj;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal)
            {
                return value;
            }
            // Past MaxDepth a nested value is handed over as the very object the original holds,
            // so both copies share it, while Unity's Instantiate gives the clone its own copies of
            // serialised plain objects.
            if (depth >= MaxDepth)
            {
                return value;
            }
            Array array = value as Array;
            if (array != null)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(CopyValue(item, map, depth + 1));
                }
                return list;
            }
            IDictionary dictionary = value as IDictionary;
            if (dictionary != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                IDictionary copy = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry entry in dictionary)
                {
                    copy[entry.Key] = CopyValue(entry.Value, map, depth + 1);
                }
                return copy;
            }
            // A struct is copied as a whole, but any array, list or class it holds stays shared
            // with the original and its engine-object references are not pointed at the clone's
            // objects, whereas Unity copies and remaps those inside serialised structs.
            if (type.IsValueType)
            {
                return value;
            }
            if (!type.IsSerializable || typeof(Delegate).IsAssignableFrom(type) || type.Assembly == typeof(object).Assembly)
            {
                return value;
            }
            object instance;
            try
            {
                instance = Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                instance = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            }
            CopyFields(value, instance, type, map, depth + 1);
            return instance;
        }

        private sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public bool Equals(Object x, Object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(Object obj)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
