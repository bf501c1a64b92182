/*
 * Stand-in for Unity's engine core: objects that compare equal to null once destroyed, game
 * objects with their components and a RectTransform hierarchy, Instantiate copying a whole
 * hierarchy and pointing references inside the copy at the copies, deferred Destroy, object
 * searches, scenes with their load events, time, and the frame loop (Engine.Frame) that moves
 * time one step, updates input and calls each active MonoBehaviour's Update. Only what the mod,
 * the game stand-in and the host use; nothing is drawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSystem.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Every Object adds itself to a live list that searches, scene unloads and the frame loop
    /// read. Destroy queues objects until the end of Engine.Frame, while DestroyImmediate detaches
    /// children and components before marking them dead. Instantiate clones each object in the
    /// tree, records original-to-copy pairs, then rewrites the reference fields of the copied
    /// components through that map. Scenes are integer handles kept on root game objects.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        /// <summary>
        /// Exact comparison; Unity's Vector2 equality allows a small tolerance.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        /// <summary>
        /// Exact comparison; Unity's Vector4 equality allows a small tolerance.
        /// </summary>
        public static bool operator ==(Vector4 a, Vector4 b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
        public override bool Equals(object o) => o is Vector4 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        /// <summary>
        /// Exact comparison; Unity compares colours as Vector4s, with a small tolerance.
        /// </summary>
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("[Unity error] " + message);
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    /// <summary>The engine's frame loop, run by the host.</summary>
    public static class Engine
    {
        public const float FrameTime = 0.05f;
        private static readonly System.Collections.Generic.Dictionary<Type, MethodInfo> Updates = new();

        /// <summary>One frame: time moves on, input updates, every active MonoBehaviour updates.</summary>
        public static void Frame()
        {
            Time.unscaledTime += FrameTime;
            UnityEngine.InputSystem.InputSystem.Update();
            foreach (var behaviour in Object.All<MonoBehaviour>(false))
            {
                if (!behaviour || !behaviour.isActiveAndEnabled) continue;
                var type = behaviour.GetType();
                if (!Updates.TryGetValue(type, out var update))
                    Updates[type] = update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                update?.Invoke(behaviour, null);
            }
            Object.FlushDestroyed();
        }

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds - 0.0001f; t += FrameTime) Frame();
        }
    }

    public class Object : Il2CppObjectBase
    {
        private static readonly System.Collections.Generic.List<Object> Live = new();
        private static readonly System.Collections.Generic.List<Object> ToDestroy = new();
        private string _name = "";
        internal bool Destroyed;

        public Object() => Live.Add(this);
        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

        public virtual string name { get => _name; set => _name = value; }
        public override bool WasCollected => Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.Destroyed;
        /// <summary>
        /// Plain reference equality, so a destroyed object does not Equals(null) here, though
        /// Unity's Equals treats it as null just as == does.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        internal static System.Collections.Generic.List<T> All<T>(bool includeInactive)
        {
            var found = new System.Collections.Generic.List<T>();
            foreach (var o in Live.ToArray())
                if (o is T t && !o.Destroyed && (includeInactive || o is not Component c || c.gameObject.activeInHierarchy)
                    && (includeInactive || o is not GameObject g || g.activeInHierarchy))
                    found.Add(t);
            return found;
        }

        /// <summary>Active objects of this type in the loaded scenes.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => All<T>(false).ToArray();
        /// <summary>
        /// The sort mode is ignored and results come in creation order, unlike Unity, which sorts
        /// by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => All<T>(false).ToArray();
        public static T FindObjectOfType<T>() where T : Object => All<T>(false).FirstOrDefault();

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object moves its whole root here; Unity keeps only root objects across loads
            // and just warns for a child.
            if (go != null) go.transform.root.gameObject.SceneHandle = SceneManager.DontDestroyOnLoadHandle;
        }

        /// <summary>Destroyed at the end of the frame, as Unity does.</summary>
        public static void Destroy(Object target) { if (target) ToDestroy.Add(target); }

        public static void DestroyImmediate(Object target)
        {
            if (!target) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) DestroyImmediate(child.gameObject);
                go.transform.SetParent(null);
                foreach (var c in go.Components.ToArray()) c.Kill();
                go.Components.Clear();
            }
            else if (target is Component c)
            {
                if (c is Transform) throw new InvalidOperationException("Can't destroy Transform component");
                c.gameObject.Components.Remove(c);
            }
            target.Kill();
        }

        internal void Kill() { Destroyed = true; Live.Remove(this); }

        internal static void FlushDestroyed()
        {
            var due = ToDestroy.ToArray();
            ToDestroy.Clear();
            foreach (var o in due) DestroyImmediate(o);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>
        /// Copies the whole hierarchy; references from the copied components to objects inside the
        /// copied hierarchy are pointed at their copies, references to anything else are kept.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Only game objects and components can be copied here; Unity also copies other objects
            // such as ScriptableObjects.
            var source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only game objects and components can be copied here");
            var map = new System.Collections.Generic.Dictionary<Object, Object>();
            var copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var (from, to) in map)
                if (to is Component component && component is not Transform) Remap(component, map);
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        private Object Duplicate()
        {
            var copy = (Object)MemberwiseClone();
            copy.Repoint();
            Live.Add(copy);
            return copy;
        }

        private static GameObject CopyTree(GameObject source, System.Collections.Generic.Dictionary<Object, Object> map)
        {
            var go = (GameObject)source.Duplicate();
            go.Components = new System.Collections.Generic.List<Component>();
            go.SceneHandle = SceneManager.ActiveHandle;
            map[source] = go;
            foreach (var component in source.Components)
            {
                var c = (Component)component.Duplicate();
                c.Owner = go;
                go.Components.Add(c);
                map[component] = c;
            }
            var transform = go.transform;
            transform.Children = new System.Collections.Generic.List<Transform>();
            transform.Parent = null;
            foreach (var child in source.transform.Children)
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.Parent = transform;
                transform.Children.Add(childCopy.transform);
            }
            return go;
        }

        private static void Remap(Component component, System.Collections.Generic.Dictionary<Object, Object> map)
        {
            object Map(object value) =>
                value is Object o && map.TryGetValue(o, out var copy) ? copy
                : value is IRemappable r ? r.Remapped(Map)
                : value is IList list && value.GetType().IsGenericType ? CopyList(list, Map)
                : value;
            for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.FieldType.IsValueType && field.FieldType != typeof(string))
                        field.SetValue(component, Map(field.GetValue(component)));
        }

        private static IList CopyList(IList list, Func<object, object> map)
        {
            var copy = (IList)Activator.CreateInstance(list.GetType());
            foreach (var item in list) copy.Add(map(item));
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal System.Collections.Generic.List<Component> Components = new();
        internal int SceneHandle;
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            SceneHandle = SceneManager.ActiveHandle;
            // Every new game object starts with a RectTransform here, where Unity gives a plain
            // Transform.
            Components.Add(new RectTransform { Owner = this });
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _activeSelf = value;
        public Scene scene => new Scene(transform.root.gameObject.SceneHandle);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>A RectTransform is already there; other components are made and attached.</summary>
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var ctor = type.GetConstructor(Type.EmptyTypes);
            // No Awake, OnEnable or Start is ever called on the new component, unlike Unity.
            var component = (Component)(ctor != null ? ctor.Invoke(null) : Activator.CreateInstance(type, NewPointer()));
            component.Owner = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        /// <summary>Depth first, this object first; inactive objects only when asked for.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new System.Collections.Generic.List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.Components.OfType<T>());
                foreach (var child in go.transform.Children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        /// <summary>As in Unity, a destroyed component can't be used.</summary>
        private GameObject Alive => !Destroyed ? Owner
            : throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.");

        public GameObject gameObject => Alive;
        public Transform transform => Alive.transform;
        public override string name { get => Alive.name; set => Alive.name = value; }
        public T GetComponent<T>() => Alive.GetComponent<T>();
        public T[] GetComponents<T>() => Alive.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Alive.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class ScriptableObject : Object { }

    /// <summary>An image asset; only its name matters here.</summary>
    public sealed class Sprite : Object
    {
        public Sprite(string name) => this.name = name;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform Parent;
        internal System.Collections.Generic.List<Transform> Children = new();
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => Parent; set => SetParent(value); }
        public Transform root => Parent == null ? this : Parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored, and no position, rotation or scale is adjusted as
            // Unity would.
            Parent?.Children.Remove(this);
            Parent = newParent;
            newParent?.Children.Add(this);
            // An object taken off its parent joins the active scene here; Unity keeps it in the
            // scene it was already in.
            if (newParent == null) gameObject.SceneHandle = SceneManager.ActiveHandle;
        }

        /// <summary>A child by name, or a path of names split by '/'; inactive children count.</summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (var part in path.Split('/'))
            {
                at = at.Children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public int GetSiblingIndex() => Parent == null ? 0 : Parent.Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (Parent == null) return;
            Parent.Children.Remove(this);
            Parent.Children.Insert(Math.Clamp(index, 0, Parent.Children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);

        /// <summary>Its size: sizeDelta, plus the parent's size over stretched anchors.</summary>
        public Rect rect
        {
            get
            {
                var size = sizeDelta;
                if (Parent is RectTransform p)
                {
                    var ps = p.rect;
                    size += new Vector2((anchorMax.x - anchorMin.x) * ps.width, (anchorMax.y - anchorMin.y) * ps.height);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public static class Resources
    {
        /// <summary>Every object of this type, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>(true).ToArray();
    }
}

namespace UnityEngine.Events
{
    /// <summary>A call with no arguments, made from a managed Action as interop allows.</summary>
    public sealed class UnityAction
    {
        private readonly Action _action;
        public UnityAction(Action action) => _action = action;
        public static implicit operator UnityAction(Action action) => new UnityAction(action);
        public void Invoke() => _action();
    }

    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>Listeners added at run time; a copied object gets an empty event, as in Unity.</summary>
    public class UnityEvent : IRemappable
    {
        private readonly System.Collections.Generic.List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (var l in _listeners.ToArray()) l.Invoke(); }
        object IRemappable.Remapped(Func<object, object> map) => Activator.CreateInstance(GetType());
    }
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly int Handle;
        internal Scene(int handle) => Handle = handle;
        public bool IsValid() => SceneManager.Loaded.ContainsKey(Handle);
        public string name => SceneManager.Loaded.TryGetValue(Handle, out var s) ? s.Name : null;
        public int buildIndex => SceneManager.Loaded.TryGetValue(Handle, out var s) ? s.BuildIndex : -1;
    }

    public static class SceneManager
    {
        internal static readonly System.Collections.Generic.Dictionary<int, (string Name, int BuildIndex)> Loaded = new()
        {
            [1] = ("Boot", 0),
            [-1] = ("DontDestroyOnLoad", -1),
        };
        internal const int DontDestroyOnLoadHandle = -1;
        internal static int ActiveHandle = 1;
        private static int _lastHandle = 1;

        public static UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static UnityAction<Scene> sceneUnloaded;

        /// <summary>
        /// Makes a new empty scene the active one and raises sceneLoaded; the caller builds its
        /// objects. Single mode unloads the other scenes first.
        /// </summary>
        public static Scene LoadScene(string name, int buildIndex, LoadSceneMode mode)
        {
            // The scene is made and sceneLoaded is raised at once; Unity finishes LoadScene on the
            // next frame.
            if (mode == LoadSceneMode.Single)
                foreach (var handle in Loaded.Keys.Where(h => h > 0).ToArray()) Unload(handle);
            var scene = new Scene(++_lastHandle);
            Loaded[scene.Handle] = (name, buildIndex);
            ActiveHandle = scene.Handle;
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        public static void UnloadScene(string name)
        {
            foreach (var (handle, s) in Loaded.ToArray())
                if (handle > 0 && s.Name == name) Unload(handle);
        }

        private static void Unload(int handle)
        {
            var scene = new Scene(handle);
            foreach (var go in Object.All<GameObject>(true))
                if (go.transform.parent == null && go.SceneHandle == handle) Object.DestroyImmediate(go);
            sceneUnloaded?.Invoke(scene);
            Loaded.Remove(handle);
            if (ActiveHandle == handle) ActiveHandle = Loaded.Keys.Where(h => h > 0).DefaultIfEmpty(1).Max();
        }
    }
}
