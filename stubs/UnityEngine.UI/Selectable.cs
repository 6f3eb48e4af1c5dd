// Stand-in for Unity's selectable UI controls (UnityEngine.UI): Selectable, ColorBlock, Navigation, Button, Toggle and Slider.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>The colours callers set; nothing is drawn with them.</summary>
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
        public float fadeDuration;
    }

    public struct Navigation
    {
        /// <summary>
        /// Only None and Automatic exist, and no arrow-key navigation between controls is done.
        /// Unity also has Horizontal, Vertical and Explicit modes.
        /// </summary>
        public enum Mode { None, Automatic }
        public Mode mode;
    }

    /// <summary>Base of the controls: interactable state (its own and the CanvasGroups') and selection through
    /// the EventSystem.</summary>
    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// Unity also has None and SpriteSwap transitions. No transition is ever played in this
        /// stub.
        /// </summary>
        public enum Transition { ColorTint, Animation }
        bool usable = true, selected;

        public bool interactable { get => usable; set { if (usable == value) return; usable = value; if (!value && selected && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null); } }
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; }

        /// <summary>Own flag and every CanvasGroup above (up to one that ignores its parents).</summary>
        public virtual bool IsInteractable()
        {
            if (!usable) return false;
            UIEvents.Groups(gameObject, out bool groups, out _);
            return groups;
        }

        public virtual void Select()
        {
            var system = EventSystem.current;
            if (system == null) return;
            system.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// Any pointer button selects here. Unity's Selectable reacts only to the left button.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }
        public virtual void OnSelect(BaseEventData eventData) { selected = true; }
        public virtual void OnDeselect(BaseEventData eventData) { selected = false; }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public UnityEvent onClick { get; } = new UnityEvent();

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData) => Press();
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    /// <summary>
    /// There is no toggle group in this stub, so turning one toggle on never turns others off,
    /// unlike Unity's Toggle with a ToggleGroup.
    /// </summary>
    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        bool on;

        public Graphic graphic { get; set; }
        public UnityEvent<bool> onValueChanged { get; } = new UnityEvent<bool>();
        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (on == value) return;
            on = value;
            if (notify) onValueChanged.Invoke(value);
        }

        void Flip() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) => Flip();
        public virtual void OnSubmit(BaseEventData eventData) => Flip();
    }

    /// <summary>A value between minValue and maxValue, shown by the fill's and handle's anchors; pointer down and
    /// drag set it from the pointer's place along the slider.</summary>
    public class Slider : Selectable, IDragHandler
    {
        RectTransform fill, handle;
        float min, max = 1, current;
        bool whole;

        public RectTransform fillRect { get => fill; set { fill = value; Show(); } }
        public RectTransform handleRect { get => handle; set { handle = value; Show(); } }
        public float minValue { get => min; set { min = value; Set(current, false); Show(); } }
        public float maxValue { get => max; set { max = value; Set(current, false); Show(); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(current, false); Show(); } }
        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();
        public virtual float value { get => whole ? Mathf.Round(current) : current; set => Set(value, true); }
        public float normalizedValue
        {
            get => Mathf.Approximately(min, max) ? 0 : Mathf.InverseLerp(min, max, value);
            set => this.value = Mathf.Lerp(min, max, value);
        }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Mathf.Min(min, max), Mathf.Max(min, max));
            if (whole) v = Mathf.Round(v);
            if (current == v) return;
            current = v;
            Show();
            if (notify) onValueChanged.Invoke(v);
        }

        void Show()
        {
            float n = normalizedValue;
            if (fill != null)
            {
                var mn = fill.anchorMin; var mx = fill.anchorMax;
                mn.x = 0; mx.x = n;
                if (fill.anchorMin != mn) fill.anchorMin = mn;
                if (fill.anchorMax != mx) fill.anchorMax = mx;
            }
            if (handle != null)
            {
                var mn = handle.anchorMin; var mx = handle.anchorMax;
                mn.x = mx.x = n;
                if (handle.anchorMin != mn) handle.anchorMin = mn;
                if (handle.anchorMax != mx) handle.anchorMax = mx;
            }
        }

        protected override void Start() { base.Start(); Show(); }

        void FromPointer(PointerEventData e)
        {
            var area = (handle != null ? handle.parent : fill != null ? fill.parent : transform) as RectTransform;
            if (area == null) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, null, out var local);
            var r = area.rect;
            if (r.width <= 0) return;
            normalizedValue = Mathf.Clamp01((local.x - r.xMin) / r.width);
        }

        bool MayMove() => IsActive() && IsInteractable();
        public override void OnPointerDown(PointerEventData eventData) { base.OnPointerDown(eventData); if (MayMove()) FromPointer(eventData); }
        public virtual void OnDrag(PointerEventData eventData) { if (MayMove()) FromPointer(eventData); }
    }
}
