// Stand-in for TextMeshPro's UI text (TMPro): headless, written from the plug-in's calls; not TextMeshPro's code.
// No glyphs are laid out or drawn: the text component keeps its text and settings as set.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    // TextMeshPro's values: horizontal flags in the low byte, vertical flags above.
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CenterGeoAligned = 546
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
