// Stand-in for Unity's object model: GameObjects, components, transforms, physics, camera, input and the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, LeftControl, Mouse0, Mouse1, Mouse2
    }

    public class Object
    {
        static int nextId;
        internal readonly int id = ++nextId;
        internal bool destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        /// <summary>
        /// In this stub destruction happens at once, so the object compares equal to null straight
        /// after the call, unlike Unity, which delays the actual destruction until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go) DestroyTree(go);
            else if (obj is Transform) Console.Error.WriteLine("Cannot destroy a Transform.");
            else if (obj is Component c)
            {
                if (c is MonoBehaviour) Messages.Send(c, "OnDestroy");
                c.gameObject?.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        static void DestroyTree(GameObject root)
        {
            if (root.dying) return;
            var tree = new List<GameObject>();
            Collect(root, tree);
            foreach (var g in tree) g.dying = true;
            foreach (var g in tree)
                foreach (var c in g.components.ToArray())
                    if (c is MonoBehaviour && !c.destroyed) Messages.Send(c, "OnDestroy");
            var t = root.transform;
            t._parent?.children.Remove(t);
            t._parent = null;
            foreach (var g in tree)
            {
                g.destroyed = true;
                foreach (var c in g.components) c.destroyed = true;
                GameObject.all.Remove(g);
            }
        }

        static void Collect(GameObject g, List<GameObject> into)
        {
            into.Add(g);
            foreach (var ch in g.transform.children) Collect(ch.gameObject, into);
        }

        /// <summary>
        /// In this stub any object marks the root of its hierarchy as persistent, unlike Unity,
        /// which only accepts root objects (or components on them) and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.persistent = true;
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (var go in GameObject.all)
            {
                if (!go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                found.AddRange(go.components.Where(type.IsInstanceOfType));
            }
            return found.OrderBy(o => o.id).ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent, dying;
        bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);
        /// <summary>
        /// In this stub only the flag changes; no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // In this stub only Awake is sent; OnEnable and Start are never called, unlike Unity.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour) Messages.Send(c, "Awake");
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Walk(this, includeInactive, list);
            return list.ToArray();
        }

        static void Walk<T>(GameObject g, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            into.AddRange(g.components.OfType<T>());
            foreach (var ch in g.transform.children) Walk(ch.gameObject, includeInactive, into);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            for (var a = p; a != null; a = a._parent)
                if (a == this) return; // would create a cycle
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            // In this stub world position and rotation ignore localScale, unlike Unity, where a
            // parent's scale also changes a child's world position.
            get => _parent == null ? localPosition : _parent.rotation * localPosition + _parent.position;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { rotation = rot; position = pos; }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
    }

    public class Renderer : Component { public bool enabled { get; set; } = true; }
    public class MeshRenderer : Renderer { }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public class Collider : Component { public bool enabled { get; set; } = true; }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Raycast(ray.origin, ray.direction, out hit, maxDistance);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0) return false;
            double best = maxDistance;
            bool any = false;
            foreach (var go in GameObject.all)
            {
                if (!go.activeInHierarchy) continue;
                foreach (var box in go.components.OfType<BoxCollider>())
                {
                    if (!box.enabled) continue;
                    Quaternion rot = go.transform.rotation, inv = Quaternion.Inverse(rot);
                    // In this stub only BoxColliders can be hit, and the box ignores the
                    // transform's scale, unlike Unity, which scales the box by the object's scale.
                    Vector3 o = inv * (origin - (go.transform.position + rot * box.center)), d = inv * dir, h = box.size * 0.5f;
                    if (HitBox(o, d, h, out double t, out Vector3 n) && t <= best)
                    {
                        best = t; any = true;
                        hit = new RaycastHit { point = origin + dir * (float)t, normal = (rot * n).normalized, distance = (float)t, collider = box };
                    }
                }
            }
            return any;
        }

        static double C(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        // Slab test in the box's local frame; a ray starting inside the box misses it.
        static bool HitBox(Vector3 o, Vector3 d, Vector3 h, out double tHit, out Vector3 normal)
        {
            tHit = double.NegativeInfinity; normal = default;
            double tFar = double.PositiveInfinity;
            int axis = -1;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                double oi = C(o, i), di = C(d, i), hi = Math.Abs(C(h, i));
                if (Math.Abs(oi) > hi) inside = false;
                if (Math.Abs(di) < 1e-12) { if (Math.Abs(oi) > hi) return false; continue; }
                double t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tHit) { tHit = t1; axis = i; }
                tFar = Math.Min(tFar, t2);
            }
            if (inside || axis < 0 || tHit > tFar || tHit < 0) return false;
            float s = C(d, axis) > 0 ? -1 : 1;
            normal = axis == 0 ? new Vector3(s, 0, 0) : axis == 1 ? new Vector3(0, s, 0) : new Vector3(0, 0, s);
            return true;
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.all)
                    if (go.tag == "MainCamera" && go.activeInHierarchy)
                        foreach (var c in go.components)
                            if (c is Camera cam && cam.enabled) return cam;
                return null;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float aspect => Screen.width / (float)Screen.height;
        float TanHalf => MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);

        public Ray ScreenPointToRay(Vector3 p)
        {
            float nx = p.x / Screen.width * 2 - 1, ny = p.y / Screen.height * 2 - 1;
            var local = new Vector3(nx * TanHalf * aspect, ny * TanHalf, 1);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        static HashSet<KeyCode> held = new HashSet<KeyCode>(), prev = new HashSet<KeyCode>();
        static float mouseX, mouseY;
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => held.Contains(k) && !prev.Contains(k);
        public static float GetAxis(string axis) => axis == "Mouse X" ? mouseX : axis == "Mouse Y" ? mouseY : 0f;
        // The game locks the cursor at the centre of the screen.
        public static Vector3 mousePosition => new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
        public static void SetFrame(IEnumerable<KeyCode> keys, float mouseX, float mouseY)
        {
            prev = held;
            held = new HashSet<KeyCode>(keys ?? Enumerable.Empty<KeyCode>());
            Input.mouseX = mouseX; Input.mouseY = mouseY;
        }
    }

    // Finds and invokes parameterless engine messages by name (private ones and base-class ones too).
    static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, F, null, Type.EmptyTypes, null);
            return cache[(type, name)] = m;
        }

        internal static void Send(Component c, string name)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e;
                Console.Error.WriteLine($"{inner.GetType().FullName}: {inner.Message}\n{inner.StackTrace}");
            }
        }
    }

    public static class EngineLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Phase("Update");
            // In this stub non-kinematic bodies just move by velocity once per frame between
            // Update and LateUpdate, with no gravity, collisions or angular velocity, unlike
            // Unity's FixedUpdate physics.
            foreach (var go in GameObject.all.ToArray())
                if (go.activeInHierarchy)
                    foreach (var rb in go.components.OfType<Rigidbody>())
                        if (!rb.isKinematic) go.transform.position += rb.velocity * deltaTime;
            Phase("LateUpdate");
        }

        static void Phase(string message)
        {
            foreach (var go in GameObject.all.Where(g => g.activeInHierarchy).ToArray())
                foreach (var c in go.components.ToArray())
                    if (!go.destroyed && go.activeInHierarchy && !c.destroyed && c is MonoBehaviour mb && mb.enabled)
                        Messages.Send(c, message);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>
        /// In this stub no scene is loaded and non-persistent root objects are destroyed at once,
        /// unlike Unity, which finishes the load in a later frame.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var go in GameObject.all.Where(g => g.transform.parent == null && !g.persistent).ToArray())
                Object.Destroy(go);
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour { public string text { get; set; } }
}
