// Stand-in for the Unity engine: the serialized state of blank content (a scene object, prefab or asset whose content is not here).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// What a scene, prefab or asset would hold, for one whose content is not here: its serialized
    /// fields as the engine's deserialization leaves them (lists, arrays and serializable classes
    /// never null, strings empty), a reference to an object or component a blank child carrying it
    /// (a UI part, a button or one of the game's UI behaviours, drawn by an image of its own, a
    /// scroll view scrolling a content of its own in a viewport as tall as the screen, a layout
    /// element asking for the size its part is drawn at, a control of the game's named after one
    /// of the engine's beside that control, a pool's object a row of the kind the pool is named
    /// after), or for a reference named after a prefab (listItemPrefab) a blank prefab asset carrying
    /// it, out of the scene, a reference to the game kind of an enclosing object
    /// that object, one hidden from the editor unset, a reference to a settings asset a blank asset.
    /// Art (sprites, textures, materials, fonts, meshes, clips) is a blank placeholder named after
    /// its field, and an image part draws a blank sprite named after its part. A settings asset's
    /// table whose entries lead with enum keys holds an entry for each of their values (a style
    /// table has every style). The game's own components are made four levels down from the blank
    /// object, the engine's five.
    /// </summary>
    public static class Blanks
    {
        private const int DEPTH = 5;
        private const int GAME_DEPTH = 4;
        /// <summary>How deep the engine's deserialization makes serializable classes held by value.</summary>
        private const int SERIALIZATION_DEPTH = 10;

        /// <summary>
        /// What a field holds when the caller knows (a reference a scene sets to one of its objects),
        /// or NotDecided to let the blank rules decide.
        /// </summary>
        public delegate object Resolve(FieldInfo field, Component owner, int depth);

        public static readonly object NotDecided = new object();

        /// <summary>
        /// The part the editor puts where a field names an abstract kind of the engine's UI part (a layout
        /// group: a list's, vertical; of the game's: its only kind).
        /// </summary>
        private static readonly Dictionary<Type, Type> usualParts = new Dictionary<Type, Type>
        {
            { typeof(TMPro.TMP_Text), typeof(TMPro.TextMeshProUGUI) },
            { typeof(UI.Graphic), typeof(UI.Image) },
            { typeof(UI.MaskableGraphic), typeof(UI.Image) },
            { typeof(UI.LayoutGroup), typeof(UI.VerticalLayoutGroup) },
            { typeof(UI.HorizontalOrVerticalLayoutGroup), typeof(UI.VerticalLayoutGroup) },
        };

        /// <summary>
        /// Fills the unset serialized fields of a new object (component, asset or serializable class;
        /// for a class held by a component, owner is that component, under which blank parts go).
        /// </summary>
        public static void Fill(object target, Resolve resolve = null, int depth = 0, Component owner = null)
        {
            owner = target as Component ?? owner;
            for (Type type = target.GetType(); type != null && !IsEngineType(type); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsNotSerialized || !(field.IsPublic || field.IsDefined(typeof(SerializeField), true)) || field.GetValue(target) != null)
                    {
                        continue;
                    }
                    // A reference the editor does not show is one the code sets.
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && field.IsDefined(typeof(HideInInspector), true))
                    {
                        continue;
                    }
                    object value = resolve != null ? resolve(field, owner, depth) : NotDecided;
                    if (value == NotDecided)
                    {
                        value = Value(field.FieldType, field.Name, owner, resolve, depth);
                    }
                    if (value != null)
                    {
                        field.SetValue(target, value);
                    }
                }
            }
        }

        /// <summary>A blank settings asset: made, filled as a loaded asset is, and only then woken (Awake, OnEnable).</summary>
        public static ScriptableObject Asset(Type type, Resolve resolve = null, int depth = 0)
        {
            ScriptableObject asset = ScriptableObject.CreateUninitialised(type);
            asset.name = type.Name;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.FieldType.IsArray && !field.IsInitOnly && !field.IsNotSerialized && field.GetValue(asset) == null)
                {
                    field.SetValue(asset, Table(field.FieldType.GetElementType(), resolve, depth + 1));
                }
            }
            Fill(asset, resolve, depth + 1);
            asset.Activate();
            return asset;
        }

        /// <summary>A blank child of the owner (with none, a root) carrying the given components (filled in turn).</summary>
        public static GameObject Child(Component owner, string name, IEnumerable<Type> components, Resolve resolve = null, int depth = 0)
        {
            GameObject child = new GameObject(name, typeof(RectTransform));
            if (owner != null)
            {
                child.transform.SetParent(owner.transform, false);
            }
            foreach (Type type in components)
            {
                Carry(child, type, resolve, depth);
            }
            return child;
        }

        /// <summary>
        /// The blank part a field of the owner references, carrying the given components (filled in turn, then handed to
        /// made): for a field named after a prefab (listItemPrefab), a prefab asset of its own, out of the scene as a loaded
        /// prefab is (no lifecycle, and a copy of the owner references the same asset); otherwise a blank child of the owner.
        /// A caller that knows the reference is to a prefab (a table's cell) says so.
        /// </summary>
        public static GameObject Part(Component owner, string field, IEnumerable<Type> components, Resolve resolve = null, int depth = 0, Action<GameObject> made = null, bool prefab = false)
        {
            if (prefab || field.EndsWith("Prefab", StringComparison.Ordinal) || field.EndsWith("prefab", StringComparison.Ordinal))
            {
                return Engine.CreateAsset(() => Made(Child(null, field, components, resolve, depth), made));
            }
            return Made(Child(owner, field, components, resolve, depth), made);
        }

        private static GameObject Made(GameObject part, Action<GameObject> made)
        {
            if (made != null)
            {
                made(part);
            }
            return part;
        }

        private static Component Carry(GameObject go, Type type, Resolve resolve, int depth)
        {
            Component component = typeof(Transform).IsAssignableFrom(type) ? go.transform : go.GetComponent(type) ?? go.AddComponent(type);
            if (component == null)
            {
                return null;
            }
            // The components it requires came with it, and are filled as well.
            foreach (Component carried in go.GetComponents<Component>())
            {
                Fill(carried, resolve, depth + 1);
            }
            // A control of the game's named after the engine's (a NativeInputField) works that control beside it.
            Type control = IsEngineType(type) ? null : Array.Find(Controls, t => type.Name.EndsWith(t.Name, StringComparison.Ordinal) && !t.IsAssignableFrom(type));
            if (control != null && go.GetComponent(control) == null)
            {
                Fill(go.AddComponent(control), resolve, depth + 1);
            }
            if (component is EventSystems.UIBehaviour && !IsEngineType(type) && go.GetComponent<UI.Graphic>() == null)
            {
                go.AddComponent<UI.Image>();
            }
            foreach (UI.Selectable selectable in go.GetComponents<UI.Selectable>())
            {
                if (selectable.targetGraphic == null)
                {
                    selectable.targetGraphic = go.GetComponent<UI.Image>() ?? go.AddComponent<UI.Image>();
                }
            }
            foreach (UI.ScrollRect scrollRect in go.GetComponents<UI.ScrollRect>())
            {
                if (scrollRect.viewport == null)
                {
                    // A list fills its dialog, and the dialog the screen.
                    scrollRect.viewport = (RectTransform)Child(scrollRect, "Viewport", new Type[0], resolve, depth).transform;
                    scrollRect.viewport.sizeDelta = new Vector2(scrollRect.viewport.sizeDelta.x, Screen.height);
                }
                if (scrollRect.content == null)
                {
                    scrollRect.content = (RectTransform)Child(scrollRect, "Content", new Type[0], resolve, depth).transform;
                }
            }
            // A layout element asks for the size its part was drawn at (lists read their rows' heights).
            foreach (UI.LayoutElement element in go.GetComponents<UI.LayoutElement>())
            {
                Rect drawn = ((RectTransform)go.transform).rect;
                element.preferredWidth = element.preferredWidth < 0 ? drawn.width : element.preferredWidth;
                element.preferredHeight = element.preferredHeight < 0 ? drawn.height : element.preferredHeight;
            }
            foreach (UI.Image image in go.GetComponents<UI.Image>())
            {
                if (image.sprite == null)
                {
                    image.sprite = Sprite.Placeholder(go.name);
                }
            }
            return component;
        }

        private static Type[] controls;

        /// <summary>The engine's controls (buttons, toggles, input fields, ...).</summary>
        private static Type[] Controls
        {
            get
            {
                return controls ?? (controls = Array.FindAll(typeof(UI.Selectable).Assembly.GetTypes(),
                    t => typeof(UI.Selectable).IsAssignableFrom(t) && !t.IsAbstract && t.IsPublic));
            }
        }

        private static readonly Dictionary<Type, Type> onlyKinds = new Dictionary<Type, Type>();

        /// <summary>The one concrete kind of an abstract kind of the game's, when it has only one (what the editor put there).</summary>
        private static Type OnlyKind(Type type)
        {
            Type kind;
            if (!onlyKinds.TryGetValue(type, out kind))
            {
                Type[] kinds = IsEngineType(type) ? new Type[0] : Array.FindAll(type.Assembly.GetTypes(), t => !t.IsAbstract && type.IsAssignableFrom(t));
                kind = onlyKinds[type] = kinds.Length == 1 ? kinds[0] : null;
            }
            return kind;
        }

        private static readonly Dictionary<string, Type> pooledKinds = new Dictionary<string, Type>();

        /// <summary>
        /// The game's kind a pool hands out, for a blank pool part named after its field (rallyTimeItemPool:
        /// RallyTimeItemController): the kind whose name ends with the pool's (less "Pool", with or without
        /// "Controller"), or failing that with its last words (pvpDragonItemPool: a DragonItem), at least two;
        /// of several, the one sharing most words with the holder's kind (a BattleReportDialog's
        /// dragonItemPool: BattleReportDialogDragonItemController), then the shortest.
        /// </summary>
        private static Type PooledKind(Component pool)
        {
            string name = pool.gameObject.name;
            Transform holder = pool.transform.parent;
            if (IsEngineType(pool.GetType()) || holder == null || name.Length <= 4 || !name.EndsWith("Pool", StringComparison.Ordinal))
            {
                return null;
            }
            var holderWords = new HashSet<string>();
            foreach (Component component in holder.GetComponents<Component>())
            {
                if (component != null && !IsEngineType(component.GetType()))
                {
                    holderWords.UnionWith(Words(component.GetType().Name));
                }
            }
            string key = name + ":" + string.Join(" ", holderWords);
            Type kind;
            if (pooledKinds.TryGetValue(key, out kind))
            {
                return kind;
            }
            List<string> stem = Words(name.Substring(0, name.Length - 4));
            stem.Remove(CONTROLLER);
            var kinds = new List<Type>();
            for (int skip = 0; kinds.Count == 0 && (skip == 0 || stem.Count - skip >= 2) && skip < stem.Count; skip++)
            {
                List<string> run = stem.GetRange(skip, stem.Count - skip);
                foreach (Type t in pool.GetType().Assembly.GetTypes())
                {
                    if (t.IsAbstract || !typeof(Component).IsAssignableFrom(t))
                    {
                        continue;
                    }
                    List<string> words = Words(t.Name);
                    if (words[words.Count - 1] == CONTROLLER)
                    {
                        words.RemoveAt(words.Count - 1);
                    }
                    if (words.Count >= run.Count && string.Join(" ", words.GetRange(words.Count - run.Count, run.Count)) == string.Join(" ", run))
                    {
                        kinds.Add(t);
                    }
                }
                Func<Type, int> shared = t => Words(t.Name).FindAll(w => w != CONTROLLER && !run.Contains(w) && holderWords.Contains(w)).Count;
                kinds.Sort((a, b) => shared(a) != shared(b) ? shared(b) - shared(a)
                    : a.Name.Length != b.Name.Length ? a.Name.Length - b.Name.Length : string.CompareOrdinal(a.Name, b.Name));
            }
            return pooledKinds[key] = kinds.Count > 0 ? kinds[0] : null;
        }

        private const string CONTROLLER = "Controller";

        /// <summary>The words of a name in camel case (an acronym one word).</summary>
        private static List<string> Words(string name)
        {
            var words = new List<string>();
            int start = 0;
            for (int i = 1; i <= name.Length; i++)
            {
                bool boundary = i == name.Length || name[i] == '_'
                    || (char.IsUpper(name[i]) && (!char.IsUpper(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))));
                if (boundary)
                {
                    string word = name.Substring(start, i - start).Trim('_');
                    if (word.Length > 0)
                    {
                        words.Add(char.ToUpperInvariant(word[0]) + word.Substring(1));
                    }
                    start = i;
                }
            }
            return words;
        }

        private static bool IsEngineType(Type type)
        {
            return type.Assembly == typeof(Object).Assembly || type == typeof(object);
        }

        /// <summary>
        /// A settings asset's table: an entry for each combination of the values of the enum fields
        /// its entries lead with (none for entries that lead with another field).
        /// </summary>
        private static Array Table(Type entry, Resolve resolve, int depth)
        {
            var keys = new List<FieldInfo>();
            if (entry.IsClass && entry.IsDefined(typeof(SerializableAttribute), false) && entry.GetConstructor(Type.EmptyTypes) != null)
            {
                foreach (FieldInfo field in entry.GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (!field.FieldType.IsEnum)
                    {
                        break;
                    }
                    keys.Add(field);
                }
            }
            var entries = new List<object>();
            if (keys.Count > 0)
            {
                AddEntries(entry, keys, new object[keys.Count], 0, entries, resolve, depth);
            }
            Array table = Array.CreateInstance(entry, entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                table.SetValue(entries[i], i);
            }
            return table;
        }

        private static void AddEntries(Type entry, List<FieldInfo> keys, object[] key, int index, List<object> entries, Resolve resolve, int depth)
        {
            if (index == keys.Count)
            {
                object value = Activator.CreateInstance(entry);
                for (int i = 0; i < keys.Count; i++)
                {
                    keys[i].SetValue(value, key[i]);
                }
                Fill(value, resolve, depth + 1);
                entries.Add(value);
                return;
            }
            var seen = new HashSet<object>();
            foreach (object value in Enum.GetValues(keys[index].FieldType))
            {
                if (seen.Add(value))
                {
                    key[index] = value;
                    AddEntries(entry, keys, key, index + 1, entries, resolve, depth);
                }
            }
        }

        private static object Value(Type type, string name, Component owner, Resolve resolve, int depth)
        {
            if (type == typeof(string))
            {
                return string.Empty;
            }
            if (type == typeof(GameObject))
            {
                if (owner == null || depth >= DEPTH)
                {
                    return null;
                }
                // The object a pool copies: a row of the kind the pool is named after (a layout element, as
                // a list's rows are), kept out of the running scene.
                Type item = PooledKind(owner);
                if (item == null)
                {
                    return Part(owner, name, new Type[0], resolve, depth);
                }
                GameObject pooled = Child(owner, name, new[] { item, typeof(UI.LayoutElement) }, resolve, depth);
                pooled.SetActive(false);
                return pooled;
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                Type usual;
                if (usualParts.TryGetValue(type, out usual) || (type.IsAbstract && (usual = OnlyKind(type)) != null))
                {
                    type = usual;
                }
                // A reference to "some component" names nothing that can be made.
                if (type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour) || type.IsAbstract || type.IsInterface)
                {
                    return null;
                }
                if (owner == null)
                {
                    return null;
                }
                // A reference to the kind of game part an enclosing object is: that object (a link back to the
                // parent). An engine part (an image, a text) is one of the referring object's own.
                for (Transform above = IsEngineType(type) ? null : owner.transform.parent; above != null; above = above.parent)
                {
                    Component enclosing = above.GetComponent(type);
                    if (enclosing != null)
                    {
                        return enclosing;
                    }
                }
                if (depth >= DEPTH || (!IsEngineType(type) && depth >= GAME_DEPTH))
                {
                    return null;
                }
                return Part(owner, name, new[] { type }, resolve, depth).GetComponent(type);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                return type.IsAbstract ? null : Asset(type, resolve, depth);
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                return type == typeof(TextAsset) || type == typeof(Shader) ? null : Resources.Placeholder(type, name);
            }
            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Activator.CreateInstance(type);
            }
            if (type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type)
                && type.GetConstructor(Type.EmptyTypes) != null && depth < SERIALIZATION_DEPTH)
            {
                object value = Activator.CreateInstance(type);
                Fill(value, resolve, depth + 1, owner);
                return value;
            }
            return null;
        }
    }
}
