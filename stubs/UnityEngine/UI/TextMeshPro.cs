// Stand-in for TextMesh Pro (TMPro): TMP_Text, TextMeshProUGUI (UI text), TextMeshPro (3D text),
// TMP_FontAsset and the text enums. Nothing is drawn; the preferred size is estimated as for the
// uGUI Text (TextMetrics), wrapped at the rect width less the margins when word wrapping is on.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
        Converted = 65535,
    }

    public abstract class TMP_Asset : ScriptableObject { }
    public class TMP_FontAsset : TMP_Asset { }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected bool m_enableWordWrapping = true;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [SerializeField] protected Vector4 m_margin;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public bool richText { get => m_isRichText; set => m_isRichText = value; }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => m_enableWordWrapping = value; }
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set => m_maxVisibleCharacters = value; }
        public virtual Vector4 margin { get => m_margin; set => m_margin = value; }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        string Visible => TextMetrics.Visible(m_text, m_isRichText);
        float WrapWidth => m_enableWordWrapping && rectTransform != null ? rectTransform.rect.width - m_margin.x - m_margin.z : 0f;

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => TextMetrics.Width(Visible, m_fontSize) + m_margin.x + m_margin.z;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => TextMetrics.Height(Visible, m_fontSize, WrapWidth, 1f) + m_margin.y + m_margin.w;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>3D text drawn in the world (by its MeshRenderer in Unity).</summary>
    public class TextMeshPro : TMP_Text
    {
        [SerializeField] int m_sortingOrder;
        [SerializeField] int m_sortingLayerID;
        public int sortingOrder { get => m_sortingOrder; set => m_sortingOrder = value; }
        public int sortingLayerID { get => m_sortingLayerID; set => m_sortingLayerID = value; }
    }
}
