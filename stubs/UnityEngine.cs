// Stand-in for the Unity engine (UnityEngine): the maths types, game objects with components, the frame
// loop that calls Awake/Update/OnDestroy, Time, Random and SystemInfo. Written from what the plug-in and the
// other stand-ins call; it is not the engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 right => new Vector2(1f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => "(" + x.ToString("0.0") + ", " + y.ToString("0.0") + ", " + z.ToString("0.0") + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Degrees; applied about z, then x, then y, as the engine does.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        /// <summary>The rotation that turns forward (+z) onto the given direction, keeping +y up.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-8f) return identity;
            float yaw = (float)Math.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            float pitch = -(float)Math.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg;
            return Euler(pitch, yaw, 0f);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(u x v) + 2u x (u x v), u the vector part.
            float cx = q.y * v.z - q.z * v.y, cy = q.z * v.x - q.x * v.z, cz = q.x * v.y - q.y * v.x;
            float dx = q.y * cz - q.z * cy, dy = q.z * cx - q.x * cz, dz = q.x * cy - q.y * cx;
            return new Vector3(v.x + 2f * (q.w * cx + dx), v.y + 2f * (q.w * cy + dy), v.z + 2f * (q.w * cz + dz));
        }
    }

    public struct Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float f) => Math.Abs(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        /// <summary>
        /// An empty array throws here when values[0] is read, whereas Unity's Mathf.Max returns 0
        /// when it is given no values.
        /// </summary>
        public static int Max(params int[] values) { int m = values[0]; foreach (int v in values) m = Math.Max(m, v); return m; }
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;

        private static readonly int[] Perm = BuildPermutation();

        private static int[] BuildPermutation()
        {
            var rng = new System.Random(1);
            int[] p = new int[256];
            for (int i = 0; i < 256; i++) p[i] = i;
            for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); (p[i], p[j]) = (p[j], p[i]); }
            int[] doubled = new int[512];
            for (int i = 0; i < 512; i++) doubled[i] = p[i & 255];
            return doubled;
        }

        /// <summary>Gradient noise, roughly 0..1, smooth in both coordinates.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float xf = x - xi, yf = y - yi;
            int X = xi & 255, Y = yi & 255;
            float u = Fade(xf), v = Fade(yf);
            float n00 = Grad(Perm[Perm[X] + Y], xf, yf), n10 = Grad(Perm[Perm[X + 1] + Y], xf - 1f, yf);
            float n01 = Grad(Perm[Perm[X] + Y + 1], xf, yf - 1f), n11 = Grad(Perm[Perm[X + 1] + Y + 1], xf - 1f, yf - 1f);
            float n = LerpRaw(LerpRaw(n00, n10, u), LerpRaw(n01, n11, u), v);
            // The permutation is built once from a fixed seed of 1, so the numbers differ from
            // Unity's PerlinNoise at the same coordinates. The result is also clamped to 0..1,
            // whereas Unity's may fall slightly below 0 or rise slightly above 1.
            return Clamp01(n * 0.7071f + 0.5f);
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        private static float LerpRaw(float a, float b, float t) => a + (b - a) * t;

        private static float Grad(int hash, float x, float y)
        {
            switch (hash & 7)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x;
                case 5: return -x;
                case 6: return y;
                default: return -y;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        private static System.Random rng = new System.Random();

        /// <summary>
        /// Reseeding gives System.Random's sequence for that seed, not the sequence Unity's Random
        /// produces for the same seed.
        /// </summary>
        public static void InitState(int seed) { rng = new System.Random(seed); }
        /// <summary>
        /// NextDouble never returns 1, so value stays below 1 and Range stays below max. Unity's
        /// Random.value and float Random.Range can both return their upper bound.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public static class SystemInfo
    {
        /// <summary>The example is a host with a screen; a test may set Null to act as a headless server.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public class Object
    {
        private string objectName;
        internal bool destroyed;
        internal bool dying;

        public virtual string name { get => objectName; set => objectName = value; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.keepOnLoad = true;
        }

        public static void Destroy(Object target)
        {
            // Destruction happens at once, and OnDestroy runs inside this call. Unity instead
            // waits until after the current frame's Update loop before destroying the object.
            if (target is GameObject go) go.DestroyObject();
            else if (target is Component c && c.gameObject != null) c.gameObject.RemoveComponent(c);
        }

        /// <summary>A copy of the prefab: its components with their public fields, awake in order.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            var made = new List<Component>();
            foreach (Component source in original.components)
            {
                if (source is Transform) continue;
                Component c = copy.Create(source.GetType());
                // Only public instance fields are copied, and reference-typed values such as lists
                // are shared between the prefab and the clone. Unity also copies private fields
                // marked SerializeField, and it gives the clone its own copies of serialized lists
                // and arrays.
                foreach (FieldInfo f in source.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    f.SetValue(c, f.GetValue(source));
                made.Add(c);
            }
            foreach (Component c in made) if (!c.destroyed) copy.Awaken(c);
            return copy;
        }

        // Unity's comparison: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // Positions are kept in world space here, so worldPositionStays changes nothing.
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (gameObject.activeInHierarchy) gameObject.AwakenTree();
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }

        /// <summary>Moves the body every frame (horizontal motion; the character keeps it on the ground).</summary>
        public Vector3 linearVelocity { get; set; }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) AwakenTree();
        }

        public T AddComponent<T>() where T : Component
        {
            Component c = Create(typeof(T));
            if (activeInHierarchy) Awaken(c);
            return (T)c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }

        internal Component Create(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        internal void Awaken(Component c)
        {
            if (c.awoken) return;
            c.awoken = true;
            Engine.Send(c, "Awake");
        }

        internal void AwakenTree()
        {
            foreach (Component c in components.ToArray()) if (!c.destroyed) Awaken(c);
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeInHierarchy) child.gameObject.AwakenTree();
        }

        internal void RemoveComponent(Component c)
        {
            if (c.destroyed || c.dying) return;
            c.dying = true;
            // OnDestroy runs while the component still counts as alive; only afterwards does it equal null.
            if (c.awoken) Engine.Send(c, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyObject()
        {
            if (destroyed || dying) return;
            dying = true;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyObject();
            // Every OnDestroy runs while the object and its components still count as alive.
            Component[] parts = components.ToArray();
            foreach (Component c in parts)
                if (!(c is Transform) && !c.destroyed && c.awoken) Engine.Send(c, "OnDestroy");
            foreach (Component c in parts) c.destroyed = true;
            destroyed = true;
            all.Remove(this);
        }
    }

    /// <summary>
    /// The stand-in's frame loop (the engine's player loop): one Step advances Time and calls Update on
    /// every live MonoBehaviour of an active object, then moves rigidbodies by their velocity.
    /// </summary>
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            var behaviours = new List<MonoBehaviour>();
            foreach (GameObject go in all())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is MonoBehaviour mb) behaviours.Add(mb);
            // Only Update is sent here; Unity's player loop also calls Start before the first
            // Update, plus FixedUpdate and LateUpdate. Setup placed in Start therefore never runs
            // in this stub.
            foreach (MonoBehaviour mb in behaviours)
                if (!mb.destroyed && mb.awoken && mb.gameObject.activeInHierarchy) Send(mb, "Update");
            foreach (GameObject go in all())
            {
                Rigidbody body = go.activeInHierarchy ? go.GetComponent<Rigidbody>() : null;
                if (body != null) go.transform.position += body.linearVelocity * dt;
            }
        }

        /// <summary>Leaving a scene: every root object not kept with DontDestroyOnLoad is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in all())
                if (!go.destroyed && go.transform.parent == null && !go.keepOnLoad) go.DestroyObject();
        }

        private static GameObject[] all() => GameObject.all.ToArray();

        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(c, null);
            }
            catch (TargetInvocationException ex)
            {
                // The engine logs an exception thrown by a message and carries on.
                Console.Error.WriteLine(type.Name + "." + message + ": " + ex.InnerException);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null,
        Direct3D11,
        OpenGLCore,
        Vulkan
    }
}
