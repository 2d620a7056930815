// Stand-in for TextMeshPro (TMPro): labels and input fields hold their text and settings; a font
// asset knows which characters it has. Nothing is drawn.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Left,
        Center,
        Right
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public class TMP_FontAsset : ScriptableObject
    {
        /// <summary>
        /// Host side: the characters the font holds.
        /// </summary>
        public string characters { get; set; } = "";
        public Material material { get; set; }

        /// <summary>
        /// Both flags are ignored here. TextMeshPro can search fallback fonts and, for dynamic
        /// fonts, add missing characters; here only the characters string counts.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
            => characters.IndexOf(character) >= 0;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        /// <summary>
        /// Always 0 here; TextMeshPro computes the height the text needs.
        /// </summary>
        public float preferredHeight => 0f;

        public void SetText(string sourceText) => text = sourceText;

        /// <summary>
        /// Does nothing here; TextMeshPro regenerates the text mesh.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>
    /// Selecting the field starts an edit; deselecting or DeactivateInputField ends it.
    /// </summary>
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType
        {
            Standard,
            IntegerNumber,
            DecimalNumber
        }

        public class SelectionEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string _text = "";
        private bool _editing;

        public ContentType contentType { get; set; }
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get => _text;
            set
            {
                if (_text == value) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            _editing = true;
            onSelect.Invoke(text);
        }

        /// <summary>
        /// Clicking a field that is still selected starts a new edit.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) => _editing = true;

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            onDeselect.Invoke(text);
        }

        public void DeactivateInputField()
        {
            if (!_editing) return;
            _editing = false;
            onEndEdit.Invoke(text);
        }
    }
}
