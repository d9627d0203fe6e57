// Stand-in for UnityEngine.UI.Text (legacy uGUI text) and the text enums of UnityEngine
// (TextAnchor, HorizontalWrapMode). Nothing is drawn; the preferred
// size is estimated from the characters and the font size (Latin glyphs half as wide as the font
// size, CJK glyphs as wide, lines 1.2 font sizes high, wrapped at the rect width when wrapping).
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
}

namespace UnityEngine.UI
{
    internal static class TextMetrics
    {
        static readonly Regex tags = new Regex("<[^<>]*>");

        internal static string Visible(string text, bool rich) => text == null ? "" : rich ? tags.Replace(text, "") : text;

        static float GlyphWidth(char c, float fontSize)
            => c >= 0x2E80 && !(c >= 0xFF61 && c <= 0xFFDC) ? fontSize : c == ' ' ? fontSize * 0.3f : fontSize * 0.5f;

        /// <summary>The width of the widest line without wrapping.</summary>
        internal static float Width(string visible, float fontSize)
        {
            float max = 0f;
            foreach (var line in visible.Split('\n'))
            {
                float w = 0f;
                foreach (char c in line) w += GlyphWidth(c, fontSize);
                if (w > max) max = w;
            }
            return max;
        }

        /// <summary>The number of lines once wrapped at wrapWidth (no wrapping when wrapWidth &lt;= 0).</summary>
        internal static int Lines(string visible, float fontSize, float wrapWidth)
        {
            if (visible.Length == 0) return 0;
            int lines = 0;
            foreach (var line in visible.Split('\n'))
            {
                lines++;
                if (wrapWidth <= 0f) continue;
                float w = 0f;
                foreach (char c in line)
                {
                    float g = GlyphWidth(c, fontSize);
                    if (w + g > wrapWidth && w > 0f) { lines++; w = 0f; }
                    w += g;
                }
            }
            return lines;
        }

        internal static float Height(string visible, float fontSize, float wrapWidth, float lineSpacing)
            => Lines(visible, fontSize, wrapWidth) * fontSize * 1.2f * lineSpacing;
    }

    public class Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] Font m_Font;
        [SerializeField] int m_FontSize = 14;
        [SerializeField] bool m_BestFit;
        [SerializeField] int m_MaxSize = 40;
        [SerializeField] bool m_RichText = true;
        [SerializeField] HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        [SerializeField] float m_LineSpacing = 1f;
        [SerializeField] protected string m_Text = "";

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get => m_Font; set => m_Font = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
        public bool resizeTextForBestFit { get => m_BestFit; set => m_BestFit = value; }
        public int resizeTextMaxSize { get => m_MaxSize; set => m_MaxSize = value; }
        public bool supportRichText { get => m_RichText; set => m_RichText = value; }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => TextMetrics.Width(TextMetrics.Visible(m_Text, m_RichText), m_FontSize);
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight
            => TextMetrics.Height(TextMetrics.Visible(m_Text, m_RichText), m_FontSize,
                m_HorizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.rect.width : 0f, m_LineSpacing);
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }
}
