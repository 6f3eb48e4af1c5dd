// Stand-in for the Unity engine's static services: Time, Input, Application, Screen, Cursor, Display, Debug and settings.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => (float)Engine.scaledTime;
        public static double timeAsDouble => Engine.scaledTime;
        public static float unscaledTime => (float)Engine.unscaledTime;
        public static double unscaledTimeAsDouble => Engine.unscaledTime;
        public static float deltaTime => Engine.deltaTime;
        public static float unscaledDeltaTime => Engine.unscaledDelta;
        public static float smoothDeltaTime => Engine.deltaTime;
        public static int frameCount => Engine.frameCount;
        public static float realtimeSinceStartup => (float)Engine.realTime;
        public static double realtimeSinceStartupAsDouble => Engine.realTime;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly List<KeyCode[]> queued = new List<KeyCode[]>();
        static KeyCode[] pressed = Array.Empty<KeyCode>();
        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static string inputString { get; private set; } = "";

        /// <summary>Stub-only: the keys go down together on the next frame and up on the frame after.</summary>
        public static void Press(params KeyCode[] keys) { lock (queued) queued.Add(keys); }
        /// <summary>Stub-only: runs the action while the key is down, as when Return ends an edit.</summary>
        public static T WhileDown<T>(KeyCode key, Func<T> action)
        {
            bool wasDown = down.Add(key), wasHeld = held.Add(key);
            try { return action(); }
            finally { if (wasDown) down.Remove(key); if (wasHeld) held.Remove(key); }
        }
        /// <summary>Stub-only: where the pointer is, in screen pixels.</summary>
        public static void SetMousePosition(Vector2 p) => mousePosition = p;

        internal static void BeginFrame()
        {
            down.Clear(); up.Clear();
            foreach (var k in pressed) { held.Remove(k); up.Add(k); }
            pressed = Array.Empty<KeyCode>();
            lock (queued)
            {
                if (queued.Count == 0) return;
                pressed = queued[0]; queued.RemoveAt(0);
            }
            foreach (var k in pressed) { held.Add(k); down.Add(k); }
        }
        internal static void EndFrame() { }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        public static float GetAxisRaw(string axis)
        {
            switch (axis)
            {
                case "Horizontal": return (GetKey(KeyCode.RightArrow) || GetKey(KeyCode.D) ? 1 : 0) - (GetKey(KeyCode.LeftArrow) || GetKey(KeyCode.A) ? 1 : 0);
                case "Vertical": return (GetKey(KeyCode.UpArrow) || GetKey(KeyCode.W) ? 1 : 0) - (GetKey(KeyCode.DownArrow) || GetKey(KeyCode.S) ? 1 : 0);
                default: return 0;
            }
        }
        public static float GetAxis(string axis) => GetAxisRaw(axis);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        static string Setting(string name, string fallback) { var v = Environment.GetEnvironmentVariable(name); return string.IsNullOrEmpty(v) ? fallback : v; }
        static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>Setting ZALMEVEL_DATA; created on first use.</summary>
        public static string persistentDataPath { get { var p = Setting("ZALMEVEL_DATA", Path.Combine(Home, ".local", "share", "Zalmevel", "Central Hub")); Directory.CreateDirectory(p); return p; } }
        /// <summary>Setting ZALMEVEL_CACHE.</summary>
        public static string temporaryCachePath { get { var p = Setting("ZALMEVEL_CACHE", Path.Combine(Path.GetTempPath(), "Zalmevel", "Central Hub")); Directory.CreateDirectory(p); return p; } }
        /// <summary>Setting ZALMEVEL_STREAMING_ASSETS; defaults to StreamingAssets beside the program.</summary>
        public static string streamingAssetsPath => Setting("ZALMEVEL_STREAMING_ASSETS", Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
        public static string dataPath => AppContext.BaseDirectory;
        public static RuntimePlatform platform => OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static string version => "0.1.17";
        public static string productName => "ZALMEVEL Central Hub";
        public static string companyName => "ZALMEVEL";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>The command line the program was started with (the player sets it).</summary>
        public static string[] CommandLine = Array.Empty<string>();
        /// <summary>Stub-only: raised by Application.Quit.</summary>
        public static event Action QuitRequested;
        /// <summary>Prints the address: a person or a test plays the browser.</summary>
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);
        public static void Quit() { Console.WriteLine("[Quit]"); QuitRequested?.Invoke(); }
        public static void Quit(int exitCode) => Quit();
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution { public int width, height; public double refreshRate; }

    public static class Screen
    {
        public static int width { get; private set; } = 1440;
        public static int height { get; private set; } = 900;
        public static float dpi => 96;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static Resolution currentResolution => new Resolution { width = Display.main.systemWidth, height = Display.main.systemHeight, refreshRate = 60 };
        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w; height = h; fullScreenMode = mode;
            Console.WriteLine($"[Screen] {w}x{h} {mode}");
        }
        public static void SetResolution(int w, int h, bool full) => SetResolution(w, h, full ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        public static Display[] displays => new[] { main };
        public int systemWidth => 1920;
        public int systemHeight => 1080;
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static void Log(object message) => Console.WriteLine(message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Engine.Log(e);
        public static void LogException(Exception e, Object context) => Engine.Log(e);
    }

    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static int processorCount => Environment.ProcessorCount;
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static float shadowDistance { get; set; } = 150f;
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color ambientLight { get; set; } = Color.gray;
        public static Rendering.AmbientMode ambientMode { get; set; }
    }

    public static class GUIUtility
    {
        static string buffer = "";
        /// <summary>The clipboard: what is copied is printed, since a person or a test reads it there.</summary>
        public static string systemCopyBuffer { get => buffer; set { buffer = value ?? ""; Console.WriteLine("[Clipboard] " + buffer); } }
    }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used = 12 }
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public EventModifiers modifiers;
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public void Use() => type = EventType.Used;
        public static bool PopEvent(Event outEvent) => false;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}
