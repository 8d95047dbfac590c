// Stand-in for Unity's engine (UnityEngine.dll): the members that the plug-in calls, in plain
// form, and Engine, the player's part that a host drives: frames in simulated time, the
// MonoBehaviour messages and Invokes. GUI draws nothing: it records each control of the frame,
// so that a host can show the screen, and works the controls with the mouse that Input holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        internal bool Contains(float px, float py) => px >= x && px < x + width && py >= y && py < y + height;

        public override string ToString() => $"({x}, {y}, {width}, {height})";
    }

    public enum KeyCode { LeftControl, RightControl, F, G }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class SystemInfo
    {
        // In MB: the host sets the machine's figure, or another.
        public static int systemMemorySize { get; set; }
    }

    public static class Input
    {
        // Keys and mouse last one frame: a key pressed is held and down in that frame.
        static readonly HashSet<KeyCode> _keys = new HashSet<KeyCode>();
        internal static float[] Mouse; // x1, y1, x2, y2 on screen: a click has both points alike

        public static bool GetKey(KeyCode key) => _keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _keys.Contains(key);

        public static void Press(params KeyCode[] keys) => _keys.UnionWith(keys);
        public static void Drag(float x1, float y1, float x2, float y2) => Mouse = new[] { x1, y1, x2, y2 };

        internal static void Clear()
        {
            _keys.Clear();
            Mouse = null;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        // The last frame's controls, one line each: kind, rect on screen, text or value.
        public static readonly List<string> Recorded = new List<string>();
        static Rect? _window; // the window being drawn: its controls' rects are relative to it

        public static void Box(Rect position, string text) => Record("Box", position, text);
        public static void Label(Rect position, string text) => Record("Label", position, text);
        public static bool Button(Rect position, string text) => Hit(Record("Button", position, text));

        public static bool Toggle(Rect position, bool value, string text)
        {
            return Hit(Record("Toggle", position, (value ? "[x]" : "[ ]") + text)) ? !value : value;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            float[] mouse = Input.Mouse;
            Rect r = Record("HorizontalSlider", position, $"{value} ({leftValue}..{rightValue})");
            if (!Hit(r)) return value;
            return leftValue + Math.Max(0, Math.Min(1, (mouse[2] - r.x) / r.width)) * (rightValue - leftValue);
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            _window = Record("Window", clientRect, text);
            func(id);
            Rect moved = _window.Value;
            _window = null;
            return moved;
        }

        // A drag that starts inside the window, on no control, moves it.
        public static void DragWindow()
        {
            float[] mouse = Input.Mouse;
            Rect w = _window.Value;
            if (Hit(w)) _window = new Rect(w.x + mouse[2] - mouse[0], w.y + mouse[3] - mouse[1], w.width, w.height);
        }

        static Rect Record(string kind, Rect position, string text)
        {
            if (_window != null) position = new Rect(position.x + _window.Value.x, position.y + _window.Value.y, position.width, position.height);
            Recorded.Add($"{kind} {position} {text}");
            return position;
        }

        // The first control under the mouse takes it.
        static bool Hit(Rect screen)
        {
            if (Input.Mouse == null || !screen.Contains(Input.Mouse[0], Input.Mouse[1])) return false;
            Input.Mouse = null;
            return true;
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        readonly List<Transform> _children = new List<Transform>();
        Transform _parent;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }

        // Children are found whether they are active or not.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string name in path.Split('/'))
            {
                t = t._children.Find(c => c.gameObject.name == name);
                if (t == null) return null;
            }
            return t;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool Awoken, Started;

        public void Invoke(string methodName, float time) => Engine.Invokes.Add((this, methodName, Time.time + time));

        // Sends one of the engine's messages, where the behaviour has that method.
        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class GameObject
    {
        internal readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        public string name;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Engine.Objects.Add(this);
        }

        public T GetComponent<T>() where T : class => Behaviours.OfType<T>().FirstOrDefault();

        // On an active object Awake and OnEnable run at once, else when it is shown.
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var behaviour = new T { gameObject = this };
            Behaviours.Add(behaviour);
            if (activeInHierarchy) Enable(behaviour);
            return behaviour;
        }

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            activeSelf = value;
            foreach (var behaviour in Behaviours.ToList())
            {
                if (value) Enable(behaviour);
                else behaviour.Send("OnDisable");
            }
        }

        static void Enable(MonoBehaviour behaviour)
        {
            if (!behaviour.Awoken) behaviour.Send("Awake");
            behaviour.Awoken = true;
            behaviour.Send("OnEnable");
        }

        // Active objects only: by name, or by a path from a root object.
        public static GameObject Find(string name)
        {
            int slash = name.IndexOf('/');
            foreach (var root in Engine.Objects.ToList())
            {
                GameObject found = slash < 0 ? (root.name == name ? root : null)
                    : root.transform.parent == null && root.name == name.Substring(0, slash) ? root.transform.Find(name.Substring(slash + 1))?.gameObject : null;
                if (found != null && found.activeInHierarchy) return found;
            }
            return null;
        }

        // At once: pending Invokes are dropped and each behaviour gets OnDestroy.
        public static void Destroy(GameObject obj)
        {
            Engine.Objects.Remove(obj);
            Engine.Invokes.RemoveAll(i => i.Target.gameObject == obj);
            foreach (var behaviour in obj.Behaviours) behaviour.Send("OnDestroy");
        }
    }

    // Not Unity's: the player loop that the host runs.
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<(MonoBehaviour Target, string Method, float Due)> Invokes = new List<(MonoBehaviour, string, float)>();

        // A new start: no objects, no pending Invokes, no input, time at 0.
        public static void Reset()
        {
            Objects.Clear();
            Invokes.Clear();
            Input.Clear();
            GUI.Recorded.Clear();
            Time.time = Time.deltaTime = 0;
        }

        // One frame: Start where due, Update, due Invokes (hidden objects' too), then OnGUI.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var live = Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.Behaviours).ToList();
            foreach (var behaviour in live.Where(b => !b.Started))
            {
                behaviour.Started = true;
                behaviour.Send("Start");
            }
            foreach (var behaviour in live) behaviour.Send("Update");
            foreach (var due in Invokes.Where(i => i.Due <= Time.time).ToList())
            {
                Invokes.Remove(due);
                due.Target.Send(due.Method);
            }
            GUI.Recorded.Clear();
            foreach (var behaviour in live) behaviour.Send("OnGUI");
            Input.Clear();
        }
    }
}
