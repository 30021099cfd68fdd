// Stand-in for TextMeshPro (no registry serves it): TextMeshProUGUI, TMP_FontAsset, FontStyles, TextAlignmentOptions — data holders, no text rendering.
using System;
using UnityEngine;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028
    }

    public partial class TMP_FontAsset : ScriptableObject { }

    public partial class TextMeshProUGUI : MonoBehaviour
    {
        /// <summary>
        /// Each setter here only stores its value, whereas TextMeshPro marks the text for a new
        /// mesh when such a property changes.
        /// </summary>
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Color color { get; set; } = Color.white;
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public bool raycastTarget { get; set; } = true;
    }
}
