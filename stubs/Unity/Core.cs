// Stand-in for UnityEngine's object model, scene and frame loop: headless, written from the
// plug-in's calls. Objects, GameObjects and components, transforms through the parent chain,
// MonoBehaviour messages and coroutines, and a virtual clock that the host steps frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] Types;
        public RequireComponent(Type requiredComponent) { Types = new[] { requiredComponent }; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { Types = new[] { requiredComponent, requiredComponent2 }; }
    }


    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal string _name = "";
        internal bool _destroyed;
        public HideFlags hideFlags;

        public string name
        {
            get { return this is Component c ? c.gameObject._name : _name; }
            set { if (this is Component c) c.gameObject._name = value; else _name = value; }
        }

        public int GetInstanceID() => _id;

        // A destroyed object compares equal to null, as in Unity: the plug-in checks tweens, lights
        // and tracked monsters this way.
        private static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        internal Object CloneRaw()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_nextId;
            return copy;
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            if (!Dead(obj)) Engine.DestroyLater(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!Dead(obj)) Engine.Kill(obj);
        }

        /// <summary>
        /// Unity accepts only root GameObjects here and warns otherwise; this stub marks the root
        /// of whatever hierarchy the target sits in.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._dontDestroy = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            // A ScriptableObject or other non-scene object becomes a shallow copy of all its
            // fields with its name unchanged here, where Unity appends "(Clone)" to the name and
            // copies only serialized fields.
            if (go == null) return (T)original.CloneRaw();
            var map = Engine.CloneHierarchy(go, parent);
            return (T)map[original];
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            var map = Engine.CloneHierarchy(go, null, position, rotation);
            return (T)map[original];
        }

        /// <summary>
        /// The sort mode is ignored: results come in the order their GameObjects were registered,
        /// where Unity sorts by instance ID when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.AllObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go._components)
                    if (c is T t && !c._destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            var all = FindObjectsByType<T>(FindObjectsSortMode.InstanceID);
            return all.Length > 0 ? all[0] : null;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The new instance gets no Awake or OnEnable message here, unlike Unity.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _dontDestroy;
        internal bool _prefab;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            _name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            Engine.Register(this);
            if (components == null) return;
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // Used by Instantiate, which fills in the parts itself.
        internal GameObject(bool bare) { }

        public GameObject gameObject => this;
        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;

        // A prefab asset is not in the scene, so it is never active in the hierarchy.
        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed || !_activeSelf) return false;
                var p = transform.parent;
                return p != null ? p.gameObject.activeInHierarchy : !_prefab;
            }
        }

        internal void Attach(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
        }

        /// <summary>
        /// No OnEnable or OnDisable message is sent on either change, unlike Unity; activation only
        /// sends Awake to behaviours that never had it.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) Engine.WakeTree(this);
            // Deactivation stops the coroutines below, as Unity does.
            if (was && !now) foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true)) mb.StopAllCoroutines();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in req.Types)
                {
                    if (r == typeof(RectTransform) && !(transform is RectTransform)) SwapToRect();
                    else if (!typeof(Transform).IsAssignableFrom(r) && GetComponent(r) == null) AddComponent(r);
                }
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb) Engine.Behaviours.Add(mb);
            if (activeInHierarchy) Engine.Awake(c);
            return c;
        }

        // A UI component needs a RectTransform: it replaces the plain Transform in place, keeping
        // parent, children, sibling order and local placement.
        private void SwapToRect()
        {
            var old = transform;
            var rt = new RectTransform
            {
                _gameObject = this, _localPosition = old._localPosition, _localRotation = old._localRotation,
                _localScale = old._localScale, _parent = old._parent, _children = old._children
            };
            foreach (var child in rt._children) child._parent = rt;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            _components[0] = rt;
            old._destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (c is T t && !c._destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (type.IsInstanceOfType(c) && !c._destroyed) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components)
                if (c is T t && !c._destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, c => { if (c is T t) list.Add(t); });
            return list.ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(this, includeInactive, c => { if (type.IsInstanceOfType(c)) list.Add(c); });
            return list.ToArray();
        }

        private static void Collect(GameObject go, bool includeInactive, Action<Component> add)
        {
            if (go._destroyed || !includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go._components.ToArray())
                if (!c._destroyed) add(c);
            foreach (var child in go.transform._children.ToArray()) Collect(child.gameObject, includeInactive, add);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            var all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                list.AddRange(t.gameObject.GetComponents<T>());
            }
            return list.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here: switching it sends no OnEnable or OnDisable message, unlike Unity.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !_destroyed && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    /// <summary>A running coroutine: a stack of iterators, the innermost on top.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Done;
        internal int YieldFrame;
        internal float ResumeAt;
        internal Coroutine WaitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            Owner = owner;
            Root = root;
            Stack.Push(root);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;
        internal List<Coroutine> _coroutines = new List<Coroutine>();

        /// <summary>
        /// Unity refuses to start a coroutine on an inactive GameObject and logs an error; this
        /// stub starts it anyway, runs it to its first yield, and Step stops it on the next frame.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            Engine.Coroutines.Add(co);
            Engine.Advance(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Done = true;
            _coroutines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine) => StopCoroutine(_coroutines.Find(c => c.Root == routine));

        public void StopAllCoroutines()
        {
            foreach (var c in _coroutines) c.Done = true;
            _coroutines.Clear();
        }
    }

    public class Transform : Component
    {
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void LookAt(Vector3 worldPosition)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = newParent != null ? newParent.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (newParent != null && newParent.gameObject.activeInHierarchy) Engine.WakeTree(gameObject);
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t._children.Find(c => c.gameObject._name == part);
                if (t == null) return null;
            }
            return t;
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            var list = _parent._children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

    }

    /// <summary>Keeps the layout values as set; offsets are derived from them as Unity derives them.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Kept apart from localPosition: setting it moves nothing in world space here, whereas in
        /// Unity the anchored position and the local position are tied together.
        /// </summary>
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Host-facing (not Unity's API): the virtual clock and the frame loop. Nothing sleeps, so a
    /// minute of game runs in moments.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> All = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> Doomed = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>One frame: clock, input, Start/Update, coroutines, then end-of-frame destruction.</summary>
        public static void Step(float deltaTime = 1f / 30f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.unscaledTime += deltaTime;
            Time.time += Time.deltaTime;
            Time.realtimeSinceStartupAsDouble += deltaTime;
            InputSystem.Keyboard.BeginFrame();

            var behaviours = Behaviours.ToArray();
            // Every Start of the frame runs before its first Update, as in Unity.
            foreach (var mb in behaviours)
                if (!mb._started && mb._awoken && mb.isActiveAndEnabled)
                {
                    mb._started = true;
                    Send(mb, "Start");
                }
            foreach (var mb in behaviours)
                if (mb._started && mb.isActiveAndEnabled) Send(mb, "Update");

            foreach (var co in Coroutines.ToArray())
            {
                if (co.Done) continue;
                if (co.Owner._destroyed || !co.Owner.gameObject.activeInHierarchy) { co.Owner.StopCoroutine(co); continue; }
                if (co.YieldFrame >= Time.frameCount || Time.time < co.ResumeAt) continue;
                if (co.WaitFor != null && !co.WaitFor.Done) continue;
                Advance(co);
            }
            Coroutines.RemoveAll(c => c.Done);

            foreach (var kv in Doomed.ToArray())
                if (kv.Value <= Time.time)
                {
                    Doomed.Remove(kv);
                    if (!kv.Key._destroyed) Kill(kv.Key);
                }
        }

        public static void Run(float seconds, float deltaTime = 1f / 30f)
        {
            float end = Time.time + seconds;
            while (Time.time < end - deltaTime * 0.5f) Step(deltaTime);
        }

        /// <summary>The hierarchy becomes a prefab asset: outside the scene, cloned by Instantiate.</summary>
        public static void MarkPrefab(GameObject root) => root._prefab = true;

        /// <summary>A level change: every scene root that is neither kept nor a prefab goes at once.</summary>
        public static void LoadScene()
        {
            foreach (var go in All.ToArray())
                if (!go._destroyed && go.transform.parent == null && !go._dontDestroy && !go._prefab) Kill(go);
        }

        internal static void Register(GameObject go) => All.Add(go);

        internal static IEnumerable<GameObject> AllObjects()
        {
            All.RemoveAll(g => g._destroyed);
            return All.ToArray();
        }

        internal static void DestroyLater(Object obj, float at) => Doomed.Add(new KeyValuePair<Object, float>(obj, at));

        internal static void Kill(Object obj)
        {
            if (obj._destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform._children.ToArray()) Kill(child.gameObject);
                for (int i = go._components.Count - 1; i >= 1; i--) Kill(go._components[i]);
                go.transform._parent?._children.Remove(go.transform);
                go.transform._destroyed = true;
                go._destroyed = true;
                return;
            }
            // Destroying a Transform on its own does nothing here, without any message, where
            // Unity refuses it with an error.
            if (obj is Transform) return;
            // OnDestroy still sees a live object, as in Unity; it is null afterwards.
            if (obj is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                Behaviours.Remove(mb);
                if (mb._awoken) Send(mb, "OnDestroy");
            }
            obj._destroyed = true;
            if (obj is Component c) c.gameObject._components.Remove(c);
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour mb && !mb._awoken && !mb._destroyed)
            {
                mb._awoken = true;
                Send(mb, "Awake");
            }
        }

        // Wakes every behaviour that became active for the first time, parents first.
        internal static void WakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go._components.ToArray()) Awake(c);
            foreach (var child in go.transform._children.ToArray()) WakeTree(child.gameObject);
        }

        private static void Send(MonoBehaviour mb, string message)
        {
            var key = (mb.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = mb.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Unity] {mb.GetType().Name}.{message}: {e.InnerException}"); }
        }

        // Runs a coroutine until it yields something to wait for. A nested iterator runs at once
        // and the outer one goes on as soon as it ends.
        internal static void Advance(Coroutine co)
        {
            co.WaitFor = null;
            co.ResumeAt = 0f;
            while (!co.Done)
            {
                var top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Console.WriteLine($"[Unity] coroutine of {co.Owner.GetType().Name}: {e}");
                    co.Owner.StopCoroutine(co);
                    return;
                }
                if (co.Done) return;
                if (!more)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) co.Owner.StopCoroutine(co);
                    continue;
                }
                co.YieldFrame = Time.frameCount;
                switch (top.Current)
                {
                    case IEnumerator inner: co.Stack.Push(inner); continue;
                    case Coroutine other: co.WaitFor = other; return;
                    case WaitForSeconds wait: co.ResumeAt = Time.time + wait.Seconds; return;
                    // Any other yielded value, including yield instructions that have their own
                    // timing in Unity, only waits for the next frame here.
                    default: return;
                }
            }
        }

        // Instantiate: clones the hierarchy with its components; references inside the original
        // hierarchy are re-pointed at the clone's own parts.
        internal static Dictionary<Object, Object> CloneHierarchy(GameObject original, Transform parent,
            Vector3? position = null, Quaternion? rotation = null)
        {
            var map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            var made = new List<GameObject>();
            CloneShell(original, map, made);

            foreach (var kv in map)
                if (kv.Value is Component c && !(c is Transform)) Repoint(c, map);

            var root = (GameObject)map[original];
            root._name = original._name + "(Clone)";
            // Placed before anything wakes, so Awake sees the clone where it stands.
            if (parent != null)
            {
                root.transform._parent = parent;
                parent._children.Add(root.transform);
            }
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            foreach (var go in made)
            {
                All.Add(go);
                foreach (var c in go._components)
                    if (c is MonoBehaviour mb) Behaviours.Add(mb);
            }
            WakeTree(root);
            return map;
        }

        private static GameObject CloneShell(GameObject src, Dictionary<Object, Object> map, List<GameObject> made)
        {
            var go = (GameObject)src.CloneRaw();
            go._components = new List<Component>();
            go._prefab = go._dontDestroy = false;
            map[src] = go;
            made.Add(go);
            foreach (var c in src._components)
            {
                if (c._destroyed) continue;
                var copy = (Component)c.CloneRaw();
                copy._gameObject = go;
                if (copy is MonoBehaviour mb)
                {
                    mb._awoken = mb._started = false;
                    mb._coroutines = new List<Coroutine>();
                }
                go._components.Add(copy);
                map[c] = copy;
            }
            var t = go.transform;
            t._parent = null;
            t._children = new List<Transform>();
            foreach (var child in src.transform._children)
            {
                var cgo = CloneShell(child.gameObject, map, made);
                cgo.transform._parent = t;
                t._children.Add(cgo.transform);
            }
            return go;
        }

        /// <summary>
        /// MemberwiseClone has already copied every field, including private and unserialized ones,
        /// and the clone shares any list or array that does not hold Objects, as well as any nested
        /// plain object; Unity's Instantiate copies only serialized fields and gives the clone its
        /// own copies of them.
        /// </summary>
        private static void Repoint(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                    else if (value is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
                        f.SetValue(c, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType
                             && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                        f.SetValue(c, copy);
                    }
                }
        }

        private sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
