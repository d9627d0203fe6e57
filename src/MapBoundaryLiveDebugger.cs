/*
 * Places four boundary transforms and scales a ground root once in Awake. It works from
 * MapManager.Instance's grid width and height and mapScr.cellWidth. Each side sits at delataC
 * times the map's extent along its axis, pushed outward by deltaW or deltaH. Both
 * MapManager.Instance and mapScr must exist before this Awake runs.
 */
using UnityEngine;

/// <summary>
/// 地图边界运行时调试器
/// </summary>
public class MapBoundaryLiveDebugger : MonoBehaviour
{
    [Header("1. 引用边界渲染器")]
    public Transform leftRdr;
    public Transform rightRdr;
    public Transform upRdr;
    public Transform downRdr;
    public Transform groundRoot;
    public float deltaW;
    public float deltaH;
    public float deltaH2;
    public float delataC;

    private void Awake()
    {
        // With delataC 0.5, width 20, cellWidth 1 and deltaW 2, the right side lands at x 12 and
        // the left side mirrors it at -12.
        rightRdr.localPosition = new Vector3(
            (delataC * MapManager.Instance.width * GlobalSettings.GamePlaySettings.mapScr.cellWidth) + deltaW, 0, 0);
        leftRdr.localPosition = new Vector3(
            (-delataC * MapManager.Instance.width * GlobalSettings.GamePlaySettings.mapScr.cellWidth) - deltaW, 0, 0);
        upRdr.localPosition = new Vector3(0,
            (delataC * MapManager.Instance.height * GlobalSettings.GamePlaySettings.mapScr.cellWidth) + deltaH, 0);
        // The bottom side is also shifted by deltaH2 and given a fixed z of -1.55.
        downRdr.localPosition = new Vector3(0,
            (-delataC * MapManager.Instance.height * GlobalSettings.GamePlaySettings.mapScr.cellWidth) - deltaH + deltaH2, -1.55f);
        // The scale grows with width·cellWidth. For example, width 50 with cellWidth 6.5 gives a
        // scale of exactly 1.
        groundRoot.localScale = Vector3.one * MapManager.Instance.width / 50 *
                                GlobalSettings.GamePlaySettings.mapScr.cellWidth / 6.5f;
    }
}
