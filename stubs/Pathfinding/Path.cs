// Stand-in for the A* Pathfinding Project's Pathfinding.Path, ABPath and OnPathDelegate: the
// result of one path request (nodes, points, error) handed to the requester's callback.
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
    public delegate void OnPathDelegate(Path p);

    public abstract class Path
    {
        /// <summary>The nodes from the start node to the end node.</summary>
        public List<GraphNode> path = new List<GraphNode>();
        /// <summary>The points to walk: the start point, the inner node centres, the end point.</summary>
        public List<Vector3> vectorPath = new List<Vector3>();
        public bool error { get; private set; }
        public string errorLog { get; private set; } = "";
        internal OnPathDelegate callback;

        internal Seeker seeker;
        internal int requestFrame;
        internal bool done;
        readonly List<object> claimed = new List<object>();

        public void Claim(object o) { claimed.Add(o); }

        public void Release(object o, bool silent = false) { claimed.Remove(o); }

        internal void FailWithError(string msg)
        {
            error = true;
            errorLog += msg;
            path.Clear();
            vectorPath.Clear();
        }
    }

    public class ABPath : Path
    {
        /// <summary>Requested points.</summary>
        internal Vector3 originalStartPoint, originalEndPoint;
        /// <summary>The requested points moved onto the start and end nodes.</summary>
        public Vector3 startPoint, endPoint;
    }
}
