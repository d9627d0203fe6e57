// Stand-in for Unity's layer and tag settings of this project (layer names the code uses) and
// UnityEngine.LayerMask / SortingLayer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public partial struct LayerMask
    {
        [SerializeField] int m_Mask;

        /// <summary>The project's layers: Unity's built-in ones, then the user layers from 6.</summary>
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            string[] table = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI",
                "Alive", "Wall", "AirCollider", "CanBeatObj", "CanBeatObj(Collider)", "Unbeatable", "Bullet", "Item", "Shield", "EnviromentObj" };
            Array.Copy(table, names, table.Length);
        }

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
        public override string ToString() => m_Mask.ToString();
    }

    public struct SortingLayer
    {
        static readonly string[] names = { "Default", "BaseGround" };
        /// <summary>
        /// The ID in this stub is the layer's index in this list, whereas Unity gives each sorting
        /// layer its own unique ID that is not its index.
        /// </summary>
        public static int NameToID(string name) => Math.Max(0, Array.IndexOf(names, name));
        public static string IDToName(int id) => id >= 0 && id < names.Length ? names[id] : "";
    }
}
