// Stand-in for UnityEngine.UI.Graphic, MaskableGraphic, Image, RawImage, Mask and RectMask2D:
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
        public virtual Texture mainTexture => null;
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
        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }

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

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] bool m_Maskable = true;
        public bool maskable { get => m_Maskable; set => m_Maskable = value; }
    }

    public class Image : MaskableGraphic, ICanvasRaycastFilter, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        [SerializeField] Sprite m_Sprite;
        [System.NonSerialized] Sprite m_OverrideSprite;
        [SerializeField] Type m_Type = Type.Simple;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_FillClockwise = true;
        [SerializeField] int m_FillOrigin;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get => activeSprite; set => m_OverrideSprite = value; }
        Sprite activeSprite => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite;
        public Type type { get => m_Type; set => m_Type = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
        public FillMethod fillMethod { get => m_FillMethod; set => m_FillMethod = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get => m_FillClockwise; set => m_FillClockwise = value; }
        public int fillOrigin { get => m_FillOrigin; set => m_FillOrigin = value; }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }

        public float pixelsPerUnit
        {
            get
            {
                float reference = canvas != null ? canvas.referencePixelsPerUnit : 100f;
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
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture { get => m_Texture; set => m_Texture = value; }
        public Rect uvRect { get => m_UVRect; set => m_UVRect = value; }
        public override Texture mainTexture => m_Texture;
    }

    /// <summary>Clips raycasts (and drawing) of the graphics below it to its rect.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour, ICanvasRaycastFilter
    {
        [SerializeField] bool m_ShowMaskGraphic = true;
        public bool showMaskGraphic { get => m_ShowMaskGraphic; set => m_ShowMaskGraphic = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
            => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        public RectTransform rectTransform => transform as RectTransform;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
            => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
    }
}
