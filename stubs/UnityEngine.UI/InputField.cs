// Stand-in for Unity's legacy UI InputField (UnityEngine.UI.InputField).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Editable text. Selecting it starts an edit (isFocused); deselecting it, or Return in a single-line
    /// field, ends the edit and raises onEndEdit. The text is shown in textComponent, the placeholder only while
    /// the text is empty.</summary>
    public class InputField : Selectable, IPointerClickHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] Text m_TextComponent;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        [SerializeField] LineType m_LineType;
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        bool focused;

        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; Show(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; Show(); } }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); SetText(m_Text, false); } }
        public LineType lineType { get => m_LineType; set { m_LineType = value; SetText(m_Text, false); } }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public bool isFocused => focused;
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string input, bool notify)
        {
            var v = input ?? "";
            if (m_LineType == LineType.SingleLine) v = v.Replace("\r", "").Replace("\n", "");
            if (m_CharacterLimit > 0 && v.Length > m_CharacterLimit) v = v.Substring(0, m_CharacterLimit);
            if (v == m_Text) { Show(); return; }
            m_Text = v;
            Show();
            if (notify) m_OnValueChanged.Invoke(v);
        }

        void Show()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        protected override void Start() { base.Start(); Show(); }

        void Begin() { if (IsActive() && IsInteractable()) focused = true; }

        void End()
        {
            if (!focused) return;
            focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); Begin(); }
        public override void OnDeselect(BaseEventData eventData) { End(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Begin(); }
        protected override void OnDisable() { focused = false; base.OnDisable(); }

        void Update()
        {
            if (focused && m_LineType != LineType.MultiLineNewline && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) End();
        }

        /// <summary>Stub-only, for PlayerInput: starts an edit when there is no EventSystem to select through.</summary>
        internal void BeginEdit() => Begin();
        internal void EndEdit() => End();
    }
}
