/*
 * Builds parts of the hub's runtime Unity UI in code: a modal update dialog on its own overlay
 * canvas, a walkable village scene with a cabin-decor panel, and the list views behind the field
 * map and its offline region folio. FieldMapSession and OfflineMapUi hold references that the
 * owning HubApp must wire up before their methods run. They call back into HubApp helpers (Rect,
 * Label, PaperMenuButton, Navigate) to rebuild their scroll contents each time a list is shown.
 * Shared state runs through the owner: mapsFullWindow, the saved village choices in state, and
 * villageLibrarySnapshot. FieldGuideArrival fades an element in on its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    public sealed partial class HubApp : MonoBehaviour
    {
        public static readonly string[] Modules =
        {
            "Ordinance Library", "My Adventure", "Maps", "My Memories", "Garage", "Clubs", "Print Studio", "Junior Explorers", "Operations", "Agency Insights"
        };
        private static readonly string[] Checklist =
        {
            "Check trail access and conditions", "Pack recovery and first-aid gear", "Check fuel, tires and equipment", "Share the plan with someone", "Pack water and weather layers"
        };
        private static readonly string[] GarageItems =
        {
            "Expedition 4×4", "Trail ATV", "First-aid pouch", "Recovery rope", "Equipment case"
        };
        private float desktopWidth = 1440f;
        private string page = "Welcome";
        private readonly Color ivory = HubTheme.Hex("F5EDD9");
        /// <summary>
        /// Read once when the component is created. It matches only an exact, case-sensitive
        /// "--maps" argument anywhere on the command line. The same holds for "--clubs" below.
        /// </summary>
        private bool launchMaps = Array.IndexOf(Environment.GetCommandLineArgs(), "--maps") >= 0;
        private bool launchClubs = Array.IndexOf(Environment.GetCommandLineArgs(), "--clubs") >= 0;
        private readonly Color newsInk = HubTheme.Hex("26392F");
        private readonly Color newsMuted = HubTheme.Hex("6B6657");
        private readonly Color newsPaper = HubTheme.Hex("F3ECD9");
        private readonly Color newsRust = HubTheme.Hex("8E4937");
        private HubClubDirectoryQuery directoryQuery = new HubClubDirectoryQuery();
        private readonly Color directoryGreen = HubTheme.Hex("173E2B");
        private readonly Color directoryWhite = HubTheme.Hex("F8F8F2");
        private readonly Color directoryBrass = HubTheme.Hex("B69C61");

        private void OpenUpdateDialog()
        {
            // Only one dialog may exist at a time, so a second call while it is open does nothing.
            if (updateCanvas != null) return;
            // A separate overlay canvas with sortingOrder 100 draws the dialog above the main
            // screen without changing that screen's hierarchy.
            updateCanvas = new GameObject("Update notification", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            updateCanvas.transform.SetParent(transform);
            var canvas = updateCanvas.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 100;
            // The 1440×900 reference with Expand scaling lets the fixed pixel layout below fit
            // fully on any aspect ratio.
            var scaler = updateCanvas.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1440, 900); scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            // The backdrop is centred, so the panel's 355,205 offset keeps it in the middle of the
            // reference area.
            var shade = Rect(updateCanvas.transform, "Update backdrop", 0, 0, 1440, 900); shade.anchorMin = shade.anchorMax = new Vector2(.5f, .5f); shade.pivot = new Vector2(.5f, .5f); shade.anchoredPosition = Vector2.zero;
            // The shade takes raycasts so that clicks cannot reach the hub UI behind the dialog.
            Flat(shade, "Update shade", 0, 0, 1440, 900, new Color(0, 0, 0, .72f)).raycastTarget = true;
            var panel = Panel(shade, "Update panel", 355, 205, 730, 490, theme.panel, false);
            Label(panel, "ZALMEVEL CENTRAL HUB", 38, 28, 650, 28, 14, theme.muted);
            updateTitle = Label(panel, "", 38, 77, 650, 76, 35, theme.text, true);
            updateStatus = Label(panel, "", 38, 162, 650, 70, 21, theme.text);
            updateNotes = Label(panel, "", 38, 243, 650, 110, 18, theme.muted);
            primaryUpdate = Button(panel, "Update primary action", 38, 393, 315, 57, () =>
            {
                // The one primary button moves through the update flow by state: Ready installs,
                // Available downloads, and any other state checks again.
                if (updates.State == HubUpdateState.Ready) updates.Install();
                else if (updates.State == HubUpdateState.Available) updates.Download();
                else updates.Check();
            }, true, false);
            // The update is marked dismissed only when one was actually offered. The dialog closes
            // in every case.
            secondaryUpdate = Button(panel, "Update secondary action", 371, 393, 321, 57, () => { if (updates.State == HubUpdateState.Available || updates.State == HubUpdateState.Ready) updates.Dismissed = true; CloseUpdateDialog(); }, false, false);
            cancelUpdate = Button(panel, "Cancel update download", 38, 351, 300, 32, () => { updates.CancelDownload(); CloseUpdateDialog(); }, false, false);
            cancelUpdate.GetComponentInChildren<Text>().text = "Cancel download";
            primaryUpdateText = primaryUpdate.GetComponentInChildren<Text>(); secondaryUpdateText = secondaryUpdate.GetComponentInChildren<Text>();
            // The title, status and notes labels start empty, and UpdateNotifications is called
            // right after they exist. Focus starts on the secondary button, the action that does
            // not start a change.
            secondaryUpdate.Select(); UpdateNotifications();
        }
        private void CloseUpdateDialog()
        {
            if (updateCanvas == null) return;
            // The canvas is deactivated first because Destroy takes effect only at the end of the
            // frame. The dialog therefore disappears at once.
            updateCanvas.SetActive(false); Destroy(updateCanvas); updateCanvas = null;
            // Restores input on the main screen's CanvasGroup, if it has one, and shows the field
            // map again.
            var blocker = screen.parent.GetComponent<CanvasGroup>(); if (blocker != null) blocker.blocksRaycasts = blocker.interactable = true; HubFieldMap.SetMapVisible(true);
            // Clears the selection so it no longer points at a button that was just destroyed.
            EventSystem.current?.SetSelectedGameObject(null);
        }
        private void VillageWorld()
        {
            // A full-screen RawImage handed to the explorer at Initialize. It is made the first
            // sibling so it draws behind all controls, and it ignores raycasts so clicks reach the
            // buttons.
            var background = Rect(screen.parent, "Walkable lakeside village", 0, 0, 1440, 900).gameObject.AddComponent<RawImage>();
            background.rectTransform.anchorMin = Vector2.zero; background.rectTransform.anchorMax = Vector2.one; background.rectTransform.offsetMin = background.rectTransform.offsetMax = Vector2.zero;
            background.transform.SetAsFirstSibling(); background.raycastTarget = false;
            var explorer = screen.gameObject.AddComponent<VillageExplorer>();

            var headerRect = Flat(screen, "Village header", 24, 22, desktopWidth - 48, 90, new Color(.08f, .14f, .12f, .89f)).rectTransform;
            var mark = Rect(headerRect, "Official ZALMEVEL logo", 20, 17, 150, 42).gameObject.AddComponent<RawImage>();
            mark.texture = Resources.Load<Texture2D>("Brand/zalmevel-white"); mark.raycastTarget = false;
            explorer.location = Label(headerRect, "ZALMEVEL / LAKESIDE VILLAGE", 197, 15, desktopWidth - 770, 32, 22, ivory, true);
            Label(headerRect, "A place for the road ahead", 198, 50, 500, 23, 13, new Color(.76f, .78f, .66f));
            PaperMenuButton(headerRect, "Village decorate", "Decorate", desktopWidth - 570, 21, 170, 45, () => explorer.ToggleDecor?.Invoke(), ivory);
            PaperMenuButton(headerRect, "Village return", "Picnic map", desktopWidth - 369, 21, 250, 45, () => Navigate("Welcome"), ivory);

            Flat(screen, "Village controls backdrop", 24, 818, desktopWidth - 48, 60, new Color(.08f, .14f, .12f, .88f));
            explorer.hint = Label(screen, "W A S D  Walk    /    Hold right mouse to look", 48, 832, desktopWidth - 400, 35, 16, ivory);
            PaperMenuButton(screen, "Village return to path", "Return to path", desktopWidth - 298, 830, 244, 35, () => explorer.Teleport(new Vector3(0, .6f, -20), 0), ivory);

            var decor = Panel(screen, "Cabin furnishings", 40, 140, 360, 370, HubTheme.Hex("EFE5CE"), false);
            var ink = HubTheme.Hex("293D32");
            Label(decor, "MAKE IT YOUR BASECAMP", 22, 18, 320, 26, 14, ink, true);
            Label(decor, "Cabin finish", 22, 59, 310, 29, 24, ink, true);
            var finish = Label(decor, "", 22, 102, 310, 25, 18, ink);
            Label(decor, "Writing desk", 22, 184, 310, 29, 24, ink, true);
            var layout = Label(decor, "", 22, 224, 310, 25, 18, ink);
            Label(decor, "Saved on this device. The current trip name appears on each cabin’s wall map.", 22, 302, 310, 53, 14, ink);
            // The arrays are indexed directly by the saved values, which must be 0 to 2. Any other
            // value throws IndexOutOfRangeException.
            Action refresh = () =>
            {
                finish.text = new[] { "01  Weathered cedar", "02  Smoked timber", "03  Pale pine" }[state.villageFinish];
                layout.text = new[] { "01  West window", "02  Center of the room", "03  East window" }[state.villageLayout];
                explorer.Decorate(state.villageFinish, state.villageLayout, state.tripName); };
            // Cycles 0→1→2→0 with modulo 3. The choice is saved before refresh applies it to the
            // scene.
            PaperMenuButton(decor, "Next cabin finish", "Change finish  →", 20, 134, 316, 34, () => { state.villageFinish = (state.villageFinish + 1) % 3; Save(); refresh(); }, ink);
            PaperMenuButton(decor, "Next desk layout", "Move writing desk  →", 20, 257, 316, 34, () => { state.villageLayout = (state.villageLayout + 1) % 3; Save(); refresh(); }, ink);
            // The decor panel starts hidden and opens only through ToggleDecor.
            decor.gameObject.SetActive(false);
            // Walking is turned off while the panel is open and turned back on when it closes.
            explorer.ToggleDecor = () => { var show = !decor.gameObject.activeSelf; decor.gameObject.SetActive(show); explorer.MovementEnabled = !show; };
            explorer.Open = destination =>
            {
                // Before leaving for the library, the current village view is captured into a
                // texture kept in villageLibrarySnapshot.
                if (destination == "Ordinance Library")
                {
                    // Textures made at runtime are not freed by garbage collection, so the
                    // previous snapshot is destroyed explicitly.
                    if (villageLibrarySnapshot != null) Destroy(villageLibrarySnapshot);
                    explorer.View.Render();
                    // ReadPixels reads from the active render target. The camera's target is made
                    // active for the copy, and the previous target is restored afterwards.
                    var previous = RenderTexture.active;
                    RenderTexture.active = explorer.View.targetTexture;
                    // RGB24 with no mipmaps, sized to the camera's render texture.
                    villageLibrarySnapshot = new Texture2D(explorer.View.targetTexture.width, explorer.View.targetTexture.height, TextureFormat.RGB24, false);
                    villageLibrarySnapshot.ReadPixels(new Rect(0, 0, explorer.View.targetTexture.width, explorer.View.targetTexture.height), 0, 0);
                    // Apply uploads the pixels that were read so the texture can be drawn.
                    villageLibrarySnapshot.Apply();
                    RenderTexture.active = previous;
                }
                Navigate(destination);
            };
            // Initialize runs after every explorer callback is assigned. refresh then fills the
            // panel labels from the same saved values.
            explorer.Initialize(background, Access, state.villageFinish, state.villageLayout, state.tripName);
            refresh();
            // The village has no first control to focus, so any focus still pending is cancelled.
            firstControl = null; focusPending = false;
        }

        [Serializable]
        private sealed class BookSnapshot { public MemoryBook book; public List<TripMemory> pages; public int page; }
        private sealed class BookHistory
        {
            /// <summary>
            /// Undo and redo entries are kept as strings, one history per key in
            /// scrapbookHistories.
            /// </summary>
            public List<string> undo = new List<string>();
            public List<string> redo = new List<string>();
        }
        private readonly Dictionary<string, BookHistory> scrapbookHistories = new Dictionary<string, BookHistory>();

        private sealed class FieldMapSession
        {
            internal HubApp owner;
            internal RectTransform view, full, border, fullControls, zoom;
            internal HubNativeTileExplorer map;
            internal Action<bool> mode;
            internal HubMapJournal journal;
            internal InputField input;
            internal RectTransform note, choices, results;
            internal ScrollRect resultScroll;
            internal Text noteTitle, noteBody;
            internal Color ink;
            internal Action showPins;

            internal void BackToMenu() { owner.Navigate("Welcome"); }
            /// <summary>
            /// Moves the map view between the full-window host and the bordered frame. In the frame
            /// it is inset 9 on each side.
            /// </summary>
            internal void SetFullWindow(bool on)
            {
                owner.mapsFullWindow = on;
                view.SetParent(on ? full : border, false);
                HubApp.Stretch(view, on ? 0 : 9, on ? 0 : 9, on ? 0 : 9, on ? 0 : 9);
                // In full window the view goes to the back so the full-window controls draw over
                // it. In the frame it goes to the front.
                if (on) view.SetAsFirstSibling(); else view.SetAsLastSibling();
                fullControls.gameObject.SetActive(on);
                // The zoom buttons and the loading label shift to clear the full-window controls.
                // The viewport is refreshed last because the view's size has changed.
                if (zoom != null) HubApp.Right(zoom, 62, on ? 80 : 15);
                map.loading.rectTransform.anchoredPosition = new Vector2(35, on ? -85 : -26);
                map.RefreshViewport();
            }
            /// <summary>
            /// These three entries all route through the mode delegate. Only OpenFlyout passes
            /// true.
            /// </summary>
            internal void OpenFlyout() { mode(true); }
            internal void RestoreMap() { mode(false); }
            internal void CloseMapEditing() { mode(false); }
            /// <summary>
            /// Back cancels an area selection first. Otherwise it leaves full window, and if
            /// neither applies it does nothing.
            /// </summary>
            internal void BackOrClose() { if (map.SelectingArea) map.CancelArea(); else if (owner.mapsFullWindow) mode(false); }
            internal void ToggleFullWindow() { map.CancelArea(); mode(!owner.mapsFullWindow); }
            /// <summary>
            /// Each layer toggle stores its flag in the journal and then rebuilds the map style
            /// from it.
            /// </summary>
            internal void ToggleRoads(bool v) { journal.roads = v; map.RebuildStyle(); }
            internal void ToggleTrails(bool v) { journal.trails = v; map.RebuildStyle(); }
            internal void ToggleLabels(bool v) { journal.labels = v; map.RebuildStyle(); }
            internal void ToggleNight(bool v) { journal.night = v; map.RebuildStyle(); }
            /// <summary>
            /// Searches only if Return or keypad Enter was pressed this frame, so ending an edit by
            /// clicking away does not search.
            /// </summary>
            internal void SearchFromField(string value) { if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) map.Search(value); }
            internal void SearchButton() { map.Search(input.text); }
            internal void ZoomIn() { map.Zoom(1); }
            internal void ZoomOut() { map.Zoom(-1); }
            internal void CloseNote() { note.gameObject.SetActive(false); }
            internal void ClearMapAnnotation() { map.ClearSelection(); note.gameObject.SetActive(false); }
            /// <summary>
            /// Replaces the scroll content with a new empty list 45 per row tall and at least 234
            /// tall. For example, 3 rows give 234 and 10 rows give 450. The scroll resets to the
            /// top.
            /// </summary>
            internal void BuildList(int count = 0)
            {
                if (choices != null) Destroy(choices.gameObject);
                choices = owner.Rect(results, "Map note list", 0, 0, 270, Mathf.Max(234, count * 45));
                resultScroll.content = choices; resultScroll.verticalNormalizedPosition = 1;
            }
            internal void OpenNote(string title, string body)
            {
                // Calling BuildList with no count clears any earlier list, so only the title and
                // body show.
                BuildList();
                noteTitle.text = title; noteBody.text = body;
                note.gameObject.SetActive(true); note.SetAsLastSibling();
            }
            internal void ShowPlaceChoices(JArray places)
            {
                BuildList(places.Count);
                noteTitle.text = "Places in the field";
                // The body text appears only when there are no matches. Otherwise the list alone
                // fills the note.
                noteBody.text = places.Count == 0 ? "No local matches. Try a Wisconsin town, street, or latitude, longitude." : "";
                for (var i = 0; i < places.Count; i++)
                {
                    var place = (JObject)places[i];
                    var point = place["point"] as JArray;
                    // Each place needs a "point" array of exactly two numbers, in longitude,
                    // latitude order. Other entries are skipped, but the row still keeps its i×45
                    // slot, which leaves a gap.
                    if (point?.Count != 2) continue;
                    var lon = (double)point[0]; var lat = (double)point[1];
                    var label = (string)place["label"] ?? "Mapped place";
                    // lat and lon are declared inside the loop, so each button goes to its own
                    // place, at zoom 13.
                    var choice = owner.PaperMenuButton(choices, "Map search result " + i, label, 3, i * 45, 264, 43, () => { map.GoTo(lat, lon, 13); note.gameObject.SetActive(false); }, ink);
                    // Rich text is off so markup in a label is shown as written.
                    foreach (var text in choice.GetComponentsInChildren<Text>()) { text.supportRichText = false; text.fontSize = 15; }
                }
                note.gameObject.SetActive(true); note.SetAsLastSibling();
            }
            internal void ShowPins()
            {
                // Each row splits into a 221-wide name button and a 34-wide remove button at x
                // 231.
                BuildList(journal.pins.Length);
                noteTitle.text = "Your pinned views";
                noteBody.text = journal.pins.Length == 0 ? "Pin a view you want to come back to. Pins are saved for your ZALMEVEL account on this device." : "";
                for (var i = 0; i < journal.pins.Length; i++)
                {
                    // index is a per-iteration copy, so each remove button removes its own pin.
                    var index = i; var pin = journal.pins[i];
                    var choice = owner.PaperMenuButton(choices, "Saved map pin " + i, pin.name, 3, i * 45, 221, 43, () => { map.GoTo(pin.lat, pin.lon, pin.zoom); note.gameObject.SetActive(false); }, ink);
                    foreach (var text in choice.GetComponentsInChildren<Text>()) { text.supportRichText = false; text.fontSize = 14; }
                    // After a removal the whole list is rebuilt, so the rows and indexes below it
                    // move up.
                    owner.PaperMenuButton(choices, "Remove map pin " + i, "×", 231, i * 45, 34, 43, () => { map.RemovePin(index); ShowPins(); }, ink);
                }
                note.gameObject.SetActive(true); note.SetAsLastSibling();
            }
            /// <summary>
            /// Both of these return to the pins list through the showPins delegate.
            /// </summary>
            internal void BackFromDownloadList() { showPins(); }
            internal void CloseDownloadList() { showPins(); }
        }

        private sealed class OfflineMapUi
        {
            internal RectTransform overlay, content, body;
            internal HubNativeTileExplorer map;
            internal ScrollRect scroll;
            internal Text status;
            internal HubMapBounds selected;
            internal Text heading;
            internal Color ink;
            internal Action showRegions, refreshEstimate;
            internal int detail;
            internal HubApp owner;

            internal void Close() { overlay.gameObject.SetActive(false); }
            /// <summary>
            /// Partial downloads are cleaned for the signed-in account only.
            /// </summary>
            internal void CleanPartials() { map.Offline.CleanPartials(owner.account.Username); }
            internal void GoLive() { map.LiveMap(); overlay.gameObject.SetActive(false); }
            internal void BuildBody(int height = 407)
            {
                // The old content is deactivated before Destroy so it disappears this frame and
                // not at frame end.
                if (content != null) { content.gameObject.SetActive(false); UnityEngine.Object.Destroy(content.gameObject); }
                content = owner.Rect(body, "Region folio list", 0, 0, 650, height);
                scroll.content = content;
                scroll.verticalNormalizedPosition = 1;
            }
            /// <summary>
            /// Runs as a coroutine. If downloads are not possible yet, it switches to the live map
            /// and checks every frame for up to 35 seconds of unscaled time, so a paused time scale
            /// does not stop the wait.
            /// </summary>
            internal IEnumerator UpdateRegion(HubOfflineRegion region)
            {
                status.text = "Connecting to download the latest published map…";
                if (!map.CanDownload)
                {
                    map.LiveMap();
                    var until = Time.unscaledTime + 35;
                    while (!map.CanDownload && Time.unscaledTime < until) yield return null;
                }
                // If the wait ran out without a connection, only the status message changes.
                if (map.CanDownload) map.DownloadArea(region.name, region.bounds, region.maxZoom, region);
                else status.text = "Connect to the live map first, then retry Download latest.";
            }
            internal void ShowRegions()
            {
                // A null selected marks list mode, which CancelSelection checks.
                selected = null; heading.text = "Your saved regions";
                // The list is 114 per region tall and at least 407. For example, 5 regions give
                // 570.
                BuildBody(Mathf.Max(407, HubOfflineMaps.Regions(owner.account.Username).Length * 114));
                var regions = HubOfflineMaps.Regions(owner.account.Username);
                if (regions.Length == 0)
                    owner.Label(content, "No regions saved yet.\n\nClose this folio, choose Download area, then drag a rectangle on your live map.", 10, 20, 620, 160, 20, ink);
                for (var i = 0; i < regions.Length; i++)
                {
                    var region = regions[i]; var y = i * 114;
                    var title = owner.Label(content, region.name, 10, y, 625, 32, 22, ink, true); title.supportRichText = false;
                    // Size is bytes divided by 1048576 to one decimal, so 5242880 shows as "5.0
                    // MB". The date is the first 10 characters of savedUtc.
                    owner.Label(content, (region.bytes / 1048576d).ToString("F1") + " MB · detail Z" + region.maxZoom + " · saved " + region.savedUtc.Substring(0, 10) + (map.OfflineRegion?.id == region.id ? " · OPEN OFFLINE" : ""), 10, y + 34, 620, 25, 12, ink);
                    owner.PaperMenuButton(content, "Open offline region " + region.id, "Open offline", 7, y + 65, 175, 35, () => { map.OpenRegion(region); overlay.gameObject.SetActive(false); }, ink);
                    // Ignored while the offline store is busy, so two downloads never overlap.
                    owner.PaperMenuButton(content, "Update offline region " + region.id, "Download latest", 193, y + 65, 224, 35, () => { if (!map.Offline.Busy) owner.StartCoroutine(UpdateRegion(region)); }, ink);
                    owner.PaperMenuButton(content, "Remove offline region " + region.id, "Remove", 451, y + 65, 160, 35, () =>
                    {
                        // Removal also waits on Busy. A region that is open offline is first
                        // switched back to the live map, then removed, then the list is rebuilt.
                        if (map.Offline.Busy) return;
                        if (map.OfflineRegion?.id == region.id) map.LiveMap();
                        map.Offline.Remove(owner.account.Username, region);
                        showRegions();
                    }, ink);
                }
                overlay.gameObject.SetActive(true); overlay.SetAsLastSibling();
            }
            Action toggleDetail;
            /// <summary>
            /// Cycles detail 12→14→16→12. Any other value starts again at 12. The estimate is
            /// redrawn each time.
            /// </summary>
            internal void ToggleDetailLevel() { detail = detail == 12 ? 14 : detail == 14 ? 16 : 12; refreshEstimate(); }
            internal void PromptArea(HubMapBounds bounds)
            {
                selected = bounds; heading.text = "Save this part of the map"; BuildBody();
                owner.Label(content, "REGION NAME", 10, 8, 610, 24, 12, ink, true);
                var nameBox = owner.Flat(content, "Offline region name", 10, 40, 625, 42, new Color(1, 1, 1, .5f));
                var nameField = nameBox.gameObject.AddComponent<InputField>();
                nameField.targetGraphic = nameBox; nameField.targetGraphic.raycastTarget = true;
                nameField.textComponent = owner.Label(nameBox.rectTransform, "", 10, 4, 603, 34, 20, ink); nameField.textComponent.supportRichText = false;
                nameField.characterLimit = 60;
                // The default name ends with today's local date as month and day, and names are
                // limited to 60 characters.
                nameField.text = "Field region · " + System.DateTime.Now.ToString("MMM d");
                owner.Label(content, "DETAIL LEVEL", 10, 112, 610, 24, 12, ink, true);
                var detailName = owner.Label(content, "", 10, 150, 620, 37, 21, ink, true);
                var estimate = owner.Label(content, "", 10, 207, 620, 108, 16, ink); estimate.supportRichText = false;
                // download is declared before refreshEstimate so the lambda can enable or disable
                // it. The first call at the end runs after the button exists.
                Button download = null;
                refreshEstimate = () => {
                    detailName.text = detail == 12 ? "Regional · Z12" : detail == 14 ? "Detailed · Z14" : "Close detail · Z16";
                    // The estimate divides bytes by 1048576 for whole MB. If the estimate throws,
                    // its message is shown and the download is disabled.
                    try { var plan = map.EstimateArea(selected, detail); estimate.text = plan.urls.Count.ToString("N0") + " resources · estimated " + (plan.EstimatedBytes / 1048576d).ToString("F0") + " MB\nActual size varies. Roads, terrain, contours, symbols and labels are included.\n30-day offline account access renews when you connect."; if (download != null) download.interactable = !map.Offline.Busy; }
                    catch (Exception ex) { estimate.text = ex.Message; if (download != null) download.interactable = false; } };
                // The delegate is created once and cached, so each rebuilt button reuses the same
                // instance.
                owner.PaperMenuButton(content, "Offline region detail", "Change detail", 407, 151, 228, 37, toggleDetail ?? (toggleDetail = ToggleDetailLevel), ink);
                // After the download starts, the folio switches to the region list.
                download = owner.PaperMenuButton(content, "Download encrypted region", "Download encrypted region", 10, 337, 616, 44, () => { map.DownloadArea(nameField.text, selected, detail, null); showRegions(); }, ink);
                refreshEstimate();
                overlay.gameObject.SetActive(true); overlay.SetAsLastSibling();
            }
            /// <summary>
            /// Hides the folio and goes back to dragging a new area on the map.
            /// </summary>
            internal void CancelArea() { overlay.gameObject.SetActive(false); map.SelectArea(); }
            internal void BackToRegions() { showRegions(); }
            internal void CloseDownloadList() { showRegions(); }
            /// <summary>
            /// Acts only while the folio is visible in list mode, where it rebuilds the list. A
            /// prompt in progress is left open.
            /// </summary>
            internal void CancelSelection() { if (overlay.gameObject.activeSelf && selected == null) showRegions(); }
        }
    }

    /// <summary>
    /// Fades its object in over 0.3 seconds of unscaled time by adding a CanvasGroup at alpha 0 and
    /// raising it with SmoothStep each frame; at 0.15 seconds the alpha is 0.5. Once time reaches
    /// 0.3 seconds the alpha is 1 and the component disables itself, so Update stops running.
    /// </summary>
    public sealed class FieldGuideArrival : MonoBehaviour
    {
        private CanvasGroup group;
        private float time;
        private void Awake() { group = gameObject.AddComponent<CanvasGroup>(); group.alpha = 0; }
        private void Update()
        {
            time += Time.unscaledDeltaTime;
            group.alpha = Mathf.SmoothStep(0, 1, time / 0.30f);
            if (time >= 0.30f) enabled = false;
        }
    }
}
