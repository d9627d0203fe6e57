// Stand-in for the A* Pathfinding Project's Pathfinding.NNConstraint and NNInfo: which nodes a
// nearest-node query may return, and its answer (the node and the closest point on it).
using UnityEngine;

namespace Pathfinding
{
    public class NNConstraint
    {
        public bool constrainWalkability = true;
        public bool walkable = true;
        public bool constrainTags = true;
        public int tags = -1;
        /// <summary>Limits the answer to nodes within 100 world units, like the real maxNearestNodeDistance.</summary>
        public bool constrainDistance = true;

        /// <summary>Walkable nodes within 100 world units (a new object each time).</summary>
        public static NNConstraint Default => new NNConstraint();

        /// <summary>Any node, at any distance.</summary>
        public static NNConstraint None => new NNConstraint { constrainWalkability = false, constrainTags = false, constrainDistance = false };

        public virtual bool Suitable(GraphNode node)
        {
            if (constrainWalkability && node.Walkable != walkable) return false;
            if (constrainTags && ((tags >> (int)node.Tag) & 1) == 0) return false;
            return true;
        }
    }

    public struct NNInfo
    {
        public readonly GraphNode node;
        /// <summary>The point on the node closest to the queried position.</summary>
        public readonly Vector3 position;

        public NNInfo(GraphNode node, Vector3 position) { this.node = node; this.position = position; }
    }
}
