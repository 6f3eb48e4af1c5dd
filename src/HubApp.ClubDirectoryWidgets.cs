/*
 * Builds the uGUI widgets for the club directory: newspaper-style text, links, rules, scroll
 * areas, club photos and map pins, the membership, event and document columns, and the wooden
 * directory shell with its buttons, dropdowns and checkboxes. Each builder creates GameObjects
 * under a given parent through the Rect, Flat and Label helpers and returns the piece the caller
 * needs. The column builders stack blocks down a running y offset, chaining NewsBody's returned
 * bottom edge, and finally size the content rect so a NewsScroll can scroll it. NewsClear empties
 * such a content rect before it is rebuilt, and clubEventId is shared state that the event links
 * set before calling refresh.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using UltimateClean;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Input = UnityEngine.Input;

namespace Zalmevel.CentralHub
{
    public sealed partial class HubApp : MonoBehaviour
    {
        /// <summary>
        /// Creates a fixed-size, top-left aligned label; a null value shows as empty text and a
        /// null color falls back to newsInk.
        /// </summary>
        private Text NewsText(Transform p, string value, float x, float y, float w, float h, int size, bool serif = false, Color? color = null)
        {
            var t = Label(p, value ?? "", x, y, w, h, size, color ?? newsInk, false);
            t.resizeTextForBestFit = false;
            t.fontSize = size;
            t.alignment = TextAnchor.UpperLeft;
            // ?? binds tighter than ?:, so serif text always uses displayFont, while other text
            // uses directoryFont, or font when that is null.
            t.font = serif ? displayFont : directoryFont ?? font;
            return t;
        }
        /// <summary>
        /// Lays out wrapping text whose height fits its content and returns the y just below it, so
        /// callers can chain blocks. The 1200-high box only lets preferredHeight be measured at
        /// width w. Example: a preferredHeight of 40.2 gives ceil 41 + 3 = 44, so a block at y 100
        /// returns 144.
        /// </summary>
        private float NewsBody(Transform p, string value, float x, float y, float w, int size, bool serif = false, Color? color = null)
        {
            var t = NewsText(p, value, x, y, w, 1200, size, serif, color);
            var height = Mathf.Ceil(t.preferredHeight) + 3;
            t.rectTransform.sizeDelta = new Vector2(w, height);
            return y + height;
        }
        private void NewsRule(Transform p, float x, float y, float w = 402, float h = 1)
        {
            Flat(p, "Printer rule", x, y, w, h, new Color(.18f, .22f, .16f, .24f));
        }
        /// <summary>
        /// Builds a paper menu button and then restyles every Text child: font, fixed size, and
        /// stretched to fill the button with a 1 px top and bottom inset.
        /// </summary>
        private Button NewsLink(Transform p, string name, string caption, float x, float y, float w, float h, Action action, int size = 14, bool serif = false)
        {
            var b = PaperMenuButton(p, name, caption, x, y, w, h, action, newsInk);
            foreach (var text in b.GetComponentsInChildren<Text>())
            {
                text.font = serif ? displayFont : directoryFont ?? font;
                text.fontSize = size;
                text.resizeTextForBestFit = false;
                text.rectTransform.anchorMin = Vector2.zero;
                text.rectTransform.anchorMax = Vector2.one;
                text.rectTransform.offsetMin = new Vector2(0, 1);
                text.rectTransform.offsetMax = new Vector2(0, -1);
            }
            return b;
        }
        /// <summary>
        /// Builds a masked, vertically scrolling viewport and returns its content rect, which
        /// starts at the viewport size; callers grow it later by setting sizeDelta. The clear Image
        /// gives drag and wheel events a target over empty space, and Clamped movement stops the
        /// content from scrolling past its edges.
        /// </summary>
        private RectTransform NewsScroll(Transform p, string name, float x, float y, float w, float h)
        {
            var viewport = Rect(p, name, x, y, w, h);
            viewport.gameObject.AddComponent<Image>().color = Color.clear;
            viewport.GetComponent<Image>().raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();
            var scroller = viewport.gameObject.AddComponent<ScrollRect>();
            scroller.viewport = viewport;
            scroller.horizontal = false;
            scroller.vertical = true;
            scroller.movementType = ScrollRect.MovementType.Clamped;
            scroller.scrollSensitivity = 28;
            return scroller.content = Rect(viewport, name + " content", 0, 0, w, h);
        }
        /// <summary>
        /// Removes every child of r, walking backwards so indices stay valid while children are
        /// removed.
        /// </summary>
        private void NewsClear(RectTransform r)
        {
            for (int i = r.childCount - 1; i >= 0; i--)
            {
                var child = r.GetChild(i).gameObject;
                // Destroy takes effect only at the end of the frame, so deactivating first hides
                // the child and stops its input immediately.
                child.SetActive(false);
                Destroy(child);
            }
            // When r is a ScrollRect's content, its position is reset so the rebuilt content
            // starts at the top.
            var scroller = r.parent.GetComponent<ScrollRect>();
            if (scroller != null && scroller.content == r) r.anchoredPosition = Vector2.zero;
        }
        /// <summary>
        /// Trims text to count characters plus an ellipsis. Example: 100 characters with count 60
        /// keep the first 60, drop trailing spaces and end with "…". Null or blank input gets a
        /// default blurb.
        /// </summary>
        private static string ShortCopy(string value, int count)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Get to know this local club and its riding community.";
            return value.Length <= count ? value : value.Substring(0, count).TrimEnd() + "…";
        }
        public static bool SafeClubLink(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                   uri.Scheme == "https" &&
                   string.IsNullOrEmpty(uri.UserInfo);
        }
        /// <summary>
        /// Links that fail the check are ignored without any message.
        /// </summary>
        private void OpenClubLink(string url)
        {
            if (SafeClubLink(url)) Application.OpenURL(url);
        }
        /// <summary>
        /// Draws a tinted frame with the club name as placeholder text; a received cover texture is
        /// handed to HubClubProfilePicture. The frame takes clicks only when a click action is
        /// given.
        /// </summary>
        private void NewsPhoto(Transform p, HubClubs service, HubClub club, float x, float y, float w, float h, Action click = null)
        {
            var frame = Rect(p, "Club public photo " + club.id, x, y, w, h);
            var photo = frame.gameObject.AddComponent<RawImage>();
            photo.color = HubTheme.Hex("D8D8C5");
            photo.raycastTarget = click != null;

            NewsText(frame, club.name, 12, 12, w - 24, h - 24, 17, true, newsMuted);
            if (click != null)
            {
                var openClub = frame.gameObject.AddComponent<Button>();
                openClub.targetGraphic = photo;
                openClub.onClick.AddListener(() => click());
            }
            var picture = frame.gameObject.AddComponent<HubClubProfilePicture>();
            picture.image = photo;
            // The cover is requested only when account.Username is set. The callback checks
            // picture because the frame may be destroyed, for example by NewsClear, before the
            // texture arrives.
            if (account.Username != null)
                service.Picture(club, "cover", (Texture2D received) =>
                {
                    if (picture != null) picture.Set(received);
                });
            // Illustrative images get a 17 px caption band at the bottom; frames narrower than 200
            // use the short wording.
            if (club.image_illustrative)
            {
                Flat(frame, "Illustrative photo caption", 0, h - 17, w, 17, new Color(.96f, .94f, .86f, .9f));
                NewsText(frame, w < 200 ? "Illustrative" : "ILLUSTRATIVE CLUB SCENE", 6, h - 16, w - 12, 16, 9, false, newsMuted);
            }
        }
        /// <summary>
        /// Builds a 30×34 clickable pin whose centered anchors and pivot place it by
        /// anchoredPosition relative to the parent's center.
        /// </summary>
        private RectTransform NewsMapPin(Transform p, HubClub club, Action click)
        {
            var pin = Rect(p, "Club map pin " + club.id, 0, 0, 30, 34);
            pin.anchorMin = new Vector2(.5f, .5f);
            pin.anchorMax = new Vector2(.5f, .5f);
            pin.pivot = new Vector2(.5f, .5f);
            var marker = pin.gameObject.AddComponent<Image>();
            marker.sprite = rounded;
            marker.type = Image.Type.Sliced;
            marker.color = newsPaper;
            marker.raycastTarget = true;
            var outline = pin.gameObject.AddComponent<Outline>();
            outline.effectColor = HubTheme.Hex("3C5A44");
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            var symbol = Rect(pin, "Clubhouse map symbol", 4, 1, 22, 26);
            var brand = symbol.gameObject.AddComponent<MapDestinationMarker>();
            brand.kind = "Club Command";
            brand.reducedMotion = true;
            var b = pin.gameObject.AddComponent<Button>();
            b.targetGraphic = marker;
            b.onClick.AddListener(() => click());
            // The name label spans -68 to 98, so its midpoint of 15 sits over the middle of the
            // 30-wide pin. It starts hidden and is handed to HubClubPinHover as its label.
            var name = NewsText(pin, club.name, -68, -30, 166, 25, 12);
            name.alignment = TextAnchor.MiddleCenter;
            name.gameObject.AddComponent<Outline>().effectColor = newsPaper;
            name.gameObject.SetActive(false);
            var hover = pin.gameObject.AddComponent<HubClubPinHover>();
            hover.label = name.gameObject;
            return pin;
        }
        /// <summary>
        /// Stacks each membership plan in a 402-wide column: name, price per period, description,
        /// bullet list of benefits, an optional join link, then a rule. A null option list is
        /// treated as empty here.
        /// </summary>
        private void NewsMemberships(RectTransform p, HubClub club)
        {
            var y = NewsBody(p, "Find your membership", 0, 0, 402, 24, true) + 24;
            foreach (var plan in club.membership_options ?? Array.Empty<HubClubMembership>())
            {
                y = NewsBody(p, plan.name, 0, y, 402, 20, true) + 9;
                y = NewsBody(p, plan.price + " / " + plan.period, 0, y, 402, 15, false, newsRust) + 15;
                y = NewsBody(p, plan.description, 0, y, 402, 15) + 12;
                if (plan.benefits != null && plan.benefits.Length > 0)
                    y = NewsBody(p, string.Join("\n", plan.benefits.Select(b => "• " + b)), 0, y, 402, 14) + 17;
                // The join button appears only for links that pass SafeClubLink; the step of 45
                // covers the 29-high button plus a 16 px gap.
                if (SafeClubLink(plan.join_url))
                {
                    NewsLink(p, "Join club option " + plan.id, "Join through the club ↗", 0, y, 402, 29, () => OpenClubLink(plan.join_url));
                    y += 45;
                }
                NewsRule(p, 0, y);
                y += 24;
            }
            // The fallback message appears only for a non-null empty array, because a null list
            // makes the comparison false.
            if (club.membership_options?.Length == 0)
                y = NewsBody(p, "The club is preparing its membership information. Contact the club to learn how to join.", 0, y, 402, 16) + 12;
            // The content is never shorter than 454, even with little text.
            p.sizeDelta = new Vector2(405, Mathf.Max(454, y));
        }
        /// <summary>
        /// Shows either the event whose id equals clubEventId or the full list. Links change
        /// clubEventId and call refresh so the caller rebuilds the column; an id that matches no
        /// event falls back to the list.
        /// </summary>
        private void NewsEvents(RectTransform p, HubClubs service, Action refresh)
        {
            var y = 0f;
            var selected = service.Events.FirstOrDefault(e => e.id == clubEventId);
            if (selected != null)
            {
                NewsLink(p, "Back to club event list", "← All events", 0, 0, 402, 28, () => { clubEventId = null; refresh(); });
                y = NewsBody(p, selected.name, 0, 44, 402, 24, true) + 18;
                y = NewsBody(p, selected.date + " · " + selected.time + "\n" + selected.location, 0, y, 402, 14, false, newsRust) + 20;
                y = NewsBody(p, selected.description, 0, y, 402, 16) + 20;
            }
            else
            {
                y = NewsBody(p, "Meet up. Ride together.", 0, 0, 402, 24, true) + 25;
                // Events are listed in ascending order of their date values. Each entry takes a 27
                // px date line, a 53 px link row and a summary, falling back to the location when
                // the summary is null or empty.
                foreach (var e in service.Events.OrderBy(e => e.date))
                {
                    NewsText(p, e.date + " / " + e.type.ToUpperInvariant(), 0, y, 402, 21, 11, false, newsRust);
                    y += 27;
                    NewsLink(p, "Read club event " + e.id, e.name, 0, y, 402, 40, () => { clubEventId = e.id; refresh(); }, 20, true);
                    y += 53;
                    y = NewsBody(p, e.summary?.Length > 0 ? e.summary : e.location, 0, y, 402, 14) + 20;
                    NewsRule(p, 0, y);
                    y += 24;
                }
                if (service.Events.Length == 0) y = NewsBody(p, "The club has not published any events for you to view yet. Check back for its next gathering.", 0, y, 402, 16) + 20;
            }
            p.sizeDelta = new Vector2(405, Mathf.Max(454, y));
        }
        /// <summary>
        /// Lists each document the service provides, with its category, visibility, title and an
        /// open link, followed by a note on where opened files are saved.
        /// </summary>
        private void NewsDocuments(RectTransform p, HubClubs service)
        {
            var y = NewsBody(p, "From the club library", 0, 0, 402, 24, true) + 24;
            foreach (var d in service.Documents)
            {
                y = NewsBody(p, d.category.ToUpperInvariant() + " / " + d.visibility, 0, y, 402, 10, false, newsMuted) + 9;
                y = NewsBody(p, d.title, 0, y, 402, 20, true) + 12;
                // The size is bytes / 1024 formatted with no decimals in the current culture, so
                // 1,536,000 bytes read "1,500 KB" in English.
                NewsLink(p, "Download club document " + d.id, "Open file · v" + d.version + " · " + (d.bytes / 1024.0).ToString("N0") + " KB", 0, y, 402, 29, () => service.OpenDocument(d));
                y += 47;
                NewsRule(p, 0, y);
                y += 22;
            }
            if (service.Documents.Length == 0) y = NewsBody(p, "No current documents are available to your account.", 0, y, 402, 16) + 20;
            y = NewsBody(p, "Files you open are saved in Downloads / ZALMEVEL Club Documents.", 0, y + 9, 402, 12, false, newsMuted) + 15;
            p.sizeDelta = new Vector2(405, Mathf.Max(454, y));
        }
        /// <summary>
        /// Draws a non-clickable panel from slot 0 of the materials texture with a dark 2 px
        /// outline.
        /// </summary>
        private void DirectoryWood(Transform parent, string name, float x, float y, float w, float h)
        {
            var wood = Rect(parent, name, x, y, w, h).gameObject.AddComponent<RawImage>();
            wood.texture = materials;
            wood.uvRect = MaterialUV(0);
            wood.raycastTarget = false;
            var border = wood.gameObject.AddComponent<Outline>();
            border.effectColor = HubTheme.Hex("30261D");
            border.effectDistance = new Vector2(2, -2);
        }
        /// <summary>
        /// Builds the fixed 1440×900 directory frame. Later siblings draw on top, so the backdrop,
        /// wood, brass, green shell and toolbar are added back to front.
        /// </summary>
        private void DirectoryShell()
        {
            // The OS font is created once and reused by later calls.
            if (directoryFont == null) directoryFont = Font.CreateDynamicFontFromOSFont(
                new[] { "Arial", "Helvetica Neue", "Segoe UI", "Liberation Sans" }, 16);
            var backdrop = Rect(screen, "Woodland directory backdrop", 0, 0, 1440, 900).gameObject.AddComponent<RawImage>();
            backdrop.texture = Resources.Load<Texture2D>("Artwork/library-approach");
            backdrop.raycastTarget = false;
            DirectoryWood(screen, "Walnut directory frame", 12, 10, 1416, 880);
            Flat(screen, "Inner brass frame", 26, 25, 1388, 850, directoryBrass);
            Flat(screen, "Forest green directory shell", 29, 28, 1382, 844, directoryGreen);
            // Pins are placed near the four corners of the walnut frame.
            foreach (var p in new[] { new Vector2(18, 17), new Vector2(1414, 17), new Vector2(18, 875), new Vector2(1414, 875) }) Pin(screen, p.x, p.y);
            var toolbarTexture = Rect(screen, "Pine green toolbar texture", 30, 29, 1380, 64).gameObject.AddComponent<RawImage>();
            toolbarTexture.texture = materials;
            toolbarTexture.uvRect = MaterialUV(2);
            toolbarTexture.color = new Color(1, 1, 1, .18f);
            toolbarTexture.raycastTarget = false;
            Flat(screen, "Club atlas workspace", 30, 105, 894, 764, HubTheme.Hex("F5F0E4"));
            Flat(screen, "Club map surround", 936, 105, 474, 764, directoryWhite);
            var nameplate = Flat(screen, "ZALMEVEL nameplate", 47, 40, 207, 44, HubTheme.Hex("F4EFDC")).rectTransform;
            var nameLogo = Rect(nameplate, "Official ZALMEVEL logo", 34.5f, 3, 138, 38).gameObject.AddComponent<RawImage>();
            nameLogo.texture = Resources.Load<Texture2D>("Brand/zalmevel-color");
            nameLogo.raycastTarget = false;
            Pin(nameplate, 6, 17);
            Pin(nameplate, 193, 17);
            NewsText(screen, "Central Hub", 276, 49, 178, 29, 20, false, ivory);
            NewsText(screen, "Clubs / Atlas", 456, 53, 228, 23, 14, false, ivory);
        }
        /// <summary>
        /// Draws a round brass badge with a two-digit number; "D2" pads 3 to "03".
        /// </summary>
        private void AtlasNumber(Transform parent, string name, int number, float x, float y, float size)
        {
            var circle = Flat(parent, name, x, y, size, size, directoryBrass).rectTransform;
            var image = circle.GetComponent<Image>();
            image.sprite = rounded;
            image.type = Image.Type.Sliced;
            var outline = circle.gameObject.AddComponent<Outline>();
            outline.effectColor = HubTheme.Hex("695028");
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            var text = NewsText(circle, number.ToString("D2"), 0, 0, size, size, 19, true, newsInk);
            text.alignment = TextAnchor.MiddleCenter;
            text.fontStyle = FontStyle.Bold;
        }
        /// <summary>
        /// Background color priority: selected uses green, then dark uses a faint white, otherwise
        /// light paper. Selected and dark buttons also get ivory text and a brass outline.
        /// </summary>
        private Button DirectoryButton(Transform p, string name, string caption, float x, float y, float w, float h, Action action, bool selected = false, bool dark = false)
        {
            var rect = Rect(p, name, x, y, w, h);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = rounded;
            image.type = Image.Type.Sliced;
            image.color = selected ? directoryGreen : dark ? new Color(1, 1, 1, .035f) : HubTheme.Hex("F4F5ED");
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => action());
            // ColorBlock is a struct, so it is copied, edited and assigned back; the selected
            // color matches the highlight so a focused button looks hovered.
            var colors = button.colors;
            colors.highlightedColor = new Color(.84f, .91f, .8f);
            colors.selectedColor = colors.highlightedColor;
            button.colors = colors;
            NewsText(rect, caption, 8, 3, w - 16, h - 6, 13, false, selected || dark ? ivory : newsInk).alignment = TextAnchor.MiddleCenter;
            if (dark || selected)
            {
                var o = rect.gameObject.AddComponent<Outline>();
                o.effectColor = directoryBrass;
                o.effectDistance = new Vector2(1, -1);
            }
            var feedback = rect.gameObject.AddComponent<MenuFeedback>();
            feedback.animateTransform = false;
            feedback.reducedMotion = state.reducedMotion;
            feedback.accent = directoryBrass;
            return button;
        }
        /// <summary>
        /// Builds a Dropdown and its template by hand: a hidden 216-high scrolling panel with one
        /// Toggle item that Dropdown clones for each option. Options must not be null, and changed
        /// receives the chosen option's text, not its index.
        /// </summary>
        private Dropdown DirectoryDropdown(Transform p, string name, float x, float y, float w, string[] options, Action<string> changed)
        {
            var rect = Flat(p, name, x, y, w, 30, directoryWhite).rectTransform;
            var image = rect.GetComponent<Image>();
            image.raycastTarget = true;
            var outline = rect.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(.18f, .25f, .2f, .24f);
            outline.effectDistance = new Vector2(1, -1);
            var d = rect.gameObject.AddComponent<Dropdown>();
            d.targetGraphic = image;
            d.captionText = NewsText(rect, "", 9, 6, w - 31, 21, 13);
            NewsText(rect, "▾", w - 23, 6, 19, 21, 13);
            var panel = Rect(rect, "Options", 0, 30, w, 216);
            var panelImage = panel.gameObject.AddComponent<Image>();
            panelImage.color = directoryWhite;
            panelImage.raycastTarget = true;
            var viewport = Rect(panel, "Viewport", 0, 0, w, 216);
            viewport.gameObject.AddComponent<RectMask2D>();
            var scroller = panel.gameObject.AddComponent<ScrollRect>();
            scroller.viewport = viewport;
            scroller.horizontal = false;
            scroller.scrollSensitivity = 25;
            scroller.movementType = ScrollRect.MovementType.Clamped;
            var content = Rect(viewport, "Content", 0, 0, w, 28);
            scroller.content = content;
            var item = Rect(content, "Item", 0, 0, w, 28);
            var itemImage = item.gameObject.AddComponent<Image>();
            itemImage.color = directoryWhite;
            var toggle = item.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = itemImage;
            toggle.isOn = false;
            toggle.graphic = NewsText(item, "✓", 7, 3, 18, 24, 14);
            d.itemText = NewsText(item, "", 28, 5, w - 34, 21, 13);
            d.template = panel;
            // The template must start inactive, because Dropdown clones it each time the list
            // opens.
            panel.gameObject.SetActive(false);
            d.AddOptions(options.ToList());
            // With options added, this shows the first option, index 0, in the caption.
            d.RefreshShownValue();
            d.onValueChanged.AddListener(i => changed(d.options[i].text));
            return d;
        }
        /// <summary>
        /// Draws a checkbox for the given on state but never toggles itself; a click only runs
        /// action, so the caller must rebuild it to show a new state. The clear Image spans the
        /// whole row, so clicking the caption also counts.
        /// </summary>
        private Button DirectoryCheckbox(Transform p, string name, string caption, float x, float y, float w, bool on, Action action)
        {
            var rect = Rect(p, name, x, y, w, 27);
            var hit = rect.gameObject.AddComponent<Image>();
            hit.color = Color.clear;
            hit.raycastTarget = true;
            var box = Flat(rect, "Checkbox", 0, 4, 19, 19, on ? directoryGreen : directoryWhite).rectTransform;
            var o = box.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(.2f, .3f, .2f, .4f);
            o.effectDistance = new Vector2(1, -1);
            NewsText(box, on ? "✓" : "", 2, 0, 17, 19, 14, false, ivory).alignment = TextAnchor.MiddleCenter;
            NewsText(rect, caption, 29, 5, w - 29, 20, 13);
            var b = rect.gameObject.AddComponent<Button>();
            b.targetGraphic = hit;
            b.onClick.AddListener(() => action());
            return b;
        }
    }
}
