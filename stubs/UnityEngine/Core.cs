// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, MonoBehaviour) and its frame loop. Not the engine: a plain hierarchy in memory,
// stepped by EngineLoop.Step, so the plugin's code runs outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule }

    public class Object
    {
        private static int nextId = 1;
        private readonly int instanceId = nextId++;
        internal bool destroyed;
        private string objName = "";

        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && destroyed);
        public override int GetHashCode() => instanceId;

        internal virtual void DestroyNow() { destroyed = true; }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            // A zero delay destroys at once, so the object reads as null on the very next line;
            // Unity defers destruction to the end of the frame.
            if (t <= 0f) obj.DestroyNow();
            else EngineLoop.Delayed.Add((Time.time + t, obj));
        }
        public static void DestroyImmediate(Object obj) { if (obj != null) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is GameObject g ? g : (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            T copy = Instantiate(original);
            GameObject go = copy is GameObject g ? g : (copy as Component)?.gameObject;
            go?.transform.SetParent(parent, false);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            GameObject go = copy is GameObject g ? g : (copy as Component)?.gameObject;
            if (go != null) { go.transform.position = position; go.transform.rotation = rotation; }
            return copy;
        }
        /// <summary>
        /// worldPositionStays is ignored and the copy always keeps its local values; Unity keeps
        /// its world position when it is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Instantiate(original, parent);
        public static Object Instantiate(Object original)
        {
            // The copy keeps the original's name; Unity appends (Clone) to it.
            if (original is GameObject go) return go.Clone(null);
            if (original is Component c)
            {
                GameObject clone = c.gameObject.Clone(null);
                int index = c.gameObject.components.IndexOf(c);
                return clone.components[index];
            }
            var copy = (Object)original.MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go == null || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.components.ToArray())
                    if (c != null && type.IsInstanceOfType(c)) found.Add(c);
            }
            // Objects in Resources.Assets are returned too; Unity's FindObjectsOfType returns no
            // assets.
            foreach (Object asset in Resources.Assets)
                if (asset != null && type.IsInstanceOfType(asset)) found.Add(asset);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;
        internal bool keepOnLoad;
        private bool destroying;
        internal bool IsDestroying => destroying;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            AddComponent<Transform>();
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            // Only this object's own behaviours get OnEnable or OnDisable, even disabled ones and
            // even under an inactive parent; Unity also notifies active children and skips
            // disabled or already inactive behaviours.
            foreach (var b in components.OfType<Behaviour>().ToArray())
                EngineLoop.Call(b, value ? "OnEnable" : "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (c is Behaviour b)
            {
                // Awake runs even on an inactive object; Unity waits until the object is first
                // activated.
                EngineLoop.Call(b, "Awake");
                if (activeInHierarchy && b.enabled) EngineLoop.Call(b, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c != null && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c != null && c.GetType().Name == type);
        public T[] GetComponents<T>() => components.Where(c => c is T && c != null).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public static GameObject Find(string name)
        {
            string[] path = name.Split('/');
            GameObject root = All.FirstOrDefault(g => g != null && g.activeInHierarchy && g.name == path[0] && (path.Length == 1 || g.transform.parent == null));
            if (root == null || path.Length == 1) return root;
            Transform found = root.transform.Find(string.Join("/", path.Skip(1)));
            return found != null && found.gameObject.activeInHierarchy ? found.gameObject : null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is empty rather than a sphere or capsule.
            go.AddComponent<MeshFilter>().mesh = new Mesh();
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag };
            copy.activeSelfValue = activeSelfValue;
            Transform src = transform;
            copy.transform.localPosition = src.localPosition;
            copy.transform.localRotation = src.localRotation;
            copy.transform.localScale = src.localScale;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component c in components.Skip(1))
            {
                // A memberwise copy, so a field that pointed to an object inside the original
                // hierarchy still points there; Unity remaps such references to the copy.
                var cc = (Component)c.CloneMembers();
                cc.owner = copy;
                copy.components.Add(cc);
                // Awake runs but OnEnable does not, unlike Unity for an active copy.
                if (cc is Behaviour b) EngineLoop.Call(b, "Awake");
            }
            foreach (Transform child in src.children.ToArray()) child.gameObject.Clone(copy.transform);
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed || destroying) return;
            destroying = true;
            Transform t = transform;
            foreach (Transform child in t.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.Skip(1).Reverse().ToArray()) c.DestroyNow();
            t.SetParent(null);
            t.destroyed = true;
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.CompareTag(t);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public Component GetComponent(string type) => owner.GetComponent(type);
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>
        /// includeInactive is ignored, and parents are searched whether active or not; Unity's
        /// default skips inactive objects.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive) => transform.GetComponentInParent<T>();

        internal virtual object CloneMembers()
        {
            var copy = (Component)MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b)
            {
                if (b.enabled && owner != null && owner.activeInHierarchy) EngineLoop.Call(b, "OnDisable");
                EngineLoop.Call(b, "OnDestroy");
            }
            destroyed = true;
            owner?.components.Remove(this);
            // Destroying a Transform takes its whole GameObject with it; Unity refuses to destroy
            // a Transform.
            if (this is Transform && owner != null && !owner.destroyed && !owner.IsDestroying) owner.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        internal bool started;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (gameObject != null && gameObject.activeInHierarchy) EngineLoop.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
    }

    public class YieldInstruction { }

    /// <summary>Runs coroutines that yield null: each one goes on once a frame until it ends.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { routine = routine };
            // Whatever a routine yields, it resumes on the next Step, so WaitForSeconds or a
            // nested coroutine waits one frame only; Unity honours them.
            if (routine.MoveNext()) coroutines.Add(co);
            return co;
        }
        public void StopAllCoroutines() => coroutines.Clear();
    }

    /// <summary>
    /// Stand-in's own frame driver: the example and the tests call Step to run one frame
    /// (Start, Update, coroutines, LateUpdate, OnGUI) and advance Time.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<(float at, Object obj)> Delayed = new List<(float, Object)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Behaviour b, string method)
        {
            var key = (b.GetType(), method);
            if (!methods.TryGetValue(key, out MethodInfo mi))
            {
                for (Type t = b.GetType(); t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = mi;
            }
            if (mi == null) return;
            object result;
            try
            {
                result = mi.Invoke(b, null);
            }
            catch (TargetInvocationException ex)
            {
                // As in the engine, an exception in a message is logged and the frame goes on.
                Debug.LogException(ex.InnerException);
                return;
            }
            if (result is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
        }

        private static void RunCoroutines(MonoBehaviour mb)
        {
            foreach (Coroutine co in mb.coroutines.ToArray())
                if (!mb.destroyed && !co.routine.MoveNext()) mb.coroutines.Remove(co);
        }

        /// <summary>Runs one frame of deltaTime seconds over every live object.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            InputSystem.InputControl.BeginFrame();
            var behaviours = GameObject.All.ToArray()
                .Where(g => g != null && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<Behaviour>().ToArray()).ToList();
            foreach (var b in behaviours)
                if (b && b.enabled && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in behaviours) if (b && b.isActiveAndEnabled) Call(b, "Update");
            foreach (var b in behaviours)
                if (b is MonoBehaviour mb && mb && mb.isActiveAndEnabled) RunCoroutines(mb);
            foreach (var b in behaviours) if (b && b.isActiveAndEnabled) Call(b, "LateUpdate");
            GUI.LabelsThisFrame.Clear();
            // OnGUI runs once per Step; Unity calls it several times a frame, once per GUI event,
            // so LabelsThisFrame holds a single pass.
            foreach (var b in behaviours) if (b && b.isActiveAndEnabled) Call(b, "OnGUI");
            foreach (var d in Delayed.ToArray())
                if (d.at <= Time.time) { Delayed.Remove(d); Object.DestroyImmediate(d.obj); }
        }

        /// <summary>Runs frames until seconds of game time have passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += deltaTime) Step(deltaTime);
        }

        /// <summary>Destroys every object but those kept with DontDestroyOnLoad, as a scene unload would.</summary>
        public static void Clear()
        {
            foreach (GameObject go in GameObject.All.ToArray()) if (go.transform.parent == null && !go.keepOnLoad) go.DestroyNow();
            Delayed.Clear();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetSiblingIndex(int index)
        {
            if (parentValue == null) return;
            parentValue.children.Remove(this);
            parentValue.children.Insert(Math.Min(index, parentValue.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale;
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        private static void Collect<T>(Transform t, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform c in t.children.ToArray()) Collect(c, list, includeInactive);
        }
        internal T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t.parentValue)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Always at the origin with sizeDelta as its size; Unity's rect also depends on anchors
        /// and pivot.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }
}
