// Stand-in for the Unity engine: only what SenseCom's scripts call. Player.cs is the host's part that runs them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>The first active component of type T.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            return Player.components.OfType<T>().FirstOrDefault(c => (c as Component).gameObject.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        internal bool enabledSent, started;

        /// <summary>Runs the routine until its first yield, then on each frame of the player.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Step()) { Player.coroutines.Add(coroutine); }
            return coroutine;
        }

        /// <summary>Calls a message (Start, Update, OnEnable...) by name, as Unity does; an exception is logged, as Unity does.</summary>
        internal void Send(string message)
        {
            try { GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public sealed class GameObject : Object
    {
        readonly GameObject parent;

        public GameObject(string name, GameObject parent = null)
        {
            this.name = name;
            this.parent = parent;
        }

        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (parent == null || parent.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            Player.SendEnabled();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            Player.components.Add(component);
            return component;
        }
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        Func<bool> waitUntil;

        internal Coroutine(IEnumerator routine) { routines.Push(routine); }

        /// <summary>Runs until the next yield; false once the routine has ended (or thrown, which is logged).</summary>
        internal bool Step()
        {
            if (waitUntil != null && !waitUntil()) { return true; }
            waitUntil = null;
            try
            {
                while (routines.Count > 0)
                {
                    if (!routines.Peek().MoveNext()) { routines.Pop(); continue; }
                    object current = routines.Peek().Current;
                    if (current is IEnumerator nested) { routines.Push(nested); continue; }
                    if (current is WaitForSeconds wait) { double until = Player.time + wait.seconds; waitUntil = () => Player.time >= until; }
                    if (current is AsyncOperation operation) { waitUntil = () => operation.isDone; }
                    return true;
                }
            }
            catch (Exception e) { Debug.LogError(e); }
            return false;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation
    {
        internal System.Threading.Tasks.Task task;

        public bool isDone => task.IsCompleted;

        /// <summary>Invoked on the main thread, by the player, once the operation is done.</summary>
        public event Action<AsyncOperation> completed;

        internal void Complete() { completed?.Invoke(this); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped in this stub, whereas Unity's HeaderAttribute keeps it in its
        /// header field for the inspector to show.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard error here, with only a text prefix for warnings and errors,
        /// unlike Unity, which writes them to its player log with a log type and stack trace.
        /// </summary>
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) { return Math.Clamp(value, 0f, 1f); }
        public static int RoundToInt(float value) { return (int)Math.Round(value); }
    }

    public static class Application
    {
        /// <summary>As in a Linux player: the executable's folder + its name + _Data. The host may point it elsewhere.</summary>
        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory,
            Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.GetName().Name) + "_Data");

        /// <summary>Sends OnApplicationQuit and ends the player loop.</summary>
        public static void Quit()
        {
            foreach (var behaviour in Player.components.OfType<MonoBehaviour>().ToArray()) { behaviour.Send("OnApplicationQuit"); }
            Player.quitting = true;
        }

        /// <summary>
        /// This stub only prints the URL, whereas Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) { Console.WriteLine("Opening " + url); }
    }

    public enum KeyCode { None = 0, Escape = 27 }

    public static class Input
    {
        internal static KeyCode pressed;

        /// <summary>True during the frame in which the key was pressed.</summary>
        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && pressed == key; }
    }

    /// <summary>Unity's JSON of public and [SerializeField] fields, handed on to Newtonsoft.Json.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldsResolver() };

        public static string ToJson(object obj, bool prettyPrint)
        {
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, settings);
        }

        class FieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                return type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField))).Cast<MemberInfo>().ToList();
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveListener(UnityAction call) { listeners.Remove(call); }

        public void Invoke()
        {
            foreach (var call in listeners.ToArray()) { call(); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>The name of the scene loaded last.</summary>
        public static string loadedScene { get; private set; }

        /// <summary>Unloads the objects of the current scene and loads the named one (only the starts build scenes here).</summary>
        public static void LoadScene(string sceneName)
        {
            // The stub sends only OnDisable and records the scene's name, unlike Unity, which also
            // sends OnDestroy to the unloaded objects, creates the new scene's objects, and
            // finishes the load on the next frame.
            foreach (var behaviour in Player.components.OfType<MonoBehaviour>().Where(b => b.enabledSent)) { behaviour.Send("OnDisable"); }
            Player.components.Clear();
            Player.coroutines.Clear();
            loadedScene = sceneName;
            Console.WriteLine("Loaded scene " + sceneName);
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Text : Component
    {
        public string text = "";
    }

    public class Image : Component
    {
        public float fillAmount;
    }

    public class Button : Component
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Dropdown : Component
    {
        public int value;
        public List<string> options = new List<string>();

        public void ClearOptions() { options.Clear(); value = 0; }
        public void AddOptions(List<string> newOptions) { options.AddRange(newOptions); }
    }
}
