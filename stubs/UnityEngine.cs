// Stand-in for Unity's UnityEngine (the engine is not on these machines): a GameObject/Transform tree with
// components, their Awake/OnEnable/Start/Update/LateUpdate/OnDisable calls, deferred Destroy, Instantiate of a
// subtree, coroutines and a frame loop whose SynchronizationContext runs async continuations. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; } = "";
        [NonSerialized] internal bool destroyed;
        internal virtual bool Dead => destroyed;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Dead;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object obj) => Engine.destroyQueue.Add(obj);

        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Engine.CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform))
                    Engine.CopyFields(from, (Component)pair.Value, map);
            Engine.roots.Add(copy);
            if (parent != null)
                copy.transform.SetParent(parent, false);
            Engine.Sync(copy);
            return (T)map[original];
        }

        public static T[] FindObjectsOfType<T>() where T : Object => (T[])FindObjectsOfType(typeof(T), false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
            => (T[])FindObjectsOfType(typeof(T), inactive == FindObjectsInactive.Include);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in Engine.AllObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.components)
                    if (type.IsInstanceOfType(c)) found.Add(c);
            }
            Array result = Array.CreateInstance(type, found.Count);
            for (int i = 0; i < found.Count; i++) result.SetValue(found[i], i);
            return (Object[])result;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject(string name = "GameObject", params Type[] types)
        {
            this.name = name;
            // Every object gets a RectTransform here, so the casts in CloneTree always hold; Unity
            // gives a new GameObject a plain Transform unless a RectTransform is asked for.
            transform = new RectTransform();
            transform.gameObject = this;
            components.Add(transform);
            Engine.roots.Add(this);
            foreach (Type type in types)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        internal void SetActiveSilently(bool value) => activeSelf = value;

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            Engine.Sync(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Engine.Sync(this);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        // without includeInactive, objects switched off below this one are passed over
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.Subtree(this, includeInactive))
                found.AddRange(go.components.OfType<T>());
            return found.ToArray();
        }

        public static GameObject Find(string path)
        {
            string[] parts = path.TrimStart('/').Split('/');
            IEnumerable<GameObject> starts = path.StartsWith("/") ? Engine.roots.ToList() : Engine.AllObjects();
            foreach (GameObject go in starts)
            {
                if (go.name != parts[0] || !go.activeInHierarchy) continue;
                Transform t = parts.Length == 1 ? go.transform : go.transform.Find(string.Join("/", parts.Skip(1)));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;
        public GameObject gameObject { get => _gameObject; internal set => _gameObject = value; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool Dead => destroyed || gameObject.destroyed;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> children = new();
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localPosition { get; set; }
        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        /// <summary>
        /// worldPositionStays is ignored, and the local position, scale and anchors stay as they
        /// were; in Unity, true changes the local values so that the world position stays put.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (_parent != null) _parent.children.Remove(this);
            else Engine.roots.Remove(gameObject);
            _parent = newParent;
            if (newParent != null) newParent.children.Add(this);
            else Engine.roots.Add(gameObject);
            Engine.Sync(gameObject);
        }

        public void DetachChildren()
        {
            foreach (Transform child in children.ToList()) child.SetParent(null);
        }

        public void SetAsFirstSibling()
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(0, this);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so changing it calls neither OnEnable nor OnDisable, and a behaviour
        /// already running keeps getting Update; in Unity, turning enabled off calls OnDisable and
        /// stops Update.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started, on;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            Engine.coroutines.Add(co);
            co.Step();
            return co;
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal WaitUntil wait;
        internal bool done;

        // runs until the next yield that waits; a nested IEnumerator runs to its end first
        internal void Step()
        {
            if (wait != null && !wait.predicate()) return;
            wait = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Engine.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                wait = top.Current as WaitUntil;
                return;
            }
            done = true;
        }
    }

    public class WaitUntil
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new(1, 1, 1);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
        public static Color clear => new(0, 0, 0, 0);
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        // reads only the size from the PNG header; nothing is decoded
        public bool LoadImage(byte[] data)
        {
            // Only PNG data passes, and no pixel is filled in; Unity's LoadImage also takes JPG
            // data and fills the texture with the decoded pixels.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            pixels = new Color[width * height];
            return true;
        }

        /// <summary>
        /// Coordinates outside the texture index the array directly, reaching another row or
        /// throwing; Unity clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are ignored, and the sprite is named after the texture size, for
        /// example "64x32" for a 64 by 32 texture; Unity's Sprite.Create keeps the rect and pivot
        /// and leaves the name empty.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new() { texture = texture, name = $"{texture.width}x{texture.height}" };
    }

    public static class Application
    {
        /// <summary>
        /// Only writes the URL to the console; Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine($"[Application] OpenURL: {url}");
    }

    // named by the plug-in's using aliases only
    public static class Debug { }
    public static class Random { }

    public class SerializeField : Attribute { }

    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { }
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    // The engine's own side: the scene, the frame loop and the calls that Unity makes into scripts.
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new();
        internal static readonly List<Object> destroyQueue = new();
        internal static readonly List<Coroutine> coroutines = new();
        static readonly List<MonoBehaviour> startQueue = new();
        static readonly FrameContext context = new();

        class FrameContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new();
            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
        }

        public static void Init() => SynchronizationContext.SetSynchronizationContext(context);

        internal static void LogException(Exception e) => Console.WriteLine($"[Exception] {e.GetBaseException()}");

        internal static IEnumerable<GameObject> Subtree(GameObject go, bool includeInactive = true)
        {
            yield return go;
            foreach (Transform child in go.transform.children.ToList())
                if (includeInactive || child.gameObject.activeSelf)
                    foreach (GameObject g in Subtree(child.gameObject, includeInactive)) yield return g;
        }

        public static IEnumerable<GameObject> AllObjects() => roots.ToList().SelectMany(go => Subtree(go));

        static void Call(MonoBehaviour mb, string method)
        {
            for (Type t = mb.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m == null) continue;
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException e) { LogException(e.InnerException); }
                return;
            }
        }

        // brings every behaviour under go in line with whether its object is active in the hierarchy
        internal static void Sync(GameObject go)
        {
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (go.activeInHierarchy)
                {
                    if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
                    if (!mb.on && mb.enabled && go.activeInHierarchy)
                    {
                        mb.on = true;
                        if (!mb.started) startQueue.Add(mb);
                        Call(mb, "OnEnable");
                    }
                }
                else if (!go.activeInHierarchy && mb.on)
                {
                    mb.on = false;
                    Call(mb, "OnDisable");
                }
            }
            foreach (Transform child in go.transform.children.ToList())
                Sync(child.gameObject);
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            roots.Remove(copy);
            copy.SetActiveSilently(source.activeSelf);
            var from = (RectTransform)source.transform;
            var to = (RectTransform)copy.transform;
            to.localScale = from.localScale; to.localPosition = from.localPosition;
            to.anchorMin = from.anchorMin; to.anchorMax = from.anchorMax; to.offsetMin = from.offsetMin;
            to.offsetMax = from.offsetMax; to.pivot = from.pivot; to.sizeDelta = from.sizeDelta;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform._parent = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        // copies a component's fields, pointing references inside the copied subtree at the copies
        internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every field not marked NonSerialized is copied, including private fields and
                    // dictionaries, and plain class instances are shared rather than copied; Unity
                    // copies only public or [SerializeField] fields it can serialize and copies
                    // serializable class values, while other fields keep their initial values.
                    if (!f.IsNotSerialized) f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array array:
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(Remap(item, map));
                    return newList;
                case Events.UnityEvent e:
                    return e.Copy();
                default:
                    return value;
            }
        }

        // one frame: posted continuations, Start, Update, coroutines, LateUpdate, then the objects destroyed in it
        public static void Frame()
        {
            RunPosted();
            while (startQueue.Count > 0)
            {
                MonoBehaviour mb = startQueue[0];
                startQueue.RemoveAt(0);
                if (mb.started || !mb.on) continue;
                mb.started = true;
                Call(mb, "Start");
            }
            var running = AllObjects().SelectMany(go => go.components.OfType<MonoBehaviour>()).Where(mb => mb.on && mb.started).ToList();
            foreach (MonoBehaviour mb in running) Call(mb, "Update");
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.done || !co.owner || !co.owner.on) { coroutines.Remove(co); continue; }
                co.Step();
            }
            foreach (MonoBehaviour mb in running) Call(mb, "LateUpdate");
            RunPosted();
            // No OnDestroy is called for anything destroyed here. A destroyed component stays in
            // its object's component list, so GetComponent can still return it; Unity calls
            // OnDestroy and removes the component.
            foreach (Object o in destroyQueue.ToList())
            {
                if (o is GameObject go && !go.destroyed)
                {
                    bool wasActive = go.activeInHierarchy;
                    go.destroyed = true;
                    if (wasActive) Sync(go);
                    if (go.transform._parent != null) go.transform._parent.children.Remove(go.transform);
                    else roots.Remove(go);
                    foreach (GameObject g in Subtree(go)) g.destroyed = true;
                }
                o.destroyed = true;
            }
            destroyQueue.Clear();
        }

        static void RunPosted()
        {
            while (context.posted.TryDequeue(out var item))
            {
                try { item.Item1(item.Item2); }
                catch (Exception e) { LogException(e); }
            }
        }
    }
}
