// Stand-in for TextMesh Pro (TMPro): TMP_Text, TextMeshProUGUI (UI text), TextMeshPro (3D text),
// TMP_FontAsset and the text enums. Nothing is drawn; the preferred size is estimated as for the
// uGUI Text (TextMetrics), wrapped at the rect width less the margins when word wrapping is on.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{

    public abstract class TMP_Asset : ScriptableObject { }
    public class TMP_FontAsset : TMP_Asset { }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected bool m_enableWordWrapping = true;
        [SerializeField] protected Vector4 m_margin;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;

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
    }
}
