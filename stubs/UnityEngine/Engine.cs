// Stand-in for the Unity engine (UnityEngine): only the members src/ calls, plus EngineLoop, Input.Hold and
// GUILayout.Click for the host that drives the frames. Nothing is drawn: a Text whose text changes prints
// "object path: text", and the GUILayout button labels of a frame print when they differ from the last frame's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool m_destroyed;

        public static implicit operator bool(Object obj)
        {
            return obj != null && !obj.m_destroyed;
        }

        /// <summary>
        /// Only a GameObject can be cloned here; any other Object throws InvalidCastException,
        /// where Unity's Instantiate clones any Object.
        /// </summary>
        public static Object Instantiate(Object original)
        {
            GameObject go = (GameObject)original;
            return go.Clone(null, go.name + "(Clone)");
        }

        public static void Destroy(Object obj, float t = 0)
        {
            // Only a GameObject can be destroyed here, where Unity also destroys components and
            // assets.
            EngineLoop.s_destroys.Add(new KeyValuePair<GameObject, float>((GameObject)obj, Time.realtimeSinceStartup + t));
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            if (inScene)
            {
                EngineLoop.s_scene.Add(this);
            }
        }

        public bool activeSelf => m_active;
        internal bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal IEnumerable<Component> components => m_components;

        public void SetActive(bool value)
        {
            // Only the flag changes: no OnEnable or OnDisable is sent, as Unity would send.
            m_active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            // Awake is sent even when the object is inactive, where Unity waits until it becomes
            // active.
            if (component is MonoBehaviour)
            {
                EngineLoop.Send(component, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public void SendMessage(string methodName, object value)
        {
            // A message with no receiver passes silently here, where Unity's SendMessage logs an
            // error by default; a method matches only when it takes exactly one parameter.
            foreach (Component component in m_components.ToArray())
            {
                EngineLoop.Send(component, methodName, value);
            }
        }

        /// <summary>The active object of that name in the scene, or null.</summary>
        public static GameObject Find(string name)
        {
            // The name is matched whole, with no path lookup for names containing '/' as Unity's
            // Find does.
            return EngineLoop.s_scene.FirstOrDefault(go => go.name == name && go.activeInHierarchy);
        }

        internal GameObject Clone(Transform parent, string cloneName)
        {
            GameObject copy = new GameObject(cloneName, true);
            copy.m_active = m_active;
            copy.layer = layer;
            foreach (Component component in m_components.Where(c => !(c is Transform)))
            {
                // Each copied component is a new one with default fields, where Unity copies the
                // original's field values into the clone.
                copy.AddComponent(component.GetType());
            }
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.children)
            {
                child.gameObject.Clone(copy.transform, child.gameObject.name);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>();
            if (includeInactive || gameObject.activeInHierarchy)
            {
                found.AddRange(gameObject.components.OfType<T>());
                foreach (Transform child in transform.children)
                {
                    found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
                }
            }
            return found.ToArray();
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Transform parent { get; private set; }
        internal IEnumerable<Transform> children => m_children;
        internal string path => parent == null ? gameObject.name : parent.path + "/" + gameObject.name;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }

        /// <summary>The child at a path such as "a/b", or null.</summary>
        public Transform Find(string childPath)
        {
            Transform current = this;
            foreach (string part in childPath.Split('/'))
            {
                current = current.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null)
                {
                    return null;
                }
            }
            return current;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            // nothing is drawn, so no rotation is kept
        }
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine)
        {
            // Unlike Unity, no Coroutine is returned, and deactivating the owner does not stop the
            // routine; only destroying it does.
            EngineLoop.StartCoroutine(this, routine);
        }
    }

    /// <summary>
    /// Stand-in only: the frame loop that Unity runs itself. A host calls Reset once, then Step for each frame.
    /// </summary>
    public static class EngineLoop
    {
        private class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator steps;
            public float resumeTime;
        }

        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal static readonly List<KeyValuePair<GameObject, float>> s_destroys = new List<KeyValuePair<GameObject, float>>();
        internal static readonly List<Action> s_nextFrame = new List<Action>();
        private static readonly List<Routine> s_routines = new List<Routine>();
        private static readonly HashSet<Component> s_started = new HashSet<Component>();
        internal static bool s_quit;

        /// <summary>Empties the scene and the input, for a new start.</summary>
        public static void Reset()
        {
            s_scene.Clear();
            s_destroys.Clear();
            s_nextFrame.Clear();
            s_routines.Clear();
            s_started.Clear();
            Input.s_held.Clear();
            s_quit = false;
        }

        /// <summary>Runs one frame: Start, Update, the coroutines, OnGUI, then due destroys. False once Application.Quit() was called.</summary>
        public static bool Step()
        {
            Time.BeginFrame();
            Action[] posted = s_nextFrame.ToArray();
            s_nextFrame.Clear();
            foreach (Action action in posted)
            {
                action();
            }
            foreach (MonoBehaviour behaviour in Behaviours().Where(b => s_started.Add(b)))
            {
                Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                Send(behaviour, "Update");
            }
            foreach (Routine routine in s_routines.ToArray())
            {
                if (s_routines.Contains(routine) && Ready(routine))
                {
                    MoveNext(routine);
                }
            }
            GUILayout.BeginFrame();
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                Send(behaviour, "OnGUI");
            }
            GUILayout.EndFrame();
            foreach (KeyValuePair<GameObject, float> due in s_destroys.Where(d => d.Value <= Time.realtimeSinceStartup).ToArray())
            {
                s_destroys.Remove(due);
                DestroyNow(due.Key);
            }
            return !s_quit;
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator steps)
        {
            Routine routine = new Routine { owner = owner, steps = steps };
            s_routines.Add(routine);
            MoveNext(routine);
        }

        internal static void Send(Component target, string method, params object[] args)
        {
            MethodInfo info = null;
            for (Type type = target.GetType(); info == null && type != null; type = type.BaseType)
            {
                info = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
            }
            try
            {
                info?.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        private static IEnumerable<MonoBehaviour> Behaviours()
        {
            return s_scene.Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<MonoBehaviour>()).ToArray();
        }

        private static bool Ready(Routine routine)
        {
            WWW www = routine.steps.Current as WWW;
            // Unlike Unity, a yielded IEnumerator is not run as a nested coroutine: any value but
            // WWW or WaitForSeconds just resumes on the next frame.
            return www != null ? www.isDone : Time.realtimeSinceStartup >= routine.resumeTime;
        }

        private static void MoveNext(Routine routine)
        {
            bool more;
            try
            {
                more = routine.steps.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                more = false;
            }
            if (!more)
            {
                s_routines.Remove(routine);
            }
            else if (routine.steps.Current is WaitForSeconds wait)
            {
                routine.resumeTime = Time.realtimeSinceStartup + wait.seconds;
            }
        }

        private static void DestroyNow(GameObject go)
        {
            // Only the GameObject is marked destroyed, so its components still convert to true and
            // no OnDestroy is sent; in Unity its components then test false and OnDestroy is sent.
            go.m_destroyed = true;
            s_scene.Remove(go);
            s_routines.RemoveAll(r => r.owner.gameObject == go);
            go.transform.SetParent(null, false);
            foreach (Transform child in go.transform.children.ToArray())
            {
                DestroyNow(child.gameObject);
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static float s_lastFrame;

        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static float deltaTime { get; private set; }

        internal static void BeginFrame()
        {
            float now = realtimeSinceStartup;
            deltaTime = now - s_lastFrame;
            s_lastFrame = now;
        }
    }

    /// <summary>
    /// Only three platforms, numbered from zero, so the numbers do not match Unity's.
    /// </summary>
    public enum RuntimePlatform
    {
        LinuxPlayer,
        IPhonePlayer,
        Android,
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork,
    }

    public static class Application
    {
        /// <summary>Set by the host: the .apk on Android, else the folder that holds StreamingAssets/.</summary>
        public static string dataPath;
        /// <summary>Set by the host: the sandbox folder.</summary>
        public static string persistentDataPath;
        /// <summary>Set by the host.</summary>
        public static RuntimePlatform platform;

        public static bool isWebPlayer => false;
        /// <summary>
        /// Fixed here; Unity reports the device's actual network state.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static void Quit()
        {
            Debug.Log("Application.Quit()");
            // Only a flag: the current frame finishes and Step then returns false.
            EngineLoop.s_quit = true;
        }

        public static void OpenURL(string url)
        {
            // Only logged; Unity opens the address.
            Debug.Log("Application.OpenURL: " + url);
        }

        public static void LoadLevelAdditive(string name)
        {
            Debug.LogError("Application.LoadLevelAdditive: this stand-in has no scenes, " + name + " is not loaded");
        }
    }

    public enum KeyCode
    {
        A,
        D,
        G,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        /// <summary>
        /// Fixed at zero, not the device's touch count.
        /// </summary>
        public static int touchCount => 0;

        public static bool GetKey(KeyCode key)
        {
            return s_held.Contains(key);
        }

        /// <summary>Stand-in only: the host holds a key down from now on.</summary>
        public static void Hold(KeyCode key)
        {
            s_held.Add(key);
        }
    }

    public static class Screen
    {
        public static int sleepTimeout;
        public static int width => 720;
        public static int height => 1280;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class StackTraceUtility
    {
        public static string ExtractStringFromException(object exception)
        {
            return exception.ToString();
        }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix;
    }

    public class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        private static List<string> s_labels = new List<string>();
        private static List<string> s_lastLabels = new List<string>();
        private static string s_click;
        private static string s_clickNow;

        /// <summary>Stand-in only: the host clicks the button with this label in the next OnGUI.</summary>
        public static void Click(string label)
        {
            s_click = label;
        }

        internal static void BeginFrame()
        {
            s_clickNow = s_click;
            s_click = null;
            s_labels = new List<string>();
        }

        internal static void EndFrame()
        {
            if (!s_labels.SequenceEqual(s_lastLabels))
            {
                Console.WriteLine("GUILayout: [" + string.Join("] [", s_labels) + "]");
            }
            s_lastLabels = s_labels;
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            s_labels.Add(text);
            // True when the host's Click label matches this frame; options are ignored and nothing
            // is laid out.
            return text == s_clickNow;
        }

        public static GUILayoutOption Height(float height) => null;
        public static GUILayoutOption Width(float width) => null;
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
    }

    public enum Space
    {
        World,
        Self,
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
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
    }

    public struct Matrix4x4
    {
        public Vector3 scale;

        public static Matrix4x4 Scale(Vector3 vector)
        {
            return new Matrix4x4 { scale = vector };
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public static Color black => new Color { a = 1 };
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public static class LayerMask
    {
        public static int NameToLayer(string layerName)
        {
            // Only UI is known; Unity also knows its other built-in layers and the project's own.
            return layerName == "UI" ? 5 : -1;
        }
    }

    public enum CameraClearFlags
    {
        SolidColor = 2,
        Depth = 3,
    }

    public class Camera : Component
    {
        public CameraClearFlags clearFlags;
        public bool orthographic;
        public Color backgroundColor;
        public float nearClipPlane;
        public float farClipPlane;
        public float depth;
        public float orthographicSize;
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
    }

    public class Canvas : Component
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public bool pixelPerfect;
        public float planeDistance;
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class Sprite : Object
    {
        public Texture2D texture;
    }

    public class Shader : Object
    {
        public static Shader Find(string name)
        {
            // Every name gives a shader here, where Unity's Find gives null for an unknown name.
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public void SetTexture(string propertyName, Texture texture)
        {
        }
    }

    public class TextAsset : Object
    {
        public string text;
        public byte[] bytes;
    }
}
