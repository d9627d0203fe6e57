// Stand-in for the A* Pathfinding Project's Pathfinding.AstarData: the graphs AstarPath holds
// (here the scene's one grid graph).
namespace Pathfinding
{
    public class AstarData
    {
        public GridGraph gridGraph = new GridGraph();
    }
}
