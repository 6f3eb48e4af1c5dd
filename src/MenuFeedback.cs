/*
 * Gives a menu item hover, selection and press feedback. The event handlers only set flags. Update
 * eases amount toward 1 while the item is hovered or selected, and from that derives its scale,
 * highlight alpha, and artwork lift and tilt. ConfigureFocusRing reads accent and artwork, so both
 * should be set before it is called.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    public sealed class MenuFeedback : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler, IPointerDownHandler, IPointerUpHandler
    {
        public bool reducedMotion;
        public bool animateTransform = true;
        public RectTransform artwork;
        public Color accent;
        bool hover, selected, pressed;
        Vector2 artOrigin;
        Image highlight;
        float amount;

        public void ConfigureFocusRing(Sprite sprite)
        {
            var overlay = new GameObject("Interactive highlight", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)overlay.transform; rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            highlight = overlay.GetComponent<Image>(); highlight.sprite = sprite; highlight.type = Image.Type.Sliced;
            // The highlight starts fully transparent in the accent colour, and Update fades it in.
            highlight.raycastTarget = false; highlight.color = new Color(accent.r, accent.g, accent.b, 0f);
            // Captures the artwork's resting position, which Update offsets from every frame.
            if (artwork != null) artOrigin = artwork.anchoredPosition;
        }

        public void OnPointerEnter(PointerEventData e) { hover = true; }
        /// <summary>
        /// Leaving the item also cancels a press, so no pressed look is left behind.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { hover = pressed = false; }
        public void OnSelect(BaseEventData e) { selected = true; }
        public void OnDeselect(BaseEventData e) { selected = pressed = false; }
        public void OnPointerDown(PointerEventData e) { pressed = true; }
        public void OnPointerUp(PointerEventData e) { pressed = false; }

        void Update()
        {
            float target = hover || selected ? 1 : 0;
            // The frame-rate-independent easing factor is about 0.22 per frame at 60 fps; reduced
            // motion snaps straight to the target.
            float speed = reducedMotion ? 1f : 1f - Mathf.Exp(-15f * Time.unscaledDeltaTime);
            amount = Mathf.Lerp(amount, target, speed);
            // Pressing shrinks the item to 0.98; hovering grows it by up to 1.2%.
            float scale = reducedMotion ? 1f : pressed ? .98f : 1f + amount * .012f;
            if (animateTransform) transform.localScale = Vector3.Lerp(transform.localScale, Vector3.one * scale, speed);
            // A press shows a fixed 0.22 alpha; otherwise alpha tracks amount up to 0.1.
            if (highlight != null) highlight.color = new Color(accent.r, accent.g, accent.b, pressed ? .22f : amount * .1f);
            if (artwork != null)
            {
                // Artwork rises up to 7 units and tilts up to -1.5° on hover, and dips 2 units
                // while pressed.
                artwork.anchoredPosition = artOrigin + (reducedMotion ? Vector2.zero : Vector2.up * (pressed ? -2f : amount * 7f));
                artwork.localRotation = Quaternion.Euler(0, 0, reducedMotion ? 0f : -amount * 1.5f);
            }
        }
    }
}
