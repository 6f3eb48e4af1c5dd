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
        public enum LineType { SingleLine, MultiLineNewline }

        Text shownIn;
        Graphic hint;
        string content = "";
        int limit;
        LineType lines;
        bool focused;

        public Text textComponent { get => shownIn; set { shownIn = value; Show(); } }
        public Graphic placeholder { get => hint; set { hint = value; Show(); } }
        public int characterLimit { get => limit; set { limit = Math.Max(0, value); SetText(content, false); } }
        public LineType lineType { get => lines; set { lines = value; SetText(content, false); } }
        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();
        public bool isFocused => focused;
        public string text { get => content; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string input, bool notify)
        {
            var v = input ?? "";
            if (lines == LineType.SingleLine) v = v.Replace("\r", "").Replace("\n", "");
            if (limit > 0 && v.Length > limit) v = v.Substring(0, limit);
            if (v == content) { Show(); return; }
            content = v;
            Show();
            if (notify) onValueChanged.Invoke(v);
        }

        void Show()
        {
            if (shownIn != null) shownIn.text = content;
            if (hint != null) hint.enabled = content.Length == 0;
        }

        protected override void Start() { base.Start(); Show(); }

        void Begin() { if (IsActive() && IsInteractable()) focused = true; }

        void End()
        {
            if (!focused) return;
            focused = false;
            onEndEdit.Invoke(content);
        }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); Begin(); }
        public override void OnDeselect(BaseEventData eventData) { End(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) => Begin();
        protected override void OnDisable() { focused = false; base.OnDisable(); }

        void Update()
        {
            if (focused && lines != LineType.MultiLineNewline && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) End();
        }

        /// <summary>Stub-only, for PlayerInput: starts an edit when there is no EventSystem to select through.</summary>
        internal void BeginEdit() => Begin();
        internal void EndEdit() => End();
    }
}
