// Stand-in for UnityEngine.UI.Dropdown and TMPro.TMP_Dropdown: the options, the chosen value (kept in
// range; setting the same value, or any value with no options, does nothing, as in Unity),
// onValueChanged, and the caption text/image showing the chosen option. A click or submit opens the
// list on its own canvas above the screen: one toggle item per option (its label the option's text)
// in a column under the dropdown, the chosen one on and selected, up/down stepping through them; a
// click or submit on an item chooses it and closes the list, cancel closes it. TMP_Dropdown keeps
// only whether its list is open.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        [SerializeField] Text m_CaptionText;
        [SerializeField] Image m_CaptionImage;
        [SerializeField] int m_Value;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        [NonSerialized] GameObject m_Dropdown;
        public Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public int value { get => m_Value; set => Set(value); }

        void Set(int value, bool sendCallback = true)
        {
            if (value == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(value, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            OptionData data = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value] : null;
            if (m_CaptionText != null) m_CaptionText.text = data?.text ?? "";
            if (m_CaptionImage != null) { m_CaptionImage.sprite = data?.image; m_CaptionImage.enabled = m_CaptionImage.sprite != null; }
        }
        public void AddOptions(List<string> options) { foreach (var s in options) m_Options.Add(new OptionData(s)); RefreshShownValue(); }

        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Dropdown != null) return;
            // The list is built from scratch here, with one toggle and label per option. Unity
            // clones the dropdown's template object instead, and also adds a full-screen blocker
            // so that a click outside the list closes it; this stub has no blocker.
            m_Dropdown = new GameObject("Dropdown List", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            m_Dropdown.transform.SetParent(transform, false);
            var canvas = m_Dropdown.GetComponent<Canvas>();     // drawn, and hit, above the rest of the screen
            canvas.overrideSorting = true;
            canvas.sortingOrder = 30000;
            var size = ((RectTransform)transform).rect.size;
            var items = new List<Toggle>();
            for (int i = 0; i < m_Options.Count; i++)
            {
                var item = new GameObject("Item " + i + ": " + m_Options[i].text, typeof(RectTransform), typeof(Toggle), typeof(DropdownItem));
                item.GetComponent<DropdownItem>().dropdown = this;
                item.transform.SetParent(m_Dropdown.transform, false);
                var rt = (RectTransform)item.transform;
                rt.sizeDelta = size;
                rt.anchoredPosition = new Vector2(0f, -size.y * (i + 1));
                var label = new GameObject("Item Label", typeof(RectTransform), typeof(Text));
                label.transform.SetParent(item.transform, false);
                label.GetComponent<Text>().text = m_Options[i].text;
                var toggle = item.GetComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == m_Value);
                int index = i;
                toggle.onValueChanged.AddListener(_ => OnSelectItem(index));
                items.Add(toggle);
            }
            for (int i = 0; i < items.Count; i++)
                items[i].navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = i > 0 ? items[i - 1] : null, selectOnDown = i + 1 < items.Count ? items[i + 1] : null };
            if (m_Value < items.Count) EventSystem.current?.SetSelectedGameObject(items[m_Value].gameObject);
        }

        void OnSelectItem(int index)
        {
            value = index;
            Hide();
        }

        public void Hide()
        {
            if (m_Dropdown == null) return;
            // The list is destroyed at once here; Unity fades it out and destroys it after a short
            // delay.
            Destroy(m_Dropdown);
            m_Dropdown = null;
            EventSystem.current?.SetSelectedGameObject(gameObject);
        }
        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();
        public virtual void OnCancel(BaseEventData eventData) => Hide();

        /// <summary>An item of the open list: cancel on it closes the list.</summary>
        class DropdownItem : MonoBehaviour, ICancelHandler
        {
            public Dropdown dropdown;
            public void OnCancel(BaseEventData eventData) => dropdown.Hide();
        }
    }
}

namespace TMPro
{
    public class TMP_Dropdown : UnityEngine.UI.Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
            public OptionData() { }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        [SerializeField] TMP_Text m_CaptionText;
        [SerializeField] UnityEngine.UI.Image m_CaptionImage;
        [SerializeField] int m_Value;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        [NonSerialized] bool m_Expanded;
        public int value { get => m_Value; set => Set(value); }

        void Set(int value, bool sendCallback = true)
        {
            if (value == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(value, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            OptionData data = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value] : null;
            if (m_CaptionText != null) m_CaptionText.text = data?.text ?? "";
            if (m_CaptionImage != null) { m_CaptionImage.sprite = data?.image; m_CaptionImage.enabled = m_CaptionImage.sprite != null; }
        }

        /// <summary>
        /// This only sets a flag. Unlike TextMesh Pro's dropdown, it creates no list object, items
        /// or blocker, so no option can be clicked or chosen through the list.
        /// </summary>
        public void Show() { if (IsActive() && IsInteractable()) m_Expanded = true; }
        public void Hide() => m_Expanded = false;
        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();
        public virtual void OnCancel(BaseEventData eventData) => Hide();
    }
}
