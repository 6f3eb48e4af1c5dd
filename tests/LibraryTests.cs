/*
 * End-to-end tests for the Ordinance Library arrival, which runs in stages before the live
 * catalogue shows. One test follows a successful arrival to its final stage and checks that the
 * catalogue text follows the map's visibility. The other forces a failure by forgetting the
 * library session and pointing the server setting at an address with no server, then restores the
 * setting and expects Retry to complete the arrival.
 */
using Xunit;

namespace Zalmevel.CentralHub.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// The arrival object appears some time after the launch click, so the lookup is repeated
        /// inside the wait until one exists, giving up after 10 seconds.
        /// </summary>
        static LibraryArrival FindArrival(Hub hub)
        {
            LibraryArrival arrival = null;
            Assert.True(hub.WaitFor(() => (arrival = hub.Component<LibraryArrival>()) != null, 10));
            return arrival;
        }

        [Fact]
        public void ArrivalWalksTheStagesToTheLiveCatalogue()
        {
            HubFieldMap.SetMapVisible(true); // an earlier hub in this process may have closed with its update dialog open
            using var hub = new Hub(server: true);
            hub.SignIn("mara", "pine-ridge-42");
            hub.Click("Launch Ordinance Library");
            var arrival = FindArrival(hub);
            Assert.True(hub.WaitFor(() => arrival.IsComplete, 30));
            // A completed arrival is expected to end on stage 3.
            Assert.Equal(3, arrival.CurrentStage);
            Assert.True(hub.WaitForText("12 ordinances in the live catalogue"));
            Assert.Contains("Spring thaw closure", hub.Tree());
            // Hiding the map removes the catalogue text from the tree, and showing it brings the
            // text back, with a short wait for each change to take effect.
            HubFieldMap.SetMapVisible(false);
            hub.Run("wait 0.1");
            Assert.DoesNotContain("Spring thaw closure", hub.Tree());
            HubFieldMap.SetMapVisible(true);
            hub.Run("wait 0.1");
            Assert.Contains("Spring thaw closure", hub.Tree());
        }

        [Fact]
        public void FailedStepShowsRetryWhichStartsAgain()
        {
            using var hub = new Hub(server: true);
            hub.SignIn("mara", "pine-ridge-42");
            // The session is forgotten so that the launch must reach the server again, instead of
            // reusing the connection made at sign-in.
            HubFieldMap.ForgetLibrarySession();
            // This is the address Hub uses when no server is asked for, and the arrival is
            // expected to fail at it.
            Hub.Setting("ZALMEVEL_SERVER", "http://127.0.0.1:9");
            hub.Click("Launch Ordinance Library");
            var arrival = FindArrival(hub);
            Assert.True(hub.WaitFor(() => arrival.HasFailed, 30));
            // The failure has to come before the final stage.
            Assert.True(arrival.CurrentStage < 3);
            Assert.Contains("Retry library connection  button", hub.Tree());
            Hub.Setting("ZALMEVEL_SERVER", Services.Address);
            hub.Click("Retry library connection");
            // The arrival is looked up again, instead of reusing the failed one, before waiting
            // for completion.
            arrival = FindArrival(hub);
            Assert.True(hub.WaitFor(() => arrival.IsComplete, 30));
            Assert.True(hub.WaitForText("12 ordinances in the live catalogue"));
        }
    }
}
