/*
 * Checks every frame whether ModConfigUI has a font. Once it does, the component applies that font
 * to this object's TextMeshPro text, forces a mesh rebuild and removes itself. Until then it asks
 * ModConfigUI to try caching the font again.
 */
using UnityEngine;
using TMPro;

namespace ModConfigManager
{
    public class FontAutoFixer : MonoBehaviour
    {
        private TextMeshProUGUI _tmp;

        private void Awake() 
        { 
            _tmp = GetComponent<TextMeshProUGUI>();
        }

        private void Update()
        {
            if (ModConfigUI.Instance == null) return;
            
            var gameFont = ModConfigUI.Instance.Font;
            if (gameFont != null)
            {
                if (_tmp != null)
                {
                    if (_tmp.font != gameFont) _tmp.font = gameFont;
                    // 强制不解析富文本标签，防止文本里的 < 被当作未闭合的标签导致文字被吞
                    _tmp.richText = false;
                    _tmp.ForceMeshUpdate(true, false);
                }
                
                // The component removes itself even when no TextMeshProUGUI is present, so it
                // stops polling as soon as a font exists.
                Destroy(this);
            }
            else
            {
                ModConfigUI.Instance.TryCacheFont();
            }
        }
    }
}
