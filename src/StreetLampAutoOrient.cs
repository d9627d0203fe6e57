/*
 * Flips a lamp horizontally at startup by checking whether the map cells to its left and right
 * hold the wall function ID, read from the shared map creator. Start fetches the map and calls
 * AdjustOrientation, which turns the world position into grid indices, asks IsWallGrid about each
 * neighbour, and writes a signed x scale.
 */
using UnityEngine;

public class StreetLampAutoOrient : MonoBehaviour
{
    [Header("设置")]
    [Tooltip("是否在检测不到墙壁（或两边都是墙）时随机朝向")]
    public bool randomIfNoWall = true;

    private MapCreator mapCreator;
    // 墙的功能ID
    private const int WALL_FUNC_ID = 6;

    void Start()
    {
        mapCreator = GlobalSettings.GamePlaySettings.mapScr;
        // With no map, orientation is skipped and the prefab scale stays as authored.
        if (mapCreator == null) return;

        AdjustOrientation();
    }

    void AdjustOrientation()
    {
        // 获取路灯当前所在格子坐标
        Vector3 lampPos = transform.position;
        // Both axes divide by cellWidth, so cells are treated as square; for example x 3.6 with
        // cellWidth 1.2 gives column 3.
        int gridX = Mathf.RoundToInt(lampPos.x / mapCreator.cellWidth);
        int gridY = Mathf.RoundToInt(lampPos.y / mapCreator.cellWidth);

        // 判断左右两侧是否有墙（注意检查越界）
        bool leftWall = IsWallGrid(gridX - 1, gridY);
        bool rightWall = IsWallGrid(gridX + 1, gridY);

        // 当前缩放
        Vector3 scale = transform.localScale;

        if (leftWall && rightWall)
        {
            // 两边都有墙，随机或保持
            if (randomIfNoWall && Random.value > 0.5f)
            {
                scale.x = -scale.x;
            }
        }
        else if (!leftWall && !rightWall)
        {
            // 两侧都没墙，随机翻转
            if (randomIfNoWall && Random.value > 0.5f)
            {
                scale.x = -scale.x;
            }
        }
        else
        {
            // 只有一侧有墙，强制让灯头指向墙壁方向
            if (leftWall)
            {
                // A left wall gives a positive x scale and a right wall a negative one; Abs keeps
                // the magnitude whatever the earlier sign.
                scale.x = Mathf.Abs(scale.x);
            }
            else if (rightWall)
            {
                scale.x = -Mathf.Abs(scale.x);
            }
        }

        transform.localScale = scale;
    }

    bool IsWallGrid(int x, int y)
    {
        // 越界检查
        if (x < 0 || x >= mapCreator.mapLength || y < 0 || y >= mapCreator.mapWidth)
            return false;

        return mapCreator.mapArray2DFunc[x, y] == WALL_FUNC_ID;
    }
}
