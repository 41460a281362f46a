// Stand-in for TextMesh Pro (TMPro): the text component and the input field. Nothing is drawn;
// the text, colour, size and outline are kept. An input field keeps its text and, on submit,
// raises its onSubmit listeners with that text when it is active and interactable.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string>
        {
        }

        public string text { get; set; } = "";
        public bool readOnly { get; set; }
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!isActiveAndEnabled || !interactable) return;
            onSubmit.Invoke(text);
        }
    }
}
