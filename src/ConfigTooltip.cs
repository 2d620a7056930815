/*
 * Builds a hidden dark panel with wrapped white text under a given UI parent, and later shows it
 * beside the mouse cursor with a given string. Show sets the text, sizes the panel to fit,
 * activates it and places it through UpdatePosition. The class is not a component, so the panel
 * follows the pointer only when UpdatePosition is called again. Hide turns the panel off.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ModConfigManager
{
    public class ConfigTooltip
    {
        private readonly GameObject _root;
        private readonly TextMeshProUGUI _text;
        private readonly RectTransform _rect;
        private readonly CanvasGroup _cg;

        public ConfigTooltip(Transform parent, TMP_FontAsset font)
        {
            _root = new GameObject("Tooltip", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            _root.transform.SetParent(parent, false);
            // Layer 5 is Unity's built-in UI layer.
            _root.layer = 5;
            _rect = _root.GetComponent<RectTransform>();
            _rect.anchorMax = _rect.anchorMin = new Vector2(0.5f, 0.5f);
            // A top-left pivot makes anchoredPosition place the panel's top-left corner at the
            // cursor offset.
            _rect.pivot = new Vector2(0, 1);
            _rect.sizeDelta = new Vector2(400, 100);
            _root.GetComponent<Image>().color = new Color(0.05f, 0.05f, 0.05f, 0.95f);
            var tg = new GameObject("T", typeof(RectTransform), typeof(TextMeshProUGUI));
            tg.transform.SetParent(_root.transform, false); tg.layer = 5;
            // The text fills the panel minus 10 units on each side, because full-stretch anchors
            // with a sizeDelta of -20 shrink it by 20 in total.
            var tr = tg.GetComponent<RectTransform>(); tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.sizeDelta = new Vector2(-20, -20);
            _text = tg.GetComponent<TextMeshProUGUI>();
            if (font != null) _text.font = font;
            _text.fontSize = 18; _text.color = Color.white; _text.textWrappingMode = TextWrappingModes.Normal; _text.alignment = TextAlignmentOptions.TopLeft;
            // The panel starts fully transparent and ignores raycasts, so it never takes pointer
            // events from what lies beneath it.
            _cg = _root.GetComponent<CanvasGroup>(); _cg.alpha = 0; _cg.blocksRaycasts = false; _cg.interactable = false;
            _root.SetActive(false);
        }

        public void Show(string content)
        {
            // Null or empty content leaves the tooltip as it was instead of showing an empty box.
            if (string.IsNullOrEmpty(content)) return;
            _text.text = content;
            // Width stays 400 and height is the text's preferred height plus 30, with a minimum of
            // 60; for example, a preferred height of 100 gives 130.
            _rect.sizeDelta = new Vector2(400, Mathf.Max(60, _text.preferredHeight + 30));
            _root.SetActive(true); _cg.alpha = 1;
            UpdatePosition();
        }

        public void Hide() { if (_root) _root.SetActive(false); if (_cg != null) _cg.alpha = 0; }

        public void UpdatePosition()
        {
            if (!_root.activeSelf) return;
            // A null camera is the form used for Screen Space Overlay canvases.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_root.transform.parent as RectTransform, Input.mousePosition, null, out Vector2 lp))
            {
                lp += new Vector2(20, -20);
                // The ±960 and -540 limits treat the parent as a 1920x1080 area centred on its
                // origin. For example, a 400-wide panel at x 700 would reach 1100, so it flips
                // left of the cursor to 700 - 440 = 260.
                if (lp.x + _rect.sizeDelta.x > 960) lp.x -= (_rect.sizeDelta.x + 40);
                // In the same way, the panel flips above the cursor when its bottom edge would
                // fall below -540.
                if (lp.y - _rect.sizeDelta.y < -540) lp.y += (_rect.sizeDelta.y + 40);
                _rect.anchoredPosition = lp;
            }
        }
    }
}
