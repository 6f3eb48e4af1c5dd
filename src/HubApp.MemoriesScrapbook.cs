/*
 * Builds two parts of the hub's interface: the offline-map controls (a layer switch row, a tool
 * button, the drag-selection outline and the saved-regions folio) and the memories scrapbook
 * screen with its paging, editing and photo or movie import. The scrapbook code shares state
 * through state.memoryPage, activeMemoryBookId, selectedScrapbookItem, status and message, and it
 * rebuilds the screen by calling Draw after most changes. Book edits either pass a lambda to
 * EditBook or take a CaptureBook snapshot before the change and hand it to CommitBook afterwards.
 * BookMemories filters state.personalMemories by the active book each time it is read, so every
 * page index here is a position in that filtered list, not in the full list.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    public sealed partial class HubApp : MonoBehaviour
    {
        /// <summary>
        /// Builds a clear 224x41 row that holds a scaled toggle and a coloured label. A click
        /// anywhere on the row flips the toggle, and the toggle's onValueChanged passes the new
        /// value to changed.
        /// </summary>
        void MapLayerSwitch(Transform parent, string name, float y, bool on, Color color, Action<bool> changed)
        {
            var control = Flat(parent, "Map layer " + name, 18, y, 224, 41, new Color(0, 0, 0, 0)).rectTransform;
            control.GetComponent<Image>().raycastTarget = true;
            var toggleImage = PackControl(theme.toggleControl, control, name + " switch", 3, 6, 29, 29);
            Vector2 size = ((RectTransform)theme.toggleControl.transform).sizeDelta;
            toggleImage.sizeDelta = size;
            // Fits the prefab's longer side into 29 px and keeps its aspect ratio. For example, a
            // 58x40 prefab gets a scale of 29/58 = 0.5 and draws at 29x20.
            toggleImage.localScale = Vector3.one * (29f / Mathf.Max(size.x, size.y));
            var toggle = toggleImage.GetComponent<Toggle>();
            // The starting state is set without notification, so building the row never calls
            // changed.
            toggle.SetIsOnWithoutNotify(on);
            if (toggle.graphic != null) toggle.graphic.color = color;
            Label(control, name, 44, 1, 179, 38, 16, color, true);
            var row = control.gameObject.AddComponent<Button>();
            row.targetGraphic = control.GetComponent<Image>();
            // Setting isOn raises onValueChanged, so a row click reaches changed through the
            // listener below.
            row.onClick.AddListener(() => { toggle.isOn = !toggle.isOn; });
            toggle.onValueChanged.AddListener(v => changed(v));
        }
        /// <summary>
        /// The button's object is named with name, and its visible text is then replaced with
        /// title.
        /// </summary>
        void MapTool(Transform parent, string name, string title, float x, float y, float w, float h, Action action)
        {
            var b = Button(parent, name, x, y, w, h, () => action(), true, false);
            b.GetComponentInChildren<Text>().text = title;
        }
        /// <summary>
        /// Connects an offline tile map to three pieces: a hidden highlight that the map receives
        /// as areaOutline, a full-window overlay holding the saved-regions folio, and buttons in
        /// the notebook and controls panels that start a selection or open the overlay. A
        /// HubOfflineFolioBinding on the overlay links map.Offline to the status label, the
        /// progress fill and a region refresh.
        /// </summary>
        void AddOfflineMapUI(HubNativeTileExplorer map, RectTransform notebook, RectTransform full, RectTransform controls, Color ink, Color paper)
        {
            var selectionArea = Rect(map.transform, "Offline area selection", 0, 0, 0, 0);
            var selectionFill = selectionArea.gameObject.AddComponent<Image>();
            selectionFill.color = new Color(0.96f, 0.73f, 0.2f, 0.2f);
            selectionFill.raycastTarget = false;
            var selectionBorder = selectionArea.gameObject.AddComponent<Outline>();
            selectionBorder.effectColor = HubTheme.Hex("8B4930");
            selectionBorder.effectDistance = new Vector2(3, 3);
            // The highlight starts inactive. The map gets it through areaOutline.
            selectionArea.gameObject.SetActive(false);
            map.areaOutline = selectionArea;

            var overlay = Rect(full, "Saved map regions", 0, 0, 1440, 900);
            // The 1440x900 size is then stretched to the parent's edges. The half-black scrim
            // takes raycasts, so clicks cannot reach the map behind the open folio.
            Stretch(overlay, 0, 0, 0, 0);
            var scrim = overlay.gameObject.AddComponent<Image>();
            scrim.color = new Color(0, 0, 0, 0.5f);
            scrim.raycastTarget = true;

            var page = Flat(overlay, "Offline field folio", 0, 0, 700, 710, paper).rectTransform;
            // The centre anchor and pivot keep the 700x710 page centred however large the window
            // is.
            page.anchorMin = page.anchorMax = new Vector2(.5f, .5f);
            page.pivot = new Vector2(.5f, .5f);
            page.anchoredPosition = Vector2.zero;
            Material(page, 700, 710, 1, .72f);
            Pin(page, 18, 18);
            Pin(page, 670, 18);
            Label(page, "MAPS TO TAKE WITH YOU", 28, 30, 630, 23, 12, HubTheme.Hex("8B4930"), true);
            Text heading = Label(page, "Your saved regions", 28, 62, 620, 43, 28, ink, true);
            Label(page, "Encrypted on this device · keys stay in the OS credential store", 28, 108, 640, 26, 13, ink, false);
            PaperMenuButton(page, "Close saved regions", "×", 641, 14, 39, 39, () => overlay.gameObject.SetActive(false), ink);

            Text status = Label(page, "", 28, 575, 640, 67, 15, ink, false);
            // With rich text off, any angle brackets in status messages are shown literally and
            // are not read as markup.
            status.supportRichText = false;
            RectTransform progressRail = Flat(page, "Region download progress rail", 28, 648, 640, 4, new Color(.25f, .3f, .2f, .15f)).rectTransform;
            // The fill starts at zero width. The binding receives it as its progress bar.
            RectTransform progressFill = Flat(progressRail, "Region download progress", 0, 0, 0, 4, HubTheme.Hex("8B4930")).rectTransform;
            // The folio is created before the buttons because their lambdas capture it. Its body,
            // scroll and detail fields are filled in further down, before any button can be
            // clicked.
            var folio = new OfflineMapUi { overlay = overlay, status = status, heading = heading, ink = ink, map = map, owner = this };
            // This is a method group taken from map.Offline here, so Cancel goes to the manager
            // instance that exists at this point.
            PaperMenuButton(page, "Cancel region download", "Cancel download", 28, 666, 200, 31, map.Offline.Cancel, ink);
            PaperMenuButton(page, "Clean partial regions", "Clean partials", 238, 666, 180, 31, () => folio.CleanPartials(), ink);
            PaperMenuButton(page, "Use live map", "Return to live map", 430, 666, 240, 31, () => folio.GoLive(), ink);

            var body = Rect(page, "Offline folio contents", 24, 153, 650, 407);
            var clip = body.gameObject.AddComponent<Image>();
            clip.color = Color.clear;
            clip.raycastTarget = true;
            // The clear Image takes raycasts so scrolling works over empty space, and RectMask2D
            // clips the contents to the 650x407 body.
            body.gameObject.AddComponent<RectMask2D>();
            var scroll = body.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = body;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 30;
            scroll.movementType = ScrollRect.MovementType.Clamped;

            folio.body = body; folio.scroll = scroll; folio.detail = 14;
            // The same delegate is stored on the folio and kept in a local. refreshEstimate reads
            // folio.refreshEstimate only when it runs, so a delegate assigned later is still used,
            // and nothing happens while it is null.
            Action showRegions = folio.showRegions = folio.ShowRegions;
            Action refreshEstimate = () => folio.refreshEstimate?.Invoke();
            // Runs when the user finishes dragging an area: the folio asks for a name and detail.
            map.AreaSelected = folio.PromptArea;
            PaperMenuButton(notebook, "Select offline map area", "Download area", 24, 510, 210, 32, () =>
            {
                // Switches the map into area selection. The prompt below tells the user to drag.
                map.SelectArea();
                status.text = "Drag on the map to include everything this device should preload.";
            }, ink);
            PaperMenuButton(notebook, "Manage saved regions", "Saved regions", 24, 547, 210, 32, () =>
            {
                overlay.gameObject.SetActive(true);
                showRegions();
            }, ink);
            // This button also refreshes the estimate. The notebook's Saved regions button does
            // not.
            PaperMenuButton(controls, "Full window saved regions", "Saved regions", 755, 12, 194, 40, () =>
            {
                overlay.gameObject.SetActive(true);
                showRegions();
                refreshEstimate();
            }, ivory);
            var binding = overlay.gameObject.AddComponent<HubOfflineFolioBinding>();
            binding.manager = map.Offline;
            binding.status = status;
            binding.progress = progressFill;
            binding.Refresh = () => showRegions();
            // The overlay stays hidden until one of the Saved regions buttons activates it.
            overlay.gameObject.SetActive(false);
        }

        /// <summary>
        /// Draws the current page of the active trip book. With no book selected it shows the
        /// library instead, and a book with no pages gets the empty view. The screen is built from
        /// the back forward: picnic-table backdrop, header with undo and redo, the 0.9-scaled book
        /// holding editable title, favourite, font switches, media items and note, then page tabs,
        /// page turners, the page plaque and the bottom navigation bar.
        /// </summary>
        void MemoriesScrapbook()
        {
            if (ActiveMemoryBook == null) { MemoryLibrary(); return; }
            if (MemoryCount == 0) { EmptyMemoryBook(); return; }
            // Keeps a stale page index within range. For example, page 7 in a book of 5 pages
            // becomes page 4.
            state.memoryPage = Mathf.Clamp(state.memoryPage, 0, MemoryCount - 1);
            var ink = HubTheme.Hex("354237");
            int page = state.memoryPage;
            var memory = BookMemories[page];
            var backdrop = Rect(screen.parent, "Scrapbook picnic table", 0, 0, 1440, 900).gameObject.AddComponent<RawImage>();
            backdrop.texture = Resources.Load<Texture2D>("Artwork/picnic-table");
            backdrop.raycastTarget = false;
            backdrop.rectTransform.anchorMin = Vector2.zero;
            backdrop.rectTransform.anchorMax = Vector2.one;
            backdrop.rectTransform.offsetMin = backdrop.rectTransform.offsetMax = Vector2.zero;
            // Moving the backdrop to the first sibling makes it draw behind everything else under
            // screen.parent.
            backdrop.transform.SetAsFirstSibling();
            backdrop.gameObject.AddComponent<PicnicTableCrop>();
            MemoryQuietWood("Quiet header backing", 0, 132);
            MemoryQuietWood("Quiet navigation backing", 780, 120);
            var logo = Rect(screen, "Official ZALMEVEL logo", 60, 30, 222, 61).gameObject.AddComponent<RawImage>();
            logo.texture = Resources.Load<Texture2D>("Brand/zalmevel-white");
            logo.raycastTarget = false;
            Label(screen, "My Memories", 330, 26, 550, 53, 37, ivory, true);
            Label(screen, ActiveMemoryBook.title, 332, 82, 610, 25, 13, ivory, false);
            PaperMenuButton(screen, "Welcome", "Back to the map", 1110, 36, 270, 46, () => Navigate("Welcome"), ivory);
            // These buttons are kept in fields so that UpdateHistoryButtons can update them now
            // and during imports.
            scrapbookUndo = PaperMenuButton(screen, "Undo scrapbook", "↶ Undo", 855, 34, 115, 42, () => StepBookHistory(false), ivory);
            scrapbookRedo = PaperMenuButton(screen, "Redo scrapbook", "↷ Redo", 980, 34, 115, 42, () => StepBookHistory(true), ivory);
            UpdateHistoryButtons();

            var book = Rect(screen, "Memory scrapbook", 130.5f, 143, 1310, 637);
            book.localScale = Vector3.one * 0.9f;
            var pageArt = book.gameObject.AddComponent<RawImage>();
            pageArt.texture = Resources.Load<Texture2D>("Artwork/scrapbook-hd");
            pageArt.raycastTarget = false;
            book.gameObject.AddComponent<ScrapbookPageTurn>();
            var titlePaper = Flat(book, "Memory title", 60, 28, 660, 68, new Color(1, 1, 1, .12f)).rectTransform;
            var titleInput = titlePaper.gameObject.AddComponent<InputField>();
            var titleText = Label(titlePaper, memory.title, 8, 0, 644, 68, 34, ink, false);
            titleText.font = ScrapbookFont(true);
            titleText.resizeTextForBestFit = false;
            titleInput.textComponent = titleText;
            titleInput.targetGraphic = titlePaper.GetComponent<Image>();
            titleInput.targetGraphic.raycastTarget = true;
            titleInput.characterLimit = 80;
            titleInput.text = memory.title;
            // The edit is saved only when editing ends, and it goes through EditBook with the
            // memory that was captured when this page was drawn.
            titleInput.onEndEdit.AddListener(v => EditBook(() => memory.title = v));
            Label(book, "Drag a frame · pull its corner to resize · write directly beneath it", 60, 93, 710, 27, 17, ink, false);
            // The button is created with an empty action and given its listener afterwards,
            // because a lambda cannot refer to favorite inside its own declaration. The listener
            // needs favorite to update its label.
            Button favorite = PaperMenuButton(book, "Favorite memory",
                memory.favorite ? "★ Favorite page" : "☆ Favorite page", 800, 28, 360, 42, () => { }, ink);
            favorite.onClick.AddListener(() =>
            {
                EditBook(() => memory.favorite = !memory.favorite);
                favorite.GetComponentInChildren<Text>().text = memory.favorite ? "★ Favorite page" : "☆ Favorite page";
            });
            PaperMenuButton(book, "Title font", ActiveMemoryBook.plainTitle ? "Title: Roboto" : "Title: Kurale", 800, 78, 195, 34,
                () =>
                {
                    // The whole screen is redrawn because every title label picks up its font when
                    // it is built.
                    EditBook(() => ActiveMemoryBook.plainTitle = !ActiveMemoryBook.plainTitle);
                    Draw();
                }, ink);
            PaperMenuButton(book, "Text font", ActiveMemoryBook.serifBody ? "Text: Kurale" : "Text: Roboto", 1020, 78, 195, 34,
                () =>
                {
                    EditBook(() => ActiveMemoryBook.serifBody = !ActiveMemoryBook.serifBody);
                    Draw();
                }, ink);
            var itemLayer = Rect(book, "Scrapbook arrangement", 50, 122, 1210, 400);
            Button firstMediaButton = null;
            // firstMediaButton ends up as the first non-null button that DrawScrapbookItem
            // returns. It becomes the keyboard focus target below.
            for (int itemIndex = 0; itemIndex < memory.items.Count; itemIndex++)
            {
                Button mediaButton = DrawScrapbookItem(itemLayer, memory.items[itemIndex], itemIndex);
                if (firstMediaButton == null) firstMediaButton = mediaButton;
            }
            // An empty page shows a prompt and an add button, and that add button takes the focus.
            if (memory.items.Count == 0)
            {
                Label(itemLayer, "Room for the good stuff.", 35, 65, 640, 60, 34, ink, true).font = ScrapbookFont(true);
                Label(itemLayer, "Add photos and movies to this page, then arrange them your way.", 35, 140, 680, 80, 22, ink, false).font = ScrapbookFont(false);
                firstMediaButton = PaperMenuButton(itemLayer, "Enlarge memory photo", "+ Add photos / movies", 35, 245, 440, 48, PickMemoryPhotos, ink);
            }
            var notePaper = Flat(book, "Memory note", 680, 535, 550, 67, new Color(1, 1, .94f, .25f)).rectTransform;
            var input = notePaper.gameObject.AddComponent<InputField>();
            Text noteText = Label(notePaper, "", 10, 5, 530, 57, 19, ink, false);
            noteText.font = ScrapbookFont(false);
            noteText.alignment = TextAnchor.UpperLeft;
            noteText.resizeTextForBestFit = false;
            input.textComponent = noteText;
            input.targetGraphic = notePaper.GetComponent<Image>();
            input.targetGraphic.raycastTarget = true;
            input.lineType = InputField.LineType.MultiLineNewline;
            input.characterLimit = 4000;
            input.text = memory.note;
            var placeholder = Label(notePaper, "A note for this page…", 10, 5, 530, 57, 19, HubTheme.Hex("586052"), false);
            placeholder.font = ScrapbookFont(false);
            input.placeholder = placeholder;
            input.onEndEdit.AddListener(v => EditBook(() => memory.note = v));

            // Picks the first of up to three page tabs so the window sits around the current page.
            // For example, with 10 pages, page 0 gives 0, page 5 gives 4 and page 9 gives clamp(8,
            // 0, 7) = 7. With 2 pages, max(0, -1) = 0, so tabs start at 0.
            int first = Mathf.Clamp(page - 1, 0, Mathf.Max(0, MemoryCount - 3));
            // The tabs are drawn only when selectedScrapbookItem matches no item id on this page.
            if (!memory.items.Exists(i => i.id == selectedScrapbookItem))
                for (int i = 0; i < Mathf.Min(3, MemoryCount); i++)
                {
                    // A fresh local on each pass means each lambda selects its own page, not the
                    // loop's final value.
                    int index = first + i;
                    PaperMenuButton(book, "Memory page " + index, "Page " + (index + 1), 60 + i * 185, 545, 170, 40,
                        () => SelectMemory(index), ink);
                }

            DrawArrangementTools(book, memory, ink);
            var previous = MemoryPageButton("Previous memory", "◀  Previous page", 275, () => TurnMemory(-1));
            var next = MemoryPageButton("Next memory", "Next page  ▶", 905, () => TurnMemory(1));
            // With one page, turning would lead back to the same page, so both turners are
            // disabled.
            previous.interactable = next.interactable = MemoryCount > 1;
            var plaque = Rect(screen, "Page number plaque", 620, 730, 200, 43).gameObject.AddComponent<RawImage>();
            plaque.texture = Resources.Load<Texture2D>("Artwork/scrapbook-hd");
            // Shows only a sub-rectangle of the scrapbook artwork: u from 0.12 with width 0.25, v
            // from 0.40 with height 0.18.
            plaque.uvRect = new Rect(.12f, .40f, .25f, .18f);
            plaque.raycastTarget = false;
            Text pageNumber = Label(plaque.transform, "Page " + (page + 1) + " of " + MemoryCount, 10, 0, 180, 43, 22, ink, true);
            pageNumber.alignment = TextAnchor.MiddleCenter;
            PaperMenuButton(screen, "Close trip book", "All trip books", 55, 90, 230, 38, () =>
            {
                activeMemoryBookId = null;
                Draw();
            }, ivory);
            PaperMenuButton(screen, "Import photos", "+ Photos / movies", 745, 88, 240, 40, PickMemoryPhotos, ivory);
            PaperMenuButton(screen, "New trip memory", "+ New page", 990, 88, 240, 40, AddTripMemory, ivory);
            var activeModules = System.Array.FindAll(Modules, m => Access.Allows(m));
            // Never let a locked section enlarge the buttons or push "Back to the map"
            // toward the centre of the fixed 1100 px bottom-left cluster.
            float moduleWidth = Mathf.Min(156, 1000 / Mathf.Max(1, activeModules.Length));
            for (int i = 0; i < activeModules.Length; i++)
            {
                string target = activeModules[i];
                PaperMenuButton(screen, target, target, 55 + i * moduleWidth, 793, moduleWidth - 4, 37, () => Navigate(target), ivory);
            }
            PaperMenuButton(screen, "Back to the map", "Back to the map", 1100, 793, 283, 37, () => Navigate("Welcome"), ivory);
            WindowControl(screen, 55, 847, 220, 38);
            // The status label is stored in the field so that later picker and import messages can
            // update it in place.
            status = Label(screen, message ?? "Photos, movies & notes stored on this device", 306, 853, 585, 25, 17, ivory, false);
            Button(screen, "Styles  /  " + theme.displayName, 906, 847, 277, 38, () => SwapTheme(), false, false);
            Button(screen, "Settings", 1200, 847, 183, 38, () => Navigate("Settings"), false, false);
            // The arrival animation is added only when reduced motion is off and the style gallery
            // is closed.
            if (!state.reducedMotion && !styleGallery) book.gameObject.AddComponent<FieldGuideArrival>();
            if (styleGallery) DrawStyleGallery();
            firstControl = firstMediaButton;
            focusPending = true;
        }

        /// <summary>
        /// This filters state.personalMemories and builds a new array on every read, in list order.
        /// MemoryCount and each accessor below filter again each time they are called.
        /// </summary>
        TripMemory[] BookMemories => state.personalMemories.Where(m => m.bookId == activeMemoryBookId).ToArray();
        int MemoryCount => BookMemories.Length;
        string MemoryTitle(int index) => BookMemories.ElementAt(index).title;
        string MemoryNote(int index) => BookMemories.ElementAt(index).note;
        bool MemoryFavorite(int index) => BookMemories.ElementAt(index).favorite;
        void SetMemoryNote(int index, string value) => BookMemories.ElementAt(index).note = value;
        void SetMemoryFavorite(int index, bool value) => BookMemories.ElementAt(index).favorite = value;

        /// <summary>
        /// Wraps around in both directions. Adding MemoryCount keeps the left operand of %
        /// non-negative: from page 0 of 5, -1 gives (0 - 1 + 5) % 5 = 4, and from page 4, +1 gives
        /// 0.
        /// </summary>
        void TurnMemory(int direction) => SelectMemory((state.memoryPage + direction + MemoryCount) % MemoryCount);

        /// <summary>
        /// Does nothing for the current page. Otherwise it plays the page-turn animation when the
        /// screen has one, forward when the target index is higher, and commits when that finishes.
        /// Committing clears the item selection, stores the page, saves and redraws.
        /// </summary>
        void SelectMemory(int index)
        {
            if (index == state.memoryPage) return;
            var turn = screen.GetComponentInChildren<ScrapbookPageTurn>();
            Action commitPage = () =>
            {
                selectedScrapbookItem = null;
                state.memoryPage = index;
                Save();
                Draw();
            };
            if (turn != null) turn.Begin(index > state.memoryPage, state.reducedMotion, commitPage);
            else commitPage();
        }

        MemoryPhotoStore PhotoStore()
        {
            // A new store is created on each call, rooted at PreferencesPath or, when that is
            // null, at hub-preferences.json under persistentDataPath.
            string preferences = PreferencesPath ?? Path.Combine(Application.persistentDataPath, "hub-preferences.json");
            return new MemoryPhotoStore(preferences);
        }

        public void AddTripMemory()
        {
            // Needs My Memories access and an open book. Otherwise the call is silently ignored.
            if (!Access.Allows("My Memories") || ActiveMemoryBook == null) return;
            string beforeBook = CaptureBook(activeMemoryBookId);
            state.personalMemories.Add(new TripMemory
            {
                bookId = activeMemoryBookId,
                title = ActiveMemoryBook.title,
                layoutMigrated = true,
                created = DateTime.Now.ToString("yyyy-MM-dd"),
            });
            // The new page is appended to personalMemories and the filter keeps list order, so it
            // is the last page of this book.
            state.memoryPage = MemoryCount - 1;
            CommitBook(activeMemoryBookId, beforeBook);
            selectedScrapbookItem = null;
            Draw();
        }

        void PickMemoryPhotos()
        {
            try
            {
                string[] paths = NativeMemoryPicker.Pick();
                // An empty selection starts no import.
                if (paths.Length > 0) StartCoroutine(ImportMemoryPhotos(paths));
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is System.Runtime.InteropServices.ExternalException || ex is DllNotFoundException)
            {
                // Only these picker failures are turned into a message. The text is shown right
                // away if the status label exists and is also kept in message for the next draw.
                message = "Photo picker unavailable: " + ex.Message;
                if (status != null) status.text = message;
            }
        }

        /// <summary>
        /// Imports up to 20 picked files into the page that was current at the start, spread over
        /// frames so the status text can update. The screen's CanvasGroup is disabled for the
        /// duration, and importingMemories rejects a second import while one is running. These
        /// early exits come before the try block, so they change neither the flag nor
        /// interactivity.
        /// </summary>
        public System.Collections.IEnumerator ImportMemoryPhotos(string[] paths)
        {
            if (!Access.Allows("My Memories") || ActiveMemoryBook == null) yield break;
            if (importingMemories) yield break;
            importingMemories = true;
            // Navigation and destructive edits wait for the prepared media, then resume.
            var importGate = screen.GetComponent<CanvasGroup>();
            if (importGate == null) importGate = screen.gameObject.AddComponent<CanvasGroup>();
            bool wasInteractable = importGate.interactable;
            importGate.interactable = false;
            string importBookId = activeMemoryBookId;
            // The target page and book are captured once at the start, so the whole selection goes
            // to the page that was current when the import began.
            var targetPage = MemoryCount > 0 ? BookMemories.ElementAt(Mathf.Clamp(state.memoryPage, 0, MemoryCount - 1)) : null;
            var incoming = new System.Collections.Generic.List<TripMemory>();
            UpdateHistoryButtons();
            int count = 0;
            int failed = 0;
            try
            {
                foreach (string raw in paths)
                {
                    // Only successful imports count, so failed files do not use up the limit of 20
                    // items.
                    if (count >= 20) break;
                    TripMemory imported = null;
                    if (MemoryVideoStore.IsVideo(raw))
                    {
                        if (status != null) status.text = "Copying movie for offline playback…";
                        var copyTask = VideoStore().ImportAsync(raw, importBookId);
                        // Polls the copy once per frame so the main thread is never blocked while
                        // a movie is copied.
                        while (!copyTask.IsCompleted)
                        {
                            yield return null;
                        }
                        // A faulted copy is counted as a failure and the loop continues with the
                        // next path.
                        if (copyTask.IsFaulted) { failed++; }
                        else imported = copyTask.Result;
                    }
                    else
                    {
                        try
                        {
                            string file = PhotoStore().Import(raw);
                            imported = new TripMemory { bookId = importBookId, title = Path.GetFileNameWithoutExtension(raw),
                                photo = file, created = DateTime.Now.ToString("yyyy-MM-dd") };
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                        {
                            failed++;
                        }
                    }
                    if (imported != null)
                    {
                        incoming.Add(imported);
                        count++;
                    }
                    if (status != null) status.text = "Adding memories… " + count;
                    // Yields after every file so each progress update can render.
                    yield return null;
                }
                if (count > 0)
                {
                    string beforeBook = CaptureBook(importBookId);
                    // Add the whole prepared selection as one movable spread, not a wall of stamps.
                    foreach (var created in incoming)
                    {
                        // When the book had no pages, the first imported item creates a page that
                        // takes that item's title, date and media. Later items join this same
                        // page.
                        if (targetPage == null)
                        {
                            targetPage = new TripMemory { bookId = importBookId, title = created.title,
                                created = created.created, layoutMigrated = true,
                                photo = created.photo, video = created.video };
                            state.personalMemories.Add(targetPage);
                        }
                        int existing = targetPage.items.Count;
                        // Places items on a 4-column grid, 295 px apart horizontally and 45 px
                        // apart vertically, cycling every 12 items. For example, existing = 5
                        // gives x = 325 and y = 60, and existing = 12 returns to x = 30, y = 15.
                        targetPage.items.Add(new MemoryMedia { photo = created.photo, video = created.video, caption = created.title,
                            x = 30 + existing % 4 * 295, y = 15 + existing / 4 % 3 * 45, width = 265, height = 260 });
                    }
                    // The page index moves only if the imported book is still the active one, and
                    // it becomes the target page's position in the filtered list.
                    if (activeMemoryBookId == importBookId) state.memoryPage = Array.IndexOf(BookMemories.ToArray(), targetPage);
                    CommitBook(importBookId, beforeBook);
                }
                message = count + " item(s) added" + (failed > 0 ? "; " + failed + " could not be read (check format and size)." : ". Originals unchanged.");
                Draw();
            }
            finally
            {
                // Runs on normal completion and on exceptions, restoring the flag, the previous
                // interactivity and the history buttons.
                importingMemories = false;
                if (importGate != null) importGate.interactable = wasInteractable;
                UpdateHistoryButtons();
            }
        }

        private MemoryVideoStore VideoStore()
        {
            // Uses the same preferences path rule as PhotoStore and creates a new store on each
            // call.
            string preferences = PreferencesPath ?? Path.Combine(Application.persistentDataPath, "hub-preferences.json");
            return new MemoryVideoStore(preferences);
        }

        /// <summary>
        /// Builds a 260x64 textured page-turn button at y = 720 on the given x, with a centred
        /// label and a MenuFeedback component that follows the reduced-motion setting.
        /// </summary>
        Button MemoryPageButton(string name, string caption, float x, Action action)
        {
            var control = Rect(screen, name, x, 720, 260, 64);
            var art = control.gameObject.AddComponent<RawImage>();
            art.texture = Resources.Load<Texture2D>("Artwork/scrapbook-page-button");
            var button = control.gameObject.AddComponent<Button>();
            button.targetGraphic = art;
            button.onClick.AddListener(() => action());
            Text label = Label(control, caption, 23, 8, 214, 48, 23, ivory, true);
            label.alignment = TextAnchor.MiddleCenter;
            control.gameObject.AddComponent<MenuFeedback>().reducedMotion = state.reducedMotion;
            return button;
        }

        RawImage MemoryPhoto(Transform parent, int index, float x, float y, float w, float h)
        {
            // Shows the first item of the page, or a blank MemoryMedia when the page has no items.
            return MediaPhoto(parent, BookMemories.ElementAt(index).items.FirstOrDefault() ?? new MemoryMedia(), x, y, w, h);
        }

        RawImage MediaPhoto(Transform parent, MemoryMedia item, float x, float y, float w, float h)
        {
            var photo = Rect(parent, "Memory photograph " + item.id, x, y, w, h).gameObject.AddComponent<RawImage>();
            photo.raycastTarget = false;
            // A loaded texture is set on the image and also recorded on an OwnedMemoryTexture
            // component. When no texture comes back, the frame shows a flat tint instead.
            Texture2D texture = PhotoStore().Load(item.photo);
            if (texture != null)
            {
                photo.texture = texture;
                photo.gameObject.AddComponent<OwnedMemoryTexture>().texture = texture;
                photo.gameObject.AddComponent<ScrapbookMediaCrop>();
            }
            else photo.color = HubTheme.Hex("DDD0AC");
            return photo;
        }

        void OpenMemoryPhoto(int index)
        {
            // Opens the page's first item. A page without items is shown as a caption-only item
            // built from the page title.
            MemoryMedia media = BookMemories.ElementAt(index).items.FirstOrDefault();
            if (media == null)
            {
                // A legacy page without its first-class child is displayed as that child.
                media = new MemoryMedia { caption = MemoryTitle(index) };
            }
            OpenMemoryItem(media);
        }
    }
}
