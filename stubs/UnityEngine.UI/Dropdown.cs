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
        /// <summary>
        /// Unity's OptionData also carries an image, has a settable text and has further
        /// constructors; this one holds read-only text only.
        /// </summary>
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; }
        }

        Text caption;
        int chosen;
        GameObject list;

        public RectTransform template { get; set; }
        public Text captionText { get => caption; set { caption = value; RefreshShownValue(); } }
        public Text itemText { get; set; }
        public List<OptionData> options { get; } = new List<OptionData>();
        public UnityEvent<int> onValueChanged { get; } = new UnityEvent<int>();

        public int value
        {
            get => chosen;
            set
            {
                int v = Mathf.Clamp(value, 0, Mathf.Max(0, options.Count - 1));
                if (v == chosen) return;
                chosen = v;
                RefreshShownValue();
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(int input)
        {
            chosen = Mathf.Clamp(input, 0, Mathf.Max(0, options.Count - 1));
            RefreshShownValue();
        }

        /// <summary>
        /// Only the string overload exists here; Unity also accepts lists of sprites and lists of
        /// OptionData.
        /// </summary>
        public void AddOptions(List<string> options)
        {
            foreach (var o in options) this.options.Add(new OptionData(o));
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (caption != null) caption.text = options.Count > 0 && chosen < options.Count ? options[chosen].text ?? "" : "";
        }

        public virtual void OnPointerClick(PointerEventData eventData) => Open();
        public virtual void OnSubmit(BaseEventData eventData) => Open();
        public virtual void OnCancel(BaseEventData eventData) => Close();

        void Open()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (list != null) { Close(); return; }
            if (template == null) return;
            var templateItem = template.GetComponentInChildren<Toggle>(true);
            if (templateItem == null) return;
            var itemTexts = templateItem.GetComponentsInChildren<Text>(true);
            int textIndex = Array.IndexOf(itemTexts, itemText);

            // Unity also puts a full-screen blocker under the open list so that a click outside
            // closes it; this stub adds none.
            list = Instantiate(template.gameObject, template.parent, false);
            list.name = "Dropdown List";
            // The open list draws above its neighbours, as Unity gives it its own sorting canvas.
            var canvas = list.AddComponent<Canvas>();
            canvas.overrideSorting = true; canvas.sortingOrder = 30000;
            list.AddComponent<GraphicRaycaster>();

            var proto = list.GetComponentInChildren<Toggle>(true).gameObject;
            var protoRect = (RectTransform)proto.transform;
            float step = protoRect.rect.height;
            for (int i = 0; i < options.Count; i++)
            {
                int index = i;
                var item = Instantiate(proto, proto.transform.parent, false);
                item.name = "Item " + i + ": " + options[i].text;
                var rect = (RectTransform)item.transform;
                rect.anchoredPosition = protoRect.anchoredPosition - new Vector2(0, step * i);
                if (textIndex >= 0)
                {
                    var texts = item.GetComponentsInChildren<Text>(true);
                    if (textIndex < texts.Length) texts[textIndex].text = options[i].text;
                }
                var toggle = item.GetComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == chosen);
                toggle.onValueChanged.AddListener(_ => Choose(index));
                item.SetActive(true);
            }
            proto.SetActive(false);
            if (proto.transform.parent is RectTransform content)
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, step * options.Count);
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
            // The list is destroyed at once here, whereas Unity fades it out and destroys it after
            // a short delay.
            Destroy(list);
            list = null;
        }

        protected override void OnDisable() { Close(); base.OnDisable(); }
    }
}
