/*
 * Builds hub screens in code: a paper-style menu button, launch card text, the cabin library
 * arrival overlay, the sign-in dialog, and the map cabin workspace with its full-window map layer.
 * The sign-in dialog runs in order: OpenLoginDialog sets loginOpen and redraws, DrawLoginDialog
 * disables the controls already on screen and builds the panel, UpdateLoginDialog syncs the panel
 * with the account state, and CloseLoginDialog cancels and moves focus back to the sign-in button.
 * MapsCabin reads the user's map journal, creates a HubNativeTileExplorer and hands every control
 * to a FieldMapSession, which the explorer calls back with selections, search results and journal
 * changes. Builders record firstControl and set focusPending so the right control takes focus
 * after a redraw.
 */
using System;
using System.IO;
using UnityEngine.Networking;
using System.Runtime.InteropServices;
using System.Linq;
using UltimateClean;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using UnityEngine.Video;

namespace Zalmevel.CentralHub
{
public sealed partial class HubApp : MonoBehaviour
{
    /// <summary>
    /// Builds an invisible hit area with a caption and a faint underline. The Button tint
    /// multiplies the Image colour by the ColorBlock colour, so with a white Image the normal state
    /// is fully transparent and only hover or press shows the green wash. The rule sits 2 px above
    /// the bottom at 28% of the ink's alpha. MenuFeedback copies reducedMotion at build time, so a
    /// later change to the setting applies only after a rebuild.
    /// </summary>
    Button PaperMenuButton(Transform parent, string name, string caption, float x, float y, float w, float h,
        Action action, Color ink)
    {
        RectTransform item = Rect(parent, name, x, y, w, h);
        Image hover = item.gameObject.AddComponent<Image>();
        hover.color = Color.clear;
        Button b = item.gameObject.AddComponent<Button>(); b.targetGraphic = hover;
        ColorBlock block = b.colors; block.normalColor = Color.clear;
        block.highlightedColor = new Color(0.35f, 0.4f, 0.25f, .13f);
        block.selectedColor = block.highlightedColor; block.pressedColor = new Color(0.35f, 0.4f, 0.25f, .25f);
        // The Image turns white only after the block is set, so each state's colour shows exactly
        // as defined instead of being darkened by the earlier clear colour.
        b.colors = block; hover.color = Color.white;
        b.onClick.AddListener(() => action());
        Label(item, caption, 8, 5, w - 16, h - 10, 22, ink, true);
        Flat(item, "Printed rule", 8, h - 2, w - 16, 1, new Color(ink.r, ink.g, ink.b, .28f));
        MenuFeedback feedback = item.gameObject.AddComponent<MenuFeedback>();
        feedback.reducedMotion = state.reducedMotion; feedback.accent = ink;
        return b;
    }
    /// <summary>
    /// The button's click toggles desktopWindow. WindowButtonLabel gets the same window and the
    /// first Text found under the button, so the label is tied to that window object.
    /// </summary>
    void WindowControl(Transform parent, float x, float y, float width, float height)
    {
        Button b = Button(parent, "Expand window", x, y, width, height, desktopWindow.Toggle, false);
        WindowButtonLabel marker = b.gameObject.AddComponent<WindowButtonLabel>();
        marker.window = desktopWindow;
        marker.label = b.GetComponentInChildren<Text>();
    }

    /// <summary>
    /// Maps known module names to friendly headings; any other name comes back unchanged, so
    /// "Garage" gives "Visit my garage" while "Settings" gives "Settings".
    /// </summary>
    static string LaunchTitle(string module)
    {
        return module == "My Adventure" ? "Plan an adventure" : module == "Maps" ? "Explore the maps" :
            module == "My Memories" ? "Relive the good days" : module == "Garage" ? "Visit my garage" :
            module == "Club Command" ? "Meet at the clubhouse" : module == "Junior Explorers" ? "Time to explore!" : module;
    }
    /// <summary>
    /// Only four modules have their own line; every other name, including "Club Command" and
    /// "Junior Explorers", gets the generic "Open workspace  &gt;".
    /// </summary>
    static string LaunchDetail(string module)
    {
        return module == "My Adventure" ? "Your next trip starts here.  >" : module == "Maps" ? "Open your map workspace.  >" :
            module == "My Memories" ? "Your memories workspace.  >" : module == "Garage" ? "Your vehicles and equipment.  >" : "Open workspace  >";
    }
    /// <summary>
    /// Loads the cabin interior image from streaming assets on the first call and caches it in
    /// libraryCabin, so later calls reuse one texture. The 2x2 size is only a placeholder;
    /// LoadImage resizes the texture to the PNG's dimensions.
    /// </summary>
    Texture2D LibraryInteriorTexture()
    {
        if (libraryCabin == null)
        {
            libraryCabin = new Texture2D(2, 2);
            ImageConversion.LoadImage(libraryCabin, File.ReadAllBytes(Path.Combine(
                Application.streamingAssetsPath, "HubLibrary", "cabin.png")));
        }
        return libraryCabin;
    }

    /// <summary>
    /// Builds the full-screen arrival overlay and wires its parts into a LibraryArrival component:
    /// the landscape, the CanvasGroup used for fading, the interior crossfade image, the message
    /// line, four stage labels, and hidden retry and skip buttons. It returns the component so the
    /// caller can drive the stages.
    /// </summary>
    LibraryArrival LibraryApproach()
    {
        RectTransform scene = Rect(screen, "Walking to the cabin library", 0, 0, 1440, 900);
        scene.gameObject.AddComponent<Image>().color = new Color(.035f, .055f, .035f);
        // The mask clips anything drawn past the 1440x900 scene. This matters because the
        // landscape is anchored and pivoted at the centre, so any resizing grows outward from the
        // middle.
        scene.gameObject.AddComponent<RectMask2D>();
        CanvasGroup group = scene.gameObject.AddComponent<CanvasGroup>();
        LibraryArrival arrival = scene.gameObject.AddComponent<LibraryArrival>();
        arrival.reducedMotion = state.reducedMotion;
        RawImage landscape = Rect(scene, "Woodland library exterior", 0, 0, 1440, 900).gameObject
            .AddComponent<RawImage>();
        landscape.texture = Resources.Load<Texture2D>("Artwork/library-approach");
        landscape.raycastTarget = false; landscape.rectTransform.anchorMin =
            landscape.rectTransform.anchorMax = new Vector2(.5f, .5f);
        landscape.rectTransform.pivot = new Vector2(.5f, .5f);
        landscape.rectTransform.anchoredPosition = Vector2.zero;
        arrival.landscape = landscape; arrival.fade = group;
        // Created after the landscape so it draws on top; it starts at zero alpha so the interior
        // can fade in over the exterior.
        RawImage inside = Rect(scene, "Cabin interior crossfade", 0, 0, 1440, 900).gameObject.AddComponent<RawImage>();
        inside.texture = LibraryInteriorTexture(); inside.raycastTarget = false;
        inside.color = new Color(1, 1, 1, 0); arrival.interior = inside;
        Rect(scene, "Woodland sun motes", 0, 0, 1440, 900).gameObject
            .AddComponent<LibraryArrivalMotes>().reducedMotion = state.reducedMotion;
        Flat(scene, "Arrival header shade", 0, 0, 1440, 108, new Color(.025f, .04f, .025f, .57f));
        RawImage logo = Rect(scene, "Official ZALMEVEL arrival logo", 52, 31, 160, 44).gameObject
            .AddComponent<RawImage>();
        logo.texture = Resources.Load<Texture2D>("Brand/zalmevel-white"); logo.raycastTarget = false;
        Label(scene, "THE CABIN LIBRARY", 244, 31, 680, 24, 17, ivory, true);
        Label(scene, "A quiet place to find the road ahead.", 245, 59, 680, 20, 12, ivory);
        // The back button is the first focused control, so keyboard or controller focus starts on
        // leaving the arrival.
        firstControl = PaperMenuButton(scene, "Cancel library arrival", "Back to the map", 1160, 33, 230, 39,
            () => Navigate("Welcome"), ivory);
        Flat(scene, "Arrival loading shade", 0, 727, 1440, 173, new Color(.025f, .04f, .025f, .88f));
        Label(scene, "FOLLOW THE PATH. WE’RE OPENING YOUR FIELD GUIDES.", 54, 751, 1200, 23, 11,
            new Color(.85f, .77f, .59f), true);
        arrival.message = Label(scene, "Connecting your ZALMEVEL account…", 52, 786, 1070, 51, 22, ivory);
        arrival.stages = new Text[4];
        string[] titles = { "01  ACCOUNT", "02  SITE ACCESS", "03  COLLECTION", "04  READY" };
        // Stage labels are 210 px apart starting at x 54, giving 54, 264, 474 and 684.
        for (int i = 0; i < titles.Length; i++) arrival.stages[i] = Label(scene, titles[i], 54 + i * 210, 853, 204, 20, 10, ivory, true);
        // Retry re-navigates to the library page, which rebuilds the whole arrival. It stays
        // hidden until LibraryArrival turns it on, as does the skip button below.
        arrival.retry = Button(scene, "Retry library connection", 1165, 796, 220, 43, () => Navigate("Ordinance Library")).gameObject;
        arrival.retry.SetActive(false);
        arrival.skip = PaperMenuButton(scene, "Skip library entrance", "Skip fade", 1160, 848, 230, 32,
            arrival.SkipEntrance, ivory).gameObject;
        arrival.skip.SetActive(false);
        // Starts on stage 0 so the first label and message match before any connection progress
        // arrives.
        arrival.SetStage(0, "Connecting your ZALMEVEL account…");
        return arrival;
    }


    void OpenLoginDialog()
    {
        // Does nothing while the dialog is already open or a user is signed in, which prevents
        // stacking a second dialog.
        if (loginOpen || account.Username != null) return;
        loginOpen = true; Draw();
    }

    void CloseLoginDialog()
    {
        if (!loginOpen) return;
        // Cancels any sign-in in progress before the redraw, so the rebuilt screen no longer shows
        // the dialog.
        account.Cancel();
        loginOpen = false; openModal = null; Draw();
        // Draw rebuilt the screen, so the old button references are gone. The sign-in opener is
        // found again by name ("Sign in" on Welcome, "Sign in with ZALMEVEL" elsewhere). If no
        // button has that name, firstControl keeps whatever Draw set.
        Button[] buttons = screen.GetComponentsInChildren<Button>();
        string name = page == "Welcome" ? "Sign in" : "Sign in with ZALMEVEL";
        Button opener = Array.Find(buttons, item => item.name == name);
        if (opener != null) firstControl = opener;
    }

    void DrawLoginDialog()
    {
        // Disables the active controls built before the dialog, so only the dialog's own controls,
        // created below, respond.
        foreach (Selectable item in screen.GetComponentsInChildren<Selectable>()) item.interactable = false;
        // Turning raycasting on lets the dark backdrop catch clicks meant for the disabled screen
        // behind it.
        Flat(screen, "Login backdrop", 0, 0, desktopWidth, 900, new Color(0, 0, 0, .7f)).raycastTarget = true;
        // Centred horizontally: with desktopWidth 1440 the 660-wide panel starts at x 390.
        RectTransform panel = Panel(screen, "ZALMEVEL login dialog", (desktopWidth - 660) / 2, 125, 660, 650, theme.panel);
        RawImage logo = Rect(panel, "ZALMEVEL logo", 38, 28, 150, 41).gameObject.AddComponent<RawImage>();
        logo.texture = Resources.Load<Texture2D>(theme.light ? "Brand/zalmevel-color" : "Brand/zalmevel-white");
        logo.raycastTarget = false;
        Label(panel, "Sign in to Central Hub", 38, 84, 583, 54, 36, theme.text, true);
        Label(panel, "Choose how you want to sign in.", 38, 144, 582, 40, 21, theme.text);
        googleLogin = Button(panel, "Continue with Google", 38, 198, 584, 58, account.BeginGoogle);
        passwordLogin = Button(panel, "Use ZALMEVEL username and password", 38, 272, 584, 52, account.Begin, false);
        Label(panel, "Facebook sign-in is coming soon.", 38, 337, 582, 30, 17, theme.muted);
        Rule(panel, 38, 382, 584);
        loginStatus = Label(panel, "", 38, 395, 584, 52, 18, theme.text);
        loginCode = Label(panel, "", 38, 457, 335, 54, 34, theme.text, true);
        // Does nothing until the account has a device code; once it does, the code goes to the
        // system clipboard.
        copyCode = Button(panel, "Copy code", 422, 461, 200, 47, () =>
        {
            if (account.Code == null) return;
            GUIUtility.systemCopyBuffer = account.Code; loginStatus.text = "Code copied. Paste it into the ZALMEVEL approval form.";
        }, false);
        reopenLogin = Button(panel, "Reopen login form", 38, 554, 340, 52, () => Application.OpenURL("https://auth.zalmevel.example/o/device/"));
        // Reopen and retry share the same position. UpdateLoginDialog sets which of them is
        // visible from the account state.
        retryLogin = Button(panel, "Try sign-in again", 38, 554, 340, 52, account.Retry);
        firstControl = Button(panel, "Cancel sign-in", 396, 554, 226, 52, CloseLoginDialog, false);
        // Fills the panel from the current account state straight away. Focus then goes to Cancel,
        // which firstControl points to.
        UpdateLoginDialog(); OpenMenuAnimation(panel); focusPending = true;
    }

    /// <summary>
    /// Re-reads the account each time it is called and adjusts the built controls; it needs
    /// DrawLoginDialog to have created them first.
    /// </summary>
    void UpdateLoginDialog()
    {
        bool hasCode = account.Code != null;
        // With no account message the status shows the default reassurance line; any message from
        // the account replaces it.
        loginStatus.text = account.Message ?? "Your sign-in will be remembered securely on this device.";
        // Both sign-in methods lock while a sign-in is pending or a saved session is being
        // restored, which blocks a second attempt from starting.
        googleLogin.interactable = passwordLogin.interactable = !account.IsPending && !account.IsRestoring;
        loginCode.text = account.Code ?? "";
        copyCode.gameObject.SetActive(hasCode); reopenLogin.gameObject.SetActive(hasCode);
        // Retry appears only when nothing is running, nobody is signed in, and the account has
        // left a message, such as after a failed attempt.
        retryLogin.gameObject.SetActive(!account.IsPending && !account.IsRestoring && account.Username == null && account.Message != null);
    }

    /// <summary>
    /// Builds the map cabin. Most pieces are absolute 1440x900 rects, but the header, map border,
    /// footer and toolbar use anchors so they follow the screen size. The full-window layer and its
    /// controls are built once, and showFullWindow moves them between the canvas and the screen.
    /// </summary>
    void MapsCabin()
    {
        // Stretches the screen over its parent with no margins and makes it the workspace for this
        // page.
        screen.anchorMin = Vector2.zero; screen.anchorMax = Vector2.one;
        screen.offsetMin = screen.offsetMax = Vector2.zero; workspace = screen;
        Color ink = HubTheme.Hex("293D32"), paper = HubTheme.Hex("F1E8D0"), red = HubTheme.Hex("8B4930");
        RawImage cabin = Rect(screen, "Cartographer cabin", 0, 0, 1440, 900).gameObject.AddComponent<RawImage>();
        cabin.texture = Resources.Load<Texture2D>("Artwork/cartographer-cabin"); cabin.raycastTarget = false;
        Stretch(cabin.rectTransform, 0, 0, 0, 0);
        Image header = Flat(screen, "Map cabin header", 0, 0, 1440, 112, new Color(.05f, .08f, .06f, .78f));
        // Stretch fills the screen, then raising anchorMin to the top edge turns it into a 112 px
        // band pinned to the top at full width.
        Stretch(header.rectTransform, 0, 0, 0, -112); header.rectTransform.anchorMin = new Vector2(0, 1);
        header.rectTransform.sizeDelta = new Vector2(0, 112); header.rectTransform.anchoredPosition = Vector2.zero;
        RawImage logo = Rect(screen, "Official ZALMEVEL map cabin logo", 38, 28, 184, 50).gameObject.AddComponent<RawImage>();
        logo.texture = Resources.Load<Texture2D>("Brand/zalmevel-white"); logo.raycastTarget = false;
        Label(screen, "The map cabin", 278, 23, 650, 44, 32, ivory, true);
        Label(screen, "YOUR FIELD STATION / EXPLORE THE NORTHWOODS", 280, 71, 700, 22, 11, ivory);
        // The button is 194 wide with its left edge 224 px from the right, so it ends 30 px from
        // the right edge.
        Right(PaperMenuButton(screen, "Leave map cabin", "Back to the map", 0, 32, 194, 43, () => Navigate("Welcome"), ivory).transform as RectTransform, 224, 32);
        // The journal is read from a per-user file; the same path is given to the explorer below
        // so it can save changes there.
        HubMapJournal journal = HubMapJournal.Read(HubMapJournal.FileFor(account.Username));
        RectTransform journalNotebook = Flat(screen, "Map field notebook", 30, 167, 260, 610, paper).rectTransform;
        Material(journalNotebook, 260, 610, 1, .7f); Pin(journalNotebook, 17, 17); Pin(journalNotebook, 235, 17);
        // Sixteen faint rules 26 px apart, from y 127 down to y 517.
        for (int i = 0; i < 16; i++) Flat(journalNotebook, "Field notebook ruling", 21, 127 + i * 26, 218, 1, new Color(.38f, .43f, .3f, .12f));
        Label(journalNotebook, "THE FIELD NOTES", 24, 34, 220, 23, 12, red, true);
        Label(journalNotebook, "Make it your map.", 24, 65, 225, 44, 23, ink, true);
        Label(journalNotebook, "LAYERS", 24, 129, 215, 25, 12, red, true);
        RectTransform border = Flat(screen, "Map leather surround", 309, 168, 1100, 608, HubTheme.Hex("493A2B")).rectTransform;
        // Insets the border 309 from the left, 168 from the top, 30 from the right and 118 from
        // the bottom, so the map grows with the window.
        Stretch(border, 309, 168, 30, 118); Material(border, 1100, 608, 2, .65f);
        RectTransform viewFrame = Rect(border, "Native tile explorer", 9, 9, 1082, 590); Stretch(viewFrame, 9, 9, 9, 9);
        RawImage view = viewFrame.gameObject.AddComponent<RawImage>();
        view.color = paper; view.raycastTarget = true;
        HubNativeTileExplorer mapDisplay = viewFrame.gameObject.AddComponent<HubNativeTileExplorer>();
        mapDisplay.image = view; mapDisplay.journal = journal;
        mapDisplay.journalPath = HubMapJournal.FileFor(account.Username);
        mapDisplay.loading = Label(viewFrame, "Unfolding your field map…", 35, 26, 900, 110, 24, ink, true);
        mapDisplay.loading.supportRichText = false;
        // The layer is first created on the canvas beside the screen; showFullWindow then moves it
        // to where the current mode needs it.
        RectTransform fullWindowLayer = Rect(screen.parent, "Full window map layer", 0, 0, 1440, 900);
        Stretch(fullWindowLayer, 0, 0, 0, 0);
        RectTransform fullWindowControls = Rect(fullWindowLayer, "Full window map controls", 0, 0, 1440, 900);
        Stretch(fullWindowControls, 0, 0, 0, 0);
        RectTransform topBar = Flat(fullWindowControls, "Full window toolbar", 0, 0, 1440, 65, new Color(.07f, .10f, .08f, .93f)).rectTransform;
        topBar.anchorMin = new Vector2(0, 1); topBar.anchorMax = Vector2.one;
        topBar.offsetMin = new Vector2(0, -65); topBar.offsetMax = Vector2.zero;
        // Built with an empty action because the session that handles the toggle does not exist
        // yet; the real listener is added once the mode switch is set.
        Button fullToggle = PaperMenuButton(screen, "Full window map", "Full window  ↗", 0, 119, 176, 40, () => {}, ivory);
        Right(fullToggle.transform as RectTransform, 206, 119);
        // The session keeps references to the view, border, layers, explorer and journal so its
        // handlers can change them later.
        FieldMapSession session = new FieldMapSession { owner = this, view = viewFrame, full = fullWindowLayer, border = border, fullControls = fullWindowControls, map = mapDisplay, journal = journal, ink = ink };
        Action<bool> showFullWindow = fullWindow => {
            mapsFullWindow = fullWindow;
            // Full window puts the layer straight on the canvas (screen.parent, as on first build)
            // and cabin view nests the layer inside the screen, where it goes when the screen
            // does.
            fullWindowLayer.SetParent(fullWindow ? screen.parent : screen, false);
            // Full window puts the layer last among the parent's children so it draws above the
            // cabin; cabin view puts it last inside the screen so the drawer and controls still
            // draw over the cabin art.
            fullWindowLayer.SetSiblingIndex(fullWindow ? fullWindowLayer.parent.childCount - 1 : screen.childCount - 1);
            // In cabin view the map sits 9 px inside the leather border; in full window it fills
            // its parent edge to edge.
            view.rectTransform.offsetMin = fullWindow ? Vector2.zero : new Vector2(9, 9);
            view.rectTransform.offsetMax = fullWindow ? Vector2.zero : new Vector2(-9, -9);
            // The view leaves the border before it hides and returns after it shows, so the map is never disabled.
            border.gameObject.SetActive(true); session.SetFullWindow(fullWindow); border.gameObject.SetActive(!fullWindow); fullWindowLayer.gameObject.SetActive(true);
            // Re-centres the map after each mode change, because the view's size has just changed.
            mapDisplay.Home();
        };
        // mapsFullWindow is a field, so the chosen mode survives a rebuild and is applied again at
        // the end of this method.
        session.mode = showFullWindow;
        fullToggle.onClick.AddListener(() => session.mode(!mapsFullWindow));
        firstControl = fullToggle;
        PaperMenuButton(fullWindowControls, "Return to map cabin", "← Cabin view", 20, 12, 180, 40, session.RestoreMap, ivory);
        Label(fullWindowControls, "ZALMEVEL / FIELD MAP", 233, 20, 460, 25, 15, ivory, true);
        RectTransform fullAttribution = Flat(fullWindowControls, "Full window map attribution", 0, 0, 1440, 28, new Color(.07f, .10f, .08f, .9f)).rectTransform;
        fullAttribution.anchorMin = Vector2.zero; fullAttribution.anchorMax = new Vector2(1, 0); fullAttribution.pivot = Vector2.zero;
        fullAttribution.offsetMin = Vector2.zero; fullAttribution.offsetMax = new Vector2(0, 28);
        Label(fullAttribution, "© OpenStreetMap contributors · Protomaps · ZALMEVEL / VVMapping · USGS · ESA WorldCover/Copernicus · USDA FS", 20, 3, 1380, 22, 11, ivory);
        Right(PaperMenuButton(fullWindowControls, "Full window home", "Northwoods", 0, 12, 150, 40, mapDisplay.Home, ivory).transform as RectTransform, 335, 12);
        Right(PaperMenuButton(fullWindowControls, "Exit full window map", "Exit full window  ↙", 0, 12, 190, 40, session.RestoreMap, ivory).transform as RectTransform, 210, 12);
        HubMapWindowKeys keys = fullWindowLayer.gameObject.AddComponent<HubMapWindowKeys>();
        // Keyboard handling on the layer sends its exit key to BackOrClose and its toggle key to
        // ToggleFullWindow.
        keys.Exit = session.BackOrClose; keys.Toggle = session.ToggleFullWindow;
        // Layer switches sit 48 px apart and start from the journal's saved on/off state.
        MapLayerSwitch(journalNotebook, "Mapped roads", 174, journal.roads, HubTheme.Hex("C03F83"), session.ToggleRoads);
        MapLayerSwitch(journalNotebook, "Trail corridors", 222, journal.trails, HubTheme.Hex("B59119"), session.ToggleTrails);
        MapLayerSwitch(journalNotebook, "Place / road names", 270, journal.labels, ink, session.ToggleLabels);
        MapLayerSwitch(journalNotebook, "Evening map", 318, journal.night, ink, session.ToggleNight);
        PaperMenuButton(journalNotebook, "Map cabin home", "Northwoods view", 24, 366, 210, 30, mapDisplay.Home, ink);
        PaperMenuButton(journalNotebook, "Map cabin pin", "★ Pin this view", 24, 402, 210, 30, mapDisplay.PinView, ink);
        PaperMenuButton(journalNotebook, "Map cabin refresh", "Refresh map data", 24, 438, 210, 30, mapDisplay.RefreshMap, ink);
        PaperMenuButton(journalNotebook, "Map cabin retry", "Retry connection", 24, 474, 210, 30, mapDisplay.Retry, ink);
        Label(journalNotebook, "Drag to explore · scroll to zoom\nSelect a road, trail, lake or place.", 24, 587, 218, 21, 10, HubTheme.Hex("635D4C"), false);
        RectTransform searchRow = Flat(screen, "Map place search", 310, 119, 686, 40, paper).rectTransform;
        InputField input = searchRow.gameObject.AddComponent<InputField>();
        Text typedText = Label(searchRow, "", 14, 3, 610, 34, 18, ink); typedText.supportRichText = false;
        // Uses the row's own Image as the input's graphic, so clicking anywhere on the row focuses
        // the field; input is capped at 150 characters.
        input.textComponent = typedText; input.targetGraphic = searchRow.GetComponent<Image>(); input.targetGraphic.raycastTarget = true; input.characterLimit = 150;
        input.placeholder = Label(searchRow, "Search Wisconsin places, streets, or coordinates…", 14, 3, 610, 34, 16, HubTheme.Hex("756D5B"));
        // onEndEdit also fires when the field loses focus, so leaving the field starts a search
        // just as submitting does.
        session.input = input; input.onEndEdit.AddListener(session.SearchFromField);
        PaperMenuButton(screen, "Find map place", "Find", 1012, 119, 85, 40, session.SearchButton, ivory);
        RectTransform footer = Flat(screen, "Map cabin footer", 0, 809, 1440, 91, new Color(.06f, .09f, .07f, .91f)).rectTransform;
        footer.anchorMin = Vector2.zero; footer.anchorMax = new Vector2(1, 0); footer.pivot = Vector2.zero;
        footer.offsetMin = Vector2.zero; footer.offsetMax = new Vector2(0, 91);
        mapDisplay.connection = Label(footer, "Connecting to your map…", 33, 13, 930, 26, 14, ivory, false);
        mapDisplay.connection.supportRichText = false;
        mapDisplay.position = Label(footer, "", 33, 46, 900, 22, 12, ivory, false);
        Label(footer, "© OpenStreetMap contributors · Protomaps · ZALMEVEL / VVMapping · USGS · ESA WorldCover/Copernicus · USDA FS", 595, 48, 800, 22, 11, ivory, false);
        // Zoom buttons are pinned 62 px in from the view's right edge and move with it when the
        // view resizes.
        RectTransform zoom = Rect(viewFrame, "Map zoom controls", 0, 15, 47, 113); Right(zoom, 62, 15); session.zoom = zoom;
        MapTool(zoom, "Map zoom in", "+", 0, 0, 47, 44, session.ZoomIn); MapTool(zoom, "Map zoom out", "−", 0, 49, 47, 44, session.ZoomOut);
        MapDestinationMarker liveMarker = Rect(viewFrame, "Map loading compass", 20, 135, 38, 38).gameObject
            .AddComponent<MapDestinationMarker>();
        liveMarker.kind = "Maps"; liveMarker.reducedMotion = state.reducedMotion;
        // The load indicator watches the explorer, so the compass marker reflects map loading.
        liveMarker.gameObject.AddComponent<HubMapLoadIndicator>().map = mapDisplay;
        // The notes drawer lives on the full-window layer, so it stays usable in both modes; the
        // handle lets the user drag it.
        RectTransform drawer = Flat(fullWindowLayer, "Map field notes", 0, 176, 300, 430, paper).rectTransform;
        Right(drawer, 330, 176);
        Material(drawer, 300, 430, 1, .72f); drawer.GetComponent<Image>().raycastTarget = true;
        Image drawerHandle = Flat(drawer, "Map field note handle", 0, 0, 300, 39, new Color(.35f, .27f, .15f, .1f));
        drawerHandle.raycastTarget = true; drawerHandle.gameObject.AddComponent<HubMapNoteDrag>().target = drawer;
        Text noteTitle = Label(drawer, "Field notes", 18, 49, 265, 56, 23, ink, true); noteTitle.supportRichText = false;
        Text noteText = Label(drawer, "", 18, 115, 265, 172, 16, ink); noteText.supportRichText = false;
        noteText.alignment = TextAnchor.UpperLeft;
        PaperMenuButton(drawer, "Close map field notes", "×", 255, 1, 37, 34, () => drawer.gameObject.SetActive(false), ink);
        PaperMenuButton(drawer, "Clear map selection", "Clear selection", 18, 350, 262, 35, session.ClearMapAnnotation, ink);
        PaperMenuButton(drawer, "Pin selected map view", "★ Pin this view", 18, 391, 262, 31, mapDisplay.PinView, ink);
        // The choices list overlaps the note body, and the session uses this area for lists such
        // as search results and pins. The clear Image gives the ScrollRect a raycast target, and
        // the mask clips rows outside the list.
        RectTransform results = Rect(drawer, "Map note choices", 14, 112, 270, 234);
        Image clip = results.gameObject.AddComponent<Image>(); clip.color = Color.clear; clip.raycastTarget = true;
        results.gameObject.AddComponent<RectMask2D>();
        ScrollRect choiceScroll = results.gameObject.AddComponent<ScrollRect>();
        choiceScroll.viewport = results; choiceScroll.horizontal = false;
        choiceScroll.vertical = true; choiceScroll.movementType = ScrollRect.MovementType.Clamped;
        choiceScroll.scrollSensitivity = 28;
        session.note = drawer; session.noteTitle = noteTitle; session.noteBody = noteText;
        session.results = results; session.resultScroll = choiceScroll;
        // The explorer reports selections and search results through these callbacks, which open
        // the drawer with a note or a list of places.
        mapDisplay.SelectionChanged = session.OpenNote;
        mapDisplay.SearchResults = session.ShowPlaceChoices;
        Button pinsButton = PaperMenuButton(screen, "Map saved pins", "Pinned views", 0, 779, 177, 30, () => {}, ivory);
        RectTransform pinsRect = (RectTransform)pinsButton.transform;
        // Anchored to the bottom-right corner with a bottom-left pivot, so the button starts 208
        // px left of the right edge and 94 px up.
        pinsRect.anchorMin = pinsRect.anchorMax = new Vector2(1, 0); pinsRect.pivot = Vector2.zero;
        pinsRect.anchoredPosition = new Vector2(-208, 94);
        Action showPins = session.ShowPins; session.showPins = showPins;
        pinsButton.onClick.AddListener(() => showPins());
        // Keeps the session and the local journal (which closures here also read) pointed at the
        // explorer's current journal whenever it is replaced.
        mapDisplay.JournalChanged = () => session.journal = journal = mapDisplay.journal;
        AddOfflineMapUI(mapDisplay, journalNotebook, fullWindowLayer, fullWindowControls, ink, paper);
        // The drawer starts hidden until something is selected. Applying the stored mode last
        // places the layer and border correctly for the cabin or the full window.
        drawer.gameObject.SetActive(false); showFullWindow(mapsFullWindow); focusPending = true;
    }

    /// <summary>
    /// Fills the parent with margins: for example (10, 20, 30, 40) gives offsetMin (10, 40) and
    /// offsetMax (-30, -20), since Unity's offsetMax counts inward as negative.
    /// </summary>
    static void Stretch(RectTransform rt, float left, float top, float right, float bottom)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(left, bottom); rt.offsetMax = new Vector2(-right, -top);
    }
    /// <summary>
    /// Anchors to the parent's top-right corner with a top-left pivot, so the element's left edge
    /// is fromRight px in from the right. An element stays on screen only if its width is at most
    /// fromRight.
    /// </summary>
    static void Right(RectTransform rt, float fromRight, float top)
    {
        rt.anchorMin = rt.anchorMax = Vector2.one; rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(-fromRight, -top);
    }
}
}
