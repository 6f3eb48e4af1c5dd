/*
 * Builds and runs the hub's whole desktop interface as one persistent Unity component that keeps
 * itself alive across scene loads. Awake wires the sign-in, updater, clubs and offline-map
 * components, loads saved preferences and the style packs, then calls Draw. Draw is the single
 * rebuild path: it throws away the previous canvas and recreates every control for the current
 * page, theme and access. Handlers change shared fields such as page, state and the overlay flags,
 * then call Draw again. Update handles Escape and focuses the first control on the frame after
 * each redraw.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UltimateClean;

namespace Zalmevel.CentralHub
{
    public sealed partial class HubApp : MonoBehaviour
    {
        HubTheme theme;
        HubTheme[] styles;
        /// <summary>
        /// Overlay flags read by Draw. When more than one is set, the style gallery wins over the
        /// quick menu, which wins over the login dialog.
        /// </summary>
        bool styleGallery;
        bool quickMenu;
        RectTransform workspace, openModal;
        bool closingModal;
        DesktopWindow desktopWindow;
        HubState state;
        HubStateStore store;
        Font font;
        RectTransform screen;
        Text status;
        string message;
        /// <summary>
        /// Set during a redraw and selected later in Update, once focusPending is true.
        /// </summary>
        Selectable firstControl;
        bool focusPending;
        public string PreferencesPath { get; set; }
        HubSignIn account;
        string clubBookId, clubEventId;
        int clubBookTab;
        string directoryAccountKey;
        HubClubDirectoryPreferences directoryPreferences;
        bool clubMapFull;
        Font directoryFont;
        string directorySelectedId;
        Texture2D libraryCabin;
        int garageSelection;
        bool picnicSeen;
        bool loginOpen;
        Text loginStatus, loginCode;
        Button copyCode, reopenLogin, retryLogin, googleLogin, passwordLogin;
        bool mapsFullWindow;
        GameObject memoryLightbox;
        CanvasGroup memoryGate;
        bool importingMemories;
        string activeMemoryBookId;
        int libraryPage;
        bool restoringScrapbook;
        string selectedScrapbookItem;
        Button scrapbookUndo, scrapbookRedo;
        Texture2D materials;
        Texture2D illustrations;
        Texture2D roundedTexture;
        Sprite rounded;
        Font displayFont;
        HubUpdater updates;
        GameObject updateCanvas;
        Text updateTitle, updateStatus, updateNotes;
        Text primaryUpdateText, secondaryUpdateText;
        Button primaryUpdate, secondaryUpdate, cancelUpdate;
        Texture2D villageLibrarySnapshot;

        /// <summary>
        /// Runs before the first scene loads, so the hub exists without being placed in a scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Only creates a hub when none exists. This keeps a second copy from appearing if one
            // is already in the scene.
            if (FindFirstObjectByType<HubApp>() == null)
                new GameObject("ZALMEVEL Central Hub").AddComponent<HubApp>();
        }

        void Awake()
        {
            // Draw parents every canvas under this object, so keeping it alive keeps the whole
            // interface across scene changes.
            DontDestroyOnLoad(gameObject);
            Application.targetFrameRate = 60;
            desktopWindow = gameObject.AddComponent<DesktopWindow>();
            account = gameObject.AddComponent<HubSignIn>();
            gameObject.AddComponent<HubClubs>();
            updates = gameObject.AddComponent<HubUpdater>();
            gameObject.AddComponent<HubOfflineMaps>();
            // A plain account change refreshes only what is showing it: the open login dialog or
            // the Settings page. Other pages are not rebuilt.
            account.Changed += () => { if (loginOpen) UpdateLoginDialog(); else if (page == "Settings") Draw(); };
            // Any access decision closes the login dialog. A pending request to open Maps or Clubs
            // is honoured only when the new access allows it, and the flag is cleared so it fires
            // once. Losing Maps access cancels offline map work.
            account.AccessChanged += access =>
            {
                loginOpen = false;
                if (!access.Allows("Maps")) GetComponent<HubOfflineMaps>()?.Cancel();
                if (launchMaps && access.Allows("Maps")) { launchMaps = false; page = "Maps"; }
                if (launchClubs && access.Allows("Clubs")) { launchClubs = false; page = "Clubs"; }
                ApplyAccess(access);
            };
            account.SignedOut += () => ApplyAccess(HubAccess.SignedOut());
            var cameraObject = new GameObject("Background Camera", typeof(Camera));
            cameraObject.transform.SetParent(transform);
            var camera = cameraObject.GetComponent<Camera>();
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = HubTheme.Hex("111C1A");
            // Culling mask 0 renders no objects, so this camera only clears the screen to the
            // solid background colour behind the overlay canvases.
            camera.cullingMask = 0;
            // Falls back to hub-preferences.json in persistentDataPath when PreferencesPath is
            // null. Boot never sets it, so the default applies to the auto-created hub.
            store = new HubStateStore(PreferencesPath ?? Path.Combine(Application.persistentDataPath, "hub-preferences.json"));
            state = store.Load();
            // Whatever error the load reported becomes the first status message. If it is null,
            // Draw shows its default text instead.
            message = store.Error;
            // Keeps any access already assigned and otherwise starts signed out, so Access.Allows
            // is safe to call in the page choice below.
            Access = Access ?? HubAccess.SignedOut();
            // The village preview needs both the preview switch and a --village command-line
            // argument. Otherwise the hub starts in Maps only when StartInWorkspace is set and
            // Maps is allowed, and on Welcome in every other case.
            page = (VillagePreviewEnabled && Array.IndexOf(Environment.GetCommandLineArgs(), "--village") >= 0) ? "Village"
                : StartInWorkspace && Access.Allows("Maps") ? "Maps" : "Welcome";
            styles = Array.ConvertAll(HubTheme.PackIds, id => Resources.Load<HubTheme>("CleanStyles/" + id));
            // Every pack id must resolve to a HubTheme asset. A missing one stops startup here
            // rather than failing later, when Draw looks up a theme.
            if (Array.Exists(styles, item => item == null)) throw new InvalidOperationException("Run ZALMEVEL > Rebuild Ultimate Clean styles before launching.");
            LoadSurfaces();
            // UI buttons only receive clicks when an EventSystem exists, so one is added only if
            // the scene has none.
            if (UnityEngine.EventSystems.EventSystem.current == null)
            {
                var input = new GameObject("Input", typeof(UnityEngine.EventSystems.EventSystem), typeof(UnityEngine.EventSystems.StandaloneInputModule));
                input.transform.SetParent(transform);
            }
            Draw();
        }

        void Update()
        {
            UpdateNotifications();
            // While the update dialog exists, it owns input. Scrapbook shortcuts, Escape handling
            // and deferred focus all wait until it closes.
            if (updateCanvas != null) return;
            ScrapbookShortcuts();
            // Each Escape check is independent, so a single press can close the login dialog, the
            // memory photo and a menu together.
            if (loginOpen && Input.GetKeyDown(KeyCode.Escape)) CloseLoginDialog();
            if (Input.GetKeyDown(KeyCode.Escape) && memoryLightbox != null) CloseMemoryPhoto();
            if (Input.GetKeyDown(KeyCode.Escape) && (styleGallery || quickMenu)) CloseMenu();
            // Focus is applied one frame after Draw, when the new controls exist, and only once
            // per redraw.
            if (focusPending && firstControl != null) { firstControl.Select(); focusPending = false; }
        }

        /// <summary>
        /// Releases the sprite, textures and fonts this component keeps in fields, because
        /// destroying the GameObject does not free them.
        /// </summary>
        void OnDestroy() { if (rounded != null) Destroy(rounded); if (roundedTexture != null) Destroy(roundedTexture); if (displayFont != null) Destroy(displayFont); if (directoryFont != null) Destroy(directoryFont); if (libraryCabin != null) Destroy(libraryCabin); if (villageLibrarySnapshot != null) Destroy(villageLibrarySnapshot); }
        /// <summary>
        /// Reports the result both in message, which the next Draw shows, and in the current status
        /// label, if one exists.
        /// </summary>
        void Save() { message = store.Save(state) ? "Saved on this device" : store.Error; if (status != null) status.text = message; }
        /// <summary>
        /// The success result of TryNavigate is ignored here.
        /// </summary>
        void Navigate(string target) { TryNavigate(target); }
        void SwapTheme() { styleGallery = true; Draw(); }

        /// <summary>
        /// Rebuilds the interface from scratch. It validates the page against access, picks theme
        /// and font, creates a new overlay canvas scaled from 1440×900, and then either hands the
        /// whole screen to an immersive page or draws the standard navigation layout with the
        /// workspace content.
        /// </summary>
        void Draw()
        {
            // screen's parent is the previous root canvas. Hiding it first removes it from view at
            // once, because Destroy only takes effect at the end of the frame.
            if (screen != null) { var old = screen.parent.gameObject; old.SetActive(false); Destroy(old); }
            firstControl = null;
            // A page that current access no longer allows falls back to Welcome, so a revoked
            // module is never drawn.
            if (!Access.Allows(page)) page = "Welcome";
            // If the saved theme id matches no pack, the third pack is used.
            theme = Array.Find(styles, item => item.id == state.theme) ?? styles[2];
            font = theme.font != null ? theme.font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var root = new GameObject("Desktop Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(transform);
            root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1440, 900);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            root.AddComponent<Image>().color = theme.background;
            // Only the village widens to fit the screen's aspect ratio. For example, at 2560×1080
            // the width is 900·2560/1080 ≈ 2133, which gives widthBonus ≈ 693. Max(1, height)
            // avoids dividing by zero, and every other page stays at 1440.
            desktopWidth = page == "Village" ? Mathf.Max(1440f, 900f * Screen.width / Mathf.Max(1, Screen.height)) : 1440f;
            float widthBonus = desktopWidth - 1440f;
            screen = Rect(root.transform, "Desktop", 0, 0, desktopWidth, 900);
            screen.anchorMin = screen.anchorMax = new Vector2(.5f, .5f);
            screen.pivot = new Vector2(.5f, .5f);
            screen.anchoredPosition = Vector2.zero;
            // These pages draw their own full layout and return, skipping the sidebar, status line
            // and overlays below.
            if (page == "Welcome") { Launcher(); return; }
            if (page == "Village") { VillageWorld(); return; }
            if (page == "Maps") { MapsCabin(); return; }
            if (page == "Ordinance Library") { LibraryWorld(); return; }
            if (page == "My Adventure") { AdventureDesk(); return; }
            if (page == "Garage") { GarageWorkshop(); return; }
            if (page == "Clubs") { ClubDirectory(); return; }
            if (page == "My Memories") { MemoriesScrapbook(); return; }
            Flat(screen, "Navigation", 0, 0, 240, 900, theme.panel);
            Flat(screen, "Navigation divider", 239, 0, 1, 900, theme.rule);
            // widthBonus stretches the right-hand elements on a widened desktop. It is 0 on every
            // page that reaches this point.
            Flat(screen, "Workspace surface", 254, 82, 1170 + widthBonus, 760, theme.background);
            Rule(screen, 270, 75, 1140 + widthBonus);
            var official = Rect(screen, "Official ZALMEVEL logo", 36, 47, 188, 52).gameObject.AddComponent<RawImage>();
            official.texture = Resources.Load<Texture2D>(theme.light ? "Brand/zalmevel-color" : "Brand/zalmevel-white");
            official.raycastTarget = false;
            // Keeps the logo 188 wide and scales its height by the texture's aspect. For example,
            // a 1000×250 texture gives a height of 47.
            official.rectTransform.sizeDelta = new Vector2(188, 188f * official.texture.height / official.texture.width);
            Label(screen, "CENTRAL HUB / 0.1", 36, 122, 186, 24, 13, theme.muted, false);
            int row = 0;
            for (int i = 0; i < Modules.Length; i++)
            {
                // Copying the module into a loop-local variable gives each click handler its own
                // value. Capturing i instead would make every button see the final index.
                string module = Modules[i];
                if (!Access.Allows(module)) continue;
                // row advances only for allowed modules, so hidden modules leave no gaps. Buttons
                // are spaced 52 apart, starting at 175.
                Button(screen, module, 32, 175 + row++ * 52, 192, 42, () => Navigate(module), module == page, true);
            }
            Button(screen, "Welcome", 32, 746, 192, 42, () => Navigate("Welcome"), false, true);
            Button(screen, "Settings", 32, 802, 192, 48, () => Navigate("Settings"), page == "Settings", true);
            Label(screen, "YOUR ZALMEVEL WORKSPACE", 270, 30, 400, 24, 13, theme.muted, false);
            WindowControl(screen, 700 + widthBonus, 24, 218, 42);
            Button(screen, "Quick menu", 936 + widthBonus, 24, 182, 42, () => { quickMenu = true; Draw(); }, false, false);
            Button(screen, "Styles  /  " + theme.displayName, 1134 + widthBonus, 24, 276, 42, SwapTheme, false, false);
            Label(screen, page, 278, 88, 1090 + widthBonus, 58, 35, theme.text, true);
            workspace = Rect(screen, "Workspace content", 0, 0, desktopWidth, 900);
            // Module content is drawn into workspace, a full-size layer above the surface and
            // title drawn before it.
            if (page == "Settings") Settings(); else Module();
            status = Label(screen, message ?? "Local workspace ready", 272, 854, 800, 25, 14, theme.muted, false);
            Label(screen, account.Username != null ? "ZALMEVEL ACCOUNT CONNECTED" : "LOCAL WORKSPACE", 1002 + widthBonus, 854, 410, 25, 12, theme.muted, false);
            if (styleGallery) DrawStyleGallery();
            else if (quickMenu) DrawQuickMenu();
            else if (loginOpen) DrawLoginDialog();
            // Asks Update to select firstControl on the next frame.
            focusPending = true;
        }

        /// <summary>
        /// Simpler trip planner drawn into the workspace card. The trip name and checklist read
        /// from and write to the same state fields that AdventureDesk uses.
        /// </summary>
        void Adventure()
        {
            var card = Panel(workspace, "Trip planner", 270, 163, 1140, 665, theme.panel, true);
            Label(card, "YOUR LOCAL PLAN", 28, 24, 1040, 26, 14, theme.muted, false);
            Label(card, "Give your next trip a name", 28, 68, 1040, 40, 26, theme.text, true);
            var fieldArea = Panel(card, "Trip name", 28, 125, 700, 55, ivory, false);
            var input = fieldArea.gameObject.AddComponent<InputField>();
            input.textComponent = Label(fieldArea, state.tripName, 14, 5, 670, 45, 22, HubTheme.Hex("25382D"), false);
            input.targetGraphic = fieldArea.GetComponent<Image>();
            input.targetGraphic.raycastTarget = true;
            // The name is capped at 64 characters and kept on a single line.
            input.characterLimit = 64;
            input.lineType = InputField.LineType.SingleLine;
            input.text = state.tripName;
            // The name is stored and saved only when editing ends, not on every keystroke.
            input.onEndEdit.AddListener(value => { state.tripName = value; Save(); });
            Label(card, "PRE-DEPARTURE CHECKLIST", 28, 217, 1040, 28, 14, theme.muted, false);
            for (int i = 0; i < Checklist.Length; i++)
            {
                ChecklistToggle(card, i, Checklist[i], 28, 265 + i * 60, 1084, 48);
            }
            Label(card, "Your plan stays on this device. Cloud sync and route planning are not connected yet.", 28, 590, 1084, 46, 17, theme.muted, false);
        }

        /// <summary>
        /// Full-screen field-guide page. The left notebook edits the trip name and checklist, the
        /// right page links to Maps and Garage when access allows, and a tab row along the bottom
        /// lists every allowed module. It saves on every edit and draws its own style gallery,
        /// because Draw returns before reaching its overlays.
        /// </summary>
        void AdventureDesk()
        {
            var ink = HubTheme.Hex("293D32");
            var forest = HubTheme.Hex("47604B");
            var cream = HubTheme.Hex("F2E9CE");
            var ochre = HubTheme.Hex("A45C37");
            // The picnic table artwork is placed on the canvas root, not on screen. Stretching it
            // and moving it to the first sibling makes it fill the window behind everything else.
            var table = Rect(screen.parent, "Adventure picnic table", 0, 0, 1440, 900).gameObject.AddComponent<RawImage>();
            table.texture = Resources.Load<Texture2D>("Artwork/picnic-table");
            table.raycastTarget = false;
            table.rectTransform.anchorMin = Vector2.zero;
            table.rectTransform.anchorMax = Vector2.one;
            table.rectTransform.offsetMin = table.rectTransform.offsetMax = Vector2.zero;
            table.transform.SetAsFirstSibling();
            table.gameObject.AddComponent<PicnicTableCrop>();

            var logo = Rect(screen, "Official ZALMEVEL logo", 65, 34, 225, 62).gameObject.AddComponent<RawImage>();
            logo.texture = Resources.Load<Texture2D>("Brand/zalmevel-white");
            logo.raycastTarget = false;
            Label(screen, "My Adventure", 340, 30, 430, 55, 36, ivory, true);
            Label(screen, "FIELD GUIDE / PLAN THE NEXT CHAPTER", 342, 84, 500, 24, 13, ivory, false);
            PaperMenuButton(screen, "Welcome", "Back to the map", 1090, 37, 275, 48, () => Navigate("Welcome"), ivory);

            var guide = Rect(screen, "Adventure field guide", 65, 140, 1310, 638);
            Flat(guide, "Guide shadow", 12, 15, 1310, 638, new Color(.06f, .08f, .05f, .38f));
            Flat(guide, "Cloth binding", 0, 0, 1310, 638, forest);
            var notebook = Rect(guide, "Planning notebook", 12, 12, 538, 614);
            Flat(notebook, "Notebook paper", 0, 0, 538, 614, cream);
            for (int i = 0; i < 18; i++) Flat(notebook, "Notebook ruling", 28, 124 + i * 24, 482, 1, new Color(.42f, .45f, .30f, .13f));
            Flat(notebook, "Margin rule", 55, 118, 1, 468, new Color(.65f, .30f, .20f, .20f));
            Label(notebook, "01 / THE PLAN", 29, 20, 310, 25, 14, ochre, true);
            var emblem = Rect(notebook, "Camp emblem", 447, 20, 64, 64).gameObject.AddComponent<MapDestinationMarker>();
            emblem.kind = "My Adventure"; emblem.reducedMotion = true;
            Label(notebook, "Give this adventure a name", 29, 58, 410, 36, 26, ink, true);
            var fieldArea = Flat(notebook, "Trip name", 29, 102, 480, 53, new Color(1, .99f, .91f, .72f)).rectTransform;
            var input = fieldArea.gameObject.AddComponent<InputField>();
            input.textComponent = Label(fieldArea, state.tripName, 12, 3, 456, 47, 23, ink, false);
            input.targetGraphic = fieldArea.GetComponent<Image>(); input.targetGraphic.raycastTarget = true;
            input.characterLimit = 64; input.lineType = InputField.LineType.SingleLine; input.text = state.tripName;
            input.onEndEdit.AddListener(value => { state.tripName = value; Save(); });
            Label(notebook, "BEFORE YOU HEAD OUT", 29, 183, 440, 27, 14, ochre, true);
            // Counts the ticked items by filtering the checklist for true values. The total shown
            // is the fixed text "of 5".
            var count = Label(notebook, Array.FindAll(state.checklist, x => x).Length + " of 5 ready", 29, 218, 420, 34, 26, ink, true);
            for (int i = 0; i < Checklist.Length; i++)
            {
                // index is a per-iteration copy for the change handler below, because the loop
                // variable i is shared by every iteration.
                int index = i; float y = 272 + i * 53;
                // The row's transparent image gives a click target. Its object name mirrors the
                // ticked state with an [x] or [ ] prefix.
                var row = Flat(notebook, (state.checklist[i] ? "[x]  " : "[ ]  ") + Checklist[i], 25, y, 488, 48, new Color(1, 1, 1, 0)).rectTransform;
                row.GetComponent<Image>().raycastTarget = true;
                // Uses the theme's toggle control as the checkbox.
                var swatch = PackControl(theme.toggleControl, row, "Checklist toggle " + i, 6, 8, 30, 30);
                var switchSize = ((RectTransform)theme.toggleControl.transform).sizeDelta;
                swatch.sizeDelta = switchSize;
                // The control keeps its own size and is scaled so its larger side becomes 30. For
                // example, a 60×40 control is scaled by 0.5 and shows as 30×20.
                swatch.localScale = Vector3.one * (30f / Mathf.Max(switchSize.x, switchSize.y));
                // Setting the initial value without notification keeps the page build from saving
                // or renaming rows.
                var toggle = swatch.GetComponent<Toggle>(); toggle.SetIsOnWithoutNotify(state.checklist[i]);
                if (toggle.graphic != null) toggle.graphic.color = forest;
                Label(row, Checklist[i], 49, 0, 425, 45, 19, ink, false);
                var activation = row.gameObject.AddComponent<Button>();
                activation.targetGraphic = row.GetComponent<Image>();
                // Clicking anywhere on the row flips the toggle. That fires onValueChanged, so
                // both paths share one update-and-save route.
                activation.onClick.AddListener(() => toggle.isOn = !toggle.isOn);
                toggle.onValueChanged.AddListener(on =>
                {
                    // Updates state, the row name and the ready count, then saves, for every
                    // change.
                    state.checklist[index] = on;
                    row.name = (on ? "[x]  " : "[ ]  ") + Checklist[index];
                    count.text = Array.FindAll(state.checklist, x => x).Length + " of 5 ready";
                    Save();
                });
            }
            // Assigning status lets Save report its outcome on this page.
            status = Label(notebook, message ?? "Your plan is saved on this device.", 29, 565, 480, 28, 13, forest, false);

            Flat(guide, "Guide spine", 550, 12, 22, 614, HubTheme.Hex("253E31"));
            for (int i = 0; i < 25; i++) Flat(guide, "Binding stitch", 559, 24 + i * 24, 3, 9, HubTheme.Hex("C3B58B"));
            var scout = Rect(guide, "Scouting page", 572, 12, 726, 614);
            Flat(scout, "Scouting paper", 0, 0, 726, 614, cream);
            var imageFrame = Rect(scout, "Scouting map illustration", 0, 0, 726, 386).gameObject.AddComponent<RawImage>();
            imageFrame.texture = Resources.Load<Texture2D>("Artwork/expedition-map-print");
            imageFrame.raycastTarget = false;
            Flat(scout, "Map heading paper", 18, 16, 362, 67, new Color(.96f, .92f, .79f, .9f));
            Label(scout, "02 / SCOUT THE LANDSCAPE", 32, 22, 340, 26, 14, ochre, true);
            Label(scout, "Make room for the outdoors.", 32, 50, 340, 26, 23, ink, true);
            // The map symbol and its button appear only with Maps access.
            if (Access.Allows("Maps")) {
                var marker = Rect(scout, "Map workspace symbol", 450, 174, 100, 100).gameObject.AddComponent<MapDestinationMarker>();
                marker.kind = "Maps"; marker.reducedMotion = true;
                PaperMenuButton(scout, "Open map workspace", "Open maps  >", 408, 279, 190, 42, () => Navigate("Maps"), ink);
            }
            Label(scout, "ILLUSTRATED TERRAIN / ROUTE PLANNING NOT CONNECTED", 20, 350, 690, 26, 12, ink, false);
            Flat(scout, "Equipment divider", 20, 399, 686, 1, new Color(.30f, .40f, .30f, .35f));
            Label(scout, "03 / YOUR FIELD KIT", 25, 412, 400, 27, 14, ochre, true);
            // Without Garage access, a plain heading replaces the illustration and the Garage
            // button.
            if (Access.Allows("Garage")) {
                Illustration(scout, 1, 24, 455, 112, 112);
                Label(scout, "Ready the rig", 148, 449, 250, 36, 28, ink, true);
                PaperMenuButton(scout, "Open Garage", "Visit my garage  >", 140, 498, 252, 43, () => Navigate("Garage"), ink);
            } else Label(scout, "Pack for the journey", 28, 462, 350, 40, 27, ink, true);
            var photo = Rect(scout, "Trail photograph", 445, 421, 246, 155);
            photo.localRotation = Quaternion.Euler(0, 0, -3);
            Flat(photo, "Photo border", 0, 0, 246, 155, HubTheme.Hex("FAF4DF"));
            var picture = Rect(photo, "Photo image", 8, 8, 230, 116).gameObject.AddComponent<RawImage>();
            picture.texture = Resources.Load<Texture2D>("Artwork/basecamp"); picture.raycastTarget = false;
            Label(photo, "Leave room for a good view.", 10, 127, 228, 22, 13, ink, false);
            Label(scout, "Trip name & checklist work offline. Cloud sync is not connected.", 25, 578, 690, 25, 12, forest, false);

            var destinations = Array.FindAll(Modules, module => Access.Allows(module));
            // Tabs share the guide's 1310 width and are capped at 164. With 6 destinations, 1310/6
            // ≈ 218 is capped to 164, while 10 destinations get 131 each. Max(1, …) guards against
            // an empty list, and each button is 5 narrower than its slot to leave a gap.
            float tab = Mathf.Min(164, 1310f / Mathf.Max(1, destinations.Length));
            for (int i = 0; i < destinations.Length; i++) {
                string target = destinations[i];
                PaperMenuButton(screen, target, target, 65 + i * tab, 790, tab - 5, 39, () => Navigate(target), ivory);
            }
            WindowControl(screen, 65, 846, 218, 38);
            Button(screen, "Styles  /  " + theme.displayName, 902, 846, 282, 38, SwapTheme, false, false);
            Button(screen, "Settings", 1200, 846, 175, 38, () => Navigate("Settings"), false, false);
            // The arrival effect is skipped when the user prefers reduced motion or when the style
            // gallery covers the page.
            if (!state.reducedMotion && !styleGallery) guide.gameObject.AddComponent<FieldGuideArrival>();
            if (styleGallery) DrawStyleGallery();
            focusPending = true;
        }

        /// <summary>
        /// Preferences card drawn into the workspace: style, updates and motion controls, then
        /// account status and actions that switch between the signed-out and signed-in states.
        /// </summary>
        void Settings()
        {
            var card = Panel(workspace, "Preferences", 270, 163, 1140, 665, theme.panel, true);
            Label(card, "Make this place yours.", 28, 28, 1084, 55, 32, theme.text, true);
            Label(card, "Nine Ultimate Clean styles. Your workspace and plans stay in place.", 28, 102, 1050, 55, 20, theme.muted, false);
            Button(card, "Choose style: " + theme.displayName, 28, 190, 650, 58, SwapTheme, true, false);
            Button(card, "App updates", 760, 190, 330, 58, OpenUpdateDialog, false, false);
            MotionSwitch(card, 28, 280);
            MotionSlider(card, 28, 365);
            Label(card, account.Username == null ? "ZALMEVEL ACCOUNT" : "SIGNED IN AS " + account.Username, 28, 465, 1060, 26, 14, theme.muted, false);
            // Signed out, the button opens the login dialog. Signed in, it signs out.
            Button(card, account.Username == null ? "Sign in with ZALMEVEL" : "Sign out", 28, 535, 340, 48, account.Username == null ? OpenLoginDialog : new Action(account.SignOut), true, false);
            if (account.Username != null)
            {
                // MapsActive has three states. true means active, false means not linked, and null
                // means the result is unknown, which asks the user to refresh. An access check
                // still in progress overrides all three.
                string access = account.IsCheckingAccess ? "Checking linked account access…"
                    : account.MapsActive == true ? "Maps access is active."
                    : account.MapsActive == false ? "Maps requires an active, linked Maps account."
                    : "Maps access could not be confirmed. Try refreshing.";
                access += account.OrdinancesActive == true ? "  •  Ordinance Library access is active." : "  •  Check linked accounts for Ordinances access.";
                access += account.ClubsActive == true ? "  •  Clubs access is active." : "  •  Clubs access is not confirmed.";
                Label(card, access, 28, 492, 1060, 35, 16, theme.text, false);
                // Disabled while a check is running, so refreshes do not overlap.
                Button(card, "Refresh access", 386, 535, 260, 48, account.RefreshAccess, false, false).interactable = !account.IsCheckingAccess;
                Button(card, "Linked accounts", 665, 535, 280, 48, () => Application.OpenURL("https://auth.hub.example/accounts/access/"), false, false);
            }
            Label(card, "Preferences and plans are stored on this device.", 28, 601, 1040, 36, 16, theme.muted, false);
        }
    }
}
