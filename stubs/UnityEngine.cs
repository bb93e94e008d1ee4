// Stand-in for the UnityEngine members that main.cs, the plug-in stand-ins and example/ call, with
// the player loop that runs them. It is not the engine: nothing is drawn or heard, and bodies do not
// collide with each other.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude { get { return x * x + y * y; } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object o) { return o is Vector3 && this == (Vector3)o; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode(); }
        public override string ToString() { return string.Format("({0:0.0}, {1:0.0}, {2:0.0})", x, y, z); }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return a + (b - a) * Math.Max(0, Math.Min(1, t));
        }
        // A critically damped spring over one frame of Time.deltaTime.
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 velocity, float smoothTime)
        {
            // Unlike Unity's SmoothDamp, this has no maxSpeed and no check that stops the result
            // overshooting the target.
            float omega = 2 / Math.Max(0.0001f, smoothTime);
            float x = omega * Time.deltaTime;
            float decay = 1 / (1 + x + 0.48f * x * x + 0.235f * x * x * x);
            Vector3 change = current - target;
            Vector3 temp = (velocity + change * omega) * Time.deltaTime;
            velocity = (velocity - temp * omega) * decay;
            return target + (change + temp) * decay;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }
        static Quaternion axis(float deg, float ax, float ay, float az)
        {
            double h = deg * Math.PI / 360;
            float s = (float)Math.Sin(h);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(h));
        }
        // Turns about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
        {
            return axis(y, 0, 1, 0) * axis(x, 1, 0, 0) * axis(z, 0, 0, 1);
        }
        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                                  a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                                  a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                                  a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Abs(float f) { return Math.Abs(f); }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction * (1 / direction.magnitude);
        }
        public Vector3 GetPoint(float d) { return origin + direction * d; }
    }

    public struct RaycastHit
    {
    }

    public class GameObject
    {
        internal static List<GameObject> all = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        public string name;
        public Transform transform;
        public int layer;
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            all.Add(this);
        }
        /// <summary>
        /// Only the flag changes here; Unity would also call OnEnable or OnDisable on the object's
        /// scripts.
        /// </summary>
        public void SetActive(bool b) { activeSelf = b; }
        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        public Rigidbody rigidbody { get { return GetComponent<Rigidbody>(); } }
        public T AddComponent<T>() where T : Component, new()
        {
            return (T)AddComponent(typeof(T));
        }
        public Component AddComponent(Type type)
        {
            // Unity calls Awake here for an active object, whereas this stub leaves Awake to the
            // next Step.
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            return c;
        }
        public T GetComponent<T>() where T : Component
        {
            foreach(Component c in components) {
                if(c is T) {
                    return (T)c;
                }
            }
            return null;
        }
        public static GameObject Find(string name)
        {
            // Compares the whole name, so unlike Unity a path with slashes is not followed through
            // the hierarchy.
            return all.Find(o => o.name == name && o.activeInHierarchy);
        }
    }

    public class Component
    {
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
    }

    public class Transform : Component
    {
        Transform _parent;
        List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get { return _parent; }
            set {
                if(_parent != null) {
                    _parent.children.Remove(this);
                }
                _parent = value;
                if(value != null) {
                    value.children.Add(this);
                }
            }
        }
        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + parent.rotation * localPosition; }
            set { localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position); }
        }
        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }
        public Transform FindChild(string name) { return Find(name); }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach(string part in path.Split('/')) {
                t = t.children.Find(c => c.gameObject.name == part);
                if(t == null) {
                    return null;
                }
            }
            return t;
        }
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal string name;
        internal object owner;
        internal bool done;
    }

    public class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public Coroutine StartCoroutine(string methodName)
        {
            Coroutine c = new Coroutine { routine = (IEnumerator)PlayerLoop.call(this, methodName), name = methodName, owner = this };
            PlayerLoop.coroutines.Add(c);
            PlayerLoop.resume(c);
            return c;
        }
        public void StopCoroutine(string methodName)
        {
            foreach(Coroutine c in PlayerLoop.coroutines) {
                if(c.owner == this && c.name == methodName) {
                    c.done = true;
                }
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1, drag;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public void AddForce(Vector3 force) { velocity = velocity + force * (Time.fixedDeltaTime / mass); }
    }

    // A sphere about its object's position.
    public class SphereCollider : Component
    {
        public float radius = 0.5f;
    }

    public class MeshRenderer : Component
    {
        public bool enabled = true;
    }

    public class Camera : Component
    {
        /// <summary>
        /// Returns the first active camera whatever its tag; Unity returns the first enabled one
        /// tagged MainCamera.
        /// </summary>
        public static Camera main { get { return PlayerLoop.all<Camera>().Find(c => c.gameObject.activeInHierarchy); } }
    }

    public class AudioSource : Component
    {
        public float pitch = 1;
        public bool isPlaying;
        public void Play()
        {
            // isPlaying stays true until Stop, whereas in Unity it turns false when a non-looping
            // clip ends.
            isPlaying = true;
            Debug.Log("sound: " + gameObject.name);
        }
        public void Stop() { isPlaying = false; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            // The hit is left empty, unlike Unity, which fills in point, distance and collider;
            // only sphere colliders are tested.
            hit = new RaycastHit();
            Vector3 d = direction * (1 / direction.magnitude);
            foreach(SphereCollider s in PlayerLoop.all<SphereCollider>()) {
                if(!s.gameObject.activeInHierarchy || (layerMask & (1 << s.gameObject.layer)) == 0) {
                    continue;
                }
                Vector3 o = origin - s.transform.position;
                float b = o.x * d.x + o.y * d.y + o.z * d.z;
                float disc = b * b - o.sqrMagnitude + s.radius * s.radius;
                if(disc < 0) {
                    continue;
                }
                // As in Unity, a collider that the ray starts inside is not hit.
                float near = -b - (float)Math.Sqrt(disc);
                if(near >= 0 && near <= maxDistance) {
                    return true;
                }
            }
            return false;
        }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Here p1 and p2 are layers 1 and 2, which in Unity are built-in layers; user layers start
        /// at 8 there.
        /// </summary>
        static string[] names = { "Default", "p1", "p2" };
        public static int NameToLayer(string name) { return Array.IndexOf(names, name); }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame counts exactly 0.02 seconds, however long it really took; in Unity deltaTime
        /// is the measured frame time.
        /// </summary>
        public static float deltaTime { get { return fixedDeltaTime; } }
        public static float fixedDeltaTime { get { return 0.02f; } }
        public static float time { get { return PlayerLoop.frameCount * fixedDeltaTime; } }
        public static int frameCount { get { return PlayerLoop.frameCount; } }
    }

    public static class Random
    {
        static System.Random rnd = new System.Random();
        public static int Range(int min, int max) { return rnd.Next(min, max); }
        public static float value { get { return (float)rnd.NextDouble(); } }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Kept in memory only, so values are lost when the process ends; Unity stores them on
        /// disk.
        /// </summary>
        public static bool HasKey(string key) { return PlayerLoop.prefs.ContainsKey(key); }
        public static int GetInt(string key) { return HasKey(key) ? PlayerLoop.prefs[key] : 0; }
        public static void SetInt(string key, int value) { PlayerLoop.prefs[key] = value; }
    }

    public enum KeyCode { P }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return PlayerLoop.keys.Contains(key); }
        // The host's keyboard: the key counts as pressed on the next frame.
        public static void Press(KeyCode key) { PlayerLoop.keys.Add(key); }
    }

    public static class Application
    {
        public static void Quit() { PlayerLoop.quit = true; }
        public static void CaptureScreenshot(string file) { Debug.Log("screenshot asked for: " + file); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    // The engine's player loop: frames of Time.fixedDeltaTime, in real time for a player (Run) or one
    // by one for tests (Step).
    public static class PlayerLoop
    {
        internal static int frameCount;
        internal static bool quit;
        internal static HashSet<KeyCode> keys = new HashSet<KeyCode>();
        internal static Dictionary<string, int> prefs = new Dictionary<string, int>();
        internal static List<Coroutine> coroutines = new List<Coroutine>();

        internal static List<T> all<T>() where T : Component
        {
            List<T> list = new List<T>();
            foreach(GameObject o in GameObject.all.ToArray()) {
                foreach(Component c in o.components.ToArray()) {
                    if(c is T) {
                        list.Add((T)c);
                    }
                }
            }
            return list;
        }
        // Calls a script's method by name, private ones too, if it has one. As in Unity, a script's
        // exception is logged and the frame goes on.
        internal static object call(object o, string method, params object[] args)
        {
            MethodInfo m = o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try {
                return m == null ? null : m.Invoke(o, args);
            }
            catch(TargetInvocationException e) {
                Console.Error.WriteLine(e.InnerException);
                return null;
            }
        }
        internal static void resume(Coroutine c)
        {
            try {
                if(!c.routine.MoveNext()) {
                    c.done = true;
                }
            }
            catch(Exception e) {
                Console.Error.WriteLine(e);
                c.done = true;
            }
            if(c.routine.Current is WaitForSeconds) {
                c.routine = wait(((WaitForSeconds)c.routine.Current).seconds, c.routine);
            }
        }
        static IEnumerator wait(float seconds, IEnumerator rest)
        {
            float until = Time.time + seconds - 0.0001f;
            while(Time.time < until) {
                yield return null;
            }
            while(rest.MoveNext()) {
                yield return rest.Current;
            }
        }
        static bool due(Coroutine c)
        {
            Coroutine on = c.routine.Current as Coroutine;
            return on == null || on.done;
        }
        public static void Step()
        {
            frameCount++;
            List<MonoBehaviour> behaviours = all<MonoBehaviour>().FindAll(b => b.gameObject.activeInHierarchy);
            // Awake and Start run back to back on a script's first active frame; Unity runs Awake
            // when the component is added.
            foreach(MonoBehaviour b in behaviours.FindAll(b => !b.started)) {
                b.started = true;
                call(b, "Awake");
                call(b, "Start");
            }
            foreach(MonoBehaviour b in behaviours) {
                // Exactly one FixedUpdate runs per frame, where Unity runs zero or more depending
                // on elapsed time.
                call(b, "FixedUpdate");
            }
            // No gravity is applied, unlike a default Unity Rigidbody, and bodies on inactive
            // objects move too.
            foreach(Rigidbody r in all<Rigidbody>()) {
                r.position = r.position + r.velocity * Time.fixedDeltaTime;
                r.velocity = r.velocity * Math.Max(0, 1 - r.drag * Time.fixedDeltaTime);
            }
            foreach(MonoBehaviour b in behaviours) {
                call(b, "Update");
            }
            // Coroutines of scripts on inactive objects still resume here; Unity stops them when
            // the object is deactivated.
            foreach(Coroutine c in coroutines.ToArray()) {
                if(!c.done && due(c)) {
                    resume(c);
                }
            }
            coroutines.RemoveAll(c => c.done);
            keys.Clear();
        }
        // Runs frames in real time until Application.Quit; beforeFrame is the host's turn.
        public static void Run(Action beforeFrame)
        {
            DateTime next = DateTime.Now;
            while(!quit) {
                beforeFrame();
                Step();
                next = next.AddSeconds(Time.fixedDeltaTime);
                TimeSpan left = next - DateTime.Now;
                if(left > TimeSpan.Zero) {
                    Thread.Sleep(left);
                }
            }
        }
    }
}
