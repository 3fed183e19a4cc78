// Stand-in for the Unity engine, which is not rebuilt here: only the members the launcher's scripts call,
// with a player loop that the host drives one frame at a time.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using UnityEngine.Networking;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        public static bool quit;
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly ConcurrentQueue<Action> _posted = new ConcurrentQueue<Action>();
        private static readonly HashSet<Component> _awoken = new HashSet<Component>(), _started = new HashSet<Component>();
        private static readonly LoopContext _context = new LoopContext();
        private static int _frame;

        // A new scene: the objects made after this call are the ones the loop drives.
        public static void NewScene()
        {
            Objects.Clear();
            _coroutines.Clear();
            _posted.Clear();
            _awoken.Clear();
            _started.Clear();
            quit = false;
        }

        public static void Frame()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(_context);
            _frame++;
            while (_posted.TryDequeue(out Action action))
                Invoke(action);
            List<Component> active = Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.Components).ToList();
            // Awake reaches a component on the first frame it is active, just before its Start,
            // unlike Unity, which calls Awake as soon as the component is added to an active
            // object.
            foreach (Component component in active.Where(_awoken.Add).ToList())
                Send(component, "Awake");
            foreach (Component component in active.Where(_started.Add).ToList())
                Send(component, "Start");
            foreach (Component component in active)
                Send(component, "Update");
            foreach (Coroutine coroutine in _coroutines.ToList())
                if (coroutine.frame < _frame && coroutine.Ready)
                    Step(coroutine);
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        // Runs the host's or the engine's call as the engine does: an exception is logged and the loop goes on.
        public static void Invoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        internal static void Post(Action action) => _posted.Enqueue(action);

        private static void Send(Component component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
                Invoke(() => method.Invoke(component, null));
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = owner, routine = routine };
            _coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void Stop(Predicate<Coroutine> match) => _coroutines.RemoveAll(match);

        private static void Step(Coroutine coroutine)
        {
            coroutine.frame = _frame;
            bool more = false;
            Invoke(() => more = coroutine.routine.MoveNext());
            if (!more)
                _coroutines.Remove(coroutine);
        }

        private class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => PlayerLoop.Post(() => callback(state));
        }
    }

    /// <summary>
    /// Unlike Unity's Coroutine, this one is not a YieldInstruction, so a routine that yields
    /// another coroutine resumes on the next frame without waiting for it.
    /// </summary>
    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int frame;

        internal bool Ready => !(routine.Current is YieldInstruction wait) || wait.done;
    }

    public class YieldInstruction
    {
        internal virtual bool done => true;
    }

    public class WaitForSeconds : YieldInstruction
    {
        /// <summary>
        /// Time runs on the wall clock from construction, unlike Unity's WaitForSeconds, which
        /// counts scaled game time from the yield.
        /// </summary>
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }

        internal override bool done => _watch.Elapsed.TotalSeconds >= _seconds;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        public event Action<AsyncOperation> completed;

        internal override bool done => isDone;

        internal void Complete()
        {
            isDone = true;
            completed?.Invoke(this);
        }
    }

    public class GameObject
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        // As in Unity, a UI object is made with a RectTransform in place of its Transform.
        public GameObject(string name, params Type[] components)
        {
            transform = AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform)) as Transform;
            foreach (Type type in components.Where(t => t != typeof(RectTransform)))
                AddComponent(type);
            PlayerLoop.Objects.Add(this);
        }

        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes; Unity also sends OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(require.type) == null)
                    AddComponent(require.type);
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.Start(this, routine);

        public void StopCoroutine(Coroutine routine) => PlayerLoop.Stop(c => c == routine);

        public void StopAllCoroutines() => PlayerLoop.Stop(c => c.owner == this);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type type;

        public RequireComponent(Type type)
        {
            this.type = type;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        /// <summary>
        /// The values are dropped, unlike Unity's Rect, which keeps them as x, y, width and height.
        /// </summary>
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public class Texture
    {
        public int width { get; }
        public int height { get; }

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height)
        {
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : base(width, height)
        {
        }
    }

    public class Sprite
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are ignored; Unity cuts the sprite from that rectangle of the texture
        /// around that pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class WWW : YieldInstruction, IDisposable
    {
        private readonly UnityWebRequest _request;

        public WWW(string url)
        {
            _request = UnityWebRequest.Get(url);
            _request.SendWebRequest();
        }

        public bool isDone => _request.isDone;
        public string error => _request.error;
        internal override bool done => isDone;

        // The image's size, read from its PNG header.
        public Texture2D texture
        {
            get
            {
                byte[] png = ((DownloadHandlerBuffer)_request.downloadHandler).data;
                // Only the size is kept and the data is not checked to be a PNG, unlike Unity,
                // which decodes the pixels.
                return new Texture2D(BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
            }
        }

        public void Dispose() => _request.Dispose();
    }

    public static class Application
    {
        public static string dataPath { get; set; }
        public static string persistentDataPath { get; set; }

        /// <summary>
        /// Only sets the flag that ends the host's loop, unlike Unity, where Quit shuts the player
        /// down.
        /// </summary>
        public static void Quit() => PlayerLoop.quit = true;
    }

    public static class SystemInfo
    {
        // The host says which system it plays as: Windows, Mac OS, iPhone or Android.
        public static string operatingSystem { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, _options);
    }
}
