// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI), not Unity itself: only the types and
// members that src/ and the host example call. Vector and rotation math, the transform tree, GameObjects
// with components, Instantiate, Destroy and Time are real; Engine.Step plays Unity's frame loop
// (FixedUpdate, Update, LateUpdate). Rendering, physics and animation are not rebuilt: those parts keep
// the values they are given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n)
        {
            float s = Dot(n, n);
            return s < 1e-12f ? v : v - n * (Dot(v, n) / s);
        }
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = MathF.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            return d < 1e-15f ? 0f : MathF.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object o) => o is Quaternion q && q == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            return n < 1e-12f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            if (n == Vector3.zero) return identity;
            float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(h));
        }

        // Unity's order: roll about z, then pitch about x, then yaw about y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = this * Vector3.forward, u = this * Vector3.up, r = this * Vector3.right;
                float ex = MathF.Asin(Mathf.Clamp(-f.y, -1f, 1f)), ey, ez;
                if (MathF.Abs(f.y) > 0.9999f) { ey = MathF.Atan2(-r.z, r.x); ez = 0f; }
                else { ey = MathF.Atan2(f.x, f.z); ez = MathF.Atan2(r.y, u.y); }
                return new Vector3(Mathf.Repeat(ex * Mathf.Rad2Deg, 360f), Mathf.Repeat(ey * Mathf.Rad2Deg, 360f), Mathf.Repeat(ez * Mathf.Rad2Deg, 360f));
            }
        }

        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized;
            if (f == Vector3.zero) return identity;
            return Euler(MathF.Asin(Mathf.Clamp(-f.y, -1f, 1f)) * Mathf.Rad2Deg, MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0f);
        }

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 axis = Vector3.Cross(from, to);
            float angle = Vector3.Angle(from, to);
            if (axis.sqrMagnitude > 1e-12f) return AngleAxis(angle, axis);
            if (angle < 90f) return identity;
            Vector3 side = Vector3.Cross(from, Vector3.right);
            return AngleAxis(180f, side.sqrMagnitude > 1e-12f ? side : Vector3.Cross(from, Vector3.up));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float d = Dot(a, b);
            if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            float wa = 1f - t, wb = t;
            if (d < 0.9995f)
            {
                float th = MathF.Acos(d), s = MathF.Sin(th);
                wa = MathF.Sin((1f - t) * th) / s;
                wb = MathF.Sin(t * th) / s;
            }
            var q = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float n = MathF.Sqrt(Dot(q, q));
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Asin(float f) => MathF.Asin(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Exp(float f) => MathF.Exp(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static float MoveTowards(float current, float target, float maxDelta)
            => Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
        public static float DeltaAngle(float current, float target)
        {
            float d = Repeat(target - current, 360f);
            return d > 180f ? d - 360f : d;
        }
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    public static class Random
    {
        /// <summary>
        /// Seeded through System.Random, so a given seed gives a different sequence here than
        /// Unity's own generator gives after the same InitState.
        /// </summary>
        static System.Random rng = new System.Random();
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, so value lies in [0, 1) here and the float Range never
        /// reaches max, while Unity's Random.value and float Range can return their upper bound.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + value * (max - min);
        public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Step sets this to the frame's dt and sends FixedUpdate with it too; unlike Unity there
        /// is no separate fixed timestep, so FixedUpdate runs exactly once per Step whatever dt is.
        /// </summary>
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning] " + message);
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();
        /// <summary>
        /// Nothing ever fills values, so this stub always returns defaultValue, unlike Unity, which
        /// returns what was saved under the key.
        /// </summary>
        public static string GetString(string key, string defaultValue) => values.TryGetValue(key, out string v) ? v : defaultValue;
    }

    public enum KeyCode
    {
        /// <summary>
        /// Apart from None, the numeric values of these members do not match Unity's KeyCode
        /// values, so casts to and from int give other keys than in Unity.
        /// </summary>
        None, Space, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, Tab, Mouse0, Mouse1,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public enum HumanBodyBones
    {
        Spine, LeftUpperLeg, LeftLowerLeg, LeftFoot, RightUpperLeg, RightLowerLeg, RightFoot,
        LeftUpperArm, LeftLowerArm, LeftHand, RightUpperArm, RightLowerArm, RightHand
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            lo = new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
            hi = new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    /// <summary>
    /// Like Unity's, a destroyed object compares equal to null and tests false.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        static bool Gone(Object o) => (object)o == null || o.destroyed;
        public static implicit operator bool(Object o) => !Gone(o);
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroy acts at once here, and the object already compares equal to null when this
        /// returns; Unity defers the destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Gone(o)) return;
            if (o is GameObject g) g.DestroyTree();
            else if (o is Component c) c.gameObject.Remove(c);
            else o.destroyed = true;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject g = Clone(original, null);
            g.transform.position = position;
            g.transform.rotation = rotation;
            Engine.AwakeTree(g);
            return g;
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject g = Clone(original, parent);
            Engine.AwakeTree(g);
            return g;
        }

        // Copies the tree and every public field of its components; references inside the tree point
        // at the copies, and [Serializable] data classes and lists are copied too, as Unity does.
        static GameObject Clone(GameObject src, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            GameObject Copy(GameObject s)
            {
                var g = new GameObject(s.name) { active = false };
                map[s] = g;
                map[s.transform] = g.transform;
                g.transform.localPosition = s.transform.localPosition;
                g.transform.localRotation = s.transform.localRotation;
                g.transform.localScale = s.transform.localScale;
                foreach (Component c in s.comps)
                {
                    if (c is Transform) continue;
                    Component n = g.AddComponent(c.GetType());
                    map[c] = n;
                    pairs.Add((c, n));
                }
                foreach (Transform ch in s.transform.children)
                {
                    GameObject cg = Copy(ch.gameObject);
                    cg.transform.SetParent(g.transform, false);
                    cg.active = ch.gameObject.active;
                }
                return g;
            }
            GameObject root = Copy(src);
            root.name = src.name + "(Clone)";
            foreach ((Component s, Component n) in pairs)
                for (Type t = s.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        f.SetValue(n, CopyValue(f.GetValue(s), map));
            if (parent) root.transform.SetParent(parent, false);
            root.active = src.active;
            return root;
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object) return map.TryGetValue(v, out object m) ? m : v;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                for (int i = 0; i < c.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map), i);
                return c;
            }
            if (v is IList list)
            {
                var c = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in list) c.Add(CopyValue(e, map));
                return c;
            }
            // Only [Serializable] classes from this assembly are copied; any other class is shared
            // by reference between original and clone, where Unity would copy a serializable class
            // from any assembly.
            if (!v.GetType().IsDefined(typeof(SerializableAttribute), false) || v.GetType().Assembly != typeof(Object).Assembly) return v;
            object copy = Activator.CreateInstance(v.GetType(), true);
            foreach (FieldInfo f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                f.SetValue(copy, CopyValue(f.GetValue(v), map));
            return copy;
        }
    }

    public sealed class Sprite : Object { }
    public sealed class Material : Object { }
    public sealed class Mesh : Object { public Bounds bounds; }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour { internal bool awoken; }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool active = true;
        public Transform transform { get; }

        public GameObject(string name = "")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            comps.Add(transform);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) Engine.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            comps.Add(c);
            if (c is MonoBehaviour m) Engine.Register(m);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in comps) if (c is T t && !c.destroyed) return t;
            return null;
        }

        public T GetComponentInChildren<T>() where T : class
        {
            // Passing true means inactive children are searched too, unlike Unity, whose
            // GetComponentInChildren with no argument skips inactive objects.
            T[] all = GetComponentsInChildren<T>(true);
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var res = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                foreach (Component c in g.comps) if (c is T t && !c.destroyed) res.Add(t);
                foreach (Transform ch in g.transform.children) Walk(ch.gameObject);
            }
            Walk(this);
            return res.ToArray();
        }

        internal void Remove(Component c)
        {
            if (c is MonoBehaviour m) Engine.Unregister(m);
            c.destroyed = true;
            comps.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (Transform ch in transform.children.ToArray()) ch.gameObject.DestroyTree();
            foreach (Component c in comps.ToArray()) if (c is MonoBehaviour m) Engine.Unregister(m);
            foreach (Component c in comps) c.destroyed = true;
            destroyed = true;
            transform.SetParent(null, false);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (p != null && gameObject.activeInHierarchy) Engine.AwakeTree(gameObject);
        }

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0f ? 0f : l.x / s.x, s.y == 0f ? 0f : l.y / s.y, s.z == 0f ? 0f : l.z / s.z);
        }

        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        /// <summary>
        /// Only direct children whose name matches exactly are searched; a path such as "a/b",
        /// which Unity's Find follows, finds nothing here.
        /// </summary>
        public Transform Find(string n) => children.Find(c => c.name == n);
    }

    public sealed class Rigidbody : Component
    {
        public bool useGravity = true;
        public Vector3 linearVelocity, angularVelocity;
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public class Renderer : Component { public Material[] sharedMaterials = new Material[0]; }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }

    public sealed class Animator : Behaviour
    {
        public bool isHuman;
        /// <summary>
        /// Always null in this stub, even when isHuman is set; Unity returns the mapped bone for a
        /// humanoid avatar.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
    }

    /// <summary>
    /// The frame loop that Unity runs: each Step advances Time, then sends FixedUpdate, Update and
    /// LateUpdate to every awake, enabled behaviour that is active in the hierarchy.
    /// </summary>
    public static class Engine
    {
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(MonoBehaviour m)
        {
            live.Add(m);
            if (m.gameObject.activeInHierarchy) Awake(m);
        }

        internal static void Unregister(MonoBehaviour m)
        {
            if (m.awoken && !m.destroyed) Send(m, "OnDestroy");
            live.Remove(m);
        }

        internal static void AwakeTree(GameObject g)
        {
            foreach (MonoBehaviour m in g.GetComponentsInChildren<MonoBehaviour>(false)) Awake(m);
        }

        static void Awake(MonoBehaviour m)
        {
            if (m.awoken) return;
            m.awoken = true;
            Send(m, "Awake");
        }

        static void Send(MonoBehaviour m, string message)
        {
            Type type = m.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo mi))
            {
                for (Type t = type; mi == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    mi = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = mi;
            }
            // An exception thrown inside a message is rethrown to the caller of Step, which stops
            // the rest of that frame; Unity logs it and goes on to the next behaviour.
            try { mi?.Invoke(m, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        /// <summary>
        /// Advances the game by one frame of dt seconds.
        /// </summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            // Only Awake, these three update messages and OnDestroy are ever sent; Start, OnEnable
            // and OnDisable, which Unity also sends, never run here.
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (MonoBehaviour m in live.ToArray())
                    if (m && m.awoken && m.enabled && m.gameObject.activeInHierarchy) Send(m, message);
        }

        /// <summary>
        /// Unloads the scene: every object that holds a behaviour is destroyed. Time goes on.
        /// </summary>
        public static void Reset()
        {
            foreach (MonoBehaviour m in live.ToArray())
            {
                Transform t = m.transform;
                while (t.parent != null) t = t.parent;
                Object.Destroy(t.gameObject);
            }
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Plain classes here, not components as Unity's UI Image and Text are, so AddComponent and
    /// GetComponent cannot reach them.
    /// </summary>
    public sealed class Image { public Sprite overrideSprite; }
    public sealed class Text { public string text = ""; }
}
