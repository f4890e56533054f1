// Stand-in for the Unity engine, a host program that can't run here: only what the plugin and the example call,
// with the engine rules the plugin relies on. A destroyed object equals null; Instantiate copies a hierarchy with
// its components and field values; the host drives a player loop (Awake, Start, Update, LateUpdate, Invoke);
// an asset bundle is read from the plugin's text placeholder, and what it holds is an asset, not in the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

#pragma warning disable 660, 661
namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// Only a GameObject can be copied here. Unity also accepts a Component and returns the
        /// matching component on the copy, but this stub throws ArgumentException for one.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (!(original is GameObject gameObject))
                throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var copy = gameObject.Copy(null, map);
            foreach (var pair in map)
                if (pair.Key is Component component && !(component is Transform))
                    for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (!field.IsNotSerialized)
                                field.SetValue(pair.Value, Remap(field.GetValue(component), map));
            copy.name = gameObject.name + "(Clone)";
            copy.EnterScene();
            return (T)(Object)copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original);
            (copy as GameObject).transform.position = position;
            (copy as GameObject).transform.rotation = rotation;
            return copy;
        }

        // References to objects inside the copied hierarchy point at their copies, as in Unity.
        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o)
                return map.TryGetValue(o, out var copy) ? copy : o;
            if (!(value is Array array))
                return value;
            array = (Array)array.Clone();
            for (int i = 0; i < array.Length; i++)
                array.SetValue(Remap(array.GetValue(i), map), i);
            return array;
        }

        /// <summary>
        /// The object dies at once here, and OnDestroy is never sent. Unity's Destroy waits until
        /// after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (var o in gameObject.Hierarchy().ToList())
                {
                    o.destroyed = true;
                    o.components.ForEach(c => c.destroyed = true);
                    PlayerLoop.objects.Remove(o);
                }
                gameObject.transform.parent?.children.Remove(gameObject.transform);
            }
            else if (obj is Component component)
            {
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
        }

        /// <summary>
        /// Only a GameObject is accepted here. Unity also accepts a component and keeps its
        /// GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).kept = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene, kept;
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = (Transform)Add(typeof(Transform));
            if (inScene)
                EnterScene();
        }

        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal IEnumerable<GameObject> Hierarchy() => new[] { this }.Concat(transform.children.SelectMany(t => t.gameObject.Hierarchy()));

        internal Component Add(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            // Awake is sent even if the object is inactive. Unity waits to send Awake to an
            // inactive object's components until the object is first activated.
            if (inScene)
                component.Send("Awake");
            return component;
        }

        internal GameObject Copy(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, false) { layer = layer, activeSelf = activeSelf };
            copy.transform.parent = parent;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            map[this] = copy;
            map[transform] = copy.transform;
            foreach (var component in components.Skip(1))
                map[component] = copy.Add(component.GetType());
            foreach (var child in transform.children)
                child.gameObject.Copy(copy.transform, map);
            return copy;
        }

        internal void EnterScene()
        {
            var all = Hierarchy().ToList();
            foreach (var o in all)
            {
                o.inScene = true;
                PlayerLoop.objects.Add(o);
            }
            foreach (var o in all)
                foreach (var component in o.components.ToList())
                    component.Send("Awake");
        }

        /// <summary>
        /// This only sets the flag. Unity also sends OnEnable or OnDisable, and Awake on first
        /// activation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)Add(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Inactive objects are searched too. Unity's default skips components on inactive
        /// GameObjects.
        /// </summary>
        public T GetComponentInChildren<T>() => Hierarchy().SelectMany(o => o.components).OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        // Calls the named method, private ones too, as Unity sends its messages; an exception is logged and the
        // frame goes on.
        internal void Send(string message)
        {
            if (!messages.TryGetValue((GetType(), message), out var method))
            {
                for (var type = GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(GetType(), message)] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(string.Join("\n", e.InnerException.ToString().Split('\n').Take(2)));
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field. In Unity, setting enabled sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
        [NonSerialized] internal bool started;
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time) => PlayerLoop.invokes.Add((this, methodName, Time.time + time));
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        // Setting the parent moves the child into the parent's hierarchy and keeps where it stands in the world.
        public Transform parent
        {
            get => parentTransform;
            set
            {
                var worldPosition = position;
                var worldRotation = rotation;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            // Scale is ignored here. In Unity, a parent's scale also scales the child's local
            // position.
            get => parent ? parent.position + parent.rotation * localPosition : localPosition;
            set => localPosition = parent ? Quaternion.Inverse(parent.rotation) * (value - parent.position) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - position;
            var flat = Math.Sqrt(d.x * d.x + d.z * d.z);
            rotation = Quaternion.Euler((float)(-Math.Atan2(d.y, flat) * Mathf.Rad2Deg), (float)(Math.Atan2(d.x, d.z) * Mathf.Rad2Deg), 0f);
        }
    }

    /// <summary>The engine's frame loop, which the host runs once per frame, and its scene.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(MonoBehaviour target, string method, float due)> invokes = new List<(MonoBehaviour, string, float)>();

        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var behaviours = objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<Behaviour>().Where(b => b.enabled).ToList();
            foreach (var behaviour in behaviours.Where(b => !b.started).ToList())
                if (Live(behaviour))
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
            foreach (var behaviour in behaviours.Where(Live))
                behaviour.Send("Update");
            foreach (var call in invokes.Where(call => call.due <= Time.time).ToList())
            {
                invokes.Remove(call);
                if (call.target)
                    call.target.Send(call.method);
            }
            foreach (var behaviour in behaviours.Where(Live))
                behaviour.Send("LateUpdate");
        }

        static bool Live(Behaviour behaviour) => behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        /// <summary>Destroys the scene's objects but those kept across scenes.</summary>
        public static void UnloadScene()
        {
            foreach (var o in objects.Where(o => o.transform.parent == null && !o.kept).ToList())
                Object.Destroy(o);
        }
    }

    public class AssetBundle : Object
    {
        readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();
        readonly List<string> paths = new List<string>();

        /// <summary>Reads the text placeholder: an asset path, " = " and its root's name; indented under it, a child's
        /// name, " = " and its components, each optionally Type(field=value ...).</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
                return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject root = null;
            foreach (var line in File.ReadAllLines(path).Where(l => l.Trim() != "" && !l.TrimStart().StartsWith("#")))
            {
                var parts = line.Split(new[] { " = " }, 2, StringSplitOptions.None);
                if (!char.IsWhiteSpace(line[0]))
                {
                    root = new GameObject(parts[1].Trim(), false);
                    bundle.assets.Add(parts[0], root);
                    bundle.paths.Add(parts[0]);
                    continue;
                }
                var child = new GameObject(parts[0].Trim(), false);
                child.transform.parent = root.transform;
                foreach (Match match in Regex.Matches(parts[1], @"(\w+)(?:\(([^)]*)\))?"))
                {
                    var type = typeof(AssetBundle).Assembly.GetTypes().First(t => t.Name == match.Groups[1].Value);
                    var component = child.Add(type);
                    foreach (var setting in match.Groups[2].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var field = type.GetField(setting.Split('=')[0]);
                        field.SetValue(component, Convert.ChangeType(setting.Split('=')[1], field.FieldType, CultureInfo.InvariantCulture));
                    }
                }
            }
            return bundle;
        }

        /// <summary>
        /// Paths are returned as written. Unity returns asset names in lower case.
        /// </summary>
        public string[] GetAllAssetNames() => paths.ToArray();
        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;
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

        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
        // Unity's order: about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => Axis(new Vector3(0f, 1f, 0f), y) * Axis(new Vector3(1f, 0f, 0f), x) * Axis(Vector3.forward, z);
        static Quaternion Axis(Vector3 axis, float degrees)
        {
            var half = degrees * Mathf.Deg2Rad / 2f;
            var s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }

        public Vector3 eulerAngles => new Vector3(
            Degrees(Math.Asin(Math.Max(-1f, Math.Min(1f, -2f * (y * z - w * x))))),
            Degrees(Math.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y))),
            Degrees(Math.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z))));

        static float Degrees(double radians) => (float)((radians * Mathf.Rad2Deg % 360 + 360) % 360);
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

        public static Color red => new Color(1f, 0f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
    }

    public struct Bounds
    {
        public Vector3 center;
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0), Rad2Deg = (float)(180.0 / Math.PI);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        /// <summary>
        /// NextDouble never reaches 1, so maxInclusive is never returned here, though Unity's float
        /// Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, Math.Max(minInclusive, maxExclusive));
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class LayerMask
    {
        static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        /// <summary>
        /// Only built-in names resolve here. A layer a project names gives -1 in this stub, where
        /// Unity gives its index.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(builtIn, layerName);
    }

    public enum ForceMode
    {
        Force,
        Acceleration,
        Impulse,
        VelocityChange,
    }

    public class Event
    {
    }

    public class AudioClip : Object
    {
    }

    public class Texture : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f;
        public bool loop;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// No sound plays, and isPlaying stays true until Stop. In Unity it turns false when a
        /// non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    /// <summary>Plays its entry state "PickUp" when its object is drawn and a triggered state when set; each lasts
    /// one clip and ends with the clip's event "ReadyGun", sent to the object's behaviours.</summary>
    public class Animator : Behaviour
    {
        const float clipLength = 0.2f;
        [NonSerialized] string state = "";
        [NonSerialized] float timeLeft;
        [NonSerialized] int lastFrame = -2;

        /// <summary>
        /// Parameters are ignored here. In Unity they drive the controller's transitions.
        /// </summary>
        public void SetBool(string name, bool value) { }
        public void SetFloat(string name, float value) { }
        public void SetTrigger(string name) => Play(name);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo(state);

        void Play(string name)
        {
            state = name;
            timeLeft = clipLength;
        }

        void Update()
        {
            if (lastFrame != Time.frameCount - 1)
                Play("PickUp");
            lastFrame = Time.frameCount;
            if (state != "" && (timeLeft -= Time.deltaTime) <= 0f)
            {
                state = "";
                gameObject.components.ForEach(c => c.Send("ReadyGun"));
            }
        }
    }

    public struct AnimatorStateInfo
    {
        readonly string state;
        public AnimatorStateInfo(string state) => this.state = state;
        public bool IsName(string name) => state == name;
    }

    public class Light : Behaviour
    {
        public float range = 10f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
    }

    public class Canvas : Behaviour
    {
    }

    /// <summary>
    /// The setters store nothing, and Renderer.SetPropertyBlock applies nothing, unlike Unity.
    /// </summary>
    public class MaterialPropertyBlock
    {
        public void SetTexture(string name, Texture value) { }
        public void SetColor(string name, Color value) { }
    }

    public class Renderer : Component
    {
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public class SpriteRenderer : Renderer
    {
        public Color color = new Color(1f, 1f, 1f);
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// This is ignored. Unity adds the force to the body.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) { }
    }

    public class Collider : Component
    {
        /// <summary>
        /// The center is the transform's position here. Unity's center is the middle of the
        /// collider's world-space box, which can differ.
        /// </summary>
        public Bounds bounds => new Bounds { center = transform.position };
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public float fillAmount = 1f;
        public Color color = new Color(1f, 1f, 1f);
    }
}

namespace UnityEngine.Rendering
{
    // Only so that the plugin's using line resolves.
    public enum ShadowCastingMode
    {
        Off,
        On,
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<object, object> registered = new Dictionary<object, object>();

        /// <summary>The host's part: what its asset catalogue holds under a key.</summary>
        public static void Register(object key, object asset) => registered[key] = asset;

        /// <summary>
        /// An unknown key gives a completed handle with a default result here. Addressables fails
        /// the operation with an InvalidKeyException instead.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            new AsyncOperationHandle<T>(registered.TryGetValue(key, out var asset) ? (T)asset : default);
    }

    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        public AsyncOperationHandle(T result) => this.result = result;
        public T WaitForCompletion() => result;
    }
}
