// Stand-in for TextMesh Pro (namespace TMPro): TMP_Text and TextMeshProUGUI, TMP_FontAsset and
// the text enums. A plain stand-in written for this project: the text components keep their
// values; nothing is laid out or drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    // Horizontal flags: Left 1, Center 2, Right 4, Justified 8, Flush 16, Geometry 32;
    // vertical flags: Top 256, Middle 512, Bottom 1024, Baseline 2048, Midline 4096, Capline 8192.
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32,
        Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_enableWordWrapping = true;
        [SerializeField] protected TextOverflowModes m_overflowMode;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected float m_characterSpacing;
        [SerializeField] protected Vector4 m_margin;
        [SerializeField] protected float m_outlineWidth;
        [SerializeField] protected bool m_autoSizeTextContainer;

        public virtual string text { get { return m_text; } set { m_text = value ?? ""; } }
        public TMP_FontAsset font { get { return m_fontAsset; } set { m_fontAsset = value; } }
        public virtual Material fontSharedMaterial { get { return m_sharedMaterial; } set { m_sharedMaterial = value; } }
        public float fontSize { get { return m_fontSize; } set { m_fontSize = value; } }
        public float fontSizeMin { get { return m_fontSizeMin; } set { m_fontSizeMin = value; } }
        public float fontSizeMax { get { return m_fontSizeMax; } set { m_fontSizeMax = value; } }
        public bool enableAutoSizing { get { return m_enableAutoSizing; } set { m_enableAutoSizing = value; } }
        public FontStyles fontStyle { get { return m_fontStyle; } set { m_fontStyle = value; } }
        public TextAlignmentOptions alignment { get { return m_textAlignment; } set { m_textAlignment = value; } }
        public bool enableWordWrapping { get { return m_enableWordWrapping; } set { m_enableWordWrapping = value; } }
        public TextOverflowModes overflowMode { get { return m_overflowMode; } set { m_overflowMode = value; } }
        public bool richText { get { return m_isRichText; } set { m_isRichText = value; } }
        public float characterSpacing { get { return m_characterSpacing; } set { m_characterSpacing = value; } }
        public virtual Vector4 margin { get { return m_margin; } set { m_margin = value; } }
        public float outlineWidth { get { return m_outlineWidth; } set { m_outlineWidth = value; } }
        public virtual bool autoSizeTextContainer { get { return m_autoSizeTextContainer; } set { m_autoSizeTextContainer = value; } }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
