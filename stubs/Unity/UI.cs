// Stand-in for the Unity engine's UI (UnityEngine.UI) and TextMesh Pro (TMPro): plain components
// holding what the screen shows, with only the members this app calls. Nothing is drawn.
using System;
using System.Collections.Generic;

using UnityEngine;

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            private Action m_Listeners;
            public void AddListener(Action call) => m_Listeners += call;
            public void Invoke() => m_Listeners?.Invoke();
        }
    }

    public class Image : MonoBehaviour
    {
        public Color color;
        public Sprite sprite;
        public float fillAmount = 1f;
    }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text = string.Empty;
    }

    public class TMP_Dropdown : MonoBehaviour
    {
        public TMP_Text captionText;
        public List<OptionData> options = new List<OptionData>();
        private int m_Value;

        // The chosen option, shown in the caption.
        public int value
        {
            get => m_Value;
            set => captionText.text = options[m_Value = value].text;
        }

        public class OptionData
        {
            public string text;
            public OptionData(string text) => this.text = text;
        }
    }
}
