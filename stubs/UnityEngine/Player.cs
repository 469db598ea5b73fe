// Stand-in for the Unity player (the host's part, not Unity's API): wires a scene's fields, runs the player loop,
// and at the console shows the visible texts and dropdowns and takes clicks, keys and dropdown picks.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Player
    {
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<AsyncOperation> operations = new List<AsyncOperation>();
        static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        static readonly Dictionary<Component, string> shown = new Dictionary<Component, string>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double time => clock.Elapsed.TotalSeconds;

        /// <summary>Set by Application.Quit: the player loop ends.</summary>
        public static bool quitting;

        /// <summary>Builds an object named after a field of owner, holding a T (or being it, for a GameObject), and wires the field as a scene does.</summary>
        public static T Wire<T>(Object owner, string field, GameObject parent = null) where T : Object
        {
            var obj = new GameObject(field, parent);
            Object value = typeof(T) == typeof(GameObject) ? obj : obj.AddComponent(typeof(T));
            owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(owner, value);
            return (T)value;
        }

        /// <summary>Runs frames at a steady rate until Application.Quit, reading the console's commands.</summary>
        public static void Run()
        {
            Console.WriteLine("Type the name of a visible button to click it, a key's name (Escape) to press it, a dropdown's name and an index to pick, or list.");
            new Thread(() => { string line; while ((line = Console.ReadLine()) != null) { commands.Enqueue(line); } }) { IsBackground = true }.Start();
            quitting = false;
            while (!quitting)
            {
                Step();
                Thread.Sleep(16);
            }
        }

        /// <summary>One frame: a console command, OnEnable/OnDisable, Start, Update, finished operations, coroutines, then what changed on screen.</summary>
        public static void Step()
        {
            if (commands.TryDequeue(out string line)) { Command(line); }
            SendEnabled();
            foreach (var behaviour in Active<MonoBehaviour>().Where(b => !b.started))
            {
                behaviour.started = true;
                behaviour.Send("Start");
            }
            foreach (var behaviour in Active<MonoBehaviour>()) { behaviour.Send("Update"); }
            foreach (var operation in operations.Where(o => o.isDone).ToArray())
            {
                operations.Remove(operation);
                operation.Complete();
            }
            foreach (var coroutine in coroutines.ToArray())
            {
                if (!coroutine.Step()) { coroutines.Remove(coroutine); }
            }
            Input.pressed = KeyCode.None;
            Show();
        }

        /// <summary>What a person types: a visible button's name clicks it, a dropdown's name and an index picks, a KeyCode name presses it, list lists what is visible.</summary>
        public static void Command(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { return; }
            var named = Active<Component>().Where(c => c.name == words[0]).ToArray();
            if (words[0] == "list") { Console.WriteLine(string.Join(", ", Active<Component>().Select(c => c.name + " (" + c.GetType().Name + ")"))); }
            else if (named.OfType<Button>().FirstOrDefault() is Button button) { button.onClick.Invoke(); }
            else if (named.OfType<Dropdown>().FirstOrDefault() is Dropdown dropdown && words.Length > 1 && int.TryParse(words[1], out int index)) { dropdown.value = index; }
            else if (Enum.TryParse(words[0], out KeyCode key) && Enum.IsDefined(key)) { Input.pressed = key; }
            else { Console.WriteLine("Nothing visible is called " + words[0] + ". Type list to see what is."); }
        }

        /// <summary>Sends OnEnable to the behaviours that became active and OnDisable to those that stopped being so.</summary>
        internal static void SendEnabled()
        {
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray())
            {
                bool active = behaviour.gameObject.activeInHierarchy;
                if (active == behaviour.enabledSent) { continue; }
                behaviour.enabledSent = active;
                behaviour.Send(active ? "OnEnable" : "OnDisable");
            }
        }

        static IEnumerable<T> Active<T>() where T : Component
        {
            return components.OfType<T>().Where(c => c.gameObject.activeInHierarchy).ToArray();
        }

        /// <summary>Prints each visible text and dropdown when it changed, or became visible.</summary>
        static void Show()
        {
            foreach (var component in components.ToArray())
            {
                string content = component is Text text ? text.text
                    : component is Dropdown dropdown ? string.Join("  ", dropdown.options.Select((o, i) => i + ") " + o)) : null;
                if (content == null) { continue; }
                if (!component.gameObject.activeInHierarchy) { shown.Remove(component); continue; }
                if (shown.TryGetValue(component, out string old) && old == content) { continue; }
                shown[component] = content;
                if (content.Length > 0) { Console.WriteLine("[" + component.name + "] " + content); }
            }
        }
    }
}
