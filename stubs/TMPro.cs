// Stand-in for TextMesh Pro (TMPro) and Unity Localization's LocalizeStringEvent: text components
// that hold their text and style. Nothing is laid out or drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 513, Center = 514, Right = 516 }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public class TMP_FontAsset : ScriptableObject { }
    public class TMP_SpriteAsset : ScriptableObject { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour { }
}
