/*
 * Unit tests for the hub's plain rule classes, none of which needs a running hub. They cover state
 * repair and file storage, site access parsing, club directory filtering and paging, the offline
 * cipher, release version ordering and update manifest checks. The assembly attribute turns off
 * test parallelization for every test in this assembly, so tests that share files or settings run
 * one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using Zalmevel.CentralHub;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalmevel.CentralHub.Tests
{
    public class StateRules
    {
        [Fact]
        public void NormalizeRepairsEveryField()
        {
            // Every field is out of range at once: unknown theme, NaN speed, blank trip name,
            // short checklist, null notes, vehicle 7 and page 99.
            var s = new HubState { theme = "timber", animationSpeed = float.NaN, tripName = " ", checklist = new bool[2], memoryNotes = null, garageVehicle = 7, memoryPage = 99 };
            // A null memory and one that points at a missing book must be repaired too.
            s.personalMemories.Add(null);
            s.personalMemories.Add(new TripMemory { title = new string('x', 90), bookId = "gone" });
            s.Normalize();
            // The unknown theme falls back to "fantasy", while the legacy name "modern" below maps
            // to "modern-light".
            Assert.Equal("fantasy", s.theme);
            Assert.Equal(1f, s.animationSpeed);
            Assert.Equal("My next adventure", s.tripName);
            Assert.Equal(5, s.checklist.Length);
            Assert.Equal(new[] { "", "", "" }, s.memoryNotes);
            Assert.Equal(1, s.garageVehicle);
            // Page 99 is clamped to 3, and vehicle 7 is reset to 1 rather than clamped.
            Assert.Equal(3, s.memoryPage);
            // The null entry is dropped. The remaining memory's title is cut from 90 to 80
            // characters, and it is re-pointed at the single book that Normalize ensures exists.
            var memory = Assert.Single(s.personalMemories);
            Assert.Equal(80, memory.title.Length);
            Assert.Equal(s.memoryBooks.Single().id, memory.bookId);

            var other = new HubState { theme = "modern", animationSpeed = 9 };
            other.Normalize();
            Assert.Equal("modern-light", other.theme);
            // A speed of 9 is clamped down to 1.5.
            Assert.Equal(1.5f, other.animationSpeed);
        }

        [Fact]
        public void StoreSavesKeepsBackupAndRecoversBadFiles()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var path = Path.Combine(dir, "hub-preferences.json");
            var store = new HubStateStore(path);
            // Loading before any file exists gives defaults, and the default theme is
            // "modern-light".
            Assert.Equal("modern-light", store.Load().theme);
            Assert.True(store.Save(new HubState { tripName = "First" }));
            Assert.True(store.Save(new HubState { tripName = "Second" }));
            Assert.Equal("Second", store.Load().tripName);
            // The second save moves the first file's contents to the .bak copy.
            Assert.Contains("First", File.ReadAllText(path + ".bak"));

            // When the file cannot be parsed, Load returns defaults and sets Error. It also keeps
            // the unreadable text byte for byte in the .recovery file.
            File.WriteAllText(path, "{ not json");
            Assert.Equal("My next adventure", store.Load().tripName);
            Assert.NotNull(store.Error);
            Assert.Equal("{ not json", File.ReadAllText(path + ".recovery"));

            // A file of another version loads defaults instead of crashing startup.
            File.WriteAllText(path, "{\"version\":2,\"tripName\":\"Future\"}");
            Assert.Equal("My next adventure", store.Load().tripName);
            Assert.NotNull(store.Error);
        }
    }

    public class AccessRules
    {
        const string Sites = "{\"sites\":[{\"name\":\"Maps\",\"snapshot\":{\"linked\":true,\"active\":true}},{\"name\":\"Clubs\",\"snapshot\":{\"linked\":true,\"active\":false}},{\"name\":\"Ordinances\",\"unavailable\":true,\"snapshot\":{\"linked\":true,\"active\":true}}]}";

        [Fact]
        public void SiteAccessNeedsLinkedActiveAndUnambiguousSnapshot()
        {
            // Maps is linked and active, so it yields true. Clubs is linked but inactive, so it
            // yields false. Ordinances is marked unavailable, so it yields null even with a good
            // snapshot.
            Assert.True(HubAccess.ReadMapsAccess(Sites));
            Assert.False(HubAccess.ReadClubsAccess(Sites));
            Assert.Null(HubAccess.ReadOrdinanceAccess(Sites));
            // Null means undecided. That covers a site with no snapshot, a site name listed twice,
            // text that is not JSON and an empty string.
            Assert.Null(HubAccess.ReadMapsAccess("{\"sites\":[{\"name\":\"Maps\"}]}"));
            Assert.Null(HubAccess.ReadMapsAccess("{\"sites\":[{\"name\":\"Maps\",\"snapshot\":{\"linked\":true,\"active\":true}},{\"name\":\"Maps\",\"snapshot\":{\"linked\":true,\"active\":true}}]}"));
            Assert.Null(HubAccess.ReadMapsAccess("not json"));
            Assert.Null(HubAccess.ReadMapsAccess(""));
            var access = HubAccess.SignedIn("mara", true, false, true);
            Assert.True(access.Allows("Maps") && access.Allows("Clubs") && access.Allows("Garage"));
            // Allows matches destination names exactly, so the lower-case "maps" is refused.
            Assert.False(access.Allows("Ordinance Library") || access.Allows("maps"));
        }
    }

    public class ClubQueryRules
    {
        static HubClub Club(string id, string name, string state, string county, params string[] activities) =>
            new HubClub { id = id, name = name, state = state, county = county, activities = activities, summary = "" };

        [Fact]
        public void FiltersSortsAndSlices()
        {
            var clubs = new[]
            {
                Club("b", "Birch Riders", "WI", "Vilas", "ATV"), Club("a", "Aspen Trail Club", "WI", "Oneida", "ATV", "Snowmobile"),
                Club("c", "Cedar Crew", "MI", "Gogebic", "Snowmobile"), null
            };
            // The lower-case "wi" still matches the two "WI" clubs. The null entry in the list is
            // skipped, not thrown on.
            var query = new HubClubDirectoryQuery { State = "wi" };
            var preferences = new HubClubDirectoryPreferences();
            Assert.Equal(new[] { "a", "b" }, query.Apply(clubs, preferences).Select(c => c.id));
            // Adding an activity narrows the result to clubs that list it. Clear then resets the
            // filters before the search test.
            query.Activities.Add("Snowmobile");
            Assert.Equal(new[] { "a" }, query.Apply(clubs, preferences).Select(c => c.id));
            query.Clear();
            // Search matches part of a name without regard to case: "crew" finds "Cedar Crew".
            query.Search = "crew";
            Assert.Equal(new[] { "c" }, query.Apply(clubs, preferences).Select(c => c.id));
            query.Clear();
            query.Sort = 1; query.Descending = true;
            // Sort mode 1 with Descending gives the order b, a, c.
            Assert.Equal(new[] { "b", "a", "c" }, query.Apply(clubs, preferences).Select(c => c.id));
            query.Scope = 2;
            // Scope 2 with default preferences leaves nothing.
            Assert.Empty(query.Apply(clubs, preferences));

            // 41 rows: with one row on the clamped last page, index 2, pages hold 20 rows and are
            // counted from zero (20 + 20 + 1).
            var rows = Enumerable.Range(0, 41).Select(i => Club(i.ToString("D2"), "Club " + i.ToString("D2"), "WI", "Vilas")).ToArray();
            query = new HubClubDirectoryQuery { Page = 9 };
            Assert.Single(query.Slice(rows));
            // Slice also writes the clamped page back into the query, so Page drops from 9 to 2.
            Assert.Equal(2, query.Page);
        }
    }

    public class OfflineCipherRules
    {
        [Fact]
        public void RoundTripsAndRefusesTamperingAndOtherIdentities()
        {
            var key = HubOfflineCipher.NewKey();
            var plain = Encoding.UTF8.GetBytes(new string('m', 100));
            // The third argument binds the sealed bytes to an identity. Decrypting under a
            // different one must fail.
            var sealed_ = HubOfflineCipher.Encrypt(plain, key, "region-a");
            // A 100-byte plaintext seals to 164 bytes, a fixed overhead of 64.
            Assert.Equal(164, sealed_.Length);
            Assert.Equal(plain, HubOfflineCipher.Decrypt(sealed_, key, "region-a"));
            Assert.Throws<CryptographicException>(() => HubOfflineCipher.Decrypt(sealed_, key, "region-b"));
            // Flipping a single bit inside the sealed bytes must make Decrypt throw rather than
            // return altered data.
            sealed_[30] ^= 1;
            Assert.Throws<CryptographicException>(() => HubOfflineCipher.Decrypt(sealed_, key, "region-a"));
            Assert.Throws<CryptographicException>(() => HubOfflineCipher.Encrypt(plain, new byte[32], "region-a"));
        }
    }

    public class ReleaseRules
    {
        [Fact]
        public void VersionsCompareBySemanticRules()
        {
            // These follow semantic versioning. Numeric parts compare as numbers, so 10 > 9. A
            // release ranks above its pre-release. More pre-release identifiers rank higher when
            // the rest are equal. A numeric identifier ranks below an alphanumeric one.
            Assert.True(HubReleaseVersion.Compare("0.1.10", "0.1.9") > 0);
            Assert.True(HubReleaseVersion.Compare("1.0.0", "1.0.0-rc.1") > 0);
            Assert.True(HubReleaseVersion.Compare("1.0.0-alpha.1", "1.0.0-alpha") > 0);
            Assert.True(HubReleaseVersion.Compare("1.0.0-2", "1.0.0-beta") < 0);
            Assert.Equal(0, HubReleaseVersion.Compare("0.1.17-preview.1", "0.1.17-preview.1"));
            // A leading zero in a numeric part makes the version invalid, so Compare throws
            // instead of ordering it.
            Assert.Throws<FormatException>(() => HubReleaseVersion.Compare("01.0.0", "1.0.0"));
        }

        /// <summary>
        /// Builds a manifest with one artifact. Each optional argument spoils exactly one field.
        /// </summary>
        static string Manifest(string target = "windows-x64", string filename = "hub-0.1.18.zip", string url = "/downloads/hub-0.1.18.zip", string version = "0.1.18") =>
            "{\"version\":\"" + version + "\",\"app_version\":\"0.1.18\",\"artifacts\":[{\"filename\":\"" + filename + "\",\"sha256\":\"" + new string('a', 64) +
            "\",\"url\":\"" + url + "\",\"target\":\"" + target + "\",\"bytes\":100,\"signature\":\"" + Convert.ToBase64String(new byte[384]) + "\"}]}";

        [Fact]
        public void ReadRefusesEachBadManifest()
        {
            Assert.Equal("Invalid update version.", Assert.Throws<FormatException>(() => HubRelease.Read(Manifest(version: "0.1"), "windows-x64")).Message);
            // Each spoiled field gives its own message: a two-part version, a target other than
            // the one asked for, a file name without the version, and a download URL on another
            // host.
            Assert.Equal("An update for this computer is unavailable.", Assert.Throws<FormatException>(() => HubRelease.Read(Manifest(target: "macos"), "windows-x64")).Message);
            Assert.Equal("Invalid update package.", Assert.Throws<FormatException>(() => HubRelease.Read(Manifest(filename: "hub.zip", url: "/downloads/hub.zip"), "windows-x64")).Message);
            Assert.Equal("The update download address could not be verified.", Assert.Throws<FormatException>(() => HubRelease.Read(Manifest(url: "https://elsewhere.example/hub-0.1.18.zip"), "windows-x64")).Message);
            // With no field spoiled, the manifest passes every format check and is then refused at
            // signature verification, with a CryptographicException.
            Assert.Throws<CryptographicException>(() => HubRelease.Read(Manifest(), "windows-x64"));
            Assert.Throws<FormatException>(() => HubRelease.Read("", "windows-x64"));
        }
    }
}
