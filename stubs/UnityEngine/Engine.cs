// Engine stand-in: a plain replacement of the UnityEngine members that the launcher's scripts call, and the
// player loop that runs them as the engine does. Nothing is drawn: the UI and video components hold their values.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class GameObject
    {
        public string name;
        public bool activeSelf { get; private set; } = true;
        // Every object of the launcher's scene is a UI object, so its transform is a RectTransform.
        public readonly Transform transform;
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<RectTransform>();
            PlayerLoop.objects.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(required.type) == null) AddComponent(required.type);
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>
        /// Only this object's own behaviours are woken here, unlike Unity, where activating an
        /// object also runs Awake for behaviours on children that become active through it, and
        /// calls OnEnable and OnDisable, which this stub never calls.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToList()) behaviour.Wake();
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Transform parent;
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public class MonoBehaviour : Component
    {
        private bool _awake;
        internal bool started;

        // Awake runs once the object is first active, as the engine runs it for a scene's objects.
        internal void Wake()
        {
            if (_awake || !gameObject.activeInHierarchy) return;
            _awake = true;
            PlayerLoop.Call(this, "Awake");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            PlayerLoop.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => routine.done = true;

        public void StopAllCoroutines()
        {
            foreach (var coroutine in PlayerLoop.coroutines.Where(c => c.owner == this)) coroutine.done = true;
        }

        public static void print(object message) => Debug.Log(message);
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator _routine;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; _routine = routine; }

        /// <summary>
        /// Only a CustomYieldInstruction holds a coroutine back. A yielded Coroutine or IEnumerator
        /// is stepped past at the next frame, unlike Unity, which waits for it to finish.
        /// </summary>
        internal bool ready => !(_routine.Current is CustomYieldInstruction wait && wait.keepWaiting);

        internal void Step()
        {
            try { done = !_routine.MoveNext(); }
            catch (Exception e) { done = true; Debug.LogError(e); }
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public class WaitForSeconds : CustomYieldInstruction
    {
        private readonly DateTime _end;
        public WaitForSeconds(float seconds) { _end = DateTime.UtcNow.AddSeconds(seconds); }
        /// <summary>
        /// Measured in wall-clock time, unlike Unity's WaitForSeconds, which counts scaled game
        /// time.
        /// </summary>
        public override bool keepWaiting => DateTime.UtcNow < _end;
    }

    public class AsyncOperation : CustomYieldInstruction
    {
        public bool isDone { get; private set; }
        public event Action<AsyncOperation> completed;
        public override bool keepWaiting => !isDone;

        internal void Complete()
        {
            isDone = true;
            completed?.Invoke(this);
        }
    }

    /// <summary>The engine's player loop, driven by the host (the example, the tests): one thread runs all script code.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly ConcurrentQueue<Action> _posted = new ConcurrentQueue<Action>();
        private static readonly LoopContext _context = new LoopContext();
        public static bool quitting;

        private class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => PlayerLoop.Post(() => callback(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>Runs the action on the loop's thread at the next frame.</summary>
        public static void Post(Action action) => _posted.Enqueue(action);

        /// <summary>Empties the scene, for a host that loads another.</summary>
        public static void Reset()
        {
            objects.Clear();
            coroutines.Clear();
            _posted.Clear();
            quitting = false;
        }

        public static void Frame()
        {
            while (_posted.TryDequeue(out var action)) Guard(action);
            foreach (var behaviour in objects.ToList().Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>().ToList()))
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
            foreach (var coroutine in coroutines.ToList().Where(c => !c.done && c.ready)) coroutine.Step();
            coroutines.RemoveAll(c => c.done);
        }

        internal static void Call(MonoBehaviour behaviour, string message)
        {
            var method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) Guard(() => method.Invoke(behaviour, null));
        }

        // Script code runs with the loop's context, so that its awaits resume here. As in the engine, an exception
        // in script code is logged and the loop goes on.
        private static void Guard(Action action)
        {
            SynchronizationContext.SetSynchronizationContext(_context);
            try { action(); }
            catch (Exception e) { Debug.LogError(e is TargetInvocationException ? e.InnerException : e); }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2 }

    /// <summary>Set by the host, which lays the paths out as a Windows or a Mac player has them.</summary>
    public static class Application
    {
        public static string dataPath;
        public static string persistentDataPath;
        public static string consoleLogPath;
        public static RuntimePlatform platform;

        public static void Quit() => PlayerLoop.quitting = true;

        // No browser here: the URL is written to the player's log.
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    public static class SystemInfo
    {
        public static string operatingSystem;
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message);

        /// <summary>
        /// Errors are written exactly as plain messages are, with no log type or stack trace as
        /// Unity records.
        /// </summary>
        public static void LogError(object message) => Write(message);

        private static void Write(object message)
        {
            Console.WriteLine(message);
            if (Application.consoleLogPath != null) File.AppendAllText(Application.consoleLogPath, message + Environment.NewLine);
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions { IncludeFields = true };
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, _options);
    }

    public record struct Vector2(float x, float y);

    public record struct Rect(float x, float y, float width, float height);

    public class Texture
    {
        public int width;
        public int height;
        protected Texture(int width, int height) { this.width = width; this.height = height; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
    }

    public class RenderTexture : Texture
    {
        public readonly int depth;
        public RenderTexture(int width, int height, int depth) : base(width, height) { this.depth = depth; }
    }

    public class Sprite
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }
}

namespace UnityEngine.UI
{
    public class Text : Component { public string text = ""; }

    /// <summary>
    /// The value is stored as given, unlike Unity's Slider, which clamps it between minValue and
    /// maxValue.
    /// </summary>
    public class Slider : Component { public float value; }

    public class Button : Component { }

    public class Image : Component { public Sprite sprite; }
}

namespace UnityEngine.Video
{
    public class VideoPlayer : Component
    {
        public string url;
        public RenderTexture targetTexture;
    }
}
