// Stand-in for TextMeshPro's controls (TMP_InputField, TMP_Dropdown): the package is not served here. Plain data
// holders whose events fire as TextMeshPro's do: setting a different text or value raises onValueChanged, setting
// the same one raises nothing; a submit raises onSubmit with the text.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string m_Text = "";
        Graphic m_Placeholder;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (value == m_Text) return;
                m_Text = value;
                if (m_Placeholder != null) m_Placeholder.enabled = value.Length == 0;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>The hint shown while the field is empty (made as a child text when no scene set one).</summary>
        public Graphic placeholder
        {
            get
            {
                if (m_Placeholder == null)
                {
                    var go = new GameObject("Placeholder", typeof(RectTransform));
                    go.transform.SetParent(transform, false);
                    m_Placeholder = go.AddComponent<TextMeshProUGUI>();
                    m_Placeholder.enabled = m_Text.Length == 0;
                }
                return m_Placeholder;
            }
            set => m_Placeholder = value;
        }

        /// <summary>The submit key on an active, interactable field: raises onSubmit with the text.</summary>
        public void OnSubmit(BaseEventData eventData)
        {
            if (isActiveAndEnabled && interactable) onSubmit.Invoke(m_Text);
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text { get; set; }
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        int m_Value;
        TMP_Text m_CaptionText;
        readonly List<OptionData> m_Options = new List<OptionData>();

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public List<OptionData> options => m_Options;

        /// <summary>Kept within the options; a different value raises onValueChanged.</summary>
        public int value
        {
            get => m_Value;
            set
            {
                var v = Mathf.Clamp(value, 0, Mathf.Max(0, m_Options.Count - 1));
                if (v == m_Value) return;
                m_Value = v;
                RefreshShownValue();
                onValueChanged.Invoke(v);
            }
        }

        /// <summary>The label showing the chosen option (made as a child text when no scene set one).</summary>
        public TMP_Text captionText
        {
            get
            {
                if (m_CaptionText == null)
                {
                    var go = new GameObject("Label", typeof(RectTransform));
                    go.transform.SetParent(transform, false);
                    m_CaptionText = go.AddComponent<TextMeshProUGUI>();
                }
                return m_CaptionText;
            }
            set => m_CaptionText = value;
        }

        public void AddOptions(List<string> options)
        {
            foreach (var o in options) m_Options.Add(new OptionData(o));
            RefreshShownValue();
        }

        /// <summary>Removes every option; the value goes back to 0 without a callback.</summary>
        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        public void RefreshShownValue() =>
            captionText.text = m_Value < m_Options.Count ? m_Options[m_Value].text : "";
    }
}
