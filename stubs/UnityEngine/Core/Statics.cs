// Stand-in for the Unity engine's static services: Time, Input, Application, Screen, Cursor, Display, Debug and settings.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime => (float)Engine.unscaledTime;
        public static float unscaledDeltaTime => Engine.unscaledDelta;
        public static int frameCount => Engine.frameCount;
        public static float realtimeSinceStartup => (float)Engine.realTime;
        public static double realtimeSinceStartupAsDouble => Engine.realTime;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly List<KeyCode[]> queued = new List<KeyCode[]>();
        static KeyCode[] pressed = Array.Empty<KeyCode>();

        /// <summary>Stub-only: the keys go down together on the next frame and up on the frame after.</summary>
        public static void Press(params KeyCode[] keys) { lock (queued) queued.Add(keys); }
        /// <summary>Stub-only: runs the action while the key is down, as when Return ends an edit.</summary>
        public static T WhileDown<T>(KeyCode key, Func<T> action)
        {
            bool wasDown = down.Add(key), wasHeld = held.Add(key);
            try { return action(); }
            finally { if (wasDown) down.Remove(key); if (wasHeld) held.Remove(key); }
        }

        /// <summary>
        /// Keys change only through Press and WhileDown. Each frame takes at most one queued set,
        /// holds it for that frame and releases it on the next, whereas Unity reads the real
        /// keyboard and mouse.
        /// </summary>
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
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);
        /// <summary>
        /// Only these two axes exist, driven by the arrow and WASD keys, and any other name gives
        /// 0; Unity reads its configured axes and throws for an unknown axis name.
        /// </summary>
        public static float GetAxisRaw(string axis)
        {
            switch (axis)
            {
                case "Horizontal": return (GetKey(KeyCode.RightArrow) || GetKey(KeyCode.D) ? 1 : 0) - (GetKey(KeyCode.LeftArrow) || GetKey(KeyCode.A) ? 1 : 0);
                case "Vertical": return (GetKey(KeyCode.UpArrow) || GetKey(KeyCode.W) ? 1 : 0) - (GetKey(KeyCode.DownArrow) || GetKey(KeyCode.S) ? 1 : 0);
                default: return 0;
            }
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Clear, Return, Pause, Escape, Space,
        Quote, Comma, Minus, Period, Slash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon, Equals, LeftBracket, Backslash, RightBracket, BackQuote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand, LeftCommand, LeftWindows, RightWindows,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum RuntimePlatform { OSXPlayer, WindowsPlayer, LinuxPlayer }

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
        public static RuntimePlatform platform => OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>Stub-only: raised by Application.Quit.</summary>
        public static event Action QuitRequested;
        /// <summary>Prints the address: a person or a test plays the browser.</summary>
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);
        /// <summary>
        /// Quit only prints and raises QuitRequested, and the process goes on unless a handler ends
        /// it, unlike a Unity player, which shuts down.
        /// </summary>
        public static void Quit() { Console.WriteLine("[Quit]"); QuitRequested?.Invoke(); }
    }

    public enum FullScreenMode { FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static int width { get; private set; } = 1440;
        public static int height { get; private set; } = 900;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w; height = h; fullScreenMode = mode;
            Console.WriteLine($"[Screen] {w}x{h} {mode}");
        }
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        /// <summary>
        /// The monitor size is fixed at 1920 by 1080 here, not read from the real display as in
        /// Unity.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public enum CursorLockMode { None, Locked }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Debug
    {
        /// <summary>
        /// Always false in this stub, whatever the build.
        /// </summary>
        public static bool isDebugBuild => false;
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Engine.Log(e);
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static float shadowDistance { get; set; } = 150f;
    }

    public enum FogMode { ExponentialSquared }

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

    public sealed class Event { }

}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Flat }
}
