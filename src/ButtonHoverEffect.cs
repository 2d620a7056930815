/*
 * Swaps the Image colour on this object between a dim translucent black and a brighter grey as the
 * pointer enters and leaves it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigManager
{
    public class ButtonHoverEffect : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private readonly Color _normal = new Color(0f, 0f, 0f, 0.6f);
        private readonly Color _hover = new Color(0.3f, 0.3f, 0.3f, 0.9f);
        private Image _img;
        
        /// <summary>
        /// The Image is looked up once; if none is attached, both pointer handlers do nothing.
        /// </summary>
        private void Awake() => _img = GetComponent<Image>();
        public void OnPointerEnter(PointerEventData e) { if (_img) _img.color = _hover; }
        public void OnPointerExit(PointerEventData e) { if (_img) _img.color = _normal; }
    }
}
