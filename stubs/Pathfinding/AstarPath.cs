// Stand-in for the A* Pathfinding Project's AstarPath component (global namespace, as in the real
// package): the active pathfinder holding the grid graph, scanning it, applying graph updates and
// answering nearest-node queries. Path requests from Seekers are computed in its Update, in the
// frame after the request, then their callbacks run (the real one also answers a frame or so later).
using System;
using System.Collections.Generic;
using UnityEngine;
using Pathfinding;

namespace Pathfinding
{
    public delegate void OnScanDelegate(AstarPath script);
}

public class AstarPath : MonoBehaviour
{
    public static AstarPath active;
    /// <summary>Called after a scan and after queued graph updates are applied.</summary>
    public static OnScanDelegate OnGraphsUpdated;

    public AstarData data = new AstarData();

    static readonly List<Path> pathQueue = new List<Path>();
    static readonly List<Bounds> updateQueue = new List<Bounds>();

    static AstarPath()
    {
        EngineLoop.Resetting += () => { active = null; OnGraphsUpdated = null; pathQueue.Clear(); updateQueue.Clear(); };
    }

    void Awake()
    {
        active = this;
    }

    // scan on startup, once the scene (here: the start) has set the graph up
    void Start()
    {
        if (data.gridGraph.nodes == null && data.gridGraph.width > 0 && data.gridGraph.depth > 0) Scan();
    }

    void OnDestroy()
    {
        if (active == this) active = null;
    }

    public void Scan()
    {
        data.gridGraph.Scan();
        OnGraphsUpdated?.Invoke(this);
    }

    /// <summary>Queues an update of the nodes inside the bounds; it is applied in the next Update.</summary>
    public void UpdateGraphs(Bounds bounds)
    {
        updateQueue.Add(bounds);
    }

    /// <summary>The node nearest to the position, of any kind (NNConstraint.None).</summary>
    public NNInfo GetNearest(Vector3 position) => GetNearest(position, NNConstraint.None);

    public NNInfo GetNearest(Vector3 position, NNConstraint constraint) => data.gridGraph.GetNearest(position, constraint);

    void Update()
    {
        if (updateQueue.Count > 0)
        {
            var updates = updateQueue.ToArray();
            updateQueue.Clear();
            foreach (var b in updates) data.gridGraph.UpdateArea(b);
            OnGraphsUpdated?.Invoke(this);
        }
        var due = pathQueue.FindAll(p => p.requestFrame < Time.frameCount);
        pathQueue.RemoveAll(p => p.requestFrame < Time.frameCount);
        foreach (var p in due)
        {
            if (p.seeker == null || !p.seeker.IsPending(p)) continue; // seeker gone or the request was replaced
            Calculate((ABPath)p);
            Complete(p);
        }
    }

    internal static void Request(Path p)
    {
        if (active == null)
        {
            p.FailWithError("No AstarPath object found in the scene.");
            Complete(p);
            return;
        }
        pathQueue.Add(p);
    }

    static void Complete(Path p)
    {
        p.done = true;
        try
        {
            p.seeker.OnPathComplete(p);
            p.callback?.Invoke(p);
        }
        catch (Exception e)
        {
            EngineLoop.ReportException(e);
        }
    }

    void Calculate(ABPath p)
    {
        GridGraph graph = data.gridGraph;
        var constraint = new NNConstraint { tags = p.seeker.traversableTags };
        NNInfo start = graph.GetNearest(p.originalStartPoint, constraint);
        if (start.node == null) { p.FailWithError("Couldn't find a node close to the start point."); return; }
        NNInfo end = graph.GetNearest(p.originalEndPoint, constraint);
        if (end.node == null) { p.FailWithError("Couldn't find a node close to the end point."); return; }
        p.startPoint = start.position;
        p.endPoint = end.position;
        List<GraphNode> nodes = graph.Search((GridNode)start.node, (GridNode)end.node, p.seeker.traversableTags);
        if (nodes == null) { p.FailWithError("Searched whole area but could not find target."); return; }
        p.path.AddRange(nodes);
        p.vectorPath.Add(p.startPoint);
        for (int i = 1; i < nodes.Count - 1; i++) p.vectorPath.Add((Vector3)nodes[i].position);
        p.vectorPath.Add(p.endPoint);
    }
}
