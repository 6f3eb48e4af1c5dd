/*
 * Runs the hub without a server and checks the shell around the destinations. The shell starts
 * signed out on the Welcome map. Settings survive a restart when a second hub is opened on the
 * first one's data folder. The style gallery saves the chosen theme. The quick menu closes on
 * Escape. F11 and the window button switch between fullscreen and windowed.
 */
using System.IO;
using Xunit;

namespace Zalmevel.CentralHub.Tests
{
    public class ShellTests
    {
        [Fact]
        public void StartsOnWelcomeMapSignedOut()
        {
            using var hub = new Hub();
            var tree = hub.Tree();
            Assert.Contains("Folding expedition map", tree);
            Assert.Contains("Sign in  button", tree);
            // Destination buttons such as Maps stay hidden until someone signs in.
            Assert.DoesNotContain("Maps  button", tree);
        }

        [Fact]
        public void SettingsSwitchAndSliderAreSavedAndRestored()
        {
            string data;
            using (var hub = new Hub())
            {
                // The data folder is kept so the second hub below starts from the same saved
                // preferences.
                data = hub.Data;
                hub.Click("Settings");
                hub.Click("Reduced motion switch");
                Assert.Equal("", hub.Run("set Animation speed 1.3"));
                Assert.Contains("\"reducedMotion\": true", hub.Preferences);
                Assert.Contains("\"animationSpeed\": 1.3", hub.Preferences);
            }
            // Opening a new hub on the old data folder proves the values were written to disk, not
            // just held in memory.
            using (var hub = new Hub(data))
            {
                hub.Click("Settings");
                var tree = hub.Tree();
                Assert.Contains("Reduced motion switch  button switch on", tree);
                Assert.Contains("1.3×", tree);
            }
        }

        [Fact]
        public void StyleGalleryChoosesAndSavesAStyle()
        {
            using var hub = new Hub();
            // The Styles button label carries the current theme name, so it changes to Sci-Fi
            // after the choice below.
            hub.Click("Styles  /  Modern Light");
            Assert.Contains("Preview Sci-Fi", hub.Tree());
            hub.Click("Use Sci-Fi");
            Assert.Contains("\"theme\": \"scifi\"", hub.Preferences);
            Assert.Contains("Styles  /  Sci-Fi", hub.Tree());
        }

        [Fact]
        public void QuickMenuOpensAndEscapeClosesIt()
        {
            using var hub = new Hub();
            hub.Click("Settings");
            hub.Click("Quick menu");
            Assert.Contains("Where to next?", hub.Tree());
            hub.Run("key Escape");
            // Closing is awaited rather than checked at once, since the menu may take time to go.
            Assert.True(hub.WaitFor(() => !hub.Tree().Contains("Where to next?"), 5));
            hub.Click("Quick menu");
            hub.Click("Choose interface style");
            Assert.Contains("Style gallery", hub.Tree());
        }

        [Fact]
        public void F11AndTheWindowButtonToggleTheWindow()
        {
            using var hub = new Hub();
            hub.Run("key F11");
            // F11 leaves windowed mode, and the Expand window button then brings it back.
            Assert.NotEqual(UnityEngine.FullScreenMode.Windowed, UnityEngine.Screen.fullScreenMode);
            hub.Click("Expand window");
            Assert.Equal(UnityEngine.FullScreenMode.Windowed, UnityEngine.Screen.fullScreenMode);
        }
    }
}
