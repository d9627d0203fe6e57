// Stand-in for UnityEngine.Renderer, SpriteRenderer, LineRenderer, TrailRenderer and SpriteMask:
// they keep what is set on them (sprite, colour, sorting, materials, property block, positions)
// and answer from it; bounds are computed from the sprite and the transform. Nothing is drawn.
using System;

namespace UnityEngine
{
    public partial class Renderer
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] int m_SortingLayerID;
        [SerializeField] int m_SortingOrder;
        [SerializeField] Material m_Material;
        [NonSerialized] bool instanced;
        [NonSerialized] MaterialPropertyBlock block;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public int sortingLayerID { get => m_SortingLayerID; set => m_SortingLayerID = value; }
        public string sortingLayerName { get => SortingLayer.IDToName(m_SortingLayerID); set => m_SortingLayerID = SortingLayer.NameToID(value); }

        public Material sharedMaterial { get => m_Material; set { m_Material = value; instanced = false; } }
        /// <summary>As in Unity: the first read makes this renderer's own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                if (!instanced)
                {
                    var src = m_Material ?? new Material(Shader.Find(DefaultShaderName));
                    m_Material = new Material(src) { name = src.name + " (Instance)" };
                    instanced = true;
                }
                return m_Material;
            }
            set { m_Material = value; instanced = value != null; }
        }
        internal virtual string DefaultShaderName => "Universal Render Pipeline/2D/Sprite-Lit-Default";

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (block != null) properties.props.CopyFrom(block.props); else properties.Clear();
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { block = null; return; }
            block ??= new MaterialPropertyBlock();
            block.props.CopyFrom(properties.props);
        }

        /// <summary>World bounds: the local bounds of what it shows, through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds();
                Vector3 min = local.min, max = local.max;
                var t = transform;
                var b = new Bounds(t.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return b;
            }
        }
        /// <summary>
        /// LineRenderer and TrailRenderer keep this zero-size box, so their bounds here are a point
        /// at the transform's position whatever their positions; in Unity their bounds enclose the
        /// line or trail.
        /// </summary>
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
    }


    public sealed partial class SpriteRenderer : Renderer
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        internal override string DefaultShaderName => "Sprites/Default";
        internal override Bounds LocalBounds() => m_Sprite != null ? m_Sprite.bounds : base.LocalBounds();
    }

    public sealed partial class LineRenderer : Renderer
    {
        /// <summary>
        /// Starts with no points here; a LineRenderer added in Unity starts with two, (0,0,0) and
        /// (0,0,1).
        /// </summary>
        [SerializeField] Vector3[] m_Positions = new Vector3[0];
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount
        {
            get => m_Positions.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(m_Positions, p, Math.Min(p.Length, m_Positions.Length)); m_Positions = p; }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            m_Positions[index] = position;
        }
    }

    public sealed partial class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        /// <summary>Removes the trail's points; the stand-in keeps none, so nothing else changes.</summary>
        public void Clear() { }
    }

    public sealed partial class SpriteMask : Renderer
    {
        [SerializeField] Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        internal override Bounds LocalBounds() => m_Sprite != null ? m_Sprite.bounds : base.LocalBounds();
    }
}
