/*
 * End-to-end xunit tests for the Clubs page, each running a hub against the in-process server and
 * driving it through named clicks, typed text and the object tree. OpenClubs is the shared entry:
 * it signs in unless given a null user, keeps trying the Clubs launcher until the page opens, then
 * waits for a populated, idle directory. Row turns a club's display name into its id, and the
 * click names for saving, downloading or reading are built from those ids. Tests that read or
 * replace environment settings, such as HOME, put them back before they finish.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using Xunit;

namespace Zalmevel.CentralHub.Tests
{
    public class ClubsTests
    {
        /// <summary>Signs in and opens the Clubs page from the Welcome destination, waiting for the first sync.</summary>
        static HubClubs OpenClubs(Hub hub, string user = "mara", string password = "pine-ridge-42")
        {
            // A null user skips the dialog, so a hub that already remembers a login can renew it
            // without signing in again.
            if (user != null) hub.SignIn(user, password);
            var app = hub.Component<HubApp>();
            // The destination opens once the map has unfolded.
            Assert.True(hub.WaitFor(() => app.CurrentPage == "Clubs" || hub.Run("click Launch Clubs") == "" && false, 30));
            var clubs = hub.Component<HubClubs>();
            // On a timeout the page's status text becomes the failure message.
            Assert.True(hub.WaitFor(() => clubs.Clubs.Length > 0 && !clubs.Busy), clubs.Status);
            return clubs;
        }

        /// <summary>
        /// Single throws if the name matches no club or more than one, so a test fails at once on
        /// an ambiguous name.
        /// </summary>
        static string Row(HubClubs clubs, string name) => clubs.Clubs.Single(c => c.name == name).id;

        [Fact]
        public void FirstSyncReadsEveryPageAndShowsPictures()
        {
            using var hub = new Hub(server: true);
            var clubs = OpenClubs(hub);
            // 39 clubs come in pages of 12, so the directory holds all four pages.
            Assert.Equal(39, clubs.Clubs.Select(c => c.id).Distinct().Count());
            Assert.NotNull(clubs.SyncedAt);
            // The list shows eight clubs a page, so the first page reads 1–8 and the next page
            // 9–16.
            Assert.Contains("1–8 of 39 clubs", hub.Tree());
            hub.Click("Next directory page");
            Assert.Contains("9–16 of 39 clubs", hub.Tree());
            // Cover and logo pictures arrive as textures.
            Assert.True(hub.WaitFor(() => hub.Find("Club logo")?.GetComponent<UnityEngine.UI.RawImage>()?.texture is Texture2D { width: 128 }));
            // A hovered pin that is hidden (clustered or off the view) comes back without its label.
            Assert.True(hub.WaitFor(() => hub.Component<HubClubPinHover>() != null));
            var pin = hub.Component<HubClubPinHover>();
            // A null event argument is enough here, because only the label's visibility is
            // checked.
            pin.OnPointerEnter(null);
            Assert.True(pin.label.activeSelf);
            // Turning the pin off and on again stands in for it being hidden and then shown, and
            // the label must come back inactive.
            pin.gameObject.SetActive(false);
            pin.gameObject.SetActive(true);
            Assert.False(pin.label.activeSelf);
            hub.Click("Refresh clubhouse");
            // After the refresh, the wait needs both an idle page and the exact updated status, so
            // a refresh that is still running does not count.
            Assert.True(hub.WaitFor(() => !clubs.Busy && clubs.Status == "Club directory · updated just now"), clubs.Status);
            // Losing Clubs access drops the club data and leaves the page.
            hub.Component<HubApp>().ApplyAccess(HubAccess.SignedIn("mara", true));
            Assert.False(clubs.HasSessionData);
            Assert.Equal("Welcome", hub.Component<HubApp>().CurrentPage);
        }

        [Fact]
        public void SearchFiltersSortAndScopesNarrowTheDirectory()
        {
            using var hub = new Hub(server: true);
            OpenClubs(hub);
            // State and county together narrow the list to 5 clubs, and adding the activity
            // narrows it to 4.
            hub.Run("set Club state filter Wisconsin");
            hub.Run("set Club county filter Vilas");
            Assert.Contains("1–5 of 5 clubs", hub.Tree());
            hub.Run("set Club activity filter Snowmobile");
            hub.Run("set Club sort order Name Z–A");
            var tree = hub.Tree();
            Assert.Contains("1–4 of 4 clubs", tree);
            // The tree lists rows in display order, so under Name Z–A the Manitowish row must come
            // before the Eagle River row.
            Assert.True(tree.IndexOf("Manitowish Waters Trail Club  text") < tree.IndexOf("Eagle River Derby Riders  text"));
            hub.Run("type Search clubs Conover");
            Assert.Contains("1–1 of 1 clubs", hub.Tree());
            // The filters are cleared first, so the count of 3 for the My clubs scope is not
            // combined with the earlier state, county and search filters.
            hub.Click("Clear club filters");
            hub.Click("Club scope My clubs");
            tree = hub.Tree();
            Assert.Contains("1–3 of 3 clubs", tree);
            Assert.Contains("Land O' Lakes Border Riders  text", tree);
        }

        [Fact]
        public void SavedClubStaysWithItsAccountAfterARestart()
        {
            string data;
            using (var hub = new Hub(server: true))
            {
                // The data folder is kept so that the second hub starts on the same credentials
                // and preferences.
                data = hub.Data;
                var clubs = OpenClubs(hub);
                hub.Run("type Search clubs Conover");
                // The search narrows the list first so the save button for that club is on the
                // visible page.
                hub.Click("Save club " + Row(clubs, "Conover Trail Dusters"));
            }
            // Passing the old folder makes Hub reuse it instead of creating a fresh temporary one.
            using (var hub = new Hub(data, server: true))
            {
                // The remembered login renews by itself.
                var clubs = OpenClubs(hub, null);
                Assert.True(File.Exists(HubClubDirectoryPreferences.ForUser("mara")));
                hub.Click("Club scope Saved");
                var tree = hub.Tree();
                Assert.Contains("1–1 of 1 clubs", tree);
                Assert.Contains("Conover Trail Dusters  text", tree);
                // The star marks the row as saved.
                Assert.Contains("★  text", tree);
            }
        }

        [Fact]
        public void ProfileReadsAnEventAndOpensOnlyAVerifiedDocument()
        {
            // HOME is saved here and restored in finally, because Hub.Setting changes both the
            // managed and the C environment for the rest of the process.
            string home = Environment.GetEnvironmentVariable("HOME");
            using var hub = new Hub(server: true);
            // With HOME pointed at the data folder, downloads land under hub.Data, where the
            // folder path below expects them.
            Hub.Setting("HOME", hub.Data);
            try
            {
                var clubs = OpenClubs(hub);
                hub.Run("type Search clubs Eagle River");
                hub.Click("Explore featured club");
                string id = Row(clubs, "Eagle River Derby Riders");
                // Both the selection and an idle page are required, because the events and
                // documents load with the profile.
                Assert.True(hub.WaitFor(() => clubs.Selected?.id == id && !clubs.Busy), clubs.Status);
                // Events and documents each span more than one page (5 and 4 a page); members see all of them.
                Assert.True(clubs.Events.Length > 5 && clubs.Documents.Length > 4);
                hub.Click("Club service Events");
                // The earliest event by date is the one read, and the tree must then contain its
                // full description.
                var first = clubs.Events.OrderBy(e => e.date).First();
                hub.Click("Read club event " + first.id);
                Assert.Contains(first.description, hub.Tree());
                hub.Click("Club service Documents");
                var folder = Path.Combine(hub.Data, "Downloads", "ZALMEVEL Club Documents");
                // The code checks the sha256 of the record: a wrong one refuses the file and leaves nothing behind.
                var document = clubs.Documents.First(d => d.visibility == "public");
                string genuine = document.sha256;
                // The recorded hash is replaced with a string of the same length, so only its
                // content differs from the file's real digest.
                document.sha256 = new string('0', 64);
                hub.Click("Download club document " + document.id);
                Assert.True(hub.WaitFor(() => !clubs.Busy && clubs.Status.StartsWith("The document changed")), clubs.Status);
                // Directory.GetFiles throws if the folder is missing, so this also requires that
                // the folder exists after the refusal.
                Assert.Empty(Directory.GetFiles(folder));
                document.sha256 = genuine;
                hub.Click("Download club document " + document.id);
                Assert.True(hub.WaitFor(() => !clubs.Busy && clubs.Status == "Saved to Downloads / ZALMEVEL Club Documents."), clubs.Status);
                var saved = Directory.GetFiles(folder).Single();
                // Convert.ToHexString gives uppercase hex, so it is lowered to match the record's
                // form.
                Assert.Equal(genuine, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(saved))).ToLowerInvariant());
            }
            finally { Hub.Setting("HOME", home); }
        }

        [Fact]
        public void UserWithoutClubsNeverReachesThePageAndIsRefusedASession()
        {
            using var hub = new Hub(server: true);
            // This account is expected to sign in but not to hold Clubs access.
            hub.SignIn("june", "old-permit-09");
            Assert.True(hub.WaitForText("Launch Maps  button"));
            Assert.DoesNotContain("Launch Clubs", hub.Tree());
            // Navigation by name is refused as well, not only hidden from the Welcome tree.
            Assert.False(hub.Component<HubApp>().TryNavigate("Clubs"));
            var clubs = hub.Component<HubClubs>();
            // Refresh is called directly because the page can't be reached through the interface.
            clubs.Refresh();
            Assert.Equal("Verifying Clubs access. Use Settings to refresh your account.", clubs.Status);
            // A picture asks for a session, which the server refuses; the waiter is answered rather than left pending.
            bool answered = false;
            // A fresh random id matches no club, and the callback marks the wait answered only
            // when it is handed a null texture.
            clubs.Picture(new HubClub { id = Guid.NewGuid().ToString() }, "logo", texture => answered = texture == null);
            Assert.True(hub.WaitFor(() => answered), clubs.Status);
            Assert.Equal("Your ZALMEVEL account does not have Clubs access.", clubs.Status);
        }
    }
}
