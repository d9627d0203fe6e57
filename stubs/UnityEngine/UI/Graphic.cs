// Stand-in for UnityEngine.UI.Graphic, MaskableGraphic, Image and RawImage:
// colour, material, sprite and fill values as set; Raycast honours CanvasGroup.blocksRaycasts and
// masks up the hierarchy as Unity does. Nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest enabled Canvas at or above this graphic.</summary>
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        public virtual void SetNativeSize() { }

        /// <summary>Whether a hit at the screen point passes every raycast filter up the hierarchy.</summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            for (Transform t = transform; t != null; )
            {
                bool continueTraversal = true;
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c is Canvas cv && cv.overrideSorting) continueTraversal = false;
                    if (!(c is ICanvasRaycastFilter filter)) continue;
                    bool valid = true;
                    if (c is CanvasGroup group)
                    {
                        if (!group.enabled) continue;
                        if (!ignoreParentGroups && group.ignoreParentGroups) { ignoreParentGroups = true; valid = filter.IsRaycastLocationValid(sp, eventCamera); }
                        else if (!ignoreParentGroups) valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    }
                    else valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    if (!valid) return false;
                }
                t = continueTraversal ? t.parent : null;
            }
            return true;
        }
    }

    /// <summary>
    /// Unity's MaskableGraphic adds masking and clipping (maskable, culling by Mask and
    /// RectMask2D), but this stub adds nothing to Graphic, so no mask ever hides or culls a graphic
    /// here.
    /// </summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic, ICanvasRaycastFilter, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        [SerializeField] Sprite m_Sprite;
        [System.NonSerialized] Sprite m_OverrideSprite;
        [SerializeField] Type m_Type = Type.Simple;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        Sprite activeSprite => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite;
        public Type type { get => m_Type; set => m_Type = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }

        public float pixelsPerUnit
        {
            get
            {
                float reference = canvas != null ? canvas.referencePixelsPerUnit : 100f;
                // With no sprite this gives 1 whatever the reference, whereas Unity divides its
                // default of 100 by the canvas's referencePixelsPerUnit, so the two agree only at
                // a reference of 100.
                return activeSprite != null ? UIBridge.SpritePixelsPerUnit(activeSprite) / reference : 1f;
            }
        }

        /// <summary>Sizes the rect to the sprite's pixel size, as Unity does.</summary>
        public override void SetNativeSize()
        {
            var s = activeSprite;
            if (s == null) return;
            float ppu = pixelsPerUnit * m_PixelsPerUnitMultiplier;
            Vector2 size = UIBridge.SpriteSize(s) / (ppu > 0f ? ppu : 1f);
            if (size == Vector2.zero) return;
            var rt = rectTransform;
            rt.anchorMax = rt.anchorMin;
            rt.sizeDelta = size;
        }

        /// <summary>
        /// This stub always returns true; Unity's Image also passes every point unless
        /// alphaHitTestMinimumThreshold is above 0, in which case it tests the sprite's alpha, and
        /// this stub has no such setting.
        /// </summary>
        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) => true;

        // as a layout element: a simple or filled image prefers its sprite's size (a sliced or tiled one: its borders, here 0)
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        float PreferredOnAxis(int axis)
            => activeSprite == null || m_Type == Type.Sliced || m_Type == Type.Tiled ? 0f : UIBridge.SpriteSize(activeSprite)[axis] / (pixelsPerUnit * m_PixelsPerUnitMultiplier);
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => PreferredOnAxis(0);
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => PreferredOnAxis(1);
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;

        public Texture texture { get => m_Texture; set => m_Texture = value; }
    }
}
