/*
 * Tests for the Maps cabin, in two groups. End-to-end tests open the tile explorer through
 * OpenMaps and check movement, search, pins, full window, offline regions and per-account journals
 * against the in-process server. Direct tests call static helpers: the camera's Web Mercator
 * projection and wrapping, the journal's defaults and atomic saving, and the offline plan built
 * from a style. Views are checked through the explorer's journal fields and text, and offline data
 * through the files under HubOfflineMaps.Root.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Zalmevel.CentralHub.Tests
{
    public class MapsTests
    {
        /// <summary>Signs in and opens the Maps cabin from the Welcome map, waiting for the first drawn frame.</summary>
        static (Hub hub, HubNativeTileExplorer map) OpenMaps(string user = "mara", string password = "pine-ridge-42")
        {
            var hub = new Hub(server: true);
            try
            {
                hub.SignIn(user, password);
                // The Welcome map takes the pointer once its opening has played.
                Assert.True(hub.WaitFor(() => hub.Run("click Launch Maps") == ""));
                HubNativeTileExplorer map = null;
                // map may still be null when the wait times out, so the failure message reads its
                // loading text through a null check.
                Assert.True(hub.WaitFor(() => (map = hub.Component<HubNativeTileExplorer>()) != null && map.HasRendered), map?.loading.text);
                return (hub, map);
            }
            catch { hub.Dispose(); throw; }
        }

        [Fact]
        public void LiveMapDrawsAndMovesWithDragScrollZoomAndHome()
        {
            var (hub, map) = OpenMaps();
            using var _ = hub;
            Assert.Contains("ZALMEVEL Outdoors · Hybrid", map.connection.text);
            Assert.Equal("", hub.Run("drag Native tile explorer 200 100"));
            // The starting view is 45.75 N, 89.15 W, and this drag must move the centre to a lower
            // longitude and a lower latitude.
            Assert.True(map.journal.lon < -89.15 && map.journal.lat < 45.75);
            Assert.Equal("", hub.Run("scroll Native tile explorer 2"));
            hub.Click("Map zoom in");
            // Start zoom 9.5, plus .7 from the scroll of 2, plus 1 from the zoom-in button, gives
            // 11.2, compared to 6 decimals.
            Assert.Equal(9.5 + .7 + 1, map.journal.zoom, 6);
            hub.Click("Map zoom out");
            hub.Click("Map cabin home");
            // Home brings back both the starting position and zoom 9.5, after the zoom out as
            // well.
            Assert.True(hub.WaitForText("45.7500° N   89.1500° W   ·   Z 9.5"));
        }

        [Fact]
        public void SearchListsPlacesAndMovesToTheChosenOne()
        {
            var (hub, map) = OpenMaps();
            using var _ = hub;
            Assert.Equal("", hub.Run("type Map place search Rhine"));
            Assert.True(hub.WaitForText("Rhinelander · Oneida County, WI"));
            hub.Click("Map search result 0");
            // The chosen place sets zoom 13 and a latitude that is 45.64 to one decimal.
            Assert.Equal(13, map.journal.zoom);
            Assert.Equal(45.64, map.journal.lat, 1);
        }

        [Fact]
        public void PinsAreListedMovedToAndRemoved()
        {
            var (hub, map) = OpenMaps();
            using var _ = hub;
            // The first pin is made at zoom 9.5 and the second, after zooming in, at 10.5.
            hub.Click("Map cabin pin");
            hub.Click("Map zoom in");
            hub.Click("Map cabin pin");
            hub.Click("Map saved pins");
            Assert.Contains("Saved map pin 1  button", hub.Tree());
            hub.Click("Saved map pin 1");
            // Pin 1 is expected to carry the first pin's zoom of 9.5, so removing pin 0 should
            // leave that pin, as the journal check at the end confirms.
            Assert.Equal(9.5, map.journal.zoom);
            hub.Click("Map saved pins");
            hub.Click("Remove map pin 0");
            var tree = hub.Tree();
            Assert.Contains("Saved map pin 0  button", tree);
            Assert.DoesNotContain("Saved map pin 1", tree);
            Assert.Equal(9.5, HubMapJournal.Read(HubMapJournal.FileFor("mara")).pins.Single().zoom);
        }

        [Fact]
        public void FullWindowOpensByButtonAndKeysKeepingZoom()
        {
            var (hub, map) = OpenMaps();
            using var _ = hub;
            hub.Click("Full window map");
            // Full window keeps the exit and zoom controls but drops the leather surround.
            Assert.True(hub.Find("Exit full window map") != null && hub.Find("Map zoom in") != null && hub.Find("Map leather surround") == null);
            hub.Click("Exit full window map");
            Assert.Null(hub.Find("Full window map controls"));
            // F11 turns full window on and off again, in the same way as the buttons.
            Assert.Equal("", hub.Run("key F11"));
            Assert.NotNull(hub.Find("Full window map controls"));
            Assert.Equal("", hub.Run("key F11"));
            Assert.Null(hub.Find("Full window map controls"));
            hub.Click("Full window map");
            Assert.Equal("", hub.Run("key Escape"));
            // Escape leaves full window, and the surround must return and the map draw again.
            Assert.True(hub.Find("Map leather surround") != null && hub.WaitFor(() => map.HasRendered));
        }

        [Fact]
        public void OfflineRegionDownloadsEncryptedAndReadsBackThroughTheReader()
        {
            var (hub, map) = OpenMaps();
            using var _ = hub;
            hub.Click("Select offline map area");
            // In selection mode the drag marks an area, which opens the save panel.
            Assert.Equal("", hub.Run("drag Native tile explorer 40 30"));
            Assert.True(hub.WaitForText("Save this part of the map"));
            // Two presses of the detail button are expected to reach Regional at zoom 12.
            hub.Click("Offline region detail");
            hub.Click("Offline region detail");
            Assert.Contains("Regional · Z12", hub.Tree());
            Assert.Equal("", hub.Run("type Offline region name Lakes"));
            hub.Click("Download encrypted region");
            Assert.True(hub.WaitFor(() => !map.Offline.Busy && HubOfflineMaps.Regions("mara").Length == 1, 60), map.Offline.Status);
            var region = HubOfflineMaps.Regions("mara")[0];
            Assert.Equal("Lakes", region.name);
            Assert.Contains("Saved “Lakes”", hub.Tree());
            // The reader decrypts the saved files named in the region's manifest.
            using (var reader = map.Offline.Open("mara", region))
            {
                var url = reader.Manifest.urls.First(u => u.EndsWith(".json"));
                Assert.NotEmpty(reader.Read(url));
                // Each resource is stored under the region id as the hash of its URL with a .nhe
                // extension.
                var file = Path.Combine(HubOfflineMaps.Root("mara"), region.id, HubOfflineCipher.Hash(url) + ".nhe");
                var sealedBytes = File.ReadAllBytes(file);
                // Cutting off the last byte must make the read fail with a null result and a set
                // Error, rather than return the earlier content.
                File.WriteAllBytes(file, sealedBytes.Take(sealedBytes.Length - 1).ToArray());
                Assert.Null(reader.Read(url));
                Assert.NotNull(reader.Error);
                // With the original bytes back, the same reader reads again and clears Error.
                File.WriteAllBytes(file, sealedBytes);
                Assert.NotEmpty(reader.Read(url));
                Assert.Null(reader.Error);
            }
            hub.Click("Open offline region " + region.id);
            // OfflineResourceRequests above zero shows that the drawn map was served from the
            // region's files.
            Assert.True(hub.WaitFor(() => map.OfflineRegion?.id == region.id && map.HasRendered && map.OfflineResourceRequests > 0), map.loading.text);
            Assert.Contains("OFFLINE · Lakes", map.connection.text);
        }

        [Fact]
        public void RemovingTheOpenRegionDeletesItsFilesAndKeyAndGoesLive()
        {
            var (hub, map) = OpenMaps();
            using var _ = hub;
            // The area is downloaded directly at zoom 10, skipping the selection interface.
            map.DownloadArea("Check", new HubMapBounds { west = -89.44, east = -89.40, south = 45.62, north = 45.65 }, 10);
            Assert.True(hub.WaitFor(() => !map.Offline.Busy && HubOfflineMaps.Regions("mara").Length == 1, 60), map.Offline.Status);
            var region = HubOfflineMaps.Regions("mara")[0];
            hub.Click("Manage saved regions");
            hub.Click("Open offline region " + region.id);
            Assert.True(hub.WaitFor(() => map.OfflineRegion != null && map.HasRendered));
            hub.Click("Manage saved regions");
            hub.Click("Remove offline region " + region.id);
            Assert.Empty(HubOfflineMaps.Regions("mara"));
            Assert.False(Directory.Exists(Path.Combine(HubOfflineMaps.Root("mara"), region.id)));
            // Removal also empties the vault slot for the region's key, besides deleting its
            // folder.
            Assert.Null(HubOfflineVault.Read(HubOfflineMaps.KeySlot("mara", region.id)));
            // With the open region gone, the map must return to live data and draw again.
            Assert.True(hub.WaitFor(() => map.OfflineRegion == null && map.HasRendered));
            Assert.Contains("Saved region removed from this device.", hub.Tree());
        }

        [Fact]
        public void JournalIsSavedPerAccount()
        {
            var (hub, map) = OpenMaps();
            using (hub)
            {
                hub.Click("Map layer Evening map");
                // Leaving the cabin writes the journal, so the night setting is already on disk.
                hub.Click("Leave map cabin");
                Assert.True(HubMapJournal.Read(HubMapJournal.FileFor("mara")).night);
                hub.Click("Settings");
                hub.Click("Sign out");
                hub.Click("Welcome");
                hub.SignIn("dale", "gravel-road-17");
                Assert.True(hub.WaitFor(() => hub.Run("click Launch Maps") == ""));
                // dale's map starts with the evening map off, as mara's setting is not carried
                // over.
                Assert.True(hub.WaitForText("Evening map switch  toggle off"));
                hub.Click("Map zoom in");
                hub.Click("Leave map cabin");
                // dale's 9.5 plus one zoom-in step gives 10.5, and mara's file keeps 9.5.
                Assert.Equal(10.5, HubMapJournal.Read(HubMapJournal.FileFor("dale")).zoom);
                Assert.Equal(9.5, HubMapJournal.Read(HubMapJournal.FileFor("mara")).zoom);
            }
        }

        [Fact]
        public void CameraProjectsAndWrapsWebMercator()
        {
            // Zoom 0 is expected to give a scale of 512, and longitude 0 to sit at x = .5, the
            // middle of the unit range.
            Assert.Equal(512, HubMapCamera.Scale(0));
            Assert.Equal(.5, HubMapCamera.X(0));
            Assert.Equal(-89.15, HubMapCamera.Longitude(HubMapCamera.X(-89.15)), 9);
            Assert.Equal(45.75, HubMapCamera.Latitude(HubMapCamera.Y(45.75)), 9);
            // Latitudes beyond the Web Mercator limit of 85.05112878 project to the same y as that
            // limit.
            Assert.Equal(HubMapCamera.Y(85.05112878), HubMapCamera.Y(89), 9);
            // Longitude 181 wraps to -179.
            Assert.Equal(-179, HubMapCamera.Longitude(HubMapCamera.X(181)), 9);
            // An offset of .9 across the unit width wraps to the shorter -.1.
            Assert.Equal(-.1, HubMapCamera.WrappedOffset(.9), 9);
        }

        [Fact]
        public void JournalReadsDefaultsForBadFilesAndSavesAtomically()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("journal").FullName, "j.json");
            // A missing file reads as the defaults, and a file that is not JSON also reads as
            // defaults.
            Assert.Equal(45.75, HubMapJournal.Read(path).lat);
            File.WriteAllText(path, "not json");
            Assert.True(HubMapJournal.Read(path).labels);
            // Latitude 95 is out of range, and the test expects all three of lat, lon and zoom
            // reset to 45.75, -89.15 and 9.5 while night stays true. The pin with an empty name is
            // kept and renamed Field view, the pin at zoom 30 is dropped, and the empty region id
            // reads as null.
            File.WriteAllText(path, "{\"lat\":95,\"lon\":10,\"zoom\":12,\"night\":true,\"pins\":[{\"name\":\"\",\"lat\":1,\"lon\":2,\"zoom\":5},{\"name\":\"x\",\"lat\":1,\"lon\":2,\"zoom\":30}],\"offlineRegionId\":\"\"}");
            var journal = HubMapJournal.Read(path);
            Assert.Equal((45.75, -89.15, 9.5, true), (journal.lat, journal.lon, journal.zoom, journal.night));
            Assert.Equal("Field view", journal.pins.Single().name);
            Assert.Null(journal.offlineRegionId);
            journal.lat = 46; journal.Save(path);
            Assert.Equal(46, HubMapJournal.Read(path).lat);
            // After saving, a .bak copy remains and no .tmp file is left behind.
            Assert.True(File.Exists(path + ".bak") && !File.Exists(path + ".tmp"));
            // Longitude 181 and zoom 2.9 are both rejected.
            Assert.False(HubMapJournal.Valid(0, 181, 10) || HubMapJournal.Valid(0, 0, 2.9));
        }

        [Fact]
        public void OfflinePlanListsTilesSpritesAndGlyphsForASmallArea()
        {
            const string style = "{\"sources\":{\"t\":{\"type\":\"vector\",\"tiles\":[\"https://maps.zalmevel.example/tiles/riding/{z}/{x}/{y}.mvt\"],\"minzoom\":10,\"maxzoom\":14}," +
                "\"far\":{\"type\":\"vector\",\"tiles\":[\"https://maps.zalmevel.example/tiles/far/{z}/{x}/{y}.mvt\"],\"bounds\":[0,0,10,10]}}," +
                "\"sprite\":\"https://maps.zalmevel.example/sprite\",\"glyphs\":\"https://maps.zalmevel.example/osm/assets/fonts/{fontstack}/{range}.pbf\"," +
                "\"layers\":[{\"layout\":{\"text-font\":[\"Noto Sans\"]}}]}";
            var bounds = new HubMapBounds { west = -89.44, east = -89.40, south = 45.62, north = 45.65 };
            // 11 is the deepest zoom the plan covers for this area.
            var plan = HubOfflinePlan.Create(style, bounds, 11);
            Assert.Equal(9 + 9 + 4 + 256, plan.urls.Count);
            // With the standard z/x/y tiling at zoom 11, -89.44 gives x = (90.56 / 360) × 2048 ≈
            // 515.2, so 515, and a latitude near 45.63 gives y ≈ 731.
            Assert.Contains("https://maps.zalmevel.example/tiles/riding/11/515/731.mvt", plan.urls);
            // The fontstack's space is written as %20 in the glyph URL.
            Assert.Contains("https://maps.zalmevel.example/osm/assets/fonts/Noto%20Sans/0-255.pbf", plan.urls);
            // The estimate counts 40 KiB for each URL in the plan.
            Assert.Equal(plan.urls.Count * 40L * 1024, plan.EstimatedBytes);
            // Zoom 17 is rejected, and Canonical rejects this plain-http URL.
            Assert.Throws<ArgumentException>(() => HubOfflinePlan.Create(style, bounds, 17));
            Assert.Throws<InvalidOperationException>(() => HubOfflinePlan.Canonical("http://maps.zalmevel.example/x"));
        }
    }
}
