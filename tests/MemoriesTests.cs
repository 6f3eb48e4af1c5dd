/*
 * Drives the Memories screen through a live hub and checks what is shown and what lands in the
 * saved preferences JSON. OpenNewBook signs in, opens the trip-book form from the Welcome map and
 * returns a hub with a new book. Each test then disposes that hub. Items and Position read the
 * stored state rather than the screen. Image and Import write real image files and feed them to
 * the photo picker through a setting. The last test calls MemoryMedia.Normalize directly, without
 * a hub.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Zalmevel.CentralHub.Tests
{
    public class MemoriesTests
    {
        /// <summary>Signs in as mara and creates a trip book from the Welcome "My Memories" destination.</summary>
        static Hub OpenNewBook(string title)
        {
            // If any step throws, the hub is disposed before the exception goes on, so a failed
            // sign-in does not leave it running. On success the caller owns the hub and must
            // dispose it.
            var hub = new Hub(server: true);
            try
            {
                hub.SignIn("mara", "pine-ridge-42");
                // The Welcome map takes the pointer once its arrival has settled.
                Assert.True(hub.WaitFor(() => hub.Run("click Launch My Memories") == ""));
                Assert.True(hub.WaitForText("Trip book name  input"));
                Assert.Equal("", hub.Run("type Trip book name " + title));
                hub.Click("Create trip book");
                return hub;
            }
            catch { hub.Dispose(); throw; }
        }

        /// <summary>
        /// Flattens the items of every memory page, in stored order, from the persisted JSON.
        /// Assertions see what was saved, not what is drawn.
        /// </summary>
        static MemoryMedia[] Items(Hub hub) => JsonUtility.FromJson<HubState>(hub.Preferences).personalMemories.SelectMany(m => m.items).ToArray();

        /// <summary>
        /// Single fails unless exactly one item exists. Rounding to whole units keeps small float
        /// drift from dragging out of the exact comparisons.
        /// </summary>
        static (float, float) Position(Hub hub) { var item = Items(hub).Single(); return (Mathf.Round(item.x), Mathf.Round(item.y)); }

        static string Image(string folder, string name, int width, int height)
        {
            // The pixel contents are never checked. Only the dimensions matter, and the encoding
            // is chosen from the extension.
            var texture = new Texture2D(width, height, TextureFormat.RGB24, false);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, name.EndsWith(".png") ? texture.EncodeToPNG() : texture.EncodeToJPG());
            return path;
        }

        static void Import(Hub hub, params string[] paths)
        {
            // The picker reads its paths from this setting, joined with colons, so the setting
            // must be in place before the button is clicked.
            Hub.Setting("ZALMEVEL_PICK", string.Join(":", paths));
            hub.Click("Import photos");
            // Waits for the import summary before returning, so callers can read Items straight
            // away.
            Assert.True(hub.WaitForText("item(s) added"));
        }

        [Fact]
        public void CreatesATripBookAndStartsAPage()
        {
            using var hub = OpenNewBook("Canyon Loop");
            Assert.Contains("Empty trip scrapbook", hub.Tree());
            hub.Click("New trip memory");
            Assert.Contains("Page 1 of 1", hub.Tree());
            string TitleFont() => hub.Find("Memory title").GetComponentInChildren<UnityEngine.UI.Text>().font.name;
            Assert.Equal("ScrapbookTitle", TitleFont());
            hub.Click("Title font");
            Assert.True(hub.WaitFor(() => TitleFont() == "ScrapbookBody", 5), TitleFont());
            var state = JsonUtility.FromJson<HubState>(hub.Preferences);
            var book = Assert.Single(state.memoryBooks);
            Assert.Equal("Canyon Loop", book.title);
            Assert.Equal(book.id, Assert.Single(state.personalMemories).bookId);
        }

        [Fact]
        public void PickedPhotosAreScaledAndStoredAndBadFilesCounted()
        {
            using var hub = OpenNewBook("Lakes");
            var folder = Directory.CreateTempSubdirectory("picks").FullName;
            string huge = Path.Combine(folder, "huge.png");
            // A sparse file one byte past 32 MiB. With broken.jpg it makes up the "2 could not be
            // read" in the expected summary.
            using (var stream = File.Create(huge)) stream.SetLength(32L * 1024 * 1024 + 1);
            File.WriteAllText(Path.Combine(folder, "broken.jpg"), "not an image");
            Import(hub, Image(folder, "wide.jpg", 2100, 700), Image(folder, "small.png", 64, 48), huge, Path.Combine(folder, "broken.jpg"));
            Assert.Contains("2 item(s) added; 2 could not be read", hub.Tree());
            var items = Items(hub);
            // Captions are the file names without extensions, kept in pick order. The two
            // unreadable files add no items.
            Assert.Equal(new[] { "wide", "small" }, items.Select(i => i.caption));
            var sizes = items.Select(i =>
            {
                var stored = new Texture2D(2, 2);
                Assert.True(stored.LoadImage(File.ReadAllBytes(Path.Combine(hub.Data, "MemoryPhotos", i.photo))));
                return (stored.width, stored.height);
            });
            // The wide picture is 2100×700. It is stored 2048 wide and 700×2048/2100 ≈ 682.7 high,
            // kept as 682. The 64×48 picture is stored unchanged.
            Assert.Equal(new[] { (2048, 682), (64, 48) }, sizes);
        }

        [Fact]
        public void MovingACardIsUndoneAndRedone()
        {
            using var hub = OpenNewBook("Ridge");
            Import(hub, Image(Directory.CreateTempSubdirectory("picks").FullName, "ridge.png", 64, 48));
            string id = Items(hub).Single().id;
            Assert.Equal("", hub.Run($"drag Scrapbook item {id} 90 -45"));
            // The card lands at (130, 65) after the drag. Undo must bring back its import position
            // of (30, 15), and Ctrl+Y must redo the same move.
            Assert.Equal((130f, 65f), Position(hub));
            hub.Click("Undo scrapbook");
            Assert.Equal((30f, 15f), Position(hub));
            hub.Run("key LeftControl+Y");
            Assert.Equal((130f, 65f), Position(hub));
        }

        [Fact]
        public void NormalizeKeepsARotatedCardOnThePage()
        {
            var item = new MemoryMedia { x = 1200, y = -50, width = 600, height = 500, rotation = 270 };
            item.Normalize();
            // A turn of 270 is stored as −90, which is 270 − 360.
            Assert.Equal(-90, item.rotation, 3);
            // Turned a quarter, the card's height lies across the page: the bounding box is height × width.
            Assert.Equal(400, item.width, 3);
            float centreX = item.x + item.width / 2, centreY = item.y + item.height / 2;
            // The turned card's right extent (centre + half height) must sit at 1210 and its top
            // extent (centre − half width) at 0. So the card, which started at y = −50, has been
            // moved back.
            Assert.InRange(centreX + item.height / 2, 1209.9f, 1210.1f);
            Assert.InRange(centreY - item.width / 2, -0.1f, 0.1f);
        }
    }
}
