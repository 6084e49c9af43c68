// Stand-in for the Unity engine: only the members that src/ calls, and the few calls (marked "start") that
// example/ needs to play the engine's part. No rendering, physics or sound device.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using NQuaternion = System.Numerics.Quaternion;
using NVector3 = System.Numerics.Vector3;

namespace UnityEngine
{
    /// <summary>Start: loads a new empty scene and plays frames; runs the life cycle of the scene's objects.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Routine> routines = new List<Routine>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        private static int frame;

        internal sealed class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public int frame;
            public float time;
        }

        public static void NewScene()
        {
            objects.Clear();
            routines.Clear();
            frame = 0;
            Time.time = 0f;
            Resources.assets.Clear();
            AudioSource.played.Clear();
            AI.NavMesh.areas.Clear();
        }

        public static void Frame(float deltaTime)
        {
            frame++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy)
                    continue;
                foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (!b.started)
                    {
                        b.started = true;
                        Call(b, "Start");
                    }
                    Call(b, "Update");
                }
            }
            foreach (Routine r in routines.ToArray())
            {
                if (r.owner.gameObject.destroyed)
                    routines.Remove(r);
                else if (frame >= r.frame && Time.time >= r.time)
                {
                    routines.Remove(r);
                    Run(r);
                }
            }
        }

        /// <summary>Steps a coroutine to its next yield and sets when it resumes.</summary>
        internal static void Run(Routine r)
        {
            if (!r.body.MoveNext())
                return;
            r.frame = frame + 1;
            // Any yield but WaitForSeconds resumes on the next frame, WaitForEndOfFrame included;
            // Unity resumes WaitForEndOfFrame at the end of the same frame.
            r.time = r.body.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            routines.Add(r);
        }

        /// <summary>The method of that name and parameter count, private ones of base classes included.</summary>
        internal static MethodInfo Method(Type type, string name, int count)
        {
            if (!methods.TryGetValue((type, name, count), out MethodInfo found))
            {
                for (Type t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == count);
                methods[(type, name, count)] = found;
            }
            return found;
        }

        internal static void Call(object target, string name, params object[] args)
        {
            Method(target.GetType(), name, args.Length)?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        /// <summary>Sends a message to every object active in the scene.</summary>
        internal static void Broadcast(string name, object value)
        {
            foreach (GameObject go in objects.ToArray())
                if (go.activeInHierarchy)
                    go.SendMessage(name, value);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame { }

    public class Object
    {
        public string name;

        /// <summary>Clones the whole object of original, children and components, pointing references to its parts at the clone's.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = Copy(original as GameObject ?? (original as Component).gameObject, map);
            foreach (MonoBehaviour b in map.Values.OfType<MonoBehaviour>())
                for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(b) is Object part && map.TryGetValue(part, out Object mapped))
                            f.SetValue(b, mapped);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.Wake();
            return (T)map[original];
        }

        private static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            // The clone keeps the source's name, whereas Unity appends "(Clone)".
            GameObject go = new GameObject(source.name) { active = source.activeSelf };
            map[source] = go;
            foreach (Component c in source.components)
            {
                if (c is Transform t)
                {
                    map[t] = go.transform;
                    go.transform.position = t.position;
                    go.transform.rotation = t.rotation;
                    continue;
                }
                Component copy = (Component)c.MemberwiseClone();
                if (copy is MonoBehaviour b)
                    b.awoken = b.started = false;
                map[c] = go.Attach(copy);
            }
            foreach (Transform child in source.transform.children)
                Copy(child.gameObject, map).transform.Parent(go.transform);
            return go;
        }

        /// <summary>
        /// The object is removed at once, whereas Unity destroys it only after the current frame's
        /// updates.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            obj.transform.Parent(null);
            obj.Remove();
        }

        /// <summary>Start: the components of type T in the scene.</summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false)
        {
            return Engine.objects.Where(go => includeInactive || go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool destroyed;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            Engine.objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = (T)Attach(new T());
            Wake();
            return c;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            active = value;
            Wake();
        }

        /// <summary>
        /// A message that no component takes is dropped silently; Unity's default logs an error for
        /// it.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (Component c in components.ToArray())
                Engine.Call(c, methodName, value);
        }

        /// <summary>Awake, the first time each behaviour is active in the hierarchy.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy)
                return;
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().ToArray())
            {
                if (!b.awoken)
                {
                    b.awoken = true;
                    Engine.Call(b, "Awake");
                }
            }
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.Wake();
        }

        internal void Remove()
        {
            destroyed = true;
            Engine.objects.Remove(this);
            foreach (Transform child in transform.children)
                child.gameObject.Remove();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;
        internal bool started;

        public void StartCoroutine(IEnumerator routine)
        {
            Engine.Run(new Engine.Routine { owner = this, body = routine });
        }
    }

    /// <summary>Keeps world position and rotation: a parent moving does not move its children.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and world position always stays; with false, Unity keeps
        /// the local position instead.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Parent(parent);
            gameObject.Wake();
        }

        internal void Parent(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            parent?.children.Add(this);
        }
    }

    public class Collider : Component { }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    public class Camera : Component
    {
        public Color backgroundColor;
        /// <summary>
        /// This takes the first camera in the scene; Unity takes the first enabled one tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public class AudioClip : Object { }

    public class AudioSource : Component
    {
        /// <summary>Start: what was played, with no device to play it on.</summary>
        public static readonly List<(AudioClip clip, Vector3 position)> played = new List<(AudioClip, Vector3)>();

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
            played.Add((clip, position));
        }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>Start: adds an asset under a path.</summary>
        public static void Add(string path, Object asset)
        {
            assets[path] = asset;
        }

        public static T Load<T>(string path) where T : Object
        {
            return assets.TryGetValue(path, out Object asset) ? asset as T : null;
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj)
        {
            return JsonSerializer.Serialize(obj, obj.GetType(), options);
        }

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, options);
        }
    }

    public static class Mathf
    {
        public const float Infinity = float.PositiveInfinity;

        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static float Range(float min, float max)
        {
            // max is never returned, whereas Unity's float Range can return it.
            return min + (float)random.NextDouble() * (max - min);
        }

        public static int Range(int min, int max)
        {
            return random.Next(min, max);
        }

        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return a + (b - a) * Math.Clamp(t, 0f, 1f);
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            float distance = Distance(current, target);
            return distance <= maxDistanceDelta ? target : current + (target - current) * (maxDistanceDelta / distance);
        }

        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        private Quaternion(NQuaternion q)
        {
            x = q.X;
            y = q.Y;
            z = q.Z;
            w = q.W;
        }

        private NQuaternion Numerics => new NQuaternion(x, y, z, w);

        public static Quaternion identity => new Quaternion(NQuaternion.Identity);

        /// <summary>Degrees; z first, then x, then y, as the engine turns.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            const float rad = MathF.PI / 180f;
            return new Quaternion(NQuaternion.CreateFromYawPitchRoll(y * rad, x * rad, z * rad));
        }

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(NQuaternion.Inverse(q.Numerics));

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            NVector3 r = NVector3.Transform(new NVector3(v.x, v.y, v.z), q.Numerics);
            return new Vector3(r.X, r.Y, r.Z);
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 extents => size * 0.5f;

        public void Encapsulate(Vector3 point)
        {
            Vector3 min = center - extents, max = center + extents;
            min = new Vector3(Math.Min(min.x, point.x), Math.Min(min.y, point.y), Math.Min(min.z, point.z));
            max = new Vector3(Math.Max(max.x, point.x), Math.Max(max.y, point.y), Math.Max(max.z, point.z));
            center = (min + max) * 0.5f;
            size = max - min;
        }

        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 min = center - extents, max = center + extents;
            return new Vector3(Math.Clamp(point.x, min.x, max.x), Math.Clamp(point.y, min.y, max.y), Math.Clamp(point.z, min.z, max.z));
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    /// <summary>The walkable area is flat boxes that the start adds.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<Bounds> areas = new List<Bounds>();

        /// <summary>Start: adds a walkable box.</summary>
        public static void AddArea(Bounds box)
        {
            areas.Add(box);
        }

        /// <summary>
        /// areaMask is ignored, whereas Unity samples only the areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit();
            bool found = false;
            foreach (Bounds area in areas)
            {
                Vector3 point = area.ClosestPoint(sourcePosition);
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance <= maxDistance && (!found || distance < Vector3.Distance(hit.position, sourcePosition)))
                {
                    hit.position = point;
                    found = true;
                }
            }
            return found;
        }
    }
}
