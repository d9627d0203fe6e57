using UnityEngine;

/// <summary>
/// Water tile that MapCreator.MapBlockCreate puts on function-8 cells (managerPack.brickWater).
/// It registers itself in MapCreator.waterObjArray, so MapBlockRecheck refreshes it after the
/// wall bricks. A side whose neighbour is not water shows its shore piece.
/// </summary>
public class SeaBrickSetting : MonoBehaviour
{
    [Tooltip("水面贴图")] public SpriteRenderer waterRdr;
    [Tooltip("内部水面")] public Sprite[] middleWater;
    [Tooltip("岸边水面")] public Sprite[] shoreWater;
    [Tooltip("上岸边")] public GameObject upShore;
    [Tooltip("下岸边")] public GameObject downShore;
    [Tooltip("左岸边")] public GameObject leftShore;
    [Tooltip("右岸边")] public GameObject rightShore;

    void Awake()
    {
        GlobalSettings.GamePlaySettings.mapScr.waterObjArray.Add(gameObject);
    }

    /// <summary>
    /// Reads the four neighbours from mapArray2DFunc (8 is water); cells outside the map count as
    /// water, so no shore faces off the map.
    /// </summary>
    public void BrickSet()
    {
        MapCreator map = GlobalSettings.GamePlaySettings.mapScr;
        int x = Mathf.RoundToInt(transform.position.x / map.cellWidth);
        int y = Mathf.RoundToInt(transform.position.y / map.cellWidth);
        bool upWater = IsWater(map, x, y + 1);
        bool downWater = IsWater(map, x, y - 1);
        bool leftWater = IsWater(map, x - 1, y);
        bool rightWater = IsWater(map, x + 1, y);

        if (upShore != null) upShore.SetActive(!upWater);
        if (downShore != null) downShore.SetActive(!downWater);
        if (leftShore != null) leftShore.SetActive(!leftWater);
        if (rightShore != null) rightShore.SetActive(!rightWater);

        Sprite[] pool = upWater && downWater && leftWater && rightWater ? middleWater : shoreWater;
        if (waterRdr != null && pool != null && pool.Length > 0)
        {
            waterRdr.sprite = pool[Random.Range(0, pool.Length)];
        }
    }

    /// <summary>
    /// Shallow water (ChapterData.isWaterGround) can be walked on, so its collider is off; any
    /// other water blocks like a wall.
    /// </summary>
    public void ColliderCheck()
    {
        Collider2D col = GetComponent<Collider2D>();
        if (col != null)
        {
            col.enabled = !GlobalSettings.GamePlaySettings.mapScr.chapterData.isWaterGround;
        }
    }

    private bool IsWater(MapCreator map, int x, int y)
    {
        if (!map.IsInBounds(x, y)) return true;
        return map.mapArray2DFunc[x, y] == 8;
    }
}
