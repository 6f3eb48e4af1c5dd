// Stand-in for the Unity player's loop and input devices: typed commands in place of screen, mouse and keyboard.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Zalmevel.Player
{
    /// <summary>Boots the hub and runs the player's commands; tests use it in process.</summary>
    public sealed class Driver
    {
        /// <summary>True in the player: frames are paced at about 60 a second.</summary>
        public bool RealTime { get; set; }
        readonly Stopwatch pace = Stopwatch.StartNew();
        static bool booted;

        public void Boot()
        {
            var assemblies = new[] { typeof(UltimateClean.Switch).Assembly, Assembly.Load("Zalmevel.CentralHub") };
            var order = new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad };
            var methods = assemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(x => x.a != null).ToList();
            foreach (var type in order)
                foreach (var (m, a) in methods)
                {
                    if (a.loadType != type) continue;
                    if (booted && type == RuntimeInitializeLoadType.SubsystemRegistration) continue;
                    m.Invoke(null, null);
                }
            booted = true;
        }

        /// <summary>Ends the session as Unity does on quit, leaving an empty scene.</summary>
        public void Shutdown() => Engine.Quit();

        public void Frame()
        {
            Engine.Frame();
            if (!RealTime) return;
            var wait = 1000.0 / 60 - pace.Elapsed.TotalMilliseconds;
            if (wait > 1) Thread.Sleep((int)wait);
            pace.Restart();
        }

        /// <summary>Runs frames for the given seconds of the hub's time.</summary>
        public void Wait(double seconds)
        {
            var end = Time.realtimeSinceStartupAsDouble + seconds;
            do Frame(); while (Time.realtimeSinceStartupAsDouble < end);
        }

        /// <summary>Runs frames until the condition holds, or fails after the given real seconds.</summary>
        public bool WaitFor(Func<bool> condition, double seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Frame();
                if (!RealTime) Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>Runs one command line; returns what it prints, or null for quit.</summary>
        public string Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return "";
            var verb = line.Split(' ')[0];
            var rest = line.Substring(verb.Length).Trim();
            try
            {
                switch (verb)
                {
                    case "tree": return Tree();
                    case "quit": return null;
                    case "wait": Wait(double.Parse(rest, CultureInfo.InvariantCulture)); return "";
                    case "key": return Key(rest);
                    case "click": return Act(rest, go => PlayerInput.Click(go));
                    case "type": return WithArgument(rest, 1, (go, a) => Input.WhileDown(KeyCode.Return, () => PlayerInput.Type(go, a[0])));
                    case "drag": return WithArgument(rest, 2, (go, a) => PlayerInput.Drag(go, Number(a[0]), Number(a[1])));
                    case "scroll": return WithArgument(rest, 1, (go, a) => PlayerInput.Scroll(go, Number(a[0])));
                    case "set": return WithArgument(rest, 1, (go, a) => PlayerInput.Set(go, a[0]));
                    default: return "unknown command: " + verb + " (tree, click, type, key, drag, scroll, set, wait, quit)";
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException) { return "error: " + e.Message; }
        }

        static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        string Key(string keys)
        {
            var codes = new List<KeyCode>();
            foreach (var k in keys.Split('+', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Enum.TryParse<KeyCode>(k.Trim(), true, out var code)) return "unknown key: " + k;
                codes.Add(code);
            }
            Input.Press(codes.ToArray());
            Frame(); Frame();
            return "";
        }

        string Act(string name, Func<GameObject, string> action)
        {
            var go = Find(name);
            if (go == null) return "not found: " + name;
            var refused = action(go);
            Frame();
            return refused ?? "";
        }

        // NAME may hold spaces, so the arguments are taken from the end of the line; the rest is the name.
        string WithArgument(string rest, int count, Func<GameObject, string[], string> action)
        {
            if (count == 1 && rest.Length > 0)
            {
                // For type and set the text may hold spaces too: try each split, longest name first that matches.
                var words = rest.Split(' ');
                for (int i = words.Length - 1; i >= 1; i--)
                {
                    var name = string.Join(" ", words.Take(i));
                    var go = Find(name);
                    if (go != null) return Act(name, g => action(g, new[] { string.Join(" ", words.Skip(i)) }));
                }
                return "not found: " + rest;
            }
            var parts = rest.Split(' ');
            if (parts.Length <= count) return "usage: NAME and " + count + " values";
            var args = parts.Skip(parts.Length - count).ToArray();
            return Act(string.Join(" ", parts.Take(parts.Length - count)), g => action(g, args));
        }

        /// <summary>The first active object with this name or path of names (A/B/C, ancestors in order); ones a pointer reaches win.</summary>
        public GameObject Find(string name)
        {
            var all = Active().ToList();
            var matches = all.Where(g => g.name == name).ToList();
            if (matches.Count == 0 && name.Contains('/'))
            {
                var parts = name.Split('/').Select(p => p.Trim()).ToArray();
                matches = all.Where(g => g.name == parts[^1] && AncestorsMatch(g.transform.parent, parts, parts.Length - 2)).ToList();
            }
            return matches.LastOrDefault(PlayerInput.Interactable) ?? matches.FirstOrDefault();
        }

        static bool AncestorsMatch(Transform t, string[] parts, int i)
        {
            for (; i >= 0 && t != null; t = t.parent) if (t.name == parts[i]) i--;
            return i < 0;
        }

        static IEnumerable<GameObject> Active()
        {
            foreach (var root in Engine.Roots)
                foreach (var g in Walk(root.transform)) yield return g;
        }

        static IEnumerable<GameObject> Walk(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) yield break;
            yield return t.gameObject;
            for (int i = 0; i < t.childCount; i++) foreach (var g in Walk(t.GetChild(i))) yield return g;
        }

        /// <summary>The active UI: each object's name and the state of its text and controls.</summary>
        public string Tree()
        {
            var sb = new StringBuilder();
            foreach (var root in Engine.Roots) Print(root.transform, 0, sb);
            return sb.ToString().TrimEnd();
        }

        static void Print(Transform t, int depth, StringBuilder sb)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var state = PlayerInput.Describe(t.gameObject);
            sb.Append(' ', depth * 2).Append(t.name);
            if (!string.IsNullOrWhiteSpace(state)) sb.Append("  ").Append(state.Trim());
            sb.Append('\n');
            for (int i = 0; i < t.childCount; i++) Print(t.GetChild(i), depth + 1, sb);
        }
    }
}
