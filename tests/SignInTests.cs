/*
 * Checks sign-in against a test server. The device flow, started from the Sign in button, ends on
 * approval or denial of the code shown. A remembered login renews at the next start, and the old
 * refresh token is refused once it has been replaced. Signing out clears the stored credential and
 * revokes the renewed token. TryLock lets only one holder at a time hold the credential lock. An
 * account without linked sites still gets Adventure, Memories and Garage, and their choices are
 * saved.
 */
using System.IO;
using Xunit;

namespace Zalmevel.CentralHub.Tests
{
    public class SignInTests
    {
        [Fact]
        public void DeviceFlowSignsInAndShowsTheAllowedDestinations()
        {
            using var hub = new Hub(server: true);
            hub.SignIn("mara", "pine-ridge-42");
            Assert.True(hub.WaitForText("Launch Maps  button"));
            var tree = hub.Tree();
            Assert.Contains("Launch Clubs  button", tree);
            Assert.Contains("Launch Ordinance Library  button", tree);
            hub.Click("Settings");
            Assert.Contains("SIGNED IN AS mara", hub.Tree());
        }

        [Fact]
        public void DeniedCodeEndsTheSignIn()
        {
            using var hub = new Hub(server: true);
            hub.Click("Sign in");
            hub.Click("Use ZALMEVEL username and password");
            var account = hub.Component<HubSignIn>();
            // The code appears only after the flow has contacted the server, so the test waits for
            // it before denying it on the server side.
            Assert.True(hub.WaitFor(() => account.Code != null, 10));
            Services.Approve(account.Code, "mara", "pine-ridge-42", "deny");
            Assert.True(hub.WaitFor(() => account.Message == "Sign-in was denied.", 30), account.Message);
            // A denied flow leaves no username and writes no stored credential.
            Assert.Null(account.Username);
            Assert.Null(HubCredentialStore.Read());
        }

        [Fact]
        public void RememberedLoginRenewsAtTheNextStartAndSignOutRevokesIt()
        {
            string data, first;
            using (var hub = new Hub(server: true))
            {
                data = hub.Data;
                hub.SignIn("dale", "gravel-road-17");
                // The stored refresh token from the first run is kept so it can be compared with
                // the renewed one and later replayed.
                first = HubCredentialStore.Read();
                Assert.NotNull(first);
            }
            // The second hub starts on the same data folder against a new server process that
            // carries over the earlier server state. Signing in again is therefore possible only
            // through the remembered token.
            using (var server = new ServerProcess(Services.State))
            using (var hub = new Hub(data, address: server.Address))
            {
                var account = hub.Component<HubSignIn>();
                // Renewal is complete once the user is signed in again and the stored token
                // differs from the first one.
                Assert.True(hub.WaitFor(() => account.Username == "dale" && HubCredentialStore.Read() != first, 30), account.Message);
                var renewed = HubCredentialStore.Read();
                // Replaying the first token straight to the token endpoint must give
                // invalid_grant, so each refresh token works only once.
                Assert.Contains("invalid_grant", Services.SendTo(server.Address, "auth.zalmevel.example", "/o/token/", ("client_id", "YOUR_CLIENT_ID"), ("grant_type", "refresh_token"), ("refresh_token", first)));
                hub.Click("Settings");
                hub.Click("Sign out");
                Assert.True(hub.WaitFor(() => account.Username == null && HubCredentialStore.Read() == null, 10));
                // Revocation may land after the local sign-out, so the renewed token is polled
                // until the server rejects it.
                Assert.True(hub.WaitFor(() => Services.SendTo(server.Address, "auth.zalmevel.example", "/o/token/", ("client_id", "YOUR_CLIENT_ID"), ("grant_type", "refresh_token"), ("refresh_token", renewed)).Contains("invalid_grant"), 10));
                hub.Click("Welcome");
                Assert.Contains("Sign in  button", hub.Tree());
            }
        }

        [Fact]
        public void CredentialLockAdmitsOneHolderAtATime()
        {
            using var hub = new Hub();
            var held = HubCredentialStore.TryLock();
            Assert.NotNull(held);
            // A second TryLock while the first is held returns null rather than blocking.
            // Disposing the holder frees the lock for the next caller.
            Assert.Null(HubCredentialStore.TryLock());
            held.Dispose();
            using var again = HubCredentialStore.TryLock();
            Assert.NotNull(again);
        }

        [Fact]
        public void UserWithoutSitesKeepsAdventureAndGarageWhichAreSaved()
        {
            using var hub = new Hub(server: true);
            hub.SignIn("theo", "first-ride-01");
            Assert.True(hub.WaitForText("Launch Garage  button"));
            var tree = hub.Tree();
            Assert.Contains("Launch My Memories  button", tree);
            Assert.DoesNotContain("Launch Maps", tree);
            Assert.DoesNotContain("Launch Clubs", tree);
            hub.Click("Settings");
            // The Settings page explains why Maps is missing for this account.
            Assert.Contains("Maps requires an active, linked Maps account.", hub.Tree());

            hub.Click("Welcome");
            hub.Click("Launch My Adventure");
            Assert.True(hub.WaitForText("Trip name  input"));
            Assert.Equal("", hub.Run("type Trip name Northwoods loop"));
            // The toggles are numbered from zero: toggling 2 sets the third checklist entry, as
            // the saved array shows.
            hub.Click("Checklist toggle 2");
            Assert.Contains("\"tripName\": \"Northwoods loop\"", hub.Preferences);
            // Carriage returns are stripped so the check of the indented JSON works with either
            // line ending.
            Assert.Contains("false,\n    false,\n    true", hub.Preferences.Replace("\r", ""));

            hub.Click("Back to the map");
            hub.Click("Launch Garage");
            Assert.True(hub.WaitForText("Inspect Trail ATV"));
            hub.Click("Inspect Trail ATV");
            hub.Click("Garage item action");
            hub.Click("Inspect First-aid pouch");
            hub.Click("Garage item action");
            // Using the action on the Trail ATV saves vehicle 1, and using it on the first-aid
            // pouch sets the first gear flag.
            Assert.Contains("\"garageVehicle\": 1", hub.Preferences);
            Assert.Contains("\"garageGear\": [\n    true", hub.Preferences.Replace("\r", ""));
        }
    }
}
