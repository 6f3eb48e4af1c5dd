// Stand-in for Unity's legacy UI Dropdown (UnityEngine.UI.Dropdown).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A list of options with the chosen index shown in captionText. A click opens the list: a copy of the
    /// (inactive) template with one copy of its Toggle item per option; clicking an item chooses it.</summary>
    public class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public string text { get => m_Text; set => m_Text = value; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] RectTransform m_Template;
        [SerializeField] Text m_CaptionText, m_ItemText;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] int m_Value;
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        GameObject list;

        public RectTransform template { get => m_Template; set => m_Template = value; }
        public Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public Text itemText { get => m_ItemText; set => m_ItemText = value; }
        public List<OptionData> options { get => m_Options; set { m_Options = value ?? new List<OptionData>(); RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public int value
        {
            get => m_Value;
            set
            {
                int v = Mathf.Clamp(value, 0, Mathf.Max(0, m_Options.Count - 1));
                if (v == m_Value) return;
                m_Value = v;
                RefreshShownValue();
                m_OnValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(int input)
        {
            m_Value = Mathf.Clamp(input, 0, Mathf.Max(0, m_Options.Count - 1));
            RefreshShownValue();
        }

        public void AddOptions(List<string> options)
        {
            foreach (var o in options) m_Options.Add(new OptionData(o));
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (m_CaptionText != null) m_CaptionText.text = m_Options.Count > 0 && m_Value < m_Options.Count ? m_Options[m_Value].text ?? "" : "";
        }

        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Open(); }
        public virtual void OnSubmit(BaseEventData eventData) => Open();
        public virtual void OnCancel(BaseEventData eventData) => Close();

        void Open()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (list != null) { Close(); return; }
            if (m_Template == null) return;
            var templateItem = m_Template.GetComponentInChildren<Toggle>(true);
            if (templateItem == null) return;
            var itemTexts = templateItem.GetComponentsInChildren<Text>(true);
            int textIndex = Array.IndexOf(itemTexts, m_ItemText);

            list = Instantiate(m_Template.gameObject, m_Template.parent, false);
            list.name = "Dropdown List";
            // The open list draws above its neighbours, as Unity gives it its own sorting canvas.
            var canvas = list.AddComponent<Canvas>();
            canvas.overrideSorting = true; canvas.sortingOrder = 30000;
            list.AddComponent<GraphicRaycaster>();

            var proto = list.GetComponentInChildren<Toggle>(true).gameObject;
            var protoRect = (RectTransform)proto.transform;
            float step = protoRect.rect.height;
            for (int i = 0; i < m_Options.Count; i++)
            {
                int index = i;
                var item = Instantiate(proto, proto.transform.parent, false);
                item.name = "Item " + i + ": " + m_Options[i].text;
                var rect = (RectTransform)item.transform;
                rect.anchoredPosition = protoRect.anchoredPosition - new Vector2(0, step * i);
                if (textIndex >= 0)
                {
                    var texts = item.GetComponentsInChildren<Text>(true);
                    if (textIndex < texts.Length) texts[textIndex].text = m_Options[i].text;
                }
                var toggle = item.GetComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == m_Value);
                toggle.onValueChanged.AddListener(_ => Choose(index));
                item.SetActive(true);
            }
            proto.SetActive(false);
            if (proto.transform.parent is RectTransform content)
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, step * m_Options.Count);
            list.SetActive(true);
        }

        void Choose(int index)
        {
            Close();
            value = index;
        }

        void Close()
        {
            if (list == null) return;
            list.SetActive(false);
            Destroy(list);
            list = null;
        }

        protected override void OnDisable() { Close(); base.OnDisable(); }
    }
}
