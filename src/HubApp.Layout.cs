/*
 * Builds the hub's screen layout in code from absolutely positioned UI pieces. Every element goes
 * through Rect, which places it from the parent's top-left corner with y counting downward. Panel,
 * Label and Button add visuals, text and click handling on top of that. Module uses them to draw a
 * generic workspace page for the current page name.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    public sealed partial class HubApp : MonoBehaviour
    {
        /// <summary>
        /// Draws the placeholder page for the value of page, with a headline, a page-specific
        /// description and a button that returns to the Welcome page.
        /// </summary>
        private void Module()
        {
            var panel = Panel(workspace, page + " workspace", 270, 163, 1140, 665, theme.panel, true);
            Label(panel, "WORKSPACE FOUNDATION", 28, 28, 1080, 25, 14, theme.muted);
            // Only "Junior Explorers" gets a fixed headline; any other page name is lower-cased
            // into the sentence.
            Label(panel, page == "Junior Explorers" ? "A little room for big adventures." : "A place for " + page.ToLowerInvariant() + ".", 28, 90, 1080, 96, 36, theme.text, true);
            string description;
            switch (page)
            {
                case "Junior Explorers": description = "Mini-games will have their own workspace, with offline play and optional sound.\n\nNo games are installed yet. This navigation slot is ready for a future game scene."; break;
                case "Club Command": description = "Club membership, events and shared planning belong here.\n\nClub authentication and services are not connected. No membership or payment changes can be made in this preview."; break;
                // "Operations" falls through, so it shares the "Agency Insights" text.
                case "Operations":
                case "Agency Insights": description = "This is a preview of a future workspace.\n\nProduction access must be authorized by the server. This preview contains no operational or agency data."; break;
                default: description = "The desktop navigation and theme foundation are ready.\n\nThis module's tools and data integration are still to be built. Your existing ZALMEVEL services have not been changed."; break;
            }
            Label(panel, description, 28, 220, 1030, 230, 23, theme.muted);
            Button(panel, "Back to the map", 28, 582, 350, 52, delegate { Navigate("Welcome"); });
        }
        /// <summary>
        /// Anchor and pivot both sit at the top-left, so x and y are offsets from the parent's
        /// top-left corner and y is negated; x=28, y=90 gives anchoredPosition (28, -90).
        /// </summary>
        private RectTransform Rect(Transform parent, string name, float x, float y, float width, float height)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }
        private RectTransform Panel(Transform parent, string name, float x, float y, float w, float h, Color color, bool texture = false)
        {
            // A panel at least 15 by 15 goes to PackVisual unless its name is one of the three
            // listed; anything smaller, such as a one-pixel Rule, falls through to a flat Image.
            if (h >= 15 && w >= 15 && name != "Caption scrim" && name != "Brand plaque" && name != "Trip name") return PackVisual(theme.panelVisual, parent, name, x, y, w, h, color);
            var rect = Rect(parent, name, x, y, w, h);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            // Panels stay out of raycasts so they never block clicks meant for the controls above
            // them.
            image.raycastTarget = false;
            return rect;
        }
        private Text Label(Transform parent, string value, float x, float y, float w, float h, int size,
                           Color color, bool bold = false)
        {
            // The GameObject is named after the text itself.
            var text = Rect(parent, value, x, y, w, h).gameObject.AddComponent<Text>();
            text.font = font;
            text.supportRichText = false;
            text.text = value;
            text.fontSize = size;
            text.resizeTextForBestFit = true;
            // Best fit shrinks the text by at most 6 points and never below 11; size 36 can drop
            // to 30, while size 14 can only drop to 11.
            text.resizeTextMinSize = Mathf.Max(11, size - 6);
            text.resizeTextMaxSize = size;
            text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            text.color = color;
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.raycastTarget = false;
            return text;
        }
        /// <summary>
        /// active picks the accent color, navigation picks the panel color, and any other button
        /// uses the background color.
        /// </summary>
        private Button Button(Transform parent, string caption, float x, float y, float w,
                              float h, System.Action action, bool active = false, bool navigation = false)
        {
            var color = active ? theme.accent : navigation ? theme.panel : theme.background;
            var rect = PackControl(theme.animatedButton, parent, caption, x, y, w, h);
            if (navigation)
            {
                // (h - 19) / 2 centres the 19-pixel icon; for h = 52 it sits 16.5 down.
                Icon(rect, caption, 16, (h - 19) / 2, 19, active ? Color.white : theme.text);
                if (active) Flat(rect, "Selection marker", 8, 13, 3, h - 26, Color.white);
            }
            var button = rect.GetComponent<Button>();
            var image = rect.GetComponent<Image>();
            // If the packed control has no Image on its root, a clear one is added so the rect
            // still receives clicks, and the base color goes to the existing target graphic.
            if (image == null)
            {
                image = rect.gameObject.AddComponent<Image>();
                image.color = Color.clear;
                var fallback = button.targetGraphic as Image;
                if (fallback != null) fallback.color = color;
            }
            else image.color = color;
            image.raycastTarget = true;
            if (button.targetGraphic == null) button.targetGraphic = image;
            var colors = button.colors;
            colors.normalColor = Color.white;
            // The tint multiplies the base color, so values above 1 brighten it on hover and
            // selection, and white leaves it unchanged.
            colors.highlightedColor = new Color(1.18f, 1.18f, 1.10f);
            colors.selectedColor = new Color(1.25f, 1.22f, 1.10f);
            colors.pressedColor = new Color(0.75f, 0.75f, 0.75f);
            colors.fadeDuration = .12f;
            button.colors = colors;
            // Navigation captions start at 44 so they clear the icon.
            Label(rect, caption, navigation ? 44 : 14, 0, w - (navigation ? 54 : 28), h,
                  navigation ? 16 : 18, active ? Color.white : theme.text, active);
            button.onClick.AddListener(() => action());
            var feedback = rect.gameObject.AddComponent<MenuFeedback>();
            feedback.reducedMotion = state.reducedMotion; feedback.accent = theme.rule;
            feedback.animateTransform = false;
            feedback.ConfigureFocusRing(theme.buttonSprite);
            // The first button built becomes the focus target, unless a button whose caption
            // equals the page comes later; the last such match wins.
            if (firstControl == null || caption == page) firstControl = button;
            return button;
        }
        private void Rule(Transform parent, float x, float y, float width)
        { Panel(parent, "Rule", x, y, width, 1, theme.rule); }
    }
}
