using UnityEngine;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    /// Toggles the native window between a restored size and a panel that fills
    /// the display. Restore keeps the last windowed size that was clearly smaller
    /// than the display.
    public sealed class DesktopWindow : MonoBehaviour
    {
        /// <summary>
        /// Starting size used if the window is first expanded while already near display width, so
        /// no smaller size was ever recorded.
        /// </summary>
        int restoreWidth = 1280, restoreHeight = 800;

        public bool Expanded => Screen.fullScreenMode != FullScreenMode.Windowed;

        public void Toggle()
        {
            if (Expanded)
                Screen.SetResolution(restoreWidth, restoreHeight, FullScreenMode.Windowed);
            else
            {
                // A window at 90% of display width or more counts as already expanded; its size is
                // not kept as the restore size. Example: on a 1920 display, a 1700-wide window is
                // not recorded.
                if (Screen.width < Display.main.systemWidth * 0.9f)
                {
                    restoreWidth = Screen.width;
                    restoreHeight = Screen.height;
                }
                // macOS gets a maximized window instead of a borderless full-screen window.
                Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight,
                    Application.platform == RuntimePlatform.OSXPlayer ? FullScreenMode.MaximizedWindow : FullScreenMode.FullScreenWindow);
            }
        }

        void Update() { if (Input.GetKeyDown(KeyCode.F11)) Toggle(); }
    }

    public sealed class WindowButtonLabel : MonoBehaviour
    {
        public DesktopWindow window;
        public Text label;
        /// <summary>
        /// Polled every frame so the label follows any mode change, including one from the keyboard
        /// shortcut.
        /// </summary>
        void Update() { if (label != null) label.text = window.Expanded ? "Restore window" : "Expand window"; }
    }
}
