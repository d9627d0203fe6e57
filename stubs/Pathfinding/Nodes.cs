// Stand-in for the A* Pathfinding Project's node types (Pathfinding.GraphNode, GridNodeBase, GridNode)
// and its Int3 integer position (1000 units per world unit): what the game reads and writes on
// grid nodes (Walkable, Tag, position).
using UnityEngine;

namespace Pathfinding
{
    /// <summary>Integer position, 1000 units per world unit, like the real package's Int3.</summary>
    public struct Int3
    {
        public const int Precision = 1000;
        public int x, y, z;

        public Int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public static explicit operator Vector3(Int3 p) => new Vector3(p.x / (float)Precision, p.y / (float)Precision, p.z / (float)Precision);
        public static explicit operator Int3(Vector3 v) => new Int3(Mathf.RoundToInt(v.x * Precision), Mathf.RoundToInt(v.y * Precision), Mathf.RoundToInt(v.z * Precision));

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public abstract class GraphNode
    {
        /// <summary>World position of the node's centre.</summary>
        public Int3 position;
        public bool Walkable { get; set; } = true;
        /// <summary>Tag 0..31; a seeker may enter the node when bit Tag of its traversableTags is set.</summary>
        public uint Tag { get; set; }
    }

    public abstract class GridNodeBase : GraphNode
    {
        internal int x, z;
        /// <summary>Bits 0..7: connection to the neighbour in direction i (see GridGraph).</summary>
        internal int connections;
    }

    public class GridNode : GridNodeBase
    {
    }
}
