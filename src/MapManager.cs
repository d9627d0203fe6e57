using UnityEngine;

/// <summary>
/// Owns the pool of wall bricks, one WallBrickSetting per map cell, built once at boot under the
/// child "Root". MapCreator.MapBlockCreate switches on the bricks of wall (1) and platform (2)
/// cells, MapClear resets and hides them all.
/// </summary>
public class MapManager : MonoBehaviour
{
    public static MapManager Instance { get; private set; }

    [Tooltip("地图宽(格)")] public int width = 50;
    [Tooltip("地图高(格)")] public int height = 50;
    [Tooltip("墙砖预制体")] public GameObject brickPrefab;
    [Tooltip("空气墙预制体(对象池)")] public GameObject airCollider;

    public WallBrickSetting[,] _mapGrid;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Creates every brick at its cell (x, y) * cellWidth, scaled cellWidth / 5 like the other map
    /// tiles, then hides it. The bricks are created active so their Awake saves their child
    /// states. Sets GameProgressControll.mapDone, which holds the boot loading screen.
    /// </summary>
    public void InitializeGrid()
    {
        MapCreator map = GlobalSettings.GamePlaySettings.mapScr;
        float cellWidth = map.cellWidth;
        Transform root = transform.Find("Root");

        _mapGrid = new WallBrickSetting[width, height];
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                GameObject obj = Instantiate(brickPrefab, new Vector3(i * cellWidth, j * cellWidth, 0), Quaternion.identity, root);
                obj.transform.localScale = Vector3.one * (cellWidth / 5);
                WallBrickSetting brick = obj.GetComponent<WallBrickSetting>();
                brick.mapScr = map;
                brick.mapXY = new Vector2(i, j);
                obj.SetActive(false);
                _mapGrid[i, j] = brick;
            }
        }

        GameProgressControll.Instance.mapDone = true;
    }

    /// <summary>
    /// Gives every brick the wall sprites of a chapter; they are drawn with them at the next
    /// BrickSet.
    /// </summary>
    public void FreshBrickStyle(WallBrickSpritePackage package)
    {
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                _mapGrid[i, j].SpritePackage = package;
            }
        }
    }
}
