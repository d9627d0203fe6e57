// Stand-in for the A* Pathfinding Project's Pathfinding.GridGraph (with its GraphCollision
// settings): a grid of square nodes in the world's XY plane, eight neighbours per node, no corner
// cutting past blocked nodes, and the A* search the Seeker runs over it.
// Node (x, z) covers [corner.x + x*nodeSize, +nodeSize) x [corner.y + z*nodeSize, +nodeSize), where
// corner = center - (width, depth) * nodeSize / 2; its position is the centre of that square.
// Walkability: a scan makes every node walkable, and the game sets node.Walkable itself
// (MapCreator.UpdateFree). With collision.collisionCheck on, Scan and UpdateGraphs instead test
// each node for colliders on collision.mask like the real grid (Physics2D.OverlapCircle with
// diameter * nodeSize); with it off, UpdateGraphs keeps the walkability the game set.
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
    public class GraphCollision
    {
        public bool collisionCheck;
        public LayerMask mask;
        /// <summary>Circle diameter, in nodes.</summary>
        public float diameter = 1f;

        internal bool Walkable(Vector3 position, float nodeSize)
            => Physics2D.OverlapCircle(new Vector2(position.x, position.y), diameter * nodeSize * 0.5f, mask) == null;
    }

    public class GridGraph
    {
        public int width;
        public int depth;
        public float nodeSize = 1f;
        public Vector3 center;
        public GraphCollision collision = new GraphCollision();

        [System.NonSerialized] internal GridNode[] nodes;

        // neighbour i: (dx[i], dz[i]); 0-3 straight, 4-7 diagonal (diagonal i passes straights i-4 and i-3)
        static readonly int[] dx = { 0, 1, 0, -1, 1, 1, -1, -1 };
        static readonly int[] dz = { -1, 0, 1, 0, -1, 1, 1, -1 };
        const float MaxNearestNodeDistance = 100f;

        public GridNodeBase GetNode(int x, int z)
        {
            if (nodes == null || x < 0 || z < 0 || x >= width || z >= depth) return null;
            return nodes[z * width + x];
        }

        Vector3 Corner => new Vector3(center.x - width * nodeSize * 0.5f, center.y - depth * nodeSize * 0.5f, center.z);

        Vector3 NodeCenter(int x, int z)
        {
            Vector3 c = Corner;
            return new Vector3(c.x + (x + 0.5f) * nodeSize, c.y + (z + 0.5f) * nodeSize, c.z);
        }

        /// <summary>Builds new nodes (tag 0), tests them, connects them.</summary>
        internal void Scan()
        {
            nodes = new GridNode[width * depth];
            for (int z = 0; z < depth; z++)
                for (int x = 0; x < width; x++)
                {
                    Vector3 p = NodeCenter(x, z);
                    nodes[z * width + x] = new GridNode
                    {
                        x = x, z = z, position = (Int3)p,
                        Walkable = !collision.collisionCheck || collision.Walkable(p, nodeSize)
                    };
                }
            for (int z = 0; z < depth; z++)
                for (int x = 0; x < width; x++) CalculateConnections(x, z);
        }

        /// <summary>Re-tests the nodes whose square touches the bounds (XY), then reconnects them. Tags stay.</summary>
        internal void UpdateArea(Bounds bounds)
        {
            if (nodes == null) return;
            Vector3 c = Corner;
            int x0 = Mathf.Max(0, Mathf.FloorToInt((bounds.min.x - c.x) / nodeSize));
            int z0 = Mathf.Max(0, Mathf.FloorToInt((bounds.min.y - c.y) / nodeSize));
            int x1 = Mathf.Min(width - 1, Mathf.FloorToInt((bounds.max.x - c.x) / nodeSize));
            int z1 = Mathf.Min(depth - 1, Mathf.FloorToInt((bounds.max.y - c.y) / nodeSize));
            if (x0 > x1 || z0 > z1) return;
            if (collision.collisionCheck)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        nodes[z * width + x].Walkable = collision.Walkable(NodeCenter(x, z), nodeSize);
            for (int z = Mathf.Max(0, z0 - 1); z <= Mathf.Min(depth - 1, z1 + 1); z++)
                for (int x = Mathf.Max(0, x0 - 1); x <= Mathf.Min(width - 1, x1 + 1); x++) CalculateConnections(x, z);
        }

        /// <summary>Recomputes the connections of the node and its eight neighbours (after Walkable changed).</summary>
        public void CalculateConnectionsForCellAndNeighbours(int x, int z)
        {
            if (nodes == null) return;
            for (int zz = z - 1; zz <= z + 1; zz++)
                for (int xx = x - 1; xx <= x + 1; xx++)
                    if (xx >= 0 && zz >= 0 && xx < width && zz < depth) CalculateConnections(xx, zz);
        }

        void CalculateConnections(int x, int z)
        {
            GridNode node = nodes[z * width + x];
            int conns = 0;
            if (node.Walkable)
            {
                for (int i = 0; i < 4; i++)
                {
                    GridNodeBase other = GetNode(x + dx[i], z + dz[i]);
                    if (other != null && other.Walkable) conns |= 1 << i;
                }
                for (int i = 4; i < 8; i++)
                {
                    GridNodeBase other = GetNode(x + dx[i], z + dz[i]);
                    if (other != null && other.Walkable && (conns & (1 << (i - 4))) != 0 && (conns & (1 << ((i - 3) % 4))) != 0)
                        conns |= 1 << i;
                }
            }
            node.connections = conns;
        }

        /// <summary>The suitable node nearest to the position and the point on it closest to the position.</summary>
        internal NNInfo GetNearest(Vector3 position, NNConstraint constraint)
        {
            if (nodes == null || nodes.Length == 0) return new NNInfo(null, position);
            Vector3 c = Corner;
            int cx = Mathf.Clamp(Mathf.FloorToInt((position.x - c.x) / nodeSize), 0, width - 1);
            int cz = Mathf.Clamp(Mathf.FloorToInt((position.y - c.y) / nodeSize), 0, depth - 1);
            float maxDist = constraint != null && constraint.constrainDistance ? MaxNearestNodeDistance : float.PositiveInfinity;
            GridNode best = null;
            Vector3 bestPoint = position;
            float bestDist = float.PositiveInfinity;
            int maxRing = Mathf.Max(width, depth);
            for (int r = 0; r <= maxRing; r++)
            {
                // every node of ring r lies at least (r - 1) nodes away from the position
                float ringMin = (r - 1) * nodeSize;
                if (ringMin > bestDist || ringMin > maxDist) break;
                for (int z = cz - r; z <= cz + r; z++)
                    for (int x = cx - r; x <= cx + r; x++)
                    {
                        if (r > 0 && z != cz - r && z != cz + r && x != cx - r && x != cx + r) continue;
                        GridNode node = (GridNode)GetNode(x, z);
                        if (node == null || (constraint != null && !constraint.Suitable(node))) continue;
                        Vector3 p = new Vector3(
                            Mathf.Clamp(position.x, c.x + x * nodeSize, c.x + (x + 1) * nodeSize),
                            Mathf.Clamp(position.y, c.y + z * nodeSize, c.y + (z + 1) * nodeSize), c.z);
                        float d = Vector2.Distance(new Vector2(p.x, p.y), new Vector2(position.x, position.y));
                        if (d < bestDist) { bestDist = d; best = node; bestPoint = p; }
                    }
            }
            if (best == null || bestDist > maxDist) return new NNInfo(null, position);
            return new NNInfo(best, bestPoint);
        }

        /// <summary>A* over the connections from start to end, entering only nodes the tags allow.
        /// Returns the nodes from start to end, or null when end cannot be reached.</summary>
        internal List<GraphNode> Search(GridNode start, GridNode end, int tags)
        {
            int n = nodes.Length;
            float[] g = new float[n];
            int[] parent = new int[n];
            bool[] closed = new bool[n];
            for (int i = 0; i < n; i++) { g[i] = float.PositiveInfinity; parent[i] = -1; }
            int s = start.z * width + start.x, e = end.z * width + end.x;
            var open = new PriorityQueue<int, float>();
            g[s] = 0f;
            open.Enqueue(s, Heuristic(start, end));
            while (open.Count > 0)
            {
                int cur = open.Dequeue();
                if (closed[cur]) continue;
                if (cur == e) break;
                closed[cur] = true;
                GridNode node = nodes[cur];
                for (int i = 0; i < 8; i++)
                {
                    if ((node.connections & (1 << i)) == 0) continue;
                    int nx = node.x + dx[i], nz = node.z + dz[i];
                    int ni = nz * width + nx;
                    GridNode other = nodes[ni];
                    if (closed[ni] || !other.Walkable || ((tags >> (int)other.Tag) & 1) == 0) continue;
                    float cost = g[cur] + (i < 4 ? 1f : 1.41421356f);
                    if (cost < g[ni])
                    {
                        g[ni] = cost;
                        parent[ni] = cur;
                        open.Enqueue(ni, cost + Heuristic(other, end));
                    }
                }
            }
            if (float.IsPositiveInfinity(g[e])) return null;
            var result = new List<GraphNode>();
            for (int i = e; i != -1; i = parent[i]) result.Add(nodes[i]);
            result.Reverse();
            return result;
        }

        static float Heuristic(GridNodeBase a, GridNodeBase b)
        {
            int ddx = Mathf.Abs(a.x - b.x), ddz = Mathf.Abs(a.z - b.z);
            return Mathf.Max(ddx, ddz) + 0.41421356f * Mathf.Min(ddx, ddz);
        }
    }
}
