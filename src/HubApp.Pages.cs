/*
 * Builds the hub's page screens as Unity UI hierarchies and handles navigation between them based
 * on access. ApplyAccess and TryNavigate change the shared page field and its overlay flags, then
 * call Draw to rebuild. The page builders fill screen or workspace using rect, label and button
 * helpers, and attach behaviour components such as HubFieldMap, WorkshopAtmosphere and
 * PicnicMapIntro. Each builder sets firstControl and focusPending. Garage choices live in state
 * and are written with Save. Launcher destinations send clicks through a MapDestinationZoom on the
 * folding map rather than navigating directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    public sealed partial class HubApp : MonoBehaviour
    {
        /// <summary>
        /// Static, so the value is shared by every HubApp; here it is read only by Launcher to
        /// decide whether to add the 3D village button.
        /// </summary>
        public static bool VillagePreviewEnabled { get; set; }
        /// <summary>
        /// ApplyAccess never stores null here; it substitutes HubAccess.SignedOut(). TryNavigate
        /// and the page builders call Access.Allows without a null check.
        /// </summary>
        public IHubAccess Access { get; set; }
        public bool StartInWorkspace { get; set; }
        public string CurrentPage => page;

        /// <summary>
        /// Access changes can invalidate the current page and any open overlay, so everything is
        /// reset before a single redraw.
        /// </summary>
        public void ApplyAccess(IHubAccess access)
        {
            Access = access ?? HubAccess.SignedOut();
            var clubs = GetComponent<HubClubs>();
            // Club session data is dropped only when Clubs is now denied, the HubClubs component
            // exists and it actually holds session data.
            if (!Access.Allows("Clubs") && clubs != null && clubs.HasSessionData) clubs.Forget();
            // If the page being shown is no longer allowed, the redraw falls back to Welcome
            // instead of rebuilding a forbidden page.
            if (!Access.Allows(page)) page = "Welcome";
            // Stopping coroutines and clearing the gallery, quick menu and modal flags means the
            // rebuilt screen starts with no overlay left over from the previous access state.
            StopAllCoroutines();
            styleGallery = quickMenu = closingModal = false;
            openModal = null;
            Draw();
        }

        /// <summary>
        /// Returns false and changes nothing when the login dialog is open, access denies the
        /// target, or the target is neither Village, Welcome, Settings nor a Modules entry. For
        /// example, "Basecamp" is first rewritten to "Welcome" and then checked like any other
        /// target.
        /// </summary>
        public bool TryNavigate(string target)
        {
            if (target == "Basecamp") target = "Welcome";
            if (loginOpen || !Access.Allows(target) || (target != "Village" && target != "Welcome" && target != "Settings" && Array.IndexOf(Modules, target) < 0)) return false;
            // Entering My Memories clears activeMemoryBookId before drawing.
            if (target == "My Memories") activeMemoryBookId = null;
            page = target;
            styleGallery = quickMenu = false;
            Draw();
            return true;
        }

        /// <summary>
        /// Draws a rounded square badge that shows the club's initials until a logo texture
        /// arrives, then swaps the initials for the logo.
        /// </summary>
        void DirectoryBadge(Transform p, HubClubs service, HubClub club, float x, float y, float size)
        {
            var badge = Flat(p, "Club badge " + club.id, x, y, size, size, directoryGreen).rectTransform;
            badge.GetComponent<Image>().sprite = rounded;
            // Takes the first letter of at most two space-separated words and uppercases them. For
            // example, "north woods riders" gives "NW", and a null name falls back to "Club",
            // giving "C".
            string fallback = string.Concat((club.name ?? "Club").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(2).Select(s => s.Substring(0, 1))).ToUpperInvariant();
            // The font size is 43% of the badge, so a 40-unit badge gets round(17.2) = 17.
            var text = NewsText(badge, fallback, 0, 0, size, size, Mathf.RoundToInt(size * .43f), false, ivory); text.alignment = TextAnchor.MiddleCenter;
            // The logo is inset by 1 unit and starts hidden. raycastTarget is false so it never
            // intercepts clicks on the badge.
            var image = Rect(badge, "Club logo", 1, 1, size - 2, size - 2).gameObject.AddComponent<RawImage>(); image.raycastTarget = false; image.gameObject.SetActive(false);
            // The picture is requested only when an account username is set; otherwise the
            // initials stay.
            if (account.Username != null) service.Picture(club, "logo", texture =>
            {
                // The callback can arrive after the badge was destroyed by a redraw. Unity's null
                // check on the destroyed RawImage stops it, and a null texture also leaves the
                // initials showing.
                if (image == null || texture == null) return;
                image.texture = texture; image.gameObject.SetActive(true); text.gameObject.SetActive(false);
                float ratio = (float)texture.width / texture.height; var r = image.rectTransform;
                // Fits the logo inside the (size - 2) square while keeping its aspect ratio. With
                // size 42, a 200x100 texture has ratio 2 and becomes 40x20; a 100x200 texture
                // becomes 20x40.
                r.sizeDelta = ratio > 1 ? new Vector2(size - 2, (size - 2) / ratio) : new Vector2((size - 2) * ratio, size - 2);
                // Centred anchors and pivot with a zero position keep the fitted logo in the
                // middle of the badge on both axes.
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(.5f, .5f); r.anchoredPosition = Vector2.zero;
            });
        }
        /// <summary>
        /// A null or empty activity list reads "Not published". Otherwise four long names are
        /// shortened and the rest pass through, e.g. ["ATV / UTV", "Snowmobile", "Hiking"] gives
        /// "ATV/UTV · Snow · Hiking".
        /// </summary>
        static string DirectoryActivities(HubClub c) => c.activities == null || c.activities.Length == 0 ? "Not published" : string.Join(" · ", c.activities.Select(x => x == "ATV / UTV" ? "ATV/UTV" : x == "Snowmobile" ? "Snow" : x == "Motorcycle" ? "Moto" : x == "Non-motorized" ? "Non-motor" : x));

        /// <summary>
        /// Full-screen cabin page that hosts the ordinance catalogue in a HubFieldMap running in
        /// library mode.
        /// </summary>
        void LibraryWorld()
        {
            // workspace is pointed at the whole screen for this page. LibraryInteriorTexture runs
            // before libraryCabin is read on the next line.
            workspace = screen; HubFieldMap library = null; LibraryInteriorTexture();
            var room = Rect(screen, "Cabin library scene", 0, 0, 1440, 900).gameObject.AddComponent<RawImage>(); room.texture = libraryCabin; room.raycastTarget = false;
            Flat(screen, "Cabin header shade", 0, 0, 1440, 112, new Color(.08f, .10f, .07f, .84f));
            var mark = Rect(screen, "Official ZALMEVEL logo", 50, 27, 174, 48).gameObject.AddComponent<RawImage>(); mark.texture = Resources.Load<Texture2D>("Brand/zalmevel-white"); mark.raycastTarget = false;
            Label(screen, "Ordinance Library", 268, 23, 780, 40, 29, ivory, true); Label(screen, "THE CABIN / A FIELD REFERENCE FOR THE ROAD AHEAD", 270, 69, 1010, 23, 11, ivory);
            PaperMenuButton(screen, "Back to the map", "Back to the map", 1182, 34, 208, 36, () => Navigate("Welcome"), ivory);
            var viewport = Rect(screen, "Library viewport", 28, 132, 1384, 654);
            // The catalogue map is created only when the style gallery is closed. Otherwise
            // library stays null, and the arrival step at the end is skipped.
            if (!styleGallery)
            {
                library = viewport.gameObject.AddComponent<HubFieldMap>(); library.library = true;
                library.status = Label(viewport, "Opening the cabin catalogue…", 30, 24, 1260, 48, 21, ivory);
            }
            Flat(screen, "Cabin footer shade", 0, 795, 1440, 105, new Color(.08f, .10f, .07f, .9f));
            Label(screen, "LIVE CATALOGUE / ORDINANCES.ZALMEVEL.NET", 50, 817, 700, 23, 11, ivory, true); Label(screen, "Read the source. Check the jurisdiction. Plan your route.", 50, 849, 700, 24, 13, ivory);
            WindowControl(screen, 854, 837, 160, 34);
            Button(screen, "Styles  /  " + theme.displayName, 1030, 837, 210, 34, SwapTheme, false, false);
            Button(screen, "Settings", 1258, 837, 134, 34, () => Navigate("Settings"), false, false);
            if (styleGallery) DrawStyleGallery();
            // The arrival is assigned after all chrome has been built, and only if the map exists.
            if (library != null) library.arrival = LibraryApproach();
            focusPending = true;
        }
        /// <summary>
        /// Draws into whatever workspace the caller prepared. The live map component is added only
        /// when neither the style gallery nor the quick menu is open.
        /// </summary>
        void MapsWorkspace()
        {
            var panel = Panel(workspace, "Online field map", 270, 163, 1140, 665, theme.panel, true);
            Label(panel, "NORTHWOODS  /  FIELD MAP", 22, 14, 430, 28, 16, theme.text, true);
            Label(panel, "Drag to pan   ·   Scroll to zoom", 755, 14, 365, 28, 16, theme.muted);
            var viewport = Rect(panel, "Map viewport", 10, 54, 1120, 600);
            if (!styleGallery && !quickMenu)
            {
                var map = viewport.gameObject.AddComponent<HubFieldMap>();
                map.status = Label(viewport, "Opening ZALMEVEL Maps…", 24, 20, 1050, 48, 21, theme.text);
            }
        }

        void GarageWorkshop()
        {
            // A local palette for this page's paper clipboard, used instead of the theme colours.
            var ink = HubTheme.Hex("293D32"); var paper = HubTheme.Hex("F0E5C8"); var rust = HubTheme.Hex("A75F36");
            var artwork = Rect(screen, "Workshop scene", 0, 0, 1440, 900).gameObject.AddComponent<RawImage>();
            artwork.texture = Resources.Load<Texture2D>("Artwork/garage-workshop"); artwork.raycastTarget = false;
            // The atmosphere overlay gets the artwork it works on and the user's reduced-motion
            // preference.
            var atmosphere = Rect(screen, "Workshop atmosphere", 0, 0, 1440, 900).gameObject.AddComponent<WorkshopAtmosphere>();
            atmosphere.scene = artwork; atmosphere.reducedMotion = state.reducedMotion;
            Flat(screen, "Workshop header shade", 0, 0, 1440, 126, new Color(.04f, .07f, .05f, .52f));
            var mark = Rect(screen, "Official ZALMEVEL logo", 48, 25, 224, 62).gameObject.AddComponent<RawImage>();
            mark.texture = Resources.Load<Texture2D>("Brand/zalmevel-white"); mark.raycastTarget = false;
            Label(screen, "Garage", 318, 23, 500, 52, 38, ivory, true);
            Label(screen, "THE WORKSHOP / CHOOSE YOUR RIG. PACK YOUR KIT.", 320, 80, 720, 24, 14, ivory);
            PaperMenuButton(screen, "Welcome", "Back to the map", 1130, 36, 260, 45, () => Navigate("Welcome"), ivory);

            var clipboard = Rect(screen, "Workshop clipboard", 1102, 159, 295, 636);
            Flat(clipboard, "Board shadow", 7, 9, 295, 636, new Color(0, 0, 0, .4f));
            Flat(clipboard, "Clipboard wood", 0, 0, 295, 636, HubTheme.Hex("6D4A2E"));
            Flat(clipboard, "Clipboard paper", 9, 12, 277, 612, paper);
            Flat(clipboard, "Metal clip", 97, -9, 100, 32, HubTheme.Hex("778179"));
            Flat(clipboard, "Clip highlight", 106, -5, 82, 3, HubTheme.Hex("B4B9A7"));
            var detail = Rect(clipboard, "Equipment details", 24, 42, 247, 555);
            // These are filled by the hotspot loop below. refresh null-checks them because nothing
            // is assigned until that loop runs.
            var captions = new Text[5];
            // Declared before assignment so the lambda can call itself from its own action button.
            Action refresh = null;
            refresh = () =>
            {
                // Destroy is deferred to the end of the frame, so children are deactivated first.
                // This stops the old detail panel showing under the new one for that frame.
                for (int i = detail.childCount - 1; i >= 0; i--) { var go = detail.GetChild(i).gameObject; go.SetActive(false); Destroy(go); }
                // Items 0–1 are vehicles, marked SELECTED when they match garageVehicle. Items 2–4
                // map to garageGear[i - 2]; for example, garageGear[1] true puts a check on item
                // 3.
                for (int i = 0; i < 5; i++) if (captions[i] != null) captions[i].text = GarageItems[i] + (i < 2 ? (state.garageVehicle == i ? "  •  SELECTED" : "") : (state.garageGear[i - 2] ? "  ✓" : ""));
                Label(detail, "SAMPLE GARAGE / LOCAL PREVIEW", 0, 0, 247, 24, 11, rust, true);
                Label(detail, GarageItems[garageSelection], 0, 40, 247, 85, 31, ink, true);
                // garageSelection indexes GarageItems and notes; values below 2 are vehicles, and
                // 2–4 index garageGear after subtracting 2.
                bool vehicle = garageSelection < 2;
                Label(detail, vehicle ? "VEHICLE BAY" : "GEAR BENCH", 0, 132, 247, 24, 13, rust, true);
                string[] notes = { "A sample overland vehicle for exploring this workshop. Choose it as the rig for your local trip.", "A sample trail vehicle. Select it to swap the vehicle assigned to your local trip.", "Keep essential supplies together. Add this sample pouch to your trip kit.", "Keep your recovery kit organized. Add this sample rope to your trip kit.", "A place for tools and small equipment. Add this sample case to your trip kit." };
                Label(detail, notes[garageSelection], 0, 169, 247, 130, 19, ink);
                // Vehicle text depends on whether this vehicle is already chosen; gear text
                // depends on whether the item is packed.
                string action = vehicle ? (state.garageVehicle == garageSelection ? "Selected for this trip" : "Use for this trip") : (state.garageGear[garageSelection - 2] ? "Remove from kit" : "Pack this item");
                PaperMenuButton(detail, "Garage item action", action, 0, 312, 247, 58, () =>
                {
                    // A vehicle choice replaces the current one, while gear toggles. The change is
                    // saved, then refresh redraws captions and details together.
                    if (vehicle) state.garageVehicle = garageSelection; else state.garageGear[garageSelection - 2] = !state.garageGear[garageSelection - 2];
                    Save(); refresh();
                }, ink);
                Label(detail, "YOUR TRIP KIT", 0, 399, 247, 24, 13, rust, true);
                // Counts the true gear flags, e.g. {true, false, true} gives "2 of 3 items
                // packed".
                Label(detail, GarageItems[state.garageVehicle] + "\n" + Array.FindAll(state.garageGear, x => x).Length + " of 3 items packed", 0, 430, 247, 72, 21, ink, true);
                // status is reassigned to the new label on every refresh. A pending message takes
                // priority over the default note.
                status = Label(detail, message ?? "Choices save on this device.", 0, 512, 247, 42, 12, ink);
            };
            // Each Vector4 is x, y, width, height of a clickable object in the 1440x900 scene, in
            // GarageItems order.
            var zones = new[] { new Vector4(124, 193, 562, 394), new Vector4(719, 355, 327, 239), new Vector4(113, 620, 224, 161), new Vector4(386, 626, 265, 155), new Vector4(709, 615, 287, 168) };
            for (int i = 0; i < 5; i++)
            {
                // index is copied per iteration so each listener captures its own value rather
                // than the loop variable.
                int index = i; var zone = zones[i]; var hit = Rect(screen, "Inspect " + GarageItems[i], zone.x, zone.y, zone.z, zone.w);
                // A clear Image gives the invisible hotspot a raycast target and a graphic for the
                // Button.
                var image = hit.gameObject.AddComponent<Image>(); image.color = Color.clear;
                var b = hit.gameObject.AddComponent<Button>(); b.targetGraphic = image; b.onClick.AddListener(() => { garageSelection = index; refresh(); });
                Flat(hit, "Object label", 0, zone.w - 35, zone.z, 35, new Color(.06f, .12f, .09f, .85f));
                captions[i] = Label(hit, "", 10, zone.w - 33, zone.z - 20, 31, 17, ivory, true);
                var feedback = hit.gameObject.AddComponent<MenuFeedback>(); feedback.animateTransform = false; feedback.reducedMotion = state.reducedMotion; feedback.accent = HubTheme.Hex("E4BC65"); feedback.ConfigureFocusRing(null);
                if (i == 0) firstControl = b;
            }
            // The first refresh runs only now, after every caption exists, so all five start with
            // their state marks.
            refresh();
            Flat(screen, "Workshop footer shade", 0, 803, 1440, 97, new Color(.04f, .07f, .05f, .88f));
            var available = Array.FindAll(Modules, m => Access.Allows(m));
            // Tabs share 1030 units, capped at 159 each. Eight modules give 128.75 and four give
            // 159. Max(1, …) avoids dividing by zero when no module is allowed.
            float tabWidth = Mathf.Min(159, 1030f / Mathf.Max(1, available.Length));
            for (int i = 0; i < available.Length; i++) { string target = available[i]; PaperMenuButton(screen, target, target, 40 + i * tabWidth, 810, tabWidth - 4, 36, () => Navigate(target), ivory); }
            PaperMenuButton(screen, "Back to the map", "Back to the map", 1110, 810, 288, 36, () => Navigate("Welcome"), ivory);
            WindowControl(screen, 40, 855, 220, 36);
            Label(screen, "Illustrated workshop · sample inventory · no vehicle services connected", 289, 859, 600, 28, 12, ivory);
            Button(screen, "Styles  /  " + theme.displayName, 903, 855, 280, 36, SwapTheme, false, false);Button(screen, "Settings", 1200, 855, 197, 36, () => Navigate("Settings"), false, false);
            // The arrival animation is added only with motion enabled and no gallery open.
            if (!state.reducedMotion && !styleGallery) screen.gameObject.AddComponent<FieldGuideArrival>();
            if (styleGallery) DrawStyleGallery();
            focusPending = true;
        }

        /// <summary>
        /// Home page: a picnic-table backdrop with a three-panel folding map whose inside lists
        /// allowed destinations, animated open by PicnicMapIntro.
        /// </summary>
        void Launcher()
        {
            // The backdrop is parented to screen's parent, stretched to fill it and moved to first
            // sibling so it draws behind the page.
            var background = Rect(screen.parent, "Picnic table", 0, 0, 1440, 900).gameObject.AddComponent<RawImage>();
            background.texture = Resources.Load<Texture2D>("Artwork/picnic-table"); background.raycastTarget = false;
            background.rectTransform.anchorMin = Vector2.zero; background.rectTransform.anchorMax = Vector2.one;
            background.rectTransform.offsetMin = background.rectTransform.offsetMax = Vector2.zero; background.transform.SetAsFirstSibling();
            background.gameObject.AddComponent<PicnicTableCrop>();
            // The centre pivot makes the map's folding and scaling happen around its middle.
            var expedition = Rect(screen, "Folding expedition map", 720, 450, 1080, 650); expedition.pivot = new Vector2(.5f, .5f);
            var contactShadow = Rect(expedition, "Paper contact shadow", 8, 12, 1080, 650).gameObject.AddComponent<PaperContactShadow>();
            contactShadow.color = new Color(0, 0, 0, .30f); contactShadow.raycastTarget = false;
            // Index 0, 1 and 2 are the left, centre and right panels throughout, matching the
            // texture thirds and the intro's left and right hinges.
            var hinges = new RectTransform[3]; var faces = new GameObject[3]; var covers = new GameObject[3];
            hinges[1] = Rect(expedition, "Centre map panel", 360, 0, 360, 650);
            // The left hinge sits over the centre panel with its pivot on its right edge, the edge
            // it shares with the centre panel.
            hinges[0] = Rect(expedition, "Left map hinge", 360, 0, 360, 650); hinges[0].pivot = new Vector2(1, 1);
            hinges[2] = Rect(expedition, "Right map hinge", 720, 0, 360, 650);
            var tiles = new CanvasGroup[3];
            for (int panel = 0; panel < 3; panel++)
            {
                var mapPanel = Rect(hinges[panel], "Map inside " + panel, 0, 0, 360, 650); faces[panel] = mapPanel.gameObject;
                var image = mapPanel.gameObject.AddComponent<RawImage>();
                // Each panel shows its own third of one print, e.g. panel 1 uses u from 0.333 with
                // width 0.333.
                image.texture = Resources.Load<Texture2D>("Artwork/expedition-map-print"); image.uvRect = new Rect(panel / 3f, 0, 1 / 3f, 1);
                image.raycastTarget = false;
                Rect(mapPanel, "Paper creases", 0, 0, 360, 650).gameObject.AddComponent<MapPaperSurface>().panel = panel;
                tiles[panel] = Rect(mapPanel, "Printed menu", 0, 0, 360, 650).gameObject.AddComponent<CanvasGroup>();
                // Menus start invisible and ignore input; they are handed to the intro as menus.
                tiles[panel].alpha = 0; tiles[panel].blocksRaycasts = false; tiles[panel].interactable = false;

                // The negative x scale mirrors the cover. Covers start inactive and are handed to
                // the intro.
                var cover = Rect(hinges[panel], "Map cover " + panel, 360, 0, 360, 650); cover.localScale = new Vector3(-1, 1, 1); covers[panel] = cover.gameObject;
                Flat(cover, "Cover stock", 0, 0, 360, 650, HubTheme.Hex("223C32"));
                var coverArt = Rect(cover, "Cover landscape", 16, 188, 328, 360).gameObject.AddComponent<RawImage>();
                coverArt.texture = Resources.Load<Texture2D>("Artwork/basecamp"); coverArt.uvRect = new Rect(.45f, 0, .4f, 1); coverArt.raycastTarget = false;
                var coverMark = Rect(cover, "Cover ZALMEVEL logo", 36, 43, 288, 79).gameObject.AddComponent<RawImage>();
                coverMark.texture = Resources.Load<Texture2D>("Brand/zalmevel-white"); coverMark.raycastTarget = false;
                Label(cover, panel == 2 ? "FIELD GUIDE / 01" : "THE OUTDOORS, TOGETHER", 36, 132, 290, 32, 17, ivory, true);
                Label(cover, "Find your next adventure.", 30, 566, 300, 40, 23, ivory, true); Label(cover, "ZALMEVEL CENTRAL HUB  •  EXPEDITION SERIES", 30, 611, 310, 20, 10, ivory);
                cover.gameObject.SetActive(false);
            }
            var ivoryInk = HubTheme.Hex("28382F");
            Transform head = tiles[0].transform;
            var logo = Rect(head, "Official ZALMEVEL logo", 32, 38, 245, 67).gameObject.AddComponent<RawImage>();
            logo.texture = Resources.Load<Texture2D>("Brand/zalmevel-color"); logo.raycastTarget = false;
            Label(head, "CENTRAL HUB / FIELD MAP", 34, 116, 290, 25, 14, ivoryInk, true);
            Label(head, "Choose a destination", 34, 151, 290, 34, 25, ivoryInk, true);
            var stops = new List<Vector2>();
            if (Access.Allows("Maps"))
            {
                firstControl = MapDestination(head, "Launch Maps", "Maps", "Maps", 100, 400, () => Navigate("Maps"), 78);
                stops.Add(new Vector2(187, 476));
            }
            string[] visible = Array.FindAll(Modules, m => m != "Maps" && Access.Allows(m));
            // At least three rows. Five destinations give ceil(2.5) = 3 rows of 170; eight give 4
            // rows of 127.5. Because rows ≥ n/2, i / rows never exceeds 1, so only tiles[1] and
            // tiles[2] are used.
            int rows = Mathf.Max(3, Mathf.CeilToInt(visible.Length / 2f)); float rowHeight = Mathf.Min(170, 510f / rows);
            for (int i = 0; i < visible.Length; i++)
            {
                string target = visible[i]; Transform parent = tiles[1 + i / rows].transform;
                // The right panel is shifted 30 down, x alternates 58/138 in a zigzag, and markers
                // shrink to 58 once there are more than three rows.
                float y = 65 + (i % rows) * rowHeight + ((1 + i / rows) == 2 ? 30 : 0); float x = i % 2 == 0 ? 58 : 138; float markerSize = rows > 3 ? 58 : 78;
                Button button = MapDestination(parent, "Launch " + target, target, target == "Clubs" ? "Club Command" : target, x, y, () => Navigate(target), markerSize);
                // Trail stops are in map coordinates: panel offset 360 × panel, plus x, plus 87
                // (half the 174 width); y is the marker's foot at 0.97 × size. The first item with
                // 3 rows gives (505, ≈140.7), just as Maps gives (187, 476).
                stops.Add(new Vector2((1 + i / rows) * 360 + x + 87, y + markerSize * .97f));
                if (firstControl == null) firstControl = button;
            }
            if (visible.Length == 0) Label(tiles[0].transform, "Your account’s destinations will appear here.", 34, 220, 290, 140, 22, ivoryInk);
            Label(tiles[0].transform, Access.DisplayName, 28, 590, 300, 24, 14, ivoryInk);
            var notice = Label(tiles[1].transform, "ILLUSTRATED MAP / NOT FOR NAVIGATION", 28, 609, 650, 24, 12, ivoryInk).gameObject.AddComponent<Outline>();
            notice.effectColor = ivory; notice.effectDistance = new Vector2(1, -1);
            var trail = Rect(expedition, "Animated destination trail", 0, 0, 1080, 650).gameObject.AddComponent<MapMenuTrail>();
            trail.stops = stops.ToArray();
            var intro = expedition.gameObject.AddComponent<PicnicMapIntro>(); intro.trail = trail; intro.faces = faces; intro.covers = covers; intro.paper = expedition; intro.left = hinges[0]; intro.right = hinges[2]; intro.menus = tiles; intro.shadow = contactShadow;
            // The intro starts open if it has already played or the gallery is showing; picnicSeen
            // is set right after, so only the first build plays the full opening.
            expedition.gameObject.AddComponent<MapDestinationZoom>(); intro.reducedMotion = state.reducedMotion; intro.startOpen = picnicSeen || styleGallery; picnicSeen = true;
            if (VillagePreviewEnabled) Button(screen, "Explore the 3D village", 1030, 27, 340, 49, () => Navigate("Village"), false, false);
            PaperMenuButton(screen, "Replay opening", "Replay opening", 60, 824, 190, 44, intro.Replay, ivory);
            PaperMenuButton(screen, "Skip opening", "Skip opening", 260, 824, 150, 44, intro.Skip, ivory);
            WindowControl(screen, 445, 824, 220, 44);
            // The sign-in button gets initial focus only when no destination at all is available.
            if (account.Username == null) { var sign = Button(screen, "Sign in", 675, 824, 175, 44, OpenLoginDialog, false, false); if (visible.Length == 0 && !Access.Allows("Maps")) firstControl = sign; }
            Button(screen, "Styles  /  " + theme.displayName, 860, 824, 290, 44, SwapTheme, false, false);
            var settings = Button(screen, "Settings", 1170, 824, 200, 44, () => Navigate("Settings"), false, false);
            // Settings is the last fallback, so firstControl is always set on this page.
            if (firstControl == null) firstControl = settings;
            // The gallery wins over the login dialog when both flags are set.
            if (styleGallery) DrawStyleGallery();
            else if (loginOpen) DrawLoginDialog();
            focusPending = true;
        }

        /// <summary>
        /// Builds a clickable destination: a marker, a caption and optional "Coming soon" state.
        /// Active ones route clicks through the nearest MapDestinationZoom.
        /// </summary>
        Button MapDestination(Transform parent, string name, string caption, string kind, float x, float y, Action action, float size = 78, bool comingSoon = false)
        {
            // Height is the marker plus 34 for the caption, or 54 when an extra "Coming soon" line
            // is added.
            var rect = Rect(parent, name, x, y, 174, size + (comingSoon ? 54 : 34));
            var image = rect.gameObject.AddComponent<Image>(); image.color = Color.clear;
            var b = rect.gameObject.AddComponent<Button>(); b.targetGraphic = image;
            // Centred horizontally: a 78 marker starts at (174 - 78) / 2 = 48.
            var marker = Rect(rect, "Destination marker", (174 - size) / 2f, 0, size, size).gameObject.AddComponent<MapDestinationMarker>();
            marker.kind = kind; marker.reducedMotion = state.reducedMotion;
            if (!comingSoon) rect.gameObject.AddComponent<MapDestinationHover>().marker = marker;
            // The action runs only via zoom.Open; if no MapDestinationZoom is found among the
            // parents, the click does nothing.
            if (!comingSoon) b.onClick.AddListener(() =>
            {
                var zoom = rect.GetComponentInParent<MapDestinationZoom>();
                if (zoom != null) zoom.Open(marker.rectTransform, action);
            });
            var text = Label(rect, caption, 0, size + 4, 174, 24, 18, HubTheme.Hex("263A2D"), true); text.alignment = TextAnchor.MiddleCenter;
            var outline = text.gameObject.AddComponent<Outline>(); outline.effectColor = HubTheme.Hex("F7EDCC"); outline.effectDistance = new Vector2(1.5f, -1.5f);
            // Coming-soon entries are dimmed, static, non-clickable and skipped by keyboard
            // navigation. They return before hover feedback is attached.
            if (comingSoon)
            {
                rect.gameObject.AddComponent<CanvasGroup>().alpha = .42f; marker.reducedMotion = true;
                b.interactable = false; image.raycastTarget = false; b.navigation = new Navigation { mode = Navigation.Mode.None };
                Label(rect, "Coming soon", 0, size + 30, 174, 20, 12, HubTheme.Hex("263A2D")).alignment = TextAnchor.MiddleCenter;
                return b;
            }
            var feedback = rect.gameObject.AddComponent<MenuFeedback>(); feedback.artwork = marker.rectTransform; feedback.reducedMotion = state.reducedMotion; feedback.accent = HubTheme.Hex("9B4D31"); feedback.ConfigureFocusRing(null);
            return b;
        }
    }
}
