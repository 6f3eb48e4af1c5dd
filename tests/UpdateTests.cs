/*
 * Checks that an update check ends in the Failed state with a readable message, both when the
 * server's manifest is unsigned and when no server answers. CheckFromSettings points the updater
 * at a server, opens App updates, waits until the updater is idle, presses the primary action and
 * waits until checking is over.
 */
using Xunit;

namespace Zalmevel.CentralHub.Tests
{
    public class UpdateTests
    {
        static HubUpdater CheckFromSettings(Hub hub, string server)
        {
            // The server setting must be in place before the updater is opened, so that the check
            // uses it.
            Hub.Setting("ZALMEVEL_SERVER", server);
            hub.Click("Settings");
            hub.Click("App updates");
            var updates = hub.Component<HubUpdater>();
            // The primary action is pressed only once the updater is idle, so the click starts a
            // check.
            Assert.True(hub.WaitFor(() => !updates.Busy, 20));
            hub.Click("Update primary action");
            Assert.True(hub.WaitFor(() => updates.State != HubUpdateState.Checking, 20));
            return updates;
        }

        [Fact]
        public void UnsignedManifestIsRefusedBySignatureCheck()
        {
            using var hub = new Hub(server: true);
            var updates = CheckFromSettings(hub, Services.Address);
            Assert.Equal(HubUpdateState.Failed, updates.State);
            Assert.True(hub.WaitForText("The update signature could not be verified."));
            // After the failure the primary button goes back to "Check for updates", so the user
            // can try again.
            Assert.Contains("Update primary action  text=\"Check for updates\"", hub.Tree());
        }

        [Fact]
        public void ServerThatIsDownCannotBeChecked()
        {
            using var hub = new Hub();
            // A local port that the test expects no service to answer on, so the check fails to
            // connect.
            var updates = CheckFromSettings(hub, "http://127.0.0.1:9");
            Assert.Equal(HubUpdateState.Failed, updates.State);
            Assert.True(hub.WaitForText("Could not check for updates right now."));
        }
    }
}
