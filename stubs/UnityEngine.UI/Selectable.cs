// Stand-in for Unity's selectable UI controls (UnityEngine.UI): Selectable, ColorBlock, Navigation, Button, Toggle and Slider.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
        public float fadeDuration;
        internal Color disabledColor;
        internal static ColorBlock Default => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(245 / 255f, 245 / 255f, 245 / 255f),
            pressedColor = new Color(200 / 255f, 200 / 255f, 200 / 255f),
            selectedColor = new Color(245 / 255f, 245 / 255f, 245 / 255f),
            disabledColor = new Color(200 / 255f, 200 / 255f, 200 / 255f, 128 / 255f),
            fadeDuration = .1f,
        };
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    /// <summary>Base of the controls: interactable state (its own and the CanvasGroups'), selection through the
    /// EventSystem, pointer state and the colour tint it gives its target graphic's renderer.</summary>
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;
        [SerializeField] ColorBlock m_Colors = ColorBlock.Default;
        [SerializeField] Navigation m_Navigation = new Navigation { mode = Navigation.Mode.Automatic };
        [SerializeField] Transition m_Transition = Transition.ColorTint;
        bool hovered, pressed, selected;

        public bool interactable { get => m_Interactable; set { if (m_Interactable == value) return; m_Interactable = value; if (!value && selected && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null); Tint(); } }
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; Tint(); } }
        public ColorBlock colors { get => m_Colors; set { m_Colors = value; Tint(); } }
        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public Transition transition { get => m_Transition; set { m_Transition = value; Tint(); } }

        /// <summary>Own flag and every CanvasGroup above (up to one that ignores its parents).</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            UIEvents.Groups(gameObject, out bool groups, out _);
            return groups;
        }

        public virtual void Select()
        {
            var system = EventSystem.current;
            if (system == null) return;
            system.SetSelectedGameObject(gameObject);
        }

        void Tint()
        {
            if (m_Transition != Transition.ColorTint || m_TargetGraphic == null) return;
            var c = !IsInteractable() ? m_Colors.disabledColor : pressed ? m_Colors.pressedColor : selected ? m_Colors.selectedColor : hovered ? m_Colors.highlightedColor : m_Colors.normalColor;
            m_TargetGraphic.canvasRenderer.color = c;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && m_Navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            pressed = true; Tint();
        }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) { pressed = false; Tint(); } }
        public virtual void OnPointerEnter(PointerEventData eventData) { hovered = true; Tint(); }
        public virtual void OnPointerExit(PointerEventData eventData) { hovered = false; Tint(); }
        public virtual void OnSelect(BaseEventData eventData) { selected = true; Tint(); }
        public virtual void OnDeselect(BaseEventData eventData) { selected = false; Tint(); }
        protected override void OnDisable() { hovered = pressed = false; base.OnDisable(); }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] bool m_IsOn;
        [SerializeField] Graphic m_Graphic;
        [SerializeField] ToggleEvent m_OnValueChanged = new ToggleEvent();

        public Graphic graphic { get => m_Graphic; set { m_Graphic = value; Show(); } }
        public ToggleEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            Show();
            if (notify) m_OnValueChanged.Invoke(value);
        }

        /// <summary>The check graphic is shown or hidden through its renderer's alpha, as Unity fades it.</summary>
        void Show() { if (m_Graphic != null) m_Graphic.canvasRenderer.alpha = m_IsOn ? 1 : 0; }

        protected override void Start() { base.Start(); Show(); }
        void Flip() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Flip(); }
        public virtual void OnSubmit(BaseEventData eventData) => Flip();
    }

    /// <summary>A value between minValue and maxValue, shown by the fill's and handle's anchors; pointer down and
    /// drag set it from the pointer's place along the slider.</summary>
    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        [SerializeField] RectTransform m_FillRect, m_HandleRect;
        [SerializeField] float m_MinValue, m_MaxValue = 1, m_Value;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; Show(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; Show(); } }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, false); Show(); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, false); Show(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, false); Show(); } }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0 : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            Show();
            if (notify) m_OnValueChanged.Invoke(v);
        }

        void Show()
        {
            float n = normalizedValue;
            if (m_FillRect != null)
            {
                var mn = m_FillRect.anchorMin; var mx = m_FillRect.anchorMax;
                mn.x = 0; mx.x = n;
                if (m_FillRect.anchorMin != mn) m_FillRect.anchorMin = mn;
                if (m_FillRect.anchorMax != mx) m_FillRect.anchorMax = mx;
            }
            if (m_HandleRect != null)
            {
                var mn = m_HandleRect.anchorMin; var mx = m_HandleRect.anchorMax;
                mn.x = mx.x = n;
                if (m_HandleRect.anchorMin != mn) m_HandleRect.anchorMin = mn;
                if (m_HandleRect.anchorMax != mx) m_HandleRect.anchorMax = mx;
            }
        }

        protected override void Start() { base.Start(); Show(); }

        void FromPointer(PointerEventData e)
        {
            var area = (m_HandleRect != null ? m_HandleRect.parent : m_FillRect != null ? m_FillRect.parent : transform) as RectTransform;
            if (area == null) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, null, out var local);
            var r = area.rect;
            if (r.width <= 0) return;
            normalizedValue = Mathf.Clamp01((local.x - r.xMin) / r.width);
        }

        bool MayMove(PointerEventData e) => IsActive() && IsInteractable() && e.button == PointerEventData.InputButton.Left;
        public override void OnPointerDown(PointerEventData eventData) { base.OnPointerDown(eventData); if (MayMove(eventData)) FromPointer(eventData); }
        public virtual void OnDrag(PointerEventData eventData) { if (MayMove(eventData)) FromPointer(eventData); }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { }
    }
}
