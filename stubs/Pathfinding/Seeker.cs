// Stand-in for the A* Pathfinding Project's Pathfinding.Seeker, with this game's additions
// nowpoint and nextpoint: StartPath asks the active AstarPath for a path over the walkable nodes
// whose tags traversableTags allows; the callback runs in a later frame. A new request replaces a
// pending one (whose callback then never runs). The seeker then walks its last good path: each
// frame nowpoint is its own position and nextpoint the next point of that path not yet reached
// (within half a node); with no path, or at its end, nextpoint equals nowpoint.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
    public class Seeker : MonoBehaviour
    {
        /// <summary>Bit i set: nodes with tag i may be entered. -1: every tag.</summary>
        public int traversableTags = -1;

        [NonSerialized] public Vector3 nowpoint;
        [NonSerialized] public Vector3 nextpoint;

        [NonSerialized] Path pending;
        [NonSerialized] List<Vector3> walkPath;
        [NonSerialized] int walkIndex;

        public Path StartPath(Vector3 start, Vector3 end, OnPathDelegate callback)
        {
            var p = new ABPath
            {
                originalStartPoint = start, originalEndPoint = end, callback = callback,
                seeker = this, requestFrame = Time.frameCount
            };
            pending = p;
            AstarPath.Request(p);
            return p;
        }

        /// <summary>True when no request is waiting for its result.</summary>
        public bool IsDone() => pending == null;

        internal bool IsPending(Path p) => pending == p;

        internal void OnPathComplete(Path p)
        {
            if (pending == p) pending = null;
            if (p.error) return;
            walkPath = new List<Vector3>(p.vectorPath);
            walkIndex = 0;
            Follow();
        }

        void Update()
        {
            Follow();
        }

        void Follow()
        {
            nowpoint = transform.position;
            nextpoint = nowpoint;
            if (walkPath == null || walkPath.Count == 0) return;
            float reach = AstarPath.active != null ? AstarPath.active.data.gridGraph.nodeSize * 0.5f : 0.5f;
            while (walkIndex < walkPath.Count && Vector2.Distance(nowpoint, walkPath[walkIndex]) < reach) walkIndex++;
            if (walkIndex < walkPath.Count) nextpoint = walkPath[walkIndex];
        }
    }
}
